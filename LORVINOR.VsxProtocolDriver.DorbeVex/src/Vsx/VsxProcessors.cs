/*
 * Handles two kinds of XML requests for the sensor, each through one shared processor instance.
 * Parse loads the request buffer as XML and reads control ids and values with GetControlsFromXml.
 * It turns them into parameter ids through mVsxDoc.UpdateParameterFromDocument, writes them with
 * mSensor.SetParameters and reports through SendMessageToLayer. AdjustProcessor runs a calibration
 * spread over several requests, keeping progress in _firstRunDone and throwing SensorException to
 * signal status changes. CommandProcessor writes a command value and, for 255, runs a fixed reset
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using LORVINOR.VsxProtocolDriver.DorbeVex.Data;
using System.Threading;
using System.IO;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    #region AdjustProcessor

    internal sealed class AdjustProcessor : XmlProcessor
    {
        #region fields

        /// <summary>
        /// Because there is one shared instance, _firstRunDone persists between Parse calls and is
        /// shared by every caller.
        /// </summary>
        internal static AdjustProcessor Instance = new AdjustProcessor();
        bool _firstRunDone = false;
        #endregion

        #region methods

        #region public
        /// <summary>
        /// The message must contain control 0xF80001, since the SortedList indexer throws
        /// KeyNotFoundException when it is missing. A value ending in 1 starts a calibration. A
        /// value ending in 2 measures a distance: the first such request after a start measures the
        /// first distance, and the next one the second.
        /// </summary>
        public override void Parse(byte[] buffer)
        {
            // Starts from the document's current values for id 0xF800, so only the 0xF80001 entry
            // taken from the message changes and every other entry is written back as it was.
            UInt32[] recvIds = new UInt32[] { 0xF800 };
            UInt32[] recvIdsFB = new UInt32[] { };
            Byte[] dataTmp;

            List<KeyValuePair<UInt32, Byte>> failed;

            // reading parameters from sensor
            SortedList<string, string> docParams = mVsxDoc.ParameterDataToControlStrings(recvIds, ParameterType.Default);

            // reading new parameters from message
            Stream stream = new MemoryStream(buffer);
            XmlDocument doc = new XmlDocument();
            doc.Load(stream);
            XPathNavigator nav = doc.CreateNavigator();
            SortedList<string, string> docParamsTMP = GetControlsFromXml(nav, true, true);

            // filtering out parameters, which are not to be calibrated
            docParams["0xF80001"] = docParamsTMP["0xF80001"]; // replace old parameters with new from message

            // processing command
            mVsxDoc.UpdateParameterFromDocument(docParams, out recvIds, out recvIdsFB);
            mSensor.SetParameters(recvIds, ParameterType.Default, out failed, out dataTmp);

            // When this first write reports any failed parameter, nothing is sent back at all; the
            // same holds for a value ending in neither 1 nor 2.
            if (failed.Count == 0)
            {
                // Value 1 acknowledges the request, resets progress to the first distance and then
                // throws Busy, so the caller handles the busy state instead of a normal return.
                if (docParamsTMP["0xF80001"].EndsWith("1"))
                {
                    // sending generic reply
                    SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.Adjust.ToString(), Modifiers.Success.ToString()));

                    // sending informative message
                    SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Info, "Sensor calibration", string.Empty, 0, "Starting sensor calibration..."));

                    // first run sets the flag to false
                    _firstRunDone = false;

                    // sending sensor busy message
                    throw new SensorException(SensorErrors.Busy, "");
                }
                else if (docParamsTMP["0xF80001"].EndsWith("2"))
                {
                    // sending informative message
                    SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Info, "Sensor calibration", string.Empty, 0, "Reading " + (_firstRunDone ? "second" : "first") + " distance..."));

                    // first measurement
                    docParams["0xF80001"] = "3";
                    // The control is rewritten to 3 for the measurement itself.
                    mVsxDoc.UpdateParameterFromDocument(docParams, out recvIds, out recvIdsFB);
                    // try calibrating for some seconds
                    int timeout = 0;
                    // Retries once per second until a write has no failed parameters or 30
                    // attempts are done. The sleep also follows a successful attempt, so each
                    // measurement takes at least one second. Only a run that succeeds within the
                    // first 29 attempts takes the success branch.
                    do
                    {
                        mSensor.SetParameters(recvIds, ParameterType.Default, out failed, out dataTmp);
                        timeout++;
                        Thread.Sleep(1000);
                    } while (timeout < 30 && failed.Count > 0);

                    if (timeout < 30)
                    {
                        SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Success, "Sensor calibration", string.Empty, 0, "...successful"));

                        // After the first distance the method throws CalibrationStatus1 and stops,
                        // so the next value-2 request reaches the code below for the second
                        // distance.
                        if (!_firstRunDone)
                        {
                            _firstRunDone = true;
                            // throw an exception to change sensor status - next measurement will be the other distance
                            throw new SensorException(SensorErrors.CalibrationStatus1, "");
                        }

                        // sending message to test if calibration is valid
                        SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Info, "Sensor calibration", string.Empty, 0, "Check both distances..."));
                        // Value 5 checks both distances, then value 4 calculates the calibration;
                        // each step runs only if the write before it had no failures.
                        docParams["0xF80001"] = "5";

                        mVsxDoc.UpdateParameterFromDocument(docParams, out recvIds, out recvIdsFB);
                        mSensor.SetParameters(recvIds, ParameterType.Default, out failed, out dataTmp);

                        if (failed.Count == 0)
                        {
                            SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Success, "Sensor calibration", string.Empty, 0, "...successful"));

                            SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Info, "Sensor calibration", string.Empty, 0, "Calculate calibration..."));
                            docParams["0xF80001"] = "4";
                            mVsxDoc.UpdateParameterFromDocument(docParams, out recvIds, out recvIdsFB);
                            mSensor.SetParameters(recvIds, ParameterType.Default, out failed, out dataTmp);

                            if (failed.Count == 0)
                            {
                                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Success, "Sensor calibration", string.Empty, 0, "...successful"));

                                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Info, "Sensor calibration", string.Empty, 0, "Refreshing parameters..."));
                                // After the calculation, every parameter is read back from the
                                // sensor and the document is refreshed. The whole document is then
                                // sent as a GetAllData reply, and the data is saved on the device.
                                mDAO.GetAllParameterIds(out recvIds, out recvIdsFB);
                                mSensor.GetParameters(recvIds, ParameterType.Default, out failed);

                                // sending message, that calibration was successful
                                SendFailedParameters(failed);
                                mVsxDoc.UpdateDocumentFromParameter(recvIds, new UInt32[] { });
                                SendMessageToLayer(XmlMessageFactory.GetAllDataReply(Modifiers.GetAllData.ToString(), mVsxDoc.InnerXml));
                                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Info, "Sensor calibration", string.Empty, 0, "...done"));
                                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Info, "Sensor calibration", string.Empty, 0, "Saving new data on device..."));
                                SaveData();
                                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Info, "Sensor calibration", string.Empty, 0, "...done"));
                                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Success, "Sensor calibration", string.Empty, 0, "Sensor calibration finished successfully"));
                            }
                            else
                            {
                                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Failed, "Sensor calibration", string.Empty, 0, "...failed"));
                            }
                        }
                        else
                        {
                            SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Failed, "Sensor calibration", string.Empty, 0, "...failed"));
                        }
                    }
                    else
                    {
                        SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Failed, "Sensor calibration", string.Empty, 0, "...failed"));
                    }
                }
            }
        }


        public override void DestroyProcessor() { }

        #endregion
        #endregion
    }

    #endregion

    #region CommandProcessor

    internal sealed class CommandProcessor : XmlProcessor
    {
        #region fields

        internal static CommandProcessor Instance = new CommandProcessor();

        #endregion

        #region methods

        #region public
        /// <summary>
        /// SortedList orders by key, so Values[0] is the value of the smallest control id. Only
        /// that value decides between the reset sequence and a plain write, and only the exact
        /// string 255 selects the reset.
        /// </summary>
        public override void Parse(byte[] buffer)
        {
            UInt32[] recvIds, recvIdsFB;
            Byte[] dataTmp;

            Stream stream = new MemoryStream(buffer);
            XmlDocument doc = new XmlDocument();
            doc.Load(stream);
            XPathNavigator nav = doc.CreateNavigator();

            // getting Id and values
            SortedList<string, string> docParams = new SortedList<string, string>();
            docParams = GetControlsFromXml(nav, true, true);

            List<KeyValuePair<UInt32, Byte>> failed;

            // resetting sensor
            if (docParams.Count > 0 && docParams.Values[0] == "255")
            {
                // The reset writes 16, 17 and 18 to control 0xF30001 and then 16 to 0xF60001, each
                // in its own write followed by a 1.5 second pause. Failures are reported but do
                // not stop the sequence.
                docParams["0xF30001"] = "16";
                mVsxDoc.UpdateParameterFromDocument(docParams, out recvIds, out recvIdsFB);
                mSensor.SetParameters(recvIds, ParameterType.Default, out failed, out dataTmp);
                SendFailedParameters(failed);
                Thread.Sleep(1500);
                docParams["0xF30001"] = "17";
                mVsxDoc.UpdateParameterFromDocument(docParams, out recvIds, out recvIdsFB);
                mSensor.SetParameters(recvIds, ParameterType.Default, out failed, out dataTmp);
                SendFailedParameters(failed);
                Thread.Sleep(1500);
                docParams["0xF30001"] = "18";
                mVsxDoc.UpdateParameterFromDocument(docParams, out recvIds, out recvIdsFB);
                mSensor.SetParameters(recvIds, ParameterType.Default, out failed, out dataTmp);
                SendFailedParameters(failed);
                Thread.Sleep(1500);
                docParams.Clear();
                docParams.Add("0xF60001", "16");
                mVsxDoc.UpdateParameterFromDocument(docParams, out recvIds, out recvIdsFB);
                mSensor.SetParameters(recvIds, ParameterType.Default, out failed, out dataTmp);
                SendFailedParameters(failed);
                Thread.Sleep(1500);
                // For these interfaces an extra write of 16 to 0xF000F1 goes through the fieldbus
                // id list recvIdsFB with ParameterType.Fieldbus, and the sensor is then put into
                // parameter mode.
                if (mSensor.mInterface == InterfaceEnum.PROFINET ||
                    mSensor.mInterface == InterfaceEnum.ETHERNETIPIO ||
                    mSensor.mInterface == InterfaceEnum.ECATCOE ||
                    mSensor.mInterface == InterfaceEnum.MODBUSTCP ||
                    mSensor.mInterface == InterfaceEnum.FIELDBUS)
                {
                    docParams.Clear();
                    docParams.Add("0xF000F1", "16");
                    mVsxDoc.UpdateParameterFromDocument(docParams, out recvIds, out recvIdsFB);
                    mSensor.SetParameters(recvIdsFB, ParameterType.Fieldbus, out failed, out dataTmp);
                    SendFailedParameters(failed);
                    Thread.Sleep(1500);
                    mSensor.ChangeSensorStatus(PxV_Sensor.SensorStatus.parameterModus);
                }
            }
            else
            {
                // processing command
                mVsxDoc.UpdateParameterFromDocument(docParams, out recvIds, out recvIdsFB);
                // A plain command is written once, with failures reported and a 1.5 second pause
                // before the reply.
                mSensor.SetParameters(recvIds, ParameterType.Default, out failed, out dataTmp);
                SendFailedParameters(failed);
                Thread.Sleep(1500);
            }

            // sending answer
            if (docParams.Count > 0)
            {
                // After a reset, docParams holds only the last control written, with value 16, so
                // the reply check sees 16 rather than 255.
                int tmpCommand = -1;
                int.TryParse(docParams.Values[0], out tmpCommand);
                // The mask keeps only bits 0 and 4, so tmpModifier is 0, 1, 16 or 17 and a reply
                // goes out whenever bit 4 is set. For example, 18 gives 16 and replies, 2 gives 0
                // and does not, and 255 gives 17 and replies. A value that fails to parse leaves
                // tmpCommand at 0, so nothing is sent.
                int tmpModifier = tmpCommand & 0x11; // is there an modifier set? 
                if ((tmpModifier >= 16 && tmpModifier <= 19) || // Request
                    tmpModifier == 255
                    )
                {
                    SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.Command.ToString(), Modifiers.Command.ToString()));
                }
            }
        }


        public override void DestroyProcessor() { }

        #endregion
        #endregion
    }

    #endregion
}
