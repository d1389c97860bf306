/*
 * Answers a parameter-set request without parsing it. It sends a generic PARAMETERSET/NAME reply,
 * then passes the received buffer on as a driver parameter reply. It keeps no state, so
 * DestroyProcessor has nothing to release.
 */
using static LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    internal sealed class ParametersetProcessor : XmlProcessor
    {
        //Instance of singleton class
        internal static ParametersetProcessor Instance = new ParametersetProcessor();

        public override void Parse(byte[] buffer)
        {
            SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.PARAMETERSET.ToString(), Modifiers.NAME.ToString()));
            SendMessageToLayer(new VsxMessage(VsxMessage.VSX_MSG_TYPE.DRIVERPARAMREPLY, buffer));
        }

        public override void DestroyProcessor()
        {
            // Nothing to do here
        }
    }
}
