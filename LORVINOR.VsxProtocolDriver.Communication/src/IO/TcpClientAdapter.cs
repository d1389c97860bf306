/*
 * Wraps an already connected TcpClient and its NetworkStream behind the stream-resource
 * interfaces, passing timeouts, reads and writes straight to the plain stream. The stream is taken
 * once in the constructor, Connect only checks the connection, and Disconnect closes the stream
 * before the client. Read and write errors are rewrapped as plain Exception with a message prefix,
 * so callers never see IOException or OperationCanceledException types. Keep-alive is set on the
 * underlying socket through KeepAliveTime.
 */
namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.IO
{
    using System;
    using System.IO;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;

    internal class TcpClientAdapter : StreamAdapter, IVsxStreamResource, ITcpClientAdapter
    {
        /// <summary>
        /// Timeout.Infinite is -1, which NetworkStream accepts as a ReadTimeout or WriteTimeout
        /// meaning no limit.
        /// </summary>
        private const int InfiniteTimeoutValue = Timeout.Infinite;

        private readonly NetworkStream _networkStream;
        private readonly TcpClient _tcpClient;
        /// <summary>
        /// Holds the last value given to KeepAliveTime, stored even when setKeepAlive fails to
        /// apply it.
        /// </summary>
        private int _keepAliveTime;

        private const int bytesperlong = 4; // 32 / 8
        private const int bitsperbyte = 8;

        public TcpClientAdapter(TcpClient tcpClient)
        {
            // TcpClient.GetStream throws if the client is not connected, so construction needs a
            // connected client.
            this._networkStream = tcpClient.GetStream();
            this._tcpClient = tcpClient;
        }

        public bool RunKeepAlive
        {
            // true gives 18, so probes start after 18 seconds idle; false gives 0, which
            // setKeepAlive treats as off.
            set => this.KeepAliveTime = (value) ? 18 : 0;
        }

        public int KeepAliveTime
        {
            get => this._keepAliveTime;
            set
            {
                this._keepAliveTime = value;
                // The bool result is dropped, so a rejected socket option leaves no trace beyond
                // the stored value.
                this.setKeepAlive(this._tcpClient.Client, this._keepAliveTime);
            }
        }

        public int InfiniteTimeout => TcpClientAdapter.InfiniteTimeoutValue;

        public int ReadTimeout
        {
            get => this._networkStream.ReadTimeout;
            set => this._networkStream.ReadTimeout = value;
        }

        public int WriteTimeout
        {
            get => this._networkStream.WriteTimeout;
            set => this._networkStream.WriteTimeout = value;
        }

        public void Write(byte[] buffer, int offset, int size)
        {
            try
            {
                // When the stream cannot write, the call returns without sending or throwing,
                // unlike WriteStreamAsync.
                if (this._networkStream.CanWrite)
                {
                    this._networkStream.Write(buffer, offset, size);
                }
            }
            catch (Exception ex)
            {
                // The original exception type and stack are lost; only its message survives in the
                // new text.
                throw new Exception("Error writing to device: " + ex.Message);
            }
        }

        public async Task WriteStreamAsync(FileStream fileStream, CancellationToken fwCts)
        {
            try
            {
                if (this._networkStream.CanWrite)
                {
                    // Copies in 81920-byte chunks and stops on fwCts; the flush after it is not
                    // given the token.
                    await fileStream.CopyToAsync(_networkStream, 81920, fwCts);
                    await _networkStream.FlushAsync();
                }
                else
                {
                    // Caught just below and wrapped again, so the message carries the prefix
                    // twice.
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
            var receivedBytes = 0;
            try
            {
                // If the stream cannot read, 0 is returned, the same count NetworkStream gives
                // when the peer has closed.
                if (this._networkStream.CanRead)
                {
                    receivedBytes = await this._networkStream.ReadAsync(buffer, offset, size, readCts);

                    if (receivedBytes < 0)
                    {
                        throw new Exception("Networkstream read returned less than 0 bytes");
                    }
                }
            }
            catch (System.IO.IOException)
            {
                // Any IOException is reported as a closed client and its own message is dropped.
                throw new Exception("TCP client closed");
            }
            catch (Exception ex)
            {
                // A cancelled readCts also ends here, as a plain Exception rather than
                // OperationCanceledException.
                throw new Exception("Error reading from device: " + ex.Message);
            }

            return receivedBytes;
        }

        public void Connect()
        {
            // No connection is made here; this only checks the client passed to the constructor.
            if (!this._tcpClient.Connected)
            {
                throw new Exception("client_nicht_verbunden");
            }
        }

        public bool Disconnect()
        {
            this._networkStream.Close();
            this._tcpClient.Close();

            return true;
        }

        public void DiscardInBuffer()
        {
            this._networkStream.Flush();
            // Data is read off in 1024-byte chunks and thrown away.
            var discard = new byte[1024];
            // DataAvailable reports only bytes already received, so data still in transit when the
            // loop ends stays unread.
            while (this._networkStream.DataAvailable)
            {
                this._networkStream.Read(discard, 0, discard.Length);
            }
        }

        public bool Connected => this._tcpClient.Connected;

        public bool DataAvailable => this._networkStream.DataAvailable;

        private bool setKeepAlive(Socket sock, int time)
        {
            try
            {
                // Only 0 turns keep-alive off; any other value, negative included, turns it on.
                Boolean on = time == 0 ? false : true;

                sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, on);
                // Times are in seconds: with 18, probes start after 18 s idle, repeat every 1 s,
                // and give up after 5 unanswered probes.
                sock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, time);
                sock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 1);
                sock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 5);
            }
            catch (Exception)
            {
                // The first option the platform rejects ends the call here; options set before it
                // stay applied.
                return false;
            }

            return true;
        }
    }
}
