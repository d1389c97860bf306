/*
 * Builds an FPGA firmware payload from a file on disk. The payload is a 12-byte header followed by
 * every byte of the file. The header holds an 8-byte type tag, taken from the file name, and then
 * the file length as 4 bytes. The file is read only when GenerateData runs, so Clone only needs to
 * carry Status and FileName.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json.Serialization;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    internal class VsxFirmwareCommonMessage : VsxMessageBase
    {
        /// <summary>
        /// Header layout: an 8-byte type tag at 0 and the length at 8, so the header is 12 bytes.
        /// </summary>
        private static class FirmwareCommonHeader
        {
            public static int Type = 0;
            public static int Size = sizeof(long);
            public static int HeaderLength = Size + sizeof(int);
        }

        public string FileName { get; set; } = string.Empty;

        public VsxFirmwareCommonMessage(UInt16 id, string fileName) : base(id, true)
        {
            FileName = fileName;
        }

        /// <summary>
        /// This constructor leaves FileName empty, and GenerateData will fail to open a file until
        /// FileName is set.
        /// </summary>
        public VsxFirmwareCommonMessage() { }
       
        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            long filelen = 0;
            int byteRead;
            int totalBytesRead = 0;
            typeCode = VsxTypeCode.FirmwareFpgaData;

            using FileStream fileStream = new(FileName, FileMode.Open, FileAccess.Read);
            filelen = fileStream.Length;
            data = new byte[FirmwareCommonHeader.HeaderLength + filelen];

            // The tag is the second-to-last dot-separated part of the name. For example,
            // "image.fpga.bin" splits into three parts and gives "fpga". A name with no dot
            // throws.
            string[] strArray = FileName.Split('.');
            if (strArray.Length < 2) { throw new InvalidDataException("Firmware file name does not contain a type part."); }
            string strType = strArray[strArray.Length - 2];
            // The tag is zero-padded to 8 bytes. A tag whose encoding is longer than 8 bytes makes
            // Array.Copy throw.
            byte[] typeTemp = new byte[FirmwareCommonHeader.Size];
            Array.Copy(Encoding.Default.GetBytes(strType), typeTemp, Encoding.Default.GetBytes(strType).Length);

            Array.Copy(typeTemp, 0, data, FirmwareCommonHeader.Type, typeTemp.Length);
            // Only the first 4 bytes of the 8-byte long length are written, to fit the 4-byte
            // length field.
            Array.Copy(BitConverter.GetBytes(filelen), 0, data, FirmwareCommonHeader.Size, 4);

            totalBytesRead = FirmwareCommonHeader.HeaderLength;
            
            // Read can return fewer bytes than requested, so the loop keeps advancing the write
            // position until the remaining count reaches zero.
            while (filelen > 0)
            {
                byteRead = fileStream.Read(data, totalBytesRead, (int)filelen);
                filelen -= byteRead;
                totalBytesRead += byteRead;
            }

        }

        /// <summary>
        /// Only Status and FileName are copied; the clone reads the file again when it generates
        /// data.
        /// </summary>
        public override object Clone()
        {
            VsxFirmwareCommonMessage temp = new VsxFirmwareCommonMessage(Status, FileName);
            _cloneMessage = temp;
            CloneHeader();
            return _cloneMessage;
        }

        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.FIRMWARE_FPGA_DATA;
        [JsonIgnore]
        public override string MessageName => "FirmwareFpga";
    }
}
