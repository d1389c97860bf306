namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport;

using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using LORVINOR.VsxProtocolDriver.Communication.Vsx.IO;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;

/// <summary>
/// Event to indicate data begin.
/// </summary>
/// <param name="dataType">A string with the data received begin.</param>
/// <returns>void.</returns>
public delegate void VsxDataBeginReceivedEventHandler(string dataType);

/// <summary>
/// Event to indicate data progress.
/// </summary>
/// <param name="dataType">A int16 with the data type.</param>
/// <param name="currentSize">A int with the data received size.</param>
/// <param name="completeSize">A int with the complete data array size.</param>
/// <returns>void.</returns>
public delegate void VsxDataProgressReceivedEventHandler(short dataType, int currentSize, int completeSize);

/// <summary>
/// Event to indicate data ends.
/// </summary>
/// <returns>void.</returns>
public delegate void VsxDataEndReceivedEventHandler();

/// <summary>
/// Byte offsets of the fields in a packet header. The gap between one offset and the next is that
/// field's width, so changing one value shifts every later field.
/// </summary>
public enum HeaderPosition
{
    /// <summary>
    /// Two bytes, offsets 0 and 1, come before the version fields.
    /// </summary>
    Constant = 0,
    /// <summary>
    /// The two version fields get one byte each (offsets 2 and 3), although IVsxMessageBase exposes
    /// them as ushort.
    /// </summary>
    VersionMajor = 2,
    VersionMinor = 3,
    /// <summary>
    /// Type takes two bytes (offsets 4 and 5), matching the ushort width of VsxMessageType.
    /// </summary>
    Type = 4,
    Status = 6,
    /// <summary>
    /// Size takes the last four bytes (offsets 8 to 11), the width of the int Size property of
    /// IVsxMessageBase.
    /// </summary>
    Size = 8,
    /// <summary>
    /// This is a length, not a field: the full header is 12 bytes and the payload starts at offset
    /// 12. It must stay equal to Size plus four; if a field is added, this value has to grow with
    /// it.
    /// </summary>
    HeaderLength = 12
}

/// <summary>
/// Used to exchange file, data and image objects using the VSX Connect protocol.
/// </summary>
public interface ITransport
{
    /// <summary>
    /// Event to indicate the begin of the data.
    /// </summary>
    event VsxDataBeginReceivedEventHandler VsxDataBeginReceived;

    /// <summary>
    /// Event to indicate the current progress of the data.
    /// </summary>
    event VsxDataProgressReceivedEventHandler VsxDataProgressReceived;

    /// <summary>
    /// Event to indicate the end of the data.
    /// </summary>
    event VsxDataEndReceivedEventHandler VsxDataEndReceived;

    /// <summary>
    /// Gets or sets the threshold between one the header of one PDU end and the next one start.
    /// </summary>
    int HeaderPositionTolerance { get; set; }

    /// <summary>
    /// Gets or sets the network links speed in bytes per second. Default value is 10 MB/s. If the connection is lost during a file transfer, the receiver switches to this link speed for the shortened file transfer.
    /// </summary>
    /// <value>The network links speed in bytes per second</value>
    uint LinkSpeed { get; set; }

    /// <summary>
    /// Gets the resource object based on TCP or TCP-TLS.
    /// </summary>
    IVsxStreamResource StreamResource { get; }

    /// <summary>
    /// Terminate the connection with the sensor.
    /// </summary>
    void Disconnect();

    /// <summary>
    /// Gets a value indicating whether initialize or not.
    /// </summary>
    /// <value><c>true</c> if initialize; otherwise, <c>false</c>.</value>
    bool Connected { get; }

    /// <summary>
    /// Establishes the connection with the Vsx device.
    /// </summary>
    void Connect();

    /// <summary>
    /// Set a value indicating whether RunKeepAlive is running or not at the Receive task.
    /// </summary>
    bool RunKeepAlive { set; }

    /// <summary>
    /// Gets or sets the keep alive time in seconds. Default value is 40].
    /// </summary>
    /// <value>The keep alive time in seconds.</value>
    int KeepAliveTime { get; set; }

    /// <summary>
    /// Gets or sets the udp ip.
    /// </summary>
    /// <value>The udp ip.</value>
#pragma warning disable CA1044 // Properties should not be write only
    IPAddress UdpIp { set; }
#pragma warning restore CA1044 // Properties should not be write only

    /// <summary>
    /// Sends a firmware file to the device.
    /// </summary>
    /// <param name="message">The message where FirmwareUpdateRequest is located.</param>
    /// <param name="fwCts">cancellation token source</param>
    /// <returns>A value which indicates if the data was sent correctly.</returns>
    Task<(bool, string)> SendFirmwareFile(VsxFirmwareUpdateMessage message, CancellationToken fwCts);

    /// <summary>
    /// Sends a message over TCP.
    /// </summary>
    /// <param name="message">Message to send.</param>
    /// <param name="sendOnePackage">if the property is true, when the acquisition start, only get one result.</param>
    void SendMessage(IVsxMessageBase message, bool sendOnePackage);

    /// <summary>
    /// Sends a message over TCP async.
    /// </summary>
    /// <param name="message">Message to send.</param>
    /// <param name="sendOnePackage">if the property is true, when the acquisition start, only get one result.</param>
    /// <returns>A value which indicates if the data was sent correctly.</returns>
    Task<bool> SendMessageAsync(IVsxMessageBase message, bool sendOnePackage);

    /// <summary>
    /// Sends an http message over TCP.
    /// </summary>
    /// <param name="message">Message to send.</param>
    /// <param name="ip">A string with the ip.</param>
    /// <param name="method">A string with the method</param>
    /// <returns>A tuple which indicates if the data was sent correctly and the information.</returns>
    string SendHttpMessage(IVsxMessageBase message, string ip, string method);

    /// <summary>
    /// Sends a read TCP request and awaits the answer.
    /// </summary>
    /// <param name="cts">Cancellation token.</param>
    /// <returns>The resulting Message.</returns>
    Task<byte[]> ReadRequestAsync(CancellationToken cts);

    /// <summary>
    /// Sends a read UDP request and awaits the answers.
    /// </summary>
    /// <returns>A list containing the Sender information and the data.</returns>
    ConcurrentBag<Tuple<IPAddress, int, byte[]>> UdpReadRequest();

    /// <summary>
    /// Gets or sets the number of pings to send and listen when sending UDP messages
    /// </summary>
    /// <value>Number of echos to accept as response</value>
    int NumberOfUdpChallenges { set; }
}
