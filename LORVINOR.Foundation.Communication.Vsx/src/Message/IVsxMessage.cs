/*
 * Defines the VSX message type codes and the interface every message implements. VsxMessageType
 * gives each payload kind its numeric code, and VsxTypeCode repeats those codes as ushort
 * constants to match the typeCode that GenerateData outputs. Initialize fills a message from a
 * received frame, and GenerateData turns it back into bytes plus a type code, or into a string.
 */
namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    /// <summary>
    /// All codes fit in one byte, 0x01 to 0x18 plus 0xFF, which matches the Ethernet client reading
    /// the type from a single frame byte.
    /// </summary>
    public enum VsxMessageType
    {
        XML_DATA = 0x01,
        IMAGE_DATA = 0x02,
        LINE_DATA = 0x03,
        CALIBRATION_DATA = 0x04,
        FIRMWARE_DSP_DATA = 0x05,
        FIRMWARE_FPGA_DATA = 0x06,
        LOG_DATA = 0x07,
        RESULT_DATA = 0x08,
        IMAGE_DATA_REGION = 0x09,
        STATUS_DATA = 0x0A,
        FIRMWARE_UPDATA_DATA = 0x0B,
        LINE_DATA_2 = 0x0C,
        POSITION_DATA = 0x0D,
        DRAW_DATA = 0x0E,
        MULTI_LINE_DATA = 0x0F,
        RAW_DATA = 0x10,
        IMAGE_DATA_2 = 0x11,
        DYNAMIC_CONTAINER_DATA = 0x12,
        DISPARITY_DESCRIPTOR_DATA = 0x13,
        TRANSFORMATION_DATA = 0x14,
        CAPTURE_INFORMATION_DATA = 0x15,
        DISPARITY_DESCRIPTOR_DATA_2 = 0x16,
        DEVICE_STATUS_DATA = 0x17,
        FILE = 0x18,
        //Undefined Package provides the Information that incoming Data is malformed
        UNKNOWN = 0xFF,
    }

    /// <summary>
    /// Each constant is the enum value cast to ushort, for example XmlData is 1 and Unknown is 255,
    /// so the two stay in step when a code changes.
    /// </summary>
    internal static class VsxTypeCode
    {
        #region Members

        public const ushort XmlData = (ushort)VsxMessageType.XML_DATA;
        public const ushort ImageData = (ushort)VsxMessageType.IMAGE_DATA;
        public const ushort LineData = (ushort)VsxMessageType.LINE_DATA;
        public const ushort CalibrationData = (ushort)VsxMessageType.CALIBRATION_DATA;
        public const ushort FirmwareDspData = (ushort)VsxMessageType.FIRMWARE_DSP_DATA;
        public const ushort FirmwareFpgaData = (ushort)VsxMessageType.FIRMWARE_FPGA_DATA;
        public const ushort LogData = (ushort)VsxMessageType.LOG_DATA;
        public const ushort ResultData = (ushort)VsxMessageType.RESULT_DATA;
        public const ushort ImageDataRegion = (ushort)VsxMessageType.IMAGE_DATA_REGION;
        public const ushort StatusData = (ushort)VsxMessageType.STATUS_DATA;
        public const ushort FirmwareUpdateData = (ushort)VsxMessageType.FIRMWARE_UPDATA_DATA;
        public const ushort LineData2 = (ushort)VsxMessageType.LINE_DATA_2;
        public const ushort PositionData = (ushort)VsxMessageType.POSITION_DATA;
        public const ushort DrawData = (ushort)VsxMessageType.DRAW_DATA;
        public const ushort MultiLineData = (ushort)VsxMessageType.MULTI_LINE_DATA;
        public const ushort RawData = (ushort)VsxMessageType.RAW_DATA;
        public const ushort ImageData2 = (ushort)VsxMessageType.IMAGE_DATA_2;
        public const ushort DynamicContainer = (ushort)VsxMessageType.DYNAMIC_CONTAINER_DATA;
        public const ushort DisparityDescriptor = (ushort)VsxMessageType.DISPARITY_DESCRIPTOR_DATA;
        public const ushort Transformation = (ushort)VsxMessageType.TRANSFORMATION_DATA;
        public const ushort CaptureInformation = (ushort)VsxMessageType.CAPTURE_INFORMATION_DATA;
        public const ushort DisparityDescriptor2 = (ushort)VsxMessageType.DISPARITY_DESCRIPTOR_DATA_2;
        public const ushort DeviceStatus = (ushort)VsxMessageType.DEVICE_STATUS_DATA;
        public const ushort File = (ushort)VsxMessageType.FILE;
        public const ushort Unknown = (ushort)VsxMessageType.UNKNOWN;

        #endregion Members
    }

    public interface IVsxMessage : System.IDisposable, System.ICloneable
    {
        VsxMessageType MessageType { get; }

        /// <summary>
        /// Fills the message from the raw bytes of a received frame.
        /// </summary>
        void Initialize(byte[] frame);

        /// <summary>
        /// Outputs the serialized payload together with its VsxMessageType code as a ushort.
        /// </summary>
        void GenerateData(out byte[] data, out ushort typeCode);

        // required for Code-Reader Interface
        void GenerateData(out string data);

        // internal Name for messageType (used for serialitzation)
        string MessageName { get; }
    }
}
