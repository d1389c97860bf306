/*
 * Adapts an already connected TcpClient to IComDevice, so the frame layer can talk to a device
 * over TCP as it does over a serial port. Connect does nothing, and Disconnect closes both stream
 * and client. The read and write timeouts map onto the client's receive and send timeouts, with 0
 * standing for no limit. DataAvailable is always false and DiscardInBuffer does nothing, so bytes
 * left over from an earlier exchange are not dropped before a request.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Communication
{
    public class TcpManager : IComDevice
    {
        private readonly NetworkStream _networkStream;
        private readonly TcpClient _tcpClient;

        private TcpManager(TcpClient tcpClient)
        {
            _networkStream = tcpClient.GetStream();
            _tcpClient = tcpClient;
            _tcpClient.ReceiveTimeout = 1000;
        }

        public static TcpManager Create(TcpClient tcpClient)
        {
            return new TcpManager(tcpClient);
        }

        public void Connect() { }
        public void Disconnect()
        {
            _networkStream?.Close();
            _tcpClient?.Close();
        }
        public bool Connected => _tcpClient.Connected;
        public bool DataAvailable { get; } = false;

        public int ReadTimeout
        {
            get { return _tcpClient.ReceiveTimeout; }
            set { _tcpClient.ReceiveTimeout = value; }
        }

        public int WriteTimeout
        {
            get { return _tcpClient.SendTimeout; }
            set { _tcpClient.SendTimeout= value; }
        }

        public int InfiniteTimeout
        {
            get { return 0; }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                if (_networkStream.CanWrite)
                {
                    _networkStream.Write(buffer, offset, count);
                }
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Loops until count bytes arrive or the peer closes the connection, which makes Read
        /// return 0. Any exception, such as a receive timeout, ends the loop quietly, so with 3 of
        /// 10 bytes received the caller gets 3 and must check the count.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int byteAvailable = 0;
            try
            {
                if (_networkStream.CanRead)
                {
                    while (byteAvailable < count)
                    {
                        int bytesRead = _networkStream.Read(buffer, byteAvailable + offset, count - byteAvailable);
                        if (bytesRead == 0)
                        {
                            break;
                        }
                        byteAvailable += bytesRead;
                    }
                }
            }
            catch (IOException ex)
            {
            }
            catch (Exception ex)
            {
            }

            return byteAvailable;
        }

        /// <summary>
        /// Returns -1 at end of stream, when the stream cannot read, or on any exception.
        /// </summary>
        public int ReadByte()
        {
            int readByte = -1;
            try
            {
                if (_networkStream.CanRead)
                {
                    readByte = _networkStream.ReadByte();
                }
            }
            catch (IOException e)
            {
            }
            catch (Exception e)
            {
            }

            return readByte;
        }

        public void DiscardInBuffer()
        {
        }
    }
}
