/*
 * Turns one raw measurement reply from a sensor into a tree of XML measurement nodes.
 * GetMeasurement picks a request kind from the sensor type and reads the reply bytes. DataMessage
 * masks each byte to seven bits, decodes status flags, counters, qualities and 14-bit values at
 * fixed offsets that depend on the sensor kind, and checks an XOR checksum. GetMeasurement then
 * clones template nodes from the parameter DAO, fills their value or colValue attribute from the
 * decoded fields, and appends them to a childless copy of the measurement configuration node.
 * Parse and ResetCounter only change static fields, which all callers share.
 */
using LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.Types.Forms;
using LORVINOR.VC_DorbeVex.Communication;
using LORVINOR.VC_DorbeVex.Data;
using LORVINOR.VC_DorbeVex.Vsx;
using System;
using System.Collections.Generic;
using System.Xml;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    internal static class SrResultWorker
    {
        /// <summary>
        /// Static and process-wide; ResetCounter zeroes it with Interlocked so the write is atomic
        /// even if another thread touches the counter.
        /// </summary>
        private static long _measurementCounter = 0;
        /// <summary>
        /// Set by Parse from the device description; it stays false until Parse has run once.
        /// </summary>
        private static bool _highResOn;

        public static void Parse(VsxDocument mVsxDoc)
        {
            // Any Value other than the exact string "0" turns the flag on, so a missing or
            // differently formatted value also reads as on.
            _highResOn = (mVsxDoc.GetParameterAttributeValue("General", "0x280001", "Value") != "0");
        }

        public static void ResetCounter()
        {
            System.Threading.Interlocked.Exchange(ref _measurementCounter, 0);
        }

        #region Private Classes
        /// <summary>
        /// Holds one decoded reply. Fields that the sensor kind does not carry keep their defaults
        /// (false or 0), and so do all fields when the input is null or too short.
        /// </summary>
        internal class DataMessage
        {
            bool _error;
            bool _noMatch;
            bool _warning;
            bool _event;
            byte _address;
            byte _result;
            byte _qualityGood;
            byte _qualityVariation;
            byte _qualityOutliers;
            byte _counter;
            short _xPosition;
            short _zPosition;
            bool _noChecksumError;

            bool _result1;
            bool _result2;
            bool _result3;
            bool _result4;
            bool _result5;
            byte _qualityGood1;
            byte _qualityGood2;
            byte _qualityGood3;
            byte _qualityGood4;
            byte _qualityGood5;
            short _evaluationTime;

            /// <summary>
            /// Byte offsets within a detector reply; DataLength is the minimum frame size that the
            /// constructor requires.
            /// </summary>
            public enum DataPositionsDetector
            {
                Status = 0x00,
                Result = 0x01,
                Counter = 0x02,
                Checksum = 0x03,
                DataLength = 0x04
            }

            /// <summary>
            /// Offsets for matcher and matcher-plus replies. PositionX and PositionZ each take two
            /// bytes, which is why the next entry skips an offset.
            /// </summary>
            public enum DataPositionsMatcher
            {
                Status = 0x00,
                Result = 0x01,
                Counter = 0x02,
                QualityGood = 0x03,
                QualityVariation = 0x04,
                QualityOutliers = 0x05,
                PositionX = 0x06,
                PositionZ = 0x08,
                Checksum = 0x0A,
                DataLength = 0x0B
            }

            /// <summary>
            /// Offsets for multi-matcher replies. EvaluationTime takes bytes 8 and 9, so the frame
            /// is 10 bytes long.
            /// </summary>
            public enum DataPositionsMatcherMulti
            {
                Status = 0x00,
                Result = 0x01,
                Counter = 0x02,
                QualityGood1 = 0x03,
                QualityGood2 = 0x04,
                QualityGood3 = 0x05,
                QualityGood4 = 0x06,
                QualityGood5 = 0x07,
                EvaluationTime = 0x08,
                DataLength = 0x0A
            }

            /// <summary>
            /// The array is masked in place, so the caller's buffer holds the 7-bit values after
            /// construction.
            /// </summary>
            public DataMessage(byte[] data, SensorEnum sensorType)
            {
                if (data == null)
                    return;

                // The minimum lengths match each enum's DataLength. A sensor type outside these
                // four passes this check, gets its bytes masked and checksummed, and sets no other
                // field.
                if ((sensorType == SensorEnum.SMARTRUNNER_DETECTOR && data.Length < 4) || (sensorType == SensorEnum.SMARTRUNNER_MATCHER && data.Length < 11) || (sensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS && data.Length < 11) || (sensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI && data.Length < 10))
                    return;

                // Each byte carries seven data bits; clearing bit 7 before decoding and before the
                // checksum means the XOR runs over the masked values.
                for (int i = 0; i < data.Length; i++)
                    data[i] = (byte)(data[i] & 0x7F);

                if (sensorType == SensorEnum.SMARTRUNNER_DETECTOR)
                {
                    // Status bits 0 to 3 give error, no-match, warning and event.
                    _error = (data[(int)DataPositionsDetector.Status] & 0x01) == 0x01;
                    _noMatch = (data[(int)DataPositionsDetector.Status] & 0x02) == 0x02;
                    _warning = (data[(int)DataPositionsDetector.Status] & 0x04) == 0x04;
                    _event = (data[(int)DataPositionsDetector.Status] & 0x08) == 0x08;
                    // Moves status bit 5 up to bit 6 and keeps bit 4 in place, so a status of 0x30
                    // gives 0x40 | 0x10 = 0x50.
                    _address = (byte)((data[(int)DataPositionsDetector.Status] & 0x20) << 1 | (data[(int)DataPositionsDetector.Status] & 0x10));
                    _result = data[(int)DataPositionsDetector.Result];
                    _counter = data[(int)DataPositionsDetector.Counter];
                }
                else if (sensorType == SensorEnum.SMARTRUNNER_MATCHER || sensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS)
                {
                    _error = (data[(int)DataPositionsMatcher.Status] & 0x01) == 0x01;
                    _noMatch = (data[(int)DataPositionsMatcher.Status] & 0x02) == 0x02;
                    _warning = (data[(int)DataPositionsMatcher.Status] & 0x04) == 0x04;
                    _event = (data[(int)DataPositionsMatcher.Status] & 0x08) == 0x08;
                    _address = (byte)((data[(int)DataPositionsMatcher.Status] & 0x20) << 1 | (data[(int)DataPositionsMatcher.Status] & 0x10));
                    _result = data[(int)DataPositionsMatcher.Result];
                    _counter = data[(int)DataPositionsMatcher.Counter];
                    _qualityGood = data[(int)DataPositionsMatcher.QualityGood];
                    _qualityVariation = data[(int)DataPositionsMatcher.QualityVariation];
                    _qualityOutliers = data[(int)DataPositionsMatcher.QualityOutliers];
                    // Two 7-bit bytes, high one first, form a 14-bit value: bytes 0x01 and 0x05
                    // give 1 * 128 + 5 = 133.
                    _xPosition = (short)(data[(int)DataPositionsMatcher.PositionX] * 128 + data[(int)DataPositionsMatcher.PositionX + 1]);
                    _zPosition = (short)(data[(int)DataPositionsMatcher.PositionZ] * 128 + data[(int)DataPositionsMatcher.PositionZ + 1]);

                    // Treats the 14-bit value as two's complement: 8192 and above wrap to
                    // negative, so 0x7F 0x7F (16383) becomes -1 and 0x40 0x00 (8192) becomes
                    // -8192.
                    if (_xPosition >= 8192)
                        _xPosition -= 16384;
                    if (_zPosition >= 8192)
                        _zPosition -= 16384;
                }
                else if (sensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI)
                {
                    _error = (data[(int)DataPositionsMatcherMulti.Status] & 0x01) == 0x01;
                    // A result flag is true when its bit is clear, so a Result byte of 0x05 makes
                    // Result1 and Result3 false and the other three true.
                    _result1 = (data[(int)DataPositionsMatcherMulti.Result] & 0x01) == 0x00;
                    _result2 = (data[(int)DataPositionsMatcherMulti.Result] & 0x02) == 0x00;
                    _result3 = (data[(int)DataPositionsMatcherMulti.Result] & 0x04) == 0x00;
                    _result4 = (data[(int)DataPositionsMatcherMulti.Result] & 0x08) == 0x00;
                    _result5 = (data[(int)DataPositionsMatcherMulti.Result] & 0x10) == 0x00;
                    _counter = data[(int)DataPositionsMatcherMulti.Counter];
                    _qualityGood1 = data[(int)DataPositionsMatcherMulti.QualityGood1];
                    _qualityGood2 = data[(int)DataPositionsMatcherMulti.QualityGood2];
                    _qualityGood3 = data[(int)DataPositionsMatcherMulti.QualityGood3];
                    _qualityGood4 = data[(int)DataPositionsMatcherMulti.QualityGood4];
                    _qualityGood5 = data[(int)DataPositionsMatcherMulti.QualityGood5];
                    // Built the same way as the positions but not sign-adjusted, so it ranges from
                    // 0 to 16383.
                    _evaluationTime = (short)(data[(int)DataPositionsMatcherMulti.EvaluationTime] * 128 + data[(int)DataPositionsMatcherMulti.EvaluationTime + 1]);
                }

                // Runs for every sensor kind once the length check has passed.
                _noChecksumError = (ChecksumValid(data));
            }

            /// <summary>
            /// Joins a message for each set bit: 0x03 gives "Background line broken. Object in ROI
            /// detected.", and 0 gives "No object found.".
            /// </summary>
            public string GetDetectorResultString(byte result)
            {
                string str = string.Empty;

                if (result == 0)
                    str += " No object found.";

                if ((result & 0x01) == 0x01)
                    str += " Background line broken.";
                if ((result & 0x02) == 0x02)
                    str += " Object in ROI detected.";
                // Removes the leading space of the first message. If result is nonzero but neither
                // low bit is set, for example 4, str is still empty and Substring(1) throws
                // ArgumentOutOfRangeException.
                return str.Substring(1);
            }

            /// <summary>
            /// The checksum byte is chosen so that XOR over the whole frame, including that byte,
            /// is zero; every byte in the array counts, even any past DataLength.
            /// </summary>
            private bool ChecksumValid(byte[] buffer)
            {
                byte XOR = 0;

                for (int i = 0; i < buffer.Length; i++)
                    XOR ^= buffer[i];

                return (XOR == 0x00);
            }

            #region Properties
            public bool Error { get { return _error; } }
            public bool NoMatch { get { return _noMatch; } }
            public bool Warning { get { return _warning; } }
            public bool Event { get { return _event; } }
            public byte Address { get { return _address; } }
            public byte Result { get { return _result; } }
            public byte QualityGood { get { return _qualityGood; } }
            public byte QualityVariation { get { return _qualityVariation; } }
            public byte QualityOutliers { get { return _qualityOutliers; } }
            public byte Counter { get { return _counter; } }
            public short XPosition { get { return _xPosition; } }
            public short ZPosition { get { return _zPosition; } }
            public bool NoChecksumError { get { return _noChecksumError; } }

            public bool Result1 { get { return _result1; } }
            public bool Result2 { get { return _result2; } }
            public bool Result3 { get { return _result3; } }
            public bool Result4 { get { return _result4; } }
            public bool Result5 { get { return _result5; } }
            public byte QualityGood1 { get { return _qualityGood1; } }
            public byte QualityGood2 { get { return _qualityGood2; } }
            public byte QualityGood3 { get { return _qualityGood3; } }
            public byte QualityGood4 { get { return _qualityGood4; } }
            public byte QualityGood5 { get { return _qualityGood5; } }
            public short EvaluationTime { get { return _evaluationTime; } }
            #endregion
        }
        #endregion

        /// <summary>
        /// Returns false only when the sensor read fails, and then measurementNode is left as
        /// passed in. On success, measurementNode is replaced with a fresh node whose children
        /// appear in this order: state, counter, quality, error, detector results.
        /// </summary>
        public static bool GetMeasurement(bool refreshValues, PxV_Sensor mSensor, IParameterDAO mDAO, ref XmlNode measurementNode, ref List<XmlNode> drawNodes, ref bool continueMeasurement)
        {
            byte[] data;
            PxV_Sensor.MeasurementRequest request;
            // The multi matcher is sent the matcher-plus request, and any unlisted type is sent
            // the detector request.
            switch (mSensor.SensorType)
            {
                case SensorEnum.SMARTRUNNER_DETECTOR:
                    request = PxV_Sensor.MeasurementRequest.smartrunner_detector;
                    break;
                case SensorEnum.SMARTRUNNER_MATCHER:
                    request = PxV_Sensor.MeasurementRequest.smartrunner_matcher;
                    break;
                case SensorEnum.SMARTRUNNER_MATCHER_PLUS:
                    request = PxV_Sensor.MeasurementRequest.smartrunner_matcher_plus;
                    break;
                case SensorEnum.SMARTRUNNER_MATCHER_MULTI:
                    request = PxV_Sensor.MeasurementRequest.smartrunner_matcher_plus;
                    break;
                default:
                    request = PxV_Sensor.MeasurementRequest.smartrunner_detector;
                    break;
            }
            if (!mSensor.GetMeasurement(request, out data))
                return false;

            // If the reply is shorter than the sensor kind needs, every decoded field is 0 or
            // false, and the nodes below show those defaults.
            DataMessage resultData = new DataMessage(data, mSensor.SensorType);

            // CloneNode(false) copies the element and its attributes but no children, so each call
            // starts from an empty configuration node.
            measurementNode = mDAO.GetMeasurementConfiguration().CloneNode(false);
            XmlElement node;

            //State
            if (mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER || mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS)
            {
                // Each entry follows one pattern: clone a template without children, set one
                // attribute, append. The template must carry the attribute named here, or the
                // indexer returns null and setting Value throws.
                node = mDAO.GetMeasurement(SrMeasurement.Match.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.value.ToString()].Value = resultData.NoMatch ? "Bad" : "Good";
                measurementNode.AppendChild(node);
            }

            if (mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI)
            {
                node = mDAO.GetMeasurement(SrMeasurement.Result1.ToString()).CloneNode(false) as XmlElement;
                // Multi-matcher results are shown as colours through colValue rather than as text
                // in value.
                node.Attributes[Attributes.colValue.ToString()].Value = resultData.Result1 ? "green" : "red";
                measurementNode.AppendChild(node);

                node = mDAO.GetMeasurement(SrMeasurement.Result2.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.colValue.ToString()].Value = resultData.Result2 ? "green" : "red";
                measurementNode.AppendChild(node);

                node = mDAO.GetMeasurement(SrMeasurement.Result3.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.colValue.ToString()].Value = resultData.Result3 ? "green" : "red";
                measurementNode.AppendChild(node);

                node = mDAO.GetMeasurement(SrMeasurement.Result4.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.colValue.ToString()].Value = resultData.Result4 ? "green" : "red";
                measurementNode.AppendChild(node);

                node = mDAO.GetMeasurement(SrMeasurement.Result5.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.colValue.ToString()].Value = resultData.Result5 ? "green" : "red";
                measurementNode.AppendChild(node);
            }
            
            //Counter
            node = mDAO.GetMeasurement(SrMeasurement.Counter.ToString()).CloneNode(false) as XmlElement;
            node.Attributes[Attributes.value.ToString()].Value = resultData.Counter.ToString();
            measurementNode.AppendChild(node);

            //Quality
            if (mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER || mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS)
            {
                node = mDAO.GetMeasurement(SrMeasurement.QualityGood.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.value.ToString()].Value = resultData.QualityGood.ToString();
                measurementNode.AppendChild(node);

                node = mDAO.GetMeasurement(SrMeasurement.QualityVariation.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.value.ToString()].Value = resultData.QualityVariation.ToString();
                measurementNode.AppendChild(node);

                node = mDAO.GetMeasurement(SrMeasurement.QualityOutliers.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.value.ToString()].Value = resultData.QualityOutliers.ToString();
                measurementNode.AppendChild(node);

                // Signed positions after the 14-bit wrap, so negative numbers can appear here.
                node = mDAO.GetMeasurement(SrMeasurement.PositionX.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.value.ToString()].Value = resultData.XPosition.ToString();
                measurementNode.AppendChild(node);

                node = mDAO.GetMeasurement(SrMeasurement.PositionZ.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.value.ToString()].Value = resultData.ZPosition.ToString();
                measurementNode.AppendChild(node);
            }

            if (mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI)
            {
                node = mDAO.GetMeasurement(SrMeasurement.QualityGood1.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.value.ToString()].Value = resultData.QualityGood1.ToString();
                measurementNode.AppendChild(node);

                node = mDAO.GetMeasurement(SrMeasurement.QualityGood2.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.value.ToString()].Value = resultData.QualityGood2.ToString();
                measurementNode.AppendChild(node);

                node = mDAO.GetMeasurement(SrMeasurement.QualityGood3.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.value.ToString()].Value = resultData.QualityGood3.ToString();
                measurementNode.AppendChild(node);

                node = mDAO.GetMeasurement(SrMeasurement.QualityGood4.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.value.ToString()].Value = resultData.QualityGood4.ToString();
                measurementNode.AppendChild(node);

                node = mDAO.GetMeasurement(SrMeasurement.QualityGood5.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.value.ToString()].Value = resultData.QualityGood5.ToString();
                measurementNode.AppendChild(node);

                // Shown as the raw 0 to 16383 count; no unit conversion is applied here.
                node = mDAO.GetMeasurement(SrMeasurement.EvaluationTime.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.value.ToString()].Value = resultData.EvaluationTime.ToString();
                measurementNode.AppendChild(node);
            }

            //Error
            node = mDAO.GetMeasurement(SrMeasurement.Error.ToString()).CloneNode(false) as XmlElement;
            // Added for every sensor kind; red when status bit 0 was set, otherwise gray.
            node.Attributes[Attributes.colValue.ToString()].Value = resultData.Error ? "red" : "gray";
            measurementNode.AppendChild(node);

            if (mSensor.SensorType == SensorEnum.SMARTRUNNER_DETECTOR)
            {
                // Green only when the result byte is zero, meaning no object and the background
                // line intact.
                node = mDAO.GetMeasurement(SrMeasurement.DetectorResult_Detection.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.colValue.ToString()].Value = (resultData.Result == 0x00) ? "green" : "red";
                measurementNode.AppendChild(node);

                node = mDAO.GetMeasurement(SrMeasurement.DetectorResult_Warning.ToString()).CloneNode(false) as XmlElement;
                // Bit 1 (object in region of interest) shows yellow.
                node.Attributes[Attributes.colValue.ToString()].Value = ((resultData.Result & 0x02) == 0x02) ? "yellow" : "gray";
                measurementNode.AppendChild(node);

                node = mDAO.GetMeasurement(SrMeasurement.DetectorResult_BackgroundLineOk.ToString()).CloneNode(false) as XmlElement;
                // Colours are inverted against the bit: a broken background line (bit 0 set) gives
                // gray, an intact one gives green. So Result 0x01 yields detection red, warning
                // gray and background gray.
                node.Attributes[Attributes.colValue.ToString()].Value = ((resultData.Result & 0x01) == 0x01) ? "gray" : "green";
                measurementNode.AppendChild(node);
            }

            return true;
        }

        /// <summary>
        /// Strips an optional "0x", then turns each pair of hex digits into its decimal number and
        /// joins the numbers without separators: "0x0A10" gives "10" + "16" = "1016".
        /// </summary>
        private static string ConvertHexToString(string hexValue)
        {
            string ascCharVal = "";
            if (hexValue.StartsWith("0x"))
                hexValue = hexValue.Substring(2);
            while (hexValue.Length > 0)
            {
                // The input must have an even number of digits after the prefix. With one digit
                // left, Substring(0, 2) throws ArgumentOutOfRangeException, and non-hex characters
                // make Convert throw FormatException.
                ascCharVal += Convert.ToUInt32(hexValue.Substring(0,2), 16).ToString();
                hexValue = hexValue.Substring(2, hexValue.Length - 2);
            }
            return ascCharVal;
        }
    }
}
