/*
 * Runs the shared reader tests against a V5Device and adds cases only the V5 reader has. These
 * cover opening and raw extended commands, including many sent at once, and the main window's load
 * and close steps driven through reflection. They also cover a DRL tag, the CA public key load,
 * read, compare and remove cycle, and the logged failure of a malformed tag. An
 * ApplicationDatabase of 2 keeps the shared application tag test off database 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ApolloDTE;
using ApolloDTE.Models;
using ApolloDTE.Models.V5;
using ApolloDTE.ViewModels;
using TelsaLio;
using Xunit;

namespace BelteRio.Tests
{
    /// <summary>
    /// The jobs on the V5 reader (the native MTSCRA stand-in). The simulated reader is one per process and the tests
    /// of a class run one after another; those that write beyond database 0 each take a database of their own.
    /// </summary>
    public class V5Tests : ReaderTests
    {
        /// <summary>
        /// Kept as a field so the tests can reach V5-only members, while the base class sees the
        /// same object through Device.
        /// </summary>
        private V5Device V5 = new V5Device();
        private protected override IDevice Device => V5;
        protected override string SerialNumber => "B5V12345";
        protected override string FirmwareVersion => "1000003355 A";
        protected override string TagFile => "Data/V5TagConfig.xml";
        protected override int ApplicationDatabase => 2;

        [Fact]
        public async Task OpenListsTheUsbReaderAndTakesTheDate()
        {
            Assert.StartsWith("USB", Assert.Single(await Open()));
            // Unlike the oDynamo tests, there is no wait here: the connected state is expected to
            // be set by the time Open returns.
            Assert.True(Connected);
            Assert.True(V5.Opened);

            // the set date and time command that MainWindowViewModel sends after connecting
            Assert.Equal("00000000", await V5.SendExtendedCommand("030C001C00" + new string('0', 32) + "0C0B0A1E000012" + "00000000"));

            // commands sent at once each get their own answer: the slot that they read
            var slots = Enumerable.Range(1, 16).Select(x => x.ToString("X2")).ToArray();
            for (int i = 0; i < 1000; i++)
            {
                var answers = await Task.WhenAll(slots.Select(x => V5.SendExtendedCommand("03080003" + x + "0F00")));
                // Task.WhenAll keeps request order, so the byte at hex position 8 of each answer
                // must be the slot of its own request. This is checked over 1000 rounds of 16
                // concurrent sends.
                Assert.Equal(slots, answers.Select(x => x.Substring(8, 2)));
            }
        }

        [Fact]
        public async Task MainWindowCloseClosesTheReaderAndClearsTheWindow()
        {
            // Open's steps for the V5 reader; Open itself names MessageBox, which can't run here
            var vm = new MainWindowViewModel();
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // The private handler is bound by name so that connection events reach the view model.
            V5.ConnectionStateChanged += (EventHandler<bool>)Delegate.CreateDelegate(typeof(EventHandler<bool>), vm, "Device_ConnectionStateChanged");
            Assert.True(await V5.Open((await V5.GetDeviceList()).First()));
            // Setting the private Device field and calling LoadTabs repeats what Open does after
            // connecting.
            typeof(MainWindowViewModel).GetField("Device", flags).SetValue(vm, V5);
            typeof(MainWindowViewModel).GetMethod("LoadTabs", flags).Invoke(vm, null);
            await Ui.Until(() => vm.SerialNumber == SerialNumber && vm.FirmwareVersion == FirmwareVersion);
            // Two main tabs are expected once the serial number and firmware have been read.
            Assert.Equal(2, vm.MainTabs.Count);

            vm.CloseCommand.Execute(null);
            // Close must clear the serial number to an empty string, set MainTabs to null and
            // close the reader.
            await Ui.Until(() => vm.SerialNumber == "" && vm.MainTabs == null);
            Assert.False(V5.Opened);
        }

        [Fact]
        public async Task SetThenGetDrlTag()
        {
            var tab = await OpenTagsTab(1);
            await tab.Operation("Set DRL Tag", 2);
            // Tag DFDF30, length 06, then six bytes. Database 1, slot 2 stays apart from the other
            // tests' writes.
            await tab.Send("DFDF3006000000010000", "Set reader tag successfully");

            await tab.Operation("Get DRL Tag", 2);
            Assert.Equal("000000010000", Assert.Single(await tab.Get("DFDF30")).Value);
        }

        [Fact]
        public async Task CaPublicKeysLoadReadVerifyAndRemove()
        {
            await Open();
            var keys = CAPK.CAPKeys.fromFile("Data/CAPKeys.xml");
            var access = (ICAPKAccess)Device.GetFunctionModel(typeof(ICAPKAccess));
            // two keys of one RID, both missing from the reader
            Assert.Equal(new[] { "A000000004-05", "A000000004-06" }, (await access.CompareKeysWithDevice(Global.Hsm, keys)).Keys);
            Assert.False(await access.LoadkeysToDevice(null, keys)); // no HSM to sign with: no key is loaded
            Assert.True(await access.LoadkeysToDevice(Global.Hsm, keys));

            var vm = new ApolloCAPKTabViewModel(Device);
            vm.AttachDevice(Device);
            await Ui.Until(() => vm.Databases != null);
            vm.SelectedDatabase = vm.Databases.First(x => x.Value == 1);
            async Task<List<CADisplayItem>> ReadAll()
            {
                // Reset to null so the wait ends on this read, not the previous one.
                vm.CaKeys = null;
                vm.SelectedOperation = "Read All";
                vm.SendCommand.Execute(null);
                await Ui.Until(() => vm.CaKeys != null);
                return vm.CaKeys.Cast<CADisplayItem>().ToList();
            }

            var read = await ReadAll();
            // Reader slots start at 1, and every field must come back exactly as the file has it.
            Assert.Equal(new byte[] { 1, 2 }, read.Select(x => x.caSlot));
            Assert.Equal(keys.PKey.Select(x => (x.RID, x.RIDKeyIndex, x.Exponent, x.Modulus, x.CheckSum)),
                read.Select(x => (x.caRID, x.caIndex, x.caExp, x.caModulus, x.caCheckSum)));
            Assert.Empty(await access.CompareKeysWithDevice(Global.Hsm, keys));

            vm.SelectedCaKey = read[0];
            vm.SelectedOperation = "Remove Select CA Public Key";
            vm.SendCommand.Execute(null);
            await Ui.Until(() => vm.Log.Contains("Remove Key (PayPass,1) -> True"));
            // Removing the key in slot 1 leaves only slot 2, and the compare again reports the
            // removed key as missing.
            Assert.Equal(new byte[] { 2 }, (await ReadAll()).Select(x => x.caSlot));
            Assert.Equal(new[] { "A000000004-05" }, (await access.CompareKeysWithDevice(Global.Hsm, keys)).Keys);

            vm.SelectedOperation = "Remove All CA Public Keys";
            vm.SendCommand.Execute(null);
            await Ui.Until(() => vm.Log.Contains("Clear CAPK for PayPass -> True"));
            // Removing all keys must leave the database empty.
            Assert.Empty(await ReadAll());
        }

        [Fact]
        public async Task GetTagWithATypingMistakeIsLogged()
        {
            var tab = await OpenTagsTab();
            await tab.Operation("Get Terminal Tag");
            // G is not a hex digit, so the extended command fails, and the failure must show up in
            // the log.
            await tab.Send("9F1G", "Exception - Failed on extended command");
        }
    }
}
