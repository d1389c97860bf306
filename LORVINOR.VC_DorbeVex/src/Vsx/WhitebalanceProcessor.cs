/*
 * Runs a whitebalance request: sends an OK acknowledgement and a start log, then asks the sensor
 * to run the test. When the test returns 1, all LED parameter values are read back and the VSX
 * document is refreshed from them. The whole document is then sent as a VER reply, followed by a
 * success log. Any other result only logs a failure. A SensorException during the read-back logs a
 * failure and is rethrown with the same id and message.
 */
using System;
using System.Collections.Generic;
using LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.VC_DorbeVex.Communication;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    internal sealed class WhitebalanceProcessor : XmlProcessor
    {
        /// <summary>
        /// Shared static instance of this processor.
        /// </summary>
        internal static WhitebalanceProcessor Instance = new WhitebalanceProcessor();

        public WhitebalanceProcessor()
        {
        }

        public override void Parse(byte[] buffer)
        {
            SendMessageToLayer(XmlMessageFactory.GetGenericReply(
                Modifiers.OK.ToString(),
                Modifiers.Normal.ToString()));

            SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Info,
                "Whitebalance Test", String.Empty, 0,
                "Running whitebalance test..."));

            if (mSensor.RunWhitebalanceTest() == 1)
            {
                uint[] defaultParameterIds;
                // The empty fieldbus list makes UpdateDocumentFromParameter refresh only the LED
                // default parameters.
                var fieldbusParameterIds = new uint[0];
                mDAO.GetAllLedParameterIds(out defaultParameterIds);

                try
                {
                    List<KeyValuePair<uint, byte>> failed;
                    mSensor.GetParameters(defaultParameterIds, ParameterType.Default, out failed);
                    SendFailedParameters(failed);
                    // The values are read from the sensor first. Only then are the document's
                    // disabled and LED visibility flags adjusted and its values updated.
                    mVsxDoc.SetUnknownParameterDisabled();
                    mVsxDoc.SetLedDacVisibility();
                    mVsxDoc.UpdateDocumentFromParameter(defaultParameterIds, fieldbusParameterIds);

                    SendMessageToLayer(
                        XmlMessageFactory.GetAllDataReply(Modifiers.VER.ToString(), mVsxDoc.InnerXml));
                    SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.OK,
                        "Whitebalance Test", String.Empty, 0, "...successful"));
                }
                catch (SensorException e)
                {
                    SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Error,
                        "Whitebalance Test", String.Empty, 0, "...failed"));
                    // The failure log is sent before the exception leaves, so the client sees
                    // both.
                    throw new SensorException(e.ErrorId, e.Message);
                }
            }
            else
            {
                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Error,
                    "Whitebalance Test", String.Empty, 0, "...failed"));
            }
        }

        public override void DestroyProcessor()
        {
        }
    }
}
