/*
 * Turns raw frames read from a PxV_Sensor into an XML measurement node for display. Parse must
 * first handle a "PcvStartRequest", which fills the static fields with the protocol to request,
 * the stop-on-bit flags and the scaling. GetMeasurement then reads one frame with that protocol,
 * decodes it through DataMessage, updates two shared counters and builds the node from elements
 * cloned off the DAO templates. All state is static and shared by every caller: the counters go
 * through Interlocked, while the configuration fields are plain writes. ResetCounter sets both
 * counters back to zero.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Threading;

using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using LORVINOR.VsxProtocolDriver.DorbeVex.Data;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    internal static class PcvLlsMeasurementWorker
    {
        /// <summary>
        /// Protocol sent to the sensor on each read; stays ls_protocol2 until Parse sets it from a
        /// start request.
        /// </summary>
        private static PxV_Sensor.MeasurementRequest mMeasurement = PxV_Sensor.MeasurementRequest.ls_protocol2;

        /// <summary>
        /// When a flag is set, GetMeasurement clears continueMeasurement for a frame whose matching
        /// bit is set; each flag is read from the "Measurement" parameters, where only "1" turns it
        /// on.
        /// </summary>
        private static Boolean mStopOnError = false;
        private static Boolean mStopOnNoPos = false;
        private static Boolean mStopOnWarning = false;

        /// <summary>
        /// Every read, failed or not, increments _measurementCounter, while _failureCounter counts
        /// failed reads plus frames that did not decode, so it cannot exceed the first.
        /// </summary>
        private static Int64 _measurementCounter = 0;
        private static Int64 _failureCounter = 0;

        /// <summary>
        /// Multipliers and format strings applied to the raw X position and speed; an empty format
        /// gives plain ToString output.
        /// </summary>
        private static Single _resolutionX        = 1.0f;
        private static Single _resolutionSpeed    = 0.1f;
        private static String _formatXValue       = String.Empty;
        private static String _formatSpeedValue   = "F1";

        #region constructor / destructor
        static PcvLlsMeasurementWorker()
        {
        }
        #endregion

        #region measurement
        /// <summary>
        /// Only the "PcvStartRequest" idType has any effect, and the data argument is not read.
        /// </summary>
        public static void Parse( String idType, Byte[] data, VsxDocument mVsxDoc )
        {
            if (idType == "PcvStartRequest")
            {
                mStopOnError    = mVsxDoc.GetParameterAttributeValue("Measurement", "PcvErrorBit",      "Value") == "1";
                mStopOnNoPos    = mVsxDoc.GetParameterAttributeValue("Measurement", "PcvNoPositionBit", "Value") == "1";
                mStopOnWarning  = mVsxDoc.GetParameterAttributeValue("Measurement", "PcvWarningBit",    "Value") == "1";


                String pcvProtocol = mVsxDoc.GetParameterAttributeValue("Measurement", "PcvProtocol", "Value");

                // A hex value is rewritten as the decimal values of its byte pairs before
                // Enum.Parse sees it, so "0x02" becomes "2", which Enum.Parse reads as a numeric
                // value.
                if (pcvProtocol.StartsWith("0x"))
                {
                    pcvProtocol = ConvertHexToString(pcvProtocol);
                }

                // Text that is neither a member name nor a number makes Enum.Parse throw, and the
                // catch falls back to member x instead of failing the start request.
                try
                {
                    mMeasurement = (PxV_Sensor.MeasurementRequest)Enum.Parse(typeof(PxV_Sensor.MeasurementRequest), pcvProtocol);
                }
                catch( Exception)
                {
                    mMeasurement = PxV_Sensor.MeasurementRequest.x;
                }

                // Case "0" scales by 0.1 with one decimal, so a raw 1234 shows as "123.4 [mm]";
                // "1" scales by 1 and "2" by 10 with no decimals, and any other value keeps the
                // scaling of the previous request.
                switch (mVsxDoc.GetParameterAttributeValue("General", "0x210001", "Value"))
                {
                    case "0":
                        _resolutionX    = 0.1f;
                        _formatXValue   = "F1";
                        break;
                    case "1":
                        _resolutionX    = 1.0f;
                        _formatXValue   = String.Empty;
                        break;
                    case "2":
                        _resolutionX    = 10.0f;
                        _formatXValue   = String.Empty;
                        break;
                    default:
                        break;
                }
    
                // Speed scaling is the same for every start request: a raw 25 shows as "2.5
                // [m/s]".
                _resolutionSpeed  = 0.1f;
                _formatSpeedValue = "F1";
            }
        }

        /// <summary>
        /// Sets both counters to zero so the count, error and ratio values start over.
        /// </summary>
        public static void ResetCounter()
        {
            Interlocked.Exchange(ref _measurementCounter, 0);
            Interlocked.Exchange(ref _failureCounter, 0);
        }

        /// <summary>
        /// Returns false only when the sensor read fails; otherwise measurementNode is replaced by
        /// a fresh shallow copy of the configuration node with one cloned element appended per
        /// value. drawNodes is not touched, and continueMeasurement is only ever set to false here.
        /// </summary>
        public static Boolean GetMeasurement( LORVINOR.VsxProtocolDriver.DorbeVex.Communication.PxV_Sensor mSensor, IParameterDAO mDAO, ref XmlNode measurementNode, ref List<XmlNode> drawNodes, ref bool continueMeasurement)
        {
            // If the sensor read fails, the reading and the failure are counted and the output nodes stay untouched.
            if (mSensor.GetMeasurement(mMeasurement, out Byte[] result) == false)
            {
                Interlocked.Increment(ref _measurementCounter);
                Interlocked.Increment(ref _failureCounter);
                return false;
            }

            DataMessage dataMessage = new DataMessage(result, mMeasurement);

            // A frame that arrives but fails to decode still yields a node and returns true,
            // showing whatever DataMessage left at its defaults.
            Interlocked.Increment(ref _measurementCounter);
            if (!dataMessage.FrameValid)
                Interlocked.Increment(ref _failureCounter);

            // CloneNode(false) copies the element and its attributes but not its children, so
            // writing Value changes only the copy and leaves the DAO template as it was.
            measurementNode = mDAO.GetMeasurementConfiguration().CloneNode(false);

            XmlElement element;
            element = mDAO.GetMeasurement( PcvMeasurement.Count.ToString() ).CloneNode(false) as XmlElement;
            element.Attributes[Attributes.Value.ToString()].Value = Interlocked.Read( in _measurementCounter ).ToString();
            measurementNode.AppendChild(element);

            element = mDAO.GetMeasurement(PcvMeasurement.Error.ToString()).CloneNode(false) as XmlElement;
            element.Attributes[Attributes.Value.ToString()].Value = Interlocked.Read(in _failureCounter).ToString();
            measurementNode.AppendChild(element);

            element = mDAO.GetMeasurement(PcvMeasurement.RatioError.ToString()).CloneNode(false) as XmlElement;
            // Integer percentage, truncated: 1 failure in 3 reads gives 100 / 3 = 33; the zero
            // check keeps the division from running on an empty count.
            element.Attributes[Attributes.Value.ToString()].Value =
                Interlocked.Read(in _measurementCounter) == 0 ?
                "0" : ((Interlocked.Read(in _failureCounter) * 100) / (Interlocked.Read(in _measurementCounter))).ToString();
            measurementNode.AppendChild(element);


            // Each status bit appears as "1" in red when set and "0" in gray when clear.
            element = mDAO.GetMeasurement(PcvMeasurement.NoPosition.ToString()).CloneNode(false) as XmlElement;
            element.Attributes[Attributes.ColorCode.ToString()].Value = dataMessage.NoPosition ? "red" : "gray";
            element.Attributes[Attributes.Value.ToString()].Value = dataMessage.NoPosition ? "1" : "0";
            measurementNode.AppendChild(element);

            element = mDAO.GetMeasurement(PcvMeasurement.ErrorBit.ToString()).CloneNode(false) as XmlElement;
            element.Attributes[Attributes.ColorCode.ToString()].Value = dataMessage.Error ? "red" : "gray";
            element.Attributes[Attributes.Value.ToString()].Value = dataMessage.Error ? "1" : "0";
            measurementNode.AppendChild(element);

            element = mDAO.GetMeasurement(PcvMeasurement.WarningBit.ToString()).CloneNode(false) as XmlElement;
            element.Attributes[Attributes.ColorCode.ToString()].Value = dataMessage.Warning ? "red" : "gray";
            element.Attributes[Attributes.Value.ToString()].Value = dataMessage.Warning ? "1" : "0";
            measurementNode.AppendChild(element);


            // The marker protocol carries a marker number in place of a position, so it gets no
            // measuring result.
            if (mMeasurement != PxV_Sensor.MeasurementRequest.ls_protocol2_marker)
            {
                element = mDAO.GetMeasurement(PcvMeasurement.MeasuringResult.ToString()).CloneNode(false) as XmlElement;
                element.Attributes[Attributes.Value.ToString()].Value = (dataMessage.XPosition * _resolutionX).ToString(_formatXValue) + " [mm]";
                measurementNode.AppendChild(element);
            }

            if (mMeasurement == PxV_Sensor.MeasurementRequest.ls_protocol1_speed ||
                mMeasurement == PxV_Sensor.MeasurementRequest.ls_protocol2_speed)
            {
                element = mDAO.GetMeasurement(PcvMeasurement.MeasuredSpeed.ToString()).CloneNode(false) as XmlElement;
                // A raw speed of -1 (top bit set in the frame) is shown as "-" rather than scaled.
                element.Attributes[Attributes.Value.ToString()].Value = dataMessage.Speed == -1 ? "-" : (dataMessage.Speed * _resolutionSpeed).ToString(_formatSpeedValue) + " [m/s]";
                measurementNode.AppendChild(element);
            }

            if (mMeasurement == PxV_Sensor.MeasurementRequest.ls_protocol2_marker)
            {
                element = mDAO.GetMeasurement(PcvMeasurement.MarkerNo.ToString()).CloneNode(false) as XmlElement;
                element.Attributes[Attributes.Value.ToString()].Value = dataMessage.MarkerNo.ToString();
                measurementNode.AppendChild(element);
            }

            // The stop check runs after the node is complete, so the frame that triggers the stop
            // is still returned to the caller.
            if ((mStopOnError && dataMessage.Error) ||
                (mStopOnNoPos && dataMessage.NoPosition) ||
                (mStopOnWarning && dataMessage.Warning))
            {
                continueMeasurement = false;
            }

            return true;
        }
        #endregion

        #region helper
        /// <summary>
        /// Takes two hex digits at a time and appends each byte's decimal value with no separator:
        /// "0x0A05" gives "10" then "5", that is "105".
        /// </summary>
        private static String ConvertHexToString(String hexValue)
        {
            String ConvHexValue = "";
            if (hexValue.StartsWith("0x")) hexValue = hexValue.Substring(2);
            while (hexValue.Length > 0)
            {
                ConvHexValue += Convert.ToUInt32(hexValue.Substring(0, 2), 16).ToString();
                hexValue = hexValue.Substring(2, hexValue.Length - 2);
            }
            return ConvHexValue;
        }
        #endregion

        #region DataMessage
        /// <summary>
        /// Decodes one frame; each field keeps its default unless the frame passes the checks of
        /// its protocol, and FrameValid is set only then.
        /// </summary>
        internal class DataMessage
        {
            private Boolean _error      = false;
            private Boolean _noPosition = false;
            private Boolean _warning    = false;

            private Int32 _xPosition = 0;
            private Int32 _markerNo  = 0;
            private Int32 _speed     = 0;
            private Boolean _frameValid = false;


            public DataMessage( Byte[] data, PxV_Sensor.MeasurementRequest protocolType )
            {
                // Under four bytes nothing is decoded: the status bits stay false and the frame
                // stays invalid.
                if (data == null || data.Length < 4)
                {
                    return;
                }

                // The top bits of the first byte carry the status flags, and its low three bits
                // are the high part of a 19-bit value completed by the next two bytes.
                _noPosition = ((data[0] & 0x80) == 0x80);
                _warning    = ((data[0] & 0x08) == 0x08);
                _error      = ((data[0] & 0x40) == 0x40);

                switch (protocolType)
                {
                    case PxV_Sensor.MeasurementRequest.ls_protocol1:
                        if (data.Length != 6) return;

                        // Example: bytes 0x01, 0x02, 0x03 give (1 * 256 + 2) * 256 + 3 = 66051,
                        // and the largest value is 524287.
                        int position1 = ((data[0] & 0x07) * 256 + data[1]) * 256 + data[2];
                        int position2 = ((data[3] & 0x07) * 256 + data[4]) * 256 + data[5];

                        // The position is sent twice, and a mismatch returns before FrameValid is
                        // set.
                        if (position1 != position2) return;

                        _xPosition = position1;

                        break;

                    case PxV_Sensor.MeasurementRequest.ls_protocol1_speed:
                        if (data.Length != 8) return;

                        int positionWithSpeedAnd1 = ((data[0] & 0x07) * 256 + data[1]) * 256 + data[2];
                        int positionWithSpeedAnd2 = ((data[4] & 0x07) * 256 + data[5]) * 256 + data[6];

                        if (positionWithSpeedAnd1 != positionWithSpeedAnd2) return;

                        _xPosition = positionWithSpeedAnd1;

                        // Speed sits in the low seven bits of its byte, with the top bit meaning
                        // no speed (-1); both copies must agree or the frame stays invalid.
                        int speed1 = ((data[3] & 0x80) == 0x80) ? -1 : (data[3] & 0x7F);
                        int speed2 = ((data[7] & 0x80) == 0x80) ? -1 : (data[7] & 0x7F);

                        if (speed1 != speed2) return;

                        _speed = speed1;

                        break;

                    case PxV_Sensor.MeasurementRequest.ls_protocol2:
                        // Only the length is checked here, as the position is sent once; the
                        // fourth byte is not read.
                        if (data.Length != 4) return;
                        _xPosition = ((data[0] & 0x07) * 256 + data[1]) * 256 + data[2];
                        break;

                    case PxV_Sensor.MeasurementRequest.ls_protocol2_speed:
                        if (data.Length != 5) return;
                        // Same speed layout as the doubled variant, but with a single copy and
                        // nothing to compare.
                        _speed = ((data[3] & 0x80) == 0x80) ? -1 : (data[3] & 0x7F);
                        _xPosition = ((data[0] & 0x07) * 256 + data[1]) * 256 + data[2];
                        break;

                    case PxV_Sensor.MeasurementRequest.ls_protocol2_marker:
                        // The marker number uses the same 19-bit layout as the position.
                        _markerNo = ((data[0] & 0x07) * 256 + data[1]) * 256 + data[2];
                        break;

                    // Any other protocol, including the fallback from Parse, ends up valid with
                    // only the status bits decoded.
                    default:
                        break;
                }
                // Reached only when the selected protocol's checks have all passed.
                _frameValid = true;
            }

            public Boolean Error        {get{return _error;}}
            public Boolean NoPosition   {get{return _noPosition;}}
            public Boolean Warning      {get { return _warning; } }
            public Int32 XPosition      {get{return _xPosition;}}
            public Int32 MarkerNo       {get{return _markerNo;}}
            public Int32 Speed          {get { return _speed; } }
            public Boolean FrameValid   {get { return _frameValid; } }


            private Boolean checkXOR( Byte [] data )
            {
                for (int i = 1; i < data.Length-1; i++)
                {
                }
                return true;
            }
        }
        #endregion
    }
}
