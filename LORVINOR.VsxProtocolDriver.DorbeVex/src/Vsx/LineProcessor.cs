/*
 * Sends a generic reply first, then fetches line data from the sensor, unwraps its payload and
 * forwards it as an XML graphic message; if either the line buffer or its payload is null, only
 * the reply is sent.
 */
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;
using System.Net.Sockets;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
	internal sealed class LineProcessor : XmlProcessor
	{
		#region PinnedByVslCompiler
		internal static LineProcessor Instance = new LineProcessor();

		public override void Parse(byte[] buffer)
		{
			SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.ID.ToString(), Modifiers.Place.ToString()));

			byte[] pcv_line_buffer = mSensor.GetLineData();

            if (pcv_line_buffer == null)
			{
				return;
			}
			var pxvMsg = new PxvMessage(pcv_line_buffer);
			var payLoad = pxvMsg.GetPayload();
			if(payLoad != null)
			{
				SendMessageToLayer(new VsxMessage(VsxMessage.VSX_MSG_TYPE.XMLGRAPHIC, payLoad));
			}
		}

		public override void DestroyProcessor()
		{
		}
		#endregion
	}
}
