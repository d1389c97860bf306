/*
 * Sends and receives framed messages over a pluggable stream resource, which can be a TCP, UDP or
 * HTTP adapter. Every outgoing message is a 12-byte header (two prefix bytes, version, padding,
 * type code, status and payload length) followed by the payload from GenerateData. Reading is the
 * reverse: ReadHeader finds the prefix while tolerating a few stray bytes, and ReadRequestAsync
 * then reads exactly the announced length into a reused buffer. Settings such as keep-alive or UDP
 * options are forwarded only when the adapter has the matching type. Stream progress callbacks are
 * turned into begin, progress and end events.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport
{
    using Message;
    using IO;
    using K4os.Compression.LZ4.Streams;

    public class VsxTransport : ITransport
    {
        public event VsxDataBeginReceivedEventHandler VsxDataBeginReceived;
        public event VsxDataProgressReceivedEventHandler VsxDataProgressReceived;
        public event VsxDataEndReceivedEventHandler VsxDataEndReceived;
        
        public int HeaderPositionTolerance { get; set; }

        /// <summary>
        /// Falls back to 100000 when no stream resource is set, and setting it then has no effect.
        /// </summary>
        public uint LinkSpeed
        {
            get => StreamResource?.LinkSpeed ?? 100000;
            
            set
            {
                if (StreamResource != null)
                    StreamResource.LinkSpeed = value;
            }
        }

        /// <summary>
        /// Write-only and ignored unless the resource is a UDP adapter; RunKeepAlive and UdpIp
        /// below behave the same for their own adapter types.
        /// </summary>
        public int NumberOfUdpChallenges
        {
            set
            {
                if (StreamResource is UdpClientAdapter adapter)
                    adapter.NumberOfUDPChallenges = value;
            }
        }
        
        public IVsxStreamResource StreamResource { get; }
        
        public bool RunKeepAlive
        {
            set
            {
                if (StreamResource is ITcpClientAdapter adapter)
                    adapter.RunKeepAlive = value;
            }
        }

        public int KeepAliveTime
        {
            get => (StreamResource as ITcpClientAdapter)?.KeepAliveTime ?? 0;
            
            set
            {
                if (StreamResource is ITcpClientAdapter adapter)
                    adapter.KeepAliveTime = value;
            }
        }

        public IPAddress UdpIp
        {
            set
            {
                if (StreamResource is UdpClientAdapter adapter)
                    adapter.UdpIp = value;
            }
        }
        
        public void Connect()
        {
            StreamResource?.Connect();
        }

        public bool Connected => StreamResource?.Connected ?? false;

        public void Disconnect()
        {
            StreamResource?.Disconnect();
        }

        internal VsxTransport(IVsxStreamResource streamResource)
        {
            StreamResource = streamResource;

            // Removing the handler before adding it avoids a duplicate subscription of this
            // handler on the adapter.
            if (streamResource is StreamAdapter adapter)
            {
                adapter.vsxDataProgress -= VsxTransport_vsxProgressDataReceived;
                adapter.vsxDataProgress += VsxTransport_vsxProgressDataReceived;
            }
        }

        public void SendMessage(IVsxMessageBase message, bool sendOnePackage)
        {
            message.GenerateData(out var data, out var typeCode);
            var header = GenerateHeader(typeCode, message.Status, data.Length);

            // UDP always, and other resources when sendOnePackage is set, get header and payload
            // copied into one buffer and passed to a single Write.
            if (StreamResource is UdpClientAdapter || sendOnePackage)
            {
                byte[] imageData = new byte[header.Length + data.Length];
                Array.Copy(header, imageData, header.Length);
                Array.Copy(data, 0, imageData, header.Length, data.Length);
                StreamResource.Write(imageData, 0, imageData.Length);
            }
            else
            {
                StreamResource.Write(header, 0, header.Length);
                StreamResource.Write(data, 0, data.Length);
            }
        }

        public async Task<bool> SendMessageAsync(IVsxMessageBase message, bool sendOnePackage)
        {
            // Only the UDP adapter is written asynchronously and reports its own success; every
            // other resource goes through the synchronous SendMessage and returns true.
            switch(StreamResource)
            {
                case UdpClientAdapter adapter:
                    message.GenerateData(out var data, out var typeCode);
                    var header = GenerateHeader(typeCode, message.Status, data.Length);

                    byte[] imageData = new byte[header.Length + data.Length];

                    Array.Copy(header, imageData, header.Length);
                    Array.Copy(data, 0, imageData, header.Length, data.Length);

                    return await adapter.WriteAsync(imageData, 0, imageData.Length);

                default:
                    SendMessage(message, sendOnePackage);
                    return true;
            }
        }

        public async Task<(bool, string)> SendFirmwareFile(VsxFirmwareUpdateMessage message, CancellationToken fwCts)
        {
            switch(StreamResource)
            {
                case ITcpClientAdapter adapter:
                    {
                        // For firmware, GenerateData yields a stream instead of a byte array; the
                        // header carries the stream's length, and the file body follows in a
                        // separate streamed write.
                        if (!message.GenerateData(out var stream, out var typeCode, out var fileName) || stream == null)
                        {
                            // file requested is not available. Send a file not found message
                            SendMessage(message, false);
                            return (true, string.Empty);
                        }

                        var header = GenerateHeader(typeCode, message.Status, (int) stream.Length);
                        StreamResource.Write(header, 0, header.Length);
                        try
                        {
                            await adapter.WriteStreamAsync(stream, fwCts);
                        }
                        catch(Exception ex)
                        {
                            // Any failure is rethrown as a plain Exception carrying only the
                            // original message text, so callers cannot catch it by its original
                            // type.
                            throw new Exception(ex.Message);
                        }
                    }
                    break;

                default:
                    SendMessage(message, false);
                    break;
            }

            // Every path that does not throw returns (true, empty string).
            return (true, string.Empty);
        }

        public string SendHttpMessage(IVsxMessageBase message, string ip, string method)
        {
            if (StreamResource is not HttpClientAdapter adapter)
            {
                return string.Empty;
            }
                
            message.GenerateData(out var data, out var typeCode);

            // For GET the payload bytes are decoded as text and passed as URL parameters; any
            // other method sends the raw bytes with the given IP.
            if (method == "GET")
            {
                string urlParams = Encoding.Default.GetString(data);
                string result = adapter.Read(urlParams);
                return result;
            }
            else
            {
                string result = adapter.Write(ip, data, method);
                return result;
            }
        }

        #region Read

        /// <summary>
        /// Reused receive buffer: ReadRequestAsync returns this same array, so a caller must finish
        /// with it before the next read of the same frame length overwrites it.
        /// </summary>
        private byte[] _messageFrame = Array.Empty<byte>();
        private readonly byte[] _headerBytes = new byte[12];

        public async Task<byte[]> ReadRequestAsync(CancellationToken readCts)
        {
            if (await ReadHeader(readCts))
            {
                // The payload length comes from header bytes 8-11, where GenerateHeader writes it.
                var frameLength = BitConverter.ToInt32(_headerBytes, 8);

                if (frameLength < 0)
                    throw new IOException("VSX-Header: invalid frame length.");

                if (frameLength > 10000000) //Read Timeout Response
                    return null;
                
                // The buffer is 12 bytes larger than the payload so the header can be copied in
                // front; for example, a 100-byte payload gives a 112-byte frame.
                if (_messageFrame.Length != frameLength + 12)
                    _messageFrame = new byte[frameLength + 12];
                
                int numBytesRead = 0;
                // Loops because ReadAsync may return fewer bytes than requested; a 0-byte read
                // means the stream has ended and raises an IOException.
                while (numBytesRead != frameLength)
                {
                    int bytes = await StreamResource.ReadAsync(_messageFrame, numBytesRead + 12, frameLength - numBytesRead, readCts);
                    numBytesRead += bytes;
                    if (bytes == 0)
                    {
                        throw new IOException("Read resulted in 0 bytes returned.");
                    }
                }
                
                Array.Copy(_headerBytes,0, _messageFrame, 0, 12);
            }
            else
            {
                throw new IOException("VSX-Header: LORVINOR Constant prefix not detected.");
            }

            return _messageFrame;
        }

        public ConcurrentBag<Tuple<IPAddress, int, byte[]>> UdpReadRequest()
        {
            return StreamResource is UdpClientAdapter adapter
                ? adapter.UdpDeviceList
                : new ConcurrentBag<Tuple<IPAddress, int, byte[]>>();
        }
        #endregion

        #region Private methods

        private byte[] GenerateHeader(ushort typeCode, ushort status, int size)
        {
            // The prefix bytes are written in this order, but ReadHeader also accepts them
            // swapped.
            var pf = new byte[]{80, 70}; 
            var version = new byte[]{ 1 };
            var padding = new byte[]{0};
     
            var header = new byte[12];

            Array.Copy(pf, 0, header, 0, 2);
            Array.Copy(version, 0, header, 2, 1);
            Array.Copy(padding, 0, header, 3, 1);
            // Multi-byte fields go through BitConverter, so they are in the machine's byte order.
            Array.Copy(BitConverter.GetBytes(typeCode), 0, header, 4, 2);
            Array.Copy(BitConverter.GetBytes(status), 0, header, 6, 2);
            Array.Copy(BitConverter.GetBytes(size), 0, header, 8, 4 );

            return header; //12 bytes
        }

        private async Task<bool> ReadHeader(CancellationToken readCts)
        {
            int headerTol = HeaderPositionTolerance;
            int numBytesRead = 0;
            while (numBytesRead != 12)
            {
                int bytes = await StreamResource.ReadAsync(_headerBytes, numBytesRead, 12 - numBytesRead, readCts);
                numBytesRead += bytes;
                if (bytes == 0)
                {
                    throw new IOException("Read resulted in 0 bytes returned.");
                }
            }
            
            // shift data to locate good header
            int offset = 0;
            // Slides the 12-byte window one byte at a time, at most HeaderPositionTolerance times.
            // Example: with tolerance 2 and one stray byte before the prefix, the window shifts
            // once, one extra byte is read, offset becomes 1 and the header is accepted. A
            // negative tolerance never checks and always fails.
            while (offset <= headerTol)
            {
                if (_headerBytes[0] == 70 && _headerBytes[1] == 80 ||
                    _headerBytes[0] == 80 && _headerBytes[1] == 70)
                {
                    break;
                }

                // shift bytes one to the left
                Array.Copy(_headerBytes, 1, _headerBytes, 0, 11); 
                await StreamResource.ReadAsync(_headerBytes, 11, 1, readCts);
                offset++;
            }

            return offset <= headerTol;
        }

        /// <summary>
        /// currentSize 0 raises begin, currentSize equal to completeSize raises end, and anything
        /// else raises progress; when both are 0, only begin fires.
        /// </summary>
        private void VsxTransport_vsxProgressDataReceived(int currentSize, int completeSize)
        {
            if (currentSize == 0)
            {
                VsxDataBeginReceived?.Invoke("image");
            }
            else if (currentSize == completeSize)
            {
                VsxDataEndReceived?.Invoke();
            }
            else
            {
                VsxDataProgressReceived?.Invoke(1, currentSize, completeSize);
            }
        }

        #endregion
    }
}
