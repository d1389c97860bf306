using System;
using System.Collections.Generic;
using System.Drawing;
using LORVINOR.Foundation.Communication.Vsx;
using LORVINOR.Foundation.Protocol.Xml;
using LORVINOR.Types;

namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    ///     Specify how the data of the event ParameterDataReceived should react
    /// </summary>
    public enum DataModifier
    {
        /// <summary>No Data information needed, just notify that the data has changed</summary>
        NONE,
        /// <summary>Load data at the time the event should be handled</summary>
        LOAD_DATA,
        /// <summary>Load factory default data</summary>
        LOAD_DEFAULT_DATA
    }

    /// <summary>
    ///     Possible error type
    /// </summary>
    public enum ErrorTypes
    {
        /// <summary>No data is received</summary>
        INVALID_DATA_RECEIVED,
        /// <summary>Error while saving a file</summary>
        SAVE_FILE_ERROR,
        /// <summary>Error while loading a file</summary>
        LOAD_FILE_ERROR,
        /// <summary>The DLL is too old</summary>
        OLD_DLL_VERSION,
        /// <summary>Couldn't find the parameter</summary>
        PARAMETER_NOT_FOUND,
        /// <summary>The connection settings have never been set</summary>
        CONNECT_SETTINGS_NOT_SET
    }

    /// <summary>
    ///     Possible image type
    /// </summary>
    public enum ImageTypes : ushort
    {
        /// <summary>Current image</summary>
        CURRENT_IMAGE = 0,
        /// <summary>Teach image</summary>
        TEACH_IMAGE = 0x4000,
        /// <summary>Image that was received in the sensor when an error occured</summary>
        ERROR_IMAGE = 0x8000,
        /// <summary>Unknown image type</summary>
        UNKNOWN_IMAGE_TYPE = 0x8001
    }

    /// <summary>
    ///     Type of the log messages
    /// </summary>
    public enum LogMessageTypes
    {
        /// <summary>Debug log messsage</summary>
        DEBUG,
        /// <summary>Info log message</summary>
        INFO,
        /// <summary>Result OK logmessage</summary>
        RESULT_OK,
        /// <summary>Result NOT OK log message</summary>
        RESULT_NOT_OK,
        /// <summary>Warning log message</summary>
        WARNING,
        /// <summary>Error log message</summary>
        ERROR,
        /// <summary>Critical log message</summary>
        CRITICAL,
        /// <summary>Assert log message</summary>
        ASSERT
    }

    /// <summary>
    ///     Event for when data from a parameter has arrived
    /// </summary>
    /// <param name="modifier">
    ///     <see>
    ///         <cref>DataModifier</cref>
    ///     </see>
    /// </param>
    public delegate void ParameterDataReceivedEventHandler(DataModifier modifier);

    /// <summary>
    ///     Event for when data from the sensor has arrived, which must be used for drawing
    /// </summary>
    /// <param name="drawElement">
    ///     <see>
    ///         <cref>ElementShapeBase</cref>
    ///     </see>
    /// </param>
    public delegate void SensorDrawDataReceivedEventHandler(ElementShapeBase drawElement);

    /// <summary>
    ///     Event for when result data from the sensor has arrived
    /// </summary>
    /// <param name="frameCounter">The frame counter of the arrived result data</param>
    public delegate void SensorResultDataReceivedEventHandler(ushort frameCounter);

    /// <summary>
    ///     Event for when single data from the sensor has arrived
    /// </summary>
    /// <param name="configId">The parameter configuration identifier</param>
    /// <param name="parameterId">The parameter identifier</param>
    /// <param name="value">The value of the parameter</param>
    public delegate void SingleDataReceivedEventHandler(string configId, string parameterId, string value);
    /// <summary>
    /// Event for when specific single data from the sensor has arrived
    /// </summary>
    /// <param name="version">The saved data versions</param>
    /// <param name="configId">The parameter configuration identifier</param>
    /// <param name="parameterId">The parameter identifier</param>
    /// <param name="value">The value of the parameter</param>
    public delegate void SpecificSingleDataReceivedEventHandler(ushort version, string configId, string parameterId, string value);

    /// <summary>
    ///     Event for when sensor information has arrived
    /// </summary>
    /// <param name="type">The type of the sensor</param>
    /// <param name="version">The vsx version of the sensor</param>
    /// <param name="macAddress">The mac address of the sensor</param>
    public delegate void SensorInformationDataReceivedEventHandler(string type, string version, string macAddress);

    /// <summary>
    ///     Event for when list shape elements of the sensor has arrived
    /// </summary>
    /// <param name="frameCounter">The frame counter of the arrived result data</param>
    public delegate void ShapeDataReceivedEventHandler(ushort frameCounter);

    /// <summary>
    ///     Event for when disconnected from the sensor
    /// </summary>
    /// <param name="errorMessage">The error that trigger the disconnection</param>
    public delegate void DisconnectReceivedEventHandler(string errorMessage);

    /// <summary>
    ///     Event for when the sensor action's save data on sensor is successful
    /// </summary>
    public delegate void SaveDataOnSensorReceivedEventHandler();

    /// <summary>
    ///     Event for when the network settings of the sensor has arrived
    /// </summary>
    /// <param name="ipAddress">The IP address of the sensor</param>
    /// <param name="networkMask">The network mask of the sensor</param>
    /// <param name="gateway">The gateway of the network of the sensor</param>
    public delegate void GetNetworkReceivedEventHandler(string ipAddress, string networkMask, string gateway);

    /// <summary>
    ///     Event for when the log data from the sensor has arrived
    /// </summary>
    /// <param name="logData">Log message from the sensor</param>
    /// <param name="logType">
    ///     <see>
    ///         <cref>LogMessageTypes</cref>
    ///     </see>
    /// </param>
    public delegate void LogDataReceivedEventHandler(string logData, LogMessageTypes logType);

    /// <summary>
    ///     Event for when the a image has arrived
    /// </summary>
    /// <param name="imageType">
    ///     <see>
    ///         <cref>ImageTypes</cref>
    ///     </see>
    /// </param>
    /// <param name="frameCounter">frame id of the image</param>
    /// <param name="image">the image</param>
    public delegate void ImageReceivedEventHandler(ImageTypes imageType, uint frameCounter, Bitmap image);

    /// <summary>
    ///     Event for when the sensor action's save data on internal memory is successful
    /// </summary>
    public delegate void SaveDataOnHddReceivedEventHandler();

    /// <summary>
    ///     Event for when an error has arrived
    /// </summary>
    /// <param name="id">Sensor error message id</param>
    /// <param name="text">Sensor error message text</param>
    public delegate void ErrorReceivedEventHandler(string id, string text);

    /// <summary>
    ///     Event for when an error occurs inside the factory
    /// </summary>
    /// <param name="errorType">Internal error type</param>
    /// <param name="errorMessage">Error message</param>
    public delegate void InternalErrorEventHandler(ErrorTypes errorType, string errorMessage);

    /// <summary>
    ///     Event for, when an Echo Telegram has arrived from the sensor.
    /// </summary>
    public delegate void EchoReceivedEventHandler();

    /// <summary>
    ///     Event for, when line data has arrived from the sensor.
    /// </summary>
    /// <param name="version">the version of the block.</param>
    /// <param name="frameCounter">frame id</param>
    /// <param name="status">Overall status code of data block</param>
    /// <param name="lines"><see>LineMulti</see> with lines data.</param>
    public delegate void LineDataReceivedEventHandler(ushort version, ushort status, ushort frameCounter, LineMulti lines);

    /// <summary>
    ///     Event for, when shape data has arrived from the sensor.
    /// </summary>
    /// <param name="version">the version of the block.</param>
    /// <param name="frameCounter">frame id</param>
    /// <param name="status">Overall status code of data block</param>
    /// <param name="lines">lines to paint</param>
    /// <param name="DrawResultData">result values to paint</param>
    public delegate void MultiLineDataReceivedEventHandler(ushort version, ushort status, uint frameCounter, LineMulti lines, DrawingResultContainer DrawResultData);
    /// <summary>
    ///     Event for, when shape data has arrived from the sensor.
    /// </summary>
    /// <param name="drawingResult"> result to paint </param>
    public delegate void DrawingResultReceivedEventHandler(DrawingResultContainer drawingResult);

    /// <summary>
    ///     VSX Factory Interface
    /// </summary>
    public interface IPFVsxFactory
    {
        /// <summary>
        ///     Connect to the LORVINOR sensor
        /// </summary>
        /// <param name="ip">IP address of the sensor</param>
        /// <param name="port">Port on which the sensor listen</param>
        /// <returns>True on success</returns>
        bool Connect(string ip, int port);

        /// <summary>
        ///     Disconnect from the LORVINOR sensor
        /// </summary>
        void Disconnect();

        /// <summary>
        /// True if connected to LORVINOR sensor
        /// </summary>
        bool Connected { get; }
        #region Sensor action

        /// <summary>
        ///     Load sensor settings from permanent memory
        /// </summary>
        void LoadSensorSettings();

        /// <summary>
        ///     Save sensor settings into permanent memory
        /// </summary>
        void SaveSensorSettings();

        /// <summary>
        ///     Gets the IP address, the network mask and the gateway of the sensor's network
        /// </summary>
        void GetNetworkSettings();

        /// <summary>
        /// Get all log messages from the LORVINOR sensor if the factory is not connected to the log message producer
        /// </summary>
        /// <param name="on">true to connect (if no connection exist already) and to trigger the LogDataReceivedEventHandler, false to disconnect</param>
        void GetLogMessages(bool on);
        #endregion

        #region Get Information out of the sensor
        /// <summary>
        ///     Request all parameters from Sensor
        /// </summary>
        void GetAllParametersFromSensor();

        /// <summary>
        ///     Get a single parameter from the LORVINOR sensor
        /// </summary>
        /// <param name="configId">The parameter configuration identifier</param>
        /// <param name="parameterId">The parameter identifier</param>
        /// <returns>The value of the parameter</returns>
        string GetSingleParameter(string configId, string parameterId);
        /// <summary>
        /// Read single parameter from Sensor
        /// </summary>
        /// <param name="version">The saved data versions</param>
        /// <param name="configId">The parameter configuration identifier</param>
        /// <param name="parameterId">The parameter identifier</param>
        void GetSpecificSingleParameter(ushort version, string configId, string parameterId);

        /// <summary>
        ///     Get list of items from a selection and multiselection type
        /// </summary>
        /// <param name="configId">The parameter configuration id</param>
        /// <param name="parameterId">The parameter id</param>
        /// <returns>All possible values of the parameter</returns>
        string[] GetParameterItems(string configId, string parameterId);
        #endregion

        #region Get Results out of the sensor
        /// <summary>
        ///     Query a result parameter
        /// </summary>
        /// <param name="frameCounter">frame id</param>
        /// <param name="configId">The parameter configuration id</param>
        /// <param name="parameterId">The parameter id</param>
        /// <returns>Value of the result</returns>
        string GetResultParameter(uint frameCounter, string configId, string parameterId);

        /// <summary>
        ///     Get the image of a frame
        /// </summary>
        /// <param name="frameCounter">frame id</param>
        /// <returns>Image</returns>
        Bitmap GetImage(uint frameCounter);

        /// <summary>
        ///     Query sensor shapes
        /// </summary>
        /// <param name="frameCounter">frame id</param>
        /// <returns>List of the shape elements in the latest sensor result</returns>
        IList<ElementShapeBase> GetShapes(uint frameCounter);

        /// <summary>
        ///     Query sensor results
        /// </summary>
        /// <param name="frameCounter">frame id</param>
        /// <returns>List of the result elements in the latest sensor result</returns>
        IList<ElementResult> GetResultList(uint frameCounter);

        #endregion

        #region Set Information to the Sensor
        /// <summary>
        ///     set a single parameter to the LORVINOR sensor
        /// </summary>
        /// <param name="configId">The parameter configuration identifier</param>
        /// <param name="parameterId">The parameter identifier</param>
        /// <param name="value">The new value of the parameter</param>
        void SetSingleParameter(string configId, string parameterId, string value);

        /// <summary>
        /// Set specific single parameter to Sensor
        /// </summary>
        /// <param name="version">The saved data versions</param>
        /// <param name="configId">The parameter configuration identifier</param>
        /// <param name="parameterId">The parameter identifier</param>
        /// <param name="value">The new value of the parameter</param>
        void SetSpecificSingleParameter(ushort version, string configId, string parameterId, string value);

        #endregion

#region other
        /// <summary>
        ///     Reset the LORVINOR sensor
        /// </summary>
        void ResetSensor();

        /// <summary>
        ///     Send a vsx file
        /// </summary>
        /// <param name="filepath">path of the file</param>
        void SendVsxFile(string filepath);

        /// <summary>
        ///     List existing parameters
        /// </summary>
        string[] ListParameterData();

        /// <summary>
        ///     Check if parameter exist.
        /// </summary>
        /// <param name="configId">Id of the configuration where the parameter is</param>
        /// <param name="parameterId">Identification of the parameter</param>
        /// <returns>True if parameter exist.</returns>
        bool ExistsParameter(string configId, string parameterId);

        /// <summary>
        ///     Check if result exist.
        /// </summary>
        /// <param name="frameCounter">frame id</param>
        /// <param name="configId">Id of the configuration where the result is</param>
        /// <param name="parameterId">Identification of the result</param>
        /// <returns>True if result exist.</returns>
        bool ExistsResultParameter(uint frameCounter, string configId, string parameterId);

        /// <summary>
        /// Save data in file.
        /// </summary>
        /// <param name="filename">name of file</param>
        void SaveSettingsToFile(string filename);
        /// <summary>
        /// Set all parameters from a file to sensor
        /// </summary>
        /// <param name="filename">file to read</param>
        /// <returns>True on success</returns>
        bool SetAllParameters(string filename);

        /// <summary>
        /// set network settings to the sensor
        /// </summary>
        /// <param name="ipAddress">IP address</param>
        /// <param name="networkMask">network mask</param>
        /// <param name="gateway">gateway</param>
        void SetNetworkSettings(string ipAddress, string networkMask, string gateway);

        /// <summary>
        /// Send a image as bitmap image
        /// </summary>
        /// <param name="image">Image to send</param>
        void SendImage(Bitmap image);

        /// <summary>
        /// Name of the connected sensor
        /// </summary>
        string SensorName { get; }
        /// <summary>
        /// Vsx version of the connected sensor
        /// </summary>
        float SensorVsxVersion { get; }
        /// <summary>
        /// Type of the connected sensor
        /// </summary>
        string SensorType { get; }
#endregion
        #region events

        /// <summary>
        ///     Event for when data from a parameter has arrived
        /// </summary>
        /// <seealso cref="LORVINOR.Foundation.VsxFactory.DataModifier" />
        event ParameterDataReceivedEventHandler ParameterDataReceived;

        /// <summary>
        ///     Event for when the sensor has finished its calculation, and result data can be queried
        /// </summary>
        event SensorResultDataReceivedEventHandler SensorResultDataReceived;

        /// <summary>
        ///     Event for when the factory has received a single data telegram
        /// </summary>
        event SingleDataReceivedEventHandler SingleDataReceived;

        /// <summary>
        ///     Event for when the factory has received sensor information
        /// </summary>
        event SensorInformationDataReceivedEventHandler SensorInformationDataReceived;

        /// <summary>
        ///     Event for when the factory has received shape data
        /// </summary>
        event ShapeDataReceivedEventHandler ShapeDataReceived;

        /// <summary>
        ///     Event for when the factory got disconnect from the LORVINOR sensor
        /// </summary>
        event DisconnectReceivedEventHandler DisconnectReceived;

        /// <summary>
        ///     Event for when the sensor action's save data on sensor is successful
        /// </summary>
        event SaveDataOnSensorReceivedEventHandler SaveDataOnSensorReceived;

        /// <summary>
        ///     Event for when network settings have arrived
        /// </summary>
        event GetNetworkReceivedEventHandler GetNetworkReceived;

        /// <summary>
        ///     Event for when the log data from the sensor has arrived
        /// </summary>
        event LogDataReceivedEventHandler LogDataReceived;

        /// <summary>
        ///     Event for when an image has arrived
        /// </summary>
        event ImageReceivedEventHandler ImageReceived;

        /// <summary>
        ///     Event for when the sensor action's save data on internal memory is successful
        /// </summary>
        event SaveDataOnHddReceivedEventHandler SaveDataOnHddReceived;

        /// <summary>
        /// Error message from sensor.
        /// </summary>
        event ErrorReceivedEventHandler ErrorReceived;

        /// <summary>
        ///     Event for when an error occurs inside the factory
        /// </summary>
        event InternalErrorEventHandler InternalError;

        /// <summary>
        ///     Event for, when an Echo Telegram has arrived from the sensor.
        /// </summary>
        event EchoReceivedEventHandler EchoReceived;

        /// <summary>
        ///     Event for, when single line element data is received from the sensor.
        /// </summary>
        event LineDataReceivedEventHandler LineDataReceived;

        /// <summary>
        ///     Event for, when list lines data is received from the sensor.
        /// </summary>
        event MultiLineDataReceivedEventHandler MultiLineDataReceived;

        /// <summary>
        ///     Event for when the factory has received a specific single data telegram
        /// </summary>
        event SpecificSingleDataReceivedEventHandler SpecificSingleDataReceived;
#endregion
    }
}
