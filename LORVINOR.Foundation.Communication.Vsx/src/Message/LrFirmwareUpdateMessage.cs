/*
 * Produces a message with type code 11 whose payload is either a file's contents or a byte array
 * supplied by the caller. LrClient uses the file form for SendFirmwareupdate and the array form
 * for GetSensorState.
 */
using System;
using System.IO;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    public class LrFirmwareUpdateMessage : IMessage
    {
        private byte[] _data;
        private String _fileName = String.Empty;

        public LrFirmwareUpdateMessage(String fileName)
        {
            _fileName = fileName;
        }
        public LrFirmwareUpdateMessage(byte[] data)
        {
            _data = data;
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
            typeCode = 11;
            
            // The file name wins when set; the array constructor leaves it empty, so that path
            // falls through to the supplied bytes, and with neither the payload is an empty array.
            if(_fileName != String.Empty)
            {
                FileStream fs = new FileStream(_fileName, FileMode.Open, FileAccess.Read);
                size = fs.Length;

                data = new byte[size];

                while (size > 0)
                {
                    numberRead = fs.Read(data, position, (int)size);
                    size -= numberRead;
                    position += numberRead;
                }
                fs.Close();
            }
            else if(_data != null)
            {
                // The stored array itself is returned, so later changes to it show up in the
                // payload.
                data = _data;
            }
            else
            {
                data = new byte[0];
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
