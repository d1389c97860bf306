/*
 * Holds four double values and converts them to and from a 32-byte block of consecutive 8-byte
 * fields in machine byte order. Initialize reads them from a frame, past a 12-byte header if the
 * constructor asked for one. GenerateData always writes them from offset 0 without a header, and
 * Clone yields a header-less copy with the same values.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    public class VsxDisparityDescriptorMessage : IVsxMessage
    {
        /// <summary>
        /// Offsets 0, 8, 16 and 24, giving DataLength 32. Each is built on the previous
        /// initializer, so their textual order matters.
        /// </summary>
        private static class DisparityDataPosition
        {
            static public int FocalLengthPos = 0;
            static public int PrincipalPointUPos = FocalLengthPos + 8;
            static public int PrincipalPointVPos = PrincipalPointUPos + 8;
            static public int BaselinePos = PrincipalPointVPos + 8;
            static public int DataLength = BaselinePos + 8;
        }
        /// <summary>
        /// Either 0 or 12; it affects Initialize only.
        /// </summary>
        private int headerOffset = 0;

        public double FocalLength { get; set; }
        public double PrincipalPointU { get; set; }
        public double PrincipalPointV { get; set; }
        public double Baseline { get; set; }

        public VsxDisparityDescriptorMessage(bool hasHeader)
        {
            // With a header, the frame needs at least 44 bytes, because the last double starts at
            // 12+24 = 36.
            headerOffset = hasHeader ? 12 : 0;
        }

        #region IVsxMessage        

        public void Initialize(byte[] frame)
        {
            FocalLength = BitConverter.ToDouble(frame, headerOffset + DisparityDataPosition.FocalLengthPos);
            PrincipalPointU = BitConverter.ToDouble(frame, headerOffset + DisparityDataPosition.PrincipalPointUPos);
            PrincipalPointV = BitConverter.ToDouble(frame, headerOffset + DisparityDataPosition.PrincipalPointVPos);
            Baseline = BitConverter.ToDouble(frame, headerOffset + DisparityDataPosition.BaselinePos);
        }

        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            // Produces exactly 32 bytes, whatever headerOffset is.
            typeCode = (ushort)DataType.SmartSerpent;
            data = new byte[DisparityDataPosition.DataLength];

            Array.Copy(BitConverter.GetBytes(FocalLength), 0, data, DisparityDataPosition.FocalLengthPos, 8);
            Array.Copy(BitConverter.GetBytes(PrincipalPointU), 0, data, DisparityDataPosition.PrincipalPointUPos, 8);
            Array.Copy(BitConverter.GetBytes(PrincipalPointV), 0, data, DisparityDataPosition.PrincipalPointVPos, 8);
            Array.Copy(BitConverter.GetBytes(Baseline), 0, data, DisparityDataPosition.BaselinePos, 8);
        }

        public void GenerateData(out string data)
        {
            throw new NotImplementedException("function not implemented yet");
        }

        [JsonIgnore]
        public VsxMessageType MessageType => VsxMessageType.DISPARITY_DESCRIPTOR_DATA;

        [JsonIgnore]
        public string MessageName => "DisparityDescriptor";


        public void Dispose()
        {
        }

        public object Clone()
        {
            // Passes false, so headerOffset is not carried over to the copy.
            return new VsxDisparityDescriptorMessage(false) {
                FocalLength = FocalLength,
                PrincipalPointU = PrincipalPointU,
                PrincipalPointV = PrincipalPointV,
                Baseline = Baseline,
            };
        }


        #endregion IVsxMessage
    }
}
