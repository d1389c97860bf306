using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.IO
{
    /// <summary>
    /// Extra members for TCP stream adapters on top of IVsxStreamResource.
    /// </summary>
    public interface ITcpClientAdapter
    {
        /// <summary>
        /// New feature to enable KeepAlive service at Stream level. (when enabled the connection state will be checked periodically
        /// If true starts keepAlive service, if false stops keepAlive service
        /// </summary>
        bool RunKeepAlive { set; }
        
        /// <summary>
        /// Value in second of keepAlive periodic time check
        /// </summary>
        int KeepAliveTime { get; set; }
        
        /// <summary>
        /// Function to write firmware file stream asynchronously
        /// </summary>
        /// <param name="fileStream"></param>
        /// <param name="fwCts"></param>
        /// <returns></returns>
        Task WriteStreamAsync(FileStream fileStream, CancellationToken fwCts);
    }
}
