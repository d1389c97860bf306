/*
 * Holds six double values and converts them to and from a 48-byte block of consecutive 8-byte
 * fields in machine byte order. Initialize reads them from a received frame, starting 12 bytes in
 * when the constructor was told a header is present. GenerateData writes them back from offset 0
 * with no header. The layout extends that of VsxDisparityDescriptorMessage by two trailing values,
 * so the first four fields sit at the same positions in both. Clone returns a header-less copy
 * holding the same six values.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    public class VsxDisparityDescriptor2Message : IVsxMessage
    {
        /// <summary>
        /// Offsets 0, 8, 16, 24, 32 and 40, giving DataLength 48. Each offset builds on the
        /// previous initializer, so the textual order of these fields must be kept.
        /// </summary>
        private static class DisparityData2Position
        {
            static public int FocalLengthPos = 0;
            static public int PrincipalPointUPos = FocalLengthPos + 8;
            static public int PrincipalPointVPos = PrincipalPointUPos + 8;
            static public int BaselinePos = PrincipalPointVPos + 8;
            static public int OffsetLeftRectifiedToDisparityUPos = BaselinePos + 8;
            static public int OffsetLeftRectifiedToDisparityVPos = OffsetLeftRectifiedToDisparityUPos + 8;
            static public int DataLength = OffsetLeftRectifiedToDisparityVPos + 8;
        }
        /// <summary>
        /// Either 0 or 12; only Initialize uses it.
        /// </summary>
        private int headerOffset = 0;

        public double FocalLength { get; set; }
        public double PrincipalPointU { get; set; }
        public double PrincipalPointV { get; set; }
        public double Baseline { get; set; }
        public double OffsetLeftRectifiedToDisparityU { get; set; }
        public double OffsetLeftRectifiedToDisparityV { get; set; }

        public VsxDisparityDescriptor2Message(bool hasHeader)
        {
            // With a header, the frame must hold at least 12+48 = 60 bytes, because the last
            // double starts at 12+40 = 52.
            headerOffset = hasHeader ? 12 : 0;
        }

        #region IVsxMessage        

        public void Initialize(byte[] frame)
        {
            FocalLength = BitConverter.ToDouble(frame, headerOffset + DisparityData2Position.FocalLengthPos);
            PrincipalPointU = BitConverter.ToDouble(frame, headerOffset + DisparityData2Position.PrincipalPointUPos);
            PrincipalPointV = BitConverter.ToDouble(frame, headerOffset + DisparityData2Position.PrincipalPointVPos);
            Baseline = BitConverter.ToDouble(frame, headerOffset + DisparityData2Position.BaselinePos);
            OffsetLeftRectifiedToDisparityU = BitConverter.ToDouble(frame, headerOffset + DisparityData2Position.OffsetLeftRectifiedToDisparityUPos);
            OffsetLeftRectifiedToDisparityV = BitConverter.ToDouble(frame, headerOffset + DisparityData2Position.OffsetLeftRectifiedToDisparityVPos);
        }

        /// <summary>
        /// Always produces 48 bytes written at the raw offsets, so an instance constructed with a
        /// header still emits none.
        /// </summary>
        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = (ushort)DataType.SmartSerpent;
            data = new byte[DisparityData2Position.DataLength];

            Array.Copy(BitConverter.GetBytes(FocalLength), 0, data, DisparityData2Position.FocalLengthPos, 8);
            Array.Copy(BitConverter.GetBytes(PrincipalPointU), 0, data, DisparityData2Position.PrincipalPointUPos, 8);
            Array.Copy(BitConverter.GetBytes(PrincipalPointV), 0, data, DisparityData2Position.PrincipalPointVPos, 8);
            Array.Copy(BitConverter.GetBytes(Baseline), 0, data, DisparityData2Position.BaselinePos, 8);
            Array.Copy(BitConverter.GetBytes(OffsetLeftRectifiedToDisparityU), 0, data, DisparityData2Position.OffsetLeftRectifiedToDisparityUPos, 8);
            Array.Copy(BitConverter.GetBytes(OffsetLeftRectifiedToDisparityV), 0, data, DisparityData2Position.OffsetLeftRectifiedToDisparityVPos, 8);
        }

        public void GenerateData(out string data)
        {
            throw new NotImplementedException("function not implemented yet");
        }

        /// <summary>
        /// Excluded from Newtonsoft.Json serialization, which leaves the six values as the
        /// serialized content.
        /// </summary>
        [JsonIgnore]
        public VsxMessageType MessageType => VsxMessageType.DISPARITY_DESCRIPTOR_DATA_2;

        [JsonIgnore]
        public string MessageName => "DisparityDescriptor2";


        public void Dispose()
        {
        }

        public object Clone()
        {
            // The clone is header-less, so it would parse frames from byte 0. Its six values equal
            // this instance's.
            return new VsxDisparityDescriptor2Message(false) {
                FocalLength = FocalLength,
                PrincipalPointU = PrincipalPointU,
                PrincipalPointV = PrincipalPointV,
                Baseline = Baseline,
                OffsetLeftRectifiedToDisparityU = OffsetLeftRectifiedToDisparityU,
                OffsetLeftRectifiedToDisparityV = OffsetLeftRectifiedToDisparityV
            };
        }


        #endregion IVsxMessage
    }
}
