/*
 * Acknowledges a parameter-set request with a generic setParameter reply for Parametersets, then
 * forwards the received buffer to the layer as a COMMAND message.
 */
using System.Xml.XPath;
using LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    internal sealed class ParametersetProcessor : XmlProcessor
    {
        internal static ParametersetProcessor Instance = new ParametersetProcessor();
        public override void Parse(byte[] buffer)
        {
            SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.setParameter.ToString(), Modifiers.Parametersets.ToString()));
            // The buffer is not parsed here, so its bytes go on as they arrived.
            SendMessageToLayer(new VsxMessage(VsxMessage.VSX_MSG_TYPE.COMMAND, buffer));
        }

        public override void DestroyProcessor()
        {
        }

    } // ParametersetProcessor
} // LORVINOR.VC_DorbeVex.Vsx
