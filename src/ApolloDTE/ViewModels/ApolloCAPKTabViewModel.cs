/*
 * Backs the CA public key tab: it gets an ICAPKAccess from the attached device, lists its
 * databases and runs the operation chosen by name through Send. ReadAll caches the keys it reads
 * in CurrentKeys, and Remove later looks the selected slot up there, so removal works only on keys
 * from the last read. Loading and verifying read keys from a file the user picks and pass them
 * with Global.Hsm to the access object. Each operation writes progress and caught exceptions into
 * Log, and Enabled is re-raised when the connection state changes.
 */
using ApolloDTE.Models;
using TelsaLio;
using static TelsaLio.CAPK;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ApolloDTE.ViewModels {
    class ApolloCAPKTabViewModel : ICAPKViewModel
    {
        private IDevice Device;
        /// <summary>
        /// False until AttachDevice has set the access object and the device is open; the binding
        /// is refreshed only through Update on connection changes.
        /// </summary>
        public bool Enabled
        {
            get => Device != null && _capk != null && Device.Opened;
        }

        Dictionary<string, Action> OperationActions = new Dictionary<string, Action>();
        List<KeyValuePair<int, CAPKItem>> CurrentKeys = new List<KeyValuePair<int, CAPKItem>>();
        /// <summary>
        /// The remove operations are offered only if Global.Hsm is set when the view model is
        /// built; setting it later does not add them.
        /// </summary>
        public ApolloCAPKTabViewModel(IDevice Device) : base()
        {
            Title = "CA Public Key";
            OperationActions.Add("Read All", ReadAll);
            if (Global.Hsm != null)
            {
                OperationActions.Add("Remove Select CA Public Key", Remove);
                OperationActions.Add("Remove All CA Public Keys", RemoveAll);
            }
            SendCommand = new BaseCommand(Send);
            Operations = OperationActions.Keys;
            // The first key becomes the default operation.
            SelectedOperation = Operations.First();
            LoadFromFileCommand = new BaseCommand(LoadCAPKFromFile);
            VerifyWithFileCommand = new BaseCommand(VerifyCAPKWithFile);
        }

        /// <summary>
        /// Runs as async void, so failures from GetDatabases are logged here instead of reaching
        /// the caller.
        /// </summary>
        public override async void AttachDevice(IDevice Device)
        {
            this.Device = Device;
            _capk = (ICAPKAccess)Device.GetFunctionModel(typeof(ICAPKAccess));
            try
            {
                var db = await _capk.GetDatabases(Global.Hsm);
                // The map is inverted to name-to-id: SelectedDatabase.Key is the name shown in the
                // log and SelectedDatabase.Value is the id passed to the device calls.
                Databases = db.ToDictionary(x => x.Value, x => x.Key);
                SelectedDatabase = Databases.First();
                Change(nameof(Databases));
                Change(nameof(SelectedDatabase));
            }
            catch (Exception e)
            {
                LogText("Exception in get databases. " + e.Message);
            }
            // The handler is attached after the try, so it is attached even when reading the
            // databases failed.
            Device.ConnectionStateChanged += Device_ConnectionStateChanged;
        }

        protected void LogText(string Info) {
            // Each entry is appended on its own line, and the change is raised so the bound text
            // updates.
            Log = Log + Info + "\n";
            Change(nameof(Log));
        }
        private async void ReadAll()
        {
            try
            {
                LogText("Read All from database (" + SelectedDatabase.Key + ")");
                var Keys = await _capk.ReadAllKeys(Global.Hsm,SelectedDatabase.Value);
                // Refilling the cache before building the display list keeps Remove's slot lookup
                // in step with the rows shown.
                CurrentKeys.Clear();
                CurrentKeys.AddRange(Keys);
                CaKeys = Keys.Select(x => new CADisplayItem(x.Key, x.Value));
                LogText("Read All from database (" + SelectedDatabase.Key + ") -> Done");
                Change(nameof(CaKeys));
            }
            catch (Exception e) {
                LogText("Exception in read all CAPK. " + e.Message);
            }
        }
        private async void Remove()
        {
            if (SelectedCaKey != null)
            {
                try
                {
                    CADisplayItem Key = SelectedCaKey as CADisplayItem;
                    // First throws when the slot is not in the cache from the last ReadAll; the
                    // catch below logs it.
                    var SelectKey = CurrentKeys.First(x => x.Key == Key.caSlot);
                    LogText(String.Format("Remove Key ({0},{1})", SelectedDatabase.Key, SelectKey.Key));
                    bool result = await _capk.RemoveKeyFromDevice(Global.Hsm,SelectedDatabase.Value, SelectKey.Key, SelectKey.Value);
                    LogText(String.Format("Remove Key ({0},{1}) -> {2}", SelectedDatabase.Key, SelectKey.Key, result));
                }
                catch (Exception e)
                {
                    LogText("Remove Key : " + e.Message);
                }
            }
        }
        private async void RemoveAll()
        {
            try
            {
                LogText("Clear CAPK for " + SelectedDatabase.Key);
                bool result = await _capk.ClearAllKeys(Global.Hsm,SelectedDatabase.Value);
                LogText(String.Format("Clear CAPK for {0} -> {1}", SelectedDatabase.Key,result));
            }
            catch (Exception e) {
                LogText("Exception in remove all CAPK. " + e.Message);
            }
        }

        /// <summary>
        /// Only failures raised before an operation's first await reach this catch; the async void
        /// operations log their own later exceptions.
        /// </summary>
        private void Send()
        {
            try {
                OperationActions[SelectedOperation]();
            }
            catch(Exception e){
                LogText("Exception in " + SelectedOperation + " " + e.Message);
            }
        }

        private void Device_ConnectionStateChanged(object sender, bool e) {
            Update();
        }

        private void Update()
        {
            Change(nameof(Enabled));
        }

        private async void LoadCAPKFromFile()
        {
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();

            bool? bShow = ofd.ShowDialog();
            if (bShow == true)
            {
                try
                {
                    var caKeys = CAPKeys.fromFile(ofd.FileName);
                    LogText("Load CAPK from " + ofd.FileName);
                    var success = await _capk.LoadkeysToDevice(Global.Hsm,caKeys);
                    LogText(String.Format("Load CAPK from {0} -> {1}", ofd.FileName, success)); 
                }
                catch (Exception e)
                {
                    LogText("Load CAPK from " + ofd.FileName + " exception : " + e.Message);
                }
            }
        }
        private async void VerifyCAPKWithFile()
        {
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();

            bool? bShow = ofd.ShowDialog();
            if (bShow == true)
            {
                try
                {
                    var caKeys = CAPKeys.fromFile(ofd.FileName);
                    LogText("Load CAPK from " + ofd.FileName);
                    var result = await _capk.CompareKeysWithDevice(Global.Hsm, caKeys);
                    // An empty result means every key matched; each mismatch is then logged as a
                    // key and value pair.
                    bool success = result.Count == 0;
                    LogText(String.Format("Compare CAPK from {0} -> {1}", ofd.FileName, success));
                    foreach (var item in result)
                        LogText("Error Item : " + item.Key + "  ->  " + item.Value);
                }
                catch (Exception e)
                {
                    LogText("Compare CAPK with " + ofd.FileName + " exception : " + e.Message);
                }
            }
        }
    }
}
