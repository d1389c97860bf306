using LORVINOR.VC_DorbeVex.Communication;
using LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.Types;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Xml;
using System.Data;


namespace LORVINOR.VC_DorbeVex.Vsx
{
    /// <summary>
    /// Singleton that runs at most one background measurement loop at a time and forwards its
    /// results to the layer. mThreadRunning is the loop condition and, together with the liveness of
    /// the previous thread, the start guard, so each start case must set it before starting the
    /// thread, and stop paths only clear it.
    /// </summary>
    internal sealed class MeasurementWorker : XmlProcessor
    {
        #region private vars
        /// <summary>
        /// Cleared by stop requests, DestroyProcessor, a SensorException, or a worker ending the
        /// loop. The thread notices this only at its next loop check, after finishing its current
        /// pass.
        /// </summary>
        private bool mThreadRunning = false;        // shows if the worker thread is finished (true if it's running)
        private Thread mWorkerThread;               // thread, who should be created to handle the measureing

        private string _formatXValue = string.Empty;
        private string _formatYValue = string.Empty;
        #endregion // private vars

        #region internal enum RequestType
        /// <summary>
        /// the kind of measurement the worker thread processes
        /// </summary>
        private enum RequestType
        {
            PCV,
            PCV_LS_221,
            PXV_SIL,
            PGV,
            SHARPNESS,
            COUNTER,
            SR
        }
        #endregion // internal enum RequestType

        #region internal static MeasurementWorker Instance
        /// <summary>
        /// the initialized measurement instance
        /// </summary>
        internal static MeasurementWorker Instance = new MeasurementWorker();
        #endregion // internal static MeasurementWorker Instance


        #region methods from XmlProcessor
        /// <summary>
        /// Stop the measure thread;
        /// </summary>
        public void StoppMeasurement()
        {
            // Clearing the flag neither joins nor aborts the thread. The buttons are re-enabled by
            // the thread's own finally block.
            if (mThreadRunning)
                mThreadRunning = false;
        } // StoppMeasurement()

        /// <summary>
        /// we stop the measure process
        /// </summary>
        public override void DestroyProcessor()
        {
            StoppMeasurement();
        } // DestroyProcessor()



        /// <summary>
        /// we try to find all features and processing them
        /// </summary>
        /// <param name="data">the xml stream data</param>
        public override void Parse(byte[] data)
        {
             // we create the document and load it form the xml stream string
            XmlDocument dataDoc = new XmlDocument();
            // Decoding follows the runtime's Encoding.Default, so how non-ASCII content is read
            // depends on the platform the plugin runs on.
            dataDoc.LoadXml(Encoding.Default.GetString(data));

            // select the root node
            XmlNode root = dataDoc.SelectSingleNode("//PARAMETER");

            // select the modifier attribute of the main feature node
            XmlAttributeCollection attrs = root.Attributes;

            // get the fenture id for a much nicer processing
            // now process the id
            string modifyValue = attrs[Attributes.Id.ToString()].Value;
            // Zero is only a placeholder. Both values are overwritten from the stored parameters
            // or the request before use.
            int laneValue = 0;
            int colorValue = 0;
                    
            #region fb1-measurement
                // get the feature id and process the corresponding method
            switch (modifyValue)
            {
                // Lane and color are read from the stored Measurement parameters and pushed to the
                // sensor before the running check. A repeated start while measuring still
                // reapplies them but starts no second thread.
                case "PgvStartRequest":
                    {
                        // Int32.Parse throws on a non-numeric stored value. The exception leaves
                        // Parse before any thread is started or any button is locked.
                        laneValue = Int32.Parse(XmlProcessor.mVsxDoc.GetParameterAttributeValue("Measurement",
                                                "PgvLaneSelection",
                                                Attributes.CurrentValue.ToString()));

                        colorValue = Int32.Parse(XmlProcessor.mVsxDoc.GetParameterAttributeValue("Measurement",
                                                 "PgvColorSelection",
                                                Attributes.CurrentValue.ToString()));
                        // the pgv must be at first a lane and a color to select
                        selectLane(laneValue);
                        selectColor(colorValue);


                        // if a thread is already running, we do nothing (or wa want to stop?)
                        if (mThreadRunning || (mWorkerThread != null && mWorkerThread.IsAlive))
                            return;

                        // create the template xml string for the upcoming results
                        PgvMeasurementWorker.Parse(modifyValue, data, mVsxDoc, colorValue);

                        // now disable the buttons
                        sendStartStopEnableCommand(false);

                        // say, the thread is working
                        mThreadRunning = true;


                        // creat the thread and running it
                        mWorkerThread = new Thread(delegate()
                        {
                            DoMeasurement(RequestType.PGV);
                        });
                        mWorkerThread.Name = "VSX-Plugin-Messurement";
                        mWorkerThread.Start();

                        break;

                    }
                // The worker is chosen by sensor type: an exact "PCV LS221" match first, then a
                // "PXV SIL" or "PGV SIL" prefix, otherwise the plain PCV worker.
                case "PcvStartRequest":
                    {
                        // if a thread is already running, we do nothing (or wa want to stop?)
                        if (mThreadRunning || (mWorkerThread != null && mWorkerThread.IsAlive))
                            return;

                        // select the right instance
                        if (TheSensor.Instance.Sensortype == "PCV LS221")
                        {
                            // create the template xml string for the upcoming results
                            PcvLlsMeasurementWorker.Parse(modifyValue, data, mVsxDoc);

                            // creat the thread and running it
                            mWorkerThread = new Thread(delegate()
                            {
                                DoMeasurement(RequestType.PCV_LS_221);
                            });
                        }
                        else if (TheSensor.Instance.Sensortype.StartsWith("PXV SIL") || TheSensor.Instance.Sensortype.StartsWith("PGV SIL"))
                        {
                            // create the template xml string for the upcoming results
                            PxvSilMeasurementWorker.Parse(modifyValue, data, mVsxDoc);

                            // creat the thread and running it
                            mWorkerThread = new Thread(delegate()
                            {
                                DoMeasurement(RequestType.PXV_SIL);
                            });
                        }
                        else
                        {
                            // create the template xml string for the upcoming results
                            PcvMeasurementWorker.Parse(modifyValue, data, mVsxDoc);

                            // creat the thread and running it
                            mWorkerThread = new Thread(delegate()
                            {
                                DoMeasurement(RequestType.PCV);
                            });
                        }


                        // now disable the buttons
                        sendStartStopEnableCommand(false);

                        // say, the thread is working
                        mThreadRunning = true;

                        // prepare an run the thread to measure the results
                        mWorkerThread.Name = "VSX-Plugin-Messurement";
                        // Buttons are locked and the flag is set before Start. This way the
                        // thread's first while check sees true, and the re-enable from its finally
                        // block always follows the lock message.
                        mWorkerThread.Start();

                        break;

                    }
                // Sharpness needs no result template, so the thread is started directly.
                case "StartSharpness":
                    {
                        // if a thread is already running, we do nothing (or wa want to stop?)
                        if (mThreadRunning || (mWorkerThread != null && mWorkerThread.IsAlive))
                            return;


                        // creat the thread and running it
                        mWorkerThread = new Thread(delegate()
                        {
                            DoMeasurement(RequestType.SHARPNESS);
                        });


                        // now disable the buttons
                        sendStartStopEnableCommand(false);

                        // say, the thread is working
                        mThreadRunning = true;

                        // prepare an run the thread to measure the results
                        mWorkerThread.Name = "VSX-Plugin-Messurement";
                        mWorkerThread.Start();

                        break;

                    }
                // Counter measurement also needs no template. Its worker never ends the loop
                // itself, so it runs until a stop request.
                case "StartGetCounter":
                    {

                        // if a thread is already running, we do nothing (or wa want to stop?)
                        if (mThreadRunning || (mWorkerThread != null && mWorkerThread.IsAlive))
                            return;


                        // creat the thread and running it
                        mWorkerThread = new Thread(delegate()
                        {
                            DoMeasurement(RequestType.COUNTER);
                        });


                        // now disable the buttons
                        sendStartStopEnableCommand(false);

                        // say, the thread is working
                        mThreadRunning = true;

                        // prepare an run the thread to measure the results
                        mWorkerThread.Name = "VSX-Plugin-Messurement";
                        mWorkerThread.Start();

                        break;

                    }
                // The SR template is prepared from the VSX document only, regardless of sensor
                // type.
                case "SrStartRequest":
                    {
                        // if a thread is already running, we do nothing (or wa want to stop?)
                        if (mThreadRunning || (mWorkerThread != null && mWorkerThread.IsAlive))
                            return;

                        // select the right instance
                        SrResultWorker.Parse(mVsxDoc);

                        // creat the thread and running it
                        mWorkerThread = new Thread(delegate()
                        {
                            DoMeasurement(RequestType.SR);
                        });

                        // now disable the buttons
                        sendStartStopEnableCommand(false);

                        // say, the thread is working
                        mThreadRunning = true;

                        // prepare an run the thread to measure the results
                        mWorkerThread.Name = "VSX-Plugin-Messurement";
                        mWorkerThread.Start();

                        break;

                    }
                // Any of these ids ends whichever measurement is running, not only the matching
                // type. Nothing waits for the thread; it finishes its pass, re-enables the buttons
                // and destroys itself.
                case "PgvStopRequest":
                case "PcvStopRequest":
                case "StopSharpness":
                case "StopGetCounter":
                case "SrStopRequest":
                    {
                        // we just stop the measuring process, if it's running
                        mThreadRunning = false;


                        break;

                    }

                // The counters of all listed measurement workers are reset. Then the three PxV-SIL
                // fault and size values are sent as zero so the display matches. Features the DAO
                // does not return are skipped.
                case "PcvResetCounter":
                    {
                        // reset the data processing first
                        PgvMeasurementWorker.ResetCounter();
                        PcvMeasurementWorker.ResetCounter();
                        PcvLlsMeasurementWorker.ResetCounter();
                        PxvSilMeasurementWorker.ResetCounter();
                        SharpnessWorker.ResetCounter();

                        // CloneNode(false) copies the element with its attributes but without
                        // children, so the message holds only the features appended below.
                        XmlNode message = XmlProcessor.mDAO.GetMeasurementConfiguration().CloneNode(false);

                        // now create the message to set up the used labels on the gui and send it to the layer
                        XmlElement feature = XmlProcessor.mDAO.GetMeasurement((PxvSilMeasurement.Px_Fault).ToString())?.CloneNode(false) as XmlElement;
                        if (feature != null)
                        {
                            feature.Attributes[Attributes.CurrentValue.ToString()].Value = "0";
                            message.AppendChild(feature);
                        }

                        feature = XmlProcessor.mDAO.GetMeasurement((PxvSilMeasurement.Min_Px_Size).ToString())?.CloneNode(false) as XmlElement;
                        if (feature != null)
                        {
                            feature.Attributes[Attributes.CurrentValue.ToString()].Value = "0";
                            message.AppendChild(feature);
                        }

                        feature = XmlProcessor.mDAO.GetMeasurement((PxvSilMeasurement.Max_Px_Size).ToString())?.CloneNode(false) as XmlElement;
                        if (feature != null)
                        {
                            feature.Attributes[Attributes.CurrentValue.ToString()].Value = "0";
                            message.AppendChild(feature);
                        }

                        // this is very important. We also need the sensor node for talking with the
                        // vsxlayer, because this is the way, the vsxlayer knows, which sensor the message
                        // has for.
                        XmlNode commonSensorNode = mVsxDoc.GetSensorNode();
                        // Nothing is sent when there is no sensor node or when none of the three
                        // features was found.
                        if (commonSensorNode != null && 0 != message.ChildNodes.Count)
                        {
                            SendMessageToLayer(XmlMessageFactory.GetMeasurementMsg(commonSensorNode, message));
                        }
                        else
                        {
                            break;
                        }
                       
                        break;
                    }

                // The new lane is stored as the current parameter value, so the next PGV start
                // reads it back. It is also applied to the sensor right away.
                case "PgvLaneSelection":
                    {
                        // clear the graph and draw a new graph to select the right line
                        attrs = root.Attributes;
                        laneValue = Int32.Parse(attrs[Attributes.CurrentValue.ToString()].Value);

                        // update the parameter now to the right value
                        XmlProcessor.mVsxDoc.SetParameterAttributeValue("Measurement",
                                                                        "PgvLaneSelection",
                                                                        Attributes.CurrentValue.ToString(),
                                                                        attrs[Attributes.CurrentValue.ToString()].Value);
                        // now change the lane
                        selectLane(laneValue);
                        break;
                    }

                // The PGV result template is rebuilt for the new color before the value is stored
                // and sent to the sensor.
                case "PgvColorSelection":
                    {
                        // clear the graph and draw a new graph to select the right line
                        attrs = root.Attributes;
                        colorValue = Int32.Parse(attrs[Attributes.CurrentValue.ToString()].Value);

                        // clear the last seperators
                        PgvMeasurementWorker.Parse(modifyValue, data, mVsxDoc, colorValue);
                        mVsxDoc.SetParameterAttributeValue("Measurement",
                                                           "PgvColorSelection",
                                                           Attributes.CurrentValue.ToString(),
                                                           attrs[Attributes.CurrentValue.ToString()].Value);

                        // now change the color
                        selectColor(colorValue);
                        break;
                    }

                // SharpnessMaximum must exist in the DAO, otherwise CloneNode throws
                // NullReferenceException. It is sent with current and default value 0 and minimum
                // 1.
                case "ResetMaximum":
                    {
                        XmlNode message = mDAO.GetSharpnessConfiguration().CloneNode(false);

                        XmlElement feature = mDAO.GetSharpness((Sharpness.SharpnessMaximum).ToString()).CloneNode(false) as XmlElement;
                        feature.Attributes[Attributes.DefaultValue.ToString()].Value = "0";
                        feature.Attributes[Attributes.MinValue.ToString()].Value = "1";
                        feature.Attributes[Attributes.CurrentValue.ToString()].Value = "0";
                        message.AppendChild(feature);

                        XmlNode commonSensorNode = mVsxDoc.GetSensorNode();
                        if (null != commonSensorNode)
                        {
                            SendMessageToLayer(XmlMessageFactory.GetMeasurementMsg(commonSensorNode, message));
                        }

                        break;
                    }
            }
            #endregion // fb1-measurement
        } // Parse()
        #endregion // methods from XmlProcessor



        #region private void DoMeasurement()
        /// <summary>
        /// to do the measurement process, we need an own worker, who fetch and process the data and create the vsxengine answers
        /// </summary>
        private void DoMeasurement(RequestType type)
        {
            // we try to catch all kind of errors
            try
            {
                // now we read the measured values as long as they become valid
                do
                {
                    // create a template xml string with the measured values
                    XmlNode resultMessage = null;

                    // Storage for the graph information
                    List<XmlNode> drawMessages = new List<XmlNode>();

                    // A worker that sets this to false ends the loop after the current pass. Left
                    // true, the loop repeats until a stop request.
                    bool isSingleMeasurement = true;

                    // On an invalid reading nothing is sent and the flag is not updated. continue
                    // in a do-while jumps to the while condition, so the loop retries every 200 ms
                    // until the reading is valid or the loop is stopped.
                    bool isValid = false;

                    // After a SensorException, whatever result was already built is still sent,
                    // and then the loop ends. Any other exception is ignored and the loop goes on.
                    try
                    {
                        switch (type)
                        {
                            case RequestType.PCV_LS_221:
                                isValid = PcvLlsMeasurementWorker.GetMeasurement(mSensor, mDAO, ref resultMessage, ref drawMessages, ref isSingleMeasurement);
                                break;

                            case RequestType.PXV_SIL:
                                isValid = PxvSilMeasurementWorker.GetMeasurement(true, mSensor, mDAO, ref resultMessage, ref drawMessages, ref isSingleMeasurement);
                                break;

                            case RequestType.PGV:
                                isValid = PgvMeasurementWorker.GetMeasurement(mSensor, mDAO, mVsxDoc, ref resultMessage, ref drawMessages, ref isSingleMeasurement);
                                break;

                            case RequestType.PCV:
                                isValid = PcvMeasurementWorker.GetMeasurement(true, mSensor, mDAO, ref resultMessage, ref drawMessages, ref isSingleMeasurement);
                                break;

                            case RequestType.SR:
                                isValid = SrResultWorker.GetMeasurement(true, mSensor, mDAO, ref resultMessage, ref drawMessages, ref isSingleMeasurement);
                                break;

                            case RequestType.SHARPNESS:
                                isValid = SharpnessWorker.GetMeasurement(true, mSensor, mDAO, ref resultMessage, ref drawMessages, ref isSingleMeasurement);
                                break;

                            case RequestType.COUNTER:
                                isValid = CounterWorker.GetMeasurement(mSensor, mDAO, ref resultMessage);
                                break;

                            default:
                                break;
                        }

                        if (isValid == false)
                        {
                            Thread.Sleep(200);
                            continue;
                        }

                    }
                    catch (SensorException)
                    {
                        // on exception, we just shut down the process
                        mThreadRunning = false;
                    }

                        // some other exception, we don't know and do not care
                    catch (Exception)
                    {
                        // just igmore for the moment, should we better reset the worknig
                        // mechanic and sent an error message here (and shut down the work)?
                    }

                    // if we read something, we should create a message, that can understanded by vsx and vsxlayer
                    // so we must fetch the sensor node now
                    XmlNode commonSensorNode = mVsxDoc.GetSensorNode();
                    // Without a sensor node the layer cannot tell which sensor a message is for,
                    // so the loop stops. The finally block still re-enables the buttons.
                    if (commonSensorNode == null)
                        break;

                    if (null != resultMessage)
                    {
                        // Counter values go out as a result message, all other types as
                        // measurement messages.
                        if (type == RequestType.COUNTER)
                        {
                            SendMessageToLayer(XmlMessageFactory.GetResultMsg(commonSensorNode, resultMessage));
                        }
                        else
                        {
                            SendMessageToLayer(XmlMessageFactory.GetMeasurementMsg(commonSensorNode, resultMessage));
                        }
                    }

                    // Send Graph messages
                    foreach (XmlNode drawMessage in drawMessages)
                    {
                        SendMessageToLayer(XmlMessageFactory.GetDrawMsg(drawMessage));
                    }

                    // wait for the next iteration or the shut down for halt
                    Thread.Sleep(200);

                    // we set the threadRunning-variable in the case of a read shut down to get a stop on mechanism
                    mThreadRunning &= isSingleMeasurement;

                    // run this process, until the measuring is halted
                } while (mThreadRunning);


            }
            catch (ThreadAbortException)
            {
                // The finally block still runs, so the buttons are re-enabled and Destroy is
                // called on abort as well.
                return;
            }
            finally
            {
                // we reset the sensor stated to request mode now, after measuring
                if (type == RequestType.SHARPNESS)
                    mSensor.ChangeSensorStatus(PxV_Sensor.SensorStatus.requestModus);

                // we restart the buttons
                sendStartStopEnableCommand(true);

                // we destroy the own measure thread for the complete measuring process
                Destroy();
            }

        } // DoMeassurement()
        #endregion // private void DoMeasurement()

        /// <summary>
        /// show the estop-button as disabled
        /// </summary>
        /// <param name="enableStart">true, when we can switch the start button</param>
        private void sendStartStopEnableCommand(bool enableStart)
        {

            // Modifier letters are swapped per parameter. While measuring, parameters whose Id
            // contains "Stop" become writable (R to W) and all others read-only (W to R); enabling
            // does the reverse. Replace changes every occurrence of the letter in the modifier
            // string.
            XmlDocument measure = XmlProcessor.mVsxDoc.GetConfiguration("Measurement");
            foreach (XmlNode para in measure.SelectNodes("//PARAMETER"))
            {
                // we make the read-only
                if (para.Attributes[Attributes.Id.ToString()].Value.Contains("Stop"))
                {
                    if (enableStart)
                    {
                        para.Attributes[Attributes.Modifier.ToString()].Value = para.Attributes[Attributes.Modifier.ToString()].Value.Replace('W', 'R');
                    }
                    else
                    {
                        para.Attributes[Attributes.Modifier.ToString()].Value = para.Attributes[Attributes.Modifier.ToString()].Value.Replace('R', 'W');
                    }
                }
                else
                {
                    if (enableStart)
                    {
                        para.Attributes[Attributes.Modifier.ToString()].Value = para.Attributes[Attributes.Modifier.ToString()].Value.Replace('R', 'W');
                    }
                    else
                    {
                        para.Attributes[Attributes.Modifier.ToString()].Value = para.Attributes[Attributes.Modifier.ToString()].Value.Replace('W', 'R');
                    }
                }

            }

            // Version info is reloaded from the DAO on every call, so the read-only changes below
            // are never stored. A call with enableStart true therefore sends the DAO's unchanged
            // modifiers.
            XmlDocument versioninfo = new XmlDocument();

            versioninfo.LoadXml(XmlProcessor.mDAO.GetVersionXml());

            // Each of these feature ids must exist in the version XML. SelectSingleNode returns
            // null for a missing id, and the following line then throws NullReferenceException.
            if (!enableStart)
            {
                // Disable the save settings button
                XmlNode feature = versioninfo.SelectSingleNode("//FEATURE[@Id='" + Features.ParameterSave.ToString() + "']");
                feature.Attributes[Attributes.Modifier.ToString()].Value = feature.Attributes[Attributes.Modifier.ToString()].Value.Replace('W', 'R');

                // Disable Apply / SetToDefault buttons
                feature = versioninfo.SelectSingleNode("//FEATURE[@Id='" + Features.ResetToDefault.ToString() + "']");
                feature.Attributes[Attributes.Modifier.ToString()].Value = feature.Attributes[Attributes.Modifier.ToString()].Value.Replace('W', 'R');

                // Disable the Counter Save button
                feature = versioninfo.SelectSingleNode("//FEATURE[@Id='" + Features.SaveCounterQuality.ToString() + "']");
                feature.Attributes[Attributes.Modifier.ToString()].Value = feature.Attributes[Attributes.Modifier.ToString()].Value.Replace('W', 'R');

                // Disable the Counter Save button
                feature = versioninfo.SelectSingleNode("//FEATURE[@Id='" + Features.QW_1612_Save.ToString() + "']");
                feature.Attributes[Attributes.Modifier.ToString()].Value = feature.Attributes[Attributes.Modifier.ToString()].Value.Replace('W', 'R');

                // Disable the FallbackSave Button
                feature = versioninfo.SelectSingleNode("//FEATURE[@Id='" + Features.FallBackSave.ToString() + "']");
                feature.Attributes[Attributes.Modifier.ToString()].Value = feature.Attributes[Attributes.Modifier.ToString()].Value.Replace('W', 'R');

                // Disable the Get Mech button
                feature = versioninfo.SelectSingleNode("//FEATURE[@Id='" + Features.QW_1612_GetMech.ToString() + "']");
                feature.Attributes[Attributes.Modifier.ToString()].Value = feature.Attributes[Attributes.Modifier.ToString()].Value.Replace('W', 'R');

                // Disable the Set Mech button
                feature = versioninfo.SelectSingleNode("//FEATURE[@Id='" + Features.QW_1612_SetMech.ToString() + "']");
                feature.Attributes[Attributes.Modifier.ToString()].Value = feature.Attributes[Attributes.Modifier.ToString()].Value.Replace('W', 'R');

                // Disable the Get Th1 button
                feature = versioninfo.SelectSingleNode("//FEATURE[@Id='" + Features.QW_1612_GetTh1.ToString() + "']");
                feature.Attributes[Attributes.Modifier.ToString()].Value = feature.Attributes[Attributes.Modifier.ToString()].Value.Replace('W', 'R');

            }

            // and now the Toolbar again with stop and estop
            XmlDocument toolbar = XmlProcessor.mVsxDoc.GetConfiguration("Toolbar");
            // Toolbar parameters are only switched to read-only here; enabling leaves them
            // untouched in this method. Parameters without a Modifier attribute are skipped.
            if (!enableStart)
            {
                foreach (XmlNode para in toolbar.SelectNodes("//PARAMETER"))
                {
                    if (null != para.Attributes[Attributes.Modifier.ToString()])
                    {
                        string modifier = para.Attributes[Attributes.Modifier.ToString()].Value;
                        modifier = modifier.Replace('W', 'R');
                        para.Attributes[Attributes.Modifier.ToString()].Value = modifier;
                    }
                }
            }

            // transmitt the version info and toolbar information
            SendMessageToLayer(XmlMessageFactory.GetVersionMsg(versioninfo.InnerXml));
            SendMessageToLayer(XmlMessageFactory.GetConfigDataReply(measure.InnerXml));
            SendMessageToLayer(XmlMessageFactory.GetConfigDataReply(toolbar.InnerXml));
        } // sendStartStopEnableCommand()


        /// <summary>
        /// selects the lane to create
        /// </summary>
        /// <param name="laneValue">the lane value to select</param>
        private void selectLane(int laneValue)
        {
            // LINKS and any unlisted value select the left lane.
            switch (laneValue)
            {
                case (int)LaneSelection.RECHTS:
                    XmlProcessor.mSensor.GetLaneSelection(PxV_Sensor.LaneSelection.PGV_LANE_RIGHT);
                    break;

                case (int)LaneSelection.ERSTE_SPUR:
                    XmlProcessor.mSensor.GetLaneSelection(PxV_Sensor.LaneSelection.PGV_LANE_FIRST);
                    break;

                case (int)LaneSelection.UNDEFINIERT:
                    XmlProcessor.mSensor.GetLaneSelection(PxV_Sensor.LaneSelection.PGV_LANE_UNDEFINED);
                    break;

                case (int)LaneSelection.LINKS:
                default:
                    XmlProcessor.mSensor.GetLaneSelection(PxV_Sensor.LaneSelection.PGV_LANE_LEFT);
                    break;
            }
        } // selctLane()



        /// <summary>
        /// selects the color to create
        /// </summary>
        /// <param name="colorValue">the color value to select</param>
        private void selectColor(int colorValue)
        {
            // Values other than blue, green and red1 send no color request to the sensor.
            switch (colorValue)
            {
                case (int)PgvColorSelection.Blue:
                    XmlProcessor.mSensor.GetColor(PxV_Sensor.ColorRequest.PGV_COLOR_BLUE);
                    break;

                case (int)PgvColorSelection.Green:
                    XmlProcessor.mSensor.GetColor(PxV_Sensor.ColorRequest.PGV_COLOR_GREEN);
                    break;

                case (int)PgvColorSelection.Red1:
                    XmlProcessor.mSensor.GetColor(PxV_Sensor.ColorRequest.PGV_COLOR_RED);
                    break;
            }
        } // selectColor()

    }  // MeasurementWorker
} // LORVINOR.VC_DorbeVex.Vsx
