namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.IO;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Resources for file and data transfers.
/// </summary>
public interface IVsxStreamResource
{
    /// <summary>
    /// Gets a value that specifies a Read or Write method will not time out.
    /// </summary>
    int InfiniteTimeout { get; }

    /// <summary>
    /// Gets or sets the minimal link speed, which is required for a file transfer.
    /// </summary>
    uint LinkSpeed { get; set; }

    /// <summary>
    /// Gets or sets the read timeout in milliseconds.
    /// </summary>
    int ReadTimeout { get; set; }

    /// <summary>
    /// Gets or sets the write timeout in milliseconds.
    /// </summary>
    int WriteTimeout { get; set; }

    /// <summary>
    /// Gets a value indicating whether the client stream is connected or not.
    /// </summary>
    bool Connected { get; }

    /// <summary>
    /// Gets a value indicating whether Data are available or not.
    /// </summary>
    bool DataAvailable { get; }

    /// <summary>
    /// Connects the stream.
    /// </summary>
    void Connect();

    /// <summary>
    /// Disconnects the stream.
    /// </summary>
    /// <returns>true if the client is disconnected</returns>
    bool Disconnect();

    /// <summary>
    /// Discard buffer in.
    /// </summary>
    void DiscardInBuffer();

    /// <summary>
    /// Reads a sequence of bytes from the current stream and advances the position within the stream by the number of bytes read.
    /// </summary>
    /// <param name="buffer">A buffer to read the bytes.</param>
    /// <param name="offset">Specifies the offset, which bytes copied from buffer to stream have at the beginning.</param>
    /// <param name="count">Specifies the number of bytes to read.</param>
    /// <param name="cts">Read cancel token.</param>
    /// <returns>A task representing the asynchronous read operation.
    /// The value of its <c>TResult</c> parameter contains the total number of bytes read into the buffer.</returns>
    Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cts);

    /// <summary>
    /// Writes the specified amount of bytes from the buffer into the network stream.
    /// </summary>
    /// <param name="buffer">A buffer containing the data to be sent.</param>
    /// <param name="offset">Specifies the offset, which bytes copied from buffer to stream have at the beginning.</param>
    /// <param name="count">Specifies the number of bytes to write.</param>
    void Write(byte[] buffer, int offset, int count);
}
