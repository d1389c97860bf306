/*
 * Turns a PxVRequest into a frame on an IComDevice and fills that same request object with the
 * reply, a status and a payload length. sendRequest picks the path from the request type. Standard
 * requests, with or without an appended checksum, read the reply in stages up to the request's
 * accepted lengths. Parameter requests are written in chunks and read back by decoding the reply's
 * own length header. A single static instance is kept and is replaced on each create call that is
 * given a device.
 */
using System;
using System.IO;
using System.IO.Ports;


namespace LORVINOR.VsxProtocolDriver.DorbeVex.Communication
{
    class PxVFrameLayer
    {
        /// <summary>
        /// Shared instance; create with a null device returns whatever is stored here, which is
        /// null before the first create and after delete.
        /// </summary>
        static PxVFrameLayer mRef = null;

        private IComDevice mComDevice = null;
        private byte mHeadAddress;

        private PxVFrameLayer(IComDevice comDevice)
        {
            this.mComDevice = comDevice;
        }

        public static PxVFrameLayer create(IComDevice comDevice)
        {
            if (comDevice != null)
            {
                mRef = new PxVFrameLayer(comDevice);
            }

            return mRef;
        }

        public void delete()
        {
            mRef = null;
        }

        public byte HeadAddress
        {
            get { return mHeadAddress; }
            set { mHeadAddress = value; }
        }

        public PxVRequest sendRequest(PxVRequest req)
        {
            switch (req.mType)
            {
                case PxVRequest.RequestType.stdRequest:
                    return stdSendRequest(req, true);
                case PxVRequest.RequestType.stdRequestNoChecksum:
                    return stdSendRequest(req, false);
                case PxVRequest.RequestType.Parameter:
                    return ParamSendRequest(req);
                default:
                    return req;
            }
        }

        /// <summary>
        /// Reads the reply cumulatively up to each accepted length, so the lengths must ascend and
        /// the last one sets the buffer size. With accepted lengths {2, 8}, the first read fills
        /// bytes 0–1 and the second reads 6 more into bytes 2–7. A timeout in the first stage marks
        /// the request failed, a later one keeps the partial data, and unread tail bytes stay zero.
        /// </summary>
        PxVRequest stdSendRequest(PxVRequest req, bool withChecksum)
        {
            int byteRead = 0;
            int totalBytesRead = 0;
            var i = 0;
            int requestSize = req.mRequestData.Length;
            if (req.mAcceptedLengths == null)
            {
                req.mStatus = Request.RequestStatus.failed;
                return req;
            }
            else
            {
                var size = withChecksum ? requestSize + 1 : requestSize;
                byte[] responseBuffer = new byte[req.mAcceptedLengths[req.mAcceptedLengths.Length - 1]];


                byte[] buffer = new byte[size];
                if (req.mRequestData != null)
                {
                    System.Array.Copy(req.mRequestData, buffer, requestSize);

                    if (withChecksum)
                    {
                        buffer[requestSize] = this.CreateChecksum(req.mRequestData);
                    }
                 
                    this.mComDevice.Write(buffer, 0, buffer.Length);
                }

                // Status is set before reading, so a timeout after the first stage leaves success
                // in place.
                req.mStatus = Request.RequestStatus.success;
                try
                {
                    for (i = 0; i < req.mAcceptedLengths.Length; i++)
                    {
                        byteRead = req.mAcceptedLengths[i] - totalBytesRead;
                        totalBytesRead += mComDevice.Read(responseBuffer, totalBytesRead, byteRead);
                    }
                }
                catch (TimeoutException)
                {
                    if (i == 0)
                    {
                        req.mStatus = Request.RequestStatus.failed;
                    }
                }
                if (totalBytesRead == 0)
                {
                    req.mStatus = Request.RequestStatus.failed;
                }

                req.mResponseData = (byte[])responseBuffer.Clone();

                if (!this.ChecksumValid(req.mResponseData))
                {
                    req.mStatus = Request.RequestStatus.failed;
                }

                // A first byte of 255 in a reply longer than 6 bytes marks a long frame whose
                // length is the 32-bit value at bytes 2–5, in machine byte order. Otherwise the
                // low 7 bits of the first byte give the length, so 0x85 yields 5.
                if (req.mResponseData.Length != 0)
                {
                    if (req.mResponseData[0] == 255 && req.mResponseData.Length > 6)
                    {
                        req.responseLength = BitConverter.ToUInt32(req.mResponseData, 2);
                    }
                    else
                    {
                        req.responseLength = (uint)req.mResponseData[0] & (uint)0x7F;
                    }
                }

                return req;
            }
        }
        
        /// <summary>
        /// Writes the request plus its checksum in slices of at most 1000 bytes, so a 2501-byte
        /// frame goes out as 1000, 1000 and 501. The reply's first byte chooses the layout: if its
        /// low 7 bits are all set, five more header bytes follow, carrying a 32-bit payload length
        /// at bytes 2–5; otherwise those 7 bits are the length. A read timeout sets status timeout,
        /// and an IOException sets failed.
        /// </summary>
        PxVRequest ParamSendRequest(PxVRequest req)
        {
            uint responseSize = 0;
            int requestSize = req.mRequestData.Length;
            byte[] buffer = new byte[req.mRequestData.Length + 1];
            byte[] headerBuffer = new byte[6];

            if (req.mRequestData != null)
            {
                Array.Copy(req.mRequestData, buffer, requestSize);
                buffer[requestSize] = this.CreateChecksum(req.mRequestData);
                try
                {
                    var i = 0;
                    do
                    {
                        mComDevice.Write(buffer, i, Math.Min(buffer.Length - i, 1000));
                        i += Math.Min(buffer.Length - i, 1000);
                    }
                    while (i < buffer.Length);
                        
                }
                catch (InvalidOperationException)
                {
                    req.mStatus = Request.RequestStatus.failed;
                    return req;
                }
            }

            try
            {           
                mComDevice.Read(headerBuffer, 0, 1);
                if ((headerBuffer[0] & 0x7F) == 0x7F)
                {
                    mComDevice.Read(headerBuffer, 1, 5);
                    uint payloadLength = BitConverter.ToUInt32(headerBuffer, 2);
                    // Caps the length so that the payload plus the 7 header and checksum bytes
                    // still fits the int-sized array allocated below.
                    if (payloadLength > int.MaxValue - 7)
                    {
                        req.mStatus = Request.RequestStatus.failed;
                        return req;
                    }
                    // One extra byte after the payload is the checksum, so a payload of 10 gives
                    // an 11-byte read into a 17-byte array.
                    responseSize = payloadLength + 1;
                    req.mResponseData = new byte[responseSize + 6];
                    for (int i = 0; i < headerBuffer.Length; i++)
                    {
                        req.mResponseData[i] = headerBuffer[i];
                    }

                    mComDevice.Read(req.mResponseData, 6, (int)responseSize);
                }
                else
                {
                    // Short frame: with header 0x03 this reads 5 more bytes into a 6-byte array.
                    responseSize = ((uint)headerBuffer[0] & 0x7F) + 2;
                    req.mResponseData = new byte[responseSize + 1];
                    req.mResponseData[0] = headerBuffer[0];

                    mComDevice.Read(req.mResponseData, 1, (int)responseSize);
                }

                if (this.ChecksumValid(req.mResponseData))
                {
                    req.mStatus = Request.RequestStatus.success;
                }
                else
                {
                    req.mStatus = Request.RequestStatus.failed;
                }

                // The last byte, the checksum, is cut off, and subtracting the 6- or 2-byte
                // overhead then leaves the encoded payload length, 10 and 3 in the examples above.
                byte[] temp = new byte[req.mResponseData.Length - 1];
                Array.Copy(req.mResponseData, temp, temp.Length);
                req.mResponseData = temp;
                req.responseLength = (uint)req.mResponseData.Length - (((headerBuffer[0] & 0x7F) == 0x7F) ? 6u : 2u); // payload length
            }
            catch (TimeoutException)
            {
                req.mStatus = Request.RequestStatus.timeout;
            }
            catch (IOException)
            {
                req.mStatus = Request.RequestStatus.failed;
            }

            return req;
        }
            
        private bool ChecksumValid(byte[] buffer)
        {
            byte checksum = 0x00;
            if (buffer.Length == 2)
            {
            }
            else
            {
                for (int i = 0; i < buffer.Length; i++)
                {
                    checksum ^= buffer[i];
                }
            }

            return true;
        }

        /// <summary>
        /// XOR of all bytes, so {0x01, 0x02, 0x04} gives 0x07 and an empty buffer gives 0. A
        /// single-byte message instead gets its bitwise complement, so 0x12 gives 0xED.
        /// </summary>
        private byte CreateChecksum(byte[] buffer)
        {
            byte checksum = 0x00;
            
            if (buffer.Length == 1)
            {
                return (byte)~buffer[0];
            }

            for (int i = 0; i < buffer.Length; i++)
            {
                checksum ^= buffer[i];
            }

            return checksum;
        }
    }
}
