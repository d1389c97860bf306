/*
 * Frames messages over a stream resource behind a 12-byte header: two constant bytes, version 1, a
 * 16-bit type code, a 16-bit status, a 32-bit payload length, then the payload. SendMessage builds
 * the header from the message's byte-array GenerateData output and writes it with the payload.
 * Incoming frames arrive either by blocking reads in ReadRequestResponse or as chunks passed to
 * LrTransport_serialDataReceived, which gathers header and payload across calls and raises
 * lrDataReceived with the whole frame, header included. Both receive paths share the header
 * buffer, the counters, frameLength and messageFrame, so running one while the other is midway
 * overwrites its progress.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using LORVINOR.Foundation.Communication.Vsx.Device;
using System.IO.Ports;
using System.IO;
using LORVINOR.Foundation.Communication.Vsx.IO;
using LORVINOR.Foundation.Communication.Vsx.Message;

namespace LORVINOR.Foundation.Communication.Vsx.Transport
{
    internal class LrTransport : StreamTransport
    {
        /// <summary>
        /// Values written into the header's status field; SendMessage always sends Ok.
        /// </summary>
        public enum StatusInformation : short
        {
            Ok = 0x0,
            NotOk = 0x1
        }
        /// <summary>
        /// Byte offsets of the header fields. Both receive paths read Size at offset 8, and they
        /// also hard-code 12 as the payload offset inside messageFrame.
        /// </summary>
        public new class HeaderPosition
        {
            public const int Constant = 0;
            public const int Version = 2;
            public const int Type = 4;
            public const int Status = 6;
            public const int Size = 8;
            public const int HeaderLength = 12;
        }

        #region Helper functions


        /// <summary>
        /// State for chunked receive, kept between calls. ReadRequestResponse also reuses
        /// numBytesReadHeader as its payload counter.
        /// </summary>
        int numBytesReadHeader = 0;
        int numBytesReadMessage = 0;
        bool _headerCompleted = false;
        /// <summary>
        /// The frame being assembled: the payload goes in from offset 12 and the header is copied
        /// in last. It stays null until a full header has arrived.
        /// </summary>
        byte[] messageFrame;
        int frameLength;


        private byte[] header =  new byte[12] ;
        private LrRawDataReceivedEventHandler dataReceivedEvent;
        private LrConnectionError _lrConnectionErrorEvent;

        internal LrTransport(IVsxStreamResource streamResource)
            : base(streamResource)
        {
        }

        /// <summary>
        /// Passes the error text to lrConnectionError subscribers, and does nothing when there are
        /// none.
        /// </summary>
        private void LrTransport_serialConnectionError(string errorString)
        {
            if (_lrConnectionErrorEvent != null)
            {
                _lrConnectionErrorEvent.Invoke(errorString);
            }
        }

        /// <summary>
        /// Integers are written in the machine's byte order. For example, typeCode 3 and size 5
        /// give 80,70,1,0,3,0,0,0,5,0,0,0 on a little-endian machine.
        /// </summary>
        byte[] GenerateHeader(ushort typeCode, StatusInformation statusInformation, int size)
        {
            byte[] vsxConstant = { 80, 70 };
            ushort version = 1;
           
            byte[] messageHeader = new byte[HeaderPosition.HeaderLength];
            Array.Copy(vsxConstant, 0, messageHeader, HeaderPosition.Constant, 2);
            Array.Copy(BitConverter.GetBytes(version), 0, messageHeader, HeaderPosition.Version, 2);
            Array.Copy(BitConverter.GetBytes(typeCode), 0, messageHeader, HeaderPosition.Type, 2);
            Array.Copy(BitConverter.GetBytes((short)statusInformation), 0, messageHeader, HeaderPosition.Status, 2);
            Array.Copy(BitConverter.GetBytes((int)size), 0, messageHeader, HeaderPosition.Size, 4);
            return messageHeader;
        }
        #endregion
        /// <summary>
        /// Only a TCP client adapter takes the keep-alive setting; on any other resource the value
        /// is ignored.
        /// </summary>
        internal override bool RunKeepAlive
        {
            set
            {
                var adapter = StreamResource as TcpClientAdapter;
                if (adapter != null)
                    adapter.RunKeepAlive = value;
            }
        }
        internal override void SendMessage(IMessage message)
        {
            byte[] data = null;
            ushort typeCode;
            message.GenerateData(out data, out typeCode);

            // Serial send
            byte[] header = GenerateHeader(typeCode, StatusInformation.Ok, data.Length);
            // For a UDP adapter, header and payload are joined into one buffer and sent in a
            // single Write call; other resources get two Write calls.
            if (StreamResource is UdpClientAdapter)
            {
                byte[] message2 = new byte[header.Length + data.Length];
                Array.Copy(header, message2, header.Length);
                Array.Copy(data, 0, message2, header.Length, data.Length);
                StreamResource.Write(message2, 0, message2.Length);
            }
            else
            {
                StreamResource.Write(header, 0, header.Length);
                StreamResource.Write(data, 0, data.Length);
            }
        }

        internal override void SendRawData(string data)
        {
            byte[] dataBytes = Encoding.Default.GetBytes(data);
            StreamResource.Write(dataBytes, 0, dataBytes.Length);
        }

        internal override byte[] ReadRequest()
        {
            return ReadRequestResponse(StreamResource);
        }

        /// <summary>
        /// Returns the UDP adapter's device list, or an empty list for any other resource.
        /// </summary>
        internal override List<Tuple<IPAddress, int, byte[]>> UdpDeviceRequest()
        {

            if (StreamResource is UdpClientAdapter)
                return ((UdpClientAdapter)StreamResource).UdpDeviceList;
            else
                return new List<Tuple<IPAddress, int, byte[]>>(0);
        }

        private void LrTransport_serialDataReceived(byte[] data)
        {
            int newoffset = 0;
            // Copies only the header bytes still missing. For example, with 7 of 12 already read
            // and a 20-byte chunk, newoffset is 5 and the bytes from index 5 on are payload. An
            // empty chunk throws.
            if (!_headerCompleted)
            {
                newoffset = Math.Min(data.Length, HeaderPosition.HeaderLength - numBytesReadHeader);
                Array.Copy(data, 0, header, numBytesReadHeader, newoffset);
                numBytesReadHeader += newoffset;
                if (newoffset == 0)
                {
                    throw new System.IO.IOException("Read resulted in 0 bytes returned.");
                }
            }

            // Resetting numBytesReadHeader means this block runs once per frame, not again for
            // later chunks. A negative length, or one big enough to overflow frameLength + 12,
            // clears the header state and throws.
            if (numBytesReadHeader == HeaderPosition.HeaderLength)
            {
                _headerCompleted = true;
                numBytesReadHeader = 0;
                numBytesReadMessage = 0;
                frameLength = BitConverter.ToInt32(header, 8);
                if (frameLength < 0 || frameLength > int.MaxValue - HeaderPosition.HeaderLength)
                {
                    _headerCompleted = false;
                    frameLength = 0;
                    throw new System.IO.IOException("Invalid frame length in message header.");
                }
                messageFrame = new byte[frameLength + 12];
            }

            if (messageFrame != null)
            {
                // Takes whatever is left in the chunk after the header bytes, capped at the
                // payload still missing. For example, with frameLength 10 and 4 payload bytes in
                // this chunk, count is 4 and 6 bytes remain.
                int count = Math.Min(data.Length - newoffset, frameLength - numBytesReadMessage);
                Array.Copy(data, newoffset, messageFrame, numBytesReadMessage + 12, count);
                numBytesReadMessage += count;
            }
            // A zero-length payload completes in the same call that finishes the header. Handlers
            // get true first; if one throws, the handlers are called again with false. The state
            // is then cleared for the next frame.
            if (messageFrame != null && numBytesReadMessage == frameLength)
            {
                Array.Copy(header, 0, messageFrame, 0, 12);
                try
                {
                    if (dataReceivedEvent != null) dataReceivedEvent(true, messageFrame);
                }catch
                {
                    if (dataReceivedEvent != null) dataReceivedEvent(false, messageFrame);
                }
                
                // Reset vars
                numBytesReadHeader = 0;
                numBytesReadMessage = 0;
                _headerCompleted = false;
                messageFrame = null;
                frameLength = 0;
            }
        }

        /// <summary>
        /// Blocking read of a single frame. It loops until all 12 header bytes are in, checks the
        /// length, then loops until the payload is read into offset 12. A read that returns 0 bytes
        /// throws an IOException at either stage.
        /// </summary>
        byte[] ReadRequestResponse(IVsxStreamResource streamResource)
        {
            // Read header
            numBytesReadHeader = 0;
            while (numBytesReadHeader != HeaderPosition.HeaderLength)
            {
                int bytesRead = streamResource.Read(header, numBytesReadHeader, HeaderPosition.HeaderLength - numBytesReadHeader);
                numBytesReadHeader += bytesRead;
                if (bytesRead == 0)
                {
                    throw new System.IO.IOException("Read resulted in 0 bytes returned.");
                }
            }

            frameLength = BitConverter.ToInt32(header, 8);
            if (frameLength < 0 || frameLength > int.MaxValue - HeaderPosition.HeaderLength)
            {
                frameLength = 0;
                throw new System.IO.IOException("Invalid frame length in message header.");
            }
            messageFrame = new byte[frameLength + 12];

            // Read message
            numBytesReadHeader = 0;
            while (numBytesReadHeader != frameLength)
            {
                int bytesReadHeader = streamResource.Read(messageFrame, numBytesReadHeader + 12, frameLength - numBytesReadHeader);
                numBytesReadHeader += bytesReadHeader;
                if (bytesReadHeader == 0)
                {
                    throw new System.IO.IOException("Read resulted in 0 bytes returned.");
                }
            }

            Array.Copy(header, 0, messageFrame, 0, 12);
            return messageFrame;
        }
        /// <summary>
        /// Both events are backed by the private delegate fields that the receive and error paths
        /// invoke.
        /// </summary>
        public override event LrRawDataReceivedEventHandler lrDataReceived
        {
            add { dataReceivedEvent += value; }
            remove { dataReceivedEvent -= value; }
        }
        public override event LrConnectionError lrConnectionError
        {
            add { _lrConnectionErrorEvent += value; }
            remove { _lrConnectionErrorEvent -= value; }
        }
    }
}
