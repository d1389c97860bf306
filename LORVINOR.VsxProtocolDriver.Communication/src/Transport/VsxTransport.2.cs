/*
 * Frames VSX messages over a pluggable stream resource and reads them back. GenerateHeader builds
 * a 12-byte header for each outgoing message, which is written in one or two writes depending on
 * the resource; firmware and HTTP requests take their own paths. Incoming frames are read in two
 * steps. ReadHeader fills the shared header buffer and resynchronizes on the two prefix bytes,
 * then ReadRequestAsync reads the announced payload into a reused frame buffer. Keep-alive and UDP
 * settings are forwarded only when the resource is the matching adapter type, and progress
 * notifications from a StreamAdapter become begin, progress and end events.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.IO;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport
{
    public class VsxTransport : ITransport
    {
        public event VsxDataBeginReceivedEventHandler VsxDataBeginReceived;

        public event VsxDataProgressReceivedEventHandler VsxDataProgressReceived;

        public event VsxDataEndReceivedEventHandler VsxDataEndReceived;

        /// <summary>
        /// Number of one-byte shifts ReadHeader may make while looking for the prefix; 0 means the
        /// prefix must be at the very first byte read.
        /// </summary>
        public int HeaderPositionTolerance { get; set; }

        public uint LinkSpeed
        {
            set
            {
                if (StreamResource != null)
                {
                    StreamResource.LinkSpeed = value;
                }
            }
            get => StreamResource?.LinkSpeed ?? 100000;
        }

        public int NumberOfUdpChallenges
        {
            set
            {
                if (StreamResource is UdpClientAdapter udpClient)
                {
                    udpClient.NumberOfUDPChallenges = value;
                }
            }
        }

        public IVsxStreamResource StreamResource { get; }

        public bool RunKeepAlive
        {
            set
            {
                if (StreamResource is ITcpClientAdapter tcpClient)
                {
                    tcpClient.RunKeepAlive = value;
                }
            }
        }

        public int KeepAliveTime
        {
            set
            {
                if (StreamResource is ITcpClientAdapter tcpClient)
                {
                    tcpClient.KeepAliveTime = value;
                }
            }
            get => (StreamResource as ITcpClientAdapter)?.KeepAliveTime ?? 0;
        }

        // UDP
        public IPAddress UdpIp
        {
            set
            {
                if (StreamResource is UdpClientAdapter udpClient)
                {
                    udpClient.UdpIp = value;
                }
            }
        }

        /// <summary>
        /// Reused across reads while the frame length stays the same. A later read of equal length
        /// overwrites an array already returned by ReadRequestAsync, so that array must be consumed
        /// first.
        /// </summary>
        private byte[] _messageFrame = Array.Empty<byte>();
        /// <summary>
        /// Holds the most recently read header. ReadHeader fills it and ReadRequestAsync takes the
        /// payload size from it, so reads must not overlap.
        /// </summary>
        private readonly byte[] _headerBytes = new byte[12];

        internal VsxTransport(IVsxStreamResource streamResource)
        {
            StreamResource = streamResource;
            if (streamResource is StreamAdapter adapter)
            {
                // Removing before adding keeps this instance's handler attached at most once.
                adapter.vsxDataProgress -= VsxTransport_vsxProgressDataReceived;
                adapter.vsxDataProgress += VsxTransport_vsxProgressDataReceived;
            }
        }

        public void Connect()
        {
            StreamResource?.Connect();
        }

        public bool Connected { get => StreamResource?.Connected ?? false; }

        public void Disconnect()
        {
            StreamResource?.Disconnect();
        }

        public void SendMessage(IVsxMessageBase message, bool sendOnePackage)
        {
            message.GenerateData(out var data, out var typeCode);
            var header = GenerateHeader(typeCode, message.Status, data.Length);
            // UDP resources, and any send with sendOnePackage, get header and payload in a single
            // write so that one datagram holds the whole frame; otherwise the two are written
            // separately.
            if (StreamResource is UdpClientAdapter || sendOnePackage)
            {
                var completeMessage = new byte[header.Length + data.Length];
                Array.Copy(header, completeMessage, header.Length);
                Array.Copy(data, 0, completeMessage, header.Length, data.Length);
                StreamResource.Write(completeMessage, 0, completeMessage.Length);
            }
            else
            {
                StreamResource.Write(header, 0, header.Length);
                StreamResource.Write(data, 0, data.Length);
            }
        }

        public async Task<bool> SendMessageAsync(IVsxMessageBase message, bool sendOnePackage)
        {
            // Only UDP uses an asynchronous write and returns its result; other resources fall
            // back to the synchronous send and always report true.
            if (StreamResource is UdpClientAdapter udpClient)
            {
                message.GenerateData(out var data, out var typeCode);
                var header = GenerateHeader(typeCode, message.Status, data.Length);
                var completeMessage = new byte[header.Length + data.Length];
                Array.Copy(header, completeMessage, header.Length);
                Array.Copy(data, 0, completeMessage, header.Length, data.Length);
                return await udpClient.WriteAsync(completeMessage, 0, completeMessage.Length);
            }

            SendMessage(message, sendOnePackage);
            return true;
        }

        public async Task<(bool, string)> SendFirmwareFile(VsxFirmwareUpdateMessage message, CancellationToken fwCts)
        {
            // On TCP the firmware payload is streamed after a header sized to the stream length.
            // If GenerateData reports no valid stream, the message is sent as a normal frame
            // instead. A streaming exception is rethrown as a plain Exception carrying only its
            // message.
            if (StreamResource is ITcpClientAdapter tcpClient)
            {
                // Data as stream
                var valid = message.GenerateData(out var byteStream, out var typeCode, out var displayString);
                if (!valid)
                {
                    SendMessage(message, false); //header message
                    return (true, string.Empty);
                }

                var header = GenerateHeader(typeCode, message.Status, (int)byteStream.Length);
                StreamResource.Write(header, 0, header.Length);
                try
                {
                    await tcpClient.WriteStreamAsync(byteStream, fwCts);
                }
                catch (Exception e)
                {
                    throw new Exception(e.Message);
                }
            }
            else
            {
                // Other clients send message in one piece, see 'message.Firmware'
                SendMessage(message, false); //header message
            }
            // Both completed paths report (true, empty string); failures surface only as
            // exceptions.
            return (true, string.Empty);
        }

        public string SendHttpMessage(IVsxMessageBase message, string ip, string method)
        {
            if (StreamResource is HttpClientAdapter httpClient)
            {
                message.GenerateData(out var data, out var _);
                // For GET the generated payload is decoded as the request URL; other methods send
                // the payload to ip. Non-HTTP resources return an empty string.
                if (method == "GET")
                {
                    var url = System.Text.Encoding.Default.GetString(data);
                    return httpClient.Read(url);
                }
                return httpClient.Write(ip, data, method);
            }
            return string.Empty;
        }

        public async Task<byte[]?> ReadRequestAsync(CancellationToken readCts)
        {
            if (!await ReadHeader(readCts))
            {
                throw new IOException("VSX-Header: LORVINOR Constant prefix not detected.");
            }

            // Payload size taken from header bytes 8 to 11, where GenerateHeader writes it.
            var frameLength = BitConverter.ToInt32(_headerBytes, 8);

            // Frames announced as over 10,000,000 bytes return null; their payload is read and
            // discarded so the next read starts at a header.
            if (frameLength > 10000000)
            {
                var discard = new byte[4096];
                var remaining = frameLength;
                while (remaining > 0)
                {
                    var n = await StreamResource.ReadAsync(discard, 0, Math.Min(discard.Length, remaining), readCts);
                    if (n == 0)
                    {
                        throw new IOException("Read resulted in 0 bytes returned.");
                    }
                    remaining -= n;
                }
                return null;
            }

            // The frame buffer holds the 12 header bytes followed by the payload. Example: a
            // 100-byte payload gives a 112-byte buffer; the payload is read into positions 12 to
            // 111 and the header is copied in last.
            if (_messageFrame.Length != frameLength + 12)
            {
                _messageFrame = null;
                _messageFrame = new byte[frameLength + 12];
            }

            var numBytesRead = 0;
            // A single read may return fewer bytes than asked, so reads repeat until the whole
            // payload has arrived. A read of 0 bytes means the stream ended and raises
            // IOException.
            while (numBytesRead != frameLength)
            {
                var n = await StreamResource.ReadAsync(_messageFrame, numBytesRead + 12, frameLength - numBytesRead, readCts);
                numBytesRead += n;
                if (n == 0)
                {
                    throw new IOException("Read resulted in 0 bytes returned.");
                }
            }

            Array.Copy(_headerBytes, 0, _messageFrame, 0, 12);
            return _messageFrame;
        }

        public ConcurrentBag<Tuple<IPAddress, int, byte[]>> UdpReadRequest()
        {
            if (StreamResource is UdpClientAdapter udpClient)
            {
                // Other resources get a new empty bag.
                return udpClient.UdpDeviceList;
            }
            return new ConcurrentBag<Tuple<IPAddress, int, byte[]>>();
        }

        #region private methods
        /// <summary>
        /// Layout: bytes 0-1 prefix, byte 2 major version 1, byte 3 minor version 0, bytes 4-5 type
        /// code, 6-7 status, 8-11 payload size, each number in BitConverter's machine byte order.
        /// Example: size 300 on a little-endian machine gives bytes 2C 01 00 00 at positions 8 to
        /// 11.
        /// </summary>
        private byte[] GenerateHeader(ushort typeCode, ushort status, int size)
        {
            var vsx = new byte[] { 0x50, 0x46 };
            var major = new byte[] { 1 };
            var minor = new byte[] { 0 };
            var typeCodeB = BitConverter.GetBytes(typeCode);
            var statusB = BitConverter.GetBytes(status);
            var dataSize = BitConverter.GetBytes(size);

            var completeHeader = new byte[12];
            Array.Copy(vsx, 0, completeHeader, 0, 2);
            Array.Copy(major, 0, completeHeader, 2, 1);
            Array.Copy(minor, 0, completeHeader, 3, 1);
            Array.Copy(typeCodeB, 0, completeHeader, 4, 2);
            Array.Copy(statusB, 0, completeHeader, 6, 2);
            Array.Copy(dataSize, 0, completeHeader, 8, 4);

            return completeHeader;
        }

        private async Task<bool> ReadHeader(CancellationToken readCts)
        {
            var headerTol = HeaderPositionTolerance;
            var numBytesRead = 0;
            // The full 12 bytes are read first; a 0-byte read means end of stream and raises
            // IOException.
            while (numBytesRead != 12)
            {
                var n = await StreamResource.ReadAsync(_headerBytes, numBytesRead, 12 - numBytesRead, readCts);
                numBytesRead += n;
                if (n == 0)
                {
                    //EOF
                    throw new IOException("Read resulted in 0 bytes returned.");
                }
            }

            var offset = 0;
            // The prefix is accepted in either byte order. If it is missing, the window slides
            // left by one byte and a new byte is read into the last slot, giving
            // HeaderPositionTolerance + 1 checks in all. With tolerance 2, a prefix that starts
            // two bytes late is still found.
            while (offset <= headerTol)
            {
                if ((_headerBytes[0] == 0x46 && _headerBytes[1] == 0x50) ||
                    (_headerBytes[0] == 0x50 && _headerBytes[1] == 0x46))
                {
                    return await Task.FromResult(true);
                }

                Array.Copy(_headerBytes, 1, _headerBytes, 0, 11);
                await StreamResource.ReadAsync(_headerBytes, 11, 1, readCts);
                offset++;
            }

            return await Task.FromResult(false);
        }
        

        /// <summary>
        /// Maps stream progress to events. currentSize 0 raises begin, and this check comes first,
        /// so it wins even when completeSize is also 0. Reaching completeSize raises end, and
        /// anything else raises progress with its first argument fixed at 1.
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
