using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ApolloDTE;
using ApolloDTE.Models;
using ApolloDTE.Models.oDynamo;
using ApolloDTE.ViewModels;
using TelsaLio;
using Xunit;

namespace BelteRio.Tests
{
    /// <summary>
    /// The jobs on the oDynamo reader (the MTCMS stand-in), joined as MainWindowViewModel joins them
    /// </summary>
    public class ODynamoTests
    {
        private oDynamoDevice Device = new oDynamoDevice();
        private bool? Connected;

        private async Task Open()
        {
            Global.Init();
            Device.ConnectionStateChanged += (s, e) => Connected = e;
            IEnumerable<string> devs = await Device.GetDeviceList();
            Assert.True(await Device.Open(devs.First()));
        }

        private async Task<TagsTab> OpenTagsTab()
        {
            await Open();
            return await TagsTab.Attach(Device);
        }

        [Fact]
        public async Task OpenReportsSerialNumberAndFirmware()
        {
            await Open();
            await Ui.Until(() => Connected == true);
            var info = (IDeviceInfo)Device.GetFunctionModel(typeof(IDeviceInfo));

            Assert.Equal("B212345678", (await info.GetInfo("SerialNumber")).Value);
            Assert.Equal("1000000001", (await info.GetInfo("FirmwareVersion")).Value);
        }

        [Fact]
        public async Task SetThenGetTerminalTag()
        {
            var tab = await OpenTagsTab();
            await tab.Operation("Set Terminal Tag");
            await tab.Send("9F1A020840", "Set reader tag successfully");

            await tab.Operation("Get Terminal Tag");
            var tag = Assert.Single(await tab.Get("9F1A"));
            Assert.Equal(("9F1A", "2", "0840", "Terminal Country Code"), (tag.Tag, tag.Length, tag.Value, tag.Description));

            await tab.Operation("Get All Terminal Tags");
            Assert.Equal(new[] { "9F1A" }, (await tab.Get()).Select(x => x.Tag));
        }

        [Fact]
        public async Task SetThenGetApplicationTagOnItsSlot()
        {
            var tab = await OpenTagsTab();
            await tab.Operation("Set Application Tag", 3);
            await tab.Send("9F0607A0000000041010", "Set reader tag successfully");

            await tab.Operation("Get Application Tag", 3);
            Assert.Equal("A0000000041010", Assert.Single(await tab.Get("9F06")).Value);
            await tab.Operation("Get Application Tag", 1);
            Assert.Empty(await tab.Get("9F06"));
        }

        [Fact]
        public async Task ResetDatabaseClearsTheTags()
        {
            var tab = await OpenTagsTab();
            await tab.Operation("Set Terminal Tag");
            await tab.Send("9F1A020840", "Set reader tag successfully");

            tab.Vm.ResetDatabaseCommand.Execute(null);
            await Ui.Until(() => tab.Vm.Log.Contains("Reset database(Contact) successfully"));
            await tab.Operation("Get All Terminal Tags");
            Assert.Empty(await tab.Get());
        }

        [Fact]
        public async Task LoadThenVerifyTagFile()
        {
            await Open();
            var access = (IEMVTagsAccess)Device.GetFunctionModel(typeof(IEMVTagsAccess));
            var tags = EMVTagXML.TAGconfig.fromFile("Data/TagConfig.xml");
            Assert.True(await access.LoadTagsToDevice(Global.Hsm, tags));
            Assert.Empty(await access.CompareTagsWithDevice(Global.Hsm, tags));

            string changed = Path.GetTempFileName();
            File.WriteAllText(changed, File.ReadAllText("Data/TagConfig.xml").Replace("A0000000031010", "A0000000041010"));
            var result = await access.CompareTagsWithDevice(Global.Hsm, EMVTagXML.TAGconfig.fromFile(changed));
            Assert.Equal("A0000000041010", Assert.Single(result, x => x.Key == "2-9F06").Value);
            Assert.Single(result);
        }

        [Fact]
        public async Task DrlOperationReportsThatThereIsNoDrl()
        {
            var tab = await OpenTagsTab();
            tab.Vm.SelectedOperation = "Get All DRL Tags";
            tab.Vm.SendCommand.Execute(null);
            await Ui.Until(() => tab.Vm.Log != null && tab.Vm.Log.Contains("Exception - No DRL for oDynamo"));
        }
    }
}
