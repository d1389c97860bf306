/*
 * Read-only view of a found device: network settings and MAC, firmware, sensor type and name, busy
 * flag, VSX protocol version, serial settings and whether a login is needed.
 */
namespace LORVINOR.VsxProtocolDriver.Types
{
    public interface IVsxDeviceInformation
    {
        string IpAddress { get; }
        string NetworkMask { get; }
        string Gateway { get; }
        string MacAddress { get; }
        string FirmwareVersion { get; }
        string SensorType { get; }
        string SensorName { get; }
        bool Busy { get; }
        int DeviceVsxVersionMajor { get; }
        int DeviceVsxVersionMinor { get; }
        string ComPort { get; }
        int Baudrate { get; }
        string Headaddress { get; }
        bool IsLoginNeeded { get; }
    }
}
