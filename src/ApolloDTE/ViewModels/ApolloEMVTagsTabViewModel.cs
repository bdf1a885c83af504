/*
 * Drives the EMV tags tab: the user picks a database, an operation and a slot, and Send runs the
 * handler registered under that operation name against the IEMVTagsAccess model taken from the
 * attached device. Operation names also act as routing keys, because GetSlots picks the slot list
 * by whether the name contains Terminal, DRL or Application. Read results become TLVs in an
 * EMVTagListViewModel, and outcomes and errors are appended to Log. All device calls run in async
 * void methods, so each catches its own exceptions and logs them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using ApolloDTE.Models;
using System.Windows.Input;

namespace ApolloDTE.ViewModels
{
    class ApolloEMVTagsTabViewModel : IEMVTagViewModel
    {
        /// <summary>
        /// Null until AttachDevice finds tag support, and cleared again when it does not, which
        /// keeps Enabled false.
        /// </summary>
        IDevice Device;
        /// <summary>
        /// Set in AttachDevice; GetSlots does nothing while this is null.
        /// </summary>
        IEMVTagsAccess TagAccess;

        /// <summary>
        /// Key is the database display name and Value the database number passed to TagAccess,
        /// matching the flipped map built in AttachDevice.
        /// </summary>
        protected KeyValuePair<string, int> _selectedDatabase;
        protected string _selectedOperation;

        /// <summary>
        /// Declared again over the base Enabled, which is always true; here it is true only with an
        /// attached device that reports Opened, and Update raises its change.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return (Device != null && Device.Opened);
            }
        }

        /// <summary>
        /// Setting the database refetches slots, because the slot list depends on both database and
        /// operation.
        /// </summary>
        public KeyValuePair<string, int> SelectedDatabase
        {
            get { return _selectedDatabase; }
            set
            {
                _selectedDatabase = value;
                Change("SelectedDatabase");
                GetSlots();
            }
        }
        /// <summary>
        /// The constructor's first assignment here runs GetSlots before any device is attached;
        /// TagAccess is still null then, so nothing is fetched.
        /// </summary>
        public string SelectedOperation
        {
            get { return _selectedOperation; }
            set
            {
                _selectedOperation = value;
                Change("SelectedOperation");
                GetSlots();
            }
        }

        /// <summary>
        /// Send looks up the handler by SelectedOperation; a name must keep containing Terminal,
        /// Application or DRL for GetSlots to choose its slot list.
        /// </summary>
        Dictionary<string, Action> OperationActions = new Dictionary<string, Action>();
        /// <summary>
        /// The Device argument is not stored here; the device is bound later through AttachDevice.
        /// </summary>
        public ApolloEMVTagsTabViewModel(IDevice Device)
        {
            

            Title = "EMV Tags";
            Tags = new EMVTagListViewModel();

            OperationActions.Add("Get All Terminal Tags", GetAllTerminalTags);
            OperationActions.Add("Get Terminal Tag", GetTerminalTag);
            // Set operations are registered only if Global.Hsm exists at construction, so the
            // operation list does not change if the HSM appears later.
            if(Global.Hsm != null)
            {
                OperationActions.Add("Set Terminal Tag", SetTerminalTag);
            }

            OperationActions.Add("Get All Application Tags", GetAllApplicationTags);
            OperationActions.Add("Get Application Tag", GetApplicationTag);
            if (Global.Hsm != null)
            {
                OperationActions.Add("Set Application Tag", SetApplicationTag);
            }

            OperationActions.Add("Get All DRL Tags", GetAllDRLTags);
            OperationActions.Add("Get DRL Tag", GetDRLTag);
            if (Global.Hsm != null)
            {
                OperationActions.Add("Set DRL Tag", SetDRLTag);
            }

            SendCommand = new BaseCommand(Send);
            LoadFromFileCommand = new BaseCommand(LoadTagsFromFile);
            ClearCommand = new BaseCommand(Clear);
            ResetDatabaseCommand = new BaseCommand(ResetDatabase);
            VerifyWithFileCommand = new BaseCommand(VerifyTagsWithFile);


            // Operations is the dictionary's key collection; assigning its first entry through the
            // setter triggers GetSlots.
            Operations = OperationActions.Keys;   
            SelectedOperation = Operations.First();
        }

        /// <summary>
        /// Being async void, callers cannot await it; Update and GetSlots run only after the
        /// database query completes or fails.
        /// </summary>
        public override async void AttachDevice(IDevice Device)
        {
            this.Device = Device;
            // A device without tag support returns null, the cast keeps it null, and clearing
            // Device disables the tab.
            TagAccess = (IEMVTagsAccess)Device.GetFunctionModel(typeof(IEMVTagsAccess));
            if (TagAccess == null)
                this.Device = null;
            else
            {
                try
                {
                    var dbResult = await TagAccess.GetDatabases(Global.Hsm);
                    // Flips the number-to-name map into name-to-number for display; duplicate
                    // names make ToDictionary throw and an empty map makes First throw, both
                    // landing in the catch.
                    Databases = dbResult.ToDictionary(x => x.Value, x => x.Key);
                    // Assigning through the property already starts a slot fetch; the GetSlots
                    // call at the end starts another.
                    SelectedDatabase = Databases.First();

                    // Databases is a plain auto-property of the base class, so the view only
                    // learns of the new value through this explicit notification.
                    Change("Databases");
                    Change("SelectedDatabase");
                }
                catch (Exception e)
                {
                    LogText("GetDatabases failed - " + e.Message);
                }
                
            }
                
            Update();

            GetSlots();
        }

        /// <summary>
        /// Tests the operation name in order Terminal, DRL, Application, so "Get DRL Tag" fetches
        /// GetDRLSlots; a name matching none leaves Slots as it was.
        /// </summary>
        protected async void GetSlots()
        {
            try
            { 
                if(TagAccess != null && SelectedOperation.Contains("Terminal"))
                {
                    Slots = await TagAccess.GetReaderSlots(Global.Hsm, SelectedDatabase.Value);
                    Change("Slots");
                    // On a null or empty slot set SelectedSlot keeps its previous value, yet the
                    // change is still raised.
                    if (Slots != null && Slots.Count() > 0)
                        SelectedSlot = Slots.First();
                    Change("SelectedSlot");
                }
                else if(TagAccess != null && SelectedOperation.Contains("DRL"))
                {
                    Slots = await TagAccess.GetDRLSlots(Global.Hsm, SelectedDatabase.Value);
                    Change("Slots");
                    if (Slots != null && Slots.Count() > 0)
                        SelectedSlot = Slots.First();
                    Change("SelectedSlot");
                }
                else if (TagAccess != null && SelectedOperation.Contains("Application"))
                {
                    Slots = await TagAccess.GetApplicationSlots(Global.Hsm, SelectedDatabase.Value);
                    Change("Slots");
                    if (Slots != null && Slots.Count() > 0)
                        SelectedSlot = Slots.First();
                    Change("SelectedSlot");
                }
            }
            catch(Exception e)
            {
                LogText("GetSlots failed - " + e.Message);
            }
        }

        /// <summary>
        /// Appends one line and notifies; the log only grows until Clear empties it.
        /// </summary>
        protected void LogText(string Info)
        {
            Log = Log + Info +"\n";
            Change("Log");
        }

        /// <summary>
        /// Empties both the tag list and the log.
        /// </summary>
        private void Clear()
        {
            Tags.Clear();
            Log = "";
            Change("Log");
        }

        /// <summary>
        /// Enabled depends on Device and its Opened state, so this is raised after attaching.
        /// </summary>
        private void Update()
        {
            Change("Enabled");
        }

        /// <summary>
        /// Handlers are async void, so this catch only sees failures before their first await, such
        /// as a SelectedOperation that is not a registered key; later failures are logged by each
        /// handler.
        /// </summary>
        private void Send()
        {
            try
            {
                OperationActions[SelectedOperation]();
            }
            catch(Exception e)
            {
                LogText("Exception - " + e.Message);
            }
        }

        /// <summary>
        /// ShowDialog returns a nullable bool, and only an explicit true goes on to load.
        /// </summary>
        private async void LoadTagsFromFile()
        {
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
            bool? result = ofd.ShowDialog();
            bool bShow = (result.HasValue ? result.Value : false);
            if (bShow)
            {
                try
                {
                   // Parsing, logging and the device load share one catch, so a file that fails to
                   // parse is reported with its name.
                   TelsaLio.EMVTagXML.TAGconfig tags = TelsaLio.EMVTagXML.TAGconfig.fromFile(ofd.FileName);
                   LogText("Load Tags from " + ofd.FileName);
                   bool success = await TagAccess.LoadTagsToDevice(Global.Hsm, tags);
                   LogText(success ? "Success!" : "Failed!");
                }
                catch(Exception e)
                {
                   LogText("Load Tags from " + ofd.FileName +  " exception : " + e.Message);
                }
            }

        }

        /// <summary>
        /// Same file flow as LoadTagsFromFile, but compares the file with the device instead of
        /// writing it.
        /// </summary>
        private async void VerifyTagsWithFile()
        {
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
            bool? result = ofd.ShowDialog();
            bool bShow = (result.HasValue ? result.Value : false);
            if (bShow)
            {
                try
                {
                    TelsaLio.EMVTagXML.TAGconfig tags = TelsaLio.EMVTagXML.TAGconfig.fromFile(ofd.FileName);
                    LogText("Load Tags from " + ofd.FileName);
                    Dictionary<string, string> compareResult = await TagAccess.CompareTagsWithDevice(Global.Hsm, tags);
                    // An empty difference dictionary counts as a match; every remaining entry is
                    // logged as key and value.
                    bool success = compareResult.Count == 0;
                    LogText("Compare Tags with " + ofd.FileName + " " + (success ? "Success!" : "Failed!"));

                    foreach (var item in compareResult)
                    {
                        LogText("Error Item : " + item.Key + "  ->  " + item.Value);
                    }
                }
                catch (Exception e)
                {
                    LogText("Load Tags from " + ofd.FileName + " exception : " + e.Message);
                }
            }

        }

        /// <summary>
        /// Resets the database by its number and logs it by its display name.
        /// </summary>
        private async void ResetDatabase()
        {
            try
            {
                bool result = await TagAccess.ResetDatabase(Global.Hsm, SelectedDatabase.Value);                
                LogText("Reset database(" + SelectedDatabase.Key + ") " + (result ? "successfully" : "failed"));
            }
            catch (Exception e)
            {
                LogText("Exception - " + e.Message);
            }
        }

        /// <summary>
        /// Only the TagCfg of each pair is used and its int key is dropped. Both this Select and
        /// SetTags stay lazy, so TagItems are built when the view enumerates Tags, and errors from
        /// building them arise there, outside this try.
        /// </summary>
        private async void GetAllTerminalTags()
        {
            try
            {
                var tags = await TagAccess.ReadAllReaderTags(Global.Hsm, SelectedDatabase.Value, SelectedSlot);

                var tlvs = tags.Select(x => new TelsaLio.TLV(x.Value.Tag, x.Value.TagValue));

                Tags.SetTags(tlvs);
            }
            catch (Exception e)
            {
                LogText("Exception - " + e.Message);
            }
        }

        /// <summary>
        /// Sends a one-element TagCfg array with only Tag set; a null TagToAccess becomes an empty
        /// string.
        /// </summary>
        private async void SetTerminalTag()
        {
            try
            {
                TelsaLio.EMVTagXML.TagCfg tag = new TelsaLio.EMVTagXML.TagCfg();
                tag.Tag = TagToAccess == null ? "" : TagToAccess;

                bool result = await TagAccess.WriteReaderTag(Global.Hsm, SelectedDatabase.Value, SelectedSlot, new TelsaLio.EMVTagXML.TagCfg[] { tag } );
                LogText("Set reader tag " + (result ? "successfully" : "failed"));
            }
            catch (Exception e)
            {
                LogText("Exception - " + e.Message);
            }
        }

        /// <summary>
        /// Reads the tag named by TagToAccess from the selected database and slot and shows every
        /// returned entry.
        /// </summary>
        private async void GetTerminalTag()
        {
            try
            {
                TelsaLio.EMVTagXML.TagCfg tag = new TelsaLio.EMVTagXML.TagCfg();
                tag.Tag = TagToAccess == null ? "" : TagToAccess;

                var tags = await TagAccess.ReadReaderTag(Global.Hsm, SelectedDatabase.Value, SelectedSlot, new TelsaLio.EMVTagXML.TagCfg[] { tag });

                var tlvs = tags.Select(x => new TelsaLio.TLV(x.Tag, x.TagValue));

                Tags.SetTags(tlvs);
            }
            catch (Exception e)
            {
                LogText("Exception - " + e.Message);
            }
        }

        /// <summary>
        /// Mirrors GetAllTerminalTags against the application tag store.
        /// </summary>
        private async void GetAllApplicationTags()
        {
            try
            {
                var tags = await TagAccess.ReadAllApplicationTags(Global.Hsm, SelectedDatabase.Value, SelectedSlot);

                var tlvs = tags.Select(x => new TelsaLio.TLV(x.Value.Tag, x.Value.TagValue));

                Tags.SetTags(tlvs);
            }
            catch (Exception e)
            {
                LogText("Exception - " + e.Message);
            }
        }

        /// <summary>
        /// Mirrors SetTerminalTag against the application tag store.
        /// </summary>
        private async void SetApplicationTag()
        {
            try
            {
                TelsaLio.EMVTagXML.TagCfg tag = new TelsaLio.EMVTagXML.TagCfg();
                tag.Tag = TagToAccess == null ? "" : TagToAccess;

                bool result = await TagAccess.WriteApplicationTag(Global.Hsm, SelectedDatabase.Value, SelectedSlot, new TelsaLio.EMVTagXML.TagCfg[] { tag });
                LogText("Set reader tag " + (result ? "successfully" : "failed"));
            }
            catch (Exception e)
            {
                LogText("Exception - " + e.Message);
            }
        }

        /// <summary>
        /// Mirrors GetTerminalTag against the application tag store.
        /// </summary>
        private async void GetApplicationTag()
        {
            try
            {
                TelsaLio.EMVTagXML.TagCfg tag = new TelsaLio.EMVTagXML.TagCfg();
                tag.Tag = TagToAccess == null ? "" : TagToAccess;

                var tags = await TagAccess.ReadApplicationTag(Global.Hsm, SelectedDatabase.Value, SelectedSlot, new TelsaLio.EMVTagXML.TagCfg[] { tag });

                var tlvs = tags.Select(x => new TelsaLio.TLV(x.Tag, x.TagValue));

                Tags.SetTags(tlvs);
            }
            catch (Exception e)
            {
                LogText("Exception - " + e.Message);
            }
        }

        /// <summary>
        /// Mirrors GetAllTerminalTags against the DRL tag store.
        /// </summary>
        private async void GetAllDRLTags()
        {
            try
            {
                var tags = await TagAccess.ReadAllDRLTags(Global.Hsm, SelectedDatabase.Value, SelectedSlot);

                var tlvs = tags.Select(x => new TelsaLio.TLV(x.Value.Tag, x.Value.TagValue));

                Tags.SetTags(tlvs);
            }
            catch (Exception e)
            {
                LogText("Exception - " + e.Message);
            }
        }

        /// <summary>
        /// Mirrors SetTerminalTag against the DRL tag store.
        /// </summary>
        private async void SetDRLTag()
        {
            try
            {
                TelsaLio.EMVTagXML.TagCfg tag = new TelsaLio.EMVTagXML.TagCfg();
                tag.Tag = TagToAccess == null ? "" : TagToAccess;

                bool result = await TagAccess.WriteDRLTag(Global.Hsm, SelectedDatabase.Value, SelectedSlot, new TelsaLio.EMVTagXML.TagCfg[] { tag });
                LogText("Set reader tag " + (result ? "successfully" : "failed"));
            }
            catch (Exception e)
            {
                LogText("Exception - " + e.Message);
            }
        }

        /// <summary>
        /// Mirrors GetTerminalTag against the DRL tag store.
        /// </summary>
        private async void GetDRLTag()
        {
            try
            {
                TelsaLio.EMVTagXML.TagCfg tag = new TelsaLio.EMVTagXML.TagCfg();
                tag.Tag = TagToAccess == null ? "" : TagToAccess;

                var tags = await TagAccess.ReadDRLTag(Global.Hsm, SelectedDatabase.Value, SelectedSlot, new TelsaLio.EMVTagXML.TagCfg[] { tag });

                var tlvs = tags.Select(x => new TelsaLio.TLV(x.Tag, x.TagValue));

                Tags.SetTags(tlvs);
            }
            catch (Exception e)
            {
                LogText("Exception - " + e.Message);
            }
        }
    }

    /// <summary>
    /// Holds the rows shown in the tag list and raises a Tags change on every replacement; Tags is
    /// null after Clear.
    /// </summary>
    public class EMVTagListViewModel : INotifyPropertyChanged
    {
        public class TagItem
        {
            public string Tag { get; set; }
            public string Length { get; set; }
            public string Value { get; set; }
            public string Description { get; set; }

            /// <summary>
            /// Length treats Value as two characters per byte, so "9F02" gives 2 and an odd count
            /// rounds down; a null Value throws here.
            /// </summary>
            internal TagItem(TelsaLio.TLV tag)
            {
                Tag = tag.Tag;
                Value = tag.Value;
                Length = (tag.Value.Length / 2).ToString();

               // Each row looks up its description by tag through Global.GetTagDesc.
               Description = Global.GetTagDesc(Tag);
            }
        }

        public IEnumerable<TagItem> Tags { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void Change(string Property)
        {
            if(PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(Property));
            } 
        }

        /// <summary>
        /// Stores a lazy projection, so the view builds new TagItems each time it enumerates Tags.
        /// </summary>
        internal void SetTags(IEnumerable<TelsaLio.TLV> tags)
        {
            Tags = tags.Select(x => new TagItem(x));
            Change("Tags");
        }
        /// <summary>
        /// Setting Tags to null lets a bound list show no rows.
        /// </summary>
        internal void Clear()
        {
            Tags = null;
            Change("Tags");
        }
    }
}
