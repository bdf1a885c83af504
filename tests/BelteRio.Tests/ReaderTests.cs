/*
 * Defines once the tests that every reader class must pass; each subclass supplies the device and
 * the serial number, firmware, tag file and application database it expects, and xUnit runs every
 * fact here for every subclass. A test opens the reader through Open, which records connection
 * events in Connected, and often wraps the device in a TagsTab to work the EMV tags view model.
 * Results arrive through events and async handlers, so assertions wait with Ui.Until, and Dispose
 * closes the reader after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ApolloDTE;
using ApolloDTE.Models;
using TelsaLio;
using Xunit;

namespace BelteRio.Tests
{
    /// <summary>
    /// The jobs that both readers do alike, joined as MainWindowViewModel joins them: Global.Init, GetDeviceList and Open,
    /// GetFunctionModel, and the tab view models as a user works them
    /// </summary>
    public abstract class ReaderTests : IDisposable
    {
        private protected abstract IDevice Device { get; }
        protected abstract string SerialNumber { get; }
        protected abstract string FirmwareVersion { get; }
        /// <summary>
        /// A TAGconfig file in which 9F1A is 0840 and 5F2A is 0978
        /// </summary>
        protected abstract string TagFile { get; }
        /// <summary>
        /// Database used by the application tag test; 0 skips that test's check that another
        /// database stays empty.
        /// </summary>
        protected virtual int ApplicationDatabase => 0;
        /// <summary>
        /// Null until the first ConnectionStateChanged event, then the last state that event
        /// reported.
        /// </summary>
        protected bool? Connected;

        protected async Task<IEnumerable<string>> Open()
        {
            Global.Init();
            Device.ConnectionStateChanged += (s, e) => Connected = e;
            IEnumerable<string> devs = await Device.GetDeviceList();
            // First throws if no reader is listed, and Open must answer true.
            Assert.True(await Device.Open(devs.First()));
            return devs;
        }

        /// <summary>
        /// Closes the reader after each test, so that the next one opens it again
        /// </summary>
        public void Dispose() => Device.Close().Wait();

        private protected async Task<TagsTab> OpenTagsTab(int database = 0)
        {
            await Open();
            var tab = await TagsTab.Attach(Device);
            // Choosing the database reloads the slots, and Database waits for that reload even for
            // database 0.
            await tab.Database(database);
            return tab;
        }

        [Fact]
        public async Task OpenReportsSerialNumberAndFirmware()
        {
            await Open();
            // The information is read only after the connected event has arrived.
            await Ui.Until(() => Connected == true);
            var info = (IDeviceInfo)Device.GetFunctionModel(typeof(IDeviceInfo));

            Assert.Equal(SerialNumber, (await info.GetInfo("SerialNumber")).Value);
            Assert.Equal(FirmwareVersion, (await info.GetInfo("FirmwareVersion")).Value);
        }

        [Fact]
        public async Task SetThenGetTerminalTag()
        {
            var tab = await OpenTagsTab();
            await tab.Operation("Set Terminal Tag");
            // The typed text is a whole TLV: tag 9F1A, length 02, value 0840. The Length shown in
            // the list is the decimal byte count "2".
            await tab.Send("9F1A020840", "Set reader tag successfully");

            await tab.Operation("Get Terminal Tag");
            var tag = Assert.Single(await tab.Get("9F1A"));
            Assert.Equal(("9F1A", "2", "0840", "Terminal Country Code"), (tag.Tag, tag.Length, tag.Value, tag.Description));

            await tab.Operation("Get All Terminal Tags");
            // Exactly one tag is expected, so the reader must start each test with no other
            // terminal tags.
            Assert.Equal(new[] { "9F1A" }, (await tab.Get()).Select(x => x.Tag));
        }

        [Fact]
        public async Task SetThenGetApplicationTagInItsDatabaseAndSlot()
        {
            var tab = await OpenTagsTab(ApplicationDatabase);
            await tab.Operation("Set Application Tag", 3);
            // Tag 9F06, length 07, then seven bytes written as fourteen hex digits.
            await tab.Send("9F0607A0000000041010", "Set reader tag successfully");

            await tab.Operation("Get Application Tag", 3);
            Assert.Equal("A0000000041010", Assert.Single(await tab.Get("9F06")).Value);
            await tab.Operation("Get Application Tag", 1);
            // Slot 1 must not see slot 3's tag, and with a nonzero application database, slot 3 of
            // database 0 must not see it either.
            Assert.Empty(await tab.Get("9F06"));
            if (ApplicationDatabase != 0)
            {
                await tab.Database(0);
                await tab.Operation("Get Application Tag", 3);
                Assert.Empty(await tab.Get("9F06"));
            }
        }

        [Fact]
        public async Task ResetDatabaseClearsTheTags()
        {
            var tab = await OpenTagsTab();
            await tab.Operation("Set Terminal Tag");
            await tab.Send("9F1A020840", "Set reader tag successfully");

            // The reset runs from its own command and can be observed only through the log line it
            // writes.
            tab.Vm.ResetDatabaseCommand.Execute(null);
            await Ui.Until(() => tab.Vm.Log.Contains("Reset database(Contact) successfully"));
            await tab.Operation("Get All Terminal Tags");
            Assert.Empty(await tab.Get());
        }

        [Fact]
        public async Task LoadThenVerifyTagFileReportsAChangedValue()
        {
            // what LoadTagsFromFile and VerifyTagsWithFile do after their file dialog
            await Open();
            var access = (IEMVTagsAccess)Device.GetFunctionModel(typeof(IEMVTagsAccess));
            var tags = EMVTagXML.TAGconfig.fromFile(TagFile);
            // Loading a file and then comparing the reader with the same file must find no
            // difference.
            Assert.True(await access.LoadTagsToDevice(Global.Hsm, tags));
            Assert.Empty(await access.CompareTagsWithDevice(Global.Hsm, tags));

            // 9F1A changed to the value that 5F2A holds
            string changed = Path.GetTempFileName();
            // Only 9F1A holds 0840 in the tag file, so the replacement changes that tag alone. The
            // comparison then reports the tag with the file's new value, not the reader's.
            File.WriteAllText(changed, File.ReadAllText(TagFile).Replace("<TagValue>0840</TagValue>", "<TagValue>0978</TagValue>"));
            var result = await access.CompareTagsWithDevice(Global.Hsm, EMVTagXML.TAGconfig.fromFile(changed));
            Assert.Equal(new[] { KeyValuePair.Create("9F1A", "0978") }, result);

            // an empty reader tag list and a slot without tags are skipped
            File.WriteAllText(changed, "<TAGconfig PaymentBrandGroupID=\"0\"><ReaderTags /><Slots><SlotApplTag><SlotNum>3</SlotNum></SlotApplTag></Slots></TAGconfig>");
            var empty = EMVTagXML.TAGconfig.fromFile(changed);
            // Empty lists must still load as true and compare as empty.
            Assert.True(await access.LoadTagsToDevice(Global.Hsm, empty));
            Assert.Empty(await access.CompareTagsWithDevice(Global.Hsm, empty));
        }
    }
}
