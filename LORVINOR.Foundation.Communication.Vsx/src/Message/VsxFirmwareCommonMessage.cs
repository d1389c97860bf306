/*
 * Builds an outgoing frame that carries a whole file behind a 12-byte header. GenerateData opens
 * the file and sizes the buffer from its length. It writes up to 8 bytes of the file's name at
 * offset 0 and the length at offset 8, then reads the file contents in after the header.
 * Initialize and the string-based GenerateData overloads throw NotImplementedException.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    /// <summary>
    /// Description: Send command to FPGA devices
    /// </summary>
    internal class VsxFirmwareCommonMessage : IVsxMessage
    {
        /// <summary>
        /// Byte offsets within the header; the file contents start at HeaderLength.
        /// </summary>
        private static class FirmwareCommonHeader
        {
            public static int Type = 0;
            public static int Size = 8;
            public static int HeaderLength = 12;
        }

        private string _fileName = "";

        public VsxFirmwareCommonMessage(string fileName)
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

        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            long TotalSize = 0;
            int dataRead;
            int bufferIndex = FirmwareCommonHeader.HeaderLength;
            typeCode = (ushort)VsxMessageType.FIRMWARE_FPGA_DATA;

            FileStream fs = new FileStream(_fileName, FileMode.Open, FileAccess.Read);
            TotalSize = fs.Length;
            // The buffer is allocated before the name check, so an unreadable file fails here
            // first.
            data = new byte[FirmwareCommonHeader.HeaderLength + TotalSize];

            string[] fileNameinfo = _fileName.Split('.');

            if (fileNameinfo.Length < 2)
            {
                fs.Dispose();
                throw new InvalidDataException("Firmware file name does not contain a type part.");
            }

            // For a path such as C:\fw\core.bit the split gives "C:\fw\core" and "bit", and
            // GetFileName reduces the first to "core".
            string fileName = Path.GetFileName(fileNameinfo[(fileNameinfo.Length - 2)]); // - 2 because is the '*' file name
            // Names longer than 8 bytes are cut to 8, and shorter ones are zero-padded.
            byte[] firmFileName = new byte[8];
            byte[] fileNameBytes = System.Text.Encoding.Default.GetBytes(fileName);
            Array.Copy(fileNameBytes, firmFileName, Math.Min(fileNameBytes.Length, firmFileName.Length));

            Array.Copy(firmFileName, 0, data, FirmwareCommonHeader.Type, firmFileName.Length);
            // Only 4 of the 8 length bytes are copied, which on a little-endian host is the low 32
            // bits.
            Array.Copy(BitConverter.GetBytes(TotalSize), 0, data, FirmwareCommonHeader.Size, sizeof(UInt32));

            // Read may return fewer bytes than requested, so the loop keeps going until the full
            // length is copied.
            while (TotalSize > 0)
            {
                dataRead = fs.Read(data, bufferIndex, (int)TotalSize);
                TotalSize -= dataRead;
                bufferIndex += dataRead;
            }
            fs.Dispose();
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

        public object Clone()
        {
            // The clone gets an empty file name instead of this one's.
            VsxFirmwareCommonMessage firmwareFPGAMessage = new VsxFirmwareCommonMessage(string.Empty);
            return firmwareFPGAMessage;
        }

        [JsonIgnoreAttribute]
        public VsxMessageType MessageType => VsxMessageType.FIRMWARE_FPGA_DATA;

        [JsonIgnoreAttribute]
        public string MessageName => "FirmwareFpga";
    }
}
