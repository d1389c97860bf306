/*
 * Parses and builds a container frame that bundles several tagged sub-messages. Each sub-message
 * is described by a fixed-size index entry and followed by its payload, which may be uncompressed,
 * LZ4 block or LZ4 frame compressed. Initialize reads the index and either re-initializes the
 * message already stored under a tag or creates one through VsxMessageFactory; GenerateData writes
 * the active entries back out uncompressed. Each stored entry has an active flag that
 * ContainsMessage, GetMessage and GenerateData respect and that Dispose clears, so with _mark set
 * the messages stay stored for reuse. GetMessage consults Sr3DDriver.ProcessDeviceData when a tag
 * is missing.
 */
using K4os.Compression.LZ4;
using K4os.Compression.LZ4.Streams;
using LORVINOR.VsxProtocolDriver.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxDynamicContainerMessage : VsxMessageBase, IVsxDynamicContainer
    {
        /// <summary>
        /// Read from each index entry's compression field; 0 (NONE) is the value GenerateData
        /// writes, so generated containers carry uncompressed payloads.
        /// </summary>
        private enum Compression { NONE, LZ4, LZ4F };

        /// <summary>
        /// Size of one index entry: a 16-byte tag plus five 4-byte fields, the same 36 bytes as
        /// IndexEntry.IndexEntryHeader.HeaderLength.
        /// </summary>
        private const int EntrySize = 36;

        /// <summary>
        /// Holds the last result of Sr3DDriver.ProcessDeviceData and is reset by both Initialize
        /// overloads, so once that call returns true it is not repeated until the container is
        /// filled again.
        /// </summary>
        private bool dataProcessed;

        /// <summary>
        /// When true, Dispose and the finalizer only clear the entries' active flags instead of
        /// disposing and removing them, and Dispose suppresses finalization.
        /// </summary>
        internal bool _mark;

        /// <summary>
        /// Keyed by tag with trailing zero bytes removed. Item1 is the active flag checked by
        /// ContainsMessage and GenerateData, Item2 the sub-message, and Item3 is true for entries
        /// added through AddMessage and false for entries read from a frame. Tuples are values, so
        /// a changed flag must be stored back into the dictionary.
        /// </summary>
        public Dictionary<string, (bool, IVsxMessageBase, bool)> IncludedMessages { get; private set; } = new Dictionary<string, (bool, IVsxMessageBase, bool)>();

        internal bool InUse { get; set; }

        public SpecificType DeviceType { get; private set; }

        /// <summary>
        /// Taken from the frame header or counted up by AddMessage; GenerateData ignores it and
        /// counts the active entries itself.
        /// </summary>
        public short NumberOfEntries { get; private set; }

        public enum SpecificType
        {
            UNDEFINED = 0,
            DATA_3D_STEREO = 1,
            DATA_3D_TOF = 2,
            DATA_2D = 3,
            DATA_OLR2 = 4
        };

        /// <summary>
        /// Offsets of the container header fields: the type at 0, the entry count at 2 and the
        /// first index entry at 4. Initialize adds 12 to each of these when reading a frame.
        /// </summary>
        static class DynamicContainerHeader
        {
            public static int SpecificTypePos = 0;
            public static int NumberEntriesPos = DynamicContainerHeader.SpecificTypePos + sizeof(ushort);
            public static int Entry0Pos = DynamicContainerHeader.NumberEntriesPos + sizeof(ushort);
        }

        /// <summary>
        /// Includes inactive entries, since every key in IncludedMessages is returned.
        /// </summary>
        public List<string> TagListOfContainedMessages
        {
            get
            {
                return IncludedMessages.Keys.ToList();
            }
        }

        /// <summary>
        /// The device type starts from Sr3DDriver.Type and is replaced by the value in the frame
        /// once Initialize(byte[]) runs.
        /// </summary>
        public VsxDynamicContainerMessage(UInt16 id) : base(id, true)
        {
            DeviceType = (SpecificType)Sr3DDriver.Type;
            dataProcessed = false;
        }

        /// <summary>
        /// Passes disposing as true only when _mark is false, which disposes and drops the
        /// sub-messages; with _mark set it only clears their active flags.
        /// </summary>
        ~VsxDynamicContainerMessage()
        {
            Dispose(!this._mark);
        }

        /// <summary>
        /// Decodes one index entry that starts at the given byte offset in the frame.
        /// </summary>
        private class IndexEntry
        {
            private const int TAG_LENGTH = 16;

            /// <summary>
            /// Tag at 0, type at 16, compression at 20, offset at 24, stored length at 28 and
            /// uncompressed payload length at 32, giving a HeaderLength of 36.
            /// </summary>
            public static class IndexEntryHeader
            {
                public static int TagNamePos = 0;
                public static int TypePos = IndexEntry.IndexEntryHeader.TagNamePos + IndexEntry.TAG_LENGTH;
                public static int CompressionPos = IndexEntry.IndexEntryHeader.TypePos + sizeof(int);
                public static int OffsetPos = IndexEntry.IndexEntryHeader.CompressionPos + sizeof(int);
                public static int LengthPos = IndexEntry.IndexEntryHeader.OffsetPos + sizeof(int);
                public static int PayloadLengthPos = IndexEntry.IndexEntryHeader.LengthPos + sizeof(int);

                public static int HeaderLength = IndexEntry.IndexEntryHeader.PayloadLengthPos + sizeof(int);
            }

            public string TagName { get; private set; }

            public int Type { get; private set; }

            public Compression Compression { get; private set; }

            public int Offset { get; private set; }

            public int Length { get; private set; }

            public int PayloadLength { get; private set; }

            public IndexEntry(byte[] frame, int offset)
            {
                // The tag is always 16 bytes read as ISO-8859-1, so shorter tags arrive padded
                // with zero bytes that Initialize trims off.
                TagName = Encoding.GetEncoding("ISO-8859-1").GetString(frame, IndexEntryHeader.TagNamePos + offset, TAG_LENGTH);
                Type = BitConverter.ToInt32(frame, IndexEntryHeader.TypePos + offset);
                Compression = (Compression)BitConverter.ToInt32(frame, IndexEntryHeader.CompressionPos + offset);
                // Offset is relative to the container body; Initialize adds 12 before using it as
                // an index into the frame.
                Offset = BitConverter.ToInt32(frame, IndexEntryHeader.OffsetPos + offset);
                // Length is the number of stored, possibly compressed, bytes and PayloadLength the
                // size after decompression; for NONE only PayloadLength is used.
                Length = BitConverter.ToInt32(frame, IndexEntryHeader.LengthPos + offset);
                PayloadLength = BitConverter.ToInt32(frame, IndexEntryHeader.PayloadLengthPos + offset);
            }
        };

        /// <summary>
        /// The container body starts 12 bytes into the frame, so every header field and entry
        /// offset read here is shifted by 12. Example: entry 0 is read at 12 + 4 = 16 and entry 2
        /// at 16 + 2 * 36 = 88.
        /// </summary>
        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            // Marks the container as in use and lets GetMessage call ProcessDeviceData again for
            // the new data.
            InUse = true;
            dataProcessed = false;

            DeviceType = (SpecificType)BitConverter.ToInt16(frame, DynamicContainerHeader.SpecificTypePos + 12);
            NumberOfEntries = BitConverter.ToInt16(frame, DynamicContainerHeader.NumberEntriesPos + 12);

            // Entries whose tags are not listed in this frame keep whatever active flag they
            // already had; only tags listed here are set active.
            for(int i = 0; i < NumberOfEntries; ++i)
            {
                IndexEntry indexEntry = new IndexEntry(frame, 12 + DynamicContainerHeader.Entry0Pos + (i * EntrySize));

                // Removing the zero padding makes the key match tags passed in by callers.
                string key = indexEntry.TagName.Trim('\0');

                // An entry left in the dictionary, for example by a Dispose with _mark set, is
                // refilled in place instead of being replaced by a new message.
                if(IncludedMessages.ContainsKey(key))
                {
                    // Dictionary already includes message with this tag.  Get the message and call Initialize on the message with decompressed data stream.
                    (bool, IVsxMessageBase, bool) tuple = IncludedMessages[key];
                    // The tuple is a copy, so the changed flags only take effect when it is stored
                    // back below.
                    tuple.Item1 = true;
                    tuple.Item3 = false;
                    tuple.Item2.Initialize(this.Decompress(indexEntry, frame, 12 + indexEntry.Offset));
                    IncludedMessages[key] = tuple;
                }
                else
                {
                    // A tag seen for the first time gets a message created by VsxMessageFactory
                    // from the entry's type code and its decompressed bytes.
                    IVsxMessageBase message = VsxMessageFactory.CreateVsxRequest(indexEntry.Type, this.Decompress(indexEntry, frame, 12 + indexEntry.Offset), false);
                    IncludedMessages.Add(key, (true, message, false));
                }
            }
        }

        /// <summary>
        /// Prepares the container for building: sets the type and zeroes the count, but leaves any
        /// stored entries and their flags as they are.
        /// </summary>
        public void Initialize(SpecificType type)
        {
            this.InUse = true;
            this.dataProcessed = false;
            this.DeviceType = type;
            this.NumberOfEntries = 0;
        }

        /// <summary>
        /// Returns false, replacing nothing, when an active entry with this tag exists. An inactive
        /// entry with the same tag is overwritten and counted again in NumberOfEntries.
        /// </summary>
        public bool AddMessage(string tag, IVsxMessageBase message)
        {
            bool result = true;

            if (this.ContainsMessage(tag))
            {
                // Dictionary already includes message with this tag.
                result = false;
            }
            else
            {
                this.IncludedMessages[tag] = (true, message, true);

                this.NumberOfEntries++;
            }

            return result;
        }

        public bool ContainsMessage(string tag)
        {
            // Null or empty tags and entries whose active flag is false both count as absent.
            return !string.IsNullOrEmpty(tag) && this.IncludedMessages.TryGetValue(tag, out (bool, IVsxMessageBase, bool) _tuple) ? _tuple.Item1 : false;
        }

        /// <summary>
        /// Returns null when the tag is still absent after ProcessDeviceData, or when the stored
        /// message does not implement IVsxData.
        /// </summary>
        public IVsxData GetMessage(string tag)
        {
            if (this.ContainsMessage(tag))
            {
                object tempMessage = this.IncludedMessages[tag].Item2;

                if (tempMessage is IVsxData)
                {
                    return tempMessage as IVsxData;
                }
                else
                {
                    return null;
                }
            }

            // Skipped once an earlier call since the last Initialize returned true; either way the
            // lookup below is repeated afterwards.
            if (!dataProcessed)
            {
                this.dataProcessed = Sr3DDriver.ProcessDeviceData(tag, this);
            }

            if (this.ContainsMessage(tag))
            {
                object tempMessage = this.IncludedMessages[tag].Item2;

                if (tempMessage is IVsxData)
                {
                    return tempMessage as IVsxData;
                }
                else
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a new buffer holding the entry's uncompressed bytes; an unknown compression
        /// value returns the whole frame instead.
        /// </summary>
        private byte[] Decompress(IndexEntry indexEntry, byte[] frame, int startIndex)
        {
            byte[] data;

            switch (indexEntry.Compression)
            {
                case Compression.NONE:

                    // The range check runs before allocating or copying, so a corrupt offset or
                    // length raises InvalidDataException.
                    CheckEntryRange(frame, startIndex, indexEntry.PayloadLength);
                    data = new byte[indexEntry.PayloadLength];
                    Array.Copy(frame, startIndex, data, 0, indexEntry.PayloadLength);

                    break;
                // LZ4 block data: Length compressed bytes decode into a buffer of exactly
                // PayloadLength bytes.
                case Compression.LZ4:

                    CheckEntryRange(frame, startIndex, indexEntry.Length);
                    CheckPayloadLength(indexEntry.PayloadLength);
                    data = new byte[indexEntry.PayloadLength];
                    LZ4Codec.Decode(frame, startIndex, indexEntry.Length, data, 0, indexEntry.PayloadLength);

                    break;
                // LZ4 frame format, decoded through a stream over just the entry's Length bytes of
                // the frame.
                case Compression.LZ4F:

                    CheckEntryRange(frame, startIndex, indexEntry.Length);
                    CheckPayloadLength(indexEntry.PayloadLength);
                    data = new byte[indexEntry.PayloadLength];
                    using (var decoder = LZ4Stream.Decode(new MemoryStream(frame, startIndex, indexEntry.Length)))
                    {
                        decoder.Read(data, 0, indexEntry.PayloadLength);
                    }

                    break;
                default:

                    return frame;
            }

            return data;
        }

        /// <summary>
        /// Checks that the slice lies inside the frame without computing startIndex + count, so
        /// large values cannot overflow; startIndex is tested first so that frame.Length -
        /// startIndex is never negative. Example: frame length 100, startIndex 90, count 20 gives
        /// 20 &gt; 10 and throws, while count 10 passes.
        /// </summary>
        private static void CheckEntryRange(byte[] frame, int startIndex, int count)
        {
            if (startIndex < 0 || count < 0 || startIndex > frame.Length || count > frame.Length - startIndex)
            {
                throw new InvalidDataException("Container entry exceeds frame bounds.");
            }
        }

        /// <summary>
        /// A negative length is turned into InvalidDataException before it reaches the array
        /// allocation.
        /// </summary>
        private static void CheckPayloadLength(int payloadLength)
        {
            if (payloadLength < 0)
            {
                throw new InvalidDataException("Container entry has an invalid payload length.");
            }
        }

        /// <summary>
        /// Writes a 4-byte header holding the type and the active entry count, then one 36-byte
        /// index entry per active message, then the messages' data back to back. Stored and
        /// original sizes are equal because nothing is compressed.
        /// </summary>
        public override void GenerateData(out byte[] data, out UInt16 typeCode)
        {
            typeCode = (ushort)VsxMessageType.DYNAMIC_CONTAINER_DATA;

            short entryCount = (short)this.IncludedMessages.Count(e => e.Value.Item1);

            // The first payload starts right after the index. Example: with 2 active entries it is
            // 2 * 36 + 4 = 76, and if the first message is 100 bytes the second starts at 176.
            // These offsets leave out the 12 bytes that Initialize adds when reading.
            int indexEntryPos = (entryCount * IndexEntry.IndexEntryHeader.HeaderLength) + DynamicContainerHeader.Entry0Pos;

            MemoryStream payloadStream = new MemoryStream();
            MemoryStream headerStream = new MemoryStream();

            headerStream.Write(BitConverter.GetBytes((short)this.DeviceType), 0, sizeof(short));
            headerStream.Write(BitConverter.GetBytes(entryCount), 0, sizeof(short));

            // Inactive entries are skipped here just as they are left out of entryCount, so the
            // count in the header matches the number of index entries written.
            for (int i = 0; i < this.IncludedMessages.Count; ++i)
            {
                var pair = this.IncludedMessages.ElementAt(i);

                if (!pair.Value.Item1)
                {
                    continue;
                }

                // Tags must encode to at most 16 ISO-8859-1 bytes or Array.Copy throws; shorter
                // tags are zero-padded.
                byte[] tag = new byte[16];
                Array.Copy(Encoding.GetEncoding("ISO-8859-1").GetBytes(pair.Key), tag, Encoding.GetEncoding("ISO-8859-1").GetBytes(pair.Key).Length);

                pair.Value.Item2.GenerateData(out byte[] messageData, out ushort messageType);

                UInt32 type = messageType;
                // Written into the compression slot, where 0 is Compression.NONE.
                UInt32 uncompressedSize = 0;
                UInt32 size = (uint)messageData.Length;
                UInt32 originalSize = size;

                headerStream.Write(tag, 0, tag.Length);
                headerStream.Write(BitConverter.GetBytes(type), 0, sizeof(uint));
                headerStream.Write(BitConverter.GetBytes(uncompressedSize), 0, sizeof(uint));
                headerStream.Write(BitConverter.GetBytes(indexEntryPos), 0, sizeof(uint));
                headerStream.Write(BitConverter.GetBytes(size), 0, sizeof(uint));
                headerStream.Write(BitConverter.GetBytes(originalSize), 0, sizeof(uint));

                payloadStream.Write(messageData, 0, messageData.Length);

                // Advancing by the payload just appended keeps each index entry pointing at its
                // own data.
                indexEntryPos += messageData.Length;
            }

            int headerSize = headerStream.ToArray().Length;
            int dataSize = payloadStream.ToArray().Length;

            data = new byte[headerSize + dataSize];
            Array.Copy(headerStream.ToArray(), data, headerSize);
            Array.Copy(payloadStream.ToArray(), 0, data, headerSize, dataSize);
        }

        [Newtonsoft.Json.JsonIgnore]
        public override VsxMessageType MessageType
        {
            get
            {
                return VsxMessageType.DYNAMIC_CONTAINER_DATA;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public override string MessageName
        {
            get
            {
                return "DynamicContainer";
            }
        }

        /// <summary>
        /// Clears the active flag of every entry, so none are seen by ContainsMessage or
        /// GenerateData. With disposing true each sub-message is also disposed and the dictionary
        /// emptied; otherwise the entries stay for Initialize to refill.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The keys are copied to a list because the loop writes back into the dictionary while
            // iterating.
            foreach (string key in this.IncludedMessages.Keys.ToList())
            {
                var _tuple = this.IncludedMessages[key];

                _tuple.Item1 = false;
                this.IncludedMessages[key] = _tuple;

                if (disposing)
                {
                    this.IncludedMessages[key].Item2.Dispose();
                }
            }

            if (disposing)
            {
                this.IncludedMessages.Clear();
                this.NumberOfEntries = 0;
            }

            this.InUse = false;
        }

        /// <summary>
        /// Runs the base disposal first. Finalization is suppressed only when _mark is set;
        /// otherwise the finalizer later runs Dispose(true) again on the already emptied
        /// dictionary.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            Dispose(!_mark);

            if (this._mark)
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Each sub-message is cloned through its own Clone, and all three tuple fields, including
        /// the active flag, are carried over.
        /// </summary>
        public override object Clone()
        {
            // The new container's id is this message's Status.
            _cloneMessage = new VsxDynamicContainerMessage(this.Status)
            {
                DeviceType = this.DeviceType,
                NumberOfEntries = this.NumberOfEntries,
                InUse = true
            };

            (_cloneMessage as VsxDynamicContainerMessage).IncludedMessages = new Dictionary<string, (bool, IVsxMessageBase, bool)>();

            foreach (KeyValuePair<string, (bool, IVsxMessageBase, bool)> kvp in this.IncludedMessages)
            {
                (_cloneMessage as VsxDynamicContainerMessage).IncludedMessages.Add(kvp.Key, (kvp.Value.Item1, (kvp.Value.Item2.Clone() as IVsxMessageBase), kvp.Value.Item3));
            }

            this.CloneHeader();
            return _cloneMessage;
        }

        [Newtonsoft.Json.JsonIgnore]
        public VsxType VsxDataType
        {
            get
            {
                return VsxType.VSX_DYNAMIC_CONTAINER;
            }
        }
    }
}
