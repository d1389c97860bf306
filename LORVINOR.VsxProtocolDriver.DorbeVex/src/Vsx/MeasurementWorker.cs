/*
 * Runs sensor measurements in a polling thread that is driven by VSX parameter messages. Parse
 * reads the name of the first PARAMETER and does one of several things: it prepares one of several
 * measurement workers and starts a thread running DoMeasurement, clears the running flag to stop
 * that thread, resets counters or the sharpness maximum and reports the zeroed values, or applies
 * a PGV lane or color choice. While a run is active, sendStartStopEnableCommand(false) makes stop
 * parameters writable and start parameters, several features and toolbar entries read-only. The
 * thread's finally block then calls it with true. Parse and the worker thread share mThreadRunning
 * and mWorkerThread, and Parse starts a new thread only when CanStart holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    /// <summary>
    /// Singleton processor that hands the inherited mVsxDoc, mSensor and mDAO to the per-type
    /// measurement workers it drives.
    /// </summary>
    internal sealed class MeasurementWorker : XmlProcessor
    {
        //Instance of singleton class
        internal static MeasurementWorker Instance = new MeasurementWorker();

        private string _formatXValue = String.Empty;
        private string _formatYValue = String.Empty;

        /// <summary>
        /// Parse sets this just before a worker thread starts. Stop requests, a SensorException or
        /// a failed request clear it, and the loop in DoMeasurement keeps running only while it is
        /// true.
        /// </summary>
        private bool mThreadRunning = false;
        /// <summary>
        /// The most recently started measurement thread; it is kept after it ends so that CanStart
        /// can check IsAlive.
        /// </summary>
        private Thread mWorkerThread = null;

        /// <summary>
        /// A start is taken only when no run is flagged and the thread of a stopped run has ended,
        /// so its finally block cannot unlock the controls during the new run.
        /// </summary>
        private bool CanStart => !mThreadRunning && (mWorkerThread == null || !mWorkerThread.IsAlive);


        /// <summary>
        /// This only signals the loop. The thread finishes its current pass, including its 200 ms
        /// pause, before its finally block restores the controls. When no run is active, calling it
        /// does nothing.
        /// </summary>
        public void StoppMeasurement()
        {
            if (mThreadRunning)
            {
                mThreadRunning = false;
            }
        }

        /// <summary>
        /// The processor stops without waiting for the measurement thread to end.
        /// </summary>
        public override void DestroyProcessor()
        {
            StoppMeasurement();
        }

        public override void Parse(byte[] data)
        {
            //Get the requested parameter
			XmlDocument token = new XmlDocument();
		    // The bytes are decoded with the system default encoding before being loaded as XML,
		    // and malformed XML throws here.
		    token.LoadXml(System.Text. Encoding.Default.GetString(data));

			// Only the first PARAMETER element anywhere in the message is used. Its Name attribute
			// selects the case below, and an unknown name does nothing.
			XmlNode paramNode = token.SelectSingleNode("//PARAMETER");
            string requestedParam = paramNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Name.ToString()].Value;
			int laneValue = 0, colorValue = 0;
	
			switch (requestedParam)
			{
                case "PgvStartRequest":
                    // Lane and color come from the stored Measurement configuration, not from the
                    // request. They are sent to the sensor even when a run is already active and
                    // no thread starts.
                    laneValue = Int32.Parse(mVsxDoc.GetParameterAttributeValue("Measurement", 
                        "PgvLaneSelection", global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()));
                    colorValue = Int32.Parse(mVsxDoc.GetParameterAttributeValue("Measurement", 
                        "PgvColorSelection", global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()));

                    selectLane(laneValue);
                    selectColor(colorValue);

                    //Determine if quality values should be read
					bool hasTestQuality = false;
                    // A sensor that reports features answers directly. Otherwise the version
                    // string is compared: "6.1.0" gives production 6 and development 1, so quality
                    // is read; "6.0.9" fails the test and "7.0.0" passes it.
                    if (mSensor.FeaturesAvailable)
                    {
                        hasTestQuality = mSensor.HasDataMatrixQualityValues;
                    }
                    else
                    {
                        (uint prodVersion, uint devVersion, uint compVersion) =
                        GetVersion(mVsxDoc.GetParameterAttributeValue("General",
                            "0x070001", "Value"));
                        if (prodVersion > 6 || (prodVersion == 6 && devVersion >= 1))
                        {
                            hasTestQuality = true;
                        }
                    }

                    // Order: prepare the worker from the request, lock the controls, set the flag,
                    // then start the thread. The flag must be true before Start, because the
                    // do-while loop exits after its first pass if it finds the flag false.
                    if (CanStart)
					{
                        //Parses PGV Input
                        PgvMeasurementWorker.Parse(requestedParam, data, mVsxDoc, colorValue, hasTestQuality);
                        sendStartStopEnableCommand(false);
                        mThreadRunning = true;
                        mWorkerThread = new Thread(new ThreadStart(delegate
                        {
                            DoMeasurement(RequestType.PGV);
                            return;
                        }));
                        mWorkerThread.Name = "VSX-Plugin-Messurement";
                        mWorkerThread.Start();
                    }
					break;					
				// Unlike the PGV case, nothing is read or sent before CanStart is checked, so a
				// request that arrives during a run has no effect at all.
				case "PcvStartRequest":
                    if (CanStart)
                    {
                        //Determine if quality values should be read
                        bool hasQualityReading = false;
                        // Without a feature report, quality reading is inferred from the text of
                        // parameter 0x030001. The text must start with P, must not start with PG,
                        // and must contain Q.
                        if (mSensor.FeaturesAvailable)
                        {
                            hasQualityReading = mSensor.HasDataMatrixQualityValues;
                        }
                        else
                        {
                            string devVersion = mVsxDoc.GetParameterAttributeValue("General",
                                "0x030001", "Value");
                            hasQualityReading = (devVersion != null && devVersion.StartsWith("P") && !devVersion.StartsWith("PG") && devVersion.Contains("Q"));
                        }

                        // Branch order matters. An LS 221 sensor always uses its own worker, even
                        // if hasQualityReading is true. The SIL sensor types, or any other sensor
                        // with quality reading, use the SIL worker, and all others use the plain
                        // PCV worker.
                        if (mSensor.mSensorType == SensorEnum.PCV_LS_221)
                        {
                            PcvLlsMeasurementWorker.Parse(requestedParam, data, mVsxDoc);
                            mWorkerThread = new Thread(new ThreadStart(delegate
                            {
                                DoMeasurement(RequestType.PCV_LS_221);
                                return;
                            }));
                        }
                        else if (((mSensor.mSensorType == SensorEnum.PCV_SIL) || (mSensor.mSensorType == SensorEnum.PCV_SIL_READY) || (mSensor.mSensorType == SensorEnum.PGV_SIL)) || hasQualityReading)
                        {
                            PxvSilMeasurementWorker.Parse(requestedParam, data, mVsxDoc);
                            mWorkerThread = new Thread(new ThreadStart(delegate
                            {
                                DoMeasurement(RequestType.PXV_SIL);
                                return;
                            }));
                        }
                        else
                        {
                            PcvMeasurementWorker.Parse(requestedParam, data, mVsxDoc);
                            mWorkerThread = new Thread(new ThreadStart(delegate
                            {
                                DoMeasurement(RequestType.PCV);
                                return;
                            }));
                        }

                        // Each branch above only creates the thread; locking the controls, setting
                        // the flag and starting the thread are shared here.
                        sendStartStopEnableCommand(false);
						mThreadRunning = true;
                        mWorkerThread.Name = "VSX-Plugin-Messurement";
                        mWorkerThread.Start();
					}
					break;
				
                // Sharpness runs differ at the end: the finally block of DoMeasurement switches
                // the sensor back to request mode.
                case "StartSharpness":
                    
                    if (CanStart)
                    {
                        SharpnessWorker.Parse(requestedParam, data, mVsxDoc);
                        mWorkerThread = new Thread(new ThreadStart(delegate
                        {
                            DoMeasurement(RequestType.SHARPNESS);
                            return;
                        }));

                        sendStartStopEnableCommand(false);
                        mThreadRunning = true;
                        mWorkerThread.Name = "VSX-Plugin-Messurement";
                        mWorkerThread.Start();
                    }
                    break;

                // A counter run needs no parsing of the request. Its results are sent as result
                // messages instead of measurement messages.
                case "StartGetCounter":
                    
                    if (CanStart)
                    {
                        mWorkerThread = new Thread(new ThreadStart(delegate
                        {
                            DoMeasurement(RequestType.COUNTER);
                            return;
                        }));

                        sendStartStopEnableCommand(false);
                        mThreadRunning = true;
                        mWorkerThread.Name = "VSX-Plugin-Messurement";
                        mWorkerThread.Start();
                    }
                    break;

                case "SrStartRequest":

                    if (CanStart)
                    {
                        // The SR worker is prepared from the stored document only; the request
                        // bytes are not passed to it.
                        SrResultWorker.Parse(mVsxDoc);
                        mWorkerThread = new Thread(new ThreadStart(delegate
                        {
                            DoMeasurement(RequestType.SR);
                            return;
                        }));

                        sendStartStopEnableCommand(false);
                        mThreadRunning = true;
                        mWorkerThread.Name = "VSX-Plugin-Messurement";
                        mWorkerThread.Start();
                    }
                    break;
                    
                // All stop requests have the same effect and are not matched to the running type,
                // so StopSharpness also ends a PGV run, for example.
                case "StopGetCounter":
				case "PgvStopRequest":				
				case "PcvStopRequest":
                case "StopSharpness":
                case "SrStopRequest":

                    mThreadRunning = false;
					break;

				// The counters of all five listed workers are cleared, whichever type is running,
				// if any.
				case "PcvResetCounter":						
					PgvMeasurementWorker.ResetCounter();
					PcvMeasurementWorker.ResetCounter();
                    PcvLlsMeasurementWorker.ResetCounter();
					PxvSilMeasurementWorker.ResetCounter();
                    SharpnessWorker.ResetCounter();

                    // Shallow clones copy an element's attributes but none of its children. The
                    // message therefore carries the config element plus only the zeroed
                    // measurement elements, and the DAO's own nodes are not edited.
                    XmlNode measurementConfigNode = mDAO.GetMeasurementConfiguration().CloneNode(false);

                    // A measurement that the DAO does not return, or that is not an element, is
                    // left out instead of causing a failure.
                    if (mDAO.GetMeasurement(global::LORVINOR.Foundation.Protocol.Xml.Vsx.PxvSilMeasurement.PcvMeasurement.ToString())?.CloneNode(false) is XmlElement reflectanceMeasurementNode)
					{
						reflectanceMeasurementNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = "0";
						measurementConfigNode.AppendChild(reflectanceMeasurementNode);
					}
					
					if (mDAO.GetMeasurement(global::LORVINOR.Foundation.Protocol.Xml.Vsx.PxvSilMeasurement.PcvSilMeasurement.ToString())?.CloneNode(false) is XmlElement pcvSilMeasurementNode)
					{
						pcvSilMeasurementNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = "0";
						measurementConfigNode.AppendChild(pcvSilMeasurementNode);
					}

					if (mDAO.GetMeasurement(global::LORVINOR.Foundation.Protocol.Xml.Vsx.PxvSilMeasurement.PgvMeasurement.ToString())?.CloneNode(false) is XmlElement pgvMeasurementNode)
					{
						pgvMeasurementNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = "0";
						measurementConfigNode.AppendChild(pgvMeasurementNode);
					}

                    XmlNode sensorNode = mVsxDoc.GetSensorNode();
                    // No message is sent if there is no sensor node or if none of the three
                    // measurements exists.
                    if (sensorNode == null || measurementConfigNode.ChildNodes.Count == 0)
                    {
                        break;
                    }

                    SendMessageToLayer(XmlMessageFactory.GetMeasurementMsg(sensorNode, measurementConfigNode));
                    break;

				case "PgvLaneSelection":
                    // Parsing comes first, so a non-numeric value throws before the stored
                    // document is changed.
                    laneValue = Int32.Parse(paramNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value);
                    mVsxDoc.SetParameterAttributeValue("Measurement",
                        "PgvLaneSelection", global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString(), 
                        paramNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value);
                    selectLane(laneValue);
                    break;

				case "PgvColorSelection":
                    // The same version rule as in PgvStartRequest decides quality reading, because
                    // PgvMeasurementWorker.Parse is rerun with the new color.
                    colorValue = Int32.Parse(paramNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value);
				
					//Determine if quality values should be read
					bool hasDataMatrixQualityValue = false;
                    if (mSensor.FeaturesAvailable)
                    {
                        hasDataMatrixQualityValue = mSensor.HasDataMatrixQualityValues;
                    }
                    else
                    {
                        (uint prodVersion, uint devVersion, uint compVersion) =
                        GetVersion(mVsxDoc.GetParameterAttributeValue("General",
                            "0x070001", "Value"));
                        if (prodVersion > 6 || (prodVersion == 6 && devVersion >= 1))
                        {
                            hasDataMatrixQualityValue = true;
                        }
                    }

                    // The worker is refreshed before the new color is stored and sent to the
                    // sensor.
                    PgvMeasurementWorker.Parse(requestedParam, data, mVsxDoc, colorValue, hasDataMatrixQualityValue);
                    mVsxDoc.SetParameterAttributeValue("Measurement",
                        "PgvColorSelection", global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString(), 
                        paramNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value);
                    selectColor(colorValue);
                    break;

                case "ResetMaximum":
                    // The reply carries the sharpness config element with a single zeroed Maximum
                    // child. Both are shallow clones, so the DAO's nodes stay unchanged.
                    XmlNode sharpnessConfigNode = mDAO.GetSharpnessConfiguration().CloneNode(false);

                    //Change the value of the maximum to 0 
                    XmlElement maximumNode = mDAO.GetSharpness(global::LORVINOR.Foundation.Protocol.Xml.Vsx.Sharpness.Maximum.ToString()).CloneNode(false) as XmlElement ; 
                    // Zero is marked as a valid default as well as being set as the current value.
                    maximumNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.DefaultValue.ToString()].Value = "0";
                    maximumNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.IsValidDefaultValue.ToString()].Value = "1";
                    maximumNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = "0";

                    //Append the maximum node to the sharpness config node
                    sharpnessConfigNode.AppendChild(maximumNode);

                    //Get the sensor node which is needed in the measurement msg
                    XmlNode sensorNode2 = mVsxDoc.GetSensorNode();
                    // Without a sensor node, nothing is sent and the built clones are discarded.
                    if (sensorNode2 != null)
                    {
                        //Send the measurement msg with the changed maximum in its content to the vsx output queue
                        SendMessageToLayer(XmlMessageFactory.GetMeasurementMsg(sensorNode2, sharpnessConfigNode));
                    }
                    break;
			}
		}

		/// <summary>
		/// Worker-thread loop. Each pass asks the chosen worker for one measurement, sends the
		/// results and waits 200 ms, until mThreadRunning is false. Every pass gets fresh nodes and
		/// a fresh success flag, so nothing from an earlier pass is sent again.
		/// </summary>
		private void DoMeasurement(RequestType type)
		{
			try
			{                
				do
				{
                    XmlNode measuredValuesDataNode = null;
					List<XmlNode> drawDataNode = new List<XmlNode>();
					bool requestSuccsessful = true;

					try
					{
						bool ret = false;
                        if (type == RequestType.PCV_LS_221)
                        {
                            ret = PcvLlsMeasurementWorker.GetMeasurement(mSensor, mDAO, ref measuredValuesDataNode, ref drawDataNode, ref requestSuccsessful);
                        }else if (type == RequestType.PXV_SIL)
						{
                            // norm = false, ISO22514-7 = true, SIL
                            ret = PxvSilMeasurementWorker.GetMeasurement(true, mSensor, mDAO, ref measuredValuesDataNode, ref drawDataNode, ref requestSuccsessful);
                        }
                        else if (type == RequestType.PGV)
                        {
                            ret = PgvMeasurementWorker.GetMeasurement(mSensor, mDAO, mVsxDoc, ref measuredValuesDataNode, ref drawDataNode, ref requestSuccsessful);
                        }
                        else if (type == RequestType.PCV)
                        {
                            ret = PcvMeasurementWorker.GetMeasurement(true, mSensor, mDAO, ref measuredValuesDataNode, ref drawDataNode, ref requestSuccsessful);
                        }
                        else if (type == RequestType.SR)
                        {
                            ret = SrResultWorker.GetMeasurement(true, mSensor, mDAO, ref measuredValuesDataNode, ref drawDataNode, ref requestSuccsessful);
                        }
                        else if (type == RequestType.SHARPNESS)
						{
							ret = SharpnessWorker.GetMeasurement(true, mSensor, mDAO, ref measuredValuesDataNode, ref drawDataNode, ref requestSuccsessful);
						}
                        else if (type == RequestType.COUNTER)
                        {
                            // The counter worker takes no draw list or success flag.
                            // requestSuccsessful therefore stays true, and only a stop request or
                            // a SensorException ends this run.
                            ret = CounterWorker.GetMeasurement(mSensor, mDAO, ref measuredValuesDataNode);
                        }

                        // A false result means there is no data yet. After 200 ms, continue jumps
                        // to the loop condition and skips the sends and the success check, so
                        // polling goes on while the flag holds.
                        if (!ret)
						{
							Thread.Sleep(200);
							continue;
						}
					}
					catch (SensorException)
					{
						// A sensor error ends the run after this pass. Whatever the worker filled
						// in before throwing is still sent below.
						mThreadRunning = false;
					}
					catch (Exception)
					{										
					}

					// After any exception other than SensorException, the pass also reaches this
					// point and the loop goes on.
					XmlNode sensorNode = mVsxDoc.GetSensorNode();
					// A missing sensor node ends the loop at once; the finally block still runs
					// and restores the controls.
					if (sensorNode == null)
					{
						break;
                    }

                    // Message for one measurement
                    if (measuredValuesDataNode != null)
                    {
                        // Counter values are sent as a result message, and every other type as a
                        // measurement message.
                        if (type == RequestType.COUNTER)
                        {
                            SendMessageToLayer(XmlMessageFactory.GetResultMsg(sensorNode, measuredValuesDataNode));
                        }
                        else
                        {
                            SendMessageToLayer(XmlMessageFactory.GetMeasurementMsg(sensorNode, measuredValuesDataNode));
                        }
                    }

                    //Message for one or more PGV profiles to draw charts
                    foreach (XmlNode singleDrawData in drawDataNode)
                    {
                        // One draw message is sent per profile node, after the measurement
                        // message.
                        SendMessageToLayer(XmlMessageFactory.GetDrawMsg(singleDrawData));
                    }
					
					// Together with the pause after an empty result, this keeps at least 200 ms
					// between requests to the sensor.
					Thread.Sleep(200);

					// A failed request clears the flag, so the loop ends after this pass's results
					// are sent. Because of the AND, a stop that arrived in between is not undone.
					mThreadRunning &= requestSuccsessful;
				} 
				while (mThreadRunning);
			}
			catch (ThreadAbortException)
			{
			}
            finally
            {
                // This runs on every exit path, including the break on a missing sensor node.
                // Sharpness runs first put the sensor back into request mode, then the controls
                // are unlocked and Destroy is called.
                if (type==RequestType.SHARPNESS)
                    mSensor.ChangeSensorStatus(Communication.PxV_Sensor.SensorStatus.requestModus);
                sendStartStopEnableCommand(true);
                Destroy();
            }
        }

        /// <summary>
        /// Rewrites ParameterAccess letters in the Measurement configuration. When disabling start,
        /// parameters whose name contains Stop have every R turned into W; when enabling, every W
        /// turned into R. All other parameters get the opposite change, so during a run stop is
        /// writable and start is read-only.
        /// </summary>
        private void sendStartStopEnableCommand(bool enableStart)
        {
            XmlDocument measurementDocument = mVsxDoc.GetConfiguration("Measurement");

            foreach (XmlNode parameterNode in measurementDocument.SelectNodes("//PARAMETER"))
            {
                if(parameterNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Name.ToString()].Value.Contains("Stop"))   // if type stop
                {
                    if(enableStart)
                    {
                        parameterNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value = 
                            parameterNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value.Replace('W', 'R');                                                
                    }
                    else
                    {
                        parameterNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value =
                            parameterNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value.Replace('R', 'W');
                    }
                }
                else
                {
                    if (enableStart)
                    {
                        parameterNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value =
                            parameterNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value.Replace('R', 'W');
                    }
                    else
                    {
                        parameterNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value =
                            parameterNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value.Replace('W', 'R');
                    }
                }
            }

            // The version document is reloaded from the DAO on every call. Only the disabling call
            // turns W into R in the eight listed features, so the enabling call sends the version
            // as the DAO holds it.
            XmlDocument version = new XmlDocument();
            version.LoadXml(mDAO.GetVersionXml());

            if (!enableStart)
            {               
                XmlNode node = version.SelectSingleNode("//FEATURE[@Id='" + global::LORVINOR.Foundation.Protocol.Xml.Vsx.Features.SetStandardConditions.ToString() + "']");
                node.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value = 
                    node.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value.Replace('W', 'R');
                node = version.SelectSingleNode("//FEATURE[@Id='" + global::LORVINOR.Foundation.Protocol.Xml.Vsx.Features.SaveMeasurement.ToString() + "']");
                node.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value =
                    node.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value.Replace('W', 'R');
                node = version.SelectSingleNode("//FEATURE[@Id='" + global::LORVINOR.Foundation.Protocol.Xml.Vsx.Features.SelectMultiprofile.ToString() + "']");
                node.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value =
                    node.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value.Replace('W', 'R');
                node = version.SelectSingleNode("//FEATURE[@Id='" + global::LORVINOR.Foundation.Protocol.Xml.Vsx.Features.SavePGVBandMasks.ToString() + "']");    
                node.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value =
                    node.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value.Replace('W', 'R');
                node = version.SelectSingleNode("//FEATURE[@Id='" + global::LORVINOR.Foundation.Protocol.Xml.Vsx.Features.SavePCVBandMasks.ToString() + "']");
                node.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value =
                    node.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value.Replace('W', 'R');
                node = version.SelectSingleNode("//FEATURE[@Id='" + global::LORVINOR.Foundation.Protocol.Xml.Vsx.Features.SavePCVSILBandMasks.ToString() + "']");
                node.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value =
                    node.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value.Replace('W', 'R');
                node = version.SelectSingleNode("//FEATURE[@Id='" + global::LORVINOR.Foundation.Protocol.Xml.Vsx.Features.LoadWavelengthCorrectionMask.ToString() + "']");
                node.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value =
                    node.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value.Replace('W', 'R');
                node = version.SelectSingleNode("//FEATURE[@Id='" + global::LORVINOR.Foundation.Protocol.Xml.Vsx.Features.SaveSharpness.ToString() + "']");
                node.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value =
                    node.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value.Replace('W', 'R');
            }

            XmlDocument toolbarDocument = mVsxDoc.GetConfiguration("Toolbar");

            // Only the disabling call edits the toolbar: each PARAMETER that has a ParameterAccess
            // attribute loses its W letters, and entries without that attribute are skipped.
            if (!enableStart)
            {
                foreach (XmlNode parameterNode in toolbarDocument.SelectNodes("//PARAMETER"))
                {
                    if(parameterNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()] != null)
                    {
                        string value = parameterNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value;
                        value = value.Replace('W', 'R');
                        parameterNode.Attributes[global::LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.ParameterAccess.ToString()].Value = value;
                    }
                }
            }

            // All three documents are sent on every call: the version first, then the measurement
            // and toolbar configuration replies.
            SendMessageToLayer(XmlMessageFactory.GetVersionMsg(version.InnerXml));
            SendMessageToLayer(XmlMessageFactory.GetConfigDataReply(measurementDocument.InnerXml));
            SendMessageToLayer(XmlMessageFactory.GetConfigDataReply(toolbarDocument.InnerXml));
        }

        /// <summary>
        /// Maps the stored lane number to a sensor lane: 1 is right, 2 is first, 3 is undefined,
        /// and 0 or any unlisted value is left.
        /// </summary>
        private void selectLane(int laneValue)
        {
            switch (laneValue)
            {
                case 0:
                default:
                    mSensor.GetLaneSelection(Communication.PxV_Sensor.LaneSelection.PGV_LANE_LEFT);
                    break;
                case 1:
                    mSensor.GetLaneSelection(Communication.PxV_Sensor.LaneSelection.PGV_LANE_RIGHT);
                    break;
                case 2:
                    mSensor.GetLaneSelection(Communication.PxV_Sensor.LaneSelection.PGV_LANE_FIRST);
                    break;
                case 3:
                    mSensor.GetLaneSelection(Communication.PxV_Sensor.LaneSelection.PGV_LANE_UNDEFINED);
                    break;
            }
        }

        /// <summary>
        /// Only 2, 4 and 8 send a color request (blue, green and red). Any other value, including
        /// 0, sends no color request.
        /// </summary>
        private void selectColor(int colorValue)
        {
            switch (colorValue)
            {
                case 2:
                    mSensor.GetColor(Communication.PxV_Sensor.ColorRequest.PGV_COLOR_BLUE);
                    break;
                case 4:
                    mSensor.GetColor(Communication.PxV_Sensor.ColorRequest.PGV_COLOR_GREEN);
                    break;
                case 8:
                    mSensor.GetColor(Communication.PxV_Sensor.ColorRequest.PGV_COLOR_RED);
                    break;
            }
        }

        /// <summary>
        /// Splits a dotted version into three numbers, so "6.1.3" gives (6, 1, 3). A null or empty
        /// string, or one without exactly three parts, gives (0, 0, 0). A part that is not a number
        /// becomes 0 on its own, because TryParse sets its output to 0 on failure.
        /// </summary>
        private static (uint productionVersion, uint developmentVersion, uint compilationVersion) GetVersion(string versionString)
        {
            uint productionVersion = 0;
            uint developmentVersion = 0;
            uint compilationVersion = 0;

            if (!string.IsNullOrEmpty(versionString))
            {
                string[] version = versionString.Split('.');

                if (version.Length == 3)
                {
                    UInt32.TryParse(version[0], out productionVersion);
                    UInt32.TryParse(version[1], out developmentVersion);
                    UInt32.TryParse(version[2], out compilationVersion);
                }
            }

            return (productionVersion, developmentVersion, compilationVersion);
        }

        /// <summary>
        /// Selects which worker's GetMeasurement DoMeasurement calls. COUNTER also changes the
        /// message type, and SHARPNESS changes the cleanup in the finally block.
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
	}
}
