using System.Collections.Generic;
using System.Threading.Tasks;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Types;
using LORVINOR.VsxProtocolDriver.VsxFactory;

namespace LORVINOR.VsxProtocolDriver
{
    /// <summary>
    ///     Main class for communicating with VSX devices asynchronously: creates the drivers and offers the
    ///     functions that need no connection (discovery, network settings over UDP, saving data).
    /// </summary>
    public static class VsxProtocolDriver
    {
        /// <summary>
        ///     Creates a driver for a TCP connection to the device. Call Connect() to open it.
        /// </summary>
        /// <param name="ipAddress">IP address of the device.</param>
        /// <param name="port">Port to connect to (default = 50005).</param>
        public static IVsxProtocolDriver InitTcpDevice(string ipAddress, int port = 50005)
        {
            return VsxProtocolDriverImpl.InitTcpDevice(ipAddress, port);
        }

        /// <summary>
        ///     Creates a driver for a serial connection to the device. Call Connect() to open it.
        /// </summary>
        /// <param name="serialPort">Name of the serial port to connect.</param>
        /// <param name="baudrate">Baud rate the device is configured to.</param>
        /// <param name="sensorType">The sensor type.</param>
        /// <param name="connectionType">How to connect.</param>
        public static IVsxProtocolDriver InitSerialDevice(string serialPort, int baudrate, string sensorType, SerialConnectionType connectionType)
        {
            return VsxProtocolDriverImpl.InitSerialDevice(serialPort, baudrate, sensorType, connectionType);
        }

        /// <summary>
        ///     Returns the list of devices answering the UDP lookup, and false if none is found.
        /// </summary>
        public static async Task<(bool success, List<IVsxDeviceInformation> deviceList, IError error)> GetUdpDeviceList()
        {
            var (success, deviceList, error) = await VsxProtocolFactory.GetUdpDeviceList().ConfigureAwait(false);
            return (success, deviceList, error);
        }

        /// <summary>
        ///     Looks up the device with the given IP address over UDP.
        /// </summary>
        public static async Task<(bool success, IVsxDeviceInformation device, IError error)> GetSingleUdpDevice(string ip)
        {
            var (success, device, error) = await VsxProtocolFactory.GetSingleUdpDevice(ip).ConfigureAwait(false);
            return (success, device, error);
        }

        /// <summary>
        ///     Sends new IP settings over UDP to the device with the given MAC address.
        /// </summary>
        public static async Task<(bool success, IError error)> SetNetworkSettingsViaUdp(string macAddress, string ipAddress, string networkMask, string gateway)
        {
            // The factory takes the MAC address last.
            var (success, error) = await VsxProtocolFactory.SetNetworkSettingsUdp(ipAddress, networkMask, gateway, macAddress).ConfigureAwait(false);
            return (success, error);
        }

        /// <summary>
        ///     Saves a received message (image, result, container, ...) to a file; the file type follows the message type.
        /// </summary>
        public static (bool success, IError error) SaveData(string filename, IVsxData message)
        {
            var (success, error) = VsxProtocolFactory.SaveMessageToFile(filename, message as IVsxMessageBase);
            return (success, error);
        }

        /// <summary>
        ///     Saves the X, Y and Z images as a point cloud file (*.pcd).
        /// </summary>
        public static (bool success, IError error) Save3DPointCloudData(string filename, IVsxImage x, IVsxImage y, IVsxImage z)
        {
            var (success, error) = VsxProtocolFactory.Save3DPointCloudData(filename, x as VsxImageData2Message, y as VsxImageData2Message, z as VsxImageData2Message);
            return (success, error);
        }

        /// <summary>
        ///     Reads the firmware version from a firmware file.
        /// </summary>
        public static (bool success, IFirmwareVersion firmwareVersion, IError error) GetFirmwareVersion(string filename)
        {
            var (success, message, error) = VsxProtocolFactory.GetFirmwareInformations(filename);
            return (success, message, error);
        }
    }
}
