using System.Xml.XPath;

using LORVINOR.Foundation.Protocol.Xml;
using LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.VC_DorbeVex.Communication;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    /// <summary>
    /// This class handles the incoming xml request, fetches the line data from the sensor
    /// and sends its payload to the vsx layer.
    /// </summary>
    internal sealed class LineProcessor : XmlProcessor
    {
        internal static LineProcessor Instance = new LineProcessor();

        public override void Parse(byte[] buffer)
        {
            // The generic reply is sent before the sensor is read, so the layer gets it even when
            // no line data follows.
            SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.GENERIC.ToString(), Modifiers.DATA.ToString()));
            
            byte[] lineMessage = XmlProcessor.mSensor.GetLineData();

            // Without line data, the generic reply is the only message the layer receives.
            if (lineMessage == null) return;

            PxvMessage pxvMessage = new PxvMessage(lineMessage);
            
            byte[] payLoad = pxvMessage.GetPayload();

            // A message without payload produces no LINE message.
            if (payLoad != null)
            {
                SendMessageToLayer(new VsxMessage(VsxMessage.VSX_MSG_TYPE.LINE, payLoad as byte[]));
            }
            
        }

        public override void DestroyProcessor()
        {
        }
    }
}
