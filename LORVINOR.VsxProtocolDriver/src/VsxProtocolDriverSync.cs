using System;
using System.Collections.Generic;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver
{
    /// <summary>
    /// Main class for communicating with VSX devices synchronously.
    ///
    /// When communicating in serial mode it is not possible to receive images over an UDP connection.
    /// When communicating in UDP mode it is not possible to set the device temperature using setTemperature() and readTemperature();
    /// </summary>
    public static class VsxProtocolDriverSync
    {
        /// <summary>
        /// Opens a TCP connection to the specified device. Communicating via a TCP connection provides you
        /// with the full set of messages which are described in the protocol specification. Streaming data
        /// will use a seperate UDP connection on connectPort +1 (Default: 50006).
        /// </summary>
        /// <param name="ipAddress">IP address of the device.</param>
        /// <param name="port">Port to connect to (default = 50005).</param>
        /// <param name="pluginName">No impact on the class but could help identify a specific calling instance.</param>
        /// <returns>IVsxProtocolDriver object which represents the connection to the device.</returns>
        public static IVsxProtocolDriverSync InitTcpDevice(string ipAddress, int port = 50005, string pluginName = "")
        {
            // pluginName is accepted only to identify the caller and is not passed on; only the
            // address and port reach the implementation.
            return VsxProtocolDriverSyncImpl.InitTcpDevice(ipAddress, port);
        }

        /// <summary>
        /// Opens a serial connection to the specified device. Communicating via a serial connection provides you
        /// with the full set of messages which are described in the protocol specification. It is not possible
        /// to receive streaming data (e.g. images) using a serial connection.
        /// </summary>
        /// <param name="serialPort">Name of the serial port to connect.</param>
        /// <param name="baudrate">Initial baudrate (will only work if the device is configured to this baudrate. See setBaudrate() to change baudrate after connecting.</param>
        /// <param name="sensorType">Use "VSX-A-" for acoustic and "VSX-F-" for fusion (acoustic+infrared) devices.</param>
        /// <param name="connectionType">How to connect.</param>
        /// <param name="pluginName">No impact on the class but could help identify a specific calling instance.</param>
        /// <returns>IVsxProtocolDriver object which represents the connection to the device.</returns>
        public static IVsxProtocolDriverSync InitSerialDevice(string serialPort, int baudrate, string sensorType, SerialConnectionType connectionType, string pluginName = "")
        {
            // pluginName is dropped here as well. The other four arguments are forwarded
            // unchanged, so the baudrate must already match the device's setting.
            return VsxProtocolDriverSyncImpl.InitSerialDevice(serialPort, baudrate, sensorType, connectionType);
        }

        /// <summary>
        /// Opens a UDP connection to the specified device. This is only used for device discovery. Call
        /// initTcpDevice() or initSerialDevice() after discoverying the remote device.
        /// </summary>
        [Obsolete("Please use GetUdpDeviceList() instead.")]
        public static (bool, List<IVsxDeviceInformation>, IError) UdpDeviceList()
        {
            // This is a forwarding alias kept so existing callers still compile. It behaves the
            // same as GetUdpDeviceList.
            return GetUdpDeviceList();
        }

        /// <summary>
        /// Returns the list of devices and false if not found.
        /// </summary>
        public static (bool,List<IVsxDeviceInformation>?,IError) GetUdpDeviceList()
        {
            // The asynchronous discovery is handed to RunSync as a method group rather than being
            // awaited. That keeps this wrapper synchronous, and the task is started inside
            // RunSync, not here.
            var retVal = VsxProtocolDriverSyncImpl.AsyncUtil.RunSync(VsxProtocolDriver.GetUdpDeviceList);
            return retVal;
        }

        /// <summary>
        /// Opens a UDP connection to the specified device via IP address. This is only used for device discovery. Call
        /// initTcpDevice() or initSerialDevice() after discoverying the remote device.
        /// </summary>
        public static (bool, IVsxDeviceInformation?, IError) GetSingleUdpDevice(string ip)
        {
            // The lambda captures ip, so the lookup only starts when RunSync invokes the delegate.
            var retVal = VsxProtocolDriverSyncImpl.AsyncUtil.RunSync(() => VsxProtocolDriver.GetSingleUdpDevice(ip));
            return retVal;
        }

        /// <summary>
        /// Waits for devices to send new IP settings.
        /// </summary>
        /// <param name="macAddress">MacAddress of the Device</param>
        /// <param name="ipAddress">IP address of the Device</param>
        /// <param name="networkMask">Network range to connect from</param>
        /// <param name="gateway">Network gateway for connecting</param>
        public static (bool,IError) SetNetworkSettingsViaUdp(string macAddress, string ipAddress, string networkMask, string gateway)
        {
            // All four strings are captured and forwarded without any checks in this wrapper.
            // Format errors can only come back through the returned IError.
            var retVal = VsxProtocolDriverSyncImpl.AsyncUtil.RunSync(
                () => VsxProtocolDriver.SetNetworkSettingsViaUdp(macAddress, ipAddress, networkMask, gateway));
            return retVal;
        }

        /// <summary>
        /// Save any image as a text file. Images will be saved as numbers which represent the temperature (depending on the calibration).
        /// </summary>
        public static (bool,IError) SaveData(string filename, IVsxData message)
        {
            // RunSync is not needed here because the underlying method already returns the result
            // tuple directly.
            var retVal = VsxProtocolDriver.SaveData( filename , message );
            return retVal;
        }

        /// <summary>
        /// Save a 3D point cloud data to a csv text file. The first line will hold only the dimensions 'width x heigth' for X,Y,Z images respectively, a 'nan' will be saved if no valid data exists.
        /// </summary>
        public static (bool,IError) Save3DPointCloudData(string filename, IVsxImage x , IVsxImage y , IVsxImage z)
        {
            // The X, Y and Z images are forwarded unchanged and in the same order as they were
            // given.
            var retVal = VsxProtocolDriver.Save3DPointCloudData( filename , x,y,z );
            return retVal;
        }

        /// <summary>
        /// Gets the firmware version along with build date and time from a firmware binary file.
        /// GetFirmwareVersion() is a static function, that is not related to a specific VSX device.
        /// </summary>
        public static (bool, IFirmwareVersion?, IError) GetFirmwareVersion(string filename)
        {
            // This reads a file rather than talking to a device, so it runs without a connection
            // and without RunSync.
            var retVal = VsxProtocolDriver.GetFirmwareVersion( filename );
            return retVal;
        }
    }
}
