/*
 * Applies a multiprofile parameter document. It loads the XML from the buffer, collects its
 * controls, updates the stored VSX document and sends the resulting control IDs to the sensor. It
 * then reports each parameter the sensor rejected and finishes with one reply.
 */
using System.Collections.Generic;
using System.Xml.XPath;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    internal sealed class MultiprofileProcessor : XmlProcessor
    {
        //Instance of singleton class
        internal static MultiprofileProcessor Instance = new MultiprofileProcessor();

        public override void Parse(byte[] buffer)
        {
            System.IO.Stream stream = new System.IO.MemoryStream(buffer);

            System.Xml.XmlDocument token = new System.Xml.XmlDocument();
            token.Load(stream);

            XPathNavigator documentNavigator = token.CreateNavigator();
            SortedList<string, string> parameterList = new SortedList<string, string>();
            parameterList = GetControlsFromXml(documentNavigator, true, true);

            mVsxDoc.UpdateParameterFromDocument(parameterList, out uint[] controlIds, out uint[] controlValues);

            List<KeyValuePair<uint, byte>> failedParametersAndReason;
            mSensor.SetParameters(controlIds, Communication.ParameterType.Default, out failedParametersAndReason, out byte[] controlErrorArray);
            SendFailedParameters(failedParametersAndReason);

            // An error array longer than two bytes is forwarded as a raw control reply; otherwise
            // a generic PARAMETERSET reply with VALUE confirms the update.
            if (controlErrorArray.Length > 2)
            {
                SendMessageToLayer(new VsxMessage(VsxMessage.VSX_MSG_TYPE.PARAMCONTROLREPLY, controlErrorArray));
            }
            else
            {
                SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.PARAMETERSET.ToString(), Modifiers.VALUE.ToString()));
            }
        }

        public override void DestroyProcessor()
        {
            // Nothing to do here
        }
    }
}
