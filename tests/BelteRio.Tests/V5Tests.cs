using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    /// The jobs on the V5 reader (the native MTSCRA stand-in). The simulated reader is one per process:
    /// the tests that write work in databases of their own, but for database 0 of the tests they share with oDynamo.
    /// </summary>
    public class V5Tests : ReaderTests
    {
        private V5Device V5 = new V5Device();
        private protected override IDevice Device => V5;
        protected override string SerialNumber => "B5V12345";
        protected override string FirmwareVersion => "1000003355 A";

        [Fact]
        public async Task OpenListsTheUsbReaderAndTakesTheDate()
        {
            Assert.StartsWith("USB", Assert.Single(await Open()));
            Assert.True(Connected);
            Assert.True(V5.Opened);

            // the set date and time command that MainWindowViewModel sends after connecting
            Assert.Equal("00000000", await V5.SendExtendedCommand("030C001C00" + new string('0', 32) + "0C0B0A1E000012" + "00000000"));
        }

        [Fact]
        public async Task SetThenGetApplicationTagInItsDatabaseAndSlot()
        {
            var tab = await OpenTagsTab(2);
            await tab.Operation("Set Application Tag", 3);
            await tab.Send("9F0607A0000000041010", "Set reader tag successfully");

            await tab.Operation("Get Application Tag", 3);
            Assert.Equal("A0000000041010", Assert.Single(await tab.Get("9F06")).Value);
            await tab.Operation("Get Application Tag", 1);
            Assert.Empty(await tab.Get("9F06"));
            await tab.Database(1);
            await tab.Operation("Get Application Tag", 3);
            Assert.Empty(await tab.Get("9F06"));
        }

        [Fact]
        public async Task SetThenGetDrlTag()
        {
            var tab = await OpenTagsTab(1);
            await tab.Operation("Set DRL Tag", 2);
            await tab.Send("DFDF3006000000010000", "Set reader tag successfully");

            await tab.Operation("Get DRL Tag", 2);
            Assert.Equal("000000010000", Assert.Single(await tab.Get("DFDF30")).Value);
        }

        [Fact]
        public async Task LoadThenVerifyTagFileReportsAChangedValue()
        {
            await Open();
            var access = (IEMVTagsAccess)Device.GetFunctionModel(typeof(IEMVTagsAccess));
            var tags = EMVTagXML.TAGconfig.fromFile("Data/V5TagConfig.xml");
            Assert.True(await access.LoadTagsToDevice(Global.Hsm, tags));
            Assert.Empty(await access.CompareTagsWithDevice(Global.Hsm, tags));

            // 9F1A changed to the value that 5F2A holds
            string changed = Path.GetTempFileName();
            File.WriteAllText(changed, File.ReadAllText("Data/V5TagConfig.xml").Replace("<TagValue>0840</TagValue>", "<TagValue>0978</TagValue>"));
            var result = await access.CompareTagsWithDevice(Global.Hsm, EMVTagXML.TAGconfig.fromFile(changed));
            Assert.Equal(new[] { KeyValuePair.Create("9F1A", "0978") }, result);
        }

        [Fact]
        public async Task CaPublicKeysLoadReadVerifyAndRemove()
        {
            await Open();
            var keys = CAPK.CAPKeys.fromFile("Data/CAPKeys.xml");
            var access = (ICAPKAccess)Device.GetFunctionModel(typeof(ICAPKAccess));
            Assert.True(await access.LoadkeysToDevice(Global.Hsm, keys));

            var vm = new ApolloCAPKTabViewModel(Device);
            vm.AttachDevice(Device);
            await Ui.Until(() => vm.Databases != null);
            vm.SelectedDatabase = vm.Databases.First(x => x.Value == 1);
            async Task<List<CADisplayItem>> ReadAll()
            {
                vm.CaKeys = null;
                vm.SelectedOperation = "Read All";
                vm.SendCommand.Execute(null);
                await Ui.Until(() => vm.CaKeys != null);
                return vm.CaKeys.Cast<CADisplayItem>().ToList();
            }

            var read = await ReadAll();
            Assert.Equal(new byte[] { 1, 2 }, read.Select(x => x.caSlot));
            Assert.Equal(keys.PKey.Select(x => (x.RID, x.RIDKeyIndex, x.Exponent, x.Modulus, x.CheckSum)),
                read.Select(x => (x.caRID, x.caIndex, x.caExp, x.caModulus, x.caCheckSum)));
            Assert.Empty(await access.CompareKeysWithDevice(Global.Hsm, keys));

            vm.SelectedCaKey = read[0];
            vm.SelectedOperation = "Remove Select CA Public Key";
            vm.SendCommand.Execute(null);
            await Ui.Until(() => vm.Log.Contains("Remove Key (PayPass,1) -> True"));
            Assert.Equal(new byte[] { 2 }, (await ReadAll()).Select(x => x.caSlot));
            Assert.Equal(new[] { "A000000004" }, (await access.CompareKeysWithDevice(Global.Hsm, keys)).Keys);

            vm.SelectedOperation = "Remove All CA Public Keys";
            vm.SendCommand.Execute(null);
            await Ui.Until(() => vm.Log.Contains("Clear CAPK for PayPass -> True"));
            Assert.Empty(await ReadAll());
        }

        [Fact]
        public async Task GetTagWithATypingMistakeIsLogged()
        {
            var tab = await OpenTagsTab();
            await tab.Operation("Get Terminal Tag");
            await tab.Send("9F1G", "Exception - Failed on extended command");
        }
    }
}
