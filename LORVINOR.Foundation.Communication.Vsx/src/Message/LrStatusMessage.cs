/*
 * Holds a status text. Initialize takes a 32-bit byte count from byte 8 and decodes that many
 * bytes from byte 12 using Encoding.Default. GenerateData returns only the encoded text under the
 * StatusData code, with no header added.
 */
using System;
using System.Text;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    public class LrStatusMessage : IMessage
    {
        private string _status = "";

        public LrStatusMessage() { }

        public LrStatusMessage(string status)
        {
            _status = status;
        }

        /// <summary>
        /// Uses the same fixed layout as the log and XML messages; a count that runs past the end
        /// of the frame makes GetString throw.
        /// </summary>
        public void Initialize(byte[] frame)
        {
            int size = BitConverter.ToInt32(frame, 8);
            _status = Encoding.Default.GetString(frame, 12, size);
        }

        public string Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
            }
        }

        #region IMessage Members

        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            // Encode our data
            data = Encoding.Default.GetBytes(_status);
            typeCode = (ushort)LrTypeCode.StatusData;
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
