namespace LORVINOR.VC_DorbeVex.Vsx
{
    /// <summary>
    /// envenlope which is used for communication between sensor and layer
    /// </summary>
    internal class VsxMessage
    {
        public static readonly string pf_id = "LORVINOR";

        /// <summary>
        /// defines different data types which are sent via VSX communication envenlope.
        ///
        /// element names are according specification
        /// </summary>
        public enum VSX_MSG_TYPE : ushort
        {
            /// <summary>
            /// These values are the type codes in the frame header, so renumbering them breaks
            /// decoding.
            /// </summary>
            XmlData = 0x01,
            ImageData = 0x02,
            LineData = 0x03,
            CalibrationData = 0x04,
            FirmwareDSP = 0x05,
            FimwareCommon = 0x06,
            LogData = 0x07,
            ResultData = 0x08,
            ImageDataregion = 0x09,
            StatusData = 0x0a,
            FirmwareUpdate = 0x0b,
            LineData2 = 0x0c,
            PositionData = 0x0d,
            DrawData = 0x0e,

            MultiLineData = 0x0f,

            RawData = 0x10
        };

        /// <summary>
        /// This matches the two characters of pf_id that WriteVsX sends, so ReadVsx skips exactly
        /// the id.
        /// </summary>
        public const ushort HeaderIdLength = 2;

        public ushort mVersion; // default value 0x0001;
        public VSX_MSG_TYPE mMsgType;
        public ushort mStatus;
        public uint mSize;
        public byte[] mData;

        // set default version in ctor internally
        public VsxMessage(VSX_MSG_TYPE type, byte[] data)
        {
            mVersion = 0x0001;
            mMsgType = type;
            mStatus = 0x0000;
            mSize = (uint) data.Length;
            // The payload is copied, so later changes to the caller's array do not reach the
            // frame. Null data throws one line earlier.
            mData = (byte[]) data.Clone();
        }

        // set specific version from xml
        public VsxMessage(ushort version, VSX_MSG_TYPE type, ushort status, byte[] data)
        {
            mVersion = version;
            mMsgType = type;
            mStatus = status;
            mSize = (uint) data.Length;
            mData = (byte[]) data.Clone();
        }
    }
}
