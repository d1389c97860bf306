/*
 * Signature for subscribers that receive each decoded message wrapped in a VsxDataReceivedEvent.
 */
namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Device
{
    public delegate void VsxDataReceivedEventHandler(VsxDataReceivedEvent data);
}
