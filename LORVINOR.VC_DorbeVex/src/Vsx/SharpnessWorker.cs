/*
 * Turns one raw sharpness reading from the sensor into XML. GetMeasurement fetches the bytes from
 * the sensor, decodes them with DataMessage from fixed byte offsets and bumps a measurement
 * counter. It then builds a fresh sharpness node whose children are copies of the DAO's per-value
 * template elements, each with its decoded value written into the Id attribute. The last decoded
 * message is kept in a static field shared by all callers, and ResetCounter zeroes the count
 * atomically.
 */
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.VC_DorbeVex.Communication;
using LORVINOR.VC_DorbeVex.Data;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    internal static class SharpnessWorker
    {
        /// <summary>
        /// Counts sensor reads that succeeded since the last ResetCounter; it is changed only
        /// through Interlocked, so concurrent updates are not lost.
        /// </summary>
        private static long _measurementCounter;

        /// <summary>
        /// Replaced on every successful read and read back while the XML below is built.
        /// </summary>
        private static DataMessage dataMessage;

        public static void Parse(string idType, byte[] data, VsxDocument mVsxDoc)
        {
            return;
        }

        public static void ResetCounter()
        {
            Interlocked.Exchange(ref _measurementCounter, 0);
        }

        public static bool GetMeasurement(bool refreshValues, PxV_Sensor mSensor, IParameterDAO mDAO,
                                          ref XmlNode sharpnessNode, ref List<XmlNode> drawNodes, ref bool continueMeasurement)
        {
            byte[] data;

            // A failed sensor read returns false before any ref value is touched, so sharpnessNode
            // keeps whatever the caller passed in.
            if (!mSensor.GetSharpness(out data))
            {
                return false;
            }

            // Null or too-short data does not stop this method: DataMessage then leaves every
            // value at zero, and those zeros are written out.
            dataMessage = new DataMessage(data);
            Interlocked.Increment(ref _measurementCounter);
            
            // CloneNode(false) copies the configuration element and its attributes but none of its
            // children, so each call starts from an empty node and children do not pile up across
            // measurements.
            sharpnessNode = mDAO.GetSharpnessConfiguration().CloneNode(false);

            // Add calculated parameters
            var element = (XmlElement)mDAO.GetSharpness(Sharpness.ValueCenterRegion.ToString()).CloneNode(false);
            element.Attributes[Attributes.Id.ToString()].Value = dataMessage.ValueCenterRegion.ToString();
            sharpnessNode.AppendChild(element);

            element = (XmlElement)mDAO.GetSharpness(Sharpness.ResultImageState.ToString()).CloneNode(false);
            element.Attributes[Attributes.Id.ToString()].Value = dataMessage.ValueCenterRegion.ToString();
            sharpnessNode.AppendChild(element);

            element = (XmlElement)mDAO.GetSharpness(Sharpness.Trend.ToString()).CloneNode(false);
            element.Attributes[Attributes.Id.ToString()].Value = dataMessage.Trend.ToString();
            sharpnessNode.AppendChild(element);

            element = (XmlElement)mDAO.GetSharpness(Sharpness.MeanBrightness.ToString()).CloneNode(false);
            element.Attributes[Attributes.Id.ToString()].Value = dataMessage.MeanBrightness.ToString();
            sharpnessNode.AppendChild(element);

            element = (XmlElement)mDAO.GetSharpness(Sharpness.MeanDeviation.ToString()).CloneNode(false);
            element.Attributes[Attributes.Id.ToString()].Value = dataMessage.MeanDeviation.ToString();
            sharpnessNode.AppendChild(element);

            element = (XmlElement)mDAO.GetSharpness(Sharpness.MeanValue.ToString()).CloneNode(false);
            element.Attributes[Attributes.Id.ToString()].Value = dataMessage.MeanValue.ToString();
            sharpnessNode.AppendChild(element);

            element = (XmlElement)mDAO.GetSharpness(Sharpness.LowerMeanDeviation.ToString()).CloneNode(false);
            element.Attributes[Attributes.Id.ToString()].Value = dataMessage.LowerMeanDeviation.ToString();
            sharpnessNode.AppendChild(element);

            element = (XmlElement)mDAO.GetSharpness(Sharpness.UpperHalfMeanValue.ToString()).CloneNode(false);
            element.Attributes[Attributes.Id.ToString()].Value = dataMessage.UpperHalfMeanValue.ToString();
            sharpnessNode.AppendChild(element);

            element = (XmlElement)mDAO.GetSharpness(Sharpness.UpperMeanValue.ToString()).CloneNode(false);
            element.Attributes[Attributes.Id.ToString()].Value = dataMessage.UpperMeanValue.ToString();
            sharpnessNode.AppendChild(element);

            element = (XmlElement)mDAO.GetSharpness(Sharpness.CodeEdgeLength.ToString()).CloneNode(false);
            // The format keeps two decimals, so 12.5 becomes "12.50"; the decimal separator comes
            // from the current culture.
            element.Attributes[Attributes.Id.ToString()].Value = $"{dataMessage.CodeEdgeLength:0.00}";
            sharpnessNode.AppendChild(element);

            element = (XmlElement)mDAO.GetSharpness(Sharpness.DistanceInformation.ToString()).CloneNode(false);
            element.Attributes[Attributes.Id.ToString()].Value = $"{dataMessage.DistanceInformation:0.00}";
            sharpnessNode.AppendChild(element);

            element = (XmlElement)mDAO.GetSharpness(Sharpness.TopLeftBrightness.ToString()).CloneNode(false);
            element.Attributes[Attributes.Id.ToString()].Value = dataMessage.TopLeftBrightness.ToString();
            sharpnessNode.AppendChild(element);

            element = (XmlElement)mDAO.GetSharpness(Sharpness.LeftBrightness.ToString()).CloneNode(false);
            element.Attributes[Attributes.Id.ToString()].Value = dataMessage.LeftBrightness.ToString();
            sharpnessNode.AppendChild(element);

            element = (XmlElement)mDAO.GetSharpness(Sharpness.BottomLeftBrightness.ToString()).CloneNode(false);
            element.Attributes[Attributes.Id.ToString()].Value = dataMessage.BottomLeftBrightness.ToString();
            sharpnessNode.AppendChild(element);

            element = (XmlElement)mDAO.GetSharpness(Sharpness.TopBrightness.ToString()).CloneNode(false);
            element.Attributes[Attributes.Id.ToString()].Value = dataMessage.TopBrightness.ToString();
            sharpnessNode.AppendChild(element);

            element = (XmlElement)mDAO.GetSharpness(Sharpness.CenterBrightness.ToString()).CloneNode(false);
            element.Attributes[Attributes.Id.ToString()].Value = dataMessage.CenterBrightness.ToString();
            sharpnessNode.AppendChild(element);

            element = (XmlElement)mDAO.GetSharpness(Sharpness.BottomBrightness.ToString()).CloneNode(false);
            element.Attributes[Attributes.Id.ToString()].Value = dataMessage.BottomBrightness.ToString();
            sharpnessNode.AppendChild(element);

            element = (XmlElement)mDAO.GetSharpness(Sharpness.TopRightBrightness.ToString()).CloneNode(false);
            element.Attributes[Attributes.Id.ToString()].Value = dataMessage.TopRightBrightness.ToString();
            sharpnessNode.AppendChild(element);

            element = (XmlElement)mDAO.GetSharpness(Sharpness.RightBrightness.ToString()).CloneNode(false);
            element.Attributes[Attributes.Id.ToString()].Value = dataMessage.RightBrightness.ToString();
            sharpnessNode.AppendChild(element);

            element = (XmlElement)mDAO.GetSharpness(Sharpness.BottomRightBrightness.ToString()).CloneNode(false);
            element.Attributes[Attributes.Id.ToString()].Value = dataMessage.BottomRightBrightness.ToString();
            sharpnessNode.AppendChild(element);

            return true;
        }

        /// <summary>
        /// Decodes the fixed sharpness record; each multi-byte field is little-endian, least
        /// significant byte first.
        /// </summary>
        internal class DataMessage
        {
            #region enums

            /// <summary>
            /// Byte offsets of each field in the record. The constructor indexes with matching
            /// literal numbers and uses only DataLength from here, so a layout change must update
            /// both.
            /// </summary>
            private enum DataPositions
            {
                ValueCenterRegion = 0,

                Trend = 4,

                MeanBrightness = 5,

                MeanDeviation = 6,

                MeanValue = 7,

                LowerMeanDeviation = 8,

                UpperHalfMeanValue = 9,

                UpperMeanValue = 10,

                /// <summary>
                /// Start of the nine one-byte region brightness values, at offsets 11 to 19.
                /// </summary>
                Brightness = 11,

                CodeEdgeLength = 20,

                DistanceInformation = 24,

                /// <summary>
                /// Minimum record size, since the last field spans offsets 24 to 27.
                /// </summary>
                DataLength = 28
            }

            /// <summary>
            /// Offsets relative to Brightness: byte 11 plus the region value. For example, C = 4
            /// gives data[15], which the constructor stores as CenterBrightness. The order runs
            /// down the left column, then the middle column, then the right.
            /// </summary>
            private enum BrightnessRegion
            {
                TL = 0,
                L = 1,
                BL = 2,
                T = 3,
                C = 4,
                B = 5,
                TR = 6,
                R = 7,
                BR = 8
            }

            #endregion

            #region properties

            internal int ValueCenterRegion { get; private set; }

            internal sbyte Trend { get; private set; }

            internal byte MeanBrightness { get; private set; }

            internal byte MeanDeviation { get; private set; }

            internal byte MeanValue { get; private set; }

            internal byte LowerMeanDeviation { get; private set; }

            internal byte UpperHalfMeanValue { get; private set; }

            internal byte UpperMeanValue { get; private set; }

            internal byte TopLeftBrightness { get; private set; }

            internal byte LeftBrightness { get; private set; }

            internal byte BottomLeftBrightness { get; private set; }

            internal byte TopBrightness { get; private set; }

            internal byte CenterBrightness { get; private set; }

            internal byte BottomBrightness { get; private set; }

            internal byte TopRightBrightness { get; private set; }

            internal byte RightBrightness { get; private set; }

            internal byte BottomRightBrightness { get; private set; }

            internal float CodeEdgeLength { get; private set; }

            internal float DistanceInformation { get; private set; }

            #endregion
            
            internal DataMessage(byte[] data)
            {
                // A null or short buffer leaves every property at its default of zero instead of
                // throwing; longer buffers are accepted and the extra bytes ignored.
                if (data == null || data.Length < (int)DataPositions.DataLength)
                {
                    return;
                }

                // Builds a little-endian 32-bit integer: bytes 10 27 00 00 (hex) give 0x2710 =
                // 10000. In the default unchecked context, a top byte of 0x80 or more wraps to a
                // negative value, matching a signed reading.
                ValueCenterRegion = (((data[3]*256) + data[2])*256 + data[1])*256 + data[0];
                // The cast reinterprets the byte as signed, so 0xFF reads as -1 and 0x01 as 1.
                Trend = (sbyte)data[4];
                MeanBrightness = data[5];
                MeanDeviation = data[6];
                MeanValue = data[7];
                LowerMeanDeviation = data[8];
                UpperHalfMeanValue = data[9];
                UpperMeanValue = data[10];
                TopLeftBrightness = data[11];
                LeftBrightness = data[12];
                BottomLeftBrightness = data[13];
                TopBrightness = data[14];
                CenterBrightness = data[15];
                BottomBrightness = data[16];
                TopRightBrightness = data[17];
                RightBrightness = data[18];
                BottomRightBrightness = data[19];
                // Read the same way as ValueCenterRegion, then scaled from hundredths: bytes E2 04
                // 00 00 give 1250, which becomes 12.50.
                CodeEdgeLength = (((data[23]*256) + data[22])*256 + data[21])*256 + data[20];
                CodeEdgeLength /= 100f;
                // Uses the same little-endian hundredths encoding as CodeEdgeLength, at offsets 24
                // to 27.
                DistanceInformation = (((data[27]*256) + data[26])*256 + data[25])*256 + data[24];
                DistanceInformation /= 100f;
            }
        }
    }
}
