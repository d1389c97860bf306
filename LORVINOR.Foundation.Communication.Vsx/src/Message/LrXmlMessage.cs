/*
 * Holds an XML text and a version number. Initialize reads the version as a 16-bit value at byte
 * 2, a 32-bit text length at byte 8, and the text from byte 12. GenerateData returns only the
 * encoded XML with the XmlData code, so the version is not part of its output.
 */
using System;
using System.Text;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    public class LrXmlMessage : IMessage
    {
        private string _xml = "";
        /// <summary>
        /// Stays 1 for an instance built locally that is never initialized from a frame.
        /// </summary>
        private int _vsxVersion = 1;

        public LrXmlMessage() { }

        public LrXmlMessage(string xml)
        {
            _xml = xml;
        }

        public void Initialize(byte[] frame)
        {
            int size = BitConverter.ToInt32(frame, 8);
            // The read is signed, so a stored value above 32767 becomes negative.
            _vsxVersion = BitConverter.ToInt16(frame, 2);
            _xml = Encoding.Default.GetString(frame, 12, size);
        }

        public string Xml
        {
            get
            {
                return _xml;
            }
            set
            {
                _xml = value;
            }
        }

        public int VsxVersion
        {
            get
            {
                return _vsxVersion;
            }
            set
            {
                _vsxVersion = value;
            }
        }

        #region IMessage Members

        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            // Encode our data
            data = Encoding.Default.GetBytes(_xml);
            typeCode = (ushort)LrTypeCode.XmlData;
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
