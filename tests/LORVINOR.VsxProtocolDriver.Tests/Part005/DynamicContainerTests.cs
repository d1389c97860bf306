/*
 * Builds dynamic container frames by hand and feeds them to the message factory. A payload holds a
 * specific type, an entry count, one 36-byte index record per entry, and then the stored entry
 * bytes. The same three entries are stored plain, as an LZ4 block and as an LZ4 frame, so the
 * parser must decompress each one to its raw length and pick its message class by type code. The
 * tests cover counts or offsets that run past the frame, and a container emptied by Dispose and
 * filled again by Initialize.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using K4os.Compression.LZ4;
using K4os.Compression.LZ4.Streams;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part005
{
    /// <summary>
    /// The dynamic container (type code 18): the bounds of index and entries, and reuse after
    /// Dispose (entries plain, as LZ4 block and as LZ4 frame).
    /// </summary>
    public class DynamicContainerTests
    {
        private static readonly byte[] XmlText = Encoding.ASCII.GetBytes("<VSX><PARAMETER Id=\"1\"/></VSX>");
        private static readonly byte[] ResultText = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("<RESULT Value=\"42\"/>", 20)));
        private static readonly byte[] StatusText = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("<STATUS State=\"OK\"/>", 20)));

        /// <summary>
        /// Encodes into a buffer of LZ4's worst-case size and returns only the bytes written. A raw
        /// block does not store its own length, so the index record's rawLength is what sizes the
        /// output.
        /// </summary>
        private static byte[] Lz4Block(byte[] raw)
        {
            var target = new byte[LZ4Codec.MaximumOutputSize(raw.Length)];
            int length = LZ4Codec.Encode(raw, 0, raw.Length, target, 0, target.Length);
            return target[..length];
        }

        /// <summary>
        /// The inner using must end before ToArray, because disposing the LZ4 stream flushes and
        /// closes the frame; leaveOpen keeps the MemoryStream readable afterwards.
        /// </summary>
        private static byte[] Lz4Frame(byte[] raw)
        {
            using var ms = new MemoryStream();
            using (var lz4 = LZ4Stream.Encode(ms, leaveOpen: true))
            {
                lz4.Write(raw, 0, raw.Length);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Container payload: specific type, entry count, 36-byte index entries, then the entries.
        /// </summary>
        internal static byte[] Payload(short specificType, params (string tag, int type, int compression, byte[] stored, int rawLength)[] entries)
        {
            using var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(specificType);
            w.Write((short)entries.Length);
            // Entry data starts right after the header and index: 4 + 36 = 40 for one entry, 4 + 3
            // × 36 = 112 for three. Each later offset adds the stored lengths before it.
            int offset = 4 + (entries.Length * 36);
            foreach (var e in entries)
            {
                // An index record is a 16-byte zero-padded ASCII tag followed by five ints: type,
                // compression, offset, stored length and raw length, 36 bytes in all.
                var tag = new byte[16];
                Encoding.ASCII.GetBytes(e.tag).CopyTo(tag, 0);
                w.Write(tag);
                w.Write(e.type);
                w.Write(e.compression);
                w.Write(offset);
                w.Write(e.stored.Length);
                w.Write(e.rawLength);
                offset += e.stored.Length;
            }
            foreach (var e in entries)
            {
                w.Write(e.stored);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Compression codes 0, 1 and 2 match plain, Lz4Block and Lz4Frame; type codes 1, 8 and 10
        /// must give the XML, result and status message classes.
        /// </summary>
        private static byte[] ThreeEntryFrame()
        {
            return MessageFactoryTests.Frame(18, 3, Payload(1,
                ("Xml", 1, 0, XmlText, XmlText.Length),
                ("Block", 8, 1, Lz4Block(ResultText), ResultText.Length),
                ("Framed", 10, 2, Lz4Frame(StatusText), StatusText.Length)));
        }

        private static void AssertThreeEntries(VsxDynamicContainerMessage container)
        {
            Assert.Equal(new[] { "Xml", "Block", "Framed" }, container.TagListOfContainedMessages);
            Assert.Equal(Encoding.ASCII.GetString(XmlText), Assert.IsType<VsxXmlMessage>(container.IncludedMessages["Xml"].Item2).Xml);
            Assert.Equal(Encoding.ASCII.GetString(ResultText), Assert.IsType<VsxResultDataMessage>(container.GetMessage("Block")).ResultString);
            Assert.Equal(Encoding.ASCII.GetString(StatusText), Assert.IsType<VsxStatusMessage>(container.IncludedMessages["Framed"].Item2).StatusText);
        }

        [Theory]
        [InlineData(3, 0)]
        [InlineData(1, 500)]
        public void IndexOrEntryBeyondTheFrame_Throws(short declaredCount, int offsetShift)
        {
            // Payload is 4 + 36 + 30 = 70 bytes: the header, one index record, and the 30-byte XML
            // text.
            var payload = Payload(3, ("Xml", 1, 0, XmlText, XmlText.Length));
            // A count of 3 claims an index ending at byte 112, past the 70-byte payload.
            BitConverter.GetBytes(declaredCount).CopyTo(payload, 2);
            // Byte 4 + 24 is the first record's offset field, after its tag, type and compression;
            // a shift of 500 sets it to 540, beyond the payload.
            BitConverter.GetBytes(4 + 36 + offsetShift).CopyTo(payload, 4 + 24);

            Assert.Throws<InvalidDataException>(() => VsxMessageFactory.CreateVsxRequest(MessageFactoryTests.Frame(18, 0, payload)));
        }

        [Fact]
        public void KeptContainer_AfterDispose_HoldsNoMessageUntilInitializedAgain()
        {
            var frame = ThreeEntryFrame();
            var container = (VsxDynamicContainerMessage)VsxMessageFactory.CreateVsxRequest(frame);
            container._mark = true;

            // After Dispose the container answers as empty. Initialize with the same frame must
            // rebuild all three entries, including both decompressions.
            container.Dispose();
            Assert.False(container.ContainsMessage("Xml"));
            Assert.Null(container.GetMessage("Block"));

            container.Initialize(frame);
            Assert.True(container.ContainsMessage("Xml"));
            AssertThreeEntries(container);
        }
    }
}
