/*
 * Parses and builds a dynamic container payload: a 2-byte device type, a 2-byte entry count, then
 * 36-byte index entries, each pointing at a sub-message that may be stored raw, as an LZ4 block or
 * as an LZ4 frame. Initialize reads the index after the message header, decompresses each entry,
 * and either re-initializes the message already stored under that tag or creates one through
 * VsxMessageFactory. GetMessage falls back to Sr3DDriver.ProcessDeviceData when a tag is missing.
 * GenerateData writes every flagged entry back out uncompressed. Dispose clears the flags so that
 * ContainsMessage stops reporting the stored messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Text.Json.Serialization;
using LORVINOR.VsxProtocolDriver.DorbeVex;
using LORVINOR.VsxProtocolDriver.Types;
using System.Text;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using K4os.Compression.LZ4.Streams;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxDynamicContainerMessage : VsxMessageBase, IVsxDynamicContainer
    {
        /// <summary>
        /// Must equal IndexEntryHeader.HeaderLength: a 16-byte tag plus five 4-byte ints gives 36.
        /// If the two differ, every entry after the first is read from the wrong place.
        /// </summary>
        private const int EntrySize = 36;

        private static class DynamicContainerHeader
        {
            //Offsets relative to the start of the VsxDynamicDataContainer payload
            public static int SpecificTypePos = 0;
            public static int NumberEntriesPos = 2;
            /// <summary>
            /// The index starts after the 2-byte SpecificType and the 2-byte entry count.
            /// </summary>
            public static int Entry0Pos = 4;
        }

        private class IndexEntry
        {
            private const int TAG_LENGTH = 16;

            public static class IndexEntryHeader
            {
                //Offset relative to the start of each entry
                public static int TagNamePos = 0;
                /// <summary>
                /// Each offset builds on the one before: Type 16, Compression 20, Offset 24, Length
                /// 28, PayloadLength 32, HeaderLength 36.
                /// </summary>
                public static int TypePos = TagNamePos + TAG_LENGTH;
                public static int CompressionPos = TypePos + sizeof(int);
                public static int OffsetPos = CompressionPos + sizeof(int);
                public static int LengthPos = OffsetPos + sizeof(int);
                public static int PayloadLengthPos = LengthPos + sizeof(int);
                public static int HeaderLength = PayloadLengthPos + sizeof(int);
            }


            public string TagName { get; set; }
            public int Type { get; set; }
            public Compression Compression { get; set; }
            public int Offset { get; set; }
            public int Length { get; set; }
            public int PayloadLength { get; set; }

            public IndexEntry(byte[] frame, int offset)
            {
                // Latin-1 maps each byte to one char, so the tag keeps its NUL padding; Initialize
                // trims it.
                TagName = Encoding.GetEncoding("ISO-8859-1").GetString(frame, IndexEntryHeader.TagNamePos + offset, TAG_LENGTH);
                Type = BitConverter.ToInt32(frame, IndexEntryHeader.TypePos + offset);
                Compression = (Compression)BitConverter.ToInt32(frame, IndexEntryHeader.CompressionPos + offset);
                // Offset is relative to the start of the container payload, not the frame. Length
                // is the stored byte count and PayloadLength the decoded byte count.
                Offset = BitConverter.ToInt32(frame, IndexEntryHeader.OffsetPos + offset);
                Length = BitConverter.ToInt32(frame, IndexEntryHeader.LengthPos + offset);
                PayloadLength = BitConverter.ToInt32(frame, IndexEntryHeader.PayloadLengthPos + offset);
            }

        }

        internal bool InUse { get; set; }
        private bool dataProcessed;
        /// <summary>
        /// When true, Dispose and the finalizer pass false to Dispose(bool), so sub-messages stay
        /// in the dictionary undisposed, and Dispose suppresses finalization.
        /// </summary>
        internal bool _mark;

        public enum SpecificType
        {
            UNDEFINED = 0,
            DATA_3D_STEREO = 1,
            DATA_3D_TOF = 2,
            DATA_2D = 3,
            DATA_OLR2 = 4,
            /// <summary>
            /// Takes the implicit value 5.
            /// </summary>
            Full,
        }

        private enum Compression
        {
            NONE = 0,
            LZ4 = 1,
            LZ4F = 2,
        };

        public SpecificType DeviceType { get; set; }
        public short NumberOfEntries { get; set; }

        public List<string> TagListOfContainedMessages => IncludedMessages.Keys.ToList();

        /// <summary>
        /// Item1 is the in-use flag that ContainsMessage and GenerateData test. Item2 is the
        /// message. Item3 is true only for entries added through AddMessage and false for entries
        /// read from a frame.
        /// </summary>
        public Dictionary<string, (bool, IVsxMessageBase, bool)> IncludedMessages { get; set; } =
            new Dictionary<string, (bool, IVsxMessageBase, bool)>();


        public VsxDynamicContainerMessage(ushort id) : base(id, true)
        {
            DeviceType = (SpecificType)Sr3DDriver.Type;
            dataProcessed = false;
        }

        /// <summary>
        /// DeviceType keeps its default, UNDEFINED (0).
        /// </summary>
        public VsxDynamicContainerMessage() : base()
        {           
        }

        ~VsxDynamicContainerMessage()
        {
            Dispose(!_mark);
        }


        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);
            InUse = true;
            dataProcessed = false;
            DeviceType = (SpecificType)BitConverter.ToInt16(frame, DynamicContainerHeader.SpecificTypePos + VsxMessageHeader.HeaderLength);
            NumberOfEntries = BitConverter.ToInt16(frame, DynamicContainerHeader.NumberEntriesPos + VsxMessageHeader.HeaderLength);

            // Example: 3 entries need 12 + 4 + 3 * 36 = 124 bytes, so a shorter frame is rejected
            // before any entry is read.
            int entriesEnd = VsxMessageHeader.HeaderLength + DynamicContainerHeader.Entry0Pos + (NumberOfEntries * EntrySize);
            if (entriesEnd > frame.Length)
            {
                throw new InvalidDataException("Container index exceeds frame bounds.");
            }

            // Tags absent from this frame keep whatever flag they had before, so an earlier entry
            // still counts as present unless Dispose cleared it.
            for (int i = 0; i < NumberOfEntries; ++i)
            {
                //Extract the Header
                IndexEntry temp = new IndexEntry(frame, (VsxMessageHeader.HeaderLength + DynamicContainerHeader.Entry0Pos) + (i * EntrySize));
                // Only NUL characters are trimmed, so a tag "DATA" padded to 16 bytes is stored
                // under the key "DATA"; spaces are kept.
                string tag = temp.TagName.Trim('\0');
                if (IncludedMessages.ContainsKey(tag))
                {
                    (bool, IVsxMessageBase, bool) value = IncludedMessages[tag];
                    // The tuple is a value type, so the changed copy has to be written back into
                    // the dictionary on the next lines.
                    value.Item1 = true;
                    value.Item3 = false;
                    IncludedMessages[tag] = value;
                    // The entry offset is payload-relative, so the header length is added.
                    // Example: Offset 112 gives frame index 124.
                    value.Item2.Initialize(Decompress(temp, frame, VsxMessageHeader.HeaderLength + temp.Offset));
                }
                else
                {
                    IVsxMessageBase message = VsxMessageFactory.CreateVsxRequest(temp.Type, Decompress(temp, frame, VsxMessageHeader.HeaderLength + temp.Offset), false);
                    IncludedMessages.Add(tag, (true, message, false));
                }
            }
        }

        /// <summary>
        /// Resets the flags and count but leaves IncludedMessages untouched, so entries still
        /// flagged from earlier use remain visible.
        /// </summary>
        public void Initialize(SpecificType type)
        {
            InUse = true;
            dataProcessed = false;
            DeviceType = type;
            NumberOfEntries = 0;
        }

        /// <summary>
        /// Refuses only a tag that is flagged in use; an unflagged entry under the same tag is
        /// overwritten. NumberOfEntries is a running count, while GenerateData counts the flags
        /// itself.
        /// </summary>
        public bool AddMessage(string tag, IVsxMessageBase message)
        {
            if (ContainsMessage(tag))
            {
                return false;
            }
            IncludedMessages[tag] = (true, message, true);
            NumberOfEntries++;
            return true;
        }

        public bool ContainsMessage(string tag)
        {
            // Null or empty tags never match; an entry must exist and carry Item1 true.
            return !string.IsNullOrEmpty(tag) && IncludedMessages.TryGetValue(tag, out var value) && value.Item1;
        }

        public IVsxData GetMessage(string tag)
        {
            if (ContainsMessage(tag))
            {
                return IncludedMessages[tag].Item2 as IVsxData;
            }
            else
            {
                // Initialize resets dataProcessed. While ProcessDeviceData returns false, each
                // later miss calls it again; once it returns true, misses return null without
                // calling it.
                if (!dataProcessed)
                {
                    dataProcessed = Sr3DDriver.ProcessDeviceData(tag, this);
                }
                return ContainsMessage(tag) ? IncludedMessages[tag].Item2 as IVsxData : null;
            }
        }

        private static void EnsureRange(byte[] frame, int start, int count)
        {
            // Compares count with frame.Length - start instead of start + count, so a huge count
            // cannot overflow int and pass. Example: start 10 with count int.MaxValue is rejected.
            if (start < 0 || count < 0 || start > frame.Length || count > frame.Length - start)
            {
                throw new InvalidDataException("Container entry exceeds frame bounds.");
            }
        }

        private byte[] Decompress(IndexEntry indexEntry, byte[] frame, int startIndex)
        {
            byte[] payload;

            switch (indexEntry.Compression)
            {
                // Uncompressed entries copy PayloadLength bytes; Length is not consulted.
                case Compression.NONE:
                    {
                        EnsureRange(frame, startIndex, indexEntry.PayloadLength);
                        payload = new byte[indexEntry.PayloadLength];
                        Array.Copy(frame, startIndex, payload, 0, indexEntry.PayloadLength);
                        break;
                    }

                case Compression.LZ4:
                    {
                        // Only the compressed range is checked against the frame. The negative
                        // check below stops the allocation from throwing OverflowException.
                        EnsureRange(frame, startIndex, indexEntry.Length);
                        if (indexEntry.PayloadLength < 0)
                        {
                            throw new InvalidDataException("Container entry has an invalid payload length.");
                        }
                        payload = new byte[indexEntry.PayloadLength];
                        // Decodes a raw LZ4 block of Length bytes into a buffer sized to the
                        // decoded length.
                        K4os.Compression.LZ4.LZ4Codec.Decode(frame, startIndex, indexEntry.Length, payload, 0, indexEntry.PayloadLength);
                        break;
                    }

                case Compression.LZ4F:
                    {
                        EnsureRange(frame, startIndex, indexEntry.Length);
                        if (indexEntry.PayloadLength < 0)
                        {
                            throw new InvalidDataException("Container entry has an invalid payload length.");
                        }
                        payload = new byte[indexEntry.PayloadLength];
                        using(MemoryStream ms = new MemoryStream(frame, startIndex, indexEntry.Length))
                        {
                            using (var stream = LZ4Stream.Decode(ms))
                            {
                                // ReadExactly throws EndOfStreamException if the LZ4 frame yields
                                // fewer than PayloadLength bytes.
                                stream.ReadExactly(payload, 0, indexEntry.PayloadLength);
                            }                            
                        }
                        break;
                    }

                default:
                    {
                        // An unknown compression code returns the whole frame, not the entry's
                        // slice.
                        return frame;
                    }
            }

            return payload;
        }

        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = VsxTypeCode.DynamicContainer;
            // Counts only flagged entries, matching the skip in the loop below, so the written
            // count agrees with the index.
            short entryCount = (short)IncludedMessages.Count(e => e.Value.Item1);
            // The first payload follows the 4-byte container header and the index. Example: 2
            // entries give 4 + 72 = 76, and the second payload sits at 76 plus the first payload's
            // length.
            int offset = (entryCount * IndexEntry.IndexEntryHeader.HeaderLength) + 4;

            MemoryStream entries = new MemoryStream();
            MemoryStream payloads = new MemoryStream();

            entries.Write(BitConverter.GetBytes((Int16)DeviceType), 0, 2);
            entries.Write(BitConverter.GetBytes(entryCount), 0, 2);
            for (int i = 0; i < IncludedMessages.Count; ++i)
            {
                var element = IncludedMessages.ElementAt(i);
                if (!element.Value.Item1)
                {
                    continue;
                }
                // Tags shorter than 16 bytes are NUL-padded; a longer tag makes Array.Copy throw
                // ArgumentException.
                byte[] tag = new byte[16];
                Array.Copy(Encoding.GetEncoding("ISO-8859-1").GetBytes(element.Key), tag,
                     Encoding.GetEncoding("ISO-8859-1").GetBytes(element.Key).Length);
                byte[] payload;
                element.Value.Item2.GenerateData(out payload, out ushort type);
                UInt32 messageType = type;
                // Entries are always written uncompressed, so Length and PayloadLength are equal.
                UInt32 compression = 0;
                UInt32 messageLength = (UInt32)payload.Length;
                UInt32 payloadLength = messageLength;
                entries.Write(tag, 0, tag.Length);
                entries.Write(BitConverter.GetBytes(messageType), 0, 4);
                entries.Write(BitConverter.GetBytes(compression), 0, 4);
                entries.Write(BitConverter.GetBytes(offset), 0, 4);
                entries.Write(BitConverter.GetBytes(messageLength), 0, 4);
                entries.Write(BitConverter.GetBytes(payloadLength), 0, 4);
                payloads.Write(payload, 0, payload.Length);
                offset = offset + payload.Length;
            }

            int dataLength = entries.ToArray().Length;
            int payloadsLength = payloads.ToArray().Length;

            // Output is the index block followed directly by all payloads, in dictionary order.
            data = new byte[dataLength + payloadsLength];
            Array.Copy(entries.ToArray(), data, dataLength);
            Array.Copy(payloads.ToArray(), 0, data, dataLength, payloadsLength);
        }

        //Dispose(bool disposing) executes in two distinct scenarios.
        //If disposing equals true, the method has been called directly
        //or indirectly by a user's code. Managed and unmanaged resources
        //can be disposed.
        //If disposing equals false, the method has been called by the 
        //runtime from inside the finalizer and you should not reference 
        //other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            // Iterates over a snapshot of the keys because the loop writes back into the
            // dictionary.
            foreach (var key in IncludedMessages.Keys.ToList())
            {
                var value = IncludedMessages[key];
                // Every entry loses its flag whether or not it is disposed, so ContainsMessage
                // returns false afterward.
                value.Item1 = false;
                IncludedMessages[key] = value;

                if (disposing)
                {
                    IncludedMessages[key].Item2.Dispose();
                }
            }
            if (disposing)
            {
                // Only when disposing are the sub-messages disposed and the dictionary emptied.
                IncludedMessages.Clear();
                NumberOfEntries = 0;
            }
            InUse = false;
        }

        public override void Dispose()
        {
            base.Dispose();
            // With _mark false, entries are disposed and cleared but finalization is not
            // suppressed, so the finalizer later runs Dispose(true) on an empty dictionary.
            Dispose(!_mark);
            if (_mark)
            {
                GC.SuppressFinalize(this);
            }
        }

        public override object Clone()
        {
            // Status becomes the new package id. The constructor's DeviceType is overwritten on
            // the next line, and each sub-message is cloned through its own Clone.
            VsxDynamicContainerMessage temp = new VsxDynamicContainerMessage(Status);
            temp.DeviceType = DeviceType;
            temp.NumberOfEntries = NumberOfEntries ;
            temp.InUse = true;
            temp.IncludedMessages = new Dictionary<string, (bool, IVsxMessageBase, bool)>();
            foreach (var element in IncludedMessages)
            {
                temp.IncludedMessages.Add(element.Key, (element.Value.Item1, (IVsxMessageBase)element.Value.Item2.Clone(), element.Value.Item3));
            }
            // CloneHeader copies the header fields into whatever _cloneMessage holds, so it has to
            // be set first.
            _cloneMessage = temp;
            CloneHeader();
            return _cloneMessage;
        }

        [JsonIgnore]
        public VsxType VsxDataType => VsxType.VSX_DATA_TYPE_DC;
        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.DYNAMIC_CONTAINER_DATA;
        [JsonIgnore]
        public override string MessageName => "DynamicContainer";
    }
}
