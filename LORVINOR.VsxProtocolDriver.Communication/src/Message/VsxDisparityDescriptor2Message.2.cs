/*
 * Carries a six-value stereo disparity descriptor: focal length, principal point U and V,
 * baseline, and the U and V offsets from the left rectified image to the disparity image.
 * Initialize reads the six doubles from the frame at HeaderOffset plus their offsets in
 * DisparityData2Position. GenerateData writes them back as a 48-byte payload with type code 22,
 * and Clone copies them into a new instance. The first 32 bytes have the same layout as
 * VsxDisparityDescriptorMessage, and the two offsets follow them.
 */
using LORVINOR.VsxProtocolDriver.Types;
using Newtonsoft.Json;
using System;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxDisparityDescriptor2Message : VsxMessageBase, IVsxDisparityDescriptor
    {
        public Double FocalLength { get; private set; }
        public Double PrincipalPointU { get; private set; }
        public Double PrincipalPointV { get; private set; }
        public Double Baseline { get; private set; }
        public Double OffsetLeftRectifiedToDisparityU { get; private set; }
        /// <summary>
        /// Unlike in the four-value descriptor, these offsets are decoded and written rather than
        /// left at zero.
        /// </summary>
        public Double OffsetLeftRectifiedToDisparityV { get; private set; }

        public VsxDisparityDescriptor2Message(ushort id, bool hasHeader) : base(id, hasHeader)
        {
        }


        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            // The frame must hold at least HeaderOffset + 48 bytes; each double is read in host
            // byte order by BitConverter.
            FocalLength = BitConverter.ToDouble(frame, HeaderOffset + DisparityData2Position.FocalLengthPos);
            PrincipalPointU = BitConverter.ToDouble(frame, HeaderOffset + DisparityData2Position.PrincipalPointUPos);
            PrincipalPointV = BitConverter.ToDouble(frame, HeaderOffset + DisparityData2Position.PrincipalPointVPos);
            Baseline = BitConverter.ToDouble(frame, HeaderOffset + DisparityData2Position.BaselinePos);
            OffsetLeftRectifiedToDisparityU = BitConverter.ToDouble(frame, HeaderOffset + DisparityData2Position.OffsetLeftRectifiedToDisparityUPos);
            OffsetLeftRectifiedToDisparityV = BitConverter.ToDouble(frame, HeaderOffset + DisparityData2Position.OffsetLeftRectifiedToDisparityVPos);
        }


        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = 22;
            // The payload has no header, so offsets start at 0.
            data = new byte[DisparityData2Position.DataLength];

            Array.Copy(BitConverter.GetBytes(FocalLength), 0, data, DisparityData2Position.FocalLengthPos, 8);
            Array.Copy(BitConverter.GetBytes(PrincipalPointU), 0, data, DisparityData2Position.PrincipalPointUPos, 8);
            Array.Copy(BitConverter.GetBytes(PrincipalPointV), 0, data, DisparityData2Position.PrincipalPointVPos, 8);
            Array.Copy(BitConverter.GetBytes(Baseline), 0, data, DisparityData2Position.BaselinePos, 8);
            Array.Copy(BitConverter.GetBytes(OffsetLeftRectifiedToDisparityU), 0, data, DisparityData2Position.OffsetLeftRectifiedToDisparityUPos, 8);
            Array.Copy(BitConverter.GetBytes(OffsetLeftRectifiedToDisparityV), 0, data, DisparityData2Position.OffsetLeftRectifiedToDisparityVPos, 8);
        }


        public override object Clone()
        {
            // The clone keeps Status and header presence; _cloneMessage is set before CloneHeader
            // is called.
            _cloneMessage = new VsxDisparityDescriptor2Message(Status, (HeaderOffset > 0))
            {
                FocalLength = FocalLength,
                PrincipalPointU = PrincipalPointU,
                PrincipalPointV = PrincipalPointV,
                Baseline = Baseline,
                OffsetLeftRectifiedToDisparityU = OffsetLeftRectifiedToDisparityU,
                OffsetLeftRectifiedToDisparityV = OffsetLeftRectifiedToDisparityV
            };

            CloneHeader();

            return _cloneMessage;
        }


        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.DISPARITY_DESCRIPTOR_DATA_2;

        [JsonIgnore]
        public override string MessageName => "DisparityDescriptor2";

        /// <summary>
        /// Reports the same VsxDataType as the four-value descriptor, so only MessageType tells the
        /// two apart.
        /// </summary>
        [JsonIgnore]
        public VsxType VsxDataType => VsxType.DISPARITY_DESCRIPTOR;

        // Data Payload (48 bytes):
        // double Focal Length
        // double Principal point U
        // double Principal point V
        // double Baseline
        // double Offset Left Rectified to Disparity U
        // double Offset Left Rectified to Disparity V
        private static class DisparityData2Position
        {
            /// <summary>
            /// Consecutive 8-byte slots: the sixth starts at 40 and ends at 47, which makes
            /// DataLength 48.
            /// </summary>
            public static int FocalLengthPos = 0;
            public static int PrincipalPointUPos = 8;
            public static int PrincipalPointVPos = 16;
            public static int BaselinePos = 24;
            public static int OffsetLeftRectifiedToDisparityUPos = 32;
            public static int OffsetLeftRectifiedToDisparityVPos = 40;
            public const int DataLength = 48;       // 6 * sizeof(double)
        }
    }
}
