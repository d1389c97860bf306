/*
 * Carries the path of a DSP firmware file. GenerateData reads the whole file into a byte array
 * tagged with the DSP firmware type code. FileName can replace the path before that call.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    /// <summary>
    /// Description: Send command to DSP devices
    /// </summary>
    internal class VsxFirmwareDspMessage : IVsxMessage
    {
        private string _fileName = "";

        public VsxFirmwareDspMessage(string fileName)
        {
            _fileName = fileName;
        }

        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        public void Initialize(byte[] frame)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// There is no try block, so a missing or unreadable file throws to the caller. Read can
        /// return fewer bytes than asked for, so the loop advances bufferIndex until the full
        /// length is in.
        /// </summary>
        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            long TotalSize = 0;
            int dataRead;
            int bufferIndex = 0;
            typeCode = (ushort)VsxMessageType.FIRMWARE_DSP_DATA;

            FileStream fs = new FileStream(_fileName, FileMode.Open, FileAccess.Read);
            TotalSize = fs.Length;
            data = new byte[TotalSize];
            while (TotalSize > 0)
            {
                dataRead = fs.Read(data, bufferIndex, (int)TotalSize);
                TotalSize -= dataRead;
                bufferIndex += dataRead;
            }
            fs.Close();
        }

        public void GenerateData(out string data, out char typeCode)
        {
            throw new NotImplementedException();
        }

        public void GenerateData(out string data)
        {
            throw new NotImplementedException();
        }

        public void GenerateData(string data, char typeCode)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The copy has an empty file name, so FileName must be set before its GenerateData can
        /// open a file.
        /// </summary>
        public object Clone()
        {
            VsxFirmwareDspMessage firmwareDSPMessage = new VsxFirmwareDspMessage(string.Empty);
            return firmwareDSPMessage;
        }

        [JsonIgnoreAttribute]
        public VsxMessageType MessageType => VsxMessageType.FIRMWARE_DSP_DATA;

        [JsonIgnoreAttribute]
        public string MessageName => "FirmwareDsp";
    }
}
