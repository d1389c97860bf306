/*
 * Turns raw frames from a PxV_Sensor into XML display nodes for an X-position protocol family:
 * position alone or with Y, speed or extended speed, plus marker and warning numbers. On a
 * "PcvStartRequest", Parse stores the stop flags, the protocol and the X, Y and speed resolutions
 * in static fields. GetMeasurement either reads and decodes a new frame into the static
 * dataMessage or, when refreshValues is false, builds elements again from the last decoded frame.
 * Frames use 7-bit bytes: DataMessage clears each high bit, reads four status bits from byte 0 and
 * assembles values in groups of 7 bits. The frame and failure counters are shared statics updated
 * through Interlocked.
 */
using LORVINOR.VC_DorbeVex.Common.AllUnitsAndFunctions;
using LORVINOR.VC_DorbeVex.Data;
using System;
using System.Collections.Generic;
using System.Xml;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    internal static class PcvMeasurementWorker
    {
        #region Members

        //Nachricht zum Sensor

        // arm the sensor for a measurement
        private static LORVINOR.VC_DorbeVex.Communication.PxV_Sensor.MeasurementRequest mMeasurement = Communication.PxV_Sensor.MeasurementRequest.x;
        /// <summary>
        /// Each stop flag is true only when its parameter is exactly "1"; when set, GetMeasurement
        /// clears continueMeasurement if the matching status bit is set in the current frame.
        /// </summary>
        private static bool mStopOnError = false;
        private static bool mStopOnNoPos = false;
        private static bool mStopOnWarning = false;
        /// <summary>
        /// Adds the event status bit as a fourth stop condition next to error, no position and
        /// warning.
        /// </summary>
        private static bool mStopOnEvent = false;

        //statistical
        private static long _measurementCounter = 0;
        /// <summary>
        /// Counts frames whose DataMessage is not FrameValid; ResetCounter clears it together with
        /// the frame counter.
        /// </summary>
        private static long _failureCounter = 0;

        //resoltion parameter
        private static float _resolutionX = 1;              //Resolution with which the sensor measures
        /// <summary>
        /// Y has its own factor and format, set from a separate parameter in Parse.
        /// </summary>
        private static float _resolutionY = 1;              //Resolution with which the sensor measures
        private static float _resolutionSpeed = 0.1f;       //Resolution with which the sensor measures the speed
        private static string _formatXValue = string.Empty; // Format for output
        /// <summary>
        /// An empty format makes ToString use the general format, so whole-number resolutions print
        /// without fixed decimals.
        /// </summary>
        private static string _formatYValue = string.Empty; // Format for output
        private static string _formatSpeedValue = "F1";     // Format for output

        //Geparste Nachricht des Sensors
        private static DataMessage dataMessage = null;
        #endregion


        #region methods

        /// <summary>
        /// Parse Request and settings
        /// </summary>
        /// <param name="idType"></param>
        /// <param name="data"></param>
        /// <param name="mVsxDoc"></param>
        public static void Parse(string idType, byte[] data, VsxDocument mVsxDoc)
        {
            // Any other idType is ignored, and every setting keeps its previous value.
            if (idType == "PcvStartRequest")
            {
                //get parameter
                PcvMeasurementWorker.mStopOnEvent = mVsxDoc.GetParameterAttributeValue("Measurement", "PcvEventBit", "Value") == "1";
                PcvMeasurementWorker.mStopOnError = mVsxDoc.GetParameterAttributeValue("Measurement", "PcvErrorBit", "Value") == "1";
                PcvMeasurementWorker.mStopOnNoPos = mVsxDoc.GetParameterAttributeValue("Measurement", "PcvNoPositionBit", "Value") == "1";
                PcvMeasurementWorker.mStopOnWarning = mVsxDoc.GetParameterAttributeValue("Measurement", "PcvWarningBit", "Value") == "1";

                // PcvProtocol may be an enum member name or a value starting with "0x"; the hex
                // form is first turned into decimal digits, which Enum.Parse accepts as a numeric
                // string.
                string protocol = mVsxDoc.GetParameterAttributeValue("Measurement", "PcvProtocol", "Value");
                if (protocol.StartsWith("0x"))
                    protocol = ConvertHexToString(protocol);
                try
                {
                    mMeasurement = (Communication.PxV_Sensor.MeasurementRequest)Enum.Parse(typeof(Communication.PxV_Sensor.MeasurementRequest), protocol);
                }
                catch (Exception ex)
                {
                    // An unparsable protocol falls back to x, a 6-byte frame carrying only status
                    // and X position.
                    mMeasurement = Communication.PxV_Sensor.MeasurementRequest.x;
                }

                // Resolution
                string _sensorResolution = mVsxDoc.GetParameterAttributeValue("General", "0x210001", "Value");
                int sensorResolution = 1;
                int.TryParse(_sensorResolution, out sensorResolution);
                // The switch tests the raw string, so only exactly "0", "1" or "2" changes the X
                // factor; with "0", raw 1234 prints as "123.4".
                switch (_sensorResolution)
                {
                    case "0":
                        _resolutionX = 0.1f;
                        _formatXValue = "F1";
                        break;
                    case "1":
                        _resolutionX = 1;
                        _formatXValue = string.Empty;
                        break;
                    case "2":
                        _resolutionX = 10;
                        _formatXValue = string.Empty;
                        break;

                    // Unknown codes keep the factor and format from the previous start request or
                    // from the field initializers.
                    default:
                        break;
                }

                string _sensorResolutionY = mVsxDoc.GetParameterAttributeValue("General", "0xA00001", "Value");
                int sensorResolutionY = 1;
                int.TryParse(_sensorResolutionY, out sensorResolutionY);
                // Y uses the same three codes as X: 0.1, 1 or 10 per raw unit.
                switch (_sensorResolutionY)
                {
                    case "0":
                        _resolutionY = 0.1f;
                        _formatYValue = "F1";
                        break;
                    case "1":
                        _resolutionY = 1;
                        _formatYValue = string.Empty;
                        break;
                    case "2":
                        _resolutionY = 10;
                        _formatYValue = string.Empty;
                        break;

                    default:
                        break;
                }

                string _sensorResolutionVelocity = mVsxDoc.GetParameterAttributeValue("General", "0xA80001", "Value");
                // Speed codes "0" to "2" select 0.1, 0.01 or 0.001 m/s per raw unit, each with a
                // matching number of decimals.
                switch (_sensorResolutionVelocity)
                {
                    case "0":
                        _resolutionSpeed = 0.1f; _formatSpeedValue = "F1";
                        break;
                    case "1":
                        _resolutionSpeed = 0.01f; _formatSpeedValue = "F2";
                        break;
                    case "2":
                        _resolutionSpeed = 0.001f; _formatSpeedValue = "F3";
                        break;

                    default:
                        break;
                }
            }
        }


        /// <summary>
        /// Clears both counters, so the error rate reads "0" until the next frame is counted.
        /// </summary>
        public static void ResetCounter()
        {
            System.Threading.Interlocked.Exchange(ref PcvMeasurementWorker._measurementCounter, 0);
            System.Threading.Interlocked.Exchange(ref PcvMeasurementWorker._failureCounter, 0);
        }

        /// <summary>
        /// With refreshValues true, one frame is read and decoded and measurementNode is replaced
        /// by a fresh clone of the configuration. With false, nothing is read, the counters stay as
        /// they are, and elements built from the last frame are appended to whatever node the
        /// caller passes in. continueMeasurement is only ever cleared here.
        /// </summary>
        public static bool GetMeasurement(bool refreshValues, LORVINOR.VC_DorbeVex.Communication.PxV_Sensor mSensor, IParameterDAO mDAO, ref XmlNode measurementNode, ref List<XmlNode> drawNodes, ref bool continueMeasurement)
        {
            if (refreshValues)
            {
                //Messages from Sensor are collected in a seperate thread. Data is parsed here.

                //get new data from sensor
                byte[] measurementBuffer;
                // A failed read returns before the counters or dataMessage change, so the previous
                // frame stays available for later calls without refresh.
                if (mSensor.GetMeasurement(mMeasurement, out measurementBuffer) == false)
                    return false;

                // parse data and generate mesaage
                dataMessage = new DataMessage(measurementBuffer, mMeasurement);

                // Increment counters
                System.Threading.Interlocked.Increment(ref _measurementCounter);
                // A frame rejected by DataMessage is counted as a failure but still becomes the
                // current dataMessage, so its fields are displayed.
                if (!dataMessage.FrameValid)
                    System.Threading.Interlocked.Increment(ref _failureCounter);

                // Create XML data
                measurementNode = mDAO.GetMeasurementConfiguration().CloneNode(false);

            } else
            {
                // Before the first frame has been decoded there is nothing to show, so the call
                // reports success and leaves measurementNode as it is.
                if (dataMessage == null)
                {
                    return true;
                }
            }

            // Each element is a shallow clone of a template from mDAO, so changing its attribute
            // leaves the template as it was; the template must carry the named attribute for the
            // assignment to work.
            XmlElement element;
            element = mDAO.GetMeasurement(LORVINOR.Foundation.Protocol.Xml.Vsx.PcvMeasurement.CounterPcv.ToString()).CloneNode(false) as XmlElement;
            element.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = System.Threading.Interlocked.Read(ref _measurementCounter).ToString();
            measurementNode.AppendChild(element);

            element = mDAO.GetMeasurement(LORVINOR.Foundation.Protocol.Xml.Vsx.PcvMeasurement.Errors.ToString()).CloneNode(false) as XmlElement;
            element.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = System.Threading.Interlocked.Read(ref _failureCounter).ToString();
            measurementNode.AppendChild(element);

            element = mDAO.GetMeasurement(LORVINOR.Foundation.Protocol.Xml.Vsx.PcvMeasurement.ErrorRate.ToString()).CloneNode(false) as XmlElement;
            // Truncated integer percentage: 1 failure in 3 frames gives 100 / 3 = 33. A zero frame
            // count yields "0" and avoids dividing by zero.
            element.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = System.Threading.Interlocked.Read(ref _measurementCounter) == 0 ? "0" : (System.Threading.Interlocked.Read(ref _failureCounter) * 100 / System.Threading.Interlocked.Read(ref _measurementCounter)).ToString();
            measurementNode.AppendChild(element);

            element = mDAO.GetMeasurement(LORVINOR.Foundation.Protocol.Xml.Vsx.PcvMeasurement.Event.ToString()).CloneNode(false) as XmlElement;
            // Status flags are shown as background colours: red when the bit is set, gray
            // otherwise.
            element.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.BackgroundBrush.ToString()].Value = dataMessage.Event == true ? "red" : "gray";
            measurementNode.AppendChild(element);

            element = mDAO.GetMeasurement(LORVINOR.Foundation.Protocol.Xml.Vsx.PcvMeasurement.NoPosition.ToString()).CloneNode(false) as XmlElement;
            element.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.BackgroundBrush.ToString()].Value = dataMessage.NoPosition == true ? "red" : "gray";
            measurementNode.AppendChild(element);

            element = mDAO.GetMeasurement(LORVINOR.Foundation.Protocol.Xml.Vsx.PcvMeasurement.Fehler.ToString()).CloneNode(false) as XmlElement;
            element.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.BackgroundBrush.ToString()].Value = dataMessage.Error == true ? "red" : "gray";
            measurementNode.AppendChild(element);

            element = mDAO.GetMeasurement(LORVINOR.Foundation.Protocol.Xml.Vsx.PcvMeasurement.Warning.ToString()).CloneNode(false) as XmlElement;
            element.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.BackgroundBrush.ToString()].Value = dataMessage.Warning == true ? "red" : "gray";
            measurementNode.AppendChild(element);

            // Marker and warning frames put a number into the X bytes instead of a position, so X
            // is not shown for them.
            if (mMeasurement != Communication.PxV_Sensor.MeasurementRequest.marker &&
                mMeasurement != Communication.PxV_Sensor.MeasurementRequest.warning)
            {
                element = mDAO.GetMeasurement(LORVINOR.Foundation.Protocol.Xml.Vsx.PcvMeasurement.XPosition.ToString()).CloneNode(false) as XmlElement;
                element.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = (dataMessage.XPosition * _resolutionX).ToString(_formatXValue) + " [mm]";
                measurementNode.AppendChild(element);
            }


            // Y is shown only for the three protocols whose frames carry Y bytes.
            if (mMeasurement == Communication.PxV_Sensor.MeasurementRequest.x_y ||
                mMeasurement == Communication.PxV_Sensor.MeasurementRequest.x_y_speed ||
                mMeasurement == Communication.PxV_Sensor.MeasurementRequest.x_y_extendedSpeed
                )
            {
                element = mDAO.GetMeasurement(LORVINOR.Foundation.Protocol.Xml.Vsx.PcvMeasurement.YPosition.ToString()).CloneNode(false) as XmlElement;
                // The sign is a separate flag placed in front of the scaled magnitude; magnitude
                // 25 at resolution 0.1 with the flag set shows "-2.5 [mm]".
                element.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = (dataMessage.YNegativeSign == true ? "-" : string.Empty) + (dataMessage.YPosition * _resolutionY).ToString(_formatYValue) + " [mm]";
                measurementNode.AppendChild(element);
            }

            // Speed is shown for the four protocols that carry it; the raw value is multiplied by
            // the speed resolution, so 57 × 0.1 with "F1" gives "5.7 [m/s]".
            if (mMeasurement == Communication.PxV_Sensor.MeasurementRequest.x_speed ||
                mMeasurement == Communication.PxV_Sensor.MeasurementRequest.x_y_speed ||
                mMeasurement == Communication.PxV_Sensor.MeasurementRequest.x_extendedSpeed ||
                mMeasurement == Communication.PxV_Sensor.MeasurementRequest.x_y_extendedSpeed)
            {
                element = mDAO.GetMeasurement(LORVINOR.Foundation.Protocol.Xml.Vsx.PcvMeasurement.XSpeed.ToString()).CloneNode(false) as XmlElement;
                element.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = (dataMessage.Speed * _resolutionSpeed).ToString(_formatSpeedValue) + " [m/s]";
                measurementNode.AppendChild(element);
            }

            if (mMeasurement == Communication.PxV_Sensor.MeasurementRequest.marker)
            {
                element = mDAO.GetMeasurement(LORVINOR.Foundation.Protocol.Xml.Vsx.PcvMeasurement.Marker.ToString()).CloneNode(false) as XmlElement;
                element.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.MarkerNo.ToString();
                measurementNode.AppendChild(element);
            }

            // Warning frames show their warning number, decoded from the same bytes as X.
            if (mMeasurement == Communication.PxV_Sensor.MeasurementRequest.warning)
            {
                element = mDAO.GetMeasurement(LORVINOR.Foundation.Protocol.Xml.Vsx.PcvMeasurement.WarningNo.ToString()).CloneNode(false) as XmlElement;
                element.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.WarningNo.ToString();
                measurementNode.AppendChild(element);
            }

            // Checks
            if ((mStopOnError && dataMessage.Error) ||
               (mStopOnEvent && dataMessage.Event) ||
               (mStopOnNoPos && dataMessage.NoPosition) ||
               (mStopOnWarning && dataMessage.Warning))
                continueMeasurement = false;

            // Also returned for a rejected frame; that case shows only through the failure
            // counter.
            return true;
        }

        #endregion

        #region helper

        /// <summary>
        /// Strips an optional "0x" and turns each pair of hex digits into its decimal value, joined
        /// without separators: "0x0A0B" becomes "10" + "11" = "1011".
        /// </summary>
        private static string ConvertHexToString(string hexValue)
        {
            string StrValue = "";

            if (hexValue.StartsWith("0x"))
                hexValue = hexValue.Substring(2);
            // Consumes two characters per pass, so the remaining text is expected to have an even
            // length.
            while (hexValue.Length > 0)
            {
                StrValue += System.Convert.ToUInt32(hexValue.Substring(0, 2), 16).ToString();
                hexValue = hexValue.Substring(2, hexValue.Length - 2);
            }
            return StrValue;
        }


        #endregion


        #region CompactSensor
        #region CompactSensor.DataMessage


        /// <summary>
        /// Parse received data
        /// </summary>
        internal class DataMessage
        {
            #region Members


            // the sensor status
            private bool _error;
            private bool _noPosition;
            private bool _warning;
            /// <summary>
            /// Fourth status bit, read only by this worker's frame format.
            /// </summary>
            private bool _event;

          
            // data section
            private int _xPosition;
            private int _markerNo;
            /// <summary>
            /// _markerNo and _warningNo are filled only by their own protocols; every value a
            /// protocol does not carry stays 0.
            /// </summary>
            private int _warningNo;
            private int _speed;
            private int _yPosition;
            private bool _yNegativeSign;
           
            /// <summary>
            /// Computed only for the x protocol; for every other protocol it stays false.
            /// </summary>
            private bool _checksumError;
            /// <summary>
            /// Stays false on every early return; otherwise it is the inverse of _checksumError.
            /// </summary>
            private bool _frameValid;
            #endregion

                
              
            #region Constructor 


            /// <summary>
            /// Enumeration of the vsx data fields
            /// </summary>
            public enum DataPositions
            {
                /// <summary>
                /// The status is read from byte 0, and the X value starts at byte 1.
                /// </summary>
                Status = 0,
                XData = 1,    //-X3
                CheckByte = 5,
                DataLength = 6,
            }


            /// <summary>
            /// Needs at least 6 bytes; null or shorter input leaves every field at its default, so
            /// FrameValid is false and all flags read as clear.
            /// </summary>
            public DataMessage(byte[] data, Communication.PxV_Sensor.MeasurementRequest protocolType)
            {
                // check length
                if (data == null || data.Length < 6)
                    return;

                // clear the first bit
                for (int i = 0; i < data.Length; i++)
                {
                    // Clears bit 7 of every byte in place, so the caller's buffer changes too. All
                    // later masks and the checksum see 7-bit values only.
                    data[i] &= 0x7F;
                }


                // get status byte
                _error = (data[(int)DataPositions.Status] & 0x01) == 0x01 ? true : false;
                _noPosition = (data[(int)DataPositions.Status] & 0x02) == 0x02 ? true : false;
                _warning = (data[(int)DataPositions.Status] & 0x04) == 0x04 ? true : false;
                _event = (data[(int)DataPositions.Status] & 0x08) == 0x08 ? true : false;

                // Each protocol needs an exact frame length; any other length returns early and
                // the frame counts as invalid.
                switch (protocolType)
                {
                    case Communication.PxV_Sensor.MeasurementRequest.x:
                        if (data.Length != 6)
                            return;
                        // X is 3 bits from byte 1 followed by three 7-bit groups from bytes 2–4,
                        // 24 bits in all. Since + binds tighter than <<, bytes 1, 0, 0, 5 give
                        // ((1<<7)<<7)<<7 + 5 = 2097157.
                        _xPosition = ((((data[1] & 0x07) << 7) + data[2] << 7) + data[3] << 7) + data[4];
                        // Only this protocol checks the frame: all six bytes, status included,
                        // must XOR to zero, so byte 5 must equal the XOR of bytes 0–4.
                        _checksumError = !ChecksumValid(data);
                        break;
                    case Communication.PxV_Sensor.MeasurementRequest.x_speed:
                        if (data.Length != 7)
                            return;
                        // A single speed byte follows the four X bytes, giving 0–127.
                        _speed = data[5] & 0x7F;
                        // refresh x-postions
                        _xPosition = ((((data[1]) & 0x07) * 128 + (data[2] & 0x7F)) * 128 + (data[3] & 0x7F)) * 128 + (data[4] & 0x7F);
                        break;
                    case Communication.PxV_Sensor.MeasurementRequest.x_extendedSpeed:
                        if (data.Length != 8)
                            return;
                        // Extended speed is two 7-bit bytes, 0–16383; bytes 2 and 3 give 2 × 128 +
                        // 3 = 259.
                        _speed = (data[5] & 0x7F) * 128 + (data[6] & 0x7F);
                        _xPosition = ((((data[1]) & 0x07) * 128 + (data[2] & 0x7F)) * 128 + (data[3] & 0x7F)) * 128 + (data[4] & 0x7F);
                        break;

                    case Communication.PxV_Sensor.MeasurementRequest.x_y:
                        if (data.Length != 8)
                            return;
                        // The Y magnitude is 6 bits of byte 5 plus 7 bits of byte 6 (0–8191); bit
                        // 0x40 of byte 5 is the sign.
                        _yPosition = ((data[5] & 0x3F) << 7) + (data[6] & 0x7F); // --Y15-Y14-Y13-Y12-Y11-Y10-Y9
                        // The sign counts only for a non-zero magnitude, so 0 never shows as "-0".
                        _yNegativeSign = ((data[5] & 0x40) == 0x40 && _yPosition != 0) ? true : false;
                        _xPosition = ((((data[1]) & 0x07) * 128 + (data[2] & 0x7F)) * 128 + (data[3] & 0x7F)) * 128 + (data[4] & 0x7F);
                        break;

                    case Communication.PxV_Sensor.MeasurementRequest.x_y_speed:
                        if (data.Length != 9)
                            return;                        
                        // With speed, byte 5 holds the speed and the Y bytes move to 6 and 7.
                        _speed = data[5] & 0x7F;
                        _yPosition = ((data[6] & 0x3F) << 7) + (data[7] & 0x7F); // --Y15-Y14-Y13-Y12-Y11-Y10-Y9
                        _yNegativeSign = ((data[6] & 0x40) == 0x40 && _yPosition != 0) ? true : false;
                        _xPosition = ((((data[1]) & 0x07) * 128 + (data[2] & 0x7F)) * 128 + (data[3] & 0x7F)) * 128 + (data[4] & 0x7F);
                        break;

                    case Communication.PxV_Sensor.MeasurementRequest.x_y_extendedSpeed:
                        if (data.Length != 10)
                            return;
                        // With extended speed, bytes 5–6 hold the speed and Y moves to bytes 7 and
                        // 8.
                        _speed = (data[5] & 0x7F) * 128 + (data[6] & 0x7F);
                        _yPosition = ((data[7] & 0x3F) << 7) + (data[8] & 0x7F); // --Y15-Y14-Y13-Y12-Y11-Y10-Y9
                        _yNegativeSign = ((data[7] & 0x40) == 0x40 && _yPosition != 0) ? true : false;
                        _xPosition = ((((data[1]) & 0x07) * 128 + (data[2] & 0x7F)) * 128 + (data[3] & 0x7F)) * 128 + (data[4] & 0x7F);
                        break;

                    case Communication.PxV_Sensor.MeasurementRequest.marker:
                        if (data.Length != 6)
                            return;
                        // Marker and warning numbers reuse the X layout in bytes 1–4.
                        _markerNo = (((data[1] & 0x07) * 128 + (data[2] & 0x7F)) * 128 + (data[3] & 0x7F)) * 128 + (data[4] & 0x7F);
                        break;
                    case Communication.PxV_Sensor.MeasurementRequest.warning:
                        if (data.Length != 6)
                            return;
                        _warningNo = (((data[1] & 0x07) * 128 + (data[2] & 0x7F)) * 128 + (data[3] & 0x7F)) * 128 + (data[4] & 0x7F);
                        break;

                    // Requests not listed leave all values at 0, and the frame is valid because no
                    // checksum was computed.
                    default:
                        break;
                }
                _frameValid = !_checksumError;
            }
            #endregion


            /// <summary>
            /// Verifies if the whole buffer (including the status byte) can be XOR to zero
            /// </summary>
            /// <param name="buffer"></param>
            /// <returns></returns>
            private bool ChecksumValid(byte[] buffer)
            {
                // XOR of all bytes; for example 0x01, 0x02, 0x03 gives 1 ^ 2 ^ 3 = 0, which counts
                // as valid.
                byte checksum = 0;
                for (int i = 0; i < buffer.Length; i++)
                {
                    checksum ^= buffer[i];
                }
                return checksum == 0;
            }




            public bool Error { get { return _error; } }

            public bool NoPosition { get { return _noPosition; } }

            public bool Warning { get { return _warning; } }

            public bool Event { get { return _event; } }

            public int XPosition { get { return _xPosition; } }


            public int MarkerNo { get { return _markerNo; } }

            public int WarningNo { get { return _warningNo; } }


            /// <summary>
            /// Signal speed
            /// </summary>
            public int Speed { get { return _speed; } }

            public int YPosition { get { return _yPosition; } }

            public bool YNegativeSign
            {
                get { return _yNegativeSign; }
                set { _yNegativeSign = value; }
            }

            public bool ChecksumError { get { return _checksumError; } }

            public bool FrameValid { get { return _frameValid; } }
        }
        #endregion
        #endregion

    }
}
