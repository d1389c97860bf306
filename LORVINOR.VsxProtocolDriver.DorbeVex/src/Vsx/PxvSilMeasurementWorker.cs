/*
 * Decodes measurement frames from a position sensor and turns them into XML measurement elements
 * for display. Parse reads the settings of a start request from a VsxDocument into static fields:
 * request type, optional-field protocol, stop-on flags, and X/Y resolution. GetMeasurement uses
 * those fields to read a frame through PxV_Sensor, decode it with DataMessage, update the shared
 * counters, and append filled-in clones of template elements from IParameterDAO to
 * measurementNode. All state is static and shared by every caller, so settings stay in force until
 * the next start request; before one arrives, the defaults are sil requests and a resolution of
 * 1.0.
 */
using System.Globalization;
using System.Xml;
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using LORVINOR.VsxProtocolDriver.DorbeVex.Data;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx;

/// <summary>
/// Holds its settings and counters in static fields that every caller shares. Only the two counters
/// are accessed through Interlocked; the other fields are plain reads and writes.
/// </summary>
internal static class PxvSilMeasurementWorker
{
    /// <summary>
    /// Used both as the request type sent to the sensor and as the layout DataMessage decodes.
    /// Parse sets bbh when the BBH flag is on, otherwise sil or hicore; any other parameter value
    /// keeps the previous choice.
    /// </summary>
    private static PxV_Sensor.MeasurementRequest _mMeasurement = PxV_Sensor.MeasurementRequest.sil;
    /// <summary>
    /// Decides which optional fields the bbh/sil display branch shows. It comes from the
    /// "PcvProtocol" hex parameter and stays unchanged when that parameter is missing or lacks the
    /// "0x" prefix.
    /// </summary>
    private static PxV_Sensor.MeasurementRequest _pxvProtocol = PxV_Sensor.MeasurementRequest.sil;
    private static ProtocolType _currentProtocol = ProtocolType.DEFAULT;
    /// <summary>
    /// Each stop flag is true only when its parameter text is exactly "1"; a missing parameter or
    /// any other text gives false.
    /// </summary>
    private static bool _mStopOnError;
    private static bool _mStopOnNoPos;
    private static bool _mStopOnWarning;
    private static bool _mStopOnEvent;

    /// <summary>
    /// Factor applied to the raw X count before display, for example 0.1 for tenths of a
    /// millimetre. Parse leaves it unchanged for parameter values other than "0", "1" or "2".
    /// </summary>
    private static float _resolutionX = 1.0f;
    private static float _resolutionY = 1.0f;
    /// <summary>
    /// Format passed to float.ToString. An empty string gives the general format, and "F1" forces
    /// one decimal place to match the 0.1 resolution.
    /// </summary>
    private static string _formatXValue = string.Empty;
    private static string _formatYValue = string.Empty;
    /// <summary>
    /// Total frames received since the last ResetCounter. It is 64-bit and changed only through
    /// Interlocked, so increments and resets from different threads are never torn.
    /// </summary>
    private static long _measurementCounter;
    private static long _failureCounter;
    /// <summary>
    /// Last decoded frame. GetMeasurement reuses it when asked not to refresh; it stays null until
    /// the first successful sensor read.
    /// </summary>
    private static DataMessage? _dataMessage;



    /// <summary>
    /// Acts only when idType is "PcvStartRequest"; any other id leaves every setting as it was.
    /// Settings read here stay in force for all later GetMeasurement calls until the next start
    /// request.
    /// </summary>
    public static void Parse(string idType, byte[] data, VsxDocument mVsxDoc)
    {
        if (idType == "PcvStartRequest")
        {
            // A comparison rather than a parse, so a null or unexpected value simply turns the
            // flag off.
            _mStopOnEvent =
                mVsxDoc.GetParameterAttributeValue("Measurement", "PcvEventBit", VsxDocument.ValueString) == "1";
            _mStopOnError =
                mVsxDoc.GetParameterAttributeValue("Measurement", "PcvErrorBit", VsxDocument.ValueString) == "1";
            _mStopOnNoPos =
                mVsxDoc.GetParameterAttributeValue("Measurement", "PcvNoPositionBit", VsxDocument.ValueString) == "1";
            _mStopOnWarning =
                mVsxDoc.GetParameterAttributeValue("Measurement", "PcvWarningBit", VsxDocument.ValueString) == "1";

            // Accepted only in "0x"-prefixed hex form, for example "0x1A", which ConvertHexToByte
            // turns into 26. Hex text that is invalid or above 0xFF throws from ConvertHexToByte,
            // which is outside the try block.
            var pxvProtocolString = mVsxDoc.GetParameterAttributeValue("Measurement", "PcvProtocol",
                VsxDocument.ValueString);
            if (pxvProtocolString != null && pxvProtocolString.StartsWith("0x"))
            {
                var pxvProtocol = ConvertHexToByte(pxvProtocolString);
                try
                {
                    // If the lookup throws, the catch falls back to sil, so an unrecognised value
                    // still leaves a usable protocol.
                    _pxvProtocol = PxV_Sensor.GetRequestFromValue(pxvProtocol);
                }
                catch (Exception)
                {
                    _pxvProtocol = PxV_Sensor.MeasurementRequest.sil;
                }
            }

            // Only the exact text "1" selects BBH; anything else, including a missing parameter,
            // selects DEFAULT.
            _currentProtocol = mVsxDoc.GetParameterAttributeValue("General", "0x5D000A", Attributes.Value.ToString()) == "1" ? ProtocolType.BBH : ProtocolType.DEFAULT;

            // BBH takes priority: the resolution parameter below is not consulted, so a hicore
            // setting cannot apply while BBH is on.
            if (_currentProtocol == ProtocolType.BBH)
            {
                _mMeasurement = PxV_Sensor.MeasurementRequest.bbh;
            }
            else
            {
                var pxvResolution = mVsxDoc.GetParameterAttributeValue("General", "0x5D0006", VsxDocument.ValueString);
                // Only "0" and "1" change the request type; other values, including null, keep
                // whatever the previous start request set.
                switch (pxvResolution)
                {
                    case "0":
                        _mMeasurement = PxV_Sensor.MeasurementRequest.sil;
                        break;
                    case "1":
                        _mMeasurement = PxV_Sensor.MeasurementRequest.hicore;
                        break;
                }
            }

            var resolutionXString = mVsxDoc.GetParameterAttributeValue("General", 
                "0x210001", VsxDocument.ValueString);

            // The chosen factor and format go together. For example, with "0" a raw count of 1234
            // is shown as 1234 × 0.1 = "123.4". Unlisted values leave both fields unchanged.
            switch (resolutionXString)
            {
                case "0":
                    _resolutionX = 0.1f;
                    _formatXValue = "F1";
                    break;
                case "1":
                    _resolutionX = 1.0f;
                    _formatXValue = string.Empty;
                    break;
                case "2":
                    _resolutionX = 10.0f;
                    _formatXValue = string.Empty;
                    break;
            }

            var resolutionYString = mVsxDoc.GetParameterAttributeValue("General", 
                "0xA00001", VsxDocument.ValueString);

            // Same mapping as for X, applied to the Y display. "2" gives a factor of 10, so a raw
            // 35 is shown as "350".
            switch (resolutionYString)
            {
                case "0":
                    _resolutionY = 0.1f;
                    _formatYValue = "F1";
                    break;
                case "1":
                    _resolutionY = 1.0f;
                    _formatYValue = string.Empty;
                    break;
                case "2":
                    _resolutionY = 10.0f;
                    _formatYValue = string.Empty;
                    break;
            }
        }
    }

    /// <summary>
    /// The total and the failure count are both cleared.
    /// </summary>
    public static void ResetCounter()
    {
        // The cached _dataMessage is kept, so a later call with refreshValues false shows the old
        // frame's fields next to counters of zero.
        Interlocked.Exchange(ref _measurementCounter, 0);
        Interlocked.Exchange(ref _failureCounter, 0);
    }

    /// <summary>
    /// Returns false only when the sensor read fails; every other path returns true. With
    /// refreshValues true it reads and decodes a new frame and replaces measurementNode with a
    /// childless clone of the configuration node. With false it appends the cached frame's elements
    /// to the node the caller passed. continueMeasurement is only ever set to false here, never
    /// back to true.
    /// </summary>
    public static bool GetMeasurement(
        bool refreshValues,
        PxV_Sensor mSensor,
        IParameterDAO mDao,
        ref XmlNode measurementNode, 
        ref List<XmlNode> drawNodes,
        ref bool continueMeasurement)
    {
        if (refreshValues)
        {
            // On a failed read the method returns before the counters, the cache or
            // measurementNode are touched.
            if (!mSensor.GetMeasurement(_mMeasurement, out var data))
            {
                return false;
            }

            // The constructor zeroes the checksum byte inside data as part of its check, so the
            // sensor's buffer is modified after this call.
            _dataMessage = new DataMessage(data, _mMeasurement);
            // Every frame counts toward the total, valid or not. The failure counter also counts
            // frames that were too short or had an unrecognised request type, because DataValid
            // stays false in those cases.
            Interlocked.Increment(ref _measurementCounter);

            if (!_dataMessage.DataValid)
            {
                Interlocked.Increment(ref _failureCounter);
            }
            // CloneNode(false) copies the configuration element without its children, so each
            // refresh starts with an empty container for the appended elements.
            measurementNode = (XmlNode)mDao.GetMeasurementConfiguration().CloneNode(false);
        }
        else if (_dataMessage == null)
        {
            // No frame has been decoded yet, so there is nothing to show; the node is left
            // untouched and the call still succeeds.
            return true;
        }

        // Each template element is looked up by the enum member's name and shallow-cloned.
        // SetValueAndAppend skips it if the lookup returns null or the element has no Value
        // attribute.
        SetValueAndAppend(mDao.GetMeasurement(PxvSilMeasurement.TotalCounter.ToString())?.CloneNode(false) as XmlElement, Interlocked.Read(ref _measurementCounter).ToString(), measurementNode);
        SetValueAndAppend(mDao.GetMeasurement(PxvSilMeasurement.FailureCounter.ToString())?.CloneNode(false) as XmlElement, Interlocked.Read(ref _failureCounter).ToString(), measurementNode);
        // Integer percentage, truncated and guarded against division by zero. For example, 3
        // failures out of 7 frames gives 300 / 7 = 42.
        SetValueAndAppend(mDao.GetMeasurement(PxvSilMeasurement.FailureRate.ToString())?.CloneNode(false) as XmlElement, (Interlocked.Read(ref _measurementCounter) != 0 ? (Interlocked.Read(ref _failureCounter) * 100 / Interlocked.Read(ref _measurementCounter)) : 0).ToString(), measurementNode);


        // For a frame with a bad checksum only the counters are shown, and the stop flags are not
        // evaluated, so continueMeasurement keeps its value.
        if (!_dataMessage.DataValid)
        {
            return true;
        }

        // Chooses the display by the layout that was decoded. bbh and sil have the same fields and
        // share one branch.
        switch (_mMeasurement)
        {
            case PxV_Sensor.MeasurementRequest.bbh:
            case PxV_Sensor.MeasurementRequest.sil:
                SetSignalAndAppend(mDao.GetMeasurement(PxvSilMeasurement.Event.ToString())?.CloneNode(false) as XmlElement, _dataMessage.Event, "red", "gray", measurementNode);
                SetSignalAndAppend(mDao.GetMeasurement(PxvSilMeasurement.NoPosition.ToString())?.CloneNode(false) as XmlElement, _dataMessage.NoPosition, "red", "gray", measurementNode);
                SetSignalAndAppend(mDao.GetMeasurement(PxvSilMeasurement.Error.ToString())?.CloneNode(false) as XmlElement, _dataMessage.Error, "red", "gray", measurementNode);
                SetSignalAndAppend(mDao.GetMeasurement(PxvSilMeasurement.Warning.ToString())?.CloneNode(false) as XmlElement, _dataMessage.Warning, "red", "gray", measurementNode);
                // The raw count is scaled by the configured resolution. For example, 12345 at 0.1
                // gives "1234.5 [mm]", and at 10 gives "123450 [mm]". The format uses the current
                // culture's decimal separator.
                SetValueAndAppend(mDao.GetMeasurement(PxvSilMeasurement.XPositionDefine.ToString())?.CloneNode(false) as XmlElement, ((float)_dataMessage.DefXPosition * _resolutionX).ToString(_formatXValue) + " [mm]", measurementNode);

                // Speed is shown for sil and for the protocols whose names include speed or
                // extendedSpeed.
                if (_pxvProtocol == PxV_Sensor.MeasurementRequest.sil || _pxvProtocol == PxV_Sensor.MeasurementRequest.x_speed || _pxvProtocol == PxV_Sensor.MeasurementRequest.x_y_speed || _pxvProtocol == PxV_Sensor.MeasurementRequest.x_extendedSpeed || _pxvProtocol == PxV_Sensor.MeasurementRequest.x_y_extendedSpeed)
                {
                    // The raw speed is in tenths: 25 is shown as "2.5 [m/s]".
                    SetValueAndAppend(mDao.GetMeasurement(PxvSilMeasurement.SpeedDefine.ToString())?.CloneNode(false) as XmlElement, ((float)_dataMessage.DefSpeed / 10.0f).ToString("0.0") + " [m/s]", measurementNode);
                }

                // Y is shown for sil and for every protocol whose name includes x_y.
                if (_pxvProtocol == PxV_Sensor.MeasurementRequest.sil || _pxvProtocol == PxV_Sensor.MeasurementRequest.x_y || _pxvProtocol == PxV_Sensor.MeasurementRequest.x_y_speed || _pxvProtocol == PxV_Sensor.MeasurementRequest.x_y_extendedSpeed)
                {
                    // The sign comes from a separate flag because DefYPosition holds only the
                    // magnitude. For example, 35 at 0.1 with the flag set gives "-3.5 [mm]".
                    SetValueAndAppend(mDao.GetMeasurement(PxvSilMeasurement.YPositionDefine.ToString())?.CloneNode(false) as XmlElement, (_dataMessage.YNegativeSign ? "-" : string.Empty) + ((float)_dataMessage.DefYPosition * _resolutionY).ToString(_formatYValue) + " [mm]", measurementNode);
                }

                if (_pxvProtocol == PxV_Sensor.MeasurementRequest.sil)
                {
                    SetValueAndAppend(mDao.GetMeasurement(PxvSilMeasurement.ZDataDefine.ToString())?.CloneNode(false) as XmlElement, _dataMessage.DefZData.ToString(), measurementNode);
                }

                // The warning element is added only when at least one known warning bit is set.
                // The text is built twice: once for the test and once for the value.
                if (GetWarningString(_dataMessage.DefWarning) != string.Empty)
                {
                    SetValueAndAppend(mDao.GetMeasurement(PxvSilMeasurement.WarningDefine.ToString())?.CloneNode(false) as XmlElement, GetWarningString(_dataMessage.DefWarning), measurementNode);
                }

                // Angle and the number of position codes are shown only when the protocol is sil
                // itself.
                if (_pxvProtocol == PxV_Sensor.MeasurementRequest.sil)
                {
                    SetValueAndAppend(mDao.GetMeasurement(PxvSilMeasurement.AngleDefine.ToString())?.CloneNode(false) as XmlElement, _dataMessage.DefAngle.ToString(), measurementNode);
                    SetValueAndAppend(mDao.GetMeasurement(PxvSilMeasurement.PositionCodeCounter.ToString())?.CloneNode(false) as XmlElement, _dataMessage.DefNumberOfCodes.ToString(), measurementNode);
                }

                SetValueAndAppend(mDao.GetMeasurement(PxvSilMeasurement.QualityValue.ToString())?.CloneNode(false) as XmlElement, _dataMessage.DefQualityValue.ToString(), measurementNode);

                break;
            // The hicore layout has no scaled definition fields. X is shown as its six decoded
            // characters with a [cm] unit, Y as the single character for its code, and the
            // timestamp padded to ten digits. The fine position uses invariant-culture formatting.
            case PxV_Sensor.MeasurementRequest.hicore:
                SetValueAndAppend(mDao.GetMeasurement(PxvSilMeasurement.XPositionDefine.ToString())?.CloneNode(false) as XmlElement, _dataMessage.XPosition + " [cm]", measurementNode);
                SetValueAndAppend(mDao.GetMeasurement(PxvSilMeasurement.YPositionDefine.ToString())?.CloneNode(false) as XmlElement, Convert.ToChar(_dataMessage.YPosition).ToString(), measurementNode);
                SetValueAndAppend(mDao.GetMeasurement(PxvSilMeasurement.Timestamp.ToString())?.CloneNode(false) as XmlElement, _dataMessage.Timestamp.ToString("0000000000"), measurementNode);
                SetValueAndAppend(mDao.GetMeasurement(PxvSilMeasurement.Color.ToString())?.CloneNode(false) as XmlElement, _dataMessage.Color.ToString(), measurementNode);
                SetValueAndAppend(mDao.GetMeasurement(PxvSilMeasurement.XFineDefine.ToString())?.CloneNode(false) as XmlElement, _dataMessage.XFinePosition.ToString(CultureInfo.InvariantCulture), measurementNode);
                // Colours follow the meaning of each bit: a true valid flag is green and a false
                // one red. ReedSolomon uses the reverse, so a set bit is red.
                SetSignalAndAppend(mDao.GetMeasurement(PxvSilMeasurement.PositionValid.ToString())?.CloneNode(false) as XmlElement, _dataMessage.PositionValid, "green", "red", measurementNode);
                SetSignalAndAppend(mDao.GetMeasurement(PxvSilMeasurement.Valid.ToString())?.CloneNode(false) as XmlElement, _dataMessage.Valid, "green", "red", measurementNode);
                SetSignalAndAppend(mDao.GetMeasurement(PxvSilMeasurement.ReedSolomon.ToString())?.CloneNode(false) as XmlElement, _dataMessage.ReedSolomon, "red", "green", measurementNode);
                SetSignalAndAppend(mDao.GetMeasurement(PxvSilMeasurement.ColorValid.ToString())?.CloneNode(false) as XmlElement, _dataMessage.ColorValid, "green", "red", measurementNode);
                break;
        }
        
        // Any enabled flag whose status bit is set stops the loop. Only the bbh and sil layouts
        // decode these status bits; for hicore they stay false, so hicore frames never stop it.
        if ((_mStopOnError && _dataMessage.Error) || (_mStopOnEvent && _dataMessage.Event) || (_mStopOnNoPos && _dataMessage.NoPosition) || (_mStopOnWarning && _dataMessage.Warning))
        {
            continueMeasurement = false;
        }

        return true;
    }

    /// <summary>
    /// Writes value into the element's Value attribute and appends the element. If the element is
    /// null or has no Value attribute, nothing is appended and the field is missing from the
    /// output.
    /// </summary>
    private static void SetValueAndAppend(XmlElement? xmlElement, string value, XmlNode measurementNode)
    {
        var xmlAttribute = xmlElement?.Attributes[Attributes.Value.ToString()];
        if (xmlElement == null || xmlAttribute == null) return;
        xmlAttribute.Value = value;
        measurementNode.AppendChild(xmlElement);
    }

    /// <summary>
    /// Encodes the flag as "1" or "0" and picks goodColor or badColor for the Color attribute. If
    /// the Color attribute is missing, the Value is still written but the element is not appended.
    /// </summary>
    private static void SetSignalAndAppend(XmlElement? xmlElement, bool value, string goodColor, string badColor, XmlNode measurementNode)
    {
        var xmlAttribute = xmlElement?.Attributes[Attributes.Value.ToString()];

        if (xmlElement == null || xmlAttribute == null) return;
            
        xmlAttribute.Value = value ? "1" : "0";
        var colorAttribute = xmlElement.Attributes[Attributes.Color.ToString()];
        if (colorAttribute == null) return;
        colorAttribute.Value = value ? goodColor : badColor;
        measurementNode.AppendChild(xmlElement);
    }

    /// <summary>
    /// Maps bits 0x0001 to 0x2000 of the warning word to sentences, concatenated from the lowest
    /// bit up; higher bits are ignored and 0 gives an empty string. For example, 0x0003 gives "Non
    /// PGV specific code found. Too near to code band."
    /// </summary>
    private static string GetWarningString(int warning)
    {
        const string strNonPxvSpecificCodeFound = "Non PGV specific code found. ";
        const string strTooNearToCodeBand = "Too near to code band. ";
        const string strTooFarFromCodeBand = "Too far from code band. ";
        const string strYPositionTooHigh = "Y-Position too high. ";
        const string strYPositionTooLow = "Y-Position too low. ";
        const string strRotationAngleTooHigh = "Rotation angle too high. ";
        const string strLowContrast = "Low contrast. ";
        const string strRepairStrip = "Repair strip. ";
        const string strTemperatureTooHigh = "Temperature too high. ";
        const string strRelativeCodeFound = "Relative code found. ";
        const string strTooManyCodeLanesFound = "Too many code lanes found. ";
        const string strPositionCodeChecksumWrong = "Position code checksum wrong. ";
        const string strImageBrightnessTooLow = "Image brightness too low. ";
        const string strImageBrightnessTooHigh = "Image brightness too high. ";

        var warningString = string.Empty;
        if ((warning & 0x0001) == 0x0001)
        {
            warningString += strNonPxvSpecificCodeFound;
        }
        if ((warning & 0x0002) == 0x0002)
        {
            warningString += strTooNearToCodeBand;
        }
        if ((warning & 0x0004) == 0x0004)
        {
            warningString += strTooFarFromCodeBand;
        }
        if ((warning & 0x0008) == 0x0008)
        {
            warningString += strYPositionTooHigh;
        }
        if ((warning & 0x0010) == 0x0010)
        {
            warningString += strYPositionTooLow;
        }
        if ((warning & 0x0020) == 0x0020)
        {
            warningString += strRotationAngleTooHigh;
        }
        if ((warning & 0x0040) == 0x0040)
        {
            warningString += strLowContrast;
        }
        if ((warning & 0x0080) == 0x0080)
        {
            warningString += strRepairStrip;
        }
        if ((warning & 0x0100) == 0x0100)
        {
            warningString += strTemperatureTooHigh;
        }
        if ((warning & 0x0200) == 0x0200)
        {
            warningString += strRelativeCodeFound;
        }
        if ((warning & 0x0400) == 0x0400)
        {
            warningString += strTooManyCodeLanesFound;
        }
        if ((warning & 0x0800) == 0x0800)
        {
            warningString += strPositionCodeChecksumWrong;
        }
        if ((warning & 0x1000) == 0x1000)
        {
            warningString += strImageBrightnessTooLow;
        }
        if ((warning & 0x2000) == 0x2000)
        {
            warningString += strImageBrightnessTooHigh;
        }
            
        if (warningString != string.Empty)
        {
            // Each sentence ends with a space, so only the trailing space of the last one is
            // removed.
            return warningString.Substring(0, warningString.Length - 1);
        }
        return string.Empty;
    }
        
    /// <summary>
    /// Converts each pair of hex digits to its decimal value and concatenates the results as text.
    /// For example, "0x0A1F" becomes "10" + "31" = "1031". An odd number of digits throws when the
    /// last single digit is sliced with [..2].
    /// </summary>
    private static string ConvertHexToString(string hexValue)
    {
        var strValue = "";
        if (hexValue.StartsWith("0x"))
        {
            hexValue = hexValue[2..];
        }
        while (hexValue.Length > 0)
        {
            strValue += Convert.ToUInt32(hexValue[..2], 16).ToString();
            hexValue = hexValue[2..];
        }
        return strValue;
    }

    /// <summary>
    /// The "0x" prefix is optional here. The remaining text must be valid hex no larger than 0xFF,
    /// or Convert.ToByte throws.
    /// </summary>
    private static byte ConvertHexToByte(string hexValue)
    {
        if (hexValue.StartsWith("0x"))
        {
            hexValue = hexValue[2..];
        }

        return Convert.ToByte(hexValue, 16);
    }

    /// <summary>
    /// BBH is selected by Parse and forces bbh requests; DEFAULT lets the resolution parameter
    /// choose between sil and hicore.
    /// </summary>
    private enum ProtocolType
    {
        DEFAULT,
        BBH
    }

    /// <summary>
    /// Decodes one frame in the layout of the given request type into read-only properties. If the
    /// frame is null, too short, or of an unrecognised type, every property keeps its default, so
    /// DataValid is false. It also checks the frame's XOR checksum and, for the position block, a
    /// CRC-32 and a modulo-127 check.
    /// </summary>
    private class DataMessage
    {
        /// <summary>
        /// Byte offsets in a bbh frame. DataLength is the minimum frame length, and Checksum is the
        /// last byte of that length.
        /// </summary>
        private enum BbhDataPositions
        {
            Status = 0, // Bit 0 Error, Bit 1 no Position, Bit 2 Warning, Bit 3 Event
            XPosition = 1,
            Speed = 5,
            YPosition = 7,
            ZData = 9,
            WarningData = 11,
            Angle = 13,
            DiagnosisHigh = 15,
            DiagnosisLow = 16,
            PositionValid = 17,
            PositionChecksum = 22,
            XValue = 24,
            YValue = 30,
            Timestamp = 32,
            State = 36, // Bit 0 ReedSolomon Result, Bit 1 Valid, Bit 3-7 Timestamp
            Color = 37,
            Crc7 = 38,
            Checksum = 39,
            DataLength = 40
        }
        
        /// <summary>
        /// The sil frame carries the same fields as bbh but starts with the position block and ends
        /// with the status and definition block.
        /// </summary>
        private enum SilDataPositions
        {
            PositionValid = 0,
            PositionChecksum = 5,
            XValue = 7,
            YValue = 13,
            Timestamp = 15,
            State = 19, // Bit 0 ReedSolomon Result, Bit 1 Valid, Bit 3-7 Timestamp
            Color = 20,
            Crc7 = 21,
            Status = 22, // Bit 0 Error, Bit 1 no Position, Bit 2 Warning, Bit 3 Event
            XPosition = 23,
            Speed = 27,
            YPosition = 29,
            ZData = 31,
            WarningData = 33,
            Angle = 35,
            DiagnosisHigh = 37,
            DiagnosisLow = 38,
            Checksum = 39,
            DataLength = 40
        }
        
        /// <summary>
        /// The hicore frame is 25 bytes long. It has the position block and a four-byte fine X
        /// value but no status or definition fields.
        /// </summary>
        private enum HicoreDataPositions
        {
            PositionValid = 0,
            PositionChecksum = 5,
            XValue = 6,
            YValue = 12,
            Timestamp = 13,
            State = 17, // Bit 0 ReedSolomon Result, Bit 1 Valid, Bit 3-7 Timestamp
            Color = 18,
            Crc7 = 19,
            XFine = 20,
            Checksum = 24,
            DataLength = 25
        }
        
        /// <summary>
        /// CRC setup values, recomputed by every CreateCrc32 call before they are used.
        /// </summary>
        private ulong _crcmask;
        private ulong _crchighbit;
        private ulong _crcinitDirect;

        /// <summary>
        /// Six characters decoded from the position block. The highest-indexed decoded character
        /// comes first.
        /// </summary>
        public string XPosition { get; } = string.Empty;
        public int YPosition { get; }
        public bool PositionValid { get; }
        public decimal Timestamp { get; }
        public bool Valid { get; }
        public bool ReedSolomon { get; }
        public int Color { get; }
        public bool ColorValid { get; }
        public bool DataValid { get; }

        public bool Error { get; }
        public bool NoPosition { get; }
        public bool Warning { get; }
        public bool Event { get; }

        /// <summary>
        /// The Def* values are unsigned integers built from 7-bit groups in the status and
        /// definition block. YNegativeSign carries the sign of DefYPosition.
        /// </summary>
        public int DefXPosition { get; }   //[mm]
        public int DefSpeed { get; }
        public int DefYPosition { get; }   //[mm]
        public bool YNegativeSign { get; }
        public int DefZData { get; }
        public int DefWarning { get; }
        public int DefAngle { get; }
        public int DefNumberOfCodes { get; }
        public int DefQualityValue { get; }
        public decimal XFinePosition { get; }

        /// <summary>
        /// CRC parameters: 32-bit width, reflected input and output, and all-ones initial value and
        /// final XOR.
        /// </summary>
        private readonly int _order = 32;
        private readonly ulong _polynom = 0xF1922815;
        private readonly ulong _crcinit = 0xFFFFFFFF;
        private readonly ulong _crcxor = 0xFFFFFFFF;
        private readonly int _refin = 1;
        private readonly int _refout = 1;
        /// <summary>
        /// Lookup table for byte-wise CRC, rebuilt by every CreateCrc32 call.
        /// </summary>
        private readonly ulong[] _crctab = new ulong[256];

        /// <summary>
        /// The request type chooses the layout. Each branch returns early on a short or null frame,
        /// leaving DataValid false.
        /// </summary>
        public DataMessage(byte[] data, PxV_Sensor.MeasurementRequest protocolType)
        {
            switch (protocolType)
            {
                case PxV_Sensor.MeasurementRequest.bbh:
                        
                    // A frame longer than DataLength is accepted; the extra bytes are ignored by
                    // the field decoding but still included in the XOR checksum.
                    if (data == null || data.Length < (int)BbhDataPositions.DataLength)
                    {
                        return;
                    }

                    // Gathers bit groups spread over seven bytes into bits 0 to 31 of an int, for
                    // example bits 2–6 from the first byte and 0–1 from the second. When bit 31 is
                    // set the int is negative, and the (int) cast of the CRC in the comparison
                    // gives the same sign.
                    var xposCheckSum = ((data[(int) BbhDataPositions.PositionValid] & 0x1f) << 2) | ((data[(int) BbhDataPositions.PositionValid + 1] & 0x60) >> 5) |
                                        ((data[(int) BbhDataPositions.PositionValid + 1] & 0x0f) << 10) | ((data[(int) BbhDataPositions.PositionValid + 2] & 0x70) << 3) |
                                        ((data[(int) BbhDataPositions.PositionValid + 2] & 0x07) << 18) | ((data[(int) BbhDataPositions.PositionValid + 3] & 0x78) << 11) |
                                        ((data[(int) BbhDataPositions.PositionValid + 3] & 0x03) << 26) | ((data[(int) BbhDataPositions.PositionValid + 4] & 0x7c) << 19) |
                                        ((data[(int) BbhDataPositions.PositionValid + 5] & 0x1e) << 27);
                    // An 8-bit check value: bit 7 comes from bit 0 of the sixth byte, and bits 0–6
                    // from the seventh.
                    var xyposCheckSum = ((data[(int) BbhDataPositions.PositionValid + 5] & 0x01) << 7) | (data[(int) BbhDataPositions.PositionValid + 6] & 0x7f);
                    // Six 8-bit characters are packed into seven 7-bit bytes. Each character takes
                    // the remaining low bits of one byte and the top bits of the next; here value1
                    // takes 7 bits from the first byte and bit 6 of the second.
                    var value1 = (char)((data[(int)BbhDataPositions.XValue] & 0x7f) * 2 + (data[(int)BbhDataPositions.XValue + 1] & 0x40) / 64);
                    var value2 = (char)((data[(int)BbhDataPositions.XValue + 1] & 0x3f) * 4 + (data[(int)BbhDataPositions.XValue + 2] & 0x60) / 32);
                    var value3 = (char)((data[(int)BbhDataPositions.XValue + 2] & 0x1f) * 8 + (data[(int)BbhDataPositions.XValue + 3] & 0x70) / 16);
                    var value4 = (char)((data[(int)BbhDataPositions.XValue + 3] & 0x0f) * 16 + (data[(int)BbhDataPositions.XValue + 4] & 0x78) / 8);
                    var value5 = (char)((data[(int)BbhDataPositions.XValue + 4] & 0x07) * 32 + (data[(int)BbhDataPositions.XValue + 5] & 0x7c) / 4);
                    var value6 = (char)((data[(int)BbhDataPositions.XValue + 5] & 0x03) * 64 + (data[(int)BbhDataPositions.XValue + 6] & 0x7e) / 2);
                    XPosition = value6.ToString() + value5 + value4 + value3 + value2 + value1;
                    // 8-bit value: bit 0 of the first byte becomes bit 7, and the second byte
                    // supplies bits 0–6.
                    YPosition = ((data[(int)BbhDataPositions.YValue] & 0x01) * 128) + (data[(int)BbhDataPositions.YValue + 1] & 0x7f);
                    // The CRC covers Y, the six characters from value6 down to value1, and the
                    // 8-bit check value, and must equal the 32-bit check.
                    PositionValid = (int)CreateCrc32(new byte[] { (byte)YPosition, (byte)value6, (byte)value5, (byte)value4, (byte)value3, (byte)value2, (byte)value1, (byte)xyposCheckSum }) == xposCheckSum;
                    // The second check reduces a weighted sum modulo 127 and adds 1. For example,
                    // a sum of 1200 gives (1200 − 1193) % 127 + 1 = 8. C# keeps the dividend's
                    // sign in %, so a sum below 1193 gives a negative result that the byte cast
                    // wraps.
                    PositionValid &= ((byte)((YPosition + (10 * value6) + value5 + (10 * value4) + value3 + (10 * value2) + value1 - 1193) % 127 + 1) == xyposCheckSum);
                    // A decimal accumulator. For example, bytes 0, 0, 0, 1 and then 0x08 give ((1)
                    // × 16) + 1 = 17.
                    Timestamp = (data[(int)BbhDataPositions.Timestamp] & 0x7f);
                    Timestamp = (Timestamp * 128) + (data[(int)BbhDataPositions.Timestamp + 1] & 0x7f);
                    Timestamp = (Timestamp * 128) + (data[(int)BbhDataPositions.Timestamp + 2] & 0x7f);
                    Timestamp = (Timestamp * 128) + (data[(int)BbhDataPositions.Timestamp + 3] & 0x7f);
                    Timestamp = (Timestamp * 16) + ((data[(int)BbhDataPositions.Timestamp + 4] & 0x78)/8);
                    // Only bits 0 and 1 of the State byte are read here.
                    Valid = (data[(int) BbhDataPositions.State] & 0x02) == 0x02;
                    ReedSolomon = (data[(int) BbhDataPositions.State] & 0x01) == 0x01;
                    Color = data[(int)BbhDataPositions.Color] & 0x7f;
                    var crc7 = (byte) (data[(int) BbhDataPositions.Crc7] & 0x7f);
                    // Valid only for the two listed Color/Crc7 pairs; && binds tighter than ||, so
                    // each pair is tested on its own.
                    ColorValid = Color == 0x25 && crc7 == 0x66 || Color == 0x5a && crc7 == 0x5e;
                    
                    Error = (data[(int) BbhDataPositions.Status] & 0x01) == 0x01;
                    NoPosition = (data[(int)BbhDataPositions.Status] & 0x02) == 0x02;
                    Warning = (data[(int) BbhDataPositions.Status] & 0x04) == 0x04;
                    Event = (data[(int) BbhDataPositions.Status] & 0x08) == 0x08;

                    // Four 7-bit groups, most significant first, give up to 28 bits. For example,
                    // 0, 0, 0x01, 0x02 gives 1 × 128 + 2 = 130.
                    DefXPosition = (((((data[(int) BbhDataPositions.XPosition] & 0x7f)*128) + (data[(int) BbhDataPositions.XPosition + 1] & 0x7f)) * 128) + (data[(int)BbhDataPositions.XPosition + 2] & 0x7f)) * 128 + (data[(int)BbhDataPositions.XPosition + 3] & 0x7f);
                    DefSpeed = ((data[(int) BbhDataPositions.Speed] & 0x7f)*128) + (data[(int) BbhDataPositions.Speed + 1] & 0x7f);
                    // A 13-bit magnitude: six bits from the first byte and seven from the second.
                    // Bit 6 of the first byte is the sign.
                    DefYPosition = ((data[(int) BbhDataPositions.YPosition] & 0x3f)*128) + (data[(int) BbhDataPositions.YPosition + 1] & 0x7f);
                    // The sign is ignored when the magnitude is zero, so "-0" is never shown.
                    YNegativeSign = (data[(int) BbhDataPositions.YPosition] & 0x40) == 0x40 && DefYPosition != 0;
                    DefZData = ((data[(int) BbhDataPositions.ZData] & 0x7f)*128) + (data[(int) BbhDataPositions.ZData + 1] & 0x7f);
                    DefWarning = ((data[(int) BbhDataPositions.WarningData] & 0x7f)*128) + (data[(int) BbhDataPositions.WarningData + 1] & 0x7f);
                    DefAngle = ((data[(int) BbhDataPositions.Angle] & 0x7f)*128) + (data[(int) BbhDataPositions.Angle + 1] & 0x7f);
                    // Only the low nibble of each diagnosis byte is kept.
                    DefNumberOfCodes = data[(int) BbhDataPositions.DiagnosisHigh] & 0x0f;
                    DefQualityValue = data[(int) BbhDataPositions.DiagnosisLow] & 0x0f;

                    // The received checksum is saved first because the next line zeroes its slot
                    // in the caller's array. After that, the XOR of the whole array equals the XOR
                    // of all the other bytes.
                    var checkSumArray = new[] { data[(int)BbhDataPositions.Checksum] };
                    data[(int) BbhDataPositions.Checksum] = 0x00;
                    DataValid = CreateXorChecksum(data) == checkSumArray[0];
                    break;
                // Same decoding as bbh, read at the sil offsets.
                case PxV_Sensor.MeasurementRequest.sil:
                    if (data == null || data.Length < (int)SilDataPositions.DataLength)
                    {
                        return;
                    }
                    var xposCheckSum1 = ((data[(int) SilDataPositions.PositionValid] & 0x1f) << 2) | ((data[(int) SilDataPositions.PositionValid + 1] & 0x60) >> 5) |
                                       ((data[(int) SilDataPositions.PositionValid + 1] & 0x0f) << 10) | ((data[(int) SilDataPositions.PositionValid + 2] & 0x70) << 3) |
                                       ((data[(int) SilDataPositions.PositionValid + 2] & 0x07) << 18) | ((data[(int) SilDataPositions.PositionValid + 3] & 0x78) << 11) |
                                       ((data[(int) SilDataPositions.PositionValid + 3] & 0x03) << 26) | ((data[(int) SilDataPositions.PositionValid + 4] & 0x7c) << 19) |
                                       ((data[(int) SilDataPositions.PositionValid + 5] & 0x1e) << 27);
                    var xyposCheckSum1 = ((data[(int) SilDataPositions.PositionValid + 5] & 0x01) << 7) | (data[(int) SilDataPositions.PositionValid + 6] & 0x7f);
                    var value1_1 = (char)((data[(int)SilDataPositions.XValue] & 0x7f) * 2 + (data[(int)SilDataPositions.XValue + 1] & 0x40) / 64);
                    var value2_1 = (char)((data[(int)SilDataPositions.XValue + 1] & 0x3f) * 4 + (data[(int)SilDataPositions.XValue + 2] & 0x60) / 32);
                    var value3_1 = (char)((data[(int)SilDataPositions.XValue + 2] & 0x1f) * 8 + (data[(int)SilDataPositions.XValue + 3] & 0x70) / 16);
                    var value4_1 = (char)((data[(int)SilDataPositions.XValue + 3] & 0x0f) * 16 + (data[(int)SilDataPositions.XValue + 4] & 0x78) / 8);
                    var value5_1 = (char)((data[(int)SilDataPositions.XValue + 4] & 0x07) * 32 + (data[(int)SilDataPositions.XValue + 5] & 0x7c) / 4);
                    var value6_1 = (char)((data[(int)SilDataPositions.XValue + 5] & 0x03) * 64 + (data[(int)SilDataPositions.XValue + 6] & 0x7e) / 2);
                    XPosition = value6_1.ToString() + value5_1 + value4_1 + value3_1 + value2_1 + value1_1;
                    YPosition = ((data[(int)SilDataPositions.YValue] & 0x01) * 128) + (data[(int)SilDataPositions.YValue + 1] & 0x7f);
                    PositionValid = (int)CreateCrc32(new byte[] { (byte)YPosition, (byte)value6_1, (byte)value5_1, (byte)value4_1, (byte)value3_1, (byte)value2_1, (byte)value1_1, (byte)xyposCheckSum1 }) == xposCheckSum1;
                    PositionValid &= ((byte)((YPosition + (10 * value6_1) + (value5_1) + (10 * value4_1) + (value3_1) + (10 * value2_1) + (value1_1) - 1193) % 127 + 1) == xyposCheckSum1);
                    Timestamp = (data[(int)SilDataPositions.Timestamp] & 0x7f);
                    Timestamp = (Timestamp * 128) + (data[(int)SilDataPositions.Timestamp + 1] & 0x7f);
                    Timestamp = (Timestamp * 128) + (data[(int)SilDataPositions.Timestamp + 2] & 0x7f);
                    Timestamp = (Timestamp * 128) + (data[(int)SilDataPositions.Timestamp + 3] & 0x7f);
                    Timestamp = (Timestamp * 16) + ((data[(int)SilDataPositions.Timestamp + 4] & 0x78)/8);
                    Valid = (data[(int)SilDataPositions.State] & 0x02) == 0x02;
                    ReedSolomon = (data[(int)SilDataPositions.State] & 0x01) == 0x01;
                    Color = data[(int)SilDataPositions.Color] & 0x7f;
                    var crc71 = (byte)(data[(int)SilDataPositions.Crc7] & 0x7f);
                    ColorValid = Color == 0x25 && crc71 == 0x66 || Color == 0x5a && crc71 == 0x5e;
                    
                    Error = (data[(int)SilDataPositions.Status] & 0x01) == 0x01;
                    NoPosition = (data[(int)SilDataPositions.Status] & 0x02) == 0x02;
                    Warning = (data[(int)SilDataPositions.Status] & 0x04) == 0x04;
                    Event = (data[(int)SilDataPositions.Status] & 0x08) == 0x08;
                    DefXPosition = (((((data[(int)SilDataPositions.XPosition] & 0x7f) * 128) + (data[(int)SilDataPositions.XPosition + 1] & 0x7f)) * 128) + (data[(int)SilDataPositions.XPosition + 2] & 0x7f)) * 128 + (data[(int)SilDataPositions.XPosition + 3] & 0x7f);
                    DefSpeed = ((data[(int)SilDataPositions.Speed] & 0x7f)*128) + (data[(int)SilDataPositions.Speed + 1] & 0x7f);
                    DefYPosition = ((data[(int)SilDataPositions.YPosition] & 0x3f)*128) + (data[(int)SilDataPositions.YPosition + 1] & 0x7f);
                    YNegativeSign = (data[(int)SilDataPositions.YPosition] & 0x40) == 0x40 && DefYPosition != 0;
                    DefZData = ((data[(int)SilDataPositions.ZData] & 0x7f)*128) + (data[(int)SilDataPositions.ZData + 1] & 0x7f);
                    DefWarning = ((data[(int)SilDataPositions.WarningData] & 0x7f)*128) + (data[(int)SilDataPositions.WarningData + 1] & 0x7f);
                    DefAngle = ((data[(int)SilDataPositions.Angle] & 0x7f)*128) + (data[(int)SilDataPositions.Angle + 1] & 0x7f);
                    DefNumberOfCodes = data[(int)SilDataPositions.DiagnosisHigh] & 0x0f;
                    DefQualityValue = data[(int)SilDataPositions.DiagnosisLow] & 0x0f;

                    var checkSumArray1 = new[] { data[(int)SilDataPositions.Checksum] };
                    data[(int)SilDataPositions.Checksum] = 0x00;
                    DataValid = CreateXorChecksum(data) == checkSumArray1[0];

                    break;
                // In the hicore layout every character and Y sit in whole 7-bit bytes, and the
                // 8-bit check value has its own byte.
                case PxV_Sensor.MeasurementRequest.hicore:
                    if (data == null || data.Length < (int)HicoreDataPositions.DataLength)
                    {
                        return; 
                    }
                    // Builds the 32-bit check from the low four bits of the first byte and seven
                    // bits from each of the next four bytes, most significant first.
                    var xposCheckSum2 = (data[(int)HicoreDataPositions.PositionValid] & 0x0f);
                    xposCheckSum2 = (xposCheckSum2 * 128) + (data[(int)HicoreDataPositions.PositionValid + 1] & 0x7f);
                    xposCheckSum2 = (xposCheckSum2 * 128) + (data[(int)HicoreDataPositions.PositionValid + 2] & 0x7f);
                    xposCheckSum2 = (xposCheckSum2 * 128) + (data[(int)HicoreDataPositions.PositionValid + 3] & 0x7f);
                    xposCheckSum2 = (xposCheckSum2 * 128) + (data[(int)HicoreDataPositions.PositionValid + 4] & 0x7f);
                    // Only seven bits are kept, so this check value never exceeds 127.
                    var xyposCheckSum2 = data[(int)HicoreDataPositions.PositionChecksum] & 0x7f;
                    // One 7-bit character per byte, with no repacking across byte boundaries as in
                    // the other layouts.
                    var value1_2 = (char)(data[(int)HicoreDataPositions.XValue] & 0x7f);
                    var value2_2 = (char)(data[(int)HicoreDataPositions.XValue + 1] & 0x7f);
                    var value3_2 = (char)(data[(int)HicoreDataPositions.XValue + 2] & 0x7f);
                    var value4_2 = (char)(data[(int)HicoreDataPositions.XValue + 3] & 0x7f);
                    var value5_2 = (char)(data[(int)HicoreDataPositions.XValue + 4] & 0x7f);
                    var value6_2 = (char)(data[(int)HicoreDataPositions.XValue + 5] & 0x7f);
                    XPosition = value6_2.ToString() + value5_2 + value4_2 + value3_2 + value2_2 + value1_2;
                    // Seven bits only, compared with eight bits in the bbh and sil layouts.
                    YPosition = data[(int)HicoreDataPositions.YValue] & 0x7f;
                    PositionValid = (int)CreateCrc32(new byte[] { (byte)YPosition, (byte)value6_2, (byte)value5_2, (byte)value4_2, (byte)value3_2, (byte)value2_2, (byte)value1_2, (byte)xyposCheckSum2 }) == xposCheckSum2;
                    PositionValid &= ((byte)((YPosition + (10 * value6_2) + (value5_2) + (10 * value4_2) + (value3_2) + (10 * value2_2) + (value1_2) - 1193) % 127 + 1) == xyposCheckSum2);
                    // Four 7-bit groups and then bits 3-6 of the fifth byte give a 32-bit count, as
                    // in the bbh and sil layouts.
                    Timestamp = (data[(int)HicoreDataPositions.Timestamp] & 0x7f);
                    Timestamp = (Timestamp * 128) + (data[(int)HicoreDataPositions.Timestamp + 1] & 0x7f);
                    Timestamp = (Timestamp * 128) + (data[(int)HicoreDataPositions.Timestamp + 2] & 0x7f);
                    Timestamp = (Timestamp * 128) + (data[(int)HicoreDataPositions.Timestamp + 3] & 0x7f);
                    Timestamp = (Timestamp * 16) + ((data[(int)HicoreDataPositions.Timestamp + 4] & 0x78)/8);
                    Valid = (data[(int)HicoreDataPositions.State] & 0x02) == 0x02;
                    ReedSolomon = (data[(int)HicoreDataPositions.State] & 0x01) == 0x01;
                    Color = 0x7f & data[(int)HicoreDataPositions.Color];
                    var crc72 = (byte)(data[(int)HicoreDataPositions.Crc7] & 0x7f);
                    ColorValid = Color == 0x25 && crc72 == 0x66 || Color == 0x5a && crc72 == 0x5e;
                    // Four full 8-bit bytes, most significant first. For example, 0, 0, 1, 0 gives
                    // 256.
                    XFinePosition = data[(int)HicoreDataPositions.XFine];
                    XFinePosition = (XFinePosition * 256) + data[(int)HicoreDataPositions.XFine + 1];
                    XFinePosition = (XFinePosition * 256) + data[(int)HicoreDataPositions.XFine + 2];
                    XFinePosition = (XFinePosition * 256) + data[(int)HicoreDataPositions.XFine + 3];

                    // Same save, zero and XOR check as in the other layouts.
                    var checkSumArray2 = new[] { data[(int)HicoreDataPositions.Checksum] };
                    data[(int)HicoreDataPositions.Checksum] = 0x00;
                    DataValid = CreateXorChecksum(data) == checkSumArray2[0];

                    break;
            }
        }

        /// <summary>
        /// Returns the bitwise complement for a one-byte buffer and the XOR of all bytes otherwise;
        /// an empty buffer gives 0. For example, 0x12, 0x34, 0x00 gives 0x26.
        /// </summary>
        private static byte CreateXorChecksum(byte[] buffer)
        {
            byte xor = 0x00;
            if (buffer.Length == 1)
            {
                return (byte)~buffer[0];
            }

            foreach (var b in buffer)
            {
                xor ^= b;
            }
            return xor;
        }

        /// <summary>
        /// Rebuilds the mask, the high bit and the table on every call, then runs the table-driven
        /// pass over the whole buffer. With a width of 32 the mask is 0xFFFFFFFF and the high bit
        /// is 0x80000000.
        /// </summary>
        private uint CreateCrc32(byte[] buffer)
        {
            // Crcsetup
            _crcmask = ((((ulong)1 << (this._order - 1)) - (ulong)1) << 1) | (ulong)1;
            _crchighbit = (ulong)1 << (this._order - 1);

            // init
            generate_crc_table();

            // Crctablefast starts from this value, so it must be set before that call.
            this._crcinitDirect = this._crcinit;

            var crc = this._crcinit;
            var i = 0;
            while (i < this._order)
            {
                var bit = crc & 0x01;
                if ((crc & 0x01) != 0)
                {
                    crc = crc ^ this._polynom;
                }
                crc = crc >> 1;
                if (bit != 0)
                {
                    crc = crc | this._crchighbit;
                }
                i++;
            }

            // The result is already masked to 32 bits, so the cast keeps the whole value.
            return (uint)Crctablefast(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// With reflected input, it processes each byte low bit first: it shifts right by 8 and
        /// XORs in the table entry indexed by the low byte XOR the input byte. It then applies the
        /// final XOR and masks the result to the width.
        /// </summary>
        private ulong Crctablefast(byte[] p, int start, int count)
        {
            var crc = _crcinitDirect;
            if (_refin != 0)
            {
                // Reflecting the all-ones initial value leaves it unchanged.
                crc = Reflect(crc, _order);
            }

            if (_refin == 0)
            {
                for (var i = start; i < start + count; i++)
                {
                    crc = (crc << 8) ^ _crctab[((crc >> (_order - 8)) & 0xff) ^ p[i]];
                }
            }
            else
            {
                for (var i = start; i < start + count; i++)
                {
                    crc = (crc >> 8) ^ _crctab[(crc & 0xff) ^ p[i]];
                }
            }

            // Input and output reflection are both set, so the result is already in output bit
            // order and this step is skipped.
            if ((this._refout ^ this._refin) != 0)
            {
                crc = Reflect(crc, this._order);
            }
            
            // The final XOR with all ones inverts every bit, and the mask then clears anything
            // above bit 31.
            crc = crc ^ this._crcxor;
            crc = crc & this._crcmask;

            return crc;
        }

        /// <summary>
        /// For each byte value, reflects it to 8 bits, moves it to the top of the 32-bit register,
        /// and does eight shift-and-XOR steps with the polynomial, most significant bit first. The
        /// result is reflected back and masked. Bits pushed above bit 31 are ignored by Reflect and
        /// cleared by the mask.
        /// </summary>
        private void generate_crc_table()
        {
            // generate a table for a byte-wise computation

            for (var i = 0; i < 256; i++)
            {
                ulong crc;

                crc = (ulong)i;
                if (this._refin != 0)
                {
                    crc = Reflect(crc, 8);
                }

                crc <<= (this._order - 8);

                for (var j = 0; j < 8; j++)
                {
                    bool bit;
                    bit = (crc & this._crchighbit) != 0;
                    crc <<= 1;
                    if (bit)
                    {
                        crc ^= this._polynom;
                    };
                };

                if (this._refin != 0)
                {
                    crc = Reflect(crc, this._order);
                }

                crc &= this._crcmask;

                this._crctab[i] = crc;

            }
        }

        /// <summary>
        /// Reverses the order of the lowest bitnum bits and drops any higher bits. For example,
        /// Reflect(0x01, 8) = 0x80, and Reflect(0b0011, 4) = 0b1100.
        /// </summary>
        private static ulong Reflect(ulong crc, int bitnum)
        {
            // reflects the lower 'bitnum' bits of 'crc'
            ulong i;
            ulong j = 1, value = 0;

            for (i = (ulong)1 << (bitnum - 1); i != 0; i >>= 1)
            {
                if ((crc & i) != 0)
                    value |= j;
                j <<= 1;
            }
            return value;
        }
    }
}
