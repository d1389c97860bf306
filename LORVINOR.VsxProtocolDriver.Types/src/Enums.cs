namespace LORVINOR.VsxProtocolDriver.Types
{
    /// <summary>
    /// What a full grabber list does with a new frame. Buffer is 0, the default of the grabber
    /// resets (Strategy strategy = 0).
    /// </summary>
    public enum Strategy
    {
        Buffer = 0,
        Drop,
        DropLatestValue
    }

    /// <summary>
    /// Numbers as in the C type VsxDisconnectEvent, which the wrapper passes on as (int).
    /// </summary>
    public enum DisconnectEvent
    {
        ClientDisconnect = 0,
        DeviceDisconnect = 1
    }

    /// <summary>
    /// Numbers as in the C type VsxDeviceStatusScope.
    /// </summary>
    public enum DeviceStatusScope
    {
        All = 0,
        Subscribed = 1
    }

    public enum SerialConnectionType
    {
        Vsx,
        ProtocollSDRSonic,
        ProtocollAFS,
        ProtocollGPS,
        ProtocollN1,
        ProtocollRC,
        ProtocollZTown
    }

    /// <summary>
    /// The data type of a message handed to the user (IVsxData.VsxDataType).
    /// </summary>
    public enum VsxType
    {
        VSX_TYPE_NONE = 0,
        Image,
        ResultData,
        ApplicationResult,
        Traffic,
        Disparity,
        TransformMatrix,
        Olr2CaptureInformation,
        Olr2ModbusData,
        VSX_DATA_TYPE_DC,
        VSX_DATA_TYPE_FILE
    }

    /// <summary>
    /// Pixel layout of an image message, derived from its format.
    /// </summary>
    public enum ImageFormat
    {
        NONE = 0,
        MONO_8,
        MONO_16,
        MONO_BIT_MASKED,
        MONO_BIT_MASKED_16,
        COLOR_24_RGB
    }

    /// <summary>
    /// Pixel format of IMAGE_DATA_2 frames (i32 on the wire). The numbers given in the C header
    /// (VsxImageData2Format) are kept; FORMAT_UINT_MONO_8 is the other name of Mono8.
    /// </summary>
    public enum ImageData2Format
    {
        Mono8 = 17301505,
        Confidence8 = 17301702,
        Mono12 = 17825797,
        Coord3D_A16 = 17825974,
        Coord3D_B16 = 17825975,
        Coord3D_C16 = 17825976,
        Coord3D_A32f = 18874557,
        Coord3D_B32f = 18874558,
        Coord3D_C32f = 18874559,
        Mono12_Packed = 0x010C0006,
        RGB_888_packed = 0x02180014,
        // No number for this name stands in the code; it only has to differ from the others.
        Coord3D_RGB8 = 0x021800FF,
        FORMAT_UINT_MONO_8 = Mono8,
        FORMAT_INT_MONO_8 = 0x01080002,
        FORMAT_UINT_MONO_16 = 0x01100007
    }

    /// <summary>
    /// Imported with a global using static by the communication part.
    /// </summary>
    public static class Constants
    {
    }
}
