/*
 * Wraps a device-status XML document as text. A received frame carries a 32-bit length at offset 8
 * and the text from byte 12, decoded with Encoding.Default. GenerateData encodes the text back
 * with the same encoding but without any header. Only the header-carrying form is supported, so
 * Clone passes true.
 */
using System;
using System.Text;
using System.Xml;
using System.Drawing.Imaging;
using Newtonsoft.Json;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    public class VsxDeviceStatusDataMessage : IVsxMessage
    {

        public VsxDeviceStatusDataMessage(bool hasHeader = true)
        {
            // Passing false throws, so every instance built through this constructor expects the
            // 12-byte framed form.
            if (!hasHeader)
            {
                throw new NotImplementedException("Was not needed until now, see VsxImageDataRegionMessage, for an how to implement.");
            }
        }
        
        public VsxDeviceStatusDataMessage(string xml)
        {
            Xml = xml;
        }

        #region IVsxMessage        

        public void Initialize(byte[] frame)
        {
            // size counts bytes, not characters. Byte 12 plus size must lie within the frame, or
            // GetString throws.
            int size = BitConverter.ToInt32(frame, 8);
            Xml = Encoding.Default.GetString(frame, 12, size);
        }

        public string Xml { get; set; }
        
        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            // Uses the same Encoding.Default as Initialize, whose code page depends on the
            // runtime. Xml must be set, or GetBytes throws.
            data = Encoding.Default.GetBytes(Xml);
            typeCode = (ushort)DataType.DeviceStatusStream;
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
        public VsxMessageType MessageType => VsxMessageType.DEVICE_STATUS_DATA;

        [JsonIgnore]
        public string MessageName => "DeviceStatusData";


        public void Dispose()
        {
        }

        public object Clone()
        {
            return new VsxDeviceStatusDataMessage(true){Xml = Xml};
        }


        #endregion IVsxMessage
    }

}
