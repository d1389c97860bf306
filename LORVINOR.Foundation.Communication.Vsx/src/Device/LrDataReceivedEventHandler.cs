/*
 * Callback signature that passes a received LrDataReceived object to its subscribers.
 */
namespace LORVINOR.Foundation.Communication.Vsx.Device
{
    public delegate void LrDataReceivedEventHandler(LrDataReceived data);
}
