/*
 * Wraps a SerialPort so the VSX driver can open, close, read and write it through the
 * StreamAdapter and IVsxStreamResource contracts. The constructor fixes the driver buffer size,
 * and Write reuses it as its chunk size. Synchronous reads swallow errors, while asynchronous
 * reads go through BaseStream and let exceptions reach the caller. Write silently drops data
 * unless Connect has opened the port.
 */
namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.IO
{
    using System;
    using System.IO.Ports;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Adapter used for reading and writing from a serial port.
    /// </summary>
    internal class SerialAdapter : StreamAdapter, IVsxStreamResource
    {
        private readonly SerialPort _serialPort;

        /// <summary>
        /// Initializes a new <see cref="SerialAdapter"/>.
        /// </summary>
        /// <param name="port">Serial port to read and write.</param>
        public SerialAdapter(SerialPort port)
        {
            _serialPort = port;
            // This is also the chunk size Write uses; SerialPort refuses a buffer size change once
            // the port is open, so the port must be passed in closed.
            _serialPort.WriteBufferSize = 4096;
        }

        public int InfiniteTimeout => SerialPort.InfiniteTimeout;

        public int ReadTimeout
        {
            get { return _serialPort.ReadTimeout; }
            set { _serialPort.ReadTimeout = value; }
        }

        public int WriteTimeout
        {
            get { return _serialPort.WriteTimeout; }
            set { _serialPort.WriteTimeout = value; }
        }

        public void Connect()
        {
            _serialPort.Open();
        }

        public bool Disconnect()
        {
            _serialPort.Close();
            // Always reports success; a failure inside Close surfaces as an exception instead.
            return true;
        }

        public void DiscardInBuffer()
        {
            // Clears both the receive and the transmit buffers, not only the input side.
            _serialPort.DiscardInBuffer();
            _serialPort.DiscardOutBuffer();
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            var bytesRead = 0;
            try
            {
                bytesRead = _serialPort.Read(buffer, offset, count);
            }
            catch (Exception)
            {
                // Any error, including a read timeout, is reported as zero bytes read.
                return 0;
            }

            return bytesRead;
        }

        public async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cts)
        {
            return await _serialPort.BaseStream.ReadAsync(buffer, offset, count, cts);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!_serialPort.IsOpen)
                return;

            var bufferSize = _serialPort.WriteBufferSize;
            var bytesLeftToWrite = count;
            var currentOffset = offset;

            while (bytesLeftToWrite > 0)
            {
                // For example, 10000 bytes with a 4096-byte buffer go out as 4096, 4096 and 1808;
                // a count of 0 writes nothing.
                var portion = Math.Min(bufferSize, bytesLeftToWrite);
                _serialPort.Write(buffer, currentOffset, portion);
                currentOffset += portion;
                bytesLeftToWrite -= portion;
            }
        }

        /// <summary>
        /// Indicates whether the port is open.
        /// </summary>
        public bool Connected => _serialPort.IsOpen;

        public bool DataAvailable => _serialPort.BytesToRead > 0;
    }
}
