/*
 * Turns a DSP firmware file into a message with type code 5 whose payload is the raw file
 * contents, with no header, read fully into memory by GenerateData.
 */
using System;
using System.IO;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    internal class LrFirmwareDspMessage:IMessage
    {
        private String _fileName = "";

        public LrFirmwareDspMessage(String fileName)
        {
            _fileName = fileName;
        }

        public String FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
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
            typeCode = 5;
            
            // A missing or unreadable file makes the FileStream constructor throw before any data
            // is produced.
            FileStream fs = new FileStream(_fileName, FileMode.Open, FileAccess.Read);
            size = fs.Length;

            data = new byte[size];

            // Each Read may deliver only part of the file; position and the remaining size advance
            // until every byte is copied.
            while (size > 0)
            {
                numberRead = fs.Read(data, position, (int)size);
                size -= numberRead;
                position += numberRead;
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
    
        #endregion
    }
}
