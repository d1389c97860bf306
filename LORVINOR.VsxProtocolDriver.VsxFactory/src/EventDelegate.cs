using System;
using System.Collections;
using System.Xml;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;

#pragma warning disable CS1591, CS0108

namespace LORVINOR.VsxProtocolDriver.VsxFactory
{
    #region Public enums

    /// <summary>
    /// Backed by ushort, so members must stay within 0 to 65535; in hex they are 0x0000, 0x4000,
    /// 0x8000 and 0x8001.
    /// </summary>
    public enum ImageTypes : ushort
    {
        CURRENT_IMAGE = 0,
        TEACH_IMAGE = 16384,
        ERROR_IMAGE = 32768,
        /// <summary>
        /// Casting an unlisted ushort to ImageTypes yields an unnamed value, not
        /// UNKNOWN_IMAGE_TYPE; check with Enum.IsDefined when that matters.
        /// </summary>
        UNKNOWN_IMAGE_TYPE = 32769,
    }

    /// <summary>
    /// Different types of binary status data, that can be sent by the sensor.
    /// </summary>
    public enum StatusDataType
    {
        /// <summary>
        /// Sensor data are transfered to or from the sensor or factory data are eraced.
        /// </summary>
        LoadSensorData = 0,

        /// <summary>
        /// Binary multiple data are transfered to the sensor.
        /// </summary>
        LoadFileData = 1,

        /// <summary>
        /// Binary sequence data are transfered to the sensor.
        /// </summary>
        LoadFileDataSequence = 2,

        /// <summary>
        /// Sensor firmware was uploaded.
        /// </summary>
        FirmwareUpdate = 3,

        /// <summary>
        /// Binary image data are transfered to the sensor.
        /// </summary>
        LoadImageData = 4,

        /// <summary>
        /// Sensor data are transfered from the sensor.
        /// </summary>
        SaveData = 5,

        /// <summary>
        /// Binary sequence data are transfered from the sensor.
        /// </summary>
        SaveDataSequence = 6,

        /// <summary>
        /// The sensor will be reseted.
        /// </summary>
        ResetSensor = 7,

        /// <summary>
        /// Single Data request.
        /// </summary>
        GetSingleData = 8,

        /// <summary>
        /// Data file are transfered to the sensor.
        /// </summary>
        SaveMultiprofile = 9,

        /// <summary>
        /// Data file are transfered from the sensor.
        /// </summary>
        LoadMultiprofile = 10,

        /// <summary>
        /// Image data are transfered from the sensor (a serial client reports "image").
        /// </summary>
        ImageData = 11,

        /// <summary>
        /// Any other data a serial client reports.
        /// </summary>
        SystemTime = 12,
    }

    #endregion

    #region Events definition

    #region Standard

    /// <summary>
    /// One handler serves both directions; fromSensor separates XML received from the sensor from
    /// XML sent to it.
    /// </summary>
    public delegate void XmlDataTransmitEventHandler(string xmlData, bool fromSensor);

    /// <summary>
    /// Message to transfer device status informations.
    /// </summary>
    /// <param name="xmlMessage">Xml with the device status information that should display.</param>
    public delegate void XmlStatusDataReceivedEventHandler(string xmlMessage);

    public delegate void XmlDrawDataReceivedEventHandler(string xmlMessage);

    #endregion

    #region functions

    public delegate void EchoReceivedEventHandler(ushort packageId);

    public delegate void XmlSettingsNodeUpdateEventHandler(XmlNode rootNode);

    public delegate void FactoryResetReceivedEventHandler(ushort packageId);

    public delegate void PositionDataReceivedEventHandler(XmlNode positionData);

    public delegate void GetAllDataReceivedEventHandler(XmlNode structureNode, XmlNode settingsNode, DataModifier modifier, ushort packageId);

    /// <summary>
    /// Result of the set data request.
    /// </summary>
    public delegate void ResultDataReceivedEventHandler(XmlNode rootNode, uint frameCounter, bool drawImageData = true);

    /// <summary>
    /// Numbers are set explicitly, so adding a member at the end leaves existing values unchanged;
    /// renumbering alters every stored or compared integer.
    /// </summary>
    public enum ErrorTypes
    {
        INVALID_DATA_RECEIVED = 0,
        SAVE_FILE_ERROR = 1,
        LOAD_FILE_ERROR = 2,
        OLD_DLL_VERSION = 3,
        PARAMETER_NOT_FOUND = 4,
        CONNECT_SETTINGS_NOT_SET = 5,
    }

    /// <summary>
    /// id and text are plain strings rather than ErrorTypes, so no conversion to this enum happens
    /// in the signature.
    /// </summary>
    public delegate void ErrorReceivedEventHandler(string id, string text, ushort packageId);

    public delegate void XmlDataReceivedEventHandler(XmlNode rootNode, uint xmlDataSize);

    public delegate void SensorInformationDataReceivedEventHandler(string type, string version, string macAddress);

    public delegate void SaveDataOnHddReceivedEventHandler(ushort packageId);

    public delegate void SaveDataOnSensorReceivedEventHandler(ushort packageId);

    public delegate void TestSystemDataReceivedEventHandler(string command, string outputValue, string status, ushort packageId);

    /// <summary>
    /// modifier and reply share the Modifiers type; keep the argument order, as swapping them
    /// compiles without error.
    /// </summary>
    public delegate void DeviceStatusDataReceivedEventHandler(XmlNode settingsNode, Modifiers modifier,
        Modifiers reply, ulong sensorTime, ushort packageId);

    /// <summary>
    /// Hashtable is untyped, so keys and values arrive as object and handlers must cast them.
    /// </summary>
    public delegate void VersionReceivedEventHandler(float xmlVersion, Hashtable featureList, ushort packageId);

    public delegate void GetSingleDataReceivedEventHandler(XmlNode singleNode, ushort packageId);

    public delegate void GetConfigDataReceivedEventHandler(XmlNode settingConfiguration, ushort packageId);

    /// <summary>
    /// Message to draw the image and line datas.
    /// </summary>
    public delegate void DrawingResultReceivedEventHandler(LORVINOR.Types.DrawingResultContainer drawingResult);
    /// <summary>
    /// frameCounter is ushort here but uint in ResultDataReceivedEventHandler; a ushort wraps from
    /// 65535 to 0, so values from the two events are not interchangeable.
    /// </summary>
    public delegate void LineDataReceivedEventHandler(ushort version, ushort status, ushort frameCounter, Types.ILineMulti lines);
    public delegate void InvalidVsxDataReceivedEventHandler(string errorMessage, string xmlData, ushort packageId);
    public delegate void GetLogReceivedEventHandler(int messageValue);

    /// <summary>
    /// Reply message of the get network request.
    /// </summary>
    /// <param name="ipAddress">Found Ip address.</param>
    /// <param name="networkMask">Found network mask.</param>
    /// <param name="gateway">Found gateway.</param>
    /// <param name="packageId">This is the packageID, which is specified from the protocol.</param>
    public delegate void GetNetworkReceivedEventHandler(string ipAddress, string networkMask, string gateway, ushort packageId);

    /// <summary>
    /// timeoutS is a uint and so never negative; a handler still has to expect zero.
    /// </summary>
    public delegate void SessionDataReceivedEventHandler(SessionTypes type, SessionStatus status, string message, uint timeoutS, ushort packageId);

    #endregion

    #region events

    #region Data transfer or response message

    /// <summary>
    /// Answer or request with binary datas.
    /// </summary>
    /// <param name="dataType">Transmit data type</param>
    public delegate void DataBeginReceivedEventHandler(StatusDataType dataType);

    /// <summary>
    /// Answer or request with debug file.
    /// </summary>
    /// <param name="data">Data.</param>
    public delegate void DebugDataReceivedEventHandler(byte[] data);

    /// <summary>
    /// Information messages about transfering binary datas.
    /// </summary>
    /// <param name="dataType">Transmit data type</param>
    /// <param name="currentSize">Current transfer size</param>
    /// <param name="completeSize">Complete size to transfer.</param>
    public delegate void DataProgressReceivedEventHandler(short dataType, int currentSize, int completeSize);

    /// <summary>
    /// Message which indicates if a binary data transfer has finished.
    /// </summary>
    public delegate void DataEndReceivedEventHandler();

    #endregion

    #endregion

    #region requests

    /// <summary>
    /// Accept message is received.
    /// </summary>
    /// <param name="packageId">This is the packageID, which is specified from the protocol.</param>
    public delegate void AcceptDataReceivedEventHandler(ushort packageId);

    public delegate void DisconnectReceivedEventHandler(Types.DisconnectEvent disconnectEvent, string errorMessage);

    #endregion

    #endregion

    #region enums

    /// <summary>
    /// Numbers run 0 to 7 from DEBUG to ASSERT; code that compares levels numerically relies on
    /// this order, so insert new members only at the end.
    /// </summary>
    public enum LogMessageTypes
    {
        DEBUG = 0,
        INFO = 1,
        RESULT_OK = 2,
        RESULT_NOT_OK = 3,
        WARNING = 4,
        ERROR = 5,
        CRITICAL = 6,
        ASSERT = 7
    }

    /// <summary>
    /// NONE is 0, so an unassigned DataModifier field or default(DataModifier) reads as NONE.
    /// </summary>
    public enum DataModifier
    {
        NONE = 0,
        LOAD_DATA = 1,
        LOAD_DEFAULT_DATA = 2,
        SET_ALL_DATA = 3,
        GET_ALL_DATA = 4,
        // the names part 004 uses
        Undefined = NONE,
        Settings = LOAD_DATA,
        FactorySettingsFile = LOAD_DEFAULT_DATA,
        DisplayParameterFile = GET_ALL_DATA,
    }

    #endregion
}
