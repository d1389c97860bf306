namespace LORVINOR.Foundation.Communication.Vsx.Transport
{
    /// <summary>
    /// Callback when Raw Data has been Received
    /// </summary>
    public delegate void LrRawDataReceivedEventHandler(bool succ, byte[] data);
}
