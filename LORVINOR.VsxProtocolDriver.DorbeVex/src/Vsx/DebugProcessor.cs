/*
 * Handles debug requests: it acknowledges the incoming XML message, reads the NUMBER attribute of
 * its first PARAMETER element, and runs the matching sensor routine. The three write routines
 * follow one sequence. They read parameters from mSensor and turn them into control strings keyed
 * by id through mVsxDoc, then edit those strings. They write back through
 * UpdateParameterFromDocument and SetParameters, read the values back and refresh the document.
 * Last, they send the whole document and log messages to the layer and call SaveData. The exposure
 * routine only reads one parameter and replies with it. In the write routines, a SensorException
 * is logged as an error and then rethrown with the same id and message.
 */
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;
using System;
using System.Collections.Generic;
using System.Xml;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    sealed internal class DebugProcessor : XmlProcessor
    {
        /// <summary>
        /// Single shared instance, created when the type is initialized; the class declares no
        /// other fields, so requests work only through mSensor and mVsxDoc.
        /// </summary>
        internal static DebugProcessor Instance = new DebugProcessor();

        /// <summary>
        /// The generic Begin/End reply goes out before the buffer is parsed, so it is sent even
        /// when the bytes are not valid XML and LoadXml throws.
        /// </summary>
        public override void Parse(byte[] buffer)
        {
            //Send Reply
            SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.Begin.ToString(), Modifiers.End.ToString()));

            //convert buffer into XmlDocument
            XmlDocument xmlDoc = new XmlDocument();
            // The bytes are decoded with Encoding.Default, the platform default encoding, so the
            // sender must use a compatible encoding for any non-ASCII content.
            xmlDoc.LoadXml(System.Text.Encoding.Default.GetString(buffer));

            //choose node with specified Attribute
            string paramNumber = xmlDoc.SelectSingleNode("//PARAMETER").Attributes[Attributes.NUMBER.ToString()].Value;

            // paramNumber comes from the first PARAMETER element anywhere in the document; if
            // there is none, or it lacks the NUMBER attribute, the lookup above throws
            // NullReferenceException before this switch is reached.
            switch (paramNumber)
            {
                case "DacValueDebug":
                    ChangeDacValues();
                    break;
                case "DeltaNearValueDebug":
                    ChangeDeltaNearValue();
                    break;
                case "RefreshExposure":
                    GetExposureTime();
                    break;
                case "DacValueDpmDebug":
                    ChangeDacValuesDpm();
                    break;
                // Unrecognized numbers are ignored silently; the sender has already received the
                // generic reply.
                default:
                    break;
            }
        }

        #region Change Delta Near Value

        /// <summary>
        /// Changes the value of the distance delta near value.
        /// This new value indicates the distance [Cyber units]
        /// between the near state and the far state inside the SCAM.
        /// </summary>
        private void ChangeDeltaNearValue()
        {
            // Only this one parameter is read; its control string 0xAD0001 is the value edited
            // below.
            uint[] e2promParamNumbers = new uint[1] { 44288 };
            uint[] ramParamNumbers = new uint[0];
            try
            {
                List<KeyValuePair<uint, byte>> failedParameters;
                // Failed parameters reported by the read are forwarded by SendFailedParameters,
                // and the routine continues; only a SensorException stops it.
                mSensor.GetParameters(e2promParamNumbers, ParameterType.Default, out failedParameters);
                SendFailedParameters(failedParameters);

                mVsxDoc.SetUnknownParameterDisabled();

                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.INFO, "Changing distance delta near parameter", string.Empty, 0, "Getting distance delta near parameter successful"));

                SortedList<string, string> controlStrings = mVsxDoc.ParameterDataToControlStrings(e2promParamNumbers, ParameterType.Default);
                // int.Parse throws FormatException on a non-numeric string; the handler below
                // catches only SensorException, so that error propagates without the error log
                // entry.
                int oldValue = int.Parse(controlStrings["0xAD0001"]);

                //  New value = 35cm
                int newValue = 350;
                // Nothing is written when the device already holds 350, so a repeated request only
                // logs a warning; the early return also skips SaveData.
                if (oldValue != newValue)
                {
                    controlStrings["0xAD0001"] = newValue.ToString();
                }
                else
                {
                    SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.WARNING, "Changing distance delta near parameter", string.Empty, 0, "Distance delta near is already " + newValue.ToString() + ", value will not be changed."));
                    return;
                }

                byte[] ack;
                // UpdateParameterFromDocument replaces both arrays through out, so the write,
                // read-back and document refresh below use the numbers it returns rather than the
                // ones set at the top.
                mVsxDoc.UpdateParameterFromDocument(controlStrings, out e2promParamNumbers, out ramParamNumbers);
                mSensor.SetParameters(e2promParamNumbers, ParameterType.Default, out failedParameters, out ack);
                SendFailedParameters(failedParameters);

                // Reading back after the write lets the document and the final log show what the
                // device actually stores, not what was requested.
                mSensor.GetParameters(e2promParamNumbers, ParameterType.Default, out failedParameters);
                SendFailedParameters(failedParameters);

                mVsxDoc.SetUnknownParameterDisabled();
                mVsxDoc.UpdateDocumentFromParameter(e2promParamNumbers, ramParamNumbers);

                controlStrings = mVsxDoc.ParameterDataToControlStrings(e2promParamNumbers, ParameterType.Default);

                SendMessageToLayer(XmlMessageFactory.GetAllDataReply(Modifiers.Write.ToString(), mVsxDoc.InnerXml));
                // The new value in this message comes from the read-back control strings, so it
                // shows something other than 350 if the device did not take the write.
                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.INFO, "Changing distance delta near parameter", string.Empty, 0, string.Format("Changed value from {0} to {1}", oldValue, controlStrings["0xAD0001"])));
                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.INFO, "Changing distance delta near parameter", string.Empty, 0, "Saving new data on device..."));
                // SaveData comes after the refreshed document has been sent; if it throws, the
                // "...successful" message is never sent.
                SaveData();
                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.INFO, "Changing distance delta near parameter", string.Empty, 0, "...successful"));
            }
            catch (SensorException se)
            {
                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.ERROR, "Changing distance delta near parameter", string.Empty, 0, "Changing distance delta near parameter failed"));
                // A new SensorException with the same ErrorId and message is thrown after the
                // error is logged, so callers of Parse still see the failure.
                throw new SensorException(se.ErrorId, se.Message);
            }
        }

        #endregion Change Delta Near Value

        #region Change DAC value

        /// <summary>
        /// Raises the values in the DAC registers 1 and 2 by the factor 1.75 in order to allow the SCAM
        /// to measure distances to the object in the range of 35cm to 50cm.
        /// </summary>
        private void ChangeDacValues()
        {
            // Two parameters are read together; their control strings 0x580011 and 0x590011 are
            // checked and edited independently.
            uint[] e2promParamNumbers = new uint[2] { 22528, 22784 };
            uint[] ramParamNumbers = new uint[0];
            try
            {
                List<KeyValuePair<uint, byte>> failedParameters;
                mSensor.GetParameters(e2promParamNumbers, ParameterType.Default, out failedParameters);
                SendFailedParameters(failedParameters);

                mVsxDoc.SetUnknownParameterDisabled();

                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.INFO, "Changing DAC parameters", string.Empty, 0, "Getting DAC parameters successful"));

                SortedList<string, string> controlStrings = mVsxDoc.ParameterDataToControlStrings(e2promParamNumbers, ParameterType.Default);
                int dac1Old = int.Parse(controlStrings["0x580011"]);
                int dac2Old = int.Parse(controlStrings["0x590011"]);
                bool changed1 = false, changed2 = false;

                // A value below 1600 is multiplied by 1.75 and truncated by the int cast: 1000
                // becomes 1750, and 1599 becomes 2798 (from 2798.25). A start value of 915 or more
                // lands at 1600 or above and is not raised on a later run, while 914 becomes 1599
                // and would be raised again.
                if (dac1Old < 1600)
                {
                    controlStrings["0x580011"] = ((int)(dac1Old * 1.75)).ToString();
                    changed1 = true;
                }
                else
                {
                    SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.WARNING, "Changing DAC parameters", string.Empty, 0, "DAC1 value too high, value will not be changed."));
                }

                if (dac2Old < 1600)
                {
                    controlStrings["0x590011"] = ((int)(dac2Old * 1.75)).ToString();
                    changed2 = true;
                }
                else
                {
                    SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.WARNING, "Changing DAC parameters", string.Empty, 0, "DAC2 value too high, value will not be changed."));
                }

                // When neither value qualifies, nothing is written or saved; only the warnings
                // have been sent.
                if (!changed1 && !changed2)
                {
                    return;
                }

                byte[] ack;
                mVsxDoc.UpdateParameterFromDocument(controlStrings, out e2promParamNumbers, out ramParamNumbers);
                mSensor.SetParameters(e2promParamNumbers, ParameterType.Default, out failedParameters, out ack);
                SendFailedParameters(failedParameters);

                mSensor.GetParameters(e2promParamNumbers, ParameterType.Default, out failedParameters);
                SendFailedParameters(failedParameters);

                mVsxDoc.SetUnknownParameterDisabled();
                mVsxDoc.UpdateDocumentFromParameter(e2promParamNumbers, ramParamNumbers);

                controlStrings = mVsxDoc.ParameterDataToControlStrings(e2promParamNumbers, ParameterType.Default);

                SendMessageToLayer(XmlMessageFactory.GetAllDataReply(Modifiers.Write.ToString(), mVsxDoc.InnerXml));
                // A change is logged only for a value that was actually raised, and the new value
                // shown comes from the read-back.
                if (changed1)
                {
                    SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.INFO, "Changing DAC parameters", string.Empty, 0, string.Format("Changed value 0x580011 from {0} to {1}", dac1Old, controlStrings["0x580011"])));
                }
                if (changed2)
                {
                    SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.INFO, "Changing DAC parameters", string.Empty, 0, string.Format("Changed value 0x590011 from {0} to {1}", dac2Old, controlStrings["0x590011"])));
                }
                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.INFO, "Changing DAC parameters", string.Empty, 0, "Saving new data on device..."));
                SaveData();
                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.INFO, "Changing DAC parameters", string.Empty, 0, "...successful"));
            }
            catch (SensorException se)
            {
                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.ERROR, "Changing DAC parameters", string.Empty, 0, "Changing DAC parameters failed"));
                throw new SensorException(se.ErrorId, se.Message);
            }
        }

        /// <summary>
        /// Doubles the single control string 0x580011 when the result stays within 4095, then
        /// writes, reads back, refreshes, reports and saves the same way as ChangeDacValues.
        /// </summary>
        private void ChangeDacValuesDpm() 
        {
            uint[] e2promParamNumbers = new uint[1] { 22528 };
            uint[] ramParamNumbers = new uint[0];

            try
            {
                List<KeyValuePair<uint, byte>> failedParameters;
                mSensor.GetParameters(e2promParamNumbers, ParameterType.Default, out failedParameters);
                SendFailedParameters(failedParameters);

                mVsxDoc.SetUnknownParameterDisabled();

                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.INFO, "Changing DAC parameters", string.Empty, 0, "Getting DAC parameters successful"));

                SortedList<string, string> controlStrings = mVsxDoc.ParameterDataToControlStrings(e2promParamNumbers, ParameterType.Default);
                int dac1Old = int.Parse(controlStrings["0x580011"]);
                
                // Example: 2000 becomes 4000 and is written; 2048 would give 4096, so it is
                // reported as already corrected and nothing is written. Any value up to 2047 is
                // doubled on every run, so 1000 becomes 2000 on one run and 4000 on the next.
                if (dac1Old * 2 <= 4095)
                {
                    controlStrings["0x580011"] = (dac1Old * 2).ToString();
                }
                else
                {
                    SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.WARNING, "Changing DAC parameters", string.Empty, 0, "DAC parameter already corrected."));
                    return;
                }

                byte[] ack;
                mVsxDoc.UpdateParameterFromDocument(controlStrings, out e2promParamNumbers, out ramParamNumbers);
                mSensor.SetParameters(e2promParamNumbers, ParameterType.Default, out failedParameters, out ack);
                SendFailedParameters(failedParameters);

                mSensor.GetParameters(e2promParamNumbers, ParameterType.Default, out failedParameters);
                SendFailedParameters(failedParameters);

                mVsxDoc.SetUnknownParameterDisabled();
                mVsxDoc.UpdateDocumentFromParameter(e2promParamNumbers, ramParamNumbers);

                controlStrings = mVsxDoc.ParameterDataToControlStrings(e2promParamNumbers, ParameterType.Default);

                SendMessageToLayer(XmlMessageFactory.GetAllDataReply(Modifiers.Write.ToString(), mVsxDoc.InnerXml));
                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.INFO, "Changing DAC parameter", string.Empty, 0, string.Format("Changed value 0x580011 from {0} to {1}", dac1Old, controlStrings["0x580011"])));
                
                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.INFO, "Changing DAC parameters", string.Empty, 0, "Saving new data on device..."));
                SaveData();
                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.INFO, "Changing DAC parameters", string.Empty, 0, "...successful"));
            }
            catch (SensorException se)
            {
                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.ERROR, "Changing DAC parameters", string.Empty, 0, "Changing DAC parameters failed"));
                throw new SensorException(se.ErrorId, se.Message);
            }
        }

        #endregion Change DAC value

        #region Refresh exposure time
        /// <summary>
        /// Reads and sends to the pxv layer the displayed information about 
        /// the exposure time.
        /// </summary>
        private void GetExposureTime()
        {
            // Only one parameter is read; this routine has no SensorException handler, so sensor
            // errors propagate out of Parse without an error log entry.
            uint[] originalParamsE2 = new uint[1] { 27136 };
            uint[] originalParamsRam = new uint[0];

            List<KeyValuePair<uint, byte>> failedParameters;
            mSensor.GetParameters(originalParamsE2, ParameterType.Default, out failedParameters);
            SendFailedParameters(failedParameters);

            // The document is refreshed from the value just read before GetParameter extracts the
            // 0x6A0001 entry of group General, so the reply carries the current value.
            mVsxDoc.UpdateDocumentFromParameter(originalParamsE2, originalParamsRam);

            XmlDocument element = mVsxDoc.GetParameter("General", "0x6A0001");

            SendMessageToLayer(XmlMessageFactory.GetSingleDataReply(element.InnerXml));
        }

        #endregion Refresh exposure time

        /// <summary>
        /// Empty: the class holds nothing of its own to release.
        /// </summary>
        public override void DestroyProcessor()
        {
        }
    }
}
