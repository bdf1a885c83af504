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
        private int SlotChanges;

        private async Task Open()
        {
            Global.Init();
            Device.ConnectionStateChanged += (s, e) => Connected = e;
            IEnumerable<string> devs = await Device.GetDeviceList();
            Assert.True(await Device.Open(devs.First()));
        }

        private async Task<ApolloEMVTagsTabViewModel> OpenTagsTab()
        {
            await Open();
            var vm = new ApolloEMVTagsTabViewModel(Device);
            vm.PropertyChanged += (s, e) => { if (e.PropertyName == "SelectedSlot") SlotChanges++; };
            vm.AttachDevice(Device);
            await Ui.Until(() => SlotChanges == 2);
            return vm;
        }

        private async Task Operation(ApolloEMVTagsTabViewModel vm, string operation, int slot = 1)
        {
            int before = SlotChanges;
            vm.SelectedOperation = operation;
            await Ui.Until(() => SlotChanges > before);
            vm.SelectedSlot = slot;
        }

        private async Task Send(ApolloEMVTagsTabViewModel vm, string tag, string logged)
        {
            vm.TagToAccess = tag;
            vm.SendCommand.Execute(null);
            await Ui.Until(() => vm.Log != null && vm.Log.Contains(logged));
        }

        private async Task<List<EMVTagListViewModel.TagItem>> Get(ApolloEMVTagsTabViewModel vm, string tag = null)
        {
            vm.Tags.Clear();
            vm.TagToAccess = tag;
            vm.SendCommand.Execute(null);
            await Ui.Until(() => vm.Tags.Tags != null);
            return vm.Tags.Tags.ToList();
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
            var vm = await OpenTagsTab();
            await Operation(vm, "Set Terminal Tag");
            await Send(vm, "9F1A020840", "Set reader tag successfully");

            await Operation(vm, "Get Terminal Tag");
            var tag = Assert.Single(await Get(vm, "9F1A"));
            Assert.Equal(("9F1A", "2", "0840", "Terminal Country Code"), (tag.Tag, tag.Length, tag.Value, tag.Description));

            await Operation(vm, "Get All Terminal Tags");
            Assert.Equal(new[] { "9F1A" }, (await Get(vm)).Select(x => x.Tag));
        }

        [Fact]
        public async Task SetThenGetApplicationTagOnItsSlot()
        {
            var vm = await OpenTagsTab();
            await Operation(vm, "Set Application Tag", 3);
            await Send(vm, "9F0607A0000000041010", "Set reader tag successfully");

            await Operation(vm, "Get Application Tag", 3);
            Assert.Equal("A0000000041010", Assert.Single(await Get(vm, "9F06")).Value);
            await Operation(vm, "Get Application Tag", 1);
            Assert.Empty(await Get(vm, "9F06"));
        }

        [Fact]
        public async Task ResetDatabaseClearsTheTags()
        {
            var vm = await OpenTagsTab();
            await Operation(vm, "Set Terminal Tag");
            await Send(vm, "9F1A020840", "Set reader tag successfully");

            vm.ResetDatabaseCommand.Execute(null);
            await Ui.Until(() => vm.Log.Contains("Reset database(Contact) successfully"));
            await Operation(vm, "Get All Terminal Tags");
            Assert.Empty(await Get(vm));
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
            var vm = await OpenTagsTab();
            vm.SelectedOperation = "Get All DRL Tags";
            vm.SendCommand.Execute(null);
            await Ui.Until(() => vm.Log != null && vm.Log.Contains("Exception - No DRL for oDynamo"));
        }
    }
}
