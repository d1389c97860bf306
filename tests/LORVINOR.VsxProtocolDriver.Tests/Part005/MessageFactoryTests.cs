/*
 * Wraps a payload in a 12-byte header and checks that the message factory picks the message class
 * by the type code and copies the header fields onto the message.
 */
using System;
using System.Text;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part005
{
    /// <summary>
    /// VsxMessageFactory: the type code of a frame chooses the message class, codes without one give
    /// a VsxDebugMessage; the header fields (header-less container entries: DynamicContainerTests).
    /// </summary>
    public class MessageFactoryTests
    {
        /// <summary>
        /// Bytes 0 and 1 hold the "PF" start and bytes 2 and 3 hold version 4.2. Then come the type
        /// code at 4, the id at 6, and the payload length as an int at 8, in BitConverter's byte
        /// order.
        /// </summary>
        internal static byte[] Frame(ushort type, ushort id, byte[] payload)
        {
            var frame = new byte[12 + payload.Length];
            frame[0] = 0x50;
            frame[1] = 0x46;
            frame[2] = 4;
            frame[3] = 2;
            BitConverter.GetBytes(type).CopyTo(frame, 4);
            BitConverter.GetBytes(id).CopyTo(frame, 6);
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 8);
            payload.CopyTo(frame, 12);
            return frame;
        }

        [Theory]
        [InlineData(14, typeof(VsxDrawDataMessage))]
        [InlineData(99, typeof(VsxDebugMessage))]
        public void TypeCode_ChoosesMessageClass(ushort type, Type expected)
        {
            var frame = Frame(type, 0x0102, Encoding.ASCII.GetBytes("<VSX a=\"1\"/>"));

            IVsxMessageBase message = VsxMessageFactory.CreateVsxRequest(frame);

            Assert.IsType(expected, message);
            // The id written at bytes 6 and 7 reads back as Status. Size is the 12-byte length of
            // the payload, not of the whole frame.
            Assert.Equal(0x0102, message.Status);
            Assert.Equal(4, message.VersionMajor);
            Assert.Equal(2, message.VersionMinor);
            Assert.Equal(type, message.Type);
            Assert.Equal(12, message.Size);
        }
    }
}
