/*
 * Runs the sensor's whitebalance test on request and reports the outcome as a sequence of replies
 * and log messages sent through SendMessageToLayer. It acknowledges the start and logs progress,
 * then calls RunWhitebalanceTest. On a result of 1 it reads back every LED parameter, updates the
 * XML document from them and sends the whole document as a get reply. A SensorException raised
 * while reading is logged and passed on, so the caller can turn it into an error reply.
 */
using System.Collections.Generic;
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    /// <summary>
    /// Processes VSX messages for the whitebalance test
    /// </summary>
    internal sealed class WhitebalanceProcessor : XmlProcessor
    {
        internal static WhitebalanceProcessor Instance = new WhitebalanceProcessor();

        /// <summary>
        /// Runs the whitebalance test and sends the updated LED parameters
        /// </summary>
        /// <param name="buffer">buffer to process</param>
        public override void Parse(byte[] buffer)
        {
            SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.WhitebalanceStart.ToString(),
                Modifiers.None.ToString()));

            SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.StartAction, "Whitebalance Test",
              string.Empty, 0, "Running whitebalance test..."));

            // Any result other than 1 counts as failure: only a log message is sent and nothing is
            // thrown, so no error reply follows.
            if (mSensor.RunWhitebalanceTest() == 1)
            {
                //gets all the led parameter Ids
                uint[] ledIds;
                // This second id list for UpdateDocumentFromParameter is always empty here.
                uint[] unusedIds = new uint[]{};
                mDAO.GetAllLedParameterIds(out ledIds);
                try
                {
                    List<KeyValuePair<uint, byte>> failDropped;
                    mSensor.GetParameters(ledIds, ParameterType.Default, out failDropped);
                    SendFailedParameters(failDropped);

                    mVsxDoc.SetUnknownParameterDisabled();
                    mVsxDoc.SetLedDacVisibility();

                    mVsxDoc.UpdateDocumentFromParameter(ledIds, unusedIds);
                    SendMessageToLayer(XmlMessageFactory.GetAllDataReply(Modifiers.GetReply.ToString(),
                        mVsxDoc.InnerXml));


                    SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.FinishAction, "Whitebalance Test",
                        string.Empty, 0, "...successful"));
                }
                catch (SensorException e)
                {
                    SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Error, "Whitebalance Test",
                        string.Empty, 0, "...failed"));
                    // The exception is rethrown with the same id and message after the failure
                    // log, so ReadVsx's handler sends an error reply.
                    throw new SensorException(e.ErrorId, e.Message);
                }

            }
            else
            {
                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Error, "Whitebalance Test",
                  string.Empty, 0, "...failed"));
            }
        }

        /// <summary>
        /// This processor has nothing to release.
        /// </summary>
        public override void DestroyProcessor()
        {
        }
    }
}
