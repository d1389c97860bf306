/*
 * Frames messages with a 12-byte header and moves them over the stream resource given at
 * construction. Outgoing headers carry the 'P','F' constant, version 1, a type code, status Ok and
 * the payload length. UDP sends header and payload as one datagram, other resources write them
 * separately, and firmware files are streamed over TCP after the header. Incoming frames are read
 * through ReadRequest, which can resynchronise on the constant and raises events for large frames,
 * or asynchronously over TCP. Both read paths share headerBytes and messageFrame, so reads must
 * not overlap.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using LORVINOR.Foundation.Communication.Vsx.Message;
using LORVINOR.Foundation.Communication.Vsx.IO;
using System.Threading.Tasks;
using System.IO;
using System.Threading;

namespace LORVINOR.Foundation.Communication.Vsx.Transport
{
    internal class VsxTransport : StreamTransport
    {
        /// <summary>
        /// Receive buffer that is reused between frames. It starts empty, so the first read always
        /// allocates, and every successful read returns this field itself rather than a copy.
        /// </summary>
        byte[] messageFrame = new byte[0];

        /// <summary>
        /// Holds the latest 12-byte header for both read paths; it is copied into the front of
        /// messageFrame once the payload is complete.
        /// </summary>
        byte[] headerBytes = new byte[12];

        #region HeaderPosition
        /// <summary>
        /// Byte offsets within the header: a 2-byte constant, 2-byte version, 2-byte type, 2-byte
        /// status and 4-byte payload size, 12 bytes in total.
        /// </summary>
        internal class HeaderPosition
        {
            public const int Constant = 0;
            public const int Version = 2;
            public const int Type = 4;
            public const int Status = 6;
            public const int Size = 8;
            public const int HeaderLength = 12;
        }
        #endregion
        #region StatusInformation
        internal enum StatusInformation : short
        {
            Ok = 0,
            NotOk = 1
        }
        #endregion

        /// <summary>
        /// The resource must be a StreamAdapter; otherwise the as-cast yields null and the
        /// constructor throws NullReferenceException.
        /// </summary>
        internal VsxTransport(IVsxStreamResource streamResource) : base(streamResource)
        {
            (streamResource as StreamAdapter).vsxDataProgress -= VsxTransport_vsxProgressDataReceived;
            (streamResource as StreamAdapter).vsxDataProgress += VsxTransport_vsxProgressDataReceived;
        }

        /// <summary>
        /// Multi-byte fields are written with BitConverter in host byte order. Size counts only the
        /// payload, so a 100-byte payload gives a size field of 100 and 112 bytes on the wire.
        /// </summary>
        private byte[] GenerateHeader(ushort typeCode, StatusInformation statusInformation, int size)
        {
            byte[] constant = { (byte)'P', (byte)'F' };
            UInt16 version = 1;

            byte[] headerData = new byte[12];
            Array.Copy(constant, 0, headerData, HeaderPosition.Constant, 2);
            Array.Copy(BitConverter.GetBytes(version), 0, headerData, HeaderPosition.Version, 2);
            Array.Copy(BitConverter.GetBytes(typeCode), 0, headerData, HeaderPosition.Type, 2);
            Array.Copy(BitConverter.GetBytes((short)statusInformation), 0, headerData, HeaderPosition.Status, 2);
            Array.Copy(BitConverter.GetBytes(size), 0, headerData, HeaderPosition.Size, 4);

            return headerData;
        }

        /// <summary>
        /// Only a TCP resource has a keep-alive; setting this on any other resource has no effect.
        /// </summary>
        internal override bool RunKeepAlive
        {
            set
            {
                if(StreamResource is TcpClientAdapter)
                {
                    (StreamResource as TcpClientAdapter).RunKeepAlive = value;
                }
            }
        }

        /// <summary>
        /// Over TCP, the file from GenerateData is streamed after a header whose size is the file
        /// length. When GenerateData reports false, and on any non-TCP resource, the message goes
        /// through SendMessage instead. Every path that completes returns true with an empty
        /// string.
        /// </summary>
        internal async Task<(bool, string)> SendFirmwareFile(VsxFirmwareUpdateMessage message, CancellationToken fwCts)
        {
            if (StreamResource is TcpClientAdapter)
            {
                if(!message.GenerateData(out FileStream file, out UInt16 typeCode, out string errorMessage))
                {
                    SendMessage(message);
                    return (true, String.Empty);
                }
                byte[] headerData = GenerateHeader(typeCode, StatusInformation.Ok, (int)file.Length);
                StreamResource.Write(headerData, 0, headerData.Length);
                try
                {
                    await (StreamResource as TcpClientAdapter).WriteStreamAsync(file, fwCts);
                }
                catch (Exception ex)
                {
                    // The rethrow keeps only the message text, so callers see a plain Exception
                    // rather than the original type, such as a cancellation.
                    throw new Exception(ex.Message);
                }
            }
            else
            {
                SendMessage(message);
            }
            return (true, String.Empty);
        }

        internal override void SendMessage(IVsxMessage message)
        {
            byte[] payload = null;
            UInt16 typeCode = 0;

            message.GenerateData(out payload, out typeCode);

            byte[] headerData = GenerateHeader(typeCode, StatusInformation.Ok, payload.Length);

            // UDP builds one combined buffer so that header and payload travel in the same
            // datagram; stream resources take the two parts as consecutive writes.
            if (StreamResource is UdpClientAdapter)
            {
                byte[] datagram = new byte[headerData.Length + payload.Length];

                Array.Copy(headerData, datagram, headerData.Length);
                Array.Copy(payload, 0, datagram, headerData.Length, payload.Length);

                StreamResource.Write(datagram, 0, datagram.Length);
            }
            else
            {
                StreamResource.Write(headerData, 0, headerData.Length);
                StreamResource.Write(payload, 0, payload.Length);
            }
        }

        /// <summary>
        /// Only an HTTP resource answers here. GET sends the string form of the message through
        /// Read; any other method sends the byte payload to ip through Write and returns its
        /// response. No 12-byte header is added, and every other resource type gets an empty
        /// string.
        /// </summary>
        internal override string SendMessageWaitForResult(IVsxMessage message, string ip, string method)
        {
            if(StreamResource is HttpClientAdapter)
            {
                if (method == "GET")
                {
                    message.GenerateData(out string payload);
                    return (StreamResource as HttpClientAdapter).Read(payload);
                }
                else
                {
                    message.GenerateData(out byte[] payload, out ushort typeCode);
                    return (StreamResource as HttpClientAdapter).Write(ip, payload, method);
                }
            }

            return string.Empty;
        }

        internal override byte[] ReadRequest()
        {
            return ReadRequestResponse(StreamResource);
        }

        /// <summary>
        /// Returns null when the resource is not TCP, and also when ReadTcpClient rejects the frame
        /// size.
        /// </summary>
        internal async Task<byte[]> ReadRequestTcpAsync(CancellationToken readCts)
        {
            if (StreamResource is TcpClientAdapter)
            {
                return await ReadTcpClient(StreamResource as TcpClientAdapter, readCts);
            }
            return null;
        }

        /// <summary>
        /// Non-UDP resources get a new empty list instead of a device list.
        /// </summary>
        internal override List<Tuple<IPAddress, int, byte[]>> UdpDeviceRequest()
        {
            if(StreamResource is UdpClientAdapter)
            {
                return (StreamResource as UdpClientAdapter).UdpDeviceList;
            }
            return new List<Tuple<IPAddress, int, byte[]>>();
        }

        /// <summary>
        /// Non-UDP resources report zero challenges, and a value set on them is ignored.
        /// </summary>
        internal override int NumberOfUDPChallenges
        {
            get
            {
                if (StreamResource is UdpClientAdapter)
                {
                    return (StreamResource as UdpClientAdapter).NumberOfUDPChallenges;
                }
                return 0;
            }
            set
            {
                if (StreamResource is UdpClientAdapter)
                {
                    (StreamResource as UdpClientAdapter).NumberOfUDPChallenges = value;
                }
            }
        }

        private byte[] ReadRequestResponse(IVsxStreamResource streamResource)
        {
            return ReadRequestResponseTcp(streamResource);
        }

        /// <summary>
        /// Reads exactly 12 header bytes, then exactly the payload length into messageFrame from
        /// offset 12, looping because ReadAsync may return fewer bytes than requested. A zero-byte
        /// read without cancellation is treated as a closed connection and raises IOException.
        /// </summary>
        private async Task<byte[]> ReadTcpClient(TcpClientAdapter tcpClient, CancellationToken readCts)
        {
            int frameLength = 0;
            int numBytesRead = 0;
            int bytesRead;

            while (numBytesRead != 12)
            {
                bytesRead = await tcpClient.ReadAsync(headerBytes, numBytesRead, 12  - numBytesRead, readCts);
                numBytesRead += bytesRead;

                if (bytesRead == 0 && !readCts.IsCancellationRequested)
                {
                    throw new IOException("Read resulted in 0 bytes returned.");
                }
            }

            frameLength = BitConverter.ToInt32(headerBytes, HeaderPosition.Size);

            // Sizes below zero or above 10,000,000 bytes return null, and the payload is not read.
            if (frameLength < 0 || frameLength > 10000000) //~10MB
            {
                return null;
            }

            // The array is reallocated only when the size changes, so consecutive frames of equal
            // size come back in the same array and each new read overwrites the previous frame.
            if (messageFrame.Length != (frameLength + 12))
            {
                messageFrame = null;
                messageFrame = new byte[frameLength + 12];
            }

            numBytesRead = 0;

            while (numBytesRead != frameLength)
            {
                bytesRead = await tcpClient.ReadAsync(messageFrame, numBytesRead + 12, frameLength - numBytesRead, readCts);
                numBytesRead += bytesRead;

                if (bytesRead == 0 && !readCts.IsCancellationRequested)
                {
                    throw new IOException("Read resulted in 0 bytes returned.");
                }
            }

            // The header is copied in last, so the returned array holds the complete frame: header
            // in bytes 0 to 11, payload from byte 12.
            Array.Copy(headerBytes, 0, messageFrame, 0, 12);

            return messageFrame;
        }

        private byte[] ReadRequestResponseTcp(IVsxStreamResource streamResource)
        {
            var frameLength = 0;

            try
            {
                // With HeaderPositionTolerance at 0 only the first 12 bytes are checked, so a
                // stream that is out of alignment raises IOException at once.
                if (!SearchForHeader(streamResource))
                {
                    throw new IOException("VSX-Header: LORVINOR Constant prefix not detected.");
                }

                frameLength = BitConverter.ToInt32(headerBytes, HeaderPosition.Size);

                if (frameLength < 0 || frameLength > 10000000) //~10MB
                {
                    return null;
                }

                short type = BitConverter.ToInt16(headerBytes, HeaderPosition.Type);

                // Begin and progress events fire only for type 2 frames on non-DorbeVex resources
                // whose size in bits (frameLength * 8) exceeds LinkSpeed kilobits * 1000, i.e.
                // frames needing over a second at link speed. With LinkSpeed 10000 the threshold
                // is 1,250,000 bytes; at 100000 it is 12,500,000, above the size cap, so these
                // events cannot fire.
                if ((frameLength * 8) > (streamResource.LinkSpeed * 1000) && (type == 2) && !(streamResource is DorbeVexAdapter))
                {
                    SendBeginDataReceivedEvent("image");
                }

                if (messageFrame.Length != (frameLength + 12))
                {
                    messageFrame = null;
                    messageFrame = new byte[frameLength + 12];
                }

                int numBytesRead = 0;

                while (numBytesRead != frameLength)
                {
                    int bytesRead = streamResource.Read(messageFrame, numBytesRead + 12, frameLength - numBytesRead);

                    numBytesRead += bytesRead;

                    if ((frameLength * 8) > (streamResource.LinkSpeed * 1000) && !(streamResource is DorbeVexAdapter) && ( type == 2))
                    {
                        SendProgressDataReceivedEvent(1, numBytesRead, frameLength);
                    }

                    // Failure is signalled differently per resource: a USB VCP read returns -1 and
                    // a TCP read returns 0. Other resources are not checked here.
                    if (streamResource is UsbVcpAdapter && bytesRead == -1)
                    {
                        throw new IOException("Read resulted in 0 bytes returned.");
                    }

                    if (streamResource is TcpClientAdapter && bytesRead == 0)
                    {
                        throw new IOException("Read resulted in 0 bytes returned.");
                    }
                }

                Array.Copy(headerBytes, 0, messageFrame, 0, 12);
            }
            finally
            {
                // The finally block runs even when a read throws, and it tests only the size
                // threshold, not the type or adapter. frameLength is still 0 if the header search
                // failed, so no end event is sent then.
                if ((frameLength * 8) > (streamResource.LinkSpeed * 1000))
                {
                    SendEndDataReceivedEvent();
                }
            }

            return messageFrame;
        }

        /// <summary>
        /// Maps adapter progress onto the transport events: a current size of 0 raises begin,
        /// reaching the complete size raises end, and anything in between reports progress with
        /// data type 1.
        /// </summary>
        private void VsxTransport_vsxProgressDataReceived(int currentSize, int completeSize)
        {
            if (currentSize == 0)
            {
                SendBeginDataReceivedEvent("image");
            }
            else if (currentSize == completeSize)
            {
                SendEndDataReceivedEvent();
            }
            else
            {
                SendProgressDataReceivedEvent(1, currentSize, completeSize);
            }
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits followed by a space, so {0x0A, 0xFF} gives
        /// "0A FF " with a trailing space.
        /// </summary>
        private string ByteArrayToHexString(byte[] byteArray)
        {
            StringBuilder builder = new StringBuilder();

            for (int offset = 0; offset < byteArray.Length; offset++)
            {
                builder.Append(byteArray[offset].ToString("X2") + " ");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Slides a 12-byte window forward one byte at a time and checks up to
        /// HeaderPositionTolerance + 1 positions. The constant is accepted in either byte order,
        /// 'P','F' or 'F','P'.
        /// </summary>
        private bool SearchForHeader(IVsxStreamResource streamResource)
        {
            int searchLimit = HeaderPositionTolerance;

            ReadHeader(streamResource);

            for (int headerPosition = 0; headerPosition <= searchLimit; headerPosition++)
            {
                if ((headerBytes[0] == 'P' && headerBytes[1] == 'F') || (headerBytes[0] == 'F' && headerBytes[1] == 'P'))
                {
                    return true;
                }
                else
                {
                    // Shifting left and reading one new byte into the last slot keeps the window
                    // on 12 contiguous stream bytes.
                    Array.Copy(headerBytes, 1, headerBytes, 0, 11);  //move the bytes over one so we can search for the header start position
                    streamResource.Read(headerBytes, 11, 1);
                }
            }

            return false;
        }

        /// <summary>
        /// Loops until all 12 header bytes have arrived, because a single Read may return fewer
        /// than requested.
        /// </summary>
        private void ReadHeader(IVsxStreamResource streamResource)
        {
            int numBytesRead = 0;

            while (numBytesRead != 12)
            {
                int bytesRead = streamResource.Read(headerBytes, numBytesRead, 12 - numBytesRead);

                numBytesRead += bytesRead;

                if (streamResource is UsbVcpAdapter && bytesRead == -1)
                {
                    throw new IOException("Read resulted in 0 bytes returned.");
                }

                if (streamResource is TcpClientAdapter && bytesRead == 0)
                {
                    throw new IOException("Read resulted in 0 bytes returned.");
                }
            }
        }
    }
}
