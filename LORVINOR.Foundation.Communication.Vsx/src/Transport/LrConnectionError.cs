/*
 * Callback signature that reports a connection error as a text description.
 */
namespace LORVINOR.Foundation.Communication.Vsx.Transport
{
    public delegate void LrConnectionError(string errorString);
}
