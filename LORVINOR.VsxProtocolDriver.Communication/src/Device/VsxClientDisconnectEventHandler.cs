namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Device
{
    /// <summary>
    /// Event handler passing the string message triggered on VsxXXXClient disconnection
    /// </summary>
    /// <param name="errorString"></param>
    public delegate void VsxClientDisconnectEventHandler(string errorString);
}
