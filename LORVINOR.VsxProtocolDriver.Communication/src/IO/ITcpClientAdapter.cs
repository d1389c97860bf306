namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.IO;

using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Interface for an object used to connect to a client for issuing TCP commands.
/// </summary>
public interface ITcpClientAdapter
{
    /// <summary>
    /// Sets a value indicating whether RunKeepAlive is running or not in the ReadAsync method.
    /// value = true is on.
    /// value = false is off.
    /// </summary>
    /// <value>A value indicating whether RunKeepAlive is running or not.</value>
    bool RunKeepAlive { set; }

    /// <summary>
    /// Gets or sets the keep alive time in millisecond. Default value is 40]s.
    /// </summary>
    /// <value>The keep alive time in millisecond.</value>
    int KeepAliveTime { get; set; }

    /// <summary>
    /// Writes the whole file on the buffer async.
    /// </summary>
    /// <param name="fileStream">file stream to be sent</param>
    /// <param name="fwCts">cancellation source</param>
    /// <returns>void</returns>
    Task WriteStreamAsync(FileStream fileStream, CancellationToken fwCts);
}
