/*
 * Reads and writes a container body that carries several tagged sub-messages. After the VSX header
 * come a 2-byte specific type, a 2-byte entry count, a table of 36-byte index entries (16-byte
 * tag, type, compression, offset from the body start, stored length and unpacked length) and then
 * the payloads. Initialize(byte[]) walks the table, unpacks each payload and passes it either to
 * the message already kept under that tag or to a new one from VsxMessageFactory. GenerateData
 * writes the same layout back, uncompressed and without the VSX header. IncludedMessages keeps
 * message objects across frames, and Dispose clears their Contained marks.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    /// <summary> Dynamic Container of specific messages received using the Sr3DProtocol.</summary>
    public class VsxDynamicContainerMessage : IVsxDynamicContainer
    {
        /// <summary>
        /// Dynamic Container Message Header positions in buffer
        /// </summary>
        private static class DynamicContainerHeader
        {
            /// <summary>
            /// Byte offsets within the container body, counted from the end of the VSX header.
            /// </summary>
            public static int SpecificTypePos = 0;
            public static int NumberEntriesPos = 2;
            public static int Entry0Pos = 4;
        }

        /// <summary>
        /// "Index Entry" is the start of each payload portion of the Dynamic container
        /// </summary>
        private class IndexEntry
        {
            private const int TAG_LENGTH = 16;

            /// <summary>
            /// Message tags positions in buffer
            /// </summary>
            public static class IndexEntryHeader
            {
                /// <summary>
                /// Offsets within one 36-byte entry. HeaderLength equals EntrySize, which
                /// Initialize uses to step through the table.
                /// </summary>
                public static int TagNamePos = 0;
                public static int TypePos = 16;
                public static int CompressionPos = 20;
                public static int OffsetPos = 24;
                public static int LengthPos = 28;
                public static int PayloadLengthPos = 32;

                public static int HeaderLength = 36;
            }

            public string TagName { get; private set; }

            public int Type { get; private set; }

            public Compression Compression { get; private set; }

            public int Offset { get; private set; }

            public int Length { get; private set; }

            public int PayloadLength { get; private set; }

            /// <summary>
            /// constructor
            /// </summary>
            /// <param name="frame">Buffer of frames</param>
            /// <param name="offset">offset in buffer</param>
            public IndexEntry(byte[] frame, int offset)
            {
                // The 16-byte tag is decoded as Latin-1, one char per byte, so it keeps its NUL
                // padding until Initialize trims it. Offset and the lengths are taken as given
                // here and checked later by Decompress.
                TagName = System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(frame, IndexEntryHeader.TagNamePos + offset, TAG_LENGTH);
                Type = BitConverter.ToInt32(frame, IndexEntryHeader.TypePos + offset);
                Compression = (Compression)BitConverter.ToInt32(frame, IndexEntryHeader.CompressionPos + offset);
                Offset = BitConverter.ToInt32(frame, IndexEntryHeader.OffsetPos + offset);
                Length = BitConverter.ToInt32(frame, IndexEntryHeader.LengthPos + offset);
                PayloadLength = BitConverter.ToInt32(frame, IndexEntryHeader.PayloadLengthPos + offset);
            }
        }

        /// <summary>
        /// Values of an entry's compression field. Any other value goes to the default branch of
        /// Decompress.
        /// </summary>
        private enum Compression
        {
            NONE = 0,
            LZ4 = 1,
        }

        public enum SpecificType
        {
            UNDEFINED = 0,
            DATA_3D_STEREO = 1,
            DATA_3D_TOF = 2,
            DATA_2D = 3,
        }

        #region Data

        /// <summary>
        /// Must match IndexEntryHeader.HeaderLength, because the index table is stepped through in
        /// 36-byte strides.
        /// </summary>
        private const int EntrySize = 36; // 36 bytes per entry

        /// <summary>
        /// Holds the last result of Sr3DDriver.ProcessDeviceData for the current frame; every
        /// Initialize resets it to false.
        /// </summary>
        private bool dataProcessed;

        /// <summary>
        /// True from an Initialize until the next Dispose.
        /// </summary>
        internal bool InUse { get; set; }

        /// <summary>
        /// Selects the Dispose mode; see Dispose.
        /// </summary>
        internal bool _mark = false;
        #endregion Data

        #region Properties

        [JsonIgnoreAttribute]
        public VsxMessageType MessageType => VsxMessageType.DYNAMIC_CONTAINER_DATA;

        [JsonIgnoreAttribute]
        public string MessageName => "DynamicContainer";

        public SpecificType Type { get; private set; }

        public short NumberOfEntries { get; private set; }

        /// <summary>
        /// Keyed by the trimmed tag. Contained means the tag is in the current frame or was added
        /// through AddMessage. Added is true only for entries put in through AddMessage and is
        /// reset when a parsed frame refreshes the entry.
        /// </summary>
        public Dictionary<string, (bool Contained, IVsxMessage Message, bool Added)> IncludedMessages { get; private set; } = new Dictionary<string, (bool Contained, IVsxMessage Message, bool Added)>();

        /// <summary>
        /// A new list of every key, whether contained or not.
        /// </summary>
        public List<string> TagListOfContainedMessages { get { return IncludedMessages.Keys.ToList(); } }

        #endregion Properties

        #region CreateInitDispose

        public VsxDynamicContainerMessage()
        {
            // Starts from the driver's current type; either Initialize replaces it.
            Type = (SpecificType)Sr3DDriver.Type;
            dataProcessed = false;
        }

        /// <summary>
        /// Copies only the type and count. IncludedMessages starts empty, so ContainsMessage is
        /// false for every tag until messages are added.
        /// </summary>
        public VsxDynamicContainerMessage(VsxDynamicContainerMessage container)
        {
            Type = container.Type;
            NumberOfEntries = container.NumberOfEntries;
        }

        ~VsxDynamicContainerMessage()
        {
            Dispose(!_mark);
        }

        /// <summary>
        /// Initializes Dynamic Container message
        /// </summary>
        public void Initialize(byte[] frame)
        {
            InUse = true;
            dataProcessed = false;

            // Reads the type and count as 16-bit values in the platform's byte order, directly
            // after the VSX header.
            Type = (SpecificType)BitConverter.ToInt16(frame, DynamicContainerHeader.SpecificTypePos + VsxMessageFactory.VSX_HEADER_SIZE);

            NumberOfEntries = BitConverter.ToInt16(frame, DynamicContainerHeader.NumberEntriesPos + VsxMessageFactory.VSX_HEADER_SIZE);

            // End of the index table. For 3 entries it is VSX_HEADER_SIZE + 4 + 108. The check
            // below rejects a frame too short to hold the whole table before any entry is read.
            int bufferPos = VsxMessageFactory.VSX_HEADER_SIZE +
                            DynamicContainerHeader.Entry0Pos +
                            NumberOfEntries * EntrySize;

            if ( bufferPos > frame.Length )
                throw new InvalidDataException( "Dynamic container index exceeds frame length." );

            // Tags not listed in this frame keep their earlier Contained value; only Dispose
            // clears it.
            for ( int entry = 0; entry < NumberOfEntries; entry++ )
            {
                IndexEntry entryData = new IndexEntry( frame, VsxMessageFactory.VSX_HEADER_SIZE +
                                                              DynamicContainerHeader.Entry0Pos +
                                                              entry * EntrySize );

                string tag = entryData.TagName.Trim( '\0' );

                // A known tag reuses its message object, which is re-initialized from the new
                // payload. Because the tuple is a value type, the changed copy must be written
                // back into the dictionary. A tag repeated within one frame takes this branch the
                // second time and overwrites the first payload.
                if ( IncludedMessages.ContainsKey( tag ) )
                {
                    var item = IncludedMessages[tag];
                    item.Contained = true;
                    item.Added = false;
                    item.Message.Initialize(Decompress( entryData,frame,VsxMessageFactory.VSX_HEADER_SIZE + entryData.Offset ) );
                    IncludedMessages[tag] = item;
                }
                else
                {
                    // A new tag gets a message built by the factory from the entry's type and the
                    // unpacked payload.
                    IVsxMessage message = VsxMessageFactory.CreateVsxRequest(entryData.Type, Decompress(entryData, frame, VsxMessageFactory.VSX_HEADER_SIZE + entryData.Offset),false);
                    IncludedMessages.Add(tag, (true, message, false));
                }

                bufferPos += entryData.Length;
            }
        }

        /// <summary>
        /// Prepares the container for building an outgoing frame: sets the type and zeroes the
        /// count, while IncludedMessages keeps whatever it already held.
        /// </summary>
        public void Initialize(SpecificType type)
        {
            InUse = true;
            dataProcessed = false;
            Type = type;
            NumberOfEntries = 0;
        }

        /// <summary>
        /// Returns false when the tag already holds a contained message. Otherwise it stores the
        /// message, even over an entry that is only marked not contained, and counts it. A null tag
        /// passes the check and then makes the dictionary indexer throw.
        /// </summary>
        public bool AddMessage(string tag, IVsxMessage message)
        {
            if(ContainsMessage(tag))
                return false;

            IncludedMessages[tag] = (true , message, true );
            NumberOfEntries++;

            return true;
        }

        public bool ContainsMessage(string tag)
        {
            // Null or empty tags are never contained. A key kept after Dispose, with Contained
            // false, also counts as absent.
            return !string.IsNullOrEmpty(tag) && IncludedMessages.ContainsKey(tag) && IncludedMessages[tag].Contained ;
        }

        /// <summary>
        /// On a miss, asks Sr3DDriver.ProcessDeviceData to supply the tag. The call repeats on
        /// later misses until it returns true for the current frame; after that, misses return null
        /// without asking.
        /// </summary>
        public IVsxMessage GetMessage(string tag)
        {
            if (ContainsMessage(tag))
                return IncludedMessages[tag].Message;

            if(!dataProcessed)
            {
                dataProcessed = Sr3DDriver.ProcessDeviceData(tag, this);
            }

            if (!ContainsMessage(tag))
                return null;

            return IncludedMessages[tag].Message;
        }

        /// <summary>
        /// startIndex is VSX_HEADER_SIZE plus the entry's offset, so entry offsets count from the
        /// start of the container body.
        /// </summary>
        private byte[] Decompress( IndexEntry indexEntry, byte[] frame, int startIndex )
        {
            byte[] vsxPayload;

            // Negative lengths, or a start beyond the frame, are rejected before any buffer is
            // allocated.
            if ( startIndex < 0 || startIndex > frame.Length || indexEntry.PayloadLength < 0 || indexEntry.Length < 0 )
                throw new InvalidDataException( "Dynamic container entry out of frame bounds." );

	        switch ((int)indexEntry.Compression)
	        {
                case ((int)Compression.NONE):
                    // Uncompressed: PayloadLength bytes are copied from startIndex and must fit
                    // inside the frame.
                    if ( indexEntry.PayloadLength > frame.Length - startIndex )
                        throw new InvalidDataException( "Dynamic container entry out of frame bounds." );
                    vsxPayload = new byte[indexEntry.PayloadLength];
                    Array.Copy(frame, startIndex, vsxPayload, 0, indexEntry.PayloadLength);
                break;

		        case ((int)Compression.LZ4):
                    // LZ4: Length stored bytes are decoded into a buffer of PayloadLength bytes,
                    // so it is the stored length that must fit inside the frame.
                    if ( indexEntry.Length > frame.Length - startIndex )
                        throw new InvalidDataException( "Dynamic container entry out of frame bounds." );
                    vsxPayload = new byte[indexEntry.PayloadLength];
                    K4os.Compression.LZ4.LZ4Codec.Decode(frame, startIndex, indexEntry.Length, vsxPayload, 0, indexEntry.PayloadLength);
                break;

		        default:
                    return frame;
	        }

	        return vsxPayload;
        }

        #endregion CreateInitDispose

        #region MessageBuilder

        /// <summary>
        /// Builds the body from the contained messages in dictionary order. The header and index
        /// table go into one stream and the payloads into another, and the two are then joined.
        /// </summary>
        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = (ushort)VsxMessageType.DYNAMIC_CONTAINER_DATA;

            // Only contained entries are counted and written; NumberOfEntries is not used here.
            short entryCount = (short)IncludedMessages.Count(m => m.Value.Contained);
            // Offset of the first payload from the body start: count times 36 plus the 4-byte body
            // header. With two messages of 10 and 20 bytes, the table ends at 76, the offsets
            // written are 76 and 86, and the data is 106 bytes long.
            int bufferPos = entryCount * IndexEntry.IndexEntryHeader.HeaderLength + DynamicContainerHeader.NumberEntriesPos + 2; // measures header beginnings and available space for headers
            MemoryStream payload = new MemoryStream();
            MemoryStream header = new MemoryStream();

            header.Write(BitConverter.GetBytes((short)Type), 0, 2);
            header.Write(BitConverter.GetBytes(entryCount), 0, 2);

            for (int i = 0; i < IncludedMessages.Count; i++)
            {
                KeyValuePair<string, (bool Contained, IVsxMessage Message, bool Added)> msgSection = IncludedMessages.ElementAt(i);
                if (!msgSection.Value.Contained)
                    continue;

                // The tag is Latin-1 encoded into a zero-padded 16-byte field. A tag longer than
                // 16 bytes makes Array.Copy throw.
                byte[] tag = new byte[16];
                Array.Copy(System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(msgSection.Key), tag, System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(msgSection.Key).Length);

                byte[] data2 = new byte[0];
                msgSection.Value.Message.GenerateData(out data2, out ushort typeCode2);
                uint msgTypehere = (uint)typeCode2;
                // Entries are always stored uncompressed, so the stored and unpacked lengths are
                // equal.
                uint NoCompression = (uint)Compression.NONE;
                uint PayloadLength = (uint)data2.Length;
                uint RealPayloadLength = PayloadLength;

                header.Write(tag, 0, tag.Length);
                header.Write(BitConverter.GetBytes(msgTypehere), 0, 4);
                header.Write(BitConverter.GetBytes(NoCompression), 0, 4);
                header.Write(BitConverter.GetBytes(bufferPos), 0, 4);
                header.Write(BitConverter.GetBytes(PayloadLength), 0, 4);
                header.Write(BitConverter.GetBytes(RealPayloadLength), 0, 4);

                payload.Write(data2, 0, data2.Length);

                bufferPos += data2.Length;
            }

            int headerSize = (int)header.ToArray().Length;
            int payloadSize = (int)payload.ToArray().Length;

            data = new byte[headerSize + payloadSize];

            Array.Copy(header.ToArray(), data, headerSize);
            Array.Copy(payload.ToArray(), 0, data, headerSize, payloadSize);
        }

        public void GenerateData(out string data)
        {
            throw new NotImplementedException("function not implemented yet");
        }

        /// <summary>
        /// With _mark set, only the Contained marks are cleared and the finalizer is suppressed, so
        /// the kept message objects can be re-initialized by the next frame. Otherwise every
        /// message is disposed and the dictionary emptied.
        /// </summary>
        public void Dispose()
        {
            Dispose(!_mark);
            if (_mark)
                GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Contained is cleared for every entry in both modes. disposing decides whether the
        /// messages are also disposed and removed and the count reset.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The keys are copied to a list first, so the loop does not enumerate the dictionary
            // it writes to.
            foreach (var key in IncludedMessages.Keys.ToList())
            {
                var item = IncludedMessages[key];
                item.Contained = false;
                IncludedMessages[key] = item;
                if (disposing)
                    IncludedMessages[key].Message.Dispose();
            }

            if (disposing)
            {
                IncludedMessages.Clear();
                NumberOfEntries = 0;
            }

            InUse = false;
        }

        /// <summary>
        /// Makes a deep copy: each sub-message is cloned through its own Clone, the Contained and
        /// Added flags are copied, and InUse is set. dataProcessed starts false, so GetMessage may
        /// ask the driver again.
        /// </summary>
        public object Clone()
        {
            VsxDynamicContainerMessage newMessage = new VsxDynamicContainerMessage
            {

                Type = Type,
                NumberOfEntries = NumberOfEntries,
                InUse = true  // must be initialize after clone
            };

            newMessage.IncludedMessages = new Dictionary<string, (bool Contained, IVsxMessage Message, bool Added)>();

            foreach (var container in IncludedMessages)
                newMessage.IncludedMessages.Add(container.Key, (container.Value.Contained, container.Value.Message.Clone() as IVsxMessage, container.Value.Added ));

            return newMessage;
        }

        #endregion MessageBuilder

    }
}
