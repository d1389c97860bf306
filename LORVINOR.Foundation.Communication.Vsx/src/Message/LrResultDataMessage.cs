/*
 * Carries a text log as a result-data message. Initialize reads a 32-bit length from offset 8 of a
 * received frame and decodes that many bytes from offset 12 with the system default encoding. The
 * byte-array GenerateData encodes the log with the same encoding and tags it with the ResultData
 * type code.
 */
using System;
using System.Text;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    public class LrResultDataMessage : IMessage
    {
        private string _log = "";

        public LrResultDataMessage() { }

        public LrResultDataMessage(string log)
        {
            _log = log;
        }

        public void Initialize(byte[] frame)
        {
            // The frame must hold at least 12 + size bytes; for example, a size of 5 decodes bytes
            // 12 to 16.
            int size = BitConverter.ToInt32(frame, 8);
            _log = Encoding.Default.GetString(frame, 12, size);
        }

        public string Log
        {
            get
            {
                return _log;
            }
            set
            {
                _log = value;
            }
        }

        #region IMessage Members

        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            // Encode our data
            data = Encoding.Default.GetBytes(_log);
            typeCode = (ushort)LrTypeCode.ResultData;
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
