/*
 * Builds a firmware upload frame with type code 6: a 12-byte header holding a type name and the
 * file size, followed by the file's bytes. The type name comes from the file name, and the whole
 * file is read into memory on each GenerateData call.
 */
using System;
using System.IO;
using System.Text;
using LORVINOR.Foundation.Communication.Vsx.Message;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    internal class LrFirmwareCommonMessage:IMessage
    {
        private String _fileName = "";

        public LrFirmwareCommonMessage(String fileName)
        {
            _fileName = fileName;
        }

        public String FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        static class FirmwareCommonHeader
        {
            public static int Type = 0;
            public static int Size = 8;

            public static int HeaderLength = 12;
        }

        #region IMessage Members

        public void Initialize(byte[] frame)
        {
            throw new NotImplementedException();
        }

        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            Int64 size = 0;
            int numberRead;
            int position = 0;
            typeCode = 6;

            using (FileStream fs = new FileStream(_fileName, FileMode.Open, FileAccess.Read))
            {
                size = fs.Length;

                data = new byte[FirmwareCommonHeader.HeaderLength + size];

                string type;
                // The type is the second-to-last dot-separated part, so "main.arm.bin" yields
                // "arm"; a name without a dot is rejected.
                string[] split = _fileName.Split('.');
                if (split.Length < 2)
                    throw new InvalidDataException("Firmware file name does not contain a type part.");

                type = split[split.Length - 2];

                //generate type string (important to overwrite with zeros ==> memcopy is using)
                byte[] empty = new byte[8];
                // The 8-byte field starts zero-filled so shorter names end in zeros; a name that
                // encodes to more than 8 bytes makes Array.Copy throw.
                byte[] typeEmpty = empty;
                Array.Copy(Encoding.Default.GetBytes(type), typeEmpty, Encoding.Default.GetBytes(type).Length);
                // The type occupies bytes 0 to 7; the file length follows as a 32-bit value in
                // bytes 8 to 11.
                Array.Copy(typeEmpty, 0, data, FirmwareCommonHeader.Type, typeEmpty.Length);
                //generate size
                Array.Copy(BitConverter.GetBytes((UInt32)size), 0, data, FirmwareCommonHeader.Size, 4);

                position = FirmwareCommonHeader.HeaderLength;
                // Read may return fewer bytes than asked, so the loop repeats until the whole file
                // sits after the header.
                while (size > 0)
                {
                    numberRead = fs.Read(data, position, (int)size);
                    size -= numberRead;
                    position += numberRead;
                }
            }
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
    
        #endregion
    }
}
