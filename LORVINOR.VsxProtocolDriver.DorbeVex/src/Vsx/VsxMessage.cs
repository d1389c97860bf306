namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    /// <summary>
    /// VSX message class
    /// </summary>
    internal class VsxMessage
    {
        /// <summary>
        /// VSX message type class
        /// </summary>
        public enum VSX_MSG_TYPE : ushort
        {
            XmlData = 1,    // XML message
            ImageData = 2,  // Image data
            LineData = 3,   // Line data
            CalibrationData = 4,  // Calibration file
            FirmwareDSP = 5, // Firmware DSP
            FimwareCommon = 6, // Firmware common code
            LogData = 7, // Log data
            ResultData = 8, // Result data
            ImageDataregion = 9,
            StatusData= 10,
            FirmwareUpdate = 11,
            LineData2 = 12,
            PositionData = 13,
            DrawData = 14,
            MultiLineData = 15,
            RawData = 16,

            VsxClear = XmlData,
            VsxLog = LogData,
            VsxResult = ResultData,
            VsxStatus = StatusData,
            VsxMeasurement = PositionData,
            VsxDraw = DrawData,
            GENERAL_REPLY = DrawData,  // DRAW elements
            DO_IMAGE = ImageDataregion,  // 44-byte header with frame counter and transformation (ImageProcessor.CalculateImage)
            XMLGRAPHIC = LineData,
            PARAMCONTROLREPLY = DRIVERPARAMREPLY, // the sensor's answer bytes, read as raw data like the parameter set
            DRIVERPARAMREPLY = RawData, // parameter set bytes
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="type">message type</param>
        /// <param name="data">data</param>
        public VsxMessage(VSX_MSG_TYPE type, byte[] data)
        {
            mVersion = 1;
            mMsgType = type;
            mStatus = 0;
            mSize = (uint)data.Length;
            mData = (byte[])data.Clone();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="version">version number</param>
        /// <param name="type">type of message</param>
        /// <param name="status">status</param>
        /// <param name="data">data</param>
        public VsxMessage(ushort version, VSX_MSG_TYPE type, ushort status, byte[] data)
        {
            mVersion = version;
            mMsgType = type;
            mStatus = status;
            mSize = (uint)data.Length;
            mData = (byte[])data.Clone();
        }

        public const ushort HeaderIdLength = 2;
        public static readonly string pf_id = "PF";
        public ushort mVersion;         // version number
        public VSX_MSG_TYPE mMsgType;  // type of message
        public ushort mStatus;          // status
        public uint mSize;             // size of data
        public byte[] mData;            // the data
    }
}
