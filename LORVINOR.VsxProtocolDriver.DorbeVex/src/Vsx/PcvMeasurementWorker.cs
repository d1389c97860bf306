/*
 * Decodes measurement frames from a PCV/PXV-type sensor and renders them as XML result nodes.
 * Parse runs when a start request arrives: it reads the configured frame type, the stop-on-status
 * flags and the X/Y unit settings from the VSX document into static fields. GetMeasurement then
 * polls the sensor with that frame type, decodes the bytes through DataMessage, updates the shared
 * totals and appends one cloned node per displayed value to the caller's measurement node. All
 * settings and the last decoded frame are static, so every caller shares them until the next Parse
 * or poll changes them.
 */
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using LORVINOR.VsxProtocolDriver.DorbeVex.Data;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    /// <summary>
    /// Holds all state in static fields, so there is one configuration and one pair of totals per
    /// process. Parse should run before GetMeasurement; otherwise the defaults below apply (frame
    /// type x, X and Y resolution 1, speed 0.1 with one decimal).
    /// </summary>
    internal static class PcvMeasurementWorker
    {
        /// <summary>
        /// Frame type both requested from the sensor and used to decode its reply; Parse replaces
        /// it on each start request.
        /// </summary>
        private static PxV_Sensor.MeasurementRequest mMeasurement = PxV_Sensor.MeasurementRequest.x;
        /// <summary>
        /// Stop flags: when one is set and the matching status bit appears in a frame,
        /// GetMeasurement clears continueMeasurement.
        /// </summary>
        private static bool mStopOnError = false;
        private static bool mStopOnNoPos = false;
        private static bool mStopOnWarning = false;
        private static bool mStopOnEvent = false;
        /// <summary>
        /// Running totals of polled frames and of frames whose FrameValid is false. They are read
        /// and written only through Interlocked, and ResetCounter sets them to zero.
        /// </summary>
        private static Int64 _measurementCounter = 0;
        private static Int64 _failureCounter = 0;
        /// <summary>
        /// Scale factors and format strings that turn raw X, Y and speed counts into millimetre and
        /// m/s text.
        /// </summary>
        private static float _resolutionX = 1;
        private static float _resolutionY = 1;
        private static float _resolutionSpeed = 0.1f;
        private static string _formatXValue = string.Empty;
        private static string _formatYValue = string.Empty;
        private static string _formatSpeedValue = "F1";

        /// <summary>
        /// Last decoded frame; GetMeasurement reuses it when called without refreshing, and it
        /// stays null until the first successful poll.
        /// </summary>
        private static DataMessage dataMessage = null;

        /// <summary>
        /// Decodes one raw sensor frame in its constructor; the getters below then expose fixed
        /// values. Any frame that is rejected keeps every field at its default, including
        /// FrameValid = false.
        /// </summary>
        internal class DataMessage
        {
            /// <summary>
            /// Byte offsets within a frame: the status bits sit in byte 0, and the position data
            /// starts at byte 1.
            /// </summary>
            public enum DataPositions
            {
                Status = 0,
                XData = 1,
                CheckByte = 5,
                DataLength = 6
            }

            bool _error = false;
            bool _noPosition = false;
            bool _warning = false;
            bool _event = false;
            int _xPosition = 0;
            int _markerNo = 0;
            int _warningNo = 0;
            int _speed = 0;
            int _yPosition = 0;
            bool _yNegativeSign = false;
            bool _checksumError = false;
            bool _frameValid = false;

            /// <summary>
            /// Frames shorter than 6 bytes or null return at once, leaving FrameValid false, so
            /// GetMeasurement counts them as failures.
            /// </summary>
            public DataMessage(byte[] data, PxV_Sensor.MeasurementRequest protocolType)
            {
                if (data == null || data.Length < 6)
                    return;

                // Clears bit 7 of every byte in the caller's array in place, so each byte carries
                // 7 data bits; the checksum below is also computed over these masked bytes.
                for (int i = 0; i < data.Length; i++)
                    data[i] = (byte)(data[i] & 0x007f);

                // The low four bits of the status byte are read for every frame type, before the
                // length check of each case.
                _error = (data[(int)DataPositions.Status] & 0x01) == 0x01;
                _noPosition = (data[(int)DataPositions.Status] & 0x02) == 0x02;
                _warning = (data[(int)DataPositions.Status] & 0x04) == 0x04;
                _event = (data[(int)DataPositions.Status] & 0x08) == 0x08;

                // Each case accepts only its exact frame length; on a mismatch it returns before
                // _frameValid is set, so the frame is reported as invalid.
                switch (protocolType)
                {
                    case PxV_Sensor.MeasurementRequest.x:
                        {
                            if (data.Length != 6)
                                return;
                            // Joins four 7-bit groups into a 28-bit X value, most significant
                            // first. For example, bytes 0x00, 0x01, 0x02, 0x03 give
                            // ((0*128+1)*128+2)*128+3 = 16643.
                            _xPosition =
                                 (((data[(int)DataPositions.XData] & 0x7F) * 128 + data[(int)DataPositions.XData + 1]) * 128 + data[(int)DataPositions.XData + 2]) * 128 + data[(int)DataPositions.XData + 3];
                            // The XOR check is computed only in this case; every other accepted
                            // frame keeps _checksumError false and so ends up with FrameValid
                            // true.
                            _checksumError = !ChecksumValid(data);
                        }
                        break;

                    case PxV_Sensor.MeasurementRequest.x_speed:
                        {
                            if (data.Length != 7)
                                return;
                            // A one-byte speed follows the four X bytes, and the final byte is not
                            // read.
                            _speed = (int)(data[(int)DataPositions.XData + 4] & 0x7F);
                            _xPosition =
                                 (((data[(int)DataPositions.XData] & 0x7F) * 128 + (data[(int)DataPositions.XData + 1] & 0x7F)) * 128 + (data[(int)DataPositions.XData + 2] & 0x7F)) * 128 + (data[(int)DataPositions.XData + 3] & 0x7F);
                        }
                        break;

                    case PxV_Sensor.MeasurementRequest.x_extendedSpeed:
                        {
                            if (data.Length != 8)
                                return;
                            // Extended speed uses two 7-bit groups, for example 0x01, 0x10 gives
                            // 1*128+16 = 144.
                            _speed = (data[(int)DataPositions.XData + 4] & 0x7F) * 128 + (data[(int)DataPositions.XData + 5] & 0x7F);
                            _xPosition =
                                 (((data[(int)DataPositions.XData] & 0x7F) * 128 + (data[(int)DataPositions.XData + 1] & 0x7F)) * 128 + (data[(int)DataPositions.XData + 2] & 0x7F)) * 128 + (data[(int)DataPositions.XData + 3] & 0x7F);
                        }
                        break;

                    case PxV_Sensor.MeasurementRequest.x_y:
                        {
                            if (data.Length != 8)
                                return;
                            // Y is a 13-bit magnitude: the low 6 bits of the first byte times 128
                            // plus the next 7 bits. Bit 0x40 of that first byte is the sign. For
                            // example, 0x41, 0x05 gives magnitude 133 with the sign set.
                            _yPosition = (data[(int)DataPositions.XData + 4] & 0x3F) * 128 + (data[(int)DataPositions.XData + 5] & 0x7F);
                            // The sign is dropped when the magnitude is zero, so a zero Y is never
                            // shown as "-0".
                            _yNegativeSign = ((data[(int)DataPositions.XData + 4] & 0x40) == 0x40) && (_yPosition != 0);
                            _xPosition =
                                 (((data[(int)DataPositions.XData] & 0x7F) * 128 + (data[(int)DataPositions.XData + 1] & 0x7F)) * 128 + (data[(int)DataPositions.XData + 2] & 0x7F)) * 128 + (data[(int)DataPositions.XData + 3] & 0x7F);
                        }
                        break;

                    case PxV_Sensor.MeasurementRequest.x_y_speed:
                        {
                            if (data.Length != 9)
                                return;
                            // Here the speed byte comes before the Y bytes, which shifts Y one
                            // byte later than in the x_y layout.
                            _speed = (int)(data[(int)DataPositions.XData + 4] & 0x7F);
                            _yPosition = (data[(int)DataPositions.XData + 5] & 0x3F) * 128 + (data[(int)DataPositions.XData + 6] & 0x7F);
                            _yNegativeSign = ((data[(int)DataPositions.XData + 5] & 0x40) == 0x40) && (_yPosition != 0);
                            _xPosition =
                                 (((data[(int)DataPositions.XData] & 0x7F) * 128 + (data[(int)DataPositions.XData + 1] & 0x7F)) * 128 + (data[(int)DataPositions.XData + 2] & 0x7F)) * 128 + (data[(int)DataPositions.XData + 3] & 0x7F);

                        }
                        break;

                    case PxV_Sensor.MeasurementRequest.x_y_extendedSpeed:
                        {
                            if (data.Length != 10)
                                return;
                            // Two speed bytes come first, then two Y bytes, so Y and its sign bit
                            // start at XData + 6.
                            _speed = (data[(int)DataPositions.XData + 4] & 0x7F) * 128 + (data[(int)DataPositions.XData + 5] & 0x7F);
                            _yPosition = (data[(int)DataPositions.XData + 6] & 0x3F) * 128 + (data[(int)DataPositions.XData + 7] & 0x7F);
                            _yNegativeSign = ((data[(int)DataPositions.XData + 6] & 0x40) == 0x40) && (_yPosition != 0);
                            _xPosition =
                                 (((data[(int)DataPositions.XData] & 0x7F) * 128 + (data[(int)DataPositions.XData + 1] & 0x7F)) * 128 + (data[(int)DataPositions.XData + 2] & 0x7F)) * 128 + (data[(int)DataPositions.XData + 3] & 0x7F);
                        }
                        break;

                    case PxV_Sensor.MeasurementRequest.marker:
                        {
                            if (data.Length != 6)
                                return;
                            // Like the X value, but the first byte keeps only its low 3 bits, so
                            // the result fits in 24 bits.
                            _markerNo =
                                (((data[(int)DataPositions.XData] & 0x07) * 128 + (data[(int)DataPositions.XData + 1] & 0x7F)) * 128 + (data[(int)DataPositions.XData + 2] & 0x7F)) * 128 + (data[(int)DataPositions.XData + 3] & 0x7F);
                        }
                        break;

                    case PxV_Sensor.MeasurementRequest.warning:
                        {
                            if (data.Length != 6)
                                return;
                            _warningNo =
                                (((data[(int)DataPositions.XData] & 0x07) * 128 + (data[(int)DataPositions.XData + 1] & 0x7F)) * 128 + (data[(int)DataPositions.XData + 2] & 0x7F)) * 128 + (data[(int)DataPositions.XData + 3] & 0x7F);
                        }
                        break;
                    // These frame types, and any type not listed (such as the ls_protocol ones),
                    // decode only the status bits; the frame is then reported as valid.
                    case PxV_Sensor.MeasurementRequest.error:
                        break;
                    case PxV_Sensor.MeasurementRequest.PGV_Req_A:
                        break;
                    case PxV_Sensor.MeasurementRequest.x_y_speed_angle:
                        break;
                    case PxV_Sensor.MeasurementRequest.PGV_Req_B:
                        break;
                    case PxV_Sensor.MeasurementRequest.x_y_speed_z:
                        break;
                    case PxV_Sensor.MeasurementRequest.PGV_RIGHT_DIRECTION:
                        break;
                    default:
                        break;
                }
                // Reached only when the length check passed, so FrameValid is true unless the
                // x-frame checksum failed.
                _frameValid = !_checksumError;
            }

            /// <summary>
            /// XOR of all bytes, check byte included, must be zero. For example, data bytes 0x00,
            /// 0x00, 0x00, 0x01, 0x02 XOR to 0x03, so a check byte of 0x03 makes the total 0.
            /// </summary>
            private bool ChecksumValid(byte[] buffer)
            {
                byte resultXor = 0x00;
                for (int i = 0; i < buffer.Length; i++)
                    resultXor ^= buffer[i];

                return resultXor == 0;
            }

            public bool Error { get => _error; }

            public bool NoPosition { get => _noPosition; }

            public bool Warning { get => _warning; }

            public bool Event { get => _event; }

            public int XPosition { get => _xPosition; }

            public int MarkerNo { get => _markerNo; }

            public int WarningNo { get => _warningNo; }

            public int Speed { get => _speed; }

            public int YPosition { get => _yPosition; }

            /// <summary>
            /// The only settable property; it lets code outside the decoder change the sign that
            /// GetMeasurement prints.
            /// </summary>
            public bool YNegativeSign { get => _yNegativeSign; set => _yNegativeSign = value; }

            public bool ChecksumError { get => _checksumError; }

            public bool FrameValid { get => _frameValid; }
        }

        /// <summary>
        /// Acts only on a start request; any other idType leaves all settings unchanged. Each flag
        /// is true only when its parameter value is exactly the string "1".
        /// </summary>
        public static void Parse(string idType, byte[] data, VsxDocument mVsxDoc)
        {
            if (idType == Enum.GetName(typeof(NodeNames), NodeNames.PcvStartRequest))
            {
                mStopOnEvent = mVsxDoc.GetParameterAttributeValue(Enum.GetName(typeof(ParameterTypes), ParameterTypes.Measurement), Enum.GetName(typeof(PcvMeasurement), PcvMeasurement.PcvEventBit), Enum.GetName(typeof(Attributes), Attributes.Value)) == "1";
                mStopOnError = mVsxDoc.GetParameterAttributeValue(Enum.GetName(typeof(ParameterTypes), ParameterTypes.Measurement), Enum.GetName(typeof(PcvMeasurement), PcvMeasurement.PcvErrorBit), Enum.GetName(typeof(Attributes), Attributes.Value)) == "1";
                mStopOnNoPos = mVsxDoc.GetParameterAttributeValue(Enum.GetName(typeof(ParameterTypes), ParameterTypes.Measurement), Enum.GetName(typeof(PcvMeasurement), PcvMeasurement.PcvNoPositionBit), Enum.GetName(typeof(Attributes), Attributes.Value)) == "1";
                mStopOnWarning = mVsxDoc.GetParameterAttributeValue(Enum.GetName(typeof(ParameterTypes), ParameterTypes.Measurement), Enum.GetName(typeof(PcvMeasurement), PcvMeasurement.PcvWarningBit), Enum.GetName(typeof(Attributes), Attributes.Value)) == "1";

                // Maps the configured protocol string to a frame type by exact text match, so case
                // matters ("0xA0" matches but "0xa0" does not). Unknown or missing values fall
                // back to x.
                string protocolType = mVsxDoc.GetParameterAttributeValue(Enum.GetName(typeof(ParameterTypes), ParameterTypes.Measurement), Enum.GetName(typeof(PcvMeasurement), PcvMeasurement.PcvProtocol), Enum.GetName(typeof(Attributes), Attributes.Value));
                switch (protocolType)
                {
                    case "0x84":
                        mMeasurement = PxV_Sensor.MeasurementRequest.x;
                        break;
                    case "0x88":
                        mMeasurement = PxV_Sensor.MeasurementRequest.x_speed;
                        break;
                    case "0x90":
                        mMeasurement = PxV_Sensor.MeasurementRequest.x_y;
                        break;
                    case "0xA0":
                        mMeasurement = PxV_Sensor.MeasurementRequest.x_y_speed;
                        break;
                    case "0xD4":
                        mMeasurement = PxV_Sensor.MeasurementRequest.marker;
                        break;
                    case "0xC0":
                        mMeasurement = PxV_Sensor.MeasurementRequest.warning;
                        break;
                    case "0x00":
                        mMeasurement = PxV_Sensor.MeasurementRequest.ls_protocol1;
                        break;
                    case "0x80":
                        mMeasurement = PxV_Sensor.MeasurementRequest.ls_protocol1_speed;
                        break;
                    case "0x60":
                        mMeasurement = PxV_Sensor.MeasurementRequest.ls_protocol2;
                        break;
                    case "0xE0":
                        mMeasurement = PxV_Sensor.MeasurementRequest.ls_protocol2_speed;
                        break;
                    case "0x70":
                        mMeasurement = PxV_Sensor.MeasurementRequest.ls_protocol2_marker;
                        break;
                    case "0xF4":
                        mMeasurement = PxV_Sensor.MeasurementRequest.x_extendedSpeed;
                        break;
                    case "0xF8":
                        mMeasurement = PxV_Sensor.MeasurementRequest.x_y_extendedSpeed;
                        break;
                    default:
                        mMeasurement = PxV_Sensor.MeasurementRequest.x;
                        break;
                }

                // Unit selection for X: "0" gives 0.1 with one decimal, "1" gives 1, and "2" gives
                // 10. Any other value keeps the resolution and format left by the previous start.
                string unitX = mVsxDoc.GetParameterAttributeValue(Enum.GetName(typeof(ParameterTypes), ParameterTypes.General), "0x210001", Enum.GetName(typeof(Attributes), Attributes.Value));
                int tempIntX = 1;
                int.TryParse(unitX, out tempIntX);
                // The switch tests the raw string rather than the parsed integer, so a value such
                // as " 1" matches no case.
                switch (unitX)
                {
                    case "0":
                        _resolutionX = 0.1f;
                        _formatXValue = "F1";
                        break;
                    case "1":
                        _resolutionX = 1f;
                        _formatXValue = string.Empty;
                        break;
                    case "2":
                        _resolutionX = 10f;
                        _formatXValue = string.Empty;
                        break;
                    default:
                        break;
                }

                // Same unit rules as X, read from a separate parameter for Y.
                string unitY = mVsxDoc.GetParameterAttributeValue(Enum.GetName(typeof(ParameterTypes), ParameterTypes.General), "0xA00001", Enum.GetName(typeof(Attributes), Attributes.Value));
                int tempIntY = 1;
                int.TryParse(unitY, out tempIntY);
                switch (unitY)
                {
                    case "0":
                        _resolutionY = 0.1f;
                        _formatYValue = "F1";
                        break;
                    case "1":
                        _resolutionY = 1f;
                        _formatYValue = string.Empty;
                        break;
                    case "2":
                        _resolutionY = 10f;
                        _formatYValue = string.Empty;
                        break;
                    default:
                        break;
                }

                // Speed scaling is reset on every start request, whatever the unit parameters say.
                _resolutionSpeed = 0.1f;
                _formatSpeedValue = "F1";
            }
        }

        /// <summary>
        /// Zeroes both totals atomically, one after the other, so a poll that runs between the two
        /// calls can leave them briefly inconsistent.
        /// </summary>
        public static void ResetCounter()
        {
            Interlocked.Exchange(ref _measurementCounter, 0);
            Interlocked.Exchange(ref _failureCounter, 0);
        }

        /// <summary>
        /// Returns false only when a refresh was requested and the sensor poll failed; in that case
        /// the node and the totals are untouched. It never sets continueMeasurement to true; it
        /// only clears it when a stop condition is met.
        /// </summary>
        public static bool GetMeasurement(bool refreshValues, PxV_Sensor mSensor, IParameterDAO mDAO, ref XmlNode measurementNode, ref List<XmlNode> drawNodes, ref bool continueMeasurement)
        {
            if (refreshValues)
            {
                // Requests the configured frame type, so the reply length must match the case
                // chosen in the DataMessage constructor.
                if (!mSensor.GetMeasurement(mMeasurement, out byte[] data))
                    return false;

                // Replaces the shared last frame; later non-refresh calls render this one.
                dataMessage = new DataMessage(data, mMeasurement);

                // Every successful poll counts, including frames rejected for length or checksum,
                // which also raise the failure total.
                Interlocked.Increment(ref _measurementCounter);
                if (!dataMessage.FrameValid)
                    Interlocked.Increment(ref _failureCounter);

                // A shallow clone copies the configured element without its children, giving an
                // empty container that the value nodes below fill.
                measurementNode = mDAO.GetMeasurementConfiguration().CloneNode(false);
            }
            else
            {
                // Without a refresh, values are appended to whatever node the caller passed in;
                // before the first poll there is nothing to show, so it returns true without
                // changes.
                if (dataMessage == null)
                    return true;
            }

            // measurement results
            XmlElement node = mDAO.GetMeasurement(Enum.GetName(typeof(PcvMeasurement), PcvMeasurement.PcvMeasurementsCounted)).CloneNode(false) as XmlElement;
            node.Attributes[Enum.GetName(typeof(Attributes), Attributes.Value)].Value = Interlocked.Read(ref _measurementCounter).ToString();
            measurementNode.AppendChild(node);

            node = mDAO.GetMeasurement(Enum.GetName(typeof(PcvMeasurement), PcvMeasurement.PcvInvalidResults)).CloneNode(false) as XmlElement;
            node.Attributes[Enum.GetName(typeof(Attributes), Attributes.Value)].Value = Interlocked.Read(ref _failureCounter).ToString();
            measurementNode.AppendChild(node);

            node = mDAO.GetMeasurement(Enum.GetName(typeof(PcvMeasurement), PcvMeasurement.PcvInvalidRate)).CloneNode(false) as XmlElement;
            // Failure rate as a whole percent with integer division, guarded against zero polls.
            // For example, 3 failures in 40 polls gives 300 / 40 = 7.
            node.Attributes[Enum.GetName(typeof(Attributes), Attributes.Value)].Value = Interlocked.Read(ref _measurementCounter) == 0 ? "0" : (Interlocked.Read(ref _failureCounter) * 100 / Interlocked.Read(ref _measurementCounter)).ToString();
            measurementNode.AppendChild(node);

            node = mDAO.GetMeasurement(Enum.GetName(typeof(PcvMeasurement), PcvMeasurement.PcvEvent)).CloneNode(false) as XmlElement;
            // Status flags are shown as "1" in red when set and "0" in gray when clear.
            node.Attributes[Enum.GetName(typeof(Attributes), Attributes.Color)].Value = dataMessage.Event ? "red" : "gray";
            node.Attributes[Enum.GetName(typeof(Attributes), Attributes.Value)].Value = dataMessage.Event ? "1" : "0";
            measurementNode.AppendChild(node);

            node = mDAO.GetMeasurement(Enum.GetName(typeof(PcvMeasurement), PcvMeasurement.PcvNoPosition)).CloneNode(false) as XmlElement;
            node.Attributes[Enum.GetName(typeof(Attributes), Attributes.Color)].Value = dataMessage.NoPosition ? "red" : "gray";
            node.Attributes[Enum.GetName(typeof(Attributes), Attributes.Value)].Value = dataMessage.NoPosition ? "1" : "0";
            measurementNode.AppendChild(node);

            node = mDAO.GetMeasurement(Enum.GetName(typeof(PcvMeasurement), PcvMeasurement.PcvError)).CloneNode(false) as XmlElement;
            node.Attributes[Enum.GetName(typeof(Attributes), Attributes.Color)].Value = dataMessage.Error ? "red" : "gray";
            node.Attributes[Enum.GetName(typeof(Attributes), Attributes.Value)].Value = dataMessage.Error ? "1" : "0";
            measurementNode.AppendChild(node);

            node = mDAO.GetMeasurement(Enum.GetName(typeof(PcvMeasurement), PcvMeasurement.PcvWarning)).CloneNode(false) as XmlElement;
            node.Attributes[Enum.GetName(typeof(Attributes), Attributes.Color)].Value = dataMessage.Warning ? "red" : "gray";
            node.Attributes[Enum.GetName(typeof(Attributes), Attributes.Value)].Value = dataMessage.Warning ? "1" : "0";
            measurementNode.AppendChild(node);

            // Marker and warning frames carry no X position, so X is left out for them.
            if (mMeasurement != PxV_Sensor.MeasurementRequest.marker && mMeasurement != PxV_Sensor.MeasurementRequest.warning)
            {
                node = mDAO.GetMeasurement(Enum.GetName(typeof(PcvMeasurement), PcvMeasurement.PcvX)).CloneNode(false) as XmlElement;
                // Scales the raw count and formats it with the unit's format string. For example,
                // 16643 at resolution 0.1 with "F1" gives "1664.3 [mm]" in a culture that uses a
                // dot; an empty format uses the default float text.
                node.Attributes[Enum.GetName(typeof(Attributes), Attributes.Value)].Value = (dataMessage.XPosition * _resolutionX).ToString(_formatXValue) + " [mm]";
                measurementNode.AppendChild(node);
            }

            if (mMeasurement == PxV_Sensor.MeasurementRequest.x_y || mMeasurement == PxV_Sensor.MeasurementRequest.x_y_speed || mMeasurement == PxV_Sensor.MeasurementRequest.x_y_extendedSpeed)
            {
                node = mDAO.GetMeasurement(Enum.GetName(typeof(PcvMeasurement), PcvMeasurement.PcvY)).CloneNode(false) as XmlElement;
                // The sign is added as text in front of the scaled magnitude, because Y is decoded
                // as an unsigned magnitude with a separate sign.
                node.Attributes[Enum.GetName(typeof(Attributes), Attributes.Value)].Value = (dataMessage.YNegativeSign ? "-" : string.Empty) + (dataMessage.YPosition * _resolutionY).ToString(_formatYValue) + " [mm]";
                measurementNode.AppendChild(node);
            }
            if (mMeasurement == PxV_Sensor.MeasurementRequest.x_speed || mMeasurement == PxV_Sensor.MeasurementRequest.x_y_speed || mMeasurement == PxV_Sensor.MeasurementRequest.x_extendedSpeed || mMeasurement == PxV_Sensor.MeasurementRequest.x_y_extendedSpeed)
            {
                node = mDAO.GetMeasurement(Enum.GetName(typeof(PcvMeasurement), PcvMeasurement.PcvVelocity)).CloneNode(false) as XmlElement;
                // For example, a speed count of 25 times 0.1 with "F1" gives "2.5 [m/s]".
                node.Attributes[Enum.GetName(typeof(Attributes), Attributes.Value)].Value = (dataMessage.Speed * _resolutionSpeed).ToString(_formatSpeedValue) + " [m/s]";
                measurementNode.AppendChild(node);
            }

            if (mMeasurement == PxV_Sensor.MeasurementRequest.marker)
            {
                node = mDAO.GetMeasurement(Enum.GetName(typeof(PcvMeasurement), PcvMeasurement.PcvMaker)).CloneNode(false) as XmlElement;
                node.Attributes[Enum.GetName(typeof(Attributes), Attributes.Value)].Value = dataMessage.MarkerNo.ToString();
                measurementNode.AppendChild(node);
            }

            if (mMeasurement == PxV_Sensor.MeasurementRequest.warning)
            {
                // A warning frame with number 0 adds no warning-number node.
                if (dataMessage.WarningNo != 0)
                {
                    node = mDAO.GetMeasurement(Enum.GetName(typeof(PcvMeasurement), PcvMeasurement.PcvWarningNo)).CloneNode(false) as XmlElement;
                    node.Attributes[Enum.GetName(typeof(Attributes), Attributes.Value)].Value = dataMessage.WarningNo.ToString() + " - " + GetWarningText(dataMessage.WarningNo);
                    measurementNode.AppendChild(node);
                }
            }

            // && binds tighter than ||, so each enabled flag is paired with its own status bit;
            // any single match stops the measurement.
            if (mStopOnError && dataMessage.Error || mStopOnEvent && dataMessage.Event || mStopOnNoPos && dataMessage.NoPosition || mStopOnWarning && dataMessage.Warning)
                continueMeasurement = false;

            return true;
        }

        /// <summary>
        /// Returns an empty string for 0 and for any number not listed, so the caller's text then
        /// ends with " - ".
        /// </summary>
        private static string GetWarningText(int warningNo)
        {
            switch (warningNo)
            {
                case 0: return string.Empty;
                case 1: return "Code with non PCV/PXV content";
                case 2: return "Device too close";
                case 3: return "Device too far";
                case 4: return "Y-Position too high";
                case 5: return "Y-Position too low";
                case 6: return "Rotation angle too high";
                case 7: return "Low contrast";
                case 8: return "Repair strip";
                case 9: return "Temperature too high";
                case 1001: return "Image brightness too low";
                case 1002: return "Image brightness too high";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Strips an optional "0x" prefix, then converts each pair of hex digits to its decimal
        /// value and joins them. For example, "0x0A1F" gives "10" + "31" = "1031". It expects an
        /// even number of digits; a single digit left over makes Substring throw.
        /// </summary>
        private static string ConvertHexToString(string hexValue)
        {
            string result = "";
            if (hexValue.StartsWith("0x"))
            {
                hexValue = hexValue.Substring(2);
            }
            while (hexValue.Length > 0)
            {
                result += Convert.ToUInt32(hexValue.Substring(0, 2), 16).ToString();
                hexValue = hexValue.Substring(2, hexValue.Length - 2);
            }
            return result;

        }
    }
}
