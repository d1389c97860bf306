/*
 * Wraps a received frame after checking its header. The low seven bits of byte 0 give the payload
 * length, or the value 0x7f marks a four-byte little-endian length in bytes 2 to 5. The
 * constructor validates and keeps the array, and GetPayload copies the payload bytes out of it.
 */
using System;
using System.Linq;

namespace LORVINOR.VC_DorbeVex.Communication
{
    internal class PxvMessage
    {
        #region Constructor
        public PxvMessage(byte[] message)
        {
            ParseMessage(message);
        }
        #endregion Constructor

        #region Private attributes
        byte[] mMessage;
        uint mPayloadOffset;
        uint mPayloadLength;
        #endregion Private attributes

        #region Methodes
        private void ParseMessage(byte[] message)
        {
            if (message == null) throw new ArgumentNullException("message");
            if (message.Length < 2) throw new ArgumentException("Message must be at least two bytes long.",
               "message");
            // Byte 1 is not read. With a short length the payload starts at byte 2, e.g. {0x03, x,
            // a, b, c} gives length 3, offset 2 and a total of 5.
            mPayloadLength = (uint)(message[0] & 0x7f);
            mPayloadOffset = 2;
            if (mPayloadLength == 0x7f)
            {
                if (message.Length < 6) throw new ArgumentException(
                    "Message with extended length field must be at least six bytes long.", "message");
                if (!BitConverter.IsLittleEndian)
                {
                    // The reversal is undone after reading, so the caller's array ends up
                    // unchanged.
                    Array.Reverse(message, 2, 4);
                }
                mPayloadLength = BitConverter.ToUInt32(message, 2);
                if (!BitConverter.IsLittleEndian)
                {
                    Array.Reverse(message, 2, 4);
                }
                mPayloadOffset = 6;
            }
            // The header must describe the whole array exactly, so trailing or missing bytes are
            // rejected.
            if (mPayloadOffset + mPayloadLength != (uint)message.Length)
            {
                throw new ArgumentException("Message length does not match header information.", "message");
            }
            mMessage = message;
        }

        public byte[] GetPayload()
        {
            byte[] buffer = new byte[mPayloadLength];
            Array.Copy(mMessage, mPayloadOffset, buffer, 0, mPayloadLength);
            return buffer;
        }
        #endregion Methodes

        public enum Direction
        {
            Read = 0,
            Write =1,
        }
    }
}
