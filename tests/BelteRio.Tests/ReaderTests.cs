using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ApolloDTE;
using ApolloDTE.Models;
using Xunit;

namespace BelteRio.Tests
{
    /// <summary>
    /// The jobs that both readers do alike, joined as MainWindowViewModel joins them: Global.Init, GetDeviceList and Open,
    /// GetFunctionModel, and the tab view models as a user works them
    /// </summary>
    public abstract class ReaderTests
    {
        private protected abstract IDevice Device { get; }
        protected abstract string SerialNumber { get; }
        protected abstract string FirmwareVersion { get; }
        protected bool? Connected;

        protected async Task<IEnumerable<string>> Open()
        {
            Global.Init();
            Device.ConnectionStateChanged += (s, e) => Connected = e;
            IEnumerable<string> devs = await Device.GetDeviceList();
            Assert.True(await Device.Open(devs.First()));
            return devs;
        }

        private protected async Task<TagsTab> OpenTagsTab(int database = 0)
        {
            await Open();
            var tab = await TagsTab.Attach(Device);
            await tab.Database(database);
            return tab;
        }

        [Fact]
        public async Task OpenReportsSerialNumberAndFirmware()
        {
            await Open();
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
            await tab.Send("9F1A020840", "Set reader tag successfully");

            await tab.Operation("Get Terminal Tag");
            var tag = Assert.Single(await tab.Get("9F1A"));
            Assert.Equal(("9F1A", "2", "0840", "Terminal Country Code"), (tag.Tag, tag.Length, tag.Value, tag.Description));

            await tab.Operation("Get All Terminal Tags");
            Assert.Equal(new[] { "9F1A" }, (await tab.Get()).Select(x => x.Tag));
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
    }
}
