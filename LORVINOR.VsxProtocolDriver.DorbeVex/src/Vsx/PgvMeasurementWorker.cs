/*
 * Turns raw replies from a position sensor into XML measurement elements and two lane drawing
 * nodes for display. Parse stores settings from the VSX document in static fields: X/Y scale
 * factors and number formats, the angle divisor, which request type to send, the extended-tag
 * switch and the colour selection. GetMeasurement sends the stored request and decodes the reply
 * through the nested DataMessage, which reads the same static request type to pick its byte
 * layout. It then fills shallow clones of template elements from the DAO. Until Parse has handled
 * "PgvStartRequest", the request stays at MeasurementRequest.x, so GetMeasurement adds no
 * elements. Only _colorValue writes are guarded by _colorLock.
 */
using LORVINOR.VsxProtocolDriver.DorbeVex.Data;

using static LORVINOR.Foundation.Protocol.Xml.Vsx;

using System;
using System.Collections.Generic;
using System.Xml;

using Attributes = LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes;
using ParameterTypes = LORVINOR.Foundation.Protocol.Xml.Vsx.ParameterTypes;
using Elements = LORVINOR.Foundation.Protocol.Xml.Vsx.Elements;
using Communication = LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using Math = System.Math;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    /// <summary>
    /// All state is static, so every caller shares one configuration and one selected request type.
    /// </summary>
    internal static class PgvMeasurementWorker
    {
        /// <summary>
        /// Request sent by GetMeasurement and also read by the DataMessage constructor to choose
        /// the frame layout, so it must not change between sending and decoding. Its initial value
        /// x matches no case in either switch.
        /// </summary>
        private static Communication.PxV_Sensor.MeasurementRequest mMeasurement = Communication.PxV_Sensor.MeasurementRequest.x;
        /// <summary>
        /// Guards writes to _colorValue from Parse.
        /// </summary>
        private static object _colorLock = new object();
        /// <summary>
        /// Colour mode checked in GetMeasurement: 1 reads a configured selector, and 2, 4 and 8
        /// pick fixed colours. Any other value leaves the default blue.
        /// </summary>
        private static int _colorValue = 1;
        /// <summary>
        /// Multiplier for raw X counts, used only in the PGV_Req_B output; 1 leaves counts
        /// unscaled.
        /// </summary>
        private static float _resolutionX = 1F;
        private static float _resolutionY = 1F;
        /// <summary>
        /// Format strings passed to float.ToString; an empty string gives the general format.
        /// </summary>
        private static string _formatXValue = string.Empty;
        private static string _formatYValue = string.Empty;
        /// <summary>
        /// Divisor used when DataMessage turns AngleData into degrees.
        /// </summary>
        private static int _angleValue = 1;
        /// <summary>
        /// When true and the tag bit is set, DataMessage reads the Y-right and angle-right words as
        /// InformationData4 and InformationData3 instead.
        /// </summary>
        private static bool _hasExtendedTags = false;

        /// <summary>
        /// Dispatches on idType; an unrecognised value changes nothing.
        /// </summary>
        public static void Parse(string idType, byte[] data, VsxDocument mVsxDoc, int colorValue, bool isQDevice)
        {
            switch (idType)
            {
                case "PgvStartRequest":
                    lock (_colorLock)
                    {
                        _colorValue = colorValue;
                    }
                    // Each known code sets the X factor and format together. A missing or unknown
                    // value keeps both from the previous call. Example: "0" gives 0.1 and "F1", so
                    // a raw X of 1234 is shown as "123.4 [mm]".
                    string resolution = mVsxDoc.GetParameterAttributeValue("General", "0x210001", "Value");
                    switch (resolution)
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
                        case "3":
                            _resolutionX = 0.01f;
                            _formatXValue = "F2";
                            break;
                    }

                    // Same mapping as above, applied to the Y factor and format from a different
                    // parameter.
                    string resolution1 = mVsxDoc.GetParameterAttributeValue("General", "0xA00001", "Value");
                    switch (resolution1)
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
                        case "3":
                            _resolutionY = 0.01f;
                            _formatYValue = "F2";
                            break;
                    }
                    string angleValue = mVsxDoc.GetParameterAttributeValue("General", "0xAB0001", "Value");
                    // A missing or non-integer value keeps the previous divisor.
                    if (int.TryParse(angleValue, out int angleRes))
                        _angleValue = angleRes;
                    // A Q device always uses PGV_Req_Q; for other devices the parameter read below
                    // decides.
                    if (isQDevice)
                    {
                        mMeasurement = Communication.PxV_Sensor.MeasurementRequest.PGV_Req_Q;
                    }
                    else
                    {
                        // Only the exact string "2" selects PGV_Req_B (61-byte layout). Anything
                        // else, including a missing value, selects PGV_Req_A.
                        mMeasurement = mVsxDoc.GetParameterAttributeValue("General", "0x5D0004", "Value") == "2" ? Communication.PxV_Sensor.MeasurementRequest.PGV_Req_B : Communication.PxV_Sensor.MeasurementRequest.PGV_Req_A;
                    }

                    string extendedTagContent = mVsxDoc.GetParameterAttributeValue("General", "0x390002", "Value");
                    // A missing parameter counts as enabled, as do "1" and "true"; every other
                    // string disables extended tags.
                    _hasExtendedTags = extendedTagContent == null || extendedTagContent == "1" || extendedTagContent == "true";

                    break;
                // Updates only the colour mode; the other settings stay as the last start request
                // left them.
                case "PgvColorSelection":
                    lock (_colorLock)
                    {
                        _colorValue = colorValue;
                    }
                    break;

            }
        }

        public static void ResetCounter()
        {
        }

        /// <summary>
        /// Returns false when the sensor read fails or when building the nodes throws, for example
        /// when a template is missing or lacks an attribute. drawNodes is replaced with a new empty
        /// list before anything else, so a failure still leaves it empty. On an exception
        /// measurementNode may already hold a partly filled clone. continueMeasurement is not
        /// touched.
        /// </summary>
        public static bool GetMeasurement(Communication.PxV_Sensor mSensor, IParameterDAO mDAO, VsxDocument mVsxDoc, ref XmlNode measurementNode, ref List<XmlNode> drawNodes, ref bool continueMeasurement)
        {
            drawNodes = new List<XmlNode>();


            if (!mSensor.GetMeasurement(mMeasurement, out byte[] data))
                return false;

            // If the reply length does not match the selected layout, every field keeps its
            // default: zero, false, or null for TagData.
            var message = new DataMessage(data);

            // The Y words are 14-bit two's complement. Values from 8192 up are shifted down by
            // 16384, so 16380 becomes -4 and 100 stays 100.
            const int mod_x = 16384;

            const int mod_y = 16384;

            int yLeft = message.YLeftData >= (mod_x / 2) ? message.YLeftData - mod_x : message.YLeftData;
            int yRight = message.YRightData >= (mod_y / 2) ? message.YRightData - mod_y : message.YRightData;

            switch (mMeasurement)
            {
                case Communication.PxV_Sensor.MeasurementRequest.PGV_Req_B:
                    try
                    {
                        // CloneNode(false) copies the element and its attributes but not its
                        // children, so the DAO templates are never modified. Each measurement is
                        // appended as a fresh shallow copy.
                        measurementNode = mDAO.GetMeasurementConfiguration().CloneNode(false);

                        // If the template is missing or not an element, the following attribute
                        // access throws and the catch returns false.
                        var e = mDAO.GetMeasurement(PgvMeasurement.PgvStatusFlag6.ToString()).CloneNode(false) as XmlElement;
                        e.Attributes[Attributes.BackgroundColor.ToString()].Value = message.WarningBit ? "red" : "gray";
                        e.Attributes[Attributes.Value.ToString()].Value = message.WarningBit ? "1" : "0";
                        measurementNode.AppendChild(e);

                        e = mDAO.GetMeasurement(PgvMeasurement.PgvStatusFlag5.ToString()).CloneNode(false) as XmlElement;
                        e.Attributes[Attributes.BackgroundColor.ToString()].Value = message.NoPositionBit ? "red" : "gray";
                        e.Attributes[Attributes.Value.ToString()].Value = message.NoPositionBit ? "1" : "0";
                        measurementNode.AppendChild(e);

                        e = mDAO.GetMeasurement(PgvMeasurement.PgvStatusFlag4.ToString()).CloneNode(false) as XmlElement;
                        e.Attributes[Attributes.BackgroundColor.ToString()].Value = message.ErrorBit ? "red" : "gray";
                        e.Attributes[Attributes.Value.ToString()].Value = message.ErrorBit ? "1" : "0";
                        measurementNode.AppendChild(e);

                        e = mDAO.GetMeasurement(PgvMeasurement.PgvTag.ToString()).CloneNode(false) as XmlElement;
                        e.Attributes[Attributes.BackgroundColor.ToString()].Value = message.TagBit ? "green" : "gray";
                        e.Attributes[Attributes.Value.ToString()].Value = message.TagBit ? "1" : "0";
                        measurementNode.AppendChild(e);

                        e = mDAO.GetMeasurement(PgvMeasurement.PgvXPosition.ToString()).CloneNode(false) as XmlElement;
                        // Float formatting uses the current culture, so the decimal separator can
                        // vary between machines.
                        e.Attributes[Attributes.Value.ToString()].Value = ((float)message.XData* _resolutionX).ToString(_formatXValue) + " [mm]";
                        measurementNode.AppendChild(e);

                        e = mDAO.GetMeasurement(PgvMeasurement.PgvYData.ToString()).CloneNode(false) as XmlElement;
                        e.Attributes[Attributes.Value.ToString()].Value = ((float)message.YData * _resolutionY).ToString(_formatYValue) + " [mm]";
                        measurementNode.AppendChild(e);

                        e = mDAO.GetMeasurement(PgvMeasurement.PgvAngleData.ToString()).CloneNode(false) as XmlElement;
                        e.Attributes[Attributes.Value.ToString()].Value = message.AngleData.ToString();
                        measurementNode.AppendChild(e);

                        e = mDAO.GetMeasurement(PgvMeasurement.PgvAngleDataDegrees.ToString()).CloneNode(false) as XmlElement;
                        e.Attributes[Attributes.Value.ToString()].Value = message.AngleDataDegrees.ToString("F2") + " [°]";
                        measurementNode.AppendChild(e);

                        e = mDAO.GetMeasurement(PgvMeasurement.PgvExtendedTagLength.ToString()).CloneNode(false) as XmlElement;
                        e.Attributes[Attributes.Value.ToString()].Value = message.TagLength.ToString();
                        measurementNode.AppendChild(e);

                        e = mDAO.GetMeasurement(PgvMeasurement.PgvExtendedTag.ToString()).CloneNode(false) as XmlElement;
                        // A zero tag length is shown as "-" instead of the empty or unpacked
                        // string.
                        e.Attributes[Attributes.Value.ToString()].Value = message.TagLength > 0 ? message.TagData : "-";
                        measurementNode.AppendChild(e);
                        e = mDAO.GetMeasurement(PgvMeasurement.PgvTimestamp.ToString()).CloneNode(false) as XmlElement;
                        e.Attributes[Attributes.Value.ToString()].Value = message.Timestamp.ToString();
                        measurementNode.AppendChild(e);

                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    break;
                case Communication.PxV_Sensor.MeasurementRequest.PGV_Req_A:
                case Communication.PxV_Sensor.MeasurementRequest.PGV_Req_Q:
                    try
                    {

                        measurementNode = mDAO.GetMeasurementConfiguration().CloneNode(false);

                        // Single-value mode is on only when the parameter equals "0"; a missing
                        // value selects the two-lane branch below.
                        var signle_Values = mVsxDoc.GetParameterAttributeValue("General", "0x390001", Attributes.Value.ToString()) == "0" ? true : false;

                        // Bits 4–5 of FlagData give 0 to 3. This value later decides which lanes
                        // are drawn opaque and whether the colour comes from the sensor.
                        var flags = (message.FlagData >> 4) & 0b11;

                        // Bit 1 marks the X code band and bit 0 the Y code band. Bit 6 is the same
                        // tag bit DataMessage checks when decoding XData.
                        var xCodeBand = (message.FlagData & 0b10) > 0;
                        var yCodeBand = (message.FlagData & 0b01) > 0;

                        var tagbit = (message.FlagData & 0b1000000) > 0;

                        var e = mDAO.GetMeasurement(PgvMeasurement.PgvXData.ToString()).CloneNode(false) as XmlElement;
                        e.Attributes[Attributes.Value.ToString()].Value = message.XData.ToString();
                        measurementNode.AppendChild(e);

                        // In single-value mode the X band takes precedence over the Y band. If
                        // neither band bit is set, no Y or angle elements are added.
                        if (signle_Values && xCodeBand)
                        {
                            e = mDAO.GetMeasurement(PgvMeasurement.PgvYLeftData.ToString()).CloneNode(false) as XmlElement;
                            e.Attributes[Attributes.Value.ToString()].Value = yLeft.ToString();
                            measurementNode.AppendChild(e);

                            e = mDAO.GetMeasurement(PgvMeasurement.PgvAngleDataLeft.ToString()).CloneNode(false) as XmlElement;
                            e.Attributes[Attributes.Value.ToString()].Value = message.AngleLeftData.ToString();
                            measurementNode.AppendChild(e);
                        }
                        else if (signle_Values && yCodeBand)
                        {
                            e = mDAO.GetMeasurement(PgvMeasurement.PgvYRightData.ToString()).CloneNode(false) as XmlElement;
                            e.Attributes[Attributes.Value.ToString()].Value = yLeft.ToString();
                            measurementNode.AppendChild(e);

                            e = mDAO.GetMeasurement(PgvMeasurement.PgvAngleDataRight.ToString()).CloneNode(false) as XmlElement;
                            e.Attributes[Attributes.Value.ToString()].Value = message.AngleLeftData.ToString();
                            measurementNode.AppendChild(e);
                        }
                        else if (!signle_Values)
                        {

                            // Two-lane mode always adds both Y values and both angles, each with a
                            // display label in the Format attribute.
                            e = mDAO.GetMeasurement(PgvMeasurement.PgvYLeftData.ToString()).CloneNode(false) as XmlElement;
                            e.Attributes[Attributes.Value.ToString()].Value = yLeft.ToString();
                            e.Attributes[Attributes.Format.ToString()].Value = "Y =";
                            measurementNode.AppendChild(e);

                            e = mDAO.GetMeasurement(PgvMeasurement.PgvYRightData.ToString()).CloneNode(false) as XmlElement;
                            e.Attributes[Attributes.Value.ToString()].Value = yRight.ToString();
                            e.Attributes[Attributes.Format.ToString()].Value = "Y =";
                            measurementNode.AppendChild(e);

                            e = mDAO.GetMeasurement(PgvMeasurement.PgvAngleDataLeft.ToString()).CloneNode(false) as XmlElement;
                            e.Attributes[Attributes.Value.ToString()].Value = message.AngleLeftData.ToString();
                            e.Attributes[Attributes.Format.ToString()].Value = "a =";
                            measurementNode.AppendChild(e);

                            e = mDAO.GetMeasurement(PgvMeasurement.PgvAngleDataRight.ToString()).CloneNode(false) as XmlElement;
                            e.Attributes[Attributes.Value.ToString()].Value = message.AngleRightData.ToString();
                            e.Attributes[Attributes.Format.ToString()].Value = "a =";
                            measurementNode.AppendChild(e);
                        }

                        if (tagbit)
                        {
                            e = mDAO.GetMeasurement(PgvMeasurement.PgvTagValue.ToString()).CloneNode(false) as XmlElement;
                            // InformationData4 and 3 are decimal, so the whole expression is
                            // decimal and cannot overflow. It joins four 14-bit words in the order
                            // 4, 3, 1, 2. Example: 4 = 0, 3 = 0, 1 = 1, 2 = 5 gives 1 * 16384 + 5
                            // = 16389.
                            e.Attributes[Attributes.Value.ToString()].Value = (((message.InformationData4 * 128 * 128 + message.InformationData3) * 128 * 128 + message.InformationData1) * 128 * 128 + message.InformationData2).ToString();
                            e.Attributes[Attributes.Format.ToString()].Value = "Tag =";
                            measurementNode.AppendChild(e);

                        }
                        else
                        {

                            // Without a tag each information word splits into bits 0–9 (Value),
                            // 10–11 (Distance) and 12–13 (Speedometer). Example: 7173 (0x1C05)
                            // gives Value 5, Distance 3 and Speedometer 1.
                            e = mDAO.GetMeasurement(PgvMeasurement.PgvInformationSValue.ToString()).CloneNode(false) as XmlElement;
                            e.Attributes[Attributes.Value.ToString()].Value = ((message.InformationData1 >> 0) & 0x3FF).ToString();
                            e.Attributes[Attributes.Distance.ToString()].Value = ((message.InformationData1 >> 10) & 0x3).ToString();
                            e.Attributes[Attributes.Speedometer.ToString()].Value = ((message.InformationData1 >> 12) & 0x3).ToString();
                            measurementNode.AppendChild(e);

                            e = mDAO.GetMeasurement(PgvMeasurement.PgvInformationSValue2.ToString()).CloneNode(false) as XmlElement;
                            e.Attributes[Attributes.Value.ToString()].Value = ((message.InformationData2 >> 0) & 0x3FF).ToString();
                            e.Attributes[Attributes.Distance.ToString()].Value = ((message.InformationData2 >> 10) & 0x3).ToString();
                            e.Attributes[Attributes.Speedometer.ToString()].Value = ((message.InformationData2 >> 12) & 0x3).ToString();
                            measurementNode.AppendChild(e);
                        }

                        e = mDAO.GetMeasurement(PgvMeasurement.PgvPositionProcessingFlags.ToString()).CloneNode(false) as XmlElement;
                        // Same two bits as the local flags value above, shown as a number from 0
                        // to 3.
                        e.Attributes[Attributes.Value.ToString()].Value = ((message.FlagData >> 4) & 0x3).ToString();
                        measurementNode.AppendChild(e);


                        e = mDAO.GetMeasurement(PgvMeasurement.PgvRelativeRepairStripCode.ToString()).CloneNode(false) as XmlElement;
                        // Bit 3 of FlagData drives both the red/gray colour and the 0/1 value.
                        e.Attributes[Attributes.BackgroundColor.ToString()].Value = (message.FlagData & 0b1000) > 0 ? "red" : "gray";
                        e.Attributes[Attributes.Value.ToString()].Value = (message.FlagData & 0b1000) > 0 ? "1" : "0";
                        measurementNode.AppendChild(e);

                        e = mDAO.GetMeasurement(PgvMeasurement.PgvStatusFlag5.ToString()).CloneNode(false) as XmlElement;
                        // Bit 8 of FlagData; the same bit suppresses the "Codeband" description on
                        // the lane nodes.
                        e.Attributes[Attributes.BackgroundColor.ToString()].Value = (message.FlagData & 0b100000000) > 0 ? "red" : "gray";
                        e.Attributes[Attributes.Value.ToString()].Value = (message.FlagData & 0b100000000) > 0 ? "1" : "0";
                        measurementNode.AppendChild(e);

                        e = mDAO.GetMeasurement(PgvMeasurement.PgvStatusFlag6.ToString()).CloneNode(false) as XmlElement;
                        // Any set warning bit turns this flag red, and the text for the individual
                        // bits is added below.
                        e.Attributes[Attributes.BackgroundColor.ToString()].Value = message.WarningBitfield > 0 ? "red" : "gray";
                        e.Attributes[Attributes.Value.ToString()].Value = message.WarningBitfield > 0 ? "1" : "0";
                        measurementNode.AppendChild(e);

                        e = mDAO.GetMeasurement(PgvMeasurement.PgvStatusFlag4.ToString()).CloneNode(false) as XmlElement;
                        // Bit 7 of FlagData; when set, an error-code element is also added further
                        // down.
                        e.Attributes[Attributes.BackgroundColor.ToString()].Value = (message.FlagData & 0b10000000) > 0 ? "red" : "gray";
                        e.Attributes[Attributes.Value.ToString()].Value = (message.FlagData & 0b10000000) > 0 ? "1" : "0";
                        measurementNode.AppendChild(e);

                        if (message.WarningBitfield > 0)
                        {
                            e = mDAO.GetMeasurement(PgvMeasurement.PgvWarningData.ToString()).CloneNode(false) as XmlElement;
                            e.Attributes[Attributes.Value.ToString()].Value = getWarningString(message.WarningBitfield);
                            measurementNode.AppendChild(e);
                        }

                        if ((message.FlagData & 0b10000000) > 0)
                        {
                            e = mDAO.GetMeasurement(PgvMeasurement.PgvErrorCode.ToString()).CloneNode(false) as XmlElement;
                            // With the error bit set, XData holds an error code. Masking to the
                            // low 24 bits turns a sign-adjusted negative value back into its
                            // positive 24-bit pattern.
                            e.Attributes[Attributes.Value.ToString()].Value = getErrorString(message.XData & 0x00FFFFFF);
                            measurementNode.AppendChild(e);
                        }

                        // Only the Q layout carries a quality value; in other modes QualityValue
                        // stays 0 and is not shown.
                        if (mMeasurement == Communication.PxV_Sensor.MeasurementRequest.PGV_Req_Q)
                        {
                            e = mDAO.GetMeasurement(PgvMeasurement.PgvQualityValue.ToString()).CloneNode(false) as XmlElement;
                            e.Attributes[Attributes.Value.ToString()].Value = message.QualityValue.ToString();
                            measurementNode.AppendChild(e);
                        }

                        // The lane nodes belong to this local document, so a caller must import
                        // them before adding them to another XmlDocument. The loop always builds
                        // exactly two nodes, "Lane0" and "Lane1".
                        var doc = new XmlDocument();
                        for (var i = 0; i < 2; i++)
                        {
                            var positionDrawNode = doc.CreateElement(Elements.Position.ToString());
                            ((XmlElement)positionDrawNode).SetAttribute(Attributes.Name.ToString(), "Lane" + i);
                            ((XmlElement)positionDrawNode).SetAttribute(Attributes.Interval.ToString(), "0");

                            ((XmlElement)positionDrawNode).SetAttribute(Attributes.Type.ToString(), ParameterTypes.PolygonArray.ToString());

                            // "Codeband" is written only when bit 8 is clear and the lane matches
                            // its band bit: lane 0 for X, lane 1 for Y.
                            if ((message.FlagData & 0b100000000) == 0)
                            {
                                if ((xCodeBand && i == 0) || (yCodeBand && i == 1))
                                {
                                    ((XmlElement)positionDrawNode).SetAttribute(Attributes.Description.ToString(), "Codeband");

                                }
                            }


                            ((XmlElement)positionDrawNode).SetAttribute(Attributes.Value.ToString(), "0,0;0,0;0,0;0,0");

                            // Blue is the fallback when no branch below sets another colour.
                            string colorValue = "0000FF";

                            // When the sensor reports lanes, the colour comes from the sensor's
                            // ColorLeftData selector index and is the same for both lanes.
                            if (flags > 0)
                            {
                                colorValue = getSelectorValues(mVsxDoc, message.ColorLeftData);
                            }
                            else
                            {
                                // Otherwise the stored colour mode decides. Modes 2, 4 and 8 give
                                // fixed blue, green and red hex values; unknown modes keep blue.
                                switch (_colorValue)
                                {
                                    case 1:
                                        // The configured selection is read as a power of two and
                                        // turned into an index. For example, 4 gives index 2. A
                                        // non-integer value keeps blue.
                                        if (int.TryParse(mVsxDoc.GetParameterAttributeValue("General", $"0x5F0001", Attributes.Value.ToString()), out int foundColor)) 
                                        {
                                            foundColor = (int)Math.Log(foundColor, 2);
                                            colorValue = getSelectorValues(mVsxDoc, foundColor);
                                        }
                                        break;
                                    case 2:
                                        colorValue = "0000FF";
                                        break;
                                    case 4:
                                        colorValue = "008000";
                                        break;
                                    case 8:
                                        colorValue = "FF0000";
                                        break;
                                }
                            }

                            // "#FF" makes the colour opaque and "#50" translucent. With flags 1
                            // only the lane whose band bit is set is opaque. With flags 2 or 3
                            // both lanes are opaque, and with 0 both are translucent. Example:
                            // flags 1 with the X band gives Lane0 "#FF…" and Lane1 "#50…".
                            string colorCode;
                            lock (_colorLock)
                            {
                                if (flags == 1)
                                    colorCode = (xCodeBand && i == 0) || (yCodeBand && i == 1) ? "#FF" + colorValue : "#50" + colorValue;
                                else
                                    colorCode = flags > i ? "#FF" + colorValue : "#50" + colorValue;
                            }

                            ((XmlElement)positionDrawNode).SetAttribute(Attributes.BackgroundColor.ToString(), colorCode);
                            ((XmlElement)positionDrawNode).SetAttribute(Attributes.Marks.ToString(), "WWWWW");
                            ((XmlElement)positionDrawNode).SetAttribute(Attributes.LineColor.ToString(), colorCode);

                            // Each lane node has a fixed zero polygon and fixed marks; only the
                            // colours and the optional description change.
                            drawNodes.Add(positionDrawNode);
                        }
                    }
                    catch (Exception)
                    {
                        return false;
                    }

                    break;
                default:
                    return true;
            }
            return true;
        }

        /// <summary>
        /// Decodes one reply in which every byte carries 7 data bits, so two-byte fields are high *
        /// 128 + low. The constructor masks the caller's array in place, since arrays are passed by
        /// reference.
        /// </summary>
        private class DataMessage
        {
            /// <summary>
            /// Byte offsets in the A and Q frames. A frames are 21 bytes and Q frames 24 bytes. In
            /// Q frames the diagnosis bytes take offsets 20 and 21, which A uses for CheckByte and
            /// its length.
            /// </summary>
            private enum DataPositions
            {
                FlagData = 0,
                XData = 2,
                YLeftData = 6,
                YRightData = 8,
                AngleLeftData = 10,
                AngleRightData = 12,
                InformationData1 = 14,
                InformationData2 = 16,
                WarningBitfield = 18,
                CheckByte = 20,
                DataLength = 21,
                DiagnosisHighExtended = 20,
                DiagnosisLowExtended = 21,
                ReservedExtended = 22,
                CheckByteExtended = 23,
                DataLengthExtended = 24
            }
            /// <summary>
            /// Byte offsets in the 61-byte B frame. Tag bytes start at 11 and are followed by
            /// warnings at 53 and the timestamp at 55.
            /// </summary>
            private enum DataPositionsPgv4
            {
                FlagData = 0,
                XData = 2,
                YData = 6,
                AngleData = 8,
                TagLength = 10,
                TagData = 11,
                WarningBitfield = 53,
                Timestamp = 55,
                DataLength = 61
            }

            public int FlagData { get; }
            public int ColorLeftData { get; }
            public int ColorRightData { get; }

            public bool WarningBit { get; }
            public bool NoPositionBit { get; }
            public bool ErrorBit { get; }
            public bool TagBit { get; }
            public int XData { get; }
            public int YLeftData { get; }
            public int YRightData { get; }
            public int AngleLeftData { get; }
            public int AngleRightData { get; }
            public int InformationData1 { get; }
            public int InformationData2 { get; }
            /// <summary>
            /// Decimal so the four-word tag value built in GetMeasurement cannot overflow.
            /// </summary>
            public decimal InformationData3 { get { return InformationData3Decimal; } }
            public decimal InformationData4 { get { return InformationData4Decimal; } }
            public int WarningBitfield { get; }
            public int CheckByte { get; }
            public int YData { get; }
            public int AngleData { get; }
            public float AngleDataDegrees { get; }
            public int TagLength { get; }
            public string TagData { get; }
            public uint Timestamp { get; }
            public int DiagnosisHigh { get; }
            public int DiagnosisLow { get; }
            public int QualityValue { get; }
            public int Reserved { get; }
            private decimal InformationData3Decimal { get; }
            private decimal InformationData4Decimal { get; }

            /// <summary>
            /// The layout is chosen from the static mMeasurement rather than from a parameter. A
            /// length that does not match makes the constructor return early and leaves every
            /// property at its default.
            /// </summary>
            public DataMessage(byte[] data)
            {
                switch (mMeasurement)
                {
                    case Communication.PxV_Sensor.MeasurementRequest.PGV_Req_A:
                    case Communication.PxV_Sensor.MeasurementRequest.PGV_Req_Q:
                        if ((mMeasurement == Communication.PxV_Sensor.MeasurementRequest.PGV_Req_A && data.Length != (int)DataPositions.DataLength) || 
                            (mMeasurement == Communication.PxV_Sensor.MeasurementRequest.PGV_Req_Q && data.Length != (int)DataPositions.DataLengthExtended))
                            return;
                        for (var i = 0; i < data.Length; i++)
                        {
                            // Clears bit 7 of every byte so only the 7 data bits remain in later
                            // arithmetic.
                            data[i] &= 0b0111_1111;
                        }
                        // FlagData is a 14-bit value, 0 to 16383.
                        FlagData = data[(int)DataPositions.FlagData] * 128 + data[(int)DataPositions.FlagData + 1];

                        // Bits 3–4 and 5–6 of the first X byte hold the colour indices. Example:
                        // byte 42 gives left (42 / 8) & 3 = 1 and right (42 / 32) & 3 = 1.
                        ColorLeftData = (data[(int)DataPositions.XData] / 8) & 3;
                        ColorRightData = (data[(int)DataPositions.XData] / 32) & 3;

                        // Bit 6 of FlagData is the tag bit. Only with it set is XData
                        // sign-adjusted and can the right-hand words be taken as tag digits.
                        if ((FlagData & 0x40) > 0)
                        {
                            // XData takes 3 bits of the first byte plus three 7-bit bytes, 24 bits
                            // in all. If bit 2 of the first byte is set, 2^24 is subtracted.
                            // Example: first byte 4 and the rest 0 gives 8388608 - 16777216 =
                            // -8388608.
                            XData = (((((data[(int)DataPositions.XData] & 7) * 128) + data[(int)DataPositions.XData + 1]) * 128) + data[(int)DataPositions.XData + 2]) * 128 + data[(int)DataPositions.XData + 3];
                            if ((data[(int)DataPositions.XData] & 4) == 4)
                                XData -= (int)Math.Pow(2, 24);
                            // With extended tags the right-hand fields read as 0. Their words move
                            // crosswise: the angle-right word goes to InformationData3 and the
                            // Y-right word to InformationData4.
                            YRightData = _hasExtendedTags ? 0 : data[(int)DataPositions.YRightData] * 128 + data[(int)DataPositions.YRightData + 1];
                            AngleRightData = _hasExtendedTags ? 0 : data[(int)DataPositions.AngleRightData] * 128 + data[(int)DataPositions.AngleRightData + 1];
                            InformationData3Decimal = _hasExtendedTags ? data[(int)DataPositions.AngleRightData] * 128 + data[(int)DataPositions.AngleRightData + 1] : 0;
                            InformationData4Decimal = _hasExtendedTags ? data[(int)DataPositions.YRightData] * 128 + data[(int)DataPositions.YRightData + 1] : 0;
                        }
                        else
                        {
                            // Without the tag bit XData is left unsigned, 0 to 16777215.
                            XData = (((((data[(int)DataPositions.XData] & 7) * 128) + data[(int)DataPositions.XData + 1]) * 128) + data[(int)DataPositions.XData + 2]) * 128 + data[(int)DataPositions.XData + 3];
                            YRightData = data[(int)DataPositions.YRightData] * 128 + data[(int)DataPositions.YRightData + 1];
                            AngleRightData = data[(int)DataPositions.AngleRightData] * 128 + data[(int)DataPositions.AngleRightData + 1];
                            InformationData3Decimal = 0;
                            InformationData4Decimal = 0;
                        }
                        YLeftData = data[(int)DataPositions.YLeftData] * 128 + data[(int)DataPositions.YLeftData + 1];
                        AngleLeftData = data[(int)DataPositions.AngleLeftData] * 128 + data[(int)DataPositions.AngleLeftData + 1];
                        InformationData1 = data[(int)DataPositions.InformationData1] * 128 + data[(int)DataPositions.InformationData1 + 1];
                        InformationData2 = data[(int)DataPositions.InformationData2] * 128 + data[(int)DataPositions.InformationData2 + 1];
                        WarningBitfield = data[(int)DataPositions.WarningBitfield] * 128 + data[(int)DataPositions.WarningBitfield + 1];
                        // A frames end in a check byte. Q frames carry two diagnosis bytes, a
                        // reserved byte and the check byte, and the quality value is the low 3
                        // bits of the second diagnosis byte (0 to 7).
                        if (mMeasurement == Communication.PxV_Sensor.MeasurementRequest.PGV_Req_A)
                            CheckByte = data[(int)DataPositions.CheckByte];
                        else
                        {
                            DiagnosisHigh = data[(int)DataPositions.DiagnosisHighExtended];
                            DiagnosisLow = data[(int)DataPositions.DiagnosisLowExtended];

                            QualityValue = data[(int)DataPositions.DiagnosisLowExtended] & 0b111;
                            Reserved = data[(int)DataPositions.ReservedExtended];
                            CheckByte = data[(int)DataPositions.CheckByteExtended];
                        }

                        break;
                    case Communication.PxV_Sensor.MeasurementRequest.PGV_Req_B:
                        if (data.Length != (int)DataPositionsPgv4.DataLength)
                            return;

                        for (var i = 0; i < data.Length; i++)
                        {
                            data[i] &= 0b0111_1111;
                        }

                        // In the B layout the status bits are the low three bits of the first flag
                        // byte.
                        WarningBit = (data[(int)DataPositionsPgv4.FlagData] & 0b0100) == 0b0100;
                        NoPositionBit = (data[(int)DataPositionsPgv4.FlagData] & 0b0010) == 0b0010;
                        ErrorBit = (data[(int)DataPositionsPgv4.FlagData] & 0b0001) == 0b0001;

                        // The tag bit is bit 6 of the second flag byte; it decides whether XData
                        // is sign-adjusted below.
                        TagBit = (data[(int)DataPositionsPgv4.FlagData + 1] & 0b0100_0000) == 0b0100_0000;

                        if (TagBit)
                        {
                            XData = (((((data[(int)DataPositionsPgv4.XData] & 7) * 128) + data[(int)DataPositionsPgv4.XData + 1]) * 128) + data[(int)DataPositionsPgv4.XData + 2]) * 128 + data[(int)DataPositionsPgv4.XData + 3];
                            if ((data[(int)DataPositionsPgv4.XData] & 4) == 4)
                                XData -= (int)Math.Pow(2, 24);
                        }
                        else
                            XData = (((((data[(int)DataPositionsPgv4.XData] & 7) * 128) + data[(int)DataPositionsPgv4.XData + 1]) * 128) + data[(int)DataPositionsPgv4.XData + 2]) * 128 + data[(int)DataPositionsPgv4.XData + 3];

                        // YData is a 14-bit two's complement value; bit 6 of the high byte is the
                        // sign. Example: high 127 and low 127 gives 16383 - 16384 = -1.
                        YData = (data[(int)DataPositionsPgv4.YData] & 0b0111_1111) * 128 + data[(int)DataPositionsPgv4.YData + 1];
                        if ((data[(int)DataPositionsPgv4.YData] & 0b0100_0000) == 0b0100_0000)
                            YData -= (int)Math.Pow(2, 14);

                        AngleData = data[(int)DataPositionsPgv4.AngleData] * 128 + data[(int)DataPositionsPgv4.AngleData + 1];
                        // Float division by the configured divisor, scaled to a full turn.
                        // Example: AngleData 900 with divisor 3600 gives 90.
                        AngleDataDegrees = ((float)AngleData / _angleValue) * 360;

                        // Only the low 6 bits give the length (0 to 63), and it is capped at the
                        // 42-byte tag area.
                        int maxBytes = 42;
                        TagLength = Math.Min(maxBytes, data[(int)DataPositionsPgv4.TagLength] & 0b0011_1111);

                        var unpackeddata = new byte[maxBytes];
                        var tempdata = new byte[maxBytes];
                        // Copies the 42 bytes from offset 11 to 52, which end just before the
                        // warning field at 53.
                        Array.Copy(data, (int)DataPositionsPgv4.TagData, tempdata, 0, maxBytes);
                        var shift = 1;
                        var rightshift = 6;
                        var i2 = 0;
                        var j = 0;
                        // Repacks 7-bit bytes into 8-bit characters: each group of 8 input bytes
                        // yields 7 outputs. The first output is in0 << 1 | in1 >> 6, and the byte
                        // cast drops the higher bits. The i2 bound stops the loop after 36
                        // characters, so any length beyond that leaves zero bytes that are
                        // rendered as "<NUL>".
                        for (var i = 0; i < TagLength && i2 + 1 < maxBytes; i++)
                        {
                            unpackeddata[j++] = (byte)((tempdata[i2] << shift) | (tempdata[i2 + 1] >> rightshift));
                            shift += 1;
                            rightshift -= 1;
                            i2 += 1;
                            if (shift == 8)
                            {
                                shift = 1;
                                rightshift = 6;
                                i2 += 1;
                            }
                        }

                        TagData = CreateDataString(unpackeddata, TagLength);

                        // Warning word decoded the same way as in the A/Q layout, so
                        // getWarningString could read it, although the B branch of GetMeasurement
                        // does not call it.
                        WarningBitfield = data[(int)DataPositionsPgv4.WarningBitfield] * 128 + data[(int)DataPositionsPgv4.WarningBitfield + 1];
                        // Low 4 bits of the first byte plus four 7-bit bytes make exactly 32 bits,
                        // so the unsigned value cannot overflow.
                        Timestamp = ((((data[(int)DataPositionsPgv4.Timestamp] & 0x0Fu) * 128u + data[(int)DataPositionsPgv4.Timestamp + 1]) * 128u + data[(int)DataPositionsPgv4.Timestamp + 2]) * 128u + data[(int)DataPositionsPgv4.Timestamp + 3]) * 128u + data[(int)DataPositionsPgv4.Timestamp + 4];
                        break;
                }


            }

            /// <summary>
            /// Reads only the first length bytes. Printable characters 33 to 126 are copied as they
            /// are, and everything else, space included, is written in angle brackets. Example:
            /// 0x41, 0x0A, 0xC3 gives "A&lt;LF&gt;&lt;C3&gt;".
            /// </summary>
            private string CreateDataString(IReadOnlyList<byte> data, int length)
            {
                string tempstring = string.Empty;


                for (var x = 0; x < length; x++)
                {
                    if (data[x] < 33 || data[x] > 126)
                        tempstring += "<" + AsciiLookup(data[x]) + ">";
                    else
                        tempstring += Convert.ToChar(data[x]);
                }

                return tempstring;
            }

            /// <summary>
            /// Bytes 0 to 32 and 127 get their ASCII control names. Others, which here are only
            /// bytes from 128 up, become two uppercase hex digits.
            /// </summary>
            private string AsciiLookup(byte b)
            {
                switch (b)
                {
                    case 00:
                        return "NUL";
                    case 01:
                        return "SOH";
                    case 02:
                        return "STX";
                    case 03:
                        return "ETX";
                    case 04:
                        return "EOT";
                    case 05:
                        return "ENQ";
                    case 06:
                        return "ACK";
                    case 07:
                        return "BEL";
                    case 08:
                        return "BS";
                    case 09:
                        return "TAB";
                    case 10:
                        return "LF";
                    case 11:
                        return "VT";
                    case 12:
                        return "FF";
                    case 13:
                        return "CR";
                    case 14:
                        return "SO";
                    case 15:
                        return "SI";
                    case 16:
                        return "DLE";
                    case 17:
                        return "DC1";
                    case 18:
                        return "DC2";
                    case 19:
                        return "DC3";
                    case 20:
                        return "DC4";
                    case 21:
                        return "NAK";
                    case 22:
                        return "SYN";
                    case 23:
                        return "ETB";
                    case 24:
                        return "CAN";
                    case 25:
                        return "EM";
                    case 26:
                        return "SUB";
                    case 27:
                        return "Esc";
                    case 28:
                        return "FS";
                    case 29:
                        return "GS";
                    case 30:
                        return "RS";
                    case 31:
                        return "US";
                    case 32:
                        return "SP";
                    case 127:
                        return "DEL";
                    default:
                        return $"{b:X2}";
                }
            }

        }

        /// <summary>
        /// Checks bits 0 to 13 in order and appends one sentence for each set bit; higher bits are
        /// ignored. The final Substring removes the trailing space. Example: 0x0006 gives "Too near
        /// to code band. Too far from code band."
        /// </summary>
        private static string getWarningString(int warning)
        {
            string retString = string.Empty;

            if ((warning & 0x0001) == 1)
                retString += "Non PGV specific code found. ";
            if ((warning & 0x0002) == 2)
                retString += "Too near to code band. ";
            if ((warning & 0x0004) == 4)
                retString += "Too far from code band. ";
            if ((warning & 0x0008) == 8)
                retString += "Y-Position too high. ";
            if ((warning & 0x0010) == 16)
                retString += "Y-Position too low. ";
            if ((warning & 0x0020) == 32)
                retString += "Rotation angle too high. ";
            if ((warning & 0x0040) == 64)
                retString += "Low contrast. ";
            if ((warning & 0x0080) == 128)
                retString += "Repair strip. ";
            if ((warning & 0x0100) == 256)
                retString += "Temperature too high. ";
            if ((warning & 0x0200) == 512)
                retString += "Relative code found. ";
            if ((warning & 0x0400) == 1024)
                retString += "Too many code lanes found. ";
            if ((warning & 0x0800) == 2048)
                retString += "Position code checksum wrong. ";
            if ((warning & 0x1000) == 4096)
                retString += "Image brightness too low. ";
            if ((warning & 0x2000) == 8192)
                retString += "Image brightness too high. ";

            return retString.Length > 0 ? retString.Substring(0, retString.Length - 1) : retString;
        }

        /// <summary>
        /// Codes above 1000 are clamped so they all map to "Internal error". Codes 0 and 7 to 1000
        /// return an empty string, as do negative codes.
        /// </summary>
        private static string getErrorString(int error)
        {
            if (error > 1000)
                error = 1000;

            switch (error)
            {
                case 01:
                    return "Wrong orientation";
                case 02:
                    return "Codes are scrambled";
                case 03:
                    return "Unknown request command";
                case 04:
                    return "Unsupported orientation";
                case 05:
                    return "Unknown orientation selection";
                case 06:
                    return "Unknown color selection";
                case 1000:
                    return "Internal error";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Builds the four parameter IDs from the selector index. For example, index 2 gives
        /// 0x420001 to 0x420004. A missing or non-numeric value makes int.Parse throw, which
        /// GetMeasurement catches and reports as false.
        /// </summary>
        private static string getSelectorValues(VsxDocument mVsxDoc, int colorValue)
        {
            var colorItem = 0x400000 + (colorValue << 16);
            var colorItem1 = 1 + colorItem;
            var colorItem2 = 2 + colorItem;
            var colorItem3 = 3 + colorItem;
            var colorItem4 = 4 + colorItem;

            var hueMin = int.Parse(mVsxDoc.GetParameterAttributeValue("General", $"0x{colorItem1:X2}", LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()));
            var hueMax = int.Parse(mVsxDoc.GetParameterAttributeValue("General", $"0x{colorItem2:X2}", LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()));
            var satMin = int.Parse(mVsxDoc.GetParameterAttributeValue("General", $"0x{colorItem3:X2}", LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()));
            var satMax = int.Parse(mVsxDoc.GetParameterAttributeValue("General", $"0x{colorItem4:X2}", LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()));

            return ColorFromHSV(hueMin, hueMax, satMin, satMax);
        }

        /// <summary>
        /// Hue 0/0 gives black and 127/127 gives white. Otherwise the hue is the midpoint of the
        /// range, shifted by 64 when the range wraps and then folded into 0 to 127. Example: min
        /// 120 and max 10 gives 65 + 64 = 129, which folds to 1.
        /// </summary>
        private static string ColorFromHSV(int hueMinimum, int hueMaximum, int satMinimum, int satMaximum)
        {
            int r = 0, g = 0, b = 0;
            if (0 == hueMinimum && 0 == hueMaximum)
            {
                r = g = b = 0;
            }
            else if (127 == hueMinimum && 127 == hueMaximum)
            {
                r = g = b = 255;
            }
            else
            {

                var h = ((ushort)hueMinimum + (ushort)hueMaximum) / 2;
                if (hueMaximum < hueMinimum)
                    h += 64;
                if (h > 127)
                    h -= 128;
                var s = ((ushort)satMinimum + (ushort)satMaximum) / 2;
                if (satMaximum < satMinimum)
                    s -= 64;
                if (s > 127)
                    s -= 128;


                // Saturation and intensity passed on are fixed, 254 and 128 after doubling,
                // whatever the configured saturation range.
                s = 127;
                var i = 64;
                HSI2RGB((h * 2), (s * 2), (i * 2), ref r, ref g, ref b);
            }

            // Each channel is already clamped to 0–255, so the result is always six hex digits
            // with no "#", as the lane colour prefixes expect.
            return Convert.ToInt16(r).ToString("X2") + Convert.ToInt16(g).ToString("X2") + Convert.ToInt16(b).ToString("X2");
        }

        /// <summary>
        /// The doubled hue (0 to 254) falls into one of three sectors, and a hue outside 0 to 255
        /// leaves r, g and b as they were passed in. In each sector one channel is (255 - s) / 3,
        /// which is 0 for s = 254. The second comes from the cosine ratio and the third from what
        /// is left of 255. All three are then scaled by 3 * i / 256 (1.5 for i = 128) and clamped
        /// to 0–255.
        /// </summary>
        private static void HSI2RGB(int h, int s, int i, ref int r, ref int g, ref int b)
        {
            if (0 <= h && h <= 85)
            {
                b = (255 - s) / 3;
                r = (int)((255 + s * Math.Cos((h / 128f) * 3.14) / Math.Cos(1.046666697859764 - ((h / 128f) * 3.14))) / 3);
                g = 255 - (b + r);
            }
            if (85 < h && h <= 171)
            {
                r = (255 - s) / 3;
                g = (int)((255 + s * Math.Cos((h - 85) / 128f * 3.14) / Math.Cos(1.046666697859764 - ((h - 85) / 128f) * 3.14)) / 3);
                b = 255 - (r + g);
            }
            if (171 < h && h <= 255)
            {
                g = (255 - s) / 3;
                b = (int)((255 + s * Math.Cos(((h - 171) / 128f) * 3.14) / Math.Cos(1.046666697859764 - ((h - 171) / 128f) * 3.14)) / 3);
                r = 255 - (g + b);
            }
            r = r * 3 * i / 256;
            g = g * 3 * i / 256;
            b = b * 3 * i / 256;

            if (255 < r) r = 255; if (0 > r) r = 0;
            if (255 < g) g = 255; if (0 > g) g = 0;
            if (255 < b) b = 255; if (0 > b) b = 0;
        }
    }
}
