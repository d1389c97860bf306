/*
 * Defines the contract a VSX device client exposes: connecting and disconnecting, sending XML,
 * image, firmware and calibration data, and setting the link speed, plus the delegates for its
 * disconnect and data-received events.
 */
using System;
using System.Drawing;
using LORVINOR.Types;

namespace LORVINOR.Foundation.Communication.Vsx.Device
{
    /// <summary>
    /// Receives the error text that caused the client to drop the connection.
    /// </summary>
    public delegate void VsxClientDisconnectEventHandler(string errorString);

    public delegate void VsxDataReceivedEventHandler(VsxDataReceivedEvent data);

    public interface IVsxClient
    {
        #region Device Controlling

        /// <summary>
        /// Disconnects from the Device
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Connect to the Device
        /// </summary>
        void Connect();

        bool Connected { get; }

        #endregion Device Controlling

        #region Data Transmission

        /// <summary>
        /// Sends an Xml-String to the Device
        /// </summary>
        void SendXmlCommand(string data);

        void SendFirmwareDsp(string filename);
        void SendFirmwareCommon(string filename);
        void SendFirmwareupdate(string filename);
        void GetSensorState(byte[] command);
        void SendImage(Bitmap image);
        void SendCalibration(LookUpTableCalibration lut, double minX, double maxX, double minZ, double maxZ);
        /// <summary>
        /// The five-argument overload in VsxDevice forwards here with all three coordinate flags
        /// set to true.
        /// </summary>
        void SendCalibration(LookUpTableCalibration lut, double minX, double maxX, double minZ, double maxZ, bool xCoords, bool yCoords, bool zCoords);

        #endregion Data Transmission
        uint LinkSpeed { get; set; }
    }
}
