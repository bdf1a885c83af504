/*
 * Runs the shared reader tests against an oDynamoDevice over the simulated MTCMS reader, and adds
 * two checks of its own: Reset leaves the reader open, and a DRL operation only logs that the
 * reader has none.
 */
using System.Threading.Tasks;
using ApolloDTE.Models;
using ApolloDTE.Models.oDynamo;
using Xunit;

namespace BelteRio.Tests
{
    /// <summary>
    /// The jobs on the oDynamo reader (the MTCMS stand-in)
    /// </summary>
    public class ODynamoTests : ReaderTests
    {
        private protected override IDevice Device { get; } = new oDynamoDevice();
        /// <summary>
        /// Must equal the serial number and firmware that the simulated reader answers with.
        /// </summary>
        protected override string SerialNumber => "B212345678";
        protected override string FirmwareVersion => "1000000001";
        protected override string TagFile => "Data/TagConfig.xml";

        [Fact]
        public async Task ResetReopensTheReader()
        {
            await Open();
            await Ui.Until(() => Connected == true);
            Assert.True(await Device.Reset());
            Assert.True(Device.Opened);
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
