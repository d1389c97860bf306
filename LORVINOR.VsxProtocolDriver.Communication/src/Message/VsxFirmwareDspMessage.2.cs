/*
 * Builds a DSP firmware payload made only of the raw bytes of the file named by FileName, with no
 * header of its own; Clone keeps the id and the file name.
 */
using System.IO;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    internal class VsxFirmwareDspMessage : VsxMessageBase
    {
        public string FileName { get; set; }

        public VsxFirmwareDspMessage(ushort id, string fileName) : base(id, true)
        {
            this.FileName = fileName;
        }

        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            long fileSize = 0;
            int readNum;
            int pos = 0;
            typeCode = (ushort)VsxMessageType.FIRMWARE_DSP_DATA;

            FileStream fs = new FileStream(this.FileName, FileMode.Open, FileAccess.Read);
            fileSize = fs.Length;
            data = new byte[fileSize];

            // Read may return fewer bytes than requested, so the loop keeps filling from pos until
            // fileSize bytes have been read.
            while ((fileSize) > 0)
            {
                readNum = fs.Read(data, pos, (int)fileSize);
                fileSize -= readNum;
                pos += readNum;
            }

            fs.Close();
        }

        public override object Clone()
        {
            this._cloneMessage = new VsxFirmwareDspMessage(this.Status, this.FileName);

            this.CloneHeader();
            return this._cloneMessage;
        }

        [Newtonsoft.Json.JsonIgnore]
        public override VsxMessageType MessageType
        {
            get
            {
                return VsxMessageType.FIRMWARE_DSP_DATA;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public override string MessageName
        {
            get
            {
                return "FirmwareDsp";
            }
        }
    }
}
