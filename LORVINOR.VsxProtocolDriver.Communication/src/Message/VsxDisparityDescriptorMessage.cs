/*
 * Maps a four-double disparity descriptor to and from a 32-byte payload. Initialize reads the
 * doubles at HeaderOffset plus 0, 8, 16 and 24, and throws if the frame is too short. GenerateData
 * writes them without the header offset and reports the DISPARITY_DESCRIPTOR_DATA type code. The
 * offset and A-matrix members are get-only properties that neither constructor sets, so they
 * always read 0.
 */
using System;

using System.Text.Json.Serialization;

using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    /// <summary>
    /// Class setup to access a VisionX disparity version 1 descriptor message
    /// </summary>
    public class VsxDisparityDescriptorMessage : VsxMessageBase, IVsxDisparityDescriptor, IVsxData
    {
        /// <summary>
        /// Four consecutive 8-byte fields; DataLength is 24 + 8 = 32.
        /// </summary>
        private static class DisparityDataPosition
        {
            public static int FocalLengthPos { get; } = 0;
            public static int PrincipalPointUPos { get; } = FocalLengthPos + 8;
            public static int PrincipalPointVPos { get; } = PrincipalPointUPos + 8;
            public static int BaselinePos { get; } = PrincipalPointVPos + 8;
            public static int DataLength { get; } = BaselinePos + 8;
        }

        public double FocalLength { get; set; }

        public double PrincipalPointU { get; set; }

        public double PrincipalPointV { get; set; }

        public double Baseline { get; set; }

        /// <summary>
        /// Getter-only with no initializer, and no constructor here assigns it, so this property
        /// and the five below always return 0; even A11 and A22 are 0 here, not 1.
        /// </summary>
        public double OffsetLeftRectifiedToDisparityU { get; }

        public double OffsetLeftRectifiedToDisparityV { get; }

        public double LeftRectifiedToDisparityA11 { get; }

        public double LeftRectifiedToDisparityA12 { get; }

        public double LeftRectifiedToDisparityA21 { get; }

        public double LeftRectifiedToDisparityA22 { get; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="id">Id to identify this VsxDisparityDescriptorMessage</param>
        /// <param name="hasHeader">default option is to include the header when cloned, set to false to exclude header when saving to a file</param>
        public VsxDisparityDescriptorMessage(UInt16 id, bool hasHeader)
            : base(id, hasHeader)
        {
        }

        /// <summary>
        /// constructor.
        /// </summary>
        /// Default hasHeader is set to true
        public VsxDisparityDescriptorMessage()
            : base()
        {
        }

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            // These direct reads throw when the frame holds fewer than HeaderOffset + 32 bytes,
            // instead of falling back to defaults.
            FocalLength = BitConverter.ToDouble(frame, HeaderOffset + DisparityDataPosition.FocalLengthPos);
            PrincipalPointU = BitConverter.ToDouble(frame, HeaderOffset + DisparityDataPosition.PrincipalPointUPos);
            PrincipalPointV = BitConverter.ToDouble(frame, HeaderOffset + DisparityDataPosition.PrincipalPointVPos);
            Baseline = BitConverter.ToDouble(frame, HeaderOffset + DisparityDataPosition.BaselinePos);
        }

        #region Implementation of IVsxUserMessage
        public override void GenerateData(out byte[] data, out UInt16 typeCode)
        {
            typeCode = (UInt16)VsxMessageType.DISPARITY_DESCRIPTOR_DATA;
            // Always 32 bytes; the six get-only members are not part of this payload.
            data = new byte[DisparityDataPosition.DataLength];

            Array.Copy(BitConverter.GetBytes(FocalLength), 0, data, DisparityDataPosition.FocalLengthPos, 8);
            Array.Copy(BitConverter.GetBytes(PrincipalPointU), 0, data, DisparityDataPosition.PrincipalPointUPos, 8);
            Array.Copy(BitConverter.GetBytes(PrincipalPointV), 0, data, DisparityDataPosition.PrincipalPointVPos, 8);
            Array.Copy(BitConverter.GetBytes(Baseline), 0, data, DisparityDataPosition.BaselinePos, 8);
        }

        public override object Clone()
        {
            // Only the four settable fields are copied; the get-only ones are always 0 in every
            // instance.
            _cloneMessage = new VsxDisparityDescriptorMessage(Status, HeaderOffset > 0)
            {
                FocalLength = FocalLength,
                PrincipalPointU = PrincipalPointU,
                PrincipalPointV = PrincipalPointV,
                Baseline = Baseline,
            };

            CloneHeader();
            return _cloneMessage;
        }

        [JsonIgnore]
        public override VsxMessageType MessageType
        {
            get
            { return VsxMessageType.DISPARITY_DESCRIPTOR_DATA; }
        }

        [JsonIgnore]
        public override string MessageName
        {
            get
            { return "DisparityDescriptor"; }
        }

        /// <summary>
        /// Contains the disparity data type of the VSX protocol message
        /// </summary>
        [JsonIgnore]
        public VsxType VsxDataType
        {
            // Same VsxType as the version-2 descriptor; MessageType is what distinguishes the two
            // layouts.
            get { return VsxType.Disparity; }
        }
        #endregion
    }
}
