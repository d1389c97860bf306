namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    /// <summary>
    /// Pixel format codes written in the format field of an IMAGE_DATA_2 header.
    /// </summary>
    public enum VsxDataTypeCode : uint
    {
        Coord3D_A32f = 0x012000BD,          //  X        32 bit (float)
        Coord3D_B32f = 0x012000BE,          //  Y        32 bit (float)
        Coord3D_C32f = 0x012000BF,          //  Z        32 bit (float)
    }
}
