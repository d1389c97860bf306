/*
 * Turns one raw result telegram from a smartrunner sensor into an XML measurement node.
 * GetMeasurement asks the sensor for a telegram, picking the request kind from the sensor type,
 * and hands the bytes to DataMessage, which decodes them by the fixed byte positions for that
 * type. It then clones template elements from the parameter DAO, fills their Value and Color
 * attributes from the decoded fields, and appends them to a shallow copy of the measurement
 * configuration node. Parse and ResetCounter only change static state shared by every caller in
 * the process.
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
    internal static class SrResultWorker
    {
        private static long _measurementCounter;
        /// <summary>
        /// Set by Parse from the device document; it stays false until Parse has run.
        /// </summary>
        private static bool _highResOn = false;

        /// <summary>
        /// Any value for parameter 0x280001 other than the exact string "0" turns the flag on,
        /// including a null result if the lookup finds nothing.
        /// </summary>
        public static void Parse(VsxDocument mVsxDoc)
        {
            _highResOn = mVsxDoc.GetParameterAttributeValue("General", "0x280001", "Value") != "0";
        }

        /// <summary>
        /// Interlocked.Exchange writes the 64-bit counter atomically, so a thread reading it on a
        /// 32-bit process never sees half of an old value.
        /// </summary>
        public static void ResetCounter()
        {
            Interlocked.Exchange(ref _measurementCounter, 0);
        }

        /// <summary>
        /// Returns false without touching measurementNode when the sensor read fails; otherwise
        /// replaces measurementNode with a new node and returns true. The order of the AppendChild
        /// calls below fixes the order of the children in the result.
        /// </summary>
        public static bool GetMeasurement(bool refreshValues, PxV_Sensor mSensor, IParameterDAO mDAO, ref XmlNode measurementNode, ref List<XmlNode> drawNodes, ref bool continueMeasurement)
        {
            // Default request, kept for any sensor type the switch does not name.
            var req = PxV_Sensor.MeasurementRequest.smartrunner_detector;

            switch (mSensor.SensorType)
            {
                case SensorEnum.SMARTRUNNER_DETECTOR:
                    req = PxV_Sensor.MeasurementRequest.smartrunner_detector;
                    break;
                case SensorEnum.SMARTRUNNER_MATCHER:
                    req = PxV_Sensor.MeasurementRequest.smartrunner_matcher;
                    break;
                case SensorEnum.SMARTRUNNER_MATCHER_PLUS:
                    req = PxV_Sensor.MeasurementRequest.smartrunner_matcher_plus;
                    break;
                // The multi matcher uses the same request as the matcher plus; only the decoding
                // below differs.
                case SensorEnum.SMARTRUNNER_MATCHER_MULTI:
                    req = PxV_Sensor.MeasurementRequest.smartrunner_matcher_plus;
                    break;
                
            }

            byte[] buffer;
            if (!mSensor.GetMeasurement(req, out buffer))
            {
                return false;
            }

            // Decoding works on the buffer in place, so buffer holds the masked bytes afterwards.
            // A null or too short buffer yields a message whose fields are all false or zero, and
            // the nodes below are still built from those defaults.
            var dataMsg = new SrResultWorker.DataMessage(buffer, mSensor.SensorType);

            // create result data and copy to measurementNode
            measurementNode = mDAO.GetMeasurementConfiguration().CloneNode(false);
            XmlElement node;

            if (mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER || mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS)
            {
                // Each template must carry the attributes written here; the XmlAttributeCollection
                // indexer returns null for a missing name, and setting Value on it would throw.
                node = mDAO.GetMeasurement(SrMeasurement.Match.ToString()).CloneNode(false) as XmlElement;
                // NoMatch is status bit 1 of the telegram; set means "Bad".
                node.Attributes[Attributes.Value.ToString()].Value = dataMsg.NoMatch ? "Bad" : "Good";
                measurementNode.AppendChild(node);
            }

            // Five separate match entries, one per Result bit; a true flag, that is a cleared bit,
            // shows green with value "1".
            if (mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI)
            {
                node = mDAO.GetMeasurement(SrMeasurement.Match1.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.Color.ToString()].Value = dataMsg.Result1 ? "green" : "red";
                node.Attributes[Attributes.Value.ToString()].Value = dataMsg.Result1 ? "1" : "0";
                measurementNode.AppendChild(node);
                node = mDAO.GetMeasurement(SrMeasurement.Match2.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.Color.ToString()].Value = dataMsg.Result2 ? "green" : "red";
                node.Attributes[Attributes.Value.ToString()].Value = dataMsg.Result2 ? "1" : "0";
                measurementNode.AppendChild(node);
                node = mDAO.GetMeasurement(SrMeasurement.Match3.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.Color.ToString()].Value = dataMsg.Result3 ? "green" : "red";
                node.Attributes[Attributes.Value.ToString()].Value = dataMsg.Result3 ? "1" : "0";
                measurementNode.AppendChild(node);
                node = mDAO.GetMeasurement(SrMeasurement.Match4.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.Color.ToString()].Value = dataMsg.Result4 ? "green" : "red";
                node.Attributes[Attributes.Value.ToString()].Value = dataMsg.Result4 ? "1" : "0";
                measurementNode.AppendChild(node);
                node = mDAO.GetMeasurement(SrMeasurement.Match5.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.Color.ToString()].Value = dataMsg.Result5 ? "green" : "red";
                node.Attributes[Attributes.Value.ToString()].Value = dataMsg.Result5 ? "1" : "0";
                measurementNode.AppendChild(node);
            }

            // Written for every sensor type; for the multi matcher it comes from byte 2 of its
            // layout.
            node = mDAO.GetMeasurement(SrMeasurement.MatchCount.ToString()).CloneNode(false) as XmlElement;
            node.Attributes[Attributes.Value.ToString()].Value = dataMsg.Counter.ToString();
            measurementNode.AppendChild(node);
            if (mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER || mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS)
            {
                node = mDAO.GetMeasurement(SrMeasurement.QualityGood.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.Value.ToString()].Value = dataMsg.QualityGood.ToString();
                measurementNode.AppendChild(node);
                node = mDAO.GetMeasurement(SrMeasurement.QualityVariation.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.Value.ToString()].Value = dataMsg.QualityVariation.ToString();
                measurementNode.AppendChild(node);
                node = mDAO.GetMeasurement(SrMeasurement.QualityOutliers.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.Value.ToString()].Value = dataMsg.QualityOutliers.ToString();
                measurementNode.AppendChild(node);
                node = mDAO.GetMeasurement(SrMeasurement.PositionX.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.Value.ToString()].Value = dataMsg.XPosition.ToString();
                measurementNode.AppendChild(node);
                // The Y entry takes the decoded ZPosition value.
                node = mDAO.GetMeasurement(SrMeasurement.PositionY.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.Value.ToString()].Value = dataMsg.ZPosition.ToString();
                measurementNode.AppendChild(node);
            }

            if (mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI)
            {
                node = mDAO.GetMeasurement(SrMeasurement.QualityGood1.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.Value.ToString()].Value = dataMsg.QualityGood1.ToString();
                measurementNode.AppendChild(node);
                node = mDAO.GetMeasurement(SrMeasurement.QualityGood2.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.Value.ToString()].Value = dataMsg.QualityGood2.ToString();
                measurementNode.AppendChild(node);
                node = mDAO.GetMeasurement(SrMeasurement.QualityGood3.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.Value.ToString()].Value = dataMsg.QualityGood3.ToString();
                measurementNode.AppendChild(node);
                node = mDAO.GetMeasurement(SrMeasurement.QualityGood4.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.Value.ToString()].Value = dataMsg.QualityGood4.ToString();
                measurementNode.AppendChild(node);
                node = mDAO.GetMeasurement(SrMeasurement.QualityGood5.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.Value.ToString()].Value = dataMsg.QualityGood5.ToString();
                measurementNode.AppendChild(node);
                // EvaluationTime is the 14-bit value built from bytes 8 and 9 of the multi layout.
                node = mDAO.GetMeasurement(SrMeasurement.EvaluationTime.ToString()).CloneNode(false) as XmlElement;
                node.Attributes[Attributes.Value.ToString()].Value = dataMsg.EvaluationTime.ToString();
                measurementNode.AppendChild(node);
            }

            // Error is status bit 0 for all layouts; set shows red with "1", clear shows gray with
            // "0".
            node = mDAO.GetMeasurement(SrMeasurement.Error.ToString()).CloneNode(false) as XmlElement;
            node.Attributes[Attributes.Color.ToString()].Value = dataMsg.Error ? "red" : "gray";
            node.Attributes[Attributes.Value.ToString()].Value = dataMsg.Error ? "1" : "0";
            measurementNode.AppendChild(node);

            if (mSensor.SensorType == SensorEnum.SMARTRUNNER_DETECTOR)
            {
                node = mDAO.GetMeasurement(SrMeasurement.DetectNoObject.ToString()).CloneNode(false) as XmlElement;
                // "No object" is set only when the whole result byte is zero.
                node.Attributes[Attributes.Color.ToString()].Value = dataMsg.Result == 0 ? "green" : "red";
                node.Attributes[Attributes.Value.ToString()].Value = dataMsg.Result == 0 ? "1" : "0";
                measurementNode.AppendChild(node);
                node = mDAO.GetMeasurement(SrMeasurement.DetectLineBroken.ToString()).CloneNode(false) as XmlElement;
                // Bit value 2 of the result drives the line-broken entry, e.g. result 3 gives
                // yellow and "1".
                node.Attributes[Attributes.Color.ToString()].Value = (dataMsg.Result & 2) == 2 ? "yellow" : "gray";
                node.Attributes[Attributes.Value.ToString()].Value = (dataMsg.Result & 2) == 2 ? "1" : "0";
                measurementNode.AppendChild(node);
                node = mDAO.GetMeasurement(SrMeasurement.DetectObjectInRoi.ToString()).CloneNode(false) as XmlElement;
                // Bit value 1 set gives gray with "1", clear gives green with "0"; for result 3
                // the three entries come out red/0, yellow/1, gray/1.
                node.Attributes[Attributes.Color.ToString()].Value = (dataMsg.Result & 1) == 1 ? "gray" : "green";
                node.Attributes[Attributes.Value.ToString()].Value = (dataMsg.Result & 1) == 1 ? "1" : "0";
                measurementNode.AppendChild(node);
            }

            return true;
        }

        /// <summary>
        /// Turns each pair of hex digits into its decimal text and joins them, e.g. "0x0A1F" gives
        /// "10" then "31", so "1031". The input needs an even number of digits after the optional
        /// "0x", or the final Substring(0, 2) throws.
        /// </summary>
        private static string ConvertHexToString(string hexValue)
        {
            string StrValue = "";

            if (hexValue.StartsWith("0x"))
                hexValue = hexValue.Substring(2);

            while (hexValue.Length > 0)
            {
                StrValue += Convert.ToUInt32(hexValue.Substring(0, 2), 16).ToString();
                hexValue = hexValue.Substring(2, hexValue.Length - 2);
            }

            return StrValue;
        }

        /// <summary>
        /// Decodes one telegram into read-only fields; fields not used by the sensor type keep
        /// their defaults of false or zero.
        /// </summary>
        internal class DataMessage
        {
            #region SR Message data positions

            /// <summary>
            /// Values are byte offsets into the telegram, and DataLength is the minimum byte count
            /// the constructor accepts for that layout.
            /// </summary>
            public enum DataPositionsDetector { Status = 0, Result = 1, Counter = 2, Checksum = 3, DataLength = 4 };
            /// <summary>
            /// PositionX and PositionZ each span two bytes, offsets 6-7 and 8-9, with the checksum
            /// at 10.
            /// </summary>
            public enum DataPositionsMatcher { Status = 0, Result = 1, Counter = 2, QualityGood = 3, QualityVariation = 4, QualityOutliers = 5, PositionX = 6, PositionZ = 8, Checksum = 10, DataLength = 11 };
            /// <summary>
            /// EvaluationTime spans offsets 8 and 9; this layout names no checksum offset.
            /// </summary>
            public enum DataPositionsMatcherMulti { Status = 0, Result = 1, Counter = 2, QualityGood1 = 3, QualityGood2 = 4, QualityGood3 = 5, QualityGood4 = 6, QualityGood5 = 7, EvaluationTime = 8, DataLength = 10 };

            #endregion

            #region Status

            /// <summary>
            /// Status bits 0 to 3 of the first telegram byte; the multi layout fills only _error.
            /// </summary>
            private bool _error, _noMatch, _warning, _event;

            #endregion

            /* SMARTRUNNER DETECTOR */
            #region smartrunner detector

            private byte _address; // internal device Address of Signal
            private byte _result; // result by device
            private byte _counter; // counter result by device

            #endregion

            /* SMARTRUNNER MATCHER */
            #region  smartrunner matcher

            private byte _qualityGood, _qualityVariation, _qualityOutliers;
            private short _xPosition, _zPosition;
            private bool _noChecksumError;
            private bool _result1, _result2, _result3, _result4, _result5;
            private byte _qualityGood1, _qualityGood2, _qualityGood3, _qualityGood4, _qualityGood5;
            private short _evaluationTime;

            #endregion

            /// <summary>
            /// Reads nothing and leaves every field at its default when data is null or shorter
            /// than the DataLength of its layout.
            /// </summary>
            public DataMessage(byte[] data, SensorEnum sensorType)
            {
                if (data == null) return;

                // The && pairs bind tighter than ||, so each length check applies only to its own
                // sensor type; any other type passes through and matches no decode branch below.
                if (sensorType == SensorEnum.SMARTRUNNER_DETECTOR && data.Length < (int)DataPositionsDetector.DataLength
                    || sensorType == SensorEnum.SMARTRUNNER_MATCHER && data.Length < (int)DataPositionsMatcher.DataLength
                    || sensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS && data.Length < (int)DataPositionsMatcher.DataLength
                    || sensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI && data.Length < (int)DataPositionsMatcherMulti.DataLength)
                {
                    return;
                }

                // Only the low 7 bits of each byte carry data, so bit 7 is cleared in the caller's
                // array before any field is read and before the checksum is taken.
                for (var i = 0; i < data.Length; i++)
                {
                    data[i] = (byte)((data[i] & 0x7F));
                }

                if (sensorType == SensorEnum.SMARTRUNNER_DETECTOR)
                {
                    _error = (data[(int)DataPositionsDetector.Status] & 0x01) == 1;
                    _noMatch = (data[(int)DataPositionsDetector.Status] & 0x02) == 2;
                    _warning = (data[(int)DataPositionsDetector.Status] & 0x04) == 4;
                    _event = (data[(int)DataPositionsDetector.Status] & 0x08) == 8;
                    // Moves status bit 0x20 up to 0x40 and keeps bit 0x10 in place; a status of
                    // 0x30 gives 0x50.
                    _address = (byte)((data[(int)DataPositionsDetector.Status] & 0x20) << 1 | ((data[(int)DataPositionsDetector.Status] & 0x10)));

                    _result = data[(int)DataPositionsDetector.Result];
                    _counter = data[(int)DataPositionsDetector.Counter];

                }
                else if (sensorType == SensorEnum.SMARTRUNNER_MATCHER || sensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS)
                {
                    _error = (data[(int)DataPositionsMatcher.Status] & 0x01) == 1;
                    _noMatch = (data[(int)DataPositionsMatcher.Status] & 0x02) == 2;
                    _warning = (data[(int)DataPositionsMatcher.Status] & 0x04) == 4;
                    _event = (data[(int)DataPositionsMatcher.Status] & 0x08) == 8;
                    _address = (byte)((data[(int)DataPositionsMatcher.Status] & 0x20) << 1 | ((data[(int)DataPositionsMatcher.Status] & 0x10)));

                    _result = data[(int)DataPositionsMatcher.Result];
                    _counter = data[(int)DataPositionsMatcher.Counter];

                    _qualityGood = data[(int)DataPositionsMatcher.QualityGood];
                    _qualityVariation = data[(int)DataPositionsMatcher.QualityVariation];
                    _qualityOutliers = data[(int)DataPositionsMatcher.QualityOutliers];
                    // Two 7-bit bytes form a 14-bit number, high byte times 128 plus low byte,
                    // e.g. 1 and 5 give 133.
                    _xPosition = (short)(data[(int)DataPositionsMatcher.PositionX] * 128 + data[(int)DataPositionsMatcher.PositionX+1]);
                    _zPosition = (short)(data[(int)DataPositionsMatcher.PositionZ] * 128 + data[(int)DataPositionsMatcher.PositionZ+1]);

                    // Values from 8192 up are negative in 14-bit two's complement: bytes 127 and
                    // 126 give 16382, minus 16384 is -2.
                    if (_xPosition >= 8192)
                        _xPosition -= 16384;
                    if (_zPosition >= 8192)
                        _zPosition -= 16384;
                }
                else if (sensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI)
                {
                    _error = (data[(int)DataPositionsMatcherMulti.Status] & 0x01) == 1;

                    // In this layout a cleared bit means a match, so result byte 0x05 gives
                    // result1 false, result2 true, result3 false, result4 true, result5 true.
                    _result1 = (data[(int)DataPositionsMatcherMulti.Result] & 1) == 0;
                    _result2 = (data[(int)DataPositionsMatcherMulti.Result] & 2) == 0;
                    _result3 = (data[(int)DataPositionsMatcherMulti.Result] & 4) == 0;
                    _result4 = (data[(int)DataPositionsMatcherMulti.Result] & 8) == 0;
                    _result5 = (data[(int)DataPositionsMatcherMulti.Result] & 16) == 0;

                    _counter = data[(int)DataPositionsMatcherMulti.Counter];
                    _qualityGood1 = data[(int)DataPositionsMatcherMulti.QualityGood1];
                    _qualityGood2 = data[(int)DataPositionsMatcherMulti.QualityGood2];
                    _qualityGood3 = data[(int)DataPositionsMatcherMulti.QualityGood3];
                    _qualityGood4 = data[(int)DataPositionsMatcherMulti.QualityGood4];
                    _qualityGood5 = data[(int)DataPositionsMatcherMulti.QualityGood5];
                    // Same 7-bit pair scheme as the positions, but kept unsigned, so the range is
                    // 0 to 16383.
                    _evaluationTime = (short)(data[(int)DataPositionsMatcherMulti.EvaluationTime] * 128 + data[(int)DataPositionsMatcherMulti.EvaluationTime + 1]);
                }

                // Runs on the masked bytes and over the whole array, including any bytes past
                // DataLength.
                _noChecksumError = ChecksumValid(data);
            }

            /// <summary>
            /// Each phrase starts with a space and Substring(1) drops the first one; result 3 gives
            /// "Background line broken. Object in ROI detected."
            /// </summary>
            public string GetDetectorResultString(byte result)
            {
                string resultString = string.Empty;

                if (result == 0)
                    resultString += " No object found.";

                if ((result & 0x01) == 0x01)
                    resultString += " Background line broken.";

                if ((result & 0x02) == 0x02)
                    resultString += " Object in ROI detected.";

                return resultString.Substring(1);
            }

            /// <summary>
            /// The XOR of all bytes, checksum byte included, is zero when they agree: 0x12 ^ 0x34
            /// is 0x26, and a checksum byte of 0x26 brings the total to zero.
            /// </summary>
            private bool ChecksumValid(byte[] buffer)
            {
                byte chksum = 0;
                for (int i = 0; i < buffer.Length; i++)
                    chksum ^= buffer[i];

                return chksum == 0;
            }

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
            /// <summary>
            /// Signed range is -8192 to 8191 after the 14-bit adjustment in the constructor.
            /// </summary>
            public short XPosition { get { return _xPosition; } }
            public short ZPosition { get { return _zPosition; } }
            public bool NoChecksumError { get { return _noChecksumError; } }

            /// <summary>
            /// Result1 to Result5 are set only for the multi matcher, true when their bit in the
            /// result byte is clear.
            /// </summary>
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
        }
    }
}
