/*
 * Sends a DSP firmware file as a raw payload with no header of its own. The whole file is read
 * into one array each time GenerateData is called, and Clone carries over only Status and
 * FileName.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    internal class VsxFirmwareDspMessage : VsxMessageBase
    {
        public string FileName { get; set; } = string.Empty;

        public VsxFirmwareDspMessage(UInt16 id, string fileName) : base(id, true)
        {
            FileName = fileName;
        }

        public VsxFirmwareDspMessage() { }
      
        /// <summary>
        /// The array is exactly the file's length. The loop repeats Read because one call may
        /// return fewer bytes than asked, and each pass moves the write position forward by the
        /// bytes read. The stream is closed after the last read.
        /// </summary>
        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            long filelen = 0;
            int byteRead;
            int totalBytesRead = 0;
            typeCode = VsxTypeCode.FirmwareDspData;

            FileStream fileStream = new(FileName, FileMode.Open, FileAccess.Read);
            filelen = fileStream.Length;
            data = new byte[filelen];

            while (filelen > 0)
            {
                byteRead = fileStream.Read(data, totalBytesRead, (int)filelen);
                filelen -= byteRead;
                totalBytesRead += byteRead;
            }
            fileStream.Close();
        }

        /// <summary>
        /// The clone holds only the id and file name, and re-reads the file on its own GenerateData
        /// call.
        /// </summary>
        public override object Clone()
        {
            VsxFirmwareDspMessage temp = new VsxFirmwareDspMessage(Status, FileName);
            _cloneMessage = temp;
            CloneHeader();
            return _cloneMessage;
        }

        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.FIRMWARE_DSP_DATA;
        [JsonIgnore]
        public override string MessageName => "FirmwareDsp";
    }
}
