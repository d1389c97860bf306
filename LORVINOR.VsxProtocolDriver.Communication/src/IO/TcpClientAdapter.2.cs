using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.IO
{
    /// <summary>
    /// Provides an adapter for accessing a TCP client as a stream resource, enabling asynchronous and synchronous
    /// network communication with keepalive management.
    /// </summary>
    /// <remarks>TcpClientAdapter wraps a TcpClient instance and exposes stream-based read and write
    /// operations, as well as connection and timeout management. The adapter supports both blocking and
    /// asynchronous data transfer, and provides mechanisms to configure TCP keepalive behavior. This class is not
    /// thread-safe; callers must synchronize access if used from multiple threads. Use Disconnect to properly release
    /// resources when the adapter is no longer needed.</remarks>
    internal class TcpClientAdapter : StreamAdapter, IVsxStreamResource, ITcpClientAdapter
    {
        private readonly NetworkStream _networkStream;
        private readonly TcpClient _tcpClient;

        private int _keepAliveTime;

        private const int InfiniteTimeoutValue = Timeout.Infinite;

        #region Keepalive Settings:

        private const int bytesperlong = 4;
        private const int bitsperbyte = 8;

        #endregion

        public TcpClientAdapter(TcpClient tcpClient)
        {
            _networkStream = tcpClient.GetStream();
            _tcpClient = tcpClient;
        }

        /// <summary>
        /// Sets a value indicating whether the keep-alive mechanism should be used.
        /// </summary>
        /// <remarks>Setting this property to <see langword="true"/> enables the keep-alive mechanism,  
        /// which monitors the connection and attempts to maintain it. Setting it to <see langword="false"/>  
        /// disables the keep-alive mechanism.</remarks>
        public bool RunKeepAlive
        {
            set => KeepAliveTime = value ? 18 : 0;
        }

        /// <summary>
        /// Gets or sets the keep-alive time, in seconds, for the TCP client socket.
        /// </summary>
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
        /// Gets or sets the read timeout, in milliseconds, for the network stream.
        /// </summary>
        /// <remarks>Setting this property determines how long the Client function waits for data to be sent from the device
        /// If the timeout expires before data is received, a <see cref="IOException"/> is thrown.</remarks>
        public int ReadTimeout
        {
            get => _networkStream.ReadTimeout;
            set => _networkStream.ReadTimeout = value;
        }

        /// <summary>
        /// Gets or sets the write timeout, in milliseconds, for the network stream.
        /// </summary>
        /// <remarks>Setting this property determines how long the Client function waits for data to be sent to the device.
        /// If the timeout expires before data is sent, a <see cref="IOException"/> is thrown.</remarks>
        public int WriteTimeout
        {
            get => _networkStream.WriteTimeout;
            set => _networkStream.WriteTimeout = value;
        }

        #region Data Transfer

        /// <summary>
        /// Writes a sequence of bytes to the TCP client stream.
        /// </summary>
        /// <param name="buffer">The array of bytes to write to the stream. Must not be null.</param>
        /// <param name="offset">The zero-based byte offset in <paramref name="buffer"/> at which to begin writing.</param>
        /// <param name="size">The number of bytes to write from <paramref name="buffer"/>.</param>
        public void Write(byte[] buffer, int offset, int size)
        {
            try
            {
                // write data
                if (_networkStream.CanWrite)
                {
                    _networkStream.Write(buffer, offset, size);
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error writing to device: {ex.Message}");
            }
        }

        /// <summary>
        /// Asynchronously transfers data from the specified source Stream to the underlying network stream, using the
        /// provided cancellation token to cancel the operation.
        /// </summary>
        /// <remarks>Throws an exception if the network stream cannot be written to. The operation
        /// supports cancellation, allowing the transfer to be aborted before completion.</remarks>
        /// <param name="fileStream">The source Stream containing the data to be written to the network stream. The stream is not
        /// disposed by this method.</param>
        /// <param name="fwCts">A CancellationToken that can be used to cancel the asynchronous write operation.</param>
        /// <returns>A Task that represents the asynchronous write operation.</returns>
        public async Task WriteStreamAsync(FileStream fileStream, CancellationToken fwCts)
        {
            try
            {
                if (_networkStream.CanWrite) // Verify the stream can be written to
                {
                    await fileStream.CopyToAsync(_networkStream, 81920, fwCts); // Write the source stream to the destination stream with an 80 KB buffer
                    await _networkStream.FlushAsync(); // Ensure all data is written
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
        /// Asynchronously reads a sequence of bytes from the network stream into a specified buffer.
        /// </summary>
        /// <param name="buffer">The byte array to which the data will be written. Cannot be <see langword="null"/>.</param>
        /// <param name="offset">The zero-based byte offset in <paramref name="buffer"/> at which to begin storing the data.</param>
        /// <param name="size">The maximum number of bytes to read. Must be greater than zero.</param>
        /// <param name="readCts">A <see cref="CancellationToken"/> to observe while waiting for the read operation to complete.</param>
        /// <returns>A task that represents the asynchronous read operation. The result contains the number of bytes read into the
        /// buffer.</returns>
        public async Task<int> ReadAsync(byte[] buffer, int offset, int size, CancellationToken readCts)
        {
            int existingLength = 0;
            try
            {
                // read data...
                if (_networkStream.CanRead)
                {
                    existingLength = await _networkStream.ReadAsync(buffer, offset, size, readCts);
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
        /// <remarks>This method closes the network stream and the TCP client, allowing the underlying
        /// socket connection to be cleaned up. After calling this method, no further operations can be performed on
        /// the stream or client without reinitializing them.</remarks>
        /// <returns>true if the disconnection is successful; otherwise, false.</returns>
        public bool Disconnect()
        {
            _networkStream.Close();
            _tcpClient.Close();
            return true;
        }

        /// <summary>
        /// Flushes the network stream.
        /// </summary>
        public void DiscardInBuffer() => _networkStream.Flush();

        /// <summary>
        /// Gets a value indicating whether the device is currently connected.
        /// </summary>
        public bool Connected => _tcpClient.Connected;

        /// <summary>
        /// Gets a value indicating whether data is available to read from the stream.
        /// </summary>
        public bool DataAvailable => _networkStream.DataAvailable;

        /// <summary>
        /// Enables or disables TCP keep-alive functionality on the specified socket and configures the keep-alive time.
        /// </summary>
        /// <remarks>Specifying a non-zero time enables keep-alive; setting the time to zero disables it.</remarks>
        /// <param name="sock">The socket on which to configure keep-alive settings. Must not be null.</param>
        /// <param name="time">The keep-alive time, in seconds. A value of zero disables keep-alive; a positive value indicates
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
