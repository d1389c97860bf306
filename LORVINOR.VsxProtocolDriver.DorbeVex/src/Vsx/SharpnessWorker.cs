/*
 * Turns one sharpness reading from the sensor into an XML node of labelled values. Parse runs for
 * a StartSharpness item and reads the major software version from the VSX document to choose the
 * command byte, so it must run before GetMeasurement for sensors at version 7 or later to get
 * their command. GetMeasurement sends that byte, decodes the reply with DataMessage, and fills
 * shallow clones of the DAO's template nodes with the decoded values. All state is static and
 * shared across calls: the chosen command, a measurement count and the last decoded message.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using LORVINOR.VsxProtocolDriver.DorbeVex.Data;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    internal static class SharpnessWorker
    {
        /// <summary>
        /// Counts successful measurements; changed only through Interlocked so increments and
        /// resets from different threads are not lost.
        /// </summary>
        private static long _measurementCounter = 0;
        /// <summary>
        /// Command byte sent to the sensor; stays 0x3D until Parse reads a major version, and keeps
        /// its last value when a version cannot be read.
        /// </summary>
        private static byte _startCommand = 0x3D;
        /// <summary>
        /// Last decoded reply, replaced on every successful measurement.
        /// </summary>
        private static DataMessage dataMessage = null;

        /// <summary>
        /// Only the StartSharpness id changes state; any other id returns without effect.
        /// </summary>
        public static void Parse(string idType, byte[] data, VsxDocument mVsxDoc)
        {
            if (idType == "StartSharpness")
            {
                // Get the software version
                string[] ver = mVsxDoc.GetParameterAttributeValue("General", "0x070001", "Value")?.Split('.');
                // Only the part before the first dot counts: "7.2.1" gives 7 and selects 0xED,
                // "6.10" gives 6 and selects 0x3D. A missing parameter or a non-numeric major part
                // leaves _startCommand unchanged.
                if (ver != null && ver.Length > 0 && uint.TryParse(ver[0], out uint mainVersion))
                {
                    _startCommand = mainVersion >= 7 ? (byte)0xED : (byte)0x3D;
                }
            }
        }

        /// <summary>
        /// Reset the counter for the measurements.
        /// </summary>
        public static void ResetCounter()
        {
            // Atomic write to match the Interlocked.Increment in GetMeasurement; a plain
            // assignment to a long is not guaranteed atomic in a 32-bit process.
            Interlocked.Exchange(ref _measurementCounter, 0);
        }

        /// <summary>
        /// Gets the sharpness and returns whether the data was received successfully.
        /// </summary>
        /// <param name="refreshValues">Refresh the data in the GUI.</param>
        /// <param name="mSensor">Instance of the PX-V sensor.</param>
        /// <param name="mDAO">The parameter data access object.</param>
        /// <param name="sharpnessNode">The sharpness node.</param>
        /// <param name="drawNodes">Minimum, Maximum and each reflexae split lines for the plot.</param>
        /// <param name="continueMeasurement">Continue with continious measurement.</param>
        /// <returns>If data is received then <c>true</c>; otherwise <c>false</c>.</returns>
        public static bool GetMeasurement(bool refreshValues, PxV_Sensor mSensor, IParameterDAO mDAO, ref XmlNode sharpnessNode, ref List<XmlNode> drawNodes, ref bool continueMeasurement)
        {
            // On a failed sensor call nothing is decoded or counted, and sharpnessNode keeps its
            // previous value.
            if (!mSensor.GetSharpness(_startCommand, out byte[] data))
            {
                return false;
            }

            // A reply shorter than 28 bytes is not rejected here: DataMessage leaves all its
            // values at zero, and the node below is still built with zeros and true returned.
            dataMessage = new DataMessage(data);
            Interlocked.Increment(ref _measurementCounter);

            //Create the sharpness node and attach all items
            sharpnessNode = mDAO.GetSharpnessConfiguration().CloneNode(false);
            XmlElement item;

            // Every block follows this pattern: clone the template item for one Sharpness name,
            // overwrite its Value attribute, append it. The template must be an element that
            // already carries a Value attribute; otherwise the cast or the attribute lookup yields
            // null and the assignment throws.
            item = mDAO.GetSharpness(Sharpness.ValueCenterRegion.ToString()).CloneNode(false) as XmlElement;
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.ValueCenterRegion.ToString();
            sharpnessNode.AppendChild(item);

            item = mDAO.GetSharpness(Sharpness.MinValueCenterRegion.ToString()).CloneNode(false) as XmlElement;
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.ValueCenterRegion.ToString();
            sharpnessNode.AppendChild(item);

            // Trend is signed, so a raw reply byte 0xFF is written as "-1".
            item = mDAO.GetSharpness(Sharpness.Trend.ToString()).CloneNode(false) as XmlElement;
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.Trend.ToString();
            sharpnessNode.AppendChild(item);

            item = mDAO.GetSharpness(Sharpness.MeanBrightness.ToString()).CloneNode(false) as XmlElement;
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.MeanBrightness.ToString();
            sharpnessNode.AppendChild(item);

            item = mDAO.GetSharpness(Sharpness.MeanDeviation.ToString()).CloneNode(false) as XmlElement;
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.MeanDeviation.ToString();
            sharpnessNode.AppendChild(item);

            item = mDAO.GetSharpness(Sharpness.MeanValue.ToString()).CloneNode(false) as XmlElement;
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.MeanValue.ToString();
            sharpnessNode.AppendChild(item);

            item = mDAO.GetSharpness(Sharpness.LowerMeanDeviation.ToString()).CloneNode(false) as XmlElement;
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.LowerMeanDeviation.ToString();
            sharpnessNode.AppendChild(item);

            item = mDAO.GetSharpness(Sharpness.UpperHalfMeanValue.ToString()).CloneNode(false) as XmlElement;
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.UpperHalfMeanValue.ToString();
            sharpnessNode.AppendChild(item);

            item = mDAO.GetSharpness(Sharpness.UpperMeanValue.ToString()).CloneNode(false) as XmlElement;
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.UpperMeanValue.ToString();
            sharpnessNode.AppendChild(item);

            item = mDAO.GetSharpness(Sharpness.CodeEdgeLength.ToString()).CloneNode(false) as XmlElement;
            // Two fixed decimals in the current culture: a decoded 12.5 is written as "12.50", or
            // as "12,50" where the comma is the decimal separator.
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = string.Format("{0:0.00}", dataMessage.CodeEdgeLength);
            sharpnessNode.AppendChild(item);

            item = mDAO.GetSharpness(Sharpness.DistanceInformation.ToString()).CloneNode(false) as XmlElement;
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = string.Format("{0:0.00}", dataMessage.DistanceInformation);
            sharpnessNode.AppendChild(item);

            // The nine brightness items follow the reply's byte order: left column top to bottom,
            // then the middle column, then the right column.
            item = mDAO.GetSharpness(Sharpness.TopLeftBrightness.ToString()).CloneNode(false) as XmlElement;
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.TopLeftBrightness.ToString();
            sharpnessNode.AppendChild(item);

            item = mDAO.GetSharpness(Sharpness.LeftBrightness.ToString()).CloneNode(false) as XmlElement;
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.LeftBrightness.ToString();
            sharpnessNode.AppendChild(item);

            item = mDAO.GetSharpness(Sharpness.BottomLeftBrightness.ToString()).CloneNode(false) as XmlElement;
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.BottomLeftBrightness.ToString();
            sharpnessNode.AppendChild(item);

            item = mDAO.GetSharpness(Sharpness.TopBrightness.ToString()).CloneNode(false) as XmlElement;
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.TopBrightness.ToString();
            sharpnessNode.AppendChild(item);

            item = mDAO.GetSharpness(Sharpness.CenterBrightness.ToString()).CloneNode(false) as XmlElement;
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.CenterBrightness.ToString();
            sharpnessNode.AppendChild(item);

            item = mDAO.GetSharpness(Sharpness.BottomBrightness.ToString()).CloneNode(false) as XmlElement;
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.BottomBrightness.ToString();
            sharpnessNode.AppendChild(item);

            item = mDAO.GetSharpness(Sharpness.TopRightBrightness.ToString()).CloneNode(false) as XmlElement;
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.TopRightBrightness.ToString();
            sharpnessNode.AppendChild(item);

            item = mDAO.GetSharpness(Sharpness.RightBrightness.ToString()).CloneNode(false) as XmlElement;
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.RightBrightness.ToString();
            sharpnessNode.AppendChild(item);

            item = mDAO.GetSharpness(Sharpness.BottomRightBrightness.ToString()).CloneNode(false) as XmlElement;
            item.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.Value.ToString()].Value = dataMessage.BottomRightBrightness.ToString();
            sharpnessNode.AppendChild(item);

            return true;
        }

        /// <summary>
        /// The data message as PX-V gives it. Could use some refinement.
        /// </summary>
        internal class DataMessage
        {
            /// <summary>
            /// Byte offsets into the sensor reply; DataLength is not an offset but the minimum
            /// reply size, ending with the 4-byte field at bytes 24 to 27.
            /// </summary>
            private enum DataPositions : int
            {
                ValueCenterRegion = 0x00,
                Trend = 0x04,
                MeanBrightness = 0x05,
                MeanDeviation = 0x06,
                MeanValue = 0x07,
                LowerMeanDeviation = 0x08,
                UpperHalfMeanValue = 0x09,
                UpperMeanValue = 0x0A,
                /// <summary>
                /// Start of nine consecutive brightness bytes, 11 through 19, indexed by
                /// BrightnessRegion.
                /// </summary>
                Brightness = 0x0B,
                CodeEdgeLength = 0x14,
                DistanceInformation = 0x18,
                DataLength = 28
            };

            /// <summary>
            /// Offsets inside the brightness block, ordered by column: left column top, middle,
            /// bottom, then the centre column, then the right column; Brightness + C selects byte
            /// 15.
            /// </summary>
            private enum BrightnessRegion : int
            {
                TL = 0,
                L = 1,
                BL = 2,
                T = 3,
                C = 4,
                B = 5,
                TR = 6,
                R = 7,
                BR = 8,
            }

            internal DataMessage(byte[] data)
            {
                // Null or short input leaves every property at its default of zero instead of
                // throwing.
                if(data == null || data.Length < (int)DataPositions.DataLength)
                {
                    return;
                }

                // Little-endian 32-bit value from bytes 0 to 3: bytes 10 27 00 00 hex give 0x2710
                // = 10000. In the default unchecked context a top byte of 0x80 or more wraps the
                // int to a negative number.
                ValueCenterRegion = (((((data[(int)DataPositions.ValueCenterRegion + 3] * 256) + data[(int)DataPositions.ValueCenterRegion + 2]) * 256) + data[(int)DataPositions.ValueCenterRegion + 1]) * 256) + data[(int)DataPositions.ValueCenterRegion];
                Trend = (sbyte)data[(int)DataPositions.Trend];
                MeanBrightness = data[(int)DataPositions.MeanBrightness];
                MeanDeviation = data[(int)DataPositions.MeanDeviation];
                MeanValue = data[(int)DataPositions.MeanValue];
                LowerMeanDeviation = data[(int)DataPositions.LowerMeanDeviation];
                UpperHalfMeanValue = data[(int)DataPositions.UpperHalfMeanValue];
                UpperMeanValue = data[(int)DataPositions.UpperMeanValue];

                // Region TL is 0, so the block start itself is the top-left byte.
                TopLeftBrightness = data[(int)DataPositions.Brightness];
                LeftBrightness = data[(int)DataPositions.Brightness + (int)BrightnessRegion.L];
                BottomLeftBrightness = data[(int)DataPositions.Brightness + (int)BrightnessRegion.BL];
                TopBrightness = data[(int)DataPositions.Brightness + (int)BrightnessRegion.T];
                CenterBrightness = data[(int)DataPositions.Brightness + (int)BrightnessRegion.C];
                BottomBrightness = data[(int)DataPositions.Brightness + (int)BrightnessRegion.B];
                TopRightBrightness = data[(int)DataPositions.Brightness + (int)BrightnessRegion.TR];
                RightBrightness = data[(int)DataPositions.Brightness + (int)BrightnessRegion.R];
                BottomRightBrightness = data[(int)DataPositions.Brightness + (int)BrightnessRegion.BR];

                // Little-endian 32-bit value from bytes 20 to 23 in hundredths: E8 03 00 00 hex
                // give 1000, stored as 10.00. The float cast happens before the division, so the
                // fraction is kept.
                CodeEdgeLength = (float)((((((data[(int)DataPositions.CodeEdgeLength + 3] * 256) + data[(int)DataPositions.CodeEdgeLength + 2]) * 256) + data[(int)DataPositions.CodeEdgeLength + 1]) * 256) + data[(int)DataPositions.CodeEdgeLength]) / 100;
                // Same encoding and scale, read from bytes 24 to 27.
                DistanceInformation = (float)((((((data[(int)DataPositions.DistanceInformation + 3] * 256) + data[(int)DataPositions.DistanceInformation + 2]) * 256) + data[(int)DataPositions.DistanceInformation + 1]) * 256) + data[(int)DataPositions.DistanceInformation]) / 100;
            }

            /// <summary>
            /// Set only by the constructor; all stay zero when the reply was too short.
            /// </summary>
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
        }
    }
}
