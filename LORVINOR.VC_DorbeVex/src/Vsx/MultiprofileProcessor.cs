/*
 * Loads the incoming XML buffer into a sorted map of control values and has the shared VSX
 * document update itself from that map, which returns the parameter indices to write. It then
 * writes those indices to the sensor, reports any failed parameters, and answers the layer either
 * with the changed values from the sensor or with a generic setParameter reply for Multiprofile.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.VC_DorbeVex.Communication;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    internal sealed class MultiprofileProcessor : XmlProcessor
    {
        internal static MultiprofileProcessor Instance = new MultiprofileProcessor();
        
        public override void Parse(byte[] buffer)
        {
            Stream stream = new MemoryStream(buffer);
            XmlDocument loadedDoc = new XmlDocument();
            loadedDoc.Load(stream);
            XPathNavigator nav = loadedDoc.CreateNavigator();
            SortedList<string, string> parameters = new SortedList<string, string>();
            parameters = GetControlsFromXml(nav, true, true);

            // Update the _VSX if necessary and receive a list of parameter values to send to the device in correct data format
            uint[] indicies;
            uint[] values;
            // The document decides which parameters are written, so the index array passed to the
            // sensor comes from here and not from the map itself.
            XmlProcessor.mVsxDoc.UpdateParameterFromDocument(parameters, out indicies, out values);

            // Send parameters
            List<KeyValuePair<uint, byte>> failedParameter;
            byte[] changedValues;
            XmlProcessor.mSensor.SetParameters(indicies, ParameterType.Default, out failedParameter, out changedValues);

            // Something went wrong...
            SendFailedParameters(failedParameter);

            // A payload longer than two bytes is sent back as a RESULT message and ends the call,
            // so the generic reply is sent only when the payload has two bytes or fewer.
            if (changedValues.Length > 2)
            {
                SendMessageToLayer(new VsxMessage(VsxMessage.VSX_MSG_TYPE.RESULT, changedValues));
                return;
            }

            SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.setParameter.ToString(), Modifiers.Multiprofile.ToString()));
        }
        
        public override void DestroyProcessor()
        {
        }

    } // MultiprofileProcessor
} // LORVINOR.VC_DorbeVex.Vsx
