/*
 * Carries the four-value disparity descriptor: focal length, principal point U and V, and
 * baseline. Initialize decodes them from the frame at HeaderOffset plus the offsets in
 * DisparityDataPosition. GenerateData writes the same 32-byte payload with type code 19. It
 * implements the same interface as VsxDisparityDescriptor2Message, whose layout extends this one
 * with two more doubles.
 */
using LORVINOR.VsxProtocolDriver.Types;
using Newtonsoft.Json;
using System;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxDisparityDescriptorMessage : VsxMessageBase, IVsxDisparityDescriptor
    {
        public Double FocalLength { get; private set; }
        public Double PrincipalPointU { get; private set; }
        public Double PrincipalPointV { get; private set; }
        public Double Baseline { get; private set; }
        /// <summary>
        /// These two values are not part of this payload; with no setter or initializer, they read
        /// 0 on every instance, so interface callers get 0 from this type.
        /// </summary>
        public double OffsetLeftRectifiedToDisparityU { get; }
        public double OffsetLeftRectifiedToDisparityV { get; }

        public VsxDisparityDescriptorMessage(ushort id, bool hasHeader) : base(id, hasHeader)
        {
        }


        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            // The frame must hold at least HeaderOffset + 32 bytes; any bytes past that are
            // ignored.
            FocalLength = BitConverter.ToDouble(frame, HeaderOffset + DisparityDataPosition.FocalLengthPos);
            PrincipalPointU = BitConverter.ToDouble(frame, HeaderOffset + DisparityDataPosition.PrincipalPointUPos);
            PrincipalPointV = BitConverter.ToDouble(frame, HeaderOffset + DisparityDataPosition.PrincipalPointVPos);
            Baseline = BitConverter.ToDouble(frame, HeaderOffset + DisparityDataPosition.BaselinePos);
        }


        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = 19;
            // The payload has no header and holds four doubles in host byte order.
            data = new byte[DisparityDataPosition.DataLength];

            Array.Copy(BitConverter.GetBytes(FocalLength), 0, data, DisparityDataPosition.FocalLengthPos, 8);
            Array.Copy(BitConverter.GetBytes(PrincipalPointU), 0, data, DisparityDataPosition.PrincipalPointUPos, 8);
            Array.Copy(BitConverter.GetBytes(PrincipalPointV), 0, data, DisparityDataPosition.PrincipalPointVPos, 8);
            Array.Copy(BitConverter.GetBytes(Baseline), 0, data, DisparityDataPosition.BaselinePos, 8);
        }


        public override object Clone()
        {
            // Only the four settable values are copied; the two offsets need no copy because they
            // are 0 on every instance.
            _cloneMessage = new VsxDisparityDescriptorMessage(Status, (HeaderOffset > 0))
            {
                FocalLength = FocalLength,
                PrincipalPointU = PrincipalPointU,
                PrincipalPointV = PrincipalPointV,
                Baseline = Baseline
            };

            CloneHeader();
            return _cloneMessage;
        }


        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.DISPARITY_DESCRIPTOR_DATA;

        [JsonIgnore]
        public override string MessageName => "DisparityDescriptor";

        [JsonIgnore]
        public VsxType VsxDataType => VsxType.DISPARITY_DESCRIPTOR;

        // Data Payload (32 bytes):
        // double Focal Length
        // double Principal point U
        // double Principal point V
        // double Baseline
        private static class DisparityDataPosition
        {
            public static int FocalLengthPos = 0;
            public static int PrincipalPointUPos = 8;
            public static int PrincipalPointVPos = 16;
            public static int BaselinePos = 24;
            public const int DataLength = 32;       // 4 * sizeof(double)
        }
    }
}
