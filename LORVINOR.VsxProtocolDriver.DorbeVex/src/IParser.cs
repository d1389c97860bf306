namespace LORVINOR.VsxProtocolDriver.DorbeVex
{
    /// <summary>
    /// What a host sees of the parser: VSX frames go in through Write and come out through Read.
    /// </summary>
    public interface IParser
    {
        void Destroy();
        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);
        SensorEnum Sensor { get; set; }
        InterfaceEnum ConnectionInterface { get; set; }
        HeadAddressEnum HeadAddress { get; set; }
        void LoadParameterData();
    }
}
