/*
 * Wraps a connected TcpClient in a TLS SslStream and routes timeouts, reads and writes through
 * that encrypted stream, while connection state, Available and keep-alive come from the TcpClient
 * and its socket. The constructor runs the TLS handshake synchronously as a client, or leaves
 * _sslStream null when the remote endpoint is not an IP endpoint. In that case each stream member
 * falls back to a no-op, a zero or an exception. Connect only checks the existing connection. Read
 * and write failures are rewrapped as plain Exception with a message prefix.
 */
namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.IO
{
    using System;
    using System.IO;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;

    internal class TcpClientEncAdapter : StreamAdapter, IVsxStreamResource, ITcpClientAdapter
    {
        /// <summary>
        /// -1, yet ReadTimeout and WriteTimeout report 0, not this value, when there is no
        /// SslStream.
        /// </summary>
        private const int InfiniteTimeoutValue = Timeout.Infinite;

        private readonly TcpClient _tcpClient; 
        /// <summary>
        /// Null when the constructor returned before the handshake; every member that touches it
        /// checks for null first.
        /// </summary>
        private readonly SslStream? _sslStream;
        private int _keepAliveTime;

        private static bool ValidateServerCertificate(
              object sender,
              X509Certificate certificate,
              X509Chain chain,
              SslPolicyErrors sslPolicyErrors)
        {
            // Returns true whatever sslPolicyErrors holds, so the handshake below does not depend
            // on the chain or on the host name matching.
            return true;
        }

        public TcpClientEncAdapter(TcpClient tcpClient)
        {
            this._tcpClient = tcpClient;

            // Without an IP endpoint there is no host string for the handshake, so the adapter is
            // left without a TLS stream.
            if (this._tcpClient.Client.RemoteEndPoint is not System.Net.IPEndPoint endpoint || endpoint.Address == null)
                return;

            // leaveInnerStreamOpen is false, so closing the SslStream also closes the
            // NetworkStream under it.
            _sslStream = new SslStream(this._tcpClient.GetStream(), false, new RemoteCertificateValidationCallback(ValidateServerCertificate), null);
            _sslStream.AuthenticateAsClient(endpoint.Address.ToString());
        }

        public bool RunKeepAlive
        {
            // true gives 18 s of idle time before probing; false gives 0, which setKeepAlive turns
            // into off.
            set => this.KeepAliveTime = (value) ? 18 : 0;
        }

        public int KeepAliveTime
        {
            get => this._keepAliveTime;
            set
            {
                this._keepAliveTime = value;
                // Keep-alive acts on the raw socket under TLS, so it works even when _sslStream is
                // null; the bool result is ignored.
                this.setKeepAlive(this._tcpClient.Client, this._keepAliveTime);
            }
        }

        public int InfiniteTimeout => TcpClientEncAdapter.InfiniteTimeoutValue;

        public int ReadTimeout
        {
            // Gives 0 without an SslStream, and the setter then has no effect.
            get => this._sslStream?.ReadTimeout ?? 0;
            set
            {
                if (this._sslStream != null)
                    this._sslStream.ReadTimeout = value;
            }
        }

        public int WriteTimeout
        {
            get => this._sslStream?.WriteTimeout ?? 0;
            set
            {
                if (this._sslStream != null)
                    this._sslStream.WriteTimeout = value;
            }
        }

        public void Write(byte[] buffer, int offset, int size)
        {
            try
            {
                // Without a writable SslStream the bytes are dropped silently.
                if (this._sslStream?.CanWrite ?? false)
                {
                    this._sslStream.Write(buffer, offset, size);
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
                if (this._sslStream?.CanWrite == true)
                {
                    // Data is encrypted as it is copied in 81920-byte chunks; both the copy and
                    // the flush stop on fwCts.
                    await fileStream.CopyToAsync(_sslStream, 81920, fwCts);
                    await _sslStream.FlushAsync(fwCts);
                }
                else
                {
                    // Also reached when _sslStream is null; the catch below adds the prefix a
                    // second time.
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
                // Returns 0 when there is no readable stream, the same count as end of stream.
                if (this._sslStream?.CanRead ?? false)
                {
                    receivedBytes = await this._sslStream.ReadAsync(buffer, offset, size, readCts);
                    if (receivedBytes < 0)
                    {
                        throw new Exception("Networkstream read returned less than 0 bytes");
                    }
                }
            }
            catch (System.IO.IOException)
            {
                // Any IOException is reported as a closed client and its message is dropped.
                throw new Exception("TCP client closed");
            }
            catch (Exception ex)
            {
                // A cancelled readCts ends here as a plain Exception, not
                // OperationCanceledException.
                throw new Exception("Error reading from device: " + ex.Message);
            }

            return receivedBytes;
        }

        public void Connect()
        {
            if (!this._tcpClient.Connected)
            {
                // Nothing is connected here; the client must already be connected when passed to
                // the constructor.
                throw new Exception("client_nicht_verbunden");
            }
        }

        public bool Disconnect()
        {
            // Null-safe, so an adapter built without TLS can still be closed; the result is always
            // true.
            this._sslStream?.Close();
            this._tcpClient.Close();

            return true;
        }

        public void DiscardInBuffer()
        {
            var discard = new byte[4096];
            // Available counts encrypted bytes still in the socket, not decrypted data held by
            // SslStream; each Read returns decrypted bytes and may wait until a full TLS record
            // has arrived.
            while (this._sslStream != null && this._tcpClient.Available > 0)
                this._sslStream.Read(discard, 0, discard.Length);
        }

        public bool Connected => this._tcpClient.Connected;

        /// <summary>
        /// Counts undecrypted bytes in the socket buffer, not bytes already decrypted and buffered
        /// inside SslStream.
        /// </summary>
        public bool DataAvailable => this._tcpClient.Available > 0;

        private bool setKeepAlive(Socket sock, int time)
        {
            try
            {
                // Only 0 disables; with 18, probes start after 18 s idle, repeat every 1 s and
                // stop after 5 misses.
                Boolean on = time == 0 ? false : true;

                sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, on);
                sock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, time);
                sock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 1);
                sock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 5);
            }
            catch (Exception)
            {
                // Options applied before the failing one stay set.
                return false;
            }

            return true;
        }
    }
}
