namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Device;

using LORVINOR.Types;


/// <summary>
/// Event for raise the message error.
/// </summary>
/// <param name="errorString">string with a default message error.</param>
/// <returns>void</returns>
public delegate void VsxClientDisconnectEventHandler(string errorString);

/// <summary>
/// Event to receive the data from the VSX Client.
/// </summary>
/// <param name="data">VsxResult object with the data.</param>
/// <returns>void</returns>
public delegate void VsxDataReceivedEventHandler(VsxDataReceivedEvent data);

/// <summary>
/// Used to send and receive file, data and image objects by external TCP sockets.
/// </summary>
public interface IVsxClient
{
    /// <summary>
    /// Gets a value indicating whether InitializeTransport the device or not.
    /// </summary>
    /// <value>A value indicating whether InitializeTransport the device or not.</value>
    bool Connected { get; }

    /// <summary>
    /// Gets or sets the network links speed in bytes per second. Default value is 10 MB/s. If the connection is lost during a file transfer, the receiver switches to this link speed for the shortened file transfer.
    /// </summary>
    /// <value>The network links speed in bytes per second</value>
    uint LinkSpeed { get; set; }

    /// <summary>
    /// Disconnect the VSX Client.
    /// </summary>
    /// <returns>void</returns>
    void Disconnect();

    /// <summary>
    /// Connect the VSX Client.
    /// </summary>
    /// <param name="sendOnePackage">if the property is true, when the acquisition start, only get one result.</param>
    /// <returns>void</returns>
    void Connect(bool sendOnePackage);

    /// <summary>
    /// Send a string to the sensor.
    /// </summary>
    /// <param name="data">XML string with the information to send.</param>
    /// <param name="packageId">an id that should be appended to each package sent to the device e.g. 1, 2 or 3</param>
    /// <returns>boolean indicating the data was sended correctly.</returns>
    bool SendXmlCommand(string data, ushort packageId);

    /// <summary>
    /// Sends a firmware file to the sensor.
    /// </summary>
    /// <param name="filename">A string with the location file to send.</param>
    /// <returns>A task containing a boolean indicating if the firmware file was successfully sent to the sensor.</returns>
    bool SendFirmwareDsp(string filename);

    /// <summary>
    /// Sends a firmware file to the sensor.
    /// </summary>
    /// <param name="filename">A string with the location file to send.</param>
    /// <returns>A task containing a boolean indicating if the firmware file was successfully sent to the sensor.</returns>
    bool SendFirmwareCommon(string filename);

    /// <summary>
    /// Sends a firmware file to the sensor.
    /// </summary>
    /// <param name="filename">A string with the location file to send.</param>
    /// <returns>A task containing a boolean indicating if the firmware file was successfully sent to the sensor.</returns>
    bool SendFirmwareupdate(string filename);

    /// <summary>
    /// Sends an Ethernet UDP command for retrieving the Health-V data to the sensor.
    /// </summary>
    /// <param name="command">A byte array including the Ethernet UDP command.</param>
    /// <param name="packageId">an id that should be appended to each package sent to the device e.g. 1, 2 or 3.</param>
    /// <returns> A boolean indicating if the Ethernet UDP command was successfully sent to the sensor.</returns>
    bool GetSensorState(byte[] command, ushort packageId);

    /// <summary>
    /// Sends a Calibration file over the socket.
    /// </summary>
    /// <param name="lut">The Look up table to send it on the serialized object.</param>
    /// <param name="minX">The minX coordinate of fov.</param>
    /// <param name="maxX">The maxX coordinate of fov.</param>
    /// <param name="minZ">The minZ coordinate of fov.</param>
    /// <param name="maxZ">The maxZ coordinate of fov.</param>
    /// <param name="packageId">an id that should be appended to each package sent to the device e.g. 1, 2 or 3.</param>
    /// <returns>true if all is ok, false if happen a error.</returns>
    bool SendCalibration(LookUpTableCalibration lut, double minX, double maxX, double minZ, double maxZ, ushort packageId);

    /// <summary>
    /// Sends the calibration.
    /// </summary>
    /// <param name="lut">The quality.</param>
    /// <param name="minX">The minimum x.</param>
    /// <param name="maxX">The maximum x.</param>
    /// <param name="minZ">The minimum z.</param>
    /// <param name="maxZ">The maximum z.</param>
    /// <param name="xCoords">The x coords.</param>
    /// <param name="yCoords">The y coords.</param>
    /// <param name="zCoords">The z coords.</param>
    /// <param name="packageId">an id that should be appended to each package sent to the device e.g. 1, 2 or 3.</param>
    /// <returns>True means that the file is correctly sended.</returns>
    bool SendCalibration(LookUpTableCalibration lut, double minX, double maxX, double minZ, double maxZ, bool xCoords, bool yCoords, bool zCoords, ushort packageId);
}
