/*
 * Settable implementation of IVsxDeviceInformation that ParseUdpDeviceList fills from a lookup
 * answer, including the connections the device offers.
 */
using System.Collections.Generic;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.Types
{
    /// <summary>
    /// What is known of a device and the connections to it.
    /// </summary>
    public class Device : IVsxDeviceInformation
    {
        public string IpAddress { get; set; }
        /// <summary>
        /// PhysicalPort is not part of IVsxDeviceInformation, so callers that hold only the
        /// interface cannot see it.
        /// </summary>
        public int PhysicalPort { get; set; }
        public string NetworkMask { get; set; }
        public string Gateway { get; set; }
        public string MacAddress { get; set; }
        public string FirmwareVersion { get; set; }
        public string SensorType { get; set; }
        public string SensorName { get; set; }
        public bool Busy { get; set; }
        public int DeviceVsxVersionMajor { get; set; }
        public int DeviceVsxVersionMinor { get; set; }
        public string ComPort { get; set; }
        public int Baudrate { get; set; }
        public string Headaddress { get; set; }
        public bool IsLoginNeeded { get; set; }

        /// <summary>
        /// The reference is read-only but the contents can change. There is one entry per
        /// DeviceConnection.Id, so a second CONNECTION with the same Id replaces the first.
        /// </summary>
        public Dictionary<DeviceConnection.Id, DeviceConnection> DeviceConnectionsList { get; } = new Dictionary<DeviceConnection.Id, DeviceConnection>();
    }
}
