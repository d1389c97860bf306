/*
 * Checks two calls of the blocking driver API that fail without any device: connecting to an
 * address that is no valid IP, and saving a null message.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Types;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part004
{
    /// <summary>
    /// The blocking API's error paths that need no device.
    /// </summary>
    public class SyncApiTests
    {
        [Fact]
        public void ConnectRefusesAnAddressThatIsNoIp()
        {
            // 300 is outside the 0 to 255 range of an IPv4 octet, so the address cannot be parsed.
            using var sensor = VsxProtocolDriverSync.InitTcpDevice("300.1.2.3");

            var (connected, error) = sensor.Connect(timeout_ms: 100);

            Assert.False(connected);
            Assert.Equal("IP 300.1.2.3 is invalid.", error.Message);
            Assert.False(sensor.Connected);
        }

        [Fact]
        public void SaveDataWithoutMessageFails()
        {
            // Null as the message is rejected with SaveMessageNull.
            var (ok, error) = VsxProtocolDriverSync.SaveData(Path.Combine(Path.GetTempPath(), "part004-none.png"), null);

            Assert.False(ok);
            Assert.Equal(ErrorId.SaveMessageNull, error.Id);
        }
    }
}
