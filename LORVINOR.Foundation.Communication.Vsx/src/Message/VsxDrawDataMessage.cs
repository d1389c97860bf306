/*
 * Carries overlay drawing instructions as a single string. Initialize decodes the string from a
 * frame with Encoding.Default. GenerateData encodes it back with the same encoding under the
 * OverlayInstructions type code and without a header.
 */
using System;
using System.Text;
using System.Drawing.Imaging;
using Newtonsoft.Json;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    public class VsxDrawDataMessage : IVsxMessage
    {
        /// <summary>
        /// Either 0 or 12. It sets both the start of the text and whether Initialize reads a length
        /// field.
        /// </summary>
        int headerOffset = 0;

        public VsxDrawDataMessage(bool hasHeader)
        {
            headerOffset = hasHeader ? 12 : 0;
        }

        /// <summary>
        /// headerOffset stays 0 here, so Initialize on such an instance decodes the whole frame.
        /// </summary>
        public VsxDrawDataMessage(string drawString)
        {
            DrawString = drawString;
        }

        #region IVsxMessage        

        /// <summary>
        /// With a header the size is read from offset 8; without one the whole frame is text. With
        /// hasHeader true it begins at byte 12 and must fit within the frame.
        /// </summary>
        public void Initialize(byte[] frame)
        {
            // Example with a header: a 30-byte frame holding 18 at offset 8 decodes bytes 12 to
            // 29.
            int size = headerOffset > 0 ? BitConverter.ToInt32(frame, 8) : frame.Length;
            DrawString = Encoding.Default.GetString(frame, headerOffset, size);
        }

        public string DrawString { get; set; }
        
        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            // DrawString must be set, or GetBytes throws. The output holds only the encoded text.
            data = Encoding.Default.GetBytes(DrawString);
            typeCode = (ushort)DataType.OverlayInstructions;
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


        [JsonIgnore]
        public VsxMessageType MessageType => VsxMessageType.DRAW_DATA;

        [JsonIgnore]
        public string MessageName => "DrawData";


        public void Dispose()
        {
        }

        public object Clone()
        {
            // Goes through the string constructor, so the clone is header-less whatever this
            // instance was.
            return new VsxDrawDataMessage(DrawString);
        }


        #endregion IVsxMessage
    }

}
