/*
 * Wraps an already connected TcpClient and its NetworkStream so a VSX device can be driven through
 * the IVsxStreamResource members. Timeouts pass straight through to the stream. Writes and async
 * reads turn every failure into a plain Exception with a prefixed message, while the blocking Read
 * swallows failures and returns 0. Connect only checks that the client is still connected,
 * Disconnect closes the stream and then the client, and RunKeepAlive pushes TCP keep-alive
 * settings into the socket through IOControl.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Threading;
using System.IO;

namespace LORVINOR.Foundation.Communication.Vsx.IO
{
    /// <summary>
    /// Connects and allows communication to/from a VSX device over a TCP channel.
    /// </summary>
    internal class TcpClientAdapter : StreamAdapter, IVsxStreamResource
    {
        /// <summary>
        /// Taken from the client once in the constructor; every read, write, flush and timeout goes
        /// through this same stream.
        /// </summary>
        private readonly NetworkStream _networkStream;
        private readonly TcpClient _tcpClient;

        /// <summary>
        /// Reported to callers through InfiniteTimeout as the value that stands for no timeout.
        /// </summary>
        private const int InfiniteTimeoutValue = 0;

        /// <summary>
        /// Each keep-alive field is packed into 4 bytes, so three fields fill the 12-byte structure
        /// in setKeepAlive.
        /// </summary>
        private const int bytesperlong = 4; // 32 / 8
        private const int bitsperbyte = 8;

        public TcpClientAdapter(TcpClient tcpClient)
        {
            // The client must already be connected here, because GetStream throws on an
            // unconnected TcpClient.
            _networkStream = tcpClient.GetStream();
            _tcpClient = tcpClient;
        }
        public bool RunKeepAlive
        {
            set
            {
                if(value)
                {
                    // Enables keep-alive probes after 180000 ms of idle time, then repeats them
                    // every 1000 ms.
                    setKeepAlive(_tcpClient.Client, 180000, 1000);
                }
                else
                {
                    // Zero time and interval make setKeepAlive write the off flag.
                    setKeepAlive(_tcpClient.Client, 0, 0);
                }
            }
        }

        public int InfiniteTimeout => InfiniteTimeoutValue;

        public int ReadTimeout
        {
            get { return _networkStream.ReadTimeout; }
            set { _networkStream.ReadTimeout = value; }
        }

        public int WriteTimeout
        {
            get { return _networkStream.WriteTimeout; }
            set { _networkStream.WriteTimeout = value; }
        }

        /// <summary>
        /// Every failure, a non-writable stream included, is rethrown as a plain Exception
        /// carrying only the message.
        /// </summary>
        public void Write(byte[] buffer, int offset, int size)
        {
            try
            {
                if (_networkStream.CanWrite)
                {
                    _networkStream.Write(buffer, offset, size);
                }
                else
                {
                    throw new Exception("Error writing to device");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error writing to device: " + ex.Message);
            }
        }

        public async Task WriteStreamAsync(FileStream fileStream, CancellationToken fwCts)
        {
            try
            {
                if (_networkStream.CanWrite)
                {
                    // 81920 is the copy buffer size. Cancelling fwCts stops the copy, but the
                    // cancellation reaches callers as the wrapped plain Exception below, not as
                    // OperationCanceledException.
                    await fileStream.CopyToAsync(_networkStream, 81920, fwCts);
                    await _networkStream.FlushAsync();
                }
                else
                {
                    throw new Exception("Error writing to device");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error writing to device: " + ex.Message);
            }
        }

        public async Task<int> ReadAsync(byte[] buffer, int offset, int size, CancellationToken readCts)
        {
            int bytesRead = 0;
            try
            {
                if (_networkStream.CanRead)
                {
                    // A result of 0 means the peer closed the connection, and it is returned like
                    // any other count.
                    bytesRead = await _networkStream.ReadAsync(buffer, offset, size, readCts);
                    if (bytesRead < 0)
                    {
                        throw new Exception("Networkstream read returned less than 0 bytes");
                    }
                }
            }
            catch (IOException ioEx)
            {
                // IOException, which NetworkStream raises when the socket fails or is closed
                // during the read, gets its own prefix; every other exception, cancellation
                // included, gets the general one.
                throw new Exception("TCP client closed: " + ioEx.Message);
            }
            catch (Exception ex)
            {
                throw new Exception("Error reading from device: " + ex.Message);
            }
            // Also returns 0 without throwing when the stream cannot read.
            return bytesRead;
        }

        public int Read(byte[] buffer, int offset, int size)
        {
            int bytesRead = 0;
            try
            {
                if (_networkStream.CanRead)
                {
                    // Unlike ReadAsync, this method swallows every exception, so a timeout, a
                    // socket error and a peer close all return 0 and callers cannot tell them
                    // apart.
                    bytesRead = _networkStream.Read(buffer, offset, size);
                    if (bytesRead < 0)
                    {
                        throw new Exception("Networkstream read returned less than 0 bytes");
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (Exception)
            {
            }
            return bytesRead;
        }

        public void Connect()
        {
            // Opens nothing: the client arrives connected in the constructor, so this only throws
            // when that connection has since dropped.
            if (!_tcpClient.Connected)
            {
                throw new Exception(@"client_nicht_verbunden");
            }
        }
        public bool Disconnect()
        {
            // Closes the stream before the client that owns it; the result is always true.
            _networkStream.Close();
            _tcpClient.Close();

            return true;
        }
        public void DiscardInBuffer()
        {
            // Flush does not touch pending input; the loop below does the discarding.
            _networkStream.Flush();
            while (_networkStream.DataAvailable)
            {
                // Sizes the buffer to the bytes currently queued, with at least one byte, so Read
                // never gets an empty buffer.
                byte[] discard = new byte[Math.Max(1, _tcpClient.Available)];
                _networkStream.Read(discard, 0, discard.Length);
            }
        }

        public bool Connected => _tcpClient.Connected;

        public bool DataAvailable => _networkStream.DataAvailable;

        #region keepalive
        /// <summary>
        /// Builds the 12-byte structure for IOControlCode.KeepAliveValues: an on/off flag, the idle
        /// time and the probe interval, each as a 4-byte little-endian value. The 4-byte result
        /// buffer only satisfies the IOControl signature. Returns false instead of throwing if the
        /// socket rejects the call.
        /// </summary>
        private bool setKeepAlive(Socket sock, ulong time, ulong interval)
        {
            try
            {
                // resulting structure
                byte[] keepAlive = new byte[12];

                // array to hold input values
                ulong[] input = new ulong[3];

                // Either value being 0 turns keep-alive off, even if the other value is non-zero.
                if (time == 0 || interval == 0) // enable disable keep-alive
                    input[0] = 0U;
                else // enable keep-alive
                    input[0] = 1U;

                input[1] = time; // time millis
                input[2] = interval; // interval millis

                // pack input into byte struct
                for (int i = 0; i < input.Length; i++)
                {
                    // Only the low 32 bits of each ulong are kept. Example: time 180000 is
                    // 0x0002BF20, written to bytes 4 to 7 as 20 BF 02 00.
                    keepAlive[i * bytesperlong + 3] = (byte)(input[i] >> ((bytesperlong - 1) * bitsperbyte) & 0xff);
                    keepAlive[i * bytesperlong + 2] = (byte)(input[i] >> ((bytesperlong - 2) * bitsperbyte) & 0xff);
                    keepAlive[i * bytesperlong + 1] = (byte)(input[i] >> ((bytesperlong - 3) * bitsperbyte) & 0xff);
                    keepAlive[i * bytesperlong + 0] = (byte)(input[i] >> ((bytesperlong - 4) * bitsperbyte) & 0xff);
                }
                // create bytestruct for result (bytes pending on server socket)
                byte[] result = BitConverter.GetBytes(0);
                // write SIO_VALS to Socket IOControl
                sock.IOControl(IOControlCode.KeepAliveValues, keepAlive, result);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        #endregion
    }
}
