namespace LORVINOR.VsxProtocolDriver.Types
{
    /// <summary>
    /// A state reported while a firmware update runs.
    /// </summary>
    public interface IFirmwareState
    {
        int Status { get; }

        string Msg { get; }
    }

    /// <summary>
    /// The version read from a firmware file (implemented by the firmware update message).
    /// </summary>
    public interface IFirmwareVersion
    {
        int FirmwareVersionMajor { get; }
        int FirmwareVersionMinor { get; }
        int FirmwareVersionBuild { get; }
        int FirmwareVersionRevision { get; }
    }
}
