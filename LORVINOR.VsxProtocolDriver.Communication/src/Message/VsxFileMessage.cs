/*
 * Reads a received file frame and turns it into a status value, a path, a MIME type and
 * decompressed text contents. Initialize first lets the base class process the frame. It then
 * reads four 32-bit fields at fixed offsets past HeaderOffset, and the three variable-length
 * fields packed one after another behind them. Building outgoing data yields an empty payload
 * tagged with the file type code. Clone copies every parsed field into a new instance and then
 * hands it to the base header copy.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Serialization;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxFileMessage : VsxMessageBase, IVsxFile
    {
        /// <summary>
        /// Offsets are relative to HeaderOffset, with each field 4 bytes wide: status at 0, path
        /// length at 4, MIME type length at 8, contents length at 12. The variable data starts at
        /// DataLength, which is 16.
        /// </summary>
        private static class FileDataPosition
        {
            //Offset relative to the start of the VsxFile Data Payload.
            public static int StatusPosition = 0;
            public static int PathLengthPosition = StatusPosition + sizeof(UInt32);
            public static int MimeTypeLengthPosition = PathLengthPosition + sizeof(UInt32);
            public static int ContentsLengthPosition = MimeTypeLengthPosition + sizeof(UInt32);
            public static int DataLength = ContentsLengthPosition + sizeof(UInt32);

        }


        public UInt32 FileStatus { get; set; }

        private UInt32 PathLength { get; set; }
        private UInt32 MimeTypeLength { get; set; }
        private UInt32 ContentsLength { get; set; }
        public string Path { get; set; } = string.Empty;
        public string MimeType { get; set; } = string.Empty;

        public string Contents { get; set; } = string.Empty;

        public VsxFileMessage(UInt16 id, bool hasHeader) : base(id, hasHeader)
        { }


        /// <summary>
        /// BitConverter reads the length fields in the machine's byte order. The three lengths
        /// decide where each variable field begins, so a wrong length shifts every field after it.
        /// </summary>
        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);
            FileStatus = BitConverter.ToUInt32(frame, HeaderOffset + FileDataPosition.StatusPosition);
            PathLength = BitConverter.ToUInt32(frame, HeaderOffset + FileDataPosition.PathLengthPosition);
            MimeTypeLength = BitConverter.ToUInt32(frame, HeaderOffset + FileDataPosition.MimeTypeLengthPosition);
            ContentsLength = BitConverter.ToUInt32(frame, HeaderOffset + FileDataPosition.ContentsLengthPosition);
            // Trim('\0') strips NUL padding from both ends, so a field padded with zeros to its
            // stated length yields only its text.
            Path = Encoding.Default.GetString(frame, HeaderOffset + FileDataPosition.DataLength, (int)PathLength).Trim('\0');
            MimeType = Encoding.Default.GetString(frame, HeaderOffset + FileDataPosition.DataLength + (int)PathLength, (int)MimeTypeLength).Trim('\0');

            // Contents starts right after the path and MIME type. For example, with a path length
            // of 10 and a MIME type length of 9, it begins at HeaderOffset + 16 + 19 =
            // HeaderOffset + 35 and spans ContentsLength bytes.
            Contents = Decompress(frame, HeaderOffset + FileDataPosition.DataLength + (int)PathLength + (int)MimeTypeLength, (int)ContentsLength);
        }

        /// <summary>
        /// This message is only received, so it produces no payload and only reports the file type
        /// code.
        /// </summary>
        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            data = Array.Empty<byte>();
            typeCode = VsxTypeCode.File;
        }

        /// <summary>
        /// Status is passed as the id, and HeaderOffset &gt; 0 restores the hasHeader flag. The
        /// copy is stored in _cloneMessage before CloneHeader runs, and that field is what gets
        /// returned.
        /// </summary>
        public override object Clone()
        {
            VsxFileMessage temp = new VsxFileMessage(Status, HeaderOffset > 0);
            temp.FileStatus = FileStatus;
            temp.PathLength = PathLength;
            temp.MimeTypeLength = MimeTypeLength;
            temp.ContentsLength = ContentsLength;
            temp.Path = Path;
            temp.MimeType = MimeType;
            temp.Contents = Contents;
            _cloneMessage = temp;
            CloneHeader();
            return _cloneMessage;
        }

        /// <summary>
        /// Wraps only the given slice of the frame in a MemoryStream, gunzips it and reads all of
        /// it as text with Encoding.Default. Bytes that are not valid gzip make the read throw.
        /// </summary>
        private string Decompress(byte[] data, int index, int count)
        {
            using (MemoryStream originalStream = new MemoryStream(data, index, count))
            {
                using (GZipStream gzipStream = new GZipStream(originalStream, CompressionMode.Decompress))
                {
                    using (StreamReader sr = new StreamReader(gzipStream, Encoding.Default))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// These members are left out of JSON serialization.
        /// </summary>
        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.FILE;
        [JsonIgnore]
        public override string MessageName => "File";

        [JsonIgnore]
        public VsxType VsxDataType => VsxType.VSX_DATA_TYPE_FILE;
    }
}
