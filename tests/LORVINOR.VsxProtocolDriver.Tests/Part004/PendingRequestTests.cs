using System.Threading.Tasks;
using LORVINOR.VsxProtocolDriver.Types;
using Xunit;
using static LORVINOR.VsxProtocolDriver.Tests.Part004.DriverProbe;

namespace LORVINOR.VsxProtocolDriver.Tests.Part004
{
    /// <summary>
    /// How the driver pairs requests with replies: package ids, completion by id, timeout, and the
    /// replies that fail a request.
    /// </summary>
    public class PendingRequestTests
    {
        [Theory]
        [InlineData(15, 16)]
        [InlineData(65534, 65535)]
        [InlineData(65535, 16)]
        public void PackageIdsRunFrom16To65535AndWrapTo16(int current, int expected)
        {
            Assert.Equal((ushort)expected, NextPackageId(NewDriver(), (ushort)current));
        }

        [Fact]
        public async Task ReplyCompletesThePendingRequestWithItsId()
        {
            var driver = NewDriver();
            var first = driver.SaveParameterSetOnDevice();  // package id 16
            var second = driver.SaveParameterSetOnDevice(); // package id 17

            Reply(driver, "_vsxFactory_AcceptOrSaveDataReplyReceived", (ushort)17);
            var (secondOk, _) = await second;

            Assert.True(secondOk);
            Assert.False(first.IsCompleted);
            Assert.Equal(1, PendingRequests(driver));

            Reply(driver, "_vsxFactory_AcceptOrSaveDataReplyReceived", (ushort)16);
            var (firstOk, _) = await first;
            Assert.True(firstOk);
            Assert.Equal(0, PendingRequests(driver));
        }

        [Theory]
        [InlineData("wrong kind", ErrorId.HandlingNotValidDevice, "Invalid answer from device received")]
        [InlineData("invalid data", ErrorId.HandlingNotValidDevice, "Invalid device data received: bad frame: <x/>")]
        public async Task FailingReplyEndsTheRequestWithItsError(string reply, ErrorId expectedId, string expectedMessage)
        {
            var driver = NewDriver();
            var request = driver.GetDeviceInformation(); // package id 16, waits for network data

            switch (reply)
            {
                case "wrong kind":
                    Reply(driver, "_vsxFactory_TestSystemDataReceived", "Cmd", "Out", "Ok", (ushort)16);
                    break;
                case "invalid data":
                    Reply(driver, "_vsxFactory_InvalidVsxDataReceived", "bad frame", "<x/>", (ushort)16);
                    break;
            }

            var (ok, _, error) = await request;
            Assert.False(ok);
            Assert.Equal(expectedId, error.Id);
            Assert.Equal(expectedMessage, error.Message);
        }
    }
}
