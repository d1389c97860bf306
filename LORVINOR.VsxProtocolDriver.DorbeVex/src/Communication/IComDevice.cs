namespace LORVINOR.VsxProtocolDriver.DorbeVex.Communication
{
    /// <summary>
    /// A byte link to the sensor: a serial port (ComPortManager) or a TCP client (TcpManager).
    /// </summary>
    public interface IComDevice
    {
        bool Connected { get; }
        bool DataAvailable { get; }
        int ReadTimeout { get; set; }
        int WriteTimeout { get; set; }
        int InfiniteTimeout { get; }
        void Connect();
        void Disconnect();
        void DiscardInBuffer();
        void Write(byte[] buffer, int offset, int count);
        int Read(byte[] buffer, int offset, int count);
        int ReadByte();
    }
}
