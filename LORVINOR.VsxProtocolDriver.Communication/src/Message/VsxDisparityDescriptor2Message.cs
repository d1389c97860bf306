/*
 * Holds a disparity descriptor of ten doubles and converts it to and from an 80-byte payload.
 * Initialize reads tolerantly: a field whose eight bytes would run past the end of the payload
 * takes a default instead of throwing, so shorter payloads still load. GenerateData always writes
 * the full 80-byte layout with the DISPARITY_DESCRIPTOR_DATA_2 type code. Clone copies every field
 * into a new instance built from Status and HeaderOffset > 0. The A11 and A22 diagonal defaults to
 * 1, both at construction and on short reads, so the 2×2 matrix stays an identity until real
 * values arrive.
 */
using System;

using System.Text.Json.Serialization;

using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    /// <summary>
    /// Class setup to access a VisionX disparity version 2 descriptor message
    /// </summary>
    public class VsxDisparityDescriptor2Message : VsxMessageBase, IVsxDisparityDescriptor, IVsxData
    {
        /// <summary>
        /// Offsets are compile-time constants laid out back to back in 8-byte steps: 0, 8, 16 and
        /// so on up to 72 for A22.
        /// </summary>
        private static class DisparityData2Position
        {
            public const Int32 FocalLengthPos = 0;
            public const Int32 PrincipalPointUPos = FocalLengthPos + 8;
            public const Int32 PrincipalPointVPos = PrincipalPointUPos + 8;
            public const Int32 BaselinePos = PrincipalPointVPos + 8;
            public const Int32 OffsetLeftRectifiedToDisparityUPos = BaselinePos + 8;
            public const Int32 OffsetLeftRectifiedToDisparityVPos = OffsetLeftRectifiedToDisparityUPos + 8;
            public const Int32 LeftRectifiedToDisparityA11Pos = OffsetLeftRectifiedToDisparityVPos + 8;
            public const Int32 LeftRectifiedToDisparityA12Pos = LeftRectifiedToDisparityA11Pos + 8;
            public const Int32 LeftRectifiedToDisparityA21Pos = LeftRectifiedToDisparityA12Pos + 8;
            public const Int32 LeftRectifiedToDisparityA22Pos = LeftRectifiedToDisparityA21Pos + 8;

            /// <summary>
            /// Equals A11's offset, 48, which is the byte count that covers only the first six
            /// fields.
            /// </summary>
            public const Int32 DataLengthVersion1 = LeftRectifiedToDisparityA11Pos;
            /// <summary>
            /// 72 + 8 = 80 bytes, the size that GenerateData always allocates.
            /// </summary>
            public const Int32 DataLengthVersion2 = LeftRectifiedToDisparityA22Pos + 8;
        }

        public double FocalLength { get; set; }
        public double PrincipalPointU { get; set; }
        public double PrincipalPointV { get; set; }
        public double Baseline { get; set; }
        public double OffsetLeftRectifiedToDisparityU { get; set; }
        public double OffsetLeftRectifiedToDisparityV { get; set; }
        /// <summary>
        /// A11 and A22 start at 1, while A12 and A21 start at 0, so an instance that is never
        /// initialized serializes an identity matrix.
        /// </summary>
        public double LeftRectifiedToDisparityA11 { get; set; } = 1;
        public double LeftRectifiedToDisparityA12 { get; set; }
        public double LeftRectifiedToDisparityA21 { get; set; }
        public double LeftRectifiedToDisparityA22 { get; set; } = 1;

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="id">Id to identify this VsxDisparityDescriptor2Message</param>
        /// <param name="hasHeader">default option is to include the header when cloned, set to false to exclude header when saving to a file</param>
        public VsxDisparityDescriptor2Message(UInt16 id, bool hasHeader)
            : base(id, hasHeader)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// Default hasHeader is set to true
        public VsxDisparityDescriptor2Message()
            : base()
        {
        }

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);
            // The view runs from HeaderOffset to the end of the frame and is not limited to Size,
            // so bytes past the descriptor are ignored rather than rejected. A HeaderOffset
            // greater than the frame length makes AsSpan throw.
            var payload = frame.AsSpan(HeaderOffset);

            // A missing field falls back to 0. For example, a 48-byte payload fills the first six
            // fields and leaves A11=1, A12=0, A21=0 and A22=1 from the fallbacks below.
            FocalLength = TryReadDouble(payload, DisparityData2Position.FocalLengthPos).GetValueOrDefault();
            PrincipalPointU = TryReadDouble(payload, DisparityData2Position.PrincipalPointUPos).GetValueOrDefault();
            PrincipalPointV = TryReadDouble(payload, DisparityData2Position.PrincipalPointVPos).GetValueOrDefault();
            Baseline = TryReadDouble(payload, DisparityData2Position.BaselinePos).GetValueOrDefault();
            OffsetLeftRectifiedToDisparityU = TryReadDouble(payload, DisparityData2Position.OffsetLeftRectifiedToDisparityUPos).GetValueOrDefault();
            OffsetLeftRectifiedToDisparityV = TryReadDouble(payload, DisparityData2Position.OffsetLeftRectifiedToDisparityVPos).GetValueOrDefault();
            // Falling back to 1 rather than 0 keeps the diagonal at identity when the payload ends
            // before the matrix.
            LeftRectifiedToDisparityA11 = TryReadDouble(payload, DisparityData2Position.LeftRectifiedToDisparityA11Pos).GetValueOrDefault(1);
            LeftRectifiedToDisparityA12 = TryReadDouble(payload, DisparityData2Position.LeftRectifiedToDisparityA12Pos).GetValueOrDefault();
            LeftRectifiedToDisparityA21 = TryReadDouble(payload, DisparityData2Position.LeftRectifiedToDisparityA21Pos).GetValueOrDefault();
            LeftRectifiedToDisparityA22 = TryReadDouble(payload, DisparityData2Position.LeftRectifiedToDisparityA22Pos).GetValueOrDefault(1);
        }

        /// <summary>
        /// Returns null instead of throwing when fewer than eight bytes remain at pos. Example:
        /// with a 60-byte payload, pos 56 needs 64 bytes, so A12 comes back null, while pos 48
        /// needs only 56 and is read.
        /// </summary>
        private double? TryReadDouble(ReadOnlySpan<byte> payload, Int32 pos)
        {
            if (payload.Length >= pos + sizeof(double))
            {
                // The span overload decodes the first eight bytes of the slice in host byte order
                // and ignores any bytes after them.
                return BitConverter.ToDouble(payload.Slice(pos));
            }

            return null;
        }

        #region Implementation of IVsxUserMessage
        /// <summary>
        /// Writes all ten fields even when Initialize read a shorter payload, so defaults filled in
        /// there are emitted as real values.
        /// </summary>
        public override void GenerateData(out byte[] data, out UInt16 typeCode)
        {
            typeCode = (UInt16)VsxMessageType.DISPARITY_DESCRIPTOR_DATA_2;
            data = new byte[DisparityData2Position.DataLengthVersion2];

            // Each double becomes exactly eight bytes, matching the 8-byte step between offsets.
            Array.Copy(BitConverter.GetBytes(FocalLength), 0, data, DisparityData2Position.FocalLengthPos, 8);
            Array.Copy(BitConverter.GetBytes(PrincipalPointU), 0, data, DisparityData2Position.PrincipalPointUPos, 8);
            Array.Copy(BitConverter.GetBytes(PrincipalPointV), 0, data, DisparityData2Position.PrincipalPointVPos, 8);
            Array.Copy(BitConverter.GetBytes(Baseline), 0, data, DisparityData2Position.BaselinePos, 8);
            Array.Copy(BitConverter.GetBytes(OffsetLeftRectifiedToDisparityU), 0, data, DisparityData2Position.OffsetLeftRectifiedToDisparityUPos, 8);
            Array.Copy(BitConverter.GetBytes(OffsetLeftRectifiedToDisparityV), 0, data, DisparityData2Position.OffsetLeftRectifiedToDisparityVPos, 8);
            Array.Copy(BitConverter.GetBytes(LeftRectifiedToDisparityA11), 0, data, DisparityData2Position.LeftRectifiedToDisparityA11Pos, 8);
            Array.Copy(BitConverter.GetBytes(LeftRectifiedToDisparityA12), 0, data, DisparityData2Position.LeftRectifiedToDisparityA12Pos, 8);
            Array.Copy(BitConverter.GetBytes(LeftRectifiedToDisparityA21), 0, data, DisparityData2Position.LeftRectifiedToDisparityA21Pos, 8);
            Array.Copy(BitConverter.GetBytes(LeftRectifiedToDisparityA22), 0, data, DisparityData2Position.LeftRectifiedToDisparityA22Pos, 8);
        }

        public override object Clone()
        {
            // Every field is copied explicitly; a field added to the layout must also be added
            // here, or clones keep its default instead.
            _cloneMessage = new VsxDisparityDescriptor2Message(Status, HeaderOffset > 0)
            {
                FocalLength = FocalLength,
                PrincipalPointU = PrincipalPointU,
                PrincipalPointV = PrincipalPointV,
                Baseline = Baseline,
                OffsetLeftRectifiedToDisparityU = OffsetLeftRectifiedToDisparityU,
                OffsetLeftRectifiedToDisparityV = OffsetLeftRectifiedToDisparityV,
                LeftRectifiedToDisparityA11 = LeftRectifiedToDisparityA11,
                LeftRectifiedToDisparityA12 = LeftRectifiedToDisparityA12,
                LeftRectifiedToDisparityA21 = LeftRectifiedToDisparityA21,
                LeftRectifiedToDisparityA22 = LeftRectifiedToDisparityA22

            };

            CloneHeader();
            return _cloneMessage;
        }

        /// <summary>
        /// JsonIgnore keeps this fixed per-class value out of System.Text.Json output.
        /// </summary>
        [JsonIgnore]
        public override VsxMessageType MessageType
        {
            get
            { return VsxMessageType.DISPARITY_DESCRIPTOR_DATA_2; }
        }

        [JsonIgnore]
        public override string MessageName
        {
            get
            { return "DisparityDescriptor2"; }
        }

        /// <summary>
        /// Contains the disparity data type of the VSX protocol message
        /// </summary>
        [JsonIgnore]
        public VsxType VsxDataType
        {
            // Returns the same constant as the version-1 descriptor class, so this value alone
            // does not tell the two layouts apart; MessageType does.
            get { return VsxType.Disparity; }
        }
        #endregion
    }
}
