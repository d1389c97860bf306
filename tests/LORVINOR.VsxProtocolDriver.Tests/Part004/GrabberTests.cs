using System.Threading.Tasks;
using LORVINOR.VsxProtocolDriver.Types;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part004
{
    /// <summary>
    /// The container grabber before the driver is connected (the grabbers on a device's frames:
    /// Device/Streaming/StreamingTests).
    /// </summary>
    public class GrabberTests
    {
        [Fact]
        public async Task GrabbersReportNoConnectionBeforeTheDriverIsConnected()
        {
            var driver = VsxProtocolDriverImpl.InitTcpDevice("127.0.0.1", 0);
            driver.ResetDynamicContainerGrabber(5, Strategy.Drop);

            var (ok, _, _, error) = await driver.GetDynamicContainer(20);

            Assert.False(ok);
            Assert.Equal(ErrorId.NotConnectedWithDevice, error.Id);
            Assert.Equal(0, driver.DynamicContainerQueueSize);
        }
    }
}
