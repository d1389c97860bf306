/*
 * Decodes a file reply whose body holds a status, three byte lengths, then the path, the MIME type
 * and the gzip-compressed contents, all read relative to the base class's HeaderOffset. Path and
 * MIME type are decoded with Encoding.Default and stripped of zero bytes, while the contents are
 * unzipped into a string. GenerateData produces an empty body with the FILE type code, and Clone
 * copies every decoded field.
 */
using System;
using System.IO.Compression;
using System.IO;
using System.Text;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxFileMessage : VsxMessageBase, IVsxFile
    {
        /// <summary>
        /// Four 4-byte fields at 0, 4, 8 and 12; the variable-length data starts at 16.
        /// </summary>
        static class FileDataPosition
        {
            // Start posistion.
            public static int StatusPosition = 0;
            public static int PathLengthPosition = StatusPosition + sizeof(uint);
            public static int MimeTypeLengthPosition = PathLengthPosition + sizeof(uint);
            public static int ContentsLengthPosition = MimeTypeLengthPosition + sizeof(uint);
            public static int DataLength = ContentsLengthPosition + sizeof(uint);
        }
        public uint FileStatus { get; private set; }
        private uint PathLength { get; set; }
        private uint MimeTypeLength { get; set; }
        private uint ContentsLength { get; set; }
        public string Path { get; private set; }
        public string MimeType { get; private set; }
        public string Contents { get; private set; }

        public VsxFileMessage(UInt16 id, bool hasHeader) : base(id, hasHeader)
        { }

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            this.FileStatus = BitConverter.ToUInt32(frame, this.HeaderOffset + FileDataPosition.StatusPosition);
            this.PathLength = BitConverter.ToUInt32(frame, this.HeaderOffset + FileDataPosition.PathLengthPosition);
            this.MimeTypeLength = BitConverter.ToUInt32(frame, this.HeaderOffset + FileDataPosition.MimeTypeLengthPosition);
            this.ContentsLength = BitConverter.ToUInt32(frame, this.HeaderOffset + FileDataPosition.ContentsLengthPosition);
            
            // The three blocks follow each other with no padding. Example: with PathLength 10 and
            // MimeTypeLength 5, the path spans HeaderOffset+16 to +25, the MIME type starts at
            // HeaderOffset+26 and the compressed contents at HeaderOffset+31.
            this.Path = Encoding.Default.GetString(frame, this.HeaderOffset + FileDataPosition.DataLength, (int)this.PathLength).Trim('\0');
            this.MimeType = Encoding.Default.GetString(frame, this.HeaderOffset + FileDataPosition.DataLength + (int)this.PathLength, (int)this.MimeTypeLength).Trim('\0');
            // ContentsLength counts compressed bytes in the frame, not characters of the resulting
            // string.
            this.Contents = Decompress(frame, this.HeaderOffset + FileDataPosition.DataLength + (int)this.PathLength + (int)this.MimeTypeLength, (int)this.ContentsLength);
        }

        public override void GenerateData(out byte[] data, out UInt16 typeCode)
        {
            // a Get file message is an empty frame.
            data = Array.Empty<byte>();
            typeCode = (ushort)VsxMessageType.FILE;
        }

        public override object Clone()
        {
            // A nonzero HeaderOffset is read as having a header, and the clone is built the same
            // way.
            this._cloneMessage = new VsxFileMessage(this.Status, this.HeaderOffset > 0)
            {
                FileStatus = this.FileStatus,
                PathLength = this.PathLength,
                MimeTypeLength = this.MimeTypeLength,
                ContentsLength = this.ContentsLength,
                Path = this.Path,
                MimeType = this.MimeType,
                Contents = this.Contents
            };

            this.CloneHeader();
            return this._cloneMessage;
        }

        /// <summary>
        /// Reads the whole gzip stream over the given slice of the frame and decodes the text with
        /// Encoding.Default; the three streams are disposed in reverse order on return.
        /// </summary>
        private string Decompress(byte[] data, int index, int count)
        {
            using (MemoryStream dataStream = new MemoryStream(data, index, count))
            using (GZipStream gZipStream = new GZipStream(dataStream, CompressionMode.Decompress))
            using (StreamReader streamReader = new StreamReader(gZipStream, Encoding.Default))
            {
                var test = streamReader.ReadToEnd();

                return test;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public override VsxMessageType MessageType
        {
            get
            {
                return VsxMessageType.FILE;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public override string MessageName
        {
            get
            {
                return "File";
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public VsxType VsxDataType
        {
            get
            {
                return VsxType.VSX_FILE;
            }
        }
    }
}
