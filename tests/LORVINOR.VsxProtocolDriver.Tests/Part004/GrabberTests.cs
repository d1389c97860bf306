using System.Threading.Tasks;
using LORVINOR.VsxProtocolDriver.Communication.Vsx;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Types;
using Xunit;
using static LORVINOR.VsxProtocolDriver.Tests.Part004.DriverProbe;

namespace LORVINOR.VsxProtocolDriver.Tests.Part004
{
    /// <summary>
    /// The container and log grabbers: what a full queue keeps under each strategy, and a wait
    /// that ends without data.
    /// </summary>
    public class GrabberTests
    {
        [Theory]
        [InlineData(Strategy.Buffer, 1, 1)]
        [InlineData(Strategy.Drop, 0, 0)]
        public async Task ContainerGrabberKeepsFramesByStrategy(Strategy strategy, int firstKept, int expectedMissing)
        {
            var driver = NewDriver();
            var factory = Factory(driver);
            factory.ContainerMessageList = new BlockingList<IVsxDynamicContainer>(1, Strategy.Buffer);
            driver.ResetDynamicContainerGrabber(2, strategy);
            var frames = new IVsxDynamicContainer[] { new VsxDynamicContainerMessage(), new VsxDynamicContainerMessage(), new VsxDynamicContainerMessage() };
            foreach (var frame in frames)
            {
                factory.ContainerMessageList.Enqueue(frame);
            }

            Assert.Equal((strategy, 2, 2), (driver.ContainerGrabberStrategy, driver.DynamicContainerQueueSize, driver.NumberOfCachedContainers));
            Assert.Same(frames[firstKept], driver.GetCachedContainer(0));
            var (ok, container, missing, _) = await driver.GetDynamicContainer(1000);
            Assert.True(ok);
            Assert.Same(frames[firstKept], container);
            Assert.Equal(expectedMissing, missing);
            (ok, container, _, _) = await driver.GetDynamicContainer(1000);
            Assert.Same(frames[firstKept + 1], container);

            var (okEmpty, _, _, error) = await driver.GetDynamicContainer(20);
            Assert.False(okEmpty);
            Assert.Equal(ErrorId.Timeout, error.Id);
        }

        [Theory]
        [InlineData(Strategy.Buffer, 1, 1)]
        [InlineData(Strategy.Drop, 0, 0)]
        public async Task LogGrabberKeepsMessagesByStrategy(Strategy strategy, int firstKept, int expectedMissing)
        {
            var driver = NewDriver();
            var factory = Factory(driver);
            factory.LogMessageList = new BlockingList<VsxLogMessage>(100, Strategy.Buffer);
            driver.ResetLogMessageGrabber(2, -1, strategy);
            var messages = new[] { new VsxLogMessage(), new VsxLogMessage(), new VsxLogMessage() };
            foreach (var message in messages)
            {
                factory.LogMessageList.Enqueue(message);
            }

            Assert.Equal((strategy, 2), (driver.LogGrabberStrategy, driver.LogMessageQueueSize));
            var (ok, log, missing, _) = await driver.GetLogMessage(1000);
            Assert.True(ok);
            Assert.Same(messages[firstKept], log);
            Assert.Equal(expectedMissing, missing);
        }

        [Fact]
        public async Task GrabbersReportNoConnectionBeforeTheDriverIsConnected()
        {
            var driver = NewDriver();
            driver.ResetDynamicContainerGrabber(5, Strategy.Drop);

            var (ok, _, _, error) = await driver.GetDynamicContainer(20);

            Assert.False(ok);
            Assert.Equal(ErrorId.NotConnectedWithDevice, error.Id);
            Assert.Equal(0, driver.DynamicContainerQueueSize);
        }
    }
}
