/*
 * Callback signature for a client disconnect, carrying a text describing the error.
 */
namespace LORVINOR.Foundation.Communication.Vsx.Device
{
    public delegate void LrClientDisconnectEventHandler(string errorString);
}
