/*
 * Byte-stream resource that a transport connects, reads and writes, with configurable timeouts,
 * input flushing, a data-available check and link speed.
 */
namespace LORVINOR.Foundation.Communication.Vsx.IO
{
    public interface IVsxStreamResource
    {
        int InfiniteTimeout { get; }
        int ReadTimeout { get; set; }
        int WriteTimeout { get; set; }

        void Connect();
        bool Disconnect();

        void DiscardInBuffer();

        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);

        bool Connected { get; }

        bool DataAvailable { get; }

        uint LinkSpeed { get; set; }
    }
}
