using System;
using System.IO;
using System.Threading.Tasks;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Types;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part004
{
    /// <summary>
    /// The blocking API: running the asynchronous members, and the jobs that need no device.
    /// </summary>
    public class SyncApiTests
    {
        [Fact]
        public void RunSyncReturnsTheResultAndThrowsTheTasksOwnException()
        {
            Assert.Equal(42, VsxProtocolDriverSyncImpl.AsyncUtil.RunSync(async () =>
            {
                await Task.Yield();
                return 42;
            }));

            var thrown = Assert.Throws<InvalidOperationException>(() => VsxProtocolDriverSyncImpl.AsyncUtil.RunSync<int>(async () =>
            {
                await Task.Yield();
                throw new InvalidOperationException("from the task");
            }));
            Assert.Equal("from the task", thrown.Message);
        }

        [Fact]
        public void ConnectRefusesAnAddressThatIsNoIp()
        {
            using var sensor = VsxProtocolDriverSync.InitTcpDevice("300.1.2.3");

            var (connected, error) = sensor.Connect(timeout_ms: 100);

            Assert.False(connected);
            Assert.Equal("IP 300.1.2.3 is invalid.", error.Message);
            Assert.False(sensor.Connected);
        }

        [Fact]
        public void FirmwareVersionIsReadFromTheFileHeader()
        {
            var file = Path.Combine(Path.GetTempPath(), "part004-" + Guid.NewGuid().ToString("N") + ".vsx");
            var header = new byte[64];
            int[] version = { 4, 2, 1, 7 };
            for (var i = 0; i < version.Length; i++)
            {
                BitConverter.GetBytes(version[i]).CopyTo(header, 18 + 4 * i);
            }

            File.WriteAllBytes(file, header);
            try
            {
                var (ok, firmware, _) = VsxProtocolDriverSync.GetFirmwareVersion(file);

                Assert.True(ok);
                var message = Assert.IsType<VsxFirmwareUpdateMessage>(firmware);
                Assert.Equal(version, new[] { message.FirmwareVersionMajor, message.FirmwareVersionMinor, message.FirmwareVersionBuild, message.FirmwareVersionRevision });
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SaveDataWithoutMessageFails()
        {
            var (ok, error) = VsxProtocolDriverSync.SaveData(Path.Combine(Path.GetTempPath(), "part004-none.png"), null);

            Assert.False(ok);
            Assert.Equal(ErrorId.SaveMessageNull, error.Id);
        }
    }
}
