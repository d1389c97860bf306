/*
 * Wraps a length-prefixed message, checks when it is built that the header length matches the
 * array, and copies the payload out on request.
 */
using System;

namespace LORVINOR.VsxProtocolDriver.DorbeVex
{
    /// <summary>
    /// Helper class to treat Pxv messages.
    /// </summary>
    class PxvMessage
    {
        #region Properties

        public enum Direction
        {
            Read = 0,
            Write = 1
        }

        #endregion

        #region Fields

        private byte[] mMessage;
        private uint mPayloadOffset;
        private uint mPayloadLength;

        #endregion

        #region Methods

        /// <summary>
        /// Private method to parse protocol specific sequence parameter from TCP request.
        /// </summary>
        private void ParseMessage(byte[] message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            if (message.Length < 2)
            {
                throw new ArgumentException("Message must be at least two bytes long.", "message");
            }

            // The low seven bits of byte 0 give the payload length, and the payload starts at byte
            // 2; byte 1 and the high bit of byte 0 are not checked. For example, 0x85 gives length
            // 5, so the message must be exactly 7 bytes.
            mPayloadLength = (uint)(message[0] & 0x7F);
            mPayloadOffset = 2;

            // 127 marks an extended header. Bytes 2 to 5 hold a little-endian 32-bit length and
            // the payload starts at byte 6, so bytes 00 01 00 00 give 256 and require a 262-byte
            // message.
            if (mPayloadLength == 127)
            {
                if (message.Length < 6)
                {
                    throw new ArgumentException("Message with extended length field must be at least six bytes long.", "message");
                }

                // Message will be computed in little endian; reverse it if platform is not compatible
                if (! BitConverter.IsLittleEndian) { Array.Reverse(message, 2, 4); }
                mPayloadLength = BitConverter.ToUInt32(message, 2);
                if (! BitConverter.IsLittleEndian) { Array.Reverse(message, 2, 4); }

                mPayloadOffset = 6;
            }

            if ((mPayloadOffset + mPayloadLength) != message.Length)
            {
                throw new ArgumentException("Message length does not match header information.", "message");
            }

            // Stores a reference rather than a copy, so later changes to the caller's array show
            // up in GetPayload.
            mMessage = message;
        }

        public PxvMessage(byte[] message)
        {
            ParseMessage(message);
        }

        public byte[] GetPayload()
        {
            byte[] payload = new byte[mPayloadLength];
            Array.Copy(mMessage, mPayloadOffset, payload, 0, mPayloadLength);
            return payload;
        }

        #endregion
    }
}
