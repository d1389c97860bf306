/*
 * Byte-stream contract for link adapters such as the UDP adapter. It covers connect and
 * disconnect, read and write timeouts, cancellable asynchronous reads into a caller buffer,
 * synchronous writes, discarding buffered input, and connection state and link speed.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.IO
{
    public interface IVsxStreamResource
    {
        int InfiniteTimeout { get; }

        int ReadTimeout { get; set; }

        int WriteTimeout { get; set; }

        void Connect();

        bool Disconnect();

        void DiscardInBuffer();

        Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cts);

        void Write(byte[] buffer, int offset, int count);

        bool Connected { get; }

        bool DataAvailable { get; }
        
        uint LinkSpeed { get; set; }
    }
}
