/*
 * Turns raw frames from a PxV_Sensor into XML display nodes for a family of line-scan protocols.
 * On a "PcvStartRequest", Parse reads the stop flags, the protocol and the position and speed
 * resolutions from a VsxDocument and keeps them in static fields. GetMeasurement then reads one
 * frame with that protocol and decodes it with the nested DataMessage. It updates the shared frame
 * and failure counters and fills a shallow clone of the measurement configuration with counter,
 * status and value elements. Every setting is static, so it holds for all later calls until the
 * next start request, and a setting whose value matches no case keeps its earlier value.
 */
using LORVINOR.VC_DorbeVex.Common.AllUnitsAndFunctions;
using LORVINOR.VC_DorbeVex.Data;
using System;
using System.Collections.Generic;
using System.Xml;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    internal static class PcvLlsMeasurementWorker
    {
        #region Members

        // arm the sensor for a measurement
        private static LORVINOR.VC_DorbeVex.Communication.PxV_Sensor.MeasurementRequest mMeasurement = Communication.PxV_Sensor.MeasurementRequest.ls_protocol2;
        /// <summary>
        /// The three stop flags are true only when their parameter is exactly "1"; when set,
        /// GetMeasurement clears continueMeasurement if the matching status bit is set in a frame.
        /// </summary>
        private static bool mStopOnError = false;
        private static bool mStopOnNoPos = false;
        private static bool mStopOnWarning = false;

        //statistical
        private static long _measurementCounter = 0;
        /// <summary>
        /// Counts frames whose DataMessage is not FrameValid; both counters change only through
        /// Interlocked and are cleared together by ResetCounter.
        /// </summary>
        private static long _failureCounter = 0;

        //resoltion parameter
        private static float _resolutionX = 1;              //Resolution with which the sensor measures
        private static float _resolutionSpeed = 0.1f;       //Resolution with which the sensor measures the speed
        /// <summary>
        /// An empty format makes ToString use the general format, so whole-number resolutions print
        /// without fixed decimals.
        /// </summary>
        private static string _formatXValue = string.Empty; // Format for output
        private static string _formatSpeedValue = "F1";     // Format for output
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
                PcvLlsMeasurementWorker.mStopOnError = mVsxDoc.GetParameterAttributeValue("Measurement", "PcvErrorBit", "Value") == "1";
                PcvLlsMeasurementWorker.mStopOnNoPos = mVsxDoc.GetParameterAttributeValue("Measurement", "PcvNoPositionBit", "Value") == "1";
                PcvLlsMeasurementWorker.mStopOnWarning = mVsxDoc.GetParameterAttributeValue("Measurement", "PcvWarningBit", "Value") == "1";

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
                    // An unparsable protocol falls back to x. The DataMessage switch here does not
                    // list x, so such frames decode only the status bits, leave everything else at
                    // 0 and count as valid.
                    mMeasurement = Communication.PxV_Sensor.MeasurementRequest.x;
                }

                // Resolution
                string _sensorResolution = mVsxDoc.GetParameterAttributeValue("General", "0x210001", "Value");
                // Only the exact strings "0", "1" and "2" are matched: 0.1 mm steps with one
                // decimal, whole millimetres, or steps of 10. For example, raw 1234 prints as
                // "123.4", "1234" or "12340".
                switch (_sensorResolution)
                {
                    case "0":
                        _resolutionX = 0.1f; _formatXValue = "F1";
                        break;
                    case "1":
                        _resolutionX = 1; _formatXValue = string.Empty;
                        break;
                    case "2":
                        _resolutionX = 10; _formatXValue = string.Empty;
                        break;

                    // Unknown codes keep the factor and format from the previous start request or
                    // from the field initializers.
                    default:
                        break;
                }

                string _sensorResolutionVelocity = mVsxDoc.GetParameterAttributeValue("General", "0xA80001", "Value");
                // Speed codes "0" to "2" select 0.1, 0.01 or 0.001 m/s per raw unit, each with a
                // matching number of decimals; raw 57 with code "1" prints as "0.57".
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
            System.Threading.Interlocked.Exchange(ref PcvLlsMeasurementWorker._measurementCounter, 0);
            System.Threading.Interlocked.Exchange(ref PcvLlsMeasurementWorker._failureCounter, 0);
        }

        /// <summary>
        /// Reads exactly one frame per call. On success measurementNode is replaced by a new node,
        /// and continueMeasurement is only ever cleared here; otherwise it keeps whatever value the
        /// caller set.
        /// </summary>
        public static bool GetMeasurement(LORVINOR.VC_DorbeVex.Communication.PxV_Sensor mSensor, IParameterDAO mDAO, ref XmlNode measurementNode, ref List<XmlNode> drawNodes, ref bool continueMeasurement)
        {
            //refreshing is done outside; this method do not refresh the values
            byte[] measurementBuffer;
            // This returns false only when the sensor read fails. The counter below counts every
            // frame read, and a frame DataMessage rejects is counted as a failure too.
            if (mSensor.GetMeasurement(mMeasurement, out measurementBuffer) == false)
                return false;
            // parse data and generate mesaage
            DataMessage dataMessage = new DataMessage(measurementBuffer, mMeasurement);

            // Increment counters
            System.Threading.Interlocked.Increment(ref _measurementCounter);
            if (!dataMessage.FrameValid)
                System.Threading.Interlocked.Increment(ref _failureCounter);

            // Create XML data
            measurementNode = mDAO.GetMeasurementConfiguration().CloneNode(false);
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
            // Truncated integer percentage: 3 failures in 7 frames gives 300 / 7 = 42. A zero
            // frame count yields "0" and avoids dividing by zero.
            element.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = System.Threading.Interlocked.Read(ref _measurementCounter) == 0 ? "0" : (System.Threading.Interlocked.Read(ref _failureCounter) * 100 / System.Threading.Interlocked.Read(ref _measurementCounter)).ToString();
            measurementNode.AppendChild(element);

            element = mDAO.GetMeasurement(LORVINOR.Foundation.Protocol.Xml.Vsx.PcvMeasurement.NoPosition.ToString()).CloneNode(false) as XmlElement;
            // Status flags are shown as background colours: red when the bit is set in the frame,
            // gray otherwise.
            element.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.BackgroundBrush.ToString()].Value = dataMessage.NoPosition == true ? "red" : "gray";
            measurementNode.AppendChild(element);

            element = mDAO.GetMeasurement(LORVINOR.Foundation.Protocol.Xml.Vsx.PcvMeasurement.Fehler.ToString()).CloneNode(false) as XmlElement;
            element.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.BackgroundBrush.ToString()].Value = dataMessage.Error == true ? "red" : "gray";
            measurementNode.AppendChild(element);

            element = mDAO.GetMeasurement(LORVINOR.Foundation.Protocol.Xml.Vsx.PcvMeasurement.Warning.ToString()).CloneNode(false) as XmlElement;
            element.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.BackgroundBrush.ToString()].Value = dataMessage.Warning == true ? "red" : "gray";
            measurementNode.AppendChild(element);

            // Marker frames put a marker number into the position bytes, so no X position is shown
            // for them.
            if (mMeasurement != Communication.PxV_Sensor.MeasurementRequest.ls_protocol2_marker)
            {
                element = mDAO.GetMeasurement(LORVINOR.Foundation.Protocol.Xml.Vsx.PcvMeasurement.XPosition.ToString()).CloneNode(false) as XmlElement;
                // Raw position times the resolution; for example 1234 × 0.1 with format "F1" gives
                // "123.4 [mm]".
                element.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = (dataMessage.XPosition * _resolutionX).ToString(_formatXValue) + " [mm]";
                measurementNode.AppendChild(element);
            }


            // Speed is shown only for the two speed protocols.
            if (mMeasurement == Communication.PxV_Sensor.MeasurementRequest.ls_protocol1_speed ||
                mMeasurement == Communication.PxV_Sensor.MeasurementRequest.ls_protocol2_speed
                )
            {
                element = mDAO.GetMeasurement(LORVINOR.Foundation.Protocol.Xml.Vsx.PcvMeasurement.XSpeed.ToString()).CloneNode(false) as XmlElement;
                // A raw speed of -1 comes from a set high bit in the speed byte and is shown as
                // "-".
                element.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.Speed == -1 ? "-" : (dataMessage.Speed * _resolutionSpeed).ToString(_formatSpeedValue) + " [m/s]";
                measurementNode.AppendChild(element);
            }
            if (mMeasurement == Communication.PxV_Sensor.MeasurementRequest.ls_protocol2_marker)
            {
                element = mDAO.GetMeasurement(LORVINOR.Foundation.Protocol.Xml.Vsx.PcvMeasurement.Marker.ToString()).CloneNode(false) as XmlElement;
                element.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.MarkerNo.ToString();
                measurementNode.AppendChild(element);
            }
            

            // Checks
            if ((mStopOnError && dataMessage.Error) ||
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
            

            // data section
            private int _xPosition;
            /// <summary>
            /// _markerNo is filled only for ls_protocol2_marker and _speed only for the speed
            /// protocols; all other fields stay 0.
            /// </summary>
            private int _markerNo;
            private int _speed;
            /// <summary>
            /// Stays false unless the constructor reaches its end, so every early return marks the
            /// frame as rejected.
            /// </summary>
            private bool _frameValid;
           
            #endregion






            /// <summary>
            /// The status bits are decoded from the first byte of any frame with at least 4 bytes,
            /// before the protocol's length check. A frame rejected later can therefore still
            /// report Error, Warning or NoPosition.
            /// </summary>
            public DataMessage(byte[] data, Communication.PxV_Sensor.MeasurementRequest protocolType)
            {
                // check length
                if (data == null || data.Length < 4)
                    return;

                // get status byte
                _noPosition = (data[0] & 0x80) == 0x80 ? true : false;
                _warning = (data[0] & 0x08) == 0x08 ? true : false;
                _error = (data[0] & 0x40) == 0x40 ? true : false;

                // Each protocol except the marker one expects a fixed frame length; any other
                // length returns early with the position left at 0.
                switch (protocolType)
                {
                    case Communication.PxV_Sensor.MeasurementRequest.ls_protocol1:
                        if (data.Length != 6)
                            return;
                        // The position is the low 3 bits of byte 0 followed by bytes 1 and 2.
                        // Because + binds tighter than <<, bytes 0x01 0x02 0x03 give ((1<<8)+2)<<8
                        // + 3 = 66051.
                        int test = (((data[0] & 0x07) << 8) + data[1] << 8) + data[2];
                        int test2 = (((data[3] & 0x07) << 8) + data[4] << 8) + data[5];
                        // Protocol 1 sends the position twice, in bytes 0–2 and 3–5; if the two
                        // copies differ, the frame is rejected.
                        if (test != test2)
                        {
                            return;
                        }
                        _xPosition = (((data[0] & 0x07) << 8) + data[1] << 8) + data[2];
                        break;
                    case Communication.PxV_Sensor.MeasurementRequest.ls_protocol1_speed:
                        if (data.Length != 8)
                            return;
                        test = (((data[0] & 0x07) << 8) + data[1] << 8) + data[2];
                        // With speed, the second copy of the position sits in bytes 4–6, and the
                        // two speed copies are in bytes 3 and 7.
                        test2 = (((data[4] & 0x07) << 8) + data[5] << 8) + data[6];
                        if (test != test2)
                        {
                            return;
                        }
                        _xPosition = (((data[0] & 0x07) << 8) + data[1] << 8) + data[2];

                        //Speed value
                        int speed_test = (data[3]&0x80)==0x80? -1: data[3]&0x7F;
                        // A set high bit means no speed and gives -1; otherwise the low 7 bits
                        // give 0–127. Both copies must agree, including on -1, or the frame is
                        // rejected.
                        int speed_test2 = (data[7] & 0x80) == 0x80 ? -1 : data[7] & 0x7F;
                        if (speed_test != speed_test2)
                        {
                            return;
                        }
                        _speed = speed_test;
                        break;
                    case Communication.PxV_Sensor.MeasurementRequest.ls_protocol2:
                        if (data.Length != 4)
                            return;
                        // Protocol 2 carries the position once; byte 3 is not read.
                        _xPosition = (((data[0] & 0x07) << 8) + data[1] << 8) + data[2];
                        break;
                    case Communication.PxV_Sensor.MeasurementRequest.ls_protocol2_speed:
                        if (data.Length != 5)
                            return;

                        // Byte 3 holds the speed, with the same -1 rule as protocol 1.
                        _speed = (data[3] & 0x80) == 0x80 ? -1 : data[3] & 0x7F;
                        _xPosition = (((data[0] & 0x07) << 8) + data[1] << 8) + data[2];
                        break;
                    case Communication.PxV_Sensor.MeasurementRequest.ls_protocol2_marker:
                        // Marker frames reuse the position bytes for the marker number and have no
                        // exact length check, only the minimum of 4 bytes.
                        _markerNo = (((data[0] & 0x07) << 8) + data[1] << 8) + data[2];
                        break;
                    // Any other request, including the x fallback, leaves position, speed and
                    // marker at 0 and still marks the frame valid.
                    default:
                        break;
                }
                _frameValid = true;
            }


            private bool checkXOR(byte[] data)
            {
                for (int i = 1; i < (data.Length - 1); i++)
                {
                }
                return true;
            }


            public bool Error { get { return _error; } }

            public bool NoPosition { get { return _noPosition; } }

            public bool Warning { get { return _warning; } }

         

            public int XPosition { get { return _xPosition; } }


            public int MarkerNo { get { return _markerNo; } }


            /// <summary>
            /// Signal speed
            /// </summary>
            public int Speed { get { return _speed; } }

            public bool FrameValid { get { return _frameValid; } }

        }
        #endregion
        #endregion
    }
}
