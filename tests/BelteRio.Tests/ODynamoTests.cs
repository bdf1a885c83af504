using System.IO;
using System.Threading.Tasks;
using ApolloDTE;
using ApolloDTE.Models;
using ApolloDTE.Models.oDynamo;
using TelsaLio;
using Xunit;

namespace BelteRio.Tests
{
    /// <summary>
    /// The jobs on the oDynamo reader (the MTCMS stand-in)
    /// </summary>
    public class ODynamoTests : ReaderTests
    {
        private protected override IDevice Device { get; } = new oDynamoDevice();
        protected override string SerialNumber => "B212345678";
        protected override string FirmwareVersion => "1000000001";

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
