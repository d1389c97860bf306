/*
 * Parses a file frame. Four unsigned 32-bit fields at offsets 0, 4, 8 and 12 hold a status and the
 * lengths of the path, MIME type and contents, and those three parts follow back to back from
 * offset 16. The path and MIME type are decoded with the default text encoding and stripped of NUL
 * padding. The contents are a GZip block unpacked to text. headerOffset moves every read past the
 * VSX header when the frame still carries it. GenerateData returns only empty output with the file
 * type code.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    public class VsxFileMessage : IVsxMessage
    {
        private static class FileDataPosition
        {
            public static int StatusPosition = 0;
            public static int PathLengthPosition = 4;
            public static int MimeTypeLengthPosition = 8;
            public static int ContentsLengthPosition = 12;
            public static int DataLength = 16;
        }

        public uint Status { get; set; } = 0;

        private uint PathLength { get; set; } = 0;

        private uint MimeTypeLength { get; set; } = 0;

        private uint ContentsLength { get; set; } = 0;

        public string Path { get; set; }

        public string MimeType { get; set; }

        public string Contents { get; set; }

        private int headerOffset = 0;

        public VsxFileMessage(bool hasHeader)
        {
            headerOffset = hasHeader ? VsxMessageFactory.VSX_HEADER_SIZE : 0;
        }

        /// <summary>
        /// Example: PathLength 10 and MimeTypeLength 9 place the path at bytes 16 to 25, the MIME
        /// type at 26 to 34 and the contents from 35 on, each shifted by headerOffset.
        /// </summary>
        public void Initialize(byte[] frame)
        {
            Status = BitConverter.ToUInt32(frame, headerOffset + FileDataPosition.StatusPosition);

            PathLength = BitConverter.ToUInt32(frame, headerOffset + FileDataPosition.PathLengthPosition);

            MimeTypeLength = BitConverter.ToUInt32(frame, headerOffset + FileDataPosition.MimeTypeLengthPosition);

            ContentsLength = BitConverter.ToUInt32(frame, headerOffset + FileDataPosition.ContentsLengthPosition);

            Path = System.Text.Encoding.Default.GetString(frame, headerOffset + FileDataPosition.DataLength, (int)PathLength).Trim('\0');

            MimeType = System.Text.Encoding.Default.GetString(frame, headerOffset + FileDataPosition.DataLength + (int)PathLength, (int)MimeTypeLength).Trim('\0');

            Contents = Decompress(frame, headerOffset + FileDataPosition.DataLength + (int)PathLength + (int)MimeTypeLength, (int)ContentsLength);
        }

        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            data = Array.Empty<byte>();
            typeCode = (ushort)VsxMessageType.FILE;
        }

        public void GenerateData(out string data)
        {
            data = string.Empty;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The copy is built with hasHeader false, so if it is re-initialized it reads frames
        /// without a VSX header, whatever the source instance used.
        /// </summary>
        public object Clone()
        {
            VsxFileMessage fileMessage = new VsxFileMessage(false)
            {
                Status = Status,
                PathLength = PathLength,
                MimeTypeLength = MimeTypeLength,
                ContentsLength = ContentsLength,
                Path = Path,
                MimeType = MimeType,
                Contents = Contents
            };
            return fileMessage;
        }

        /// <summary>
        /// Unpacks count bytes starting at index. The using blocks close the reader and both
        /// streams.
        /// </summary>
        private string Decompress(byte[] data, int index, int count)
        {
            using (MemoryStream compressedStream = new MemoryStream(data, index, count))
            {
                using (System.IO.Compression.GZipStream zipStream = new System.IO.Compression.GZipStream(compressedStream, System.IO.Compression.CompressionMode.Decompress))
                {
                    using (StreamReader streamReader = new StreamReader(zipStream, System.Text.Encoding.Default))
                    {
                        return streamReader.ReadToEnd();
                    }
                }
            }
        }

        [JsonIgnoreAttribute]
        public VsxMessageType MessageType => VsxMessageType.FILE;

        [JsonIgnoreAttribute]
        public string MessageName => "File";
    }
}
