using System.Drawing;
using LORVINOR.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Device
{
    /// <summary>
    /// Public surface shared by every device type.
    /// </summary>
    public interface IVsxClient
    {
        /// <summary>
        ///     Check for client connection state
        /// </summary>
        bool Connected { get; }

        /// <summary>
        ///     Disconnect client
        /// </summary>
        void Disconnect();

        /// <summary>
        ///     Connect client
        /// </summary>
        void Connect(bool sendOnePackage);

        /// <summary>
        ///     Function to send xml data packages to the sensor.
        /// </summary>
        /// <param name="data">Xml filled with desired parameters</param>
        /// <param name="packageId"></param>
        /// <returns>true if the package was sent to the sensor</returns>
        bool SendXmlCommand(string data, ushort packageId);

        /// <summary>
        ///     Function to send UDSP firmware file to the sensor.
        /// </summary>
        /// <param name="filename">Complete path of the UDSP firmware file</param>
        /// <returns>true if the file was sent to the sensor</returns>
        bool SendFirmwareDsp(string filename);


        /// <summary>
        /// Queues a common firmware file with package id 0; false means not connected.
        /// </summary>
        bool SendFirmwareCommon(string filename);

        /// <summary>
        /// Queues a firmware update from a file path with package id 0.
        /// </summary>
        bool SendFirmwareupdate(string filename);

        /// <summary>
        /// Sends the command bytes as a firmware update message's data.
        /// </summary>
        bool GetSensorState(byte[] command, ushort packageId);

        /// <summary>
        ///     Function to send screen capture data packages to the sensor.
        /// </summary>
        /// <param name="image">Bitmap image</param>
        /// <param name="packageId"></param>
        /// <returns>true if the package was sent to the sensor</returns>
        bool SendImage(Bitmap image, ushort packageId);

        /// <summary>
        ///     Function to send calibration LUT file to the sensor.
        /// </summary>
        /// <param name="lut">Value Pair object</param>
        /// <param name="minX">Min mm X value range</param>
        /// <param name="maxX">Max mm X value range</param>
        /// <param name="minZ">Min mm Z value range</param>
        /// <param name="maxZ">Max mm Z value range</param>
        /// <param name="packageId"></param>
        /// <returns>true if the file was sent to the sensor</returns>
        bool SendCalibration(LookUpTableCalibration lut, double minX, double maxX, double minZ, double maxZ, ushort packageId);

        /// <summary>
        ///     Function to send calibration LUT file to the sensor.
        /// </summary>
        /// <param name="lut">Value Pair object</param>
        /// <param name="minX">Min mm X value range</param>
        /// <param name="maxX">Max mm X value range</param>
        /// <param name="minZ">Min mm Z value range</param>
        /// <param name="maxZ">Max mm Z value range</param>
        /// <param name="packageId"></param>
        /// <param name="xCoords">True to calibrate X coordinates; False to not</param>
        /// <param name="yCoords">True to calibrate X coordinates; False to not</param>
        /// <param name="zCoords">True to calibrate X coordinates; False to not</param>
        /// <returns>true if the file was sent to the sensor</returns>
        bool SendCalibration(LookUpTableCalibration lut, double minX, double maxX, double minZ, double maxZ, bool xCoords, bool yCoords,
            bool zCoords, ushort packageId);

        /// <summary>
        /// Read and written straight through to the transport.
        /// </summary>
        uint LinkSpeed { get; set; }
    }
}
