/*
 * Handles debug commands that arrive as XML: Parse acknowledges the request, reads the ID of the
 * PARAMETER element and dispatches to one of four routines. Three routines adjust sensor
 * parameters with the same round trip: read the parameters from the sensor into the shared VSX
 * document, turn them into control strings and edit one or two values. If an edit is needed, they
 * write the result back, read it back again, push the whole document to the layer, log old and new
 * values and call SaveData; otherwise they log and stop early. The fourth routine only reads one
 * parameter and returns it as a single data reply. All four work through the inherited mSensor and
 * mVsxDoc, so the document holds the values last read from the device.
 */
using System.Xml;

using LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.VC_DorbeVex.Communication;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    /// <summary>
    /// Keeps no fields of its own besides Instance; each command works through members inherited
    /// from XmlProcessor.
    /// </summary>
    internal sealed class DebugProcessor : XmlProcessor
    {
        #region Singleton
        /// <summary>
        /// Shared instance, created once when the class is initialised.
        /// </summary>
        internal static DebugProcessor Instance = new DebugProcessor();
        #endregion

        #region public
        public override void Parse(byte[] buffer)
        {
            // The generic reply goes out before the payload is parsed, so the sender is answered
            // even when the XML is invalid or names an unknown command.
            this.SendMessageToLayer(
                XmlMessageFactory.GetGenericReply(
                    Modifiers.VSX.ToString(),
                    Modifiers.DEBUG.ToString()));

            XmlDocument inputData = new XmlDocument();
            // Decodes the bytes with the platform's default encoding; LoadXml throws XmlException
            // if the text is not well-formed XML.
            inputData.LoadXml(System.Text.Encoding.Default.GetString(buffer));
            // Takes the first PARAMETER element anywhere in the document; if there is none, or it
            // lacks the ID attribute, this line throws NullReferenceException.
            string param = inputData.SelectSingleNode("//PARAMETER").Attributes[Attributes.ID.ToString()].Value;
            switch (param)
            {
                case "DacValueDebug":
                    this.ChangeDacValues();
                    break;
                case "DeltaNearValueDebug":
                    this.ChangeDeltaNearValue();
                    break;
                case "RefreshExposure":
                    this.GetExposureTime();
                    break;
                case "DacValueDpmDebug":
                    this.ChangeDacValuesDpm();
                    break;
                // Unknown IDs are ignored without a log; only the generic reply above has been
                // sent.
                default:
                    break;
            }
        }
        #endregion

        #region private
        /// <summary>
        /// Sets the control string 0xAD0001 to 350 unless it already holds 350. A SensorException
        /// from any sensor call is logged as an error and rethrown as a new SensorException with
        /// the same ErrorId and message; other exceptions, such as those from int.Parse, pass
        /// through without that log.
        /// </summary>
        private void ChangeDeltaNearValue()
        {
            // The control strings looked up below are produced from this ID list.
            uint[] parameterIds = { 0xAD20 };
            // Filled by UpdateParameterFromDocument and passed to UpdateDocumentFromParameter
            // after the write.
            uint[] needUpdate = { };
            try
            {
                /* Get needed parameters from sensor */
                mSensor.GetParameters(
                    parameterIds,
                    ParameterType.Default,
                    out System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<uint, byte>> failedParameters);

                SendFailedParameters(failedParameters);
                mVsxDoc.SetUnknownParameterDisabled();
                SendMessageToLayer(
                XmlMessageFactory.GetLogDataMsg(
                    LogMessageTypes.INFO,
                    "Changing distance delta near parameter",
                    string.Empty,
                    0,
                    "Getting distance delta near parameter successful"));

                /* Correct DeltaNear */
                System.Collections.Generic.SortedList<string, string> strings = mVsxDoc.ParameterDataToControlStrings(parameterIds, ParameterType.Default);

                // int.Parse throws if the key is missing or the text is not a plain integer;
                // neither is a SensorException, so the catch below does not log it.
                int oldValue = int.Parse(strings["0xAD0001"]);
                int newValue = 350;

                // Equal values end the method early with a DEBUG log: nothing is written, read
                // back, sent as AllData or saved.
                if (oldValue != newValue)
                {
                    strings["0xAD0001"] = newValue.ToString();
                }
                else
                {
                    SendMessageToLayer(
                        XmlMessageFactory.GetLogDataMsg(
                            LogMessageTypes.DEBUG,
                            "Changing distance delta near parameter",
                            string.Empty,
                            0,
                            "Distance delta near is already " + newValue.ToString() + ", value will not be changed."));
                    return;
                }

                // Overwrites parameterIds and needUpdate with what the document derives from the
                // edited strings; the write and read-back below use these IDs, not the original
                // list.
                mVsxDoc.UpdateParameterFromDocument(strings, out parameterIds, out needUpdate);

                /* Set new data to sensor */
                mSensor.SetParameters(
                    parameterIds,
                    ParameterType.Default,
                    out failedParameters,
                    out byte[] exposureTime);

                SendFailedParameters(failedParameters);

                // Reads the parameters back after the write, so the document, the AllData reply
                // and the log show what the sensor reports rather than only what was sent.
                mSensor.GetParameters(
                    parameterIds,
                    ParameterType.Default,
                    out failedParameters);

                SendFailedParameters(failedParameters);
                mVsxDoc.SetUnknownParameterDisabled();
                /* Update VSX-Document with new sensor data */
                mVsxDoc.UpdateDocumentFromParameter(parameterIds, needUpdate);
                // Rebuilt from the refreshed document, so the new value in the log below is the
                // read-back value, e.g. 350 if the sensor accepted the write, while oldValue still
                // holds the value from before.
                strings = mVsxDoc.ParameterDataToControlStrings(parameterIds, ParameterType.Default);

                /* Send AllData */
                this.SendMessageToLayer(
                        XmlMessageFactory.GetAllDataReply(
                        Modifiers.DEBUG.ToString(),
                        mVsxDoc.InnerXml));

                /* Log into Log Console */
                this.SendMessageToLayer(
                XmlMessageFactory.GetLogDataMsg(
                    LogMessageTypes.INFO,
                    "Changing distance delta near parameter",
                    string.Empty,
                    0,
                    string.Format("Changed value from {0} to {1}", oldValue, strings["0xAD0001"])));

                this.SendMessageToLayer(
                XmlMessageFactory.GetLogDataMsg(
                    LogMessageTypes.INFO,
                    "Changing distance delta near parameter",
                    string.Empty,
                    0,
                    "Saving new data on device..."));

                // If SaveData throws a SensorException, the '...successful' log is skipped and the
                // error log in the catch is sent instead.
                SaveData();

                this.SendMessageToLayer(
                    XmlMessageFactory.GetLogDataMsg(
                    LogMessageTypes.INFO,
                    "Changing distance delta near parameter",
                    string.Empty,
                    0,
                    "...successful"));
            }
            catch (SensorException ex)
            {
                this.SendMessageToLayer(
                    XmlMessageFactory.GetLogDataMsg(
                        LogMessageTypes.ERROR,
                        "Changing distance delta near parameter",
                        string.Empty,
                        0,
                        "Changing distance delta near parameter failed"));
                // The new exception keeps ErrorId and Message but not the stack trace of the
                // caught one.
                throw new SensorException(ex.ErrorId, ex.Message);
            }
        }

        /// <summary>
        /// Multiplies each of the two DAC values 0x580011 and 0x590011 by 1.75 when it is below
        /// 1600, checking each one on its own; if neither is raised, nothing is written or saved.
        /// </summary>
        private void ChangeDacValues()
        {
            uint[] parameterIds = { 0x5800, 0x5900 };
            uint[] needUpdate = { };
            // dac0Updated tracks the 0x580011 value held in dac1, and dac1Updated tracks the
            // 0x590011 value held in dac2.
            bool dac0Updated = false;
            bool dac1Updated = false;
            try
            {
                /* Get needed parameters from sensor */
                mSensor.GetParameters(
                    parameterIds,
                    ParameterType.Default,
                    out System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<uint, byte>> failedParameters);

                SendFailedParameters(failedParameters);
                mVsxDoc.SetUnknownParameterDisabled();

                SendMessageToLayer(
                XmlMessageFactory.GetLogDataMsg(
                    LogMessageTypes.INFO,
                    "Changing DAC parameters",
                    string.Empty,
                    0,
                    "Getting DAC parameters successful"));

                System.Collections.Generic.SortedList<string, string> strings = mVsxDoc.ParameterDataToControlStrings(parameterIds, ParameterType.Default);
                int dac1 = int.Parse(strings["0x580011"]);
                int dac2 = int.Parse(strings["0x590011"]);

                // Strictly below 1600, so 1600 is left unchanged. Example: 1000 becomes 1750, and
                // 1599 becomes 2798.
                if (dac1 < 1600)
                {
                    // The int cast truncates the double product toward zero, so 1001 gives 1751
                    // from 1751.75.
                    strings["0x580011"] = ((int)(dac1 * 1.75)).ToString();
                    dac0Updated = true;
                }
                else
                {
                    SendMessageToLayer(
                        XmlMessageFactory.GetLogDataMsg(
                            LogMessageTypes.DEBUG,
                            "Changing DAC parameters",
                            string.Empty,
                            0,
                            "DAC1 value too high, value will not be changed."));
                }

                // Checked independently of the first value, so one DAC can be raised while the
                // other is left unchanged and logged as too high.
                if (dac2 < 1600)
                {
                    strings["0x590011"] = ((int)(dac2 * 1.75)).ToString();
                    dac1Updated = true;
                }
                else
                {
                    SendMessageToLayer(
                        XmlMessageFactory.GetLogDataMsg(
                            LogMessageTypes.DEBUG,
                            "Changing DAC parameters",
                            string.Empty,
                            0,
                            "DAC2 value too high, value will not be changed."));
                }


                // Returns without the write, read-back, AllData reply or save when both values
                // were 1600 or above.
                if (!(dac0Updated || dac1Updated))
                {
                    return;
                }

                // Replaces parameterIds with the list the document derives from the edited
                // strings; the write and read-back below use that list.
                mVsxDoc.UpdateParameterFromDocument(strings, out parameterIds, out needUpdate);

                /* Set new data to sensor */
                mSensor.SetParameters(
                    parameterIds,
                    ParameterType.Default,
                    out failedParameters,
                    out byte[] exposureTime);

                SendFailedParameters(failedParameters);

                mSensor.GetParameters(
                    parameterIds,
                    ParameterType.Default,
                    out failedParameters);

                SendFailedParameters(failedParameters);
                mVsxDoc.SetUnknownParameterDisabled();
                /* Update VSX-Document with new sensor data */
                mVsxDoc.UpdateDocumentFromParameter(parameterIds, needUpdate);
                // The new values in the logs below come from this read-back, while dac1 and dac2
                // still hold the values from before the change.
                strings = mVsxDoc.ParameterDataToControlStrings(parameterIds, ParameterType.Default);

                /* Send AllData */
                this.SendMessageToLayer(
                        XmlMessageFactory.GetAllDataReply(
                        Modifiers.DEBUG.ToString(),
                        mVsxDoc.InnerXml));

                /* Log into Log Console */
                if (dac0Updated)
                {
                    this.SendMessageToLayer(
                    XmlMessageFactory.GetLogDataMsg(
                        LogMessageTypes.INFO,
                        "Changing DAC parameters",
                        string.Empty,
                        0,
                        string.Format("Changed value 0x580011 from {0} to {1}", dac1, strings["0x580011"])));
                }
                // Logged per value, so only a raised DAC gets a 'Changed value' line.
                if (dac1Updated)
                {
                    this.SendMessageToLayer(
                    XmlMessageFactory.GetLogDataMsg(
                        LogMessageTypes.INFO,
                        "Changing DAC parameters",
                        string.Empty,
                        0,
                        string.Format("Changed value 0x590011 from {0} to {1}", dac2, strings["0x590011"])));
                }

                this.SendMessageToLayer(
                XmlMessageFactory.GetLogDataMsg(
                    LogMessageTypes.INFO,
                    "Changing DAC parameters",
                    string.Empty,
                    0,
                    "Saving new data on device..."));

                SaveData();

                this.SendMessageToLayer(
                    XmlMessageFactory.GetLogDataMsg(
                    LogMessageTypes.INFO,
                    "Changing DAC parameters",
                    string.Empty,
                    0,
                    "...successful"));
            }
            catch (SensorException ex)
            {
                this.SendMessageToLayer(
                    XmlMessageFactory.GetLogDataMsg(
                        LogMessageTypes.ERROR,
                        "Changing DAC parameters",
                        string.Empty,
                        0,
                        "Changing DAC parameters failed"));
                throw new SensorException(ex.ErrorId, ex.Message);
            }
        }

        /// <summary>
        /// Doubles the single DAC value 0x580011 when the result stays within 4095; otherwise it
        /// logs that the value is already corrected and stops without writing.
        /// </summary>
        private void ChangeDacValuesDpm()
        {
            uint[] parameterIds = { 0x5800 };
            uint[] needUpdate = { };
            try
            {
                /* Get needed parameters from sensor */
                mSensor.GetParameters(
                    parameterIds,
                    ParameterType.Default,
                    out System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<uint, byte>> failedParameters);

                SendFailedParameters(failedParameters);
                mVsxDoc.SetUnknownParameterDisabled();

                SendMessageToLayer(
                XmlMessageFactory.GetLogDataMsg(
                    LogMessageTypes.INFO,
                    "Changing DAC parameters",
                    string.Empty,
                    0,
                    "Getting DAC parameters successful"));

                System.Collections.Generic.SortedList<string, string> strings = mVsxDoc.ParameterDataToControlStrings(parameterIds, ParameterType.Default);
                int dac = int.Parse(strings["0x580011"]);

                // Example: 2047 becomes 4094 and is written; 2048 would give 4096, so the method
                // logs and returns.
                if ((dac * 2) <= 4095)
                {
                    strings["0x580011"] = (dac * 2).ToString();
                }
                else
                {
                    SendMessageToLayer(
                        XmlMessageFactory.GetLogDataMsg(
                            LogMessageTypes.DEBUG,
                            "Changing DAC parameters",
                            string.Empty,
                            0,
                            "DAC parameter already corrected."));
                    return;
                }

                mVsxDoc.UpdateParameterFromDocument(strings, out parameterIds, out needUpdate);

                /* Set new data to sensor */
                mSensor.SetParameters(
                    parameterIds,
                    ParameterType.Default,
                    out failedParameters,
                    out byte[] exposureTime);

                SendFailedParameters(failedParameters);

                mSensor.GetParameters(
                    parameterIds,
                    ParameterType.Default,
                    out failedParameters);

                SendFailedParameters(failedParameters);
                mVsxDoc.SetUnknownParameterDisabled();
                /* Update VSX-Document with new sensor data */
                mVsxDoc.UpdateDocumentFromParameter(parameterIds, needUpdate);
                // The refreshed strings supply the new value in the log; dac keeps the value read
                // before the write.
                strings = mVsxDoc.ParameterDataToControlStrings(parameterIds, ParameterType.Default);

                /* Send AllData */
                this.SendMessageToLayer(
                        XmlMessageFactory.GetAllDataReply(
                        Modifiers.DEBUG.ToString(),
                        mVsxDoc.InnerXml));
                this.SendMessageToLayer(
                    XmlMessageFactory.GetLogDataMsg(
                        LogMessageTypes.INFO,
                        "Changing DAC parameter",
                        string.Empty,
                        0,
                        string.Format("Changed value 0x580011 from {0} to {1}", dac, strings["0x580011"])));


                this.SendMessageToLayer(
                XmlMessageFactory.GetLogDataMsg(
                    LogMessageTypes.INFO,
                    "Changing DAC parameters",
                    string.Empty,
                    0,
                    "Saving new data on device..."));

                SaveData();

                this.SendMessageToLayer(
                    XmlMessageFactory.GetLogDataMsg(
                    LogMessageTypes.INFO,
                    "Changing DAC parameters",
                    string.Empty,
                    0,
                    "...successful"));
            }
            catch (SensorException ex)
            {
                this.SendMessageToLayer(
                    XmlMessageFactory.GetLogDataMsg(
                        LogMessageTypes.ERROR,
                        "Changing DAC parameters",
                        string.Empty,
                        0,
                        "Changing DAC parameters failed"));
                throw new SensorException(ex.ErrorId, ex.Message);
            }
        }

        /* Read current exposure time */
        private void GetExposureTime()
        {
            // Only this ID is read. Unlike the change routines there is no try/catch, so a
            // SensorException reaches the caller of Parse without an error log.
            uint[] parameterIds = { 0x6A00 };
            uint[] needUpdate = { };

            mSensor.GetParameters(
                parameterIds,
                ParameterType.Default,
                out System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<uint, byte>> failedParameters);

            SendFailedParameters(failedParameters);

            // Copies the freshly read value into the document before the node is looked up, so the
            // reply carries the sensor's current value.
            mVsxDoc.UpdateDocumentFromParameter(parameterIds, needUpdate);

            XmlDocument xmlDoc = mVsxDoc.GetParameter("General", "0x6A0001");

            // Sends only this one parameter node as a single data reply, rather than the whole
            // document as the change routines do.
            SendMessageToLayer(XmlMessageFactory.GetSingleDataReply(xmlDoc.InnerXml));
        }

        #endregion

        #region Interface implementations
        /// <summary>
        /// Empty, since the class holds no state of its own to release.
        /// </summary>
        public override void DestroyProcessor()
        {
        }
        #endregion
    }
}
