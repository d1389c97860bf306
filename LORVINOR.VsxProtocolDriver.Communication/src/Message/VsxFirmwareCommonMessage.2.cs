/*
 * Builds an FPGA firmware payload from a file: a 12-byte header holding an 8-byte name and a
 * 4-byte size, followed by the entire file. The name is the second-to-last dot-separated part of
 * FileName.
 */
using System;
using System.IO;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    internal class VsxFirmwareCommonMessage : VsxMessageBase
    {
        /// <summary>
        /// Name at 0 for 8 bytes, size at 8 for 4 bytes, so HeaderLength is 12.
        /// </summary>
        private static class FirmwareCommonHeader
        {
            public static int Type = 0;
            public static int Size = Type + sizeof(ulong);

            public static int HeaderLength = Size + sizeof(uint);
        }

        public string FileName { get; set; }

        public VsxFirmwareCommonMessage(ushort id, string fileName) : base(id, true)
        {
            this.FileName = fileName;
        }

        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            long fileSize = 0;
            int readNum;
            int pos = 0;
            typeCode = (ushort)VsxMessageType.FIRMWARE_FPGA_DATA;

            FileStream fs = new FileStream(this.FileName, FileMode.Open, FileAccess.Read);
            fileSize = fs.Length;
            // Allocated before the name check, so a file name without a dot returns a zero-filled
            // buffer of header plus file length.
            data = new byte[FirmwareCommonHeader.HeaderLength + fileSize];

            string[] filenames = this.FileName.Split('.');
            if(filenames.Length < 2)
            {
                return;
            }

            // Example: "fpga.v2.bin" yields "v2" and "fpga.bin" yields "fpga"; the name must
            // encode to at most 8 bytes or the copy below throws.
            string name = filenames[filenames.Length - 2];

            byte[] namebuffer = new byte[8];
            Array.Copy(System.Text.Encoding.Default.GetBytes(name), namebuffer, System.Text.Encoding.Default.GetBytes(name).Length);

            Array.Copy(namebuffer, 0, data, FirmwareCommonHeader.Type, namebuffer.Length);
            // Only the first 4 bytes of the 8-byte long are copied, matching the 4-byte size
            // field.
            Array.Copy(BitConverter.GetBytes(fileSize), 0, data, FirmwareCommonHeader.Size, sizeof(uint));

            pos = FirmwareCommonHeader.HeaderLength;

            // Read can return fewer bytes than asked, so the loop continues until the remaining
            // count reaches zero.
            while ((fileSize) > 0)
            {
                readNum = fs.Read(data, pos, (int)fileSize);
                fileSize -= readNum;
                pos += readNum;
            }
        }

        public override object Clone()
        {
            this._cloneMessage = new VsxFirmwareCommonMessage(this.Status, this.FileName);

            this.CloneHeader();
            return this._cloneMessage;
        }

        [Newtonsoft.Json.JsonIgnore]
        public override VsxMessageType MessageType
        {
            get
            {
                return VsxMessageType.FIRMWARE_FPGA_DATA;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public override string MessageName
        {
            get
            {
                return "FirmwareFpga";
            }
        }
    }
}
