namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;

/// <summary>
/// Enum that represent the diferents message types.
/// </summary>
public enum VsxMessageType : ushort
{
    /// <summary>
    /// The xml message type.
    /// </summary>
    XML_DATA = 1,

    /// <summary>
    /// The image message type.
    /// </summary>
    IMAGE_DATA,

    /// <summary>
    /// The line message type.
    /// </summary>
    LINE_DATA,

    /// <summary>
    /// The calibration message type.
    /// </summary>
    CALIBRATION_DATA,

    /// <summary>
    /// The firmware module 2 message type.
    /// </summary>
    FIRMWARE_DSP_DATA,

    /// <summary>
    /// The firmware module 1 message type.
    /// </summary>
    FIRMWARE_FPGA_DATA,

    /// <summary>
    /// The log message type.
    /// </summary>
    LOG_DATA,

    /// <summary>
    /// The result data message type.
    /// </summary>
    RESULT_DATA,

    /// <summary>
    /// The image data region message type.
    /// </summary>
    IMAGE_DATA_REGION,

    /// <summary>
    /// The status message type.
    /// </summary>
    STATUS_DATA,

    /// <summary>
    /// The firmware update message type.
    /// </summary>
    FIRMWARE_UPDATA_DATA,

    /// <summary>
    /// The line data v2 message type.
    /// </summary>
    LINE_DATA_2,

    /// <summary>
    /// The position data message type.
    /// </summary>
    POSITION_DATA,

    /// <summary>
    /// The draw data message type.
    /// </summary>
    DRAW_DATA,

    /// <summary>
    /// The multi line laser data message type.
    /// </summary>
    MULTI_LINE_DATA,

    /// <summary>
    /// The raw data message type.
    /// </summary>
    RAW_DATA,

    /// <summary>
    /// The image data v2 message type.
    /// </summary>
    IMAGE_DATA_2,

    /// <summary>
    /// The dynamic container data message type.
    /// </summary>
    DYNAMIC_CONTAINER_DATA,

    /// <summary>
    /// The disparity descriptior data message type.
    /// </summary>
    DISPARITY_DESCRIPTOR_DATA,

    /// <summary>
    /// The transformation data message type.
    /// </summary>
    TRANSFORMATION_DATA,

    /// <summary>
    /// The capture information data message type.
    /// </summary>
    CAPTURE_INFORMATION_DATA,

    /// <summary>
    /// The disparity descriptior data V2 message type.
    /// </summary>
    DISPARITY_DESCRIPTOR_DATA_2,

    /// <summary>
    /// The device status message type.
    /// </summary>
    DEVICE_STATUS_DATA,

    /// <summary>
    /// The file message type.
    /// </summary>
    FILE,

    /// <summary>
    /// The session data message type.
    /// </summary>
    SESSION_DATA,

    /// <summary>
    /// The OLR2 modbus data message type.
    /// </summary>
    OLR2_MODBUS_DATA,

    /// <summary>
    /// The OLR2 capture information data message type.
    /// </summary>
    OLR2_CAPTURE_INFORMATION,

    /// <summary>
    /// The Application data message type.
    /// </summary>
    APPLICATION_RESULT_DATA,

    /// <summary>
    /// The unknown message type.
    /// </summary>
    UNKNOWN = 255,

    /// <summary>
    /// Names the VsxFactory reader and writer use for the types above.
    /// </summary>
    Image = IMAGE_DATA,
    ImageData = IMAGE_DATA,
    Line = LINE_DATA,
    ResultData = RESULT_DATA,
    ImageDataRegion = IMAGE_DATA_REGION,
    ImageData2 = IMAGE_DATA_2,
    DisparityDescriptor = DISPARITY_DESCRIPTOR_DATA,
    Transformation = TRANSFORMATION_DATA,
    TransformationData = TRANSFORMATION_DATA,
    CaptureInformation = CAPTURE_INFORMATION_DATA,
    DisparityDescriptor2 = DISPARITY_DESCRIPTOR_DATA_2,
    Olr2ModbusData = OLR2_MODBUS_DATA,
    Olr2CaptureInformation = OLR2_CAPTURE_INFORMATION,
    ApplicationResultData = APPLICATION_RESULT_DATA,

    /// <summary>
    /// Further names the VsxFactory writer handles; no message class has them and no type code
    /// carries them.
    /// </summary>
    ObjectPosition = 29,
    ObjectList = 30
}
