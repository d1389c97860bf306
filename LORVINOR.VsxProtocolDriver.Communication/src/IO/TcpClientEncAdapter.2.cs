using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.IO
{
    /// <summary>
    /// Provides a stream adapter for encrypted TCP clients, enabling asynchronous and synchronous read/write
    /// operations over a secure SSL/TLS stream.
    /// </summary>
    /// <remarks>TcpClientEncAdapter wraps an existing TcpClient and exposes its network stream as an
    /// SSL/TLS-encrypted stream. It supports configuration of timeouts, keep-alive, and connection status. This class
    /// is not thread-safe; concurrent access from multiple threads should be synchronized by the caller.</remarks>
    internal class TcpClientEncAdapter : StreamAdapter, IVsxStreamResource, ITcpClientAdapter
    {
        private const int InfiniteTimeoutValue = 0;

        private readonly TcpClient _tcpClient;
        private readonly SslStream _sslStream;

        private int _keepAliveTime;

        #region Keepalive Settings:

        private const int bytesperlong = 4;
        private const int bitsperbyte = 8;

        #endregion
        /// <summary>
        /// Validates the specified SSL/TLS server certificate.
        /// </summary>
        /// <remarks>Every server certificate is accepted. Connections are therefore not protected against
        /// impersonation of the remote device.</remarks>
        /// <param name="sender">The source object that raised the event or callback requesting certificate validation.</param>
        /// <param name="certificate">The X.509 certificate presented by the remote party for validation.</param>
        /// <param name="chain">The X.509 certificate chain for the presented certificate.</param>
        /// <param name="sslPolicyErrors">Flags that describe any errors encountered during the certificate validation process.</param>
        /// <returns>Always true.</returns>
        static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        /// <summary>
        /// Initializes a new instance of the TcpClientEncAdapter class using the specified TCP client connection.
        /// </summary>
        /// <param name="tcpClient">The TCP client to wrap with SSL encryption. The client must be connected to a remote endpoint before use.</param>
        public TcpClientEncAdapter(TcpClient tcpClient)
        {
            _tcpClient = tcpClient;
            if (_tcpClient.Client.RemoteEndPoint is IPEndPoint addr && addr.Address != null)
            {
                // Create SSL stream over the existing NetworkStream
                _sslStream = new SslStream(_tcpClient.GetStream(), false, ValidateServerCertificate, null);

                // authenticate as client using IP as "host name"
                _sslStream.AuthenticateAsClient(addr.Address.ToString());
            }
        }

        /// <summary>
        /// Sets a value indicating whether the keep-alive mechanism should be used.
        /// </summary>
        /// <remarks>Setting this property to <see langword="true"/> enables the keep-alive mechanism,  
        /// which monitors the connection and attempts to maintain it. Setting it to <see langword="false"/>  
        /// disables the keep-alive mechanism.</remarks>
        public bool RunKeepAlive
        {
            set => KeepAliveTime = value ? 18 : InfiniteTimeout;
        }

        /// <summary>
        /// Gets or sets the keep-alive time, in seconds, for the underlying TCP client.
        /// </summary>
        /// <remarks>The new setting takes effect immediately after being assigned.</remarks>
        public int KeepAliveTime
        {
            get => _keepAliveTime;
            set
            {
                _keepAliveTime = value;
                setKeepAlive(_tcpClient.Client, _keepAliveTime);
            }
        }

        /// <summary>
        /// Gets the value that represents an infinite timeout.
        /// </summary>
        public int InfiniteTimeout => InfiniteTimeoutValue;

        /// <summary>
        /// Gets or sets the read timeout, in milliseconds, for the SSL stream.
        /// </summary>
        public int ReadTimeout
        {
            get => _sslStream.ReadTimeout;
            set => _sslStream.ReadTimeout = value;
        }

        /// <summary>
        /// Gets or sets the write timeout, in milliseconds, for the SSL stream.
        /// </summary>
        /// <remarks>Setting this property determines how long the Client function waits for data to be sent to the device.
        /// If the timeout expires before data is sent, a <see cref="IOException"/> is thrown.</remarks>
        public int WriteTimeout
        {
            get => _sslStream.WriteTimeout;
            set => _sslStream.WriteTimeout = value;
        }

        #region Data Transfer

        /// <summary>
        /// Writes a sequence of bytes to the underlying network stream, using the specified buffer, data offset, and
        /// number of bytes.
        /// </summary>
        /// <param name="buffer">The array of bytes containing the data to send. Cannot be null.</param>
        /// <param name="offset">The zero-based byte offset in <paramref name="buffer"/> at which to begin sending data.</param>
        /// <param name="size">The number of bytes from <paramref name="buffer"/> to send.</param>
        public void Write(byte[] buffer, int offset, int size)
        {
            try
            {
                // write data
                if (_sslStream.CanWrite)
                {
                    _sslStream.Write(buffer, offset, size);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Asynchronously writes the contents of the specified FileStream to the underlying network stream.
        /// </summary>
        /// <remarks>Throws an exception if the network stream cannot be written to. The operation can
        /// be cancelled by signaling the provided CancellationToken.</remarks>
        /// <param name="fileStream">The source FileStream containing the data to be written to the network stream. The stream must be open and
        /// readable.</param>
        /// <param name="fwCts">A CancellationToken that can be used to cancel the asynchronous write operation.</param>
        /// <returns>A Task that represents the asynchronous write operation.</returns>
        public async Task WriteStreamAsync(FileStream fileStream, CancellationToken fwCts)
        {
            try
            {
                if (_sslStream.CanWrite) // Verify the stream can be written to
                {
                    await fileStream.CopyToAsync(_sslStream, 81920, fwCts); // Write the source stream to the destination stream with an 80 KB buffer
                    await _sslStream.FlushAsync(fwCts); // Ensure all data is written
                }
                else
                {
                    throw new Exception("Error writing to device");
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error writing to device: {ex.Message}");
            }
        }

        /// <summary>
        /// Asynchronously reads a sequence of bytes from the underlying network stream into the specified buffer.
        /// </summary>
        /// <remarks>If an I/O error occurs or the stream cannot be read, an exception is thrown with
        /// details about the failure. Cancellation is respected through the provided cancellation token.</remarks>
        /// <param name="buffer">The byte array to which the data will be written. Cannot be null.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data read from the stream.</param>
        /// <param name="size">The maximum number of bytes to read into the buffer. Must be greater than zero.</param>
        /// <param name="readCts">A cancellation token that can be used to cancel the asynchronous read operation.</param>
        /// <returns>A task that represents the asynchronous read operation. The task result is the number of bytes read, which may
        /// be less than the requested size.</returns>
        public async Task<int> ReadAsync(byte[] buffer, int offset, int size, CancellationToken readCts)
        {
            int existingLength = 0;
            try
            {
                // read data...
                if (_sslStream.CanRead)
                {
                    existingLength = await _sslStream.ReadAsync(buffer, offset, size, readCts);
                    if (existingLength < 0)
                    {
                        throw new Exception("Networkstream read returned less than 0 bytes");
                    }
                }
            }
            catch (IOException ioe)
            {
                throw new Exception($"TCP client closed: {ioe.Message}");
            }
            catch (Exception e)
            {
                throw new Exception($"Error reading from device: {e.Message}");
            }

            return existingLength;
        }
        #endregion

        /// <summary>
        /// Verifies that the TCP client is connected before allowing further operations.
        /// </summary>
        /// <exception cref="Exception">Thrown if the TCP client is not connected. The exception message is "client_nicht_verbunden".</exception>
        public void Connect()
        {
            if (!_tcpClient.Connected)
            {
                throw new Exception("client_nicht_verbunden");
            }
        }

        /// <summary>
        /// Disconnects and releases resources associated with the current network connection.
        /// </summary>
        /// <remarks>Call this method to terminate the network connection and free system resources. After
        /// disconnecting, no further data can be sent or received using the same stream and client instances.</remarks>
        /// <returns>true if the disconnection succeeds; otherwise, false.</returns>
        public bool Disconnect()
        {
            _sslStream.Close();
            _tcpClient.Close();
            return true;
        }

        /// <summary>
        /// Flushes the SSL stream and discards received data that is pending.
        /// </summary>
        public void DiscardInBuffer()
        {
            _sslStream.Flush();
            var discard = new byte[4096];
            while (_tcpClient.Available > 0 && _sslStream.Read(discard, 0, discard.Length) > 0)
            {
            }
        }

        /// <summary>
        /// Gets a value indicating whether the TCP client is currently connected to a remote host.
        /// </summary>
        public bool Connected => _tcpClient.Connected;

        /// <summary>
        /// Gets a value indicating whether received data is available to be read.
        /// </summary>
        public bool DataAvailable => _tcpClient.Available > 0;

        /// <summary>
        /// Configures keep-alive settings for the specified socket, enabling or disabling keep-alive probes on a TCP
        /// connection.
        /// </summary>
        /// <remarks>Specifying a non-zero time enables keep-alive probes; setting the time
        /// to zero disables keep-alive.</remarks>
        /// <param name="sock">The socket for which to configure keep-alive settings. Must be a connected TCP socket.</param>
        /// <param name="time">The keep-alive time, in seconds. A value of 0 disables keep-alive; a positive value specifies
        /// the idle time after which keep-alive probes are sent.</param>
        /// <returns>true if the keep-alive settings are successfully applied; otherwise, false.</returns>
        private bool setKeepAlive(Socket sock, int time)
        {
            try
            {
                // Am/Ein schalten
                bool on = (time > 0) ? true : false;
                sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, on);

                // Zeiten in s
                sock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, time);
                sock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 1);
                sock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 5);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
