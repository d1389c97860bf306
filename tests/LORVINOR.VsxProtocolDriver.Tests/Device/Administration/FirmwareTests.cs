using LORVINOR.VsxProtocolDriver.Types;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E.Administration
{
    /// <summary>
    /// Firmware: the version of a file made for the test, and SendFirmware on the single-file path (the stand-in checks
    /// the file's version fields and sends status frames) and on the rescue path (it drops the connections, serves
    /// getstatus.json on port 80, then answers the lookup again with the same MAC).
    /// </summary>
    public class FirmwareTests : DeviceTestBase
    {
        /// <summary>A firmware file made for the test: 64 bytes, the four version int32s at offsets 18, 22, 26 and 30.</summary>
        private static string FirmwareFile(int major, int minor, int build, int revision)
        {
            var bytes = new byte[64];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)(i * 7);
            }
            int[] version = { major, minor, build, revision };
            for (int i = 0; i < 4; i++)
            {
                BitConverter.GetBytes(version[i]).CopyTo(bytes, 18 + 4 * i);
            }
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".up3");
            File.WriteAllBytes(file, bytes);
            return file;
        }

        private static List<string> States(IVsxProtocolDriver driver)
        {
            var states = new List<string>();
            while (driver.FirmwareStateChannelReader.TryRead(out var state))
            {
                states.Add(state.Status + " " + state.Msg);
            }
            return states;
        }

        [Fact]
        public void GetFirmwareVersion_ReadsTheVersionFieldsOfTheFile()
        {
            var (ok, version, error) = VsxProtocolDriverSync.GetFirmwareVersion(FirmwareFile(3, 14, 159, 2653));

            Assert.True(ok, error?.Message);
            Assert.Equal((3, 14, 159, 2653), (version.FirmwareVersionMajor, version.FirmwareVersionMinor, version.FirmwareVersionBuild, version.FirmwareVersionRevision));
        }

        [Fact]
        public void SendFirmware_SingleFile_ReportsTheDevicesProgressUpToUpdateAllOk()
        {
            var driver = ConnectDriver();
            string file = FirmwareFile(2, 5, 7, 11);
            int sum = File.ReadAllBytes(file).Sum(b => b) & 0xFFFF;

            var (ok, error) = Run(driver.SendFirmware(file));

            Assert.True(ok, error?.Message);
            Assert.Equal(new[]
            {
                "0 Checking device",
                "2 StandIn-1: Received 64 bytes",
                $"2 StandIn-1: Checksum 0x{sum:X4}",
                "3 StandIn-1: Written",
                "3 Firmware 2.5.7.11 installed",
            }, States(driver));
            Assert.Contains("firmware=2.5.7.11", Control("state"));
        }

        [Fact]
        public void SendFirmware_FileTheDeviceRejects_FailsWithUpdateAllError()
        {
            var driver = ConnectDriver();

            var (ok, error) = Run(driver.SendFirmware(FirmwareFile(2, -1, 0, 0)));

            Assert.False(ok);
            Assert.Equal(ErrorId.HandlingNotValidDevice, error.Id);
            Assert.Equal("-1 File rejected: Version field 1 out of range (-1)", States(driver).Last());
            Assert.Contains("firmware=1.4.2", Control("state"));
        }

        [Fact]
        public void SendFirmware_RescuePath_FollowsHttpStatusAndFindsTheDeviceAgainByItsMac()
        {
            // The device's status service on port 80 (in the test's own network namespace); the driver waits 10 s twice.
            var driver = ConnectDriver(o => { o.RescueFirmware = true; o.HttpPort = 80; });

            var update = driver.SendFirmware(FirmwareFile(2, 5, 7, 11));
            Assert.True(update.Wait(60000), "the update did not end within 60 s");
            var (ok, error) = update.Result;

            Assert.True(ok, error?.Message);
            Assert.Equal(new[]
            {
                "0 Checking device",
                "0 Sending firmware file...",
                "1 Firmware file sent, waiting for device to flash file.",
                "1 Flashing file...",
                "1 Installing firmware 2.5.7.11: 50%",
                "2 Firmware 2.5.7.11 installed, restarting",
                "2 Flashing file finished, rebooting device...",
                "3 Firmware update finished.",
            }, States(driver));
            Assert.Contains("firmware=2.5.7.11", Control("state"));
        }
    }
}
