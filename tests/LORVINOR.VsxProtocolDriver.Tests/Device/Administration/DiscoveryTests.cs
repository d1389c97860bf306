using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.Types;
using Xunit;
using DeviceInformation = LORVINOR.Types.Device;

namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E.Administration
{
    /// <summary>
    /// Discovery and network settings over UDP (lookup 50004, broadcast 50005, fixed by the driver): only inside the
    /// loopback-only network namespace. The stand-in answers with its identity and the ports it listens on.
    /// </summary>
    public class DiscoveryTests : DeviceTestBase
    {
        private const string Mac = "02:00:5E:10:20:30";

        [Fact]
        public void GetUdpDeviceList_ListsTheDeviceOnceWithItsIdentity()
        {
            StartDevice(o => o.BroadcastPort = BroadcastPort);

            var (ok, devices, error) = VsxProtocolDriverSync.GetUdpDeviceList();

            Assert.True(ok, error?.Message);
            // Assert.Single fails on an empty list and also on a device that is listed more than
            // once.
            var device = Assert.Single(devices);
            Assert.Equal((Mac, "127.0.0.1", "VSX-STANDIN", "StandIn-1", "1.4.2"),
                (device.MacAddress, device.IpAddress, device.SensorType, device.SensorName, device.FirmwareVersion));
        }

        [Fact]
        public void GetSingleUdpDevice_ReturnsTheDeviceWithTheConnectionsItListens()
        {
            StartDevice();

            var (ok, device, error) = VsxProtocolDriverSync.GetSingleUdpDevice(Address);

            Assert.True(ok, error?.Message);
            var connections = ((DeviceInformation)device).DeviceConnectionsList;
            Assert.Equal(Device.CommandPort, connections[DeviceConnection.Id.Command].PortNumber);
            Assert.Equal(Device.TlsPort, connections[DeviceConnection.Id.Answer].PortNumber);
            Assert.Equal(DeviceConnection.TransportSecurityType.Complete, connections[DeviceConnection.Id.Answer].TransportSecurityTypes[0]);
            Assert.Equal(Device.FirmwarePort, connections[DeviceConnection.Id.Firmware].PortNumber);
        }

        [Fact]
        public void GetSingleUdpDevice_NoAnswer_FindsNoDevice()
        {
            StartDevice();
            Control("silent on");

            var (ok, device, error) = VsxProtocolDriverSync.GetSingleUdpDevice(Address);

            // Getting no reply is reported as a failure with ParseError and the count in the
            // message, and the device is null.
            Assert.False(ok);
            Assert.Null(device);
            Assert.Equal(ErrorId.ParseError, error.Id);
            Assert.Equal("0 devices found.", error.Message);
        }

        [Fact]
        public void SetNetworkSettingsViaUdp_TakenByTheDeviceWithThatMac()
        {
            StartDevice(o => o.BroadcastPort = BroadcastPort);

            // The export returning 0 does not show that the device has applied the settings.
            // WaitFor keeps polling the state until the new address, mask and gateway appear.
            Assert.Equal(0, Native.SetNetworkSettingsViaUdp(Mem.Utf8(Mac), Mem.Utf8("127.0.0.9"), Mem.Utf8("255.255.255.0"), Mem.Utf8("127.0.0.1")));

            Assert.True(WaitFor(() => Control("state").Contains("ip=127.0.0.9 mask=255.255.255.0 gw=127.0.0.1")));
        }
    }
}
