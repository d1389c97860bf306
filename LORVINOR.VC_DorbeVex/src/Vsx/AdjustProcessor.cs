/*
 * Runs a multi-step sensor calibration driven by the value of parameter 0xF80001 in each incoming
 * XML request. A value ending in 1 starts the procedure and a value ending in 2 takes a distance
 * reading. The first reading ends the call with an exception, while the second goes on to check
 * both distances, calculate, reload every parameter and save. Progress goes to the layer as log
 * messages, and some outcomes reach the caller as a thrown SensorException. The single shared
 * instance remembers between calls whether the first distance has been read.
 */
using LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.VC_DorbeVex.Communication;
using LORVINOR.Types;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.XPath;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    internal sealed class AdjustProcessor : XmlProcessor
    {
        #region Singleton
        internal static AdjustProcessor Instance = new AdjustProcessor();
        #endregion Singleton

        /// <summary>
        /// Set after the first successful reading and cleared when a new calibration starts, so the
        /// next value ending in 2 takes the second-reading path.
        /// </summary>
        private bool _firstRunDone = false;

        public override void Parse(byte[] buffer)
        {
            uint[] ids = { 0xF800 };

            uint[] requestIds = new uint[0];
            byte[] notUsed;
            List<KeyValuePair<uint, byte>> notFound;

            // Current values of the 0xF800 group. Only the setup command value is replaced below,
            // so the other values are written back as they were.
            SortedList<string, string> parameters = mVsxDoc.ParameterDataToControlStrings(ids, ParameterType.Default);

            MemoryStream ms = new MemoryStream(buffer);
            XmlDocument writeDocument = new XmlDocument();
            writeDocument.XmlResolver = null;
            writeDocument.Load(ms);
            XPathNavigator writeNavigator = writeDocument.CreateNavigator();

            //Create sorted list of parameters with channel as key
            SortedList<string, string> xmlParameters = GetControlsFromXml(writeNavigator, true, true);

            //only change SETUP_COMMAND value
            parameters["0xF80001"] = xmlParameters["0xF80001"];

            // The indexer read above throws KeyNotFoundException if the request has no 0xF80001
            // control. This call overwrites ids with the parameters to write.
            mVsxDoc.UpdateParameterFromDocument(parameters, out ids, out requestIds);
            mSensor.SetParameters(ids, ParameterType.Default, out notFound, out notUsed);

            // If any parameter could not be written, nothing else happens and no message is sent.
            // Only the last character is tested, so "1" and "21" both start a calibration.
            if (notFound.Count == 0)
            {
                if (xmlParameters["0xF80001"].EndsWith("1"))
                {
                    this.SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.REASSIGNIPADDRESS.ToString(), Results.OK.ToString()));
                    this.SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Progress, "Sensor calibration", string.Empty, 0, "Starting sensor calibration..."));
                    this._firstRunDone = false;
                    // The exception ends Parse and carries the start state to the caller after the
                    // reply and log message have been sent.
                    throw new SensorException(SensorErrors.STARTFACTORYRESETINPROGRESS, "");
                }
                else if (xmlParameters["0xF80001"].EndsWith("2"))
                {
                    this.SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Progress, "Sensor calibration", string.Empty, 0, string.Format("Reading {0} distance...", this._firstRunDone ? "second" : "first")));
                    // Command value 3 is written in place of the requested 2, and the write is
                    // retried until the sensor accepts it.
                    parameters["0xF80001"] = "3";
                    mVsxDoc.UpdateParameterFromDocument(parameters, out ids, out requestIds);
                    int counter = 0;

                    // Each attempt is followed by a one-second pause. The loop ends once notFound
                    // is empty or after the 30th attempt, and the counter test below decides the
                    // outcome.
                    do
                    {
                        mSensor.SetParameters(ids, ParameterType.Default, out notFound, out notUsed);
                        counter++;
                        Thread.Sleep(1000);
                    }
                    while (counter < 30 && notFound.Count > 0);

                    if (counter < 30)
                    {

                        this.SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Success, "Sensor calibration", string.Empty, 0, "...successful"));
                        if (!this._firstRunDone)
                        {
                            this._firstRunDone = true;
                            // After the first reading the call ends here, and the flag now routes
                            // the next value ending in 2 to the second-reading path.
                            throw new SensorException(SensorErrors.ADJUSTMENTRESETSAVED, "");
                        }
                        else
                        {
                            this.SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Progress, "Sensor calibration", string.Empty, 0, "Check both distances..."));
                            // Command 5 is written for the check and then command 4 for the
                            // calculation. A rejected write at either step only logs a failure and
                            // leaves _firstRunDone set.
                            parameters["0xF80001"] = "5";
                            mVsxDoc.UpdateParameterFromDocument(parameters, out ids, out requestIds);
                            mSensor.SetParameters(ids, ParameterType.Default, out notFound, out notUsed);
                            if (notFound.Count == 0)
                            {
                                this.SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Success, "Sensor calibration", string.Empty, 0, "...successful"));
                                this.SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Progress, "Sensor calibration", string.Empty, 0, "Calculate calibration..."));
                                parameters["0xF80001"] = "4";
                                mVsxDoc.UpdateParameterFromDocument(parameters, out ids, out requestIds);
                                mSensor.SetParameters(ids, ParameterType.Default, out notFound, out notUsed);

                                if (notFound.Count == 0)
                                {
                                    this.SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Success, "Sensor calibration", string.Empty, 0, "...successful"));
                                    //Refresh parameters
                                    this.SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Progress, "Sensor calibration", string.Empty, 0, "Refreshing parameters..."));
                                    // All parameters are read back and the whole document is sent
                                    // as a GETALL reply, so the caller sees the values that result
                                    // from the calculation. Parameters that could not be read are
                                    // reported first.
                                    mDAO.GetAllParameterIds(out ids, out requestIds);
                                    mSensor.GetParameters(ids, ParameterType.Default, out notFound);
                                    SendFailedParameters(notFound);
                                    mVsxDoc.UpdateDocumentFromParameter(ids, new uint[0]);
                                    this.SendMessageToLayer(XmlMessageFactory.GetAllDataReply(Modifiers.GETALL.ToString(), mVsxDoc.InnerXml));
                                    this.SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Progress, "Sensor calibration", string.Empty, 0, "...done"));
                                    //save data
                                    this.SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Progress, "Sensor calibration", string.Empty, 0, "Saving new data on device..."));
                                    // Reached only when the calculation write was accepted and the
                                    // parameters were reloaded.
                                    SaveData();
                                    this.SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Progress, "Sensor calibration", string.Empty, 0, "...done"));
                                    this.SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Success, "Sensor calibration", string.Empty, 0, "Sensor calibration finished successfully"));
                                }
                                else
                                {
                                    this.SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Error, "Sensor calibration", string.Empty, 0, "...failed"));
                                }
                            }
                            else
                            {
                                this.SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Error, "Sensor calibration", string.Empty, 0, "...failed"));
                            }
                        }
                    }
                    else
                    {
                        this.SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Error, "Sensor calibration", string.Empty, 0, "...failed"));
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing, so _firstRunDone survives a destroy of the processor.
        /// </summary>
        public override void DestroyProcessor()
        {

        }
    }
}
