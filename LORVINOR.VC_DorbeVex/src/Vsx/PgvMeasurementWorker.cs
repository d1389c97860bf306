using System;
using System.Collections.Generic;
using System.Xml;

using LORVINOR.VC_DorbeVex.Data;
using LORVINOR.VC_DorbeVex.Communication;
using LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.Types;

namespace LORVINOR.VC_DorbeVex.Vsx
{
	/// <summary>
	/// Class with static members needed to handle measurements.
	/// </summary>
	internal static class PgvMeasurementWorker
	{
		#region Private Member
		/// <summary>Value to determine wich request command is used to get a measuremnet.</summary>
		private static PxV_Sensor.MeasurementRequest mMeasurement = PxV_Sensor.MeasurementRequest.x;
		/// <summary> Object, wich locks the usage of threading variable </summary>
		private static object _colorLock = new object();
		/// <summary> Value, wich determines the color of a selector </summary>
		private static int _colorValue = 1;
		#endregion

		#region public methods
		public static void Parse(string idType, byte[] data, VsxDocument mVsxDoc, int colorValue)
		{
			if (idType == "PgvStartRequest")
			{
				string measurement = mVsxDoc.GetParameterAttributeValue("Measurement", "Protocol", "Value");
				try
				{
					// Force use of own request since the "modern" one is somehow broken ....
					measurement = "PGV_Req_A";
					// The name is fixed here, so the configured value read above is ignored. If
					// parsing fails, the previous request stays in use.
					mMeasurement = (PxV_Sensor.MeasurementRequest)System.Enum.Parse(typeof(PxV_Sensor.MeasurementRequest), measurement);
				}
				catch (Exception)
				{ /* Tryparse will fail for older configurations */ }
			}
			/* Handle color here since the PxV-Sensors are able to assign the color of the codeband spot
			 * using the request command "MeasureX". If this parsing function is called for "MeasureX"
			 * the color should be updated.
			 */
			if (idType == "PgvStartRequest" || idType == "PgvColorSelection")
			{
				lock (_colorLock)
				{
					// The colour value is kept across calls and used when xPosition is 0.
					_colorValue = colorValue;
				}
			}

		}
		/// <summary>
		/// ´Just Dummie method ... not needed any more
		/// </summary>
		public static void ResetCounter()
		{
		}

		public static bool GetMeasurement(PxV_Sensor mSensor, IParameterDAO mDAO, VsxDocument mVsxDoc, ref XmlNode measurementNode, ref List<XmlNode> drawNodes, ref bool continueMeasurement)
		{
			bool retVal = false;
			// drawNodes is replaced on every call, so a failed sensor read leaves it empty.
			drawNodes = new List<XmlNode>();

            // A failed read returns false before measurementNode is touched.
            if (!mSensor.GetMeasurement(mMeasurement, out byte[] answer))
            {
                return retVal;
            }
            // The constructor masks the answer array in place.
            DataMessage dataObject = new DataMessage(answer);

			int yLeftValue = 0x4000;
			int yRightValue = 0x4000;

			// Y is a 14-bit two's complement value, and 0x4000 = 16384. Raw values of 8192 and
			// above are negative, so 16383 becomes -1 and 8192 becomes -8192.
			int yDataLeftValue = (dataObject.YLeftData >= yLeftValue / 2) ? dataObject.YLeftData - yLeftValue : dataObject.YLeftData;
			int yDataRightValue = (dataObject.YRightData >= yRightValue / 2) ? dataObject.YRightData - yRightValue : dataObject.YRightData;
			int xDataValue = dataObject.XData;

			try
			{
				PxV_Sensor.MeasurementRequest measurement = mMeasurement;
				// Only PGV_Req_A fills nodes. Any other request returns true with measurementNode
				// unchanged and an empty drawNodes.
				switch (measurement)
				{
					case PxV_Sensor.MeasurementRequest.PGV_Req_A:
						// The shallow clone keeps the configured attributes but no children, so
						// each measurement starts with an empty container.
						measurementNode = mDAO.GetMeasurementConfiguration().CloneNode(false);

						// A parameter value of "0" selects relative mode. Relative mode shows one
						// side only, with left taking precedence. It shows no Y or angle when
						// neither side has a code. Absolute mode shows both sides with their names
						// overwritten.
						bool relative = mVsxDoc.GetParameterAttributeValue("General", "0x390001", Attributes.Value.ToString()) == "0";
						// Bits 4-5 of the flags give 0 to 3. The same bits are written out as the
						// confidence value further down.
						int xPosition = (dataObject.FlagData >> 4) & 3;
						bool leftPosCode = (dataObject.FlagData & 2) > 0;
						bool rightPosCode = (dataObject.FlagData & 1) > 0;
						bool twoDimensionPosCode = (dataObject.FlagData & 0x0040) > 0;

						// This block either draws the lefthand side code or absolut code lane information only
						XmlElement newValue = mDAO.GetMeasurement(PgvMeasurement.PGV_X.ToString()).CloneNode(false) as XmlElement;
						newValue.Attributes[Attributes.Value.ToString()].Value = xDataValue.ToString();
						measurementNode.AppendChild(newValue);

						if (relative && leftPosCode)
						{
							newValue = mDAO.GetMeasurement(PgvMeasurement.PGV_LeftY.ToString()).CloneNode(false) as XmlElement;
							newValue.Attributes[Attributes.Value.ToString()].Value = yDataLeftValue.ToString();
							measurementNode.AppendChild(newValue);


							newValue = mDAO.GetMeasurement(PgvMeasurement.PGV_LeftAngle.ToString()).CloneNode(false) as XmlElement;
							newValue.Attributes[Attributes.Value.ToString()].Value = dataObject.AngleLeftData.ToString();
							measurementNode.AppendChild(newValue);
						}
						else if (relative && rightPosCode)
						{
							newValue = mDAO.GetMeasurement(PgvMeasurement.PGV_RightY.ToString()).CloneNode(false) as XmlElement;
							newValue.Attributes[Attributes.Value.ToString()].Value = yDataRightValue.ToString();
							measurementNode.AppendChild(newValue);

							newValue = mDAO.GetMeasurement(PgvMeasurement.PGV_RightAngle.ToString()).CloneNode(false) as XmlElement;
							newValue.Attributes[Attributes.Value.ToString()].Value = dataObject.AngleRightData.ToString();
							measurementNode.AppendChild(newValue);
						}
						else if (!relative)
						{
							newValue = mDAO.GetMeasurement(PgvMeasurement.PGV_LeftY.ToString()).CloneNode(false) as XmlElement;
							newValue.Attributes[Attributes.Value.ToString()].Value = yDataLeftValue.ToString();
							newValue.Attributes[Attributes.Name.ToString()].Value = "Y =";
							measurementNode.AppendChild(newValue);

							newValue = mDAO.GetMeasurement(PgvMeasurement.PGV_RightY.ToString()).CloneNode(false) as XmlElement;
							newValue.Attributes[Attributes.Value.ToString()].Value = yDataRightValue.ToString();
							newValue.Attributes[Attributes.Name.ToString()].Value = "Y =";
							measurementNode.AppendChild(newValue);

							newValue = mDAO.GetMeasurement(PgvMeasurement.PGV_LeftAngle.ToString()).CloneNode(false) as XmlElement;
							newValue.Attributes[Attributes.Value.ToString()].Value = dataObject.AngleLeftData.ToString();
							newValue.Attributes[Attributes.Name.ToString()].Value = "a =";
							measurementNode.AppendChild(newValue);

							newValue = mDAO.GetMeasurement(PgvMeasurement.PGV_RightAngle.ToString()).CloneNode(false) as XmlElement;
							newValue.Attributes[Attributes.Value.ToString()].Value = dataObject.AngleRightData.ToString();
							newValue.Attributes[Attributes.Name.ToString()].Value = "a =";
							measurementNode.AppendChild(newValue);
						}

						if (twoDimensionPosCode)
						{
							newValue = mDAO.GetMeasurement(PgvMeasurement.PGV_CodeBandTag.ToString()).CloneNode(false) as XmlElement;
							// The tag joins four 14-bit words with InformationData4 most
							// significant, in the order 4, 3, 1, 2. For example, Data4 = 1 with
							// the others zero gives 16384^3 = 4398046511104. Decimal holds all 56
							// bits.
							decimal temp = (((((decimal)dataObject.InformationData4 * 16384 + dataObject.InformationData3) * 16384) + dataObject.InformationData1) * 16384) + dataObject.InformationData2;
							newValue.Attributes[Attributes.Value.ToString()].Value = temp.ToString();
							newValue.Attributes[Attributes.Name.ToString()].Value = "Tag =";
							measurementNode.AppendChild(newValue);
						}
						else
						{
							newValue = mDAO.GetMeasurement(PgvMeasurement.PGV_LeftPositionCode.ToString()).CloneNode(false) as XmlElement;
							// Each position code word holds the value in bits 0-9, the lane in
							// bits 10-11 and the length in bits 12-13. For example, 0x1C05 gives
							// value 5, lane 3 and length 1.
							newValue.Attributes[Attributes.Value.ToString()].Value = (dataObject.InformationData1 & 0x3FF).ToString();
							newValue.Attributes[Attributes.Lane.ToString()].Value = ((dataObject.InformationData1 >> 10) & 3).ToString();
							newValue.Attributes[Attributes.Length.ToString()].Value = ((dataObject.InformationData1 >> 12) & 3).ToString();
							measurementNode.AppendChild(newValue);

							newValue = mDAO.GetMeasurement(PgvMeasurement.PGV_LeftAbsolutePositionCode.ToString()).CloneNode(false) as XmlElement;
							newValue.Attributes[Attributes.Value.ToString()].Value = (dataObject.InformationData2 & 0x3FF).ToString();
							newValue.Attributes[Attributes.Lane.ToString()].Value = ((dataObject.InformationData2 >> 10) & 3).ToString();
							newValue.Attributes[Attributes.Length.ToString()].Value = ((dataObject.InformationData2 >> 12) & 3).ToString();
							measurementNode.AppendChild(newValue);

						}

						newValue = mDAO.GetMeasurement(PgvMeasurement.PGV_Confidence.ToString()).CloneNode(false) as XmlElement;
						newValue.Attributes[Attributes.Value.ToString()].Value = ((dataObject.FlagData >> 4) & 3).ToString();
						measurementNode.AppendChild(newValue);

						newValue = mDAO.GetMeasurement(PgvMeasurement.PGV_BOOL_0.ToString()).CloneNode(false) as XmlElement;
						// Each flag is shown as the text "red" when its bit is set and "gray"
						// otherwise.
						newValue.Attributes[Attributes.Text.ToString()].Value = ((dataObject.FlagData & 8) > 0) ? "red" : "gray";
						measurementNode.AppendChild(newValue);

						newValue = mDAO.GetMeasurement(PgvMeasurement.PGV_BOOL_2.ToString()).CloneNode(false) as XmlElement;
						newValue.Attributes[Attributes.Text.ToString()].Value = ((dataObject.FlagData & 256) > 0) ? "red" : "gray";
						measurementNode.AppendChild(newValue);

						newValue = mDAO.GetMeasurement(PgvMeasurement.PGV_BOOL_3.ToString()).CloneNode(false) as XmlElement;
						newValue.Attributes[Attributes.Text.ToString()].Value = (dataObject.WarningBitfield > 0) ? "red" : "gray";
						measurementNode.AppendChild(newValue);

						newValue = mDAO.GetMeasurement(PgvMeasurement.PGV_BOOL_1.ToString()).CloneNode(false) as XmlElement;
						newValue.Attributes[Attributes.Text.ToString()].Value = ((dataObject.FlagData & 128) > 0) ? "red" : "gray";
						measurementNode.AppendChild(newValue);

						if (dataObject.WarningBitfield > 0)
						{
							newValue = mDAO.GetMeasurement(PgvMeasurement.PGV_WARN.ToString()).CloneNode(false) as XmlElement;
							newValue.Attributes[Attributes.Value.ToString()].Value = getWarningString(dataObject.WarningBitfield);
							measurementNode.AppendChild(newValue);
						}
						if ((dataObject.FlagData & 128) > 0)
						{
							newValue = mDAO.GetMeasurement(PgvMeasurement.PGV_ERROR.ToString()).CloneNode(false) as XmlElement;
							// In 2D mode X can be negative, so only the low 24 bits go to the
							// error lookup.
							newValue.Attributes[Attributes.Value.ToString()].Value = getErrorString(dataObject.XData & 0xFFFFFF); //delete higher bits
							measurementNode.AppendChild(newValue);
						}

						XmlDocument tempDoc = new XmlDocument();

						// Preparing angles and selector colors for graphic representation
						// Draws an arrow at the position of the codeband spot
						for (int NodeCounter = 0; NodeCounter < 2; NodeCounter++)
						{
							XmlNode newDrawNode = tempDoc.CreateElement(Elements.Item.ToString());
							(newDrawNode as XmlElement).SetAttribute(Attributes.Id.ToString(), "Lane" + NodeCounter.ToString());
							(newDrawNode as XmlElement).SetAttribute(Attributes.Type.ToString(), "0");
							(newDrawNode as XmlElement).SetAttribute(Attributes.Draw.ToString(), ParameterTypes.Polyline.ToString());
							// Codeband coordinates are set only while flag bit 256 is clear and
							// that lane's side reported a code.
							if ((dataObject.FlagData & 256) == 0)
							{ 
								if ((leftPosCode && NodeCounter == 0) || (rightPosCode && NodeCounter == 1))
								{
									(newDrawNode as XmlElement).SetAttribute(Attributes.DrawCoordinates.ToString(), "Codeband");
								}
							}
							(newDrawNode as XmlElement).SetAttribute(Attributes.Value.ToString(), "0,0;0,0;0,0;0,0");

							// for drawing colors into the graphic
							string colorValue = "0000FF"; 
							// When xPosition is non-zero, both arrows take their colour from
							// ColorLeftData.
							if (xPosition > 0)
							{
								// taking color values from xml definition
								colorValue = getSelectorValues(mVsxDoc, dataObject.ColorLeftData);
							}
							else
							{
								// taking the color value last selected from the tool
								int selectorColor = _colorValue;
								// Only the selector values 1, 2, 4 and 8 are handled. Any other
								// value keeps the default blue "0000FF".
								switch (selectorColor)
								{
									case 1: // Y
										// The parameter is read as a power of two and its exponent
										// becomes the colour index, so 4 gives 2. A non-numeric
										// value throws, and the outer catch turns that into false.
										int colorIndex = (int)Math.Log(int.Parse(mVsxDoc.GetParameterAttributeValue("General", "0x5F0001", Attributes.Value.ToString())), 2);
										colorValue = getSelectorValues(mVsxDoc, colorIndex);
										break;
									case 2: // B
										colorValue = "0000FF";
										break;
									case 4: // G
										colorValue = "008000";
										break;
									case 8: // R
										colorValue = "FF0000";
										break;
								}
							}

							string arrowColor;
							lock (_colorLock)
							{
								if (xPosition == 1)
								{
									arrowColor = ((leftPosCode && NodeCounter == 0) || (rightPosCode && NodeCounter == 1)) ? ("#FF" + colorValue) : ("#50" + colorValue);
								}
								else
								{
									// The alpha prefix FF draws an arrow opaque and 50 draws it
									// translucent. With xPosition 2 or 3 both arrows are opaque,
									// with 0 both are translucent, and with 1 only the side whose
									// code was found is opaque.
									arrowColor = (xPosition > NodeCounter) ? ("#FF" + colorValue) : ("#50" + colorValue);
								}
							}

							(newDrawNode as XmlElement).SetAttribute(Attributes.Text.ToString(), arrowColor);
							(newDrawNode as XmlElement).SetAttribute(Attributes.Icon.ToString(), "WWWWW");
							(newDrawNode as XmlElement).SetAttribute(Attributes.TextAdditional.ToString(), arrowColor);
							drawNodes.Add(newDrawNode);
						}

						break;
					case PxV_Sensor.MeasurementRequest.PGV_Req_B:
					default:
						break;
				}

				retVal = true;
			}
			catch (Exception)
			{
				// Any exception, such as a bad parameter value, gives false. measurementNode may
				// then already hold a partly filled clone.
				retVal = false;
			}

			return retVal;
		}
		#endregion

		#region private methods
		/// <summary>
		/// Getting a warning string for logging purposed from a bitfield
		/// </summary>
		private static string getWarningString(int warning)
		{
			string retVal = string.Empty;

			if ((warning & 1) == 1)
			{
				retVal += "Non PCV specific code found. ";
			}
			if ((warning & 2) == 2)
			{
				retVal += "Too near to code band. ";
			}
			if ((warning & 4) == 4)
			{
				retVal += "Too far from code band. ";
			}
			if ((warning & 8) == 8)
			{
				retVal += "Y-Position too high. ";
			}
			if ((warning & 16) == 16)
			{
				retVal += "Y-Position too low. ";
			}
			if ((warning & 32) == 32)
			{
				retVal += "Rotation angle too high. ";
			}
			if ((warning & 64) == 64)
			{
				retVal += "Low contrast. ";
			}
			if ((warning & 128) == 128)
			{
				retVal += "Repair strip. ";
			}
			if ((warning & 256) == 256)
			{
				retVal += "Temperature too high. ";
			}
			if ((warning & 512) == 512)
			{
				retVal += "Relative code found. ";
			}
			if ((warning & 1024) == 1024)
			{
				retVal += "Too many code lanes found. ";
			}
			if ((warning & 2048) == 2048)
			{
				retVal += "Position code checksum wrong. ";
			}
			if ((warning & 4096) == 4096)
			{
				retVal += "Image brightness too low. ";
			}
			if ((warning & 8192) == 8192)
			{
				retVal += "Image brightness too high. ";
			}

			// The warning field has 14 bits, bits 0 to 8192, and each of them adds a sentence. The
			// caller only calls this for a non-zero field, so there is always a trailing space to
			// cut off. For example, 3 gives "Non PCV specific code found. Too near to code band."
			return retVal.Substring(0, retVal.Length - 1);
		}
		/// <summary>
		/// Getting an erroer string for error logging purpose
		/// </summary>
		private static string getErrorString(int error)
		{
			// Every code above 1000 maps to "Internal error". Codes that are not listed give an
			// empty string.
			if (error > 1000)
			{
				error = 1000;
			}
			switch (error)
			{
				case 1:
					return "Wrong orientation";
				case 2:
					return "Codes are scrambled";
				case 3:
					return "Unknown request command";
				case 4:
					return "Unsupported orientation";
				case 5:
					return "Unknown orientation selection";
				case 6:
					return "Unknown color selection";
				case 1000:
					return "Internal error";
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Get colorvalues from VSX config file
		/// </summary>
		private static string getSelectorValues(VsxDocument mVsxDoc, int colorValue)
		{
			// Each colour index owns a block of parameters. For example, index 2 gives 0x420000,
			// and the reads go to "0x420001" to "0x420004". X2 only sets a minimum width, so all
			// six digits stay. int.Parse throws on a non-numeric value.
			int parameterID = 0x400000 + (colorValue * 0x10000);

			int hsvValueHueMin = int.Parse(mVsxDoc.GetParameterAttributeValue("General", "0x" + (parameterID + 1).ToString("X2"), Attributes.Value.ToString()));
			int hsvValueHueMax = int.Parse(mVsxDoc.GetParameterAttributeValue("General", "0x" + (parameterID + 2).ToString("X2"), Attributes.Value.ToString()));
			int hsvValueSaturationMin = int.Parse(mVsxDoc.GetParameterAttributeValue("General", "0x" + (parameterID + 3).ToString("X2"), Attributes.Value.ToString()));
			int hsvValueSaturationMax = int.Parse(mVsxDoc.GetParameterAttributeValue("General", "0x" + (parameterID + 4).ToString("X2"), Attributes.Value.ToString()));

			return ColorFromHSV(hsvValueHueMin, hsvValueHueMax, hsvValueSaturationMin, hsvValueSaturationMax);
		}

		/// <summary>
		/// Calculate RGB values according to HSV given from parameter
		/// </summary>
		private static string ColorFromHSV(int hueMinimum, int hueMaximum, int satMinimum, int satMaximum)
		{
			int outputR = 0;
			int outputG = 0;
			int outputB = 0;

			// A hue range of 0..0 gives black "000000", and 127..127 gives white "FFFFFF". Both
			// skip the conversion.
			if (hueMinimum == 0 && hueMaximum == 0)
			{
				int tmp = 0;
				outputB = tmp;
				outputG = tmp;
				outputR = tmp;
			}
			else if (127 == hueMinimum && 127 == hueMaximum)
			{
				int tmp = 255;
				outputB = tmp;
				outputG = tmp;
				outputR = tmp;
			}
			else
			{
				// Hue is the midpoint of a range on a 0-127 circle. When max < min the range
				// wraps, so half a turn (64) is added and the result is folded back into 0-127.
				// For example, min 120 and max 8 gives 128/2 + 64 = 128, which becomes 0.
				int hue = ((ushort)hueMinimum + (ushort)hueMaximum) / 2;
				if (hueMaximum < hueMinimum)
				{
					hue = hue + 64;
				}
				if (hue > 127)
				{
					hue = hue - 128;
				}
				int sat = ((ushort)satMinimum + (ushort)satMaximum) / 2;
				if (satMaximum < satMinimum)
				{
					sat = sat - 64;
				}
				if (sat > 127)
				{
					sat = sat - 128;
				}
				sat = 127;
				int i = 64;
				HSI2RGB(hue * 2, sat * 2, i * 2, ref outputR, ref outputG, ref outputB);
			}
			// The channels are already clamped to 0-255, so X2 always gives two hex digits per
			// channel.
			return Convert.ToInt16(outputR).ToString("X2") + Convert.ToInt16(outputG).ToString("X2") + Convert.ToInt16(outputB).ToString("X2");
		}

		private static void HSI2RGB(int h, int s, int i, ref int r, ref int g, ref int b)
		{
			// h runs from 0 to 255 in three sectors of about 85. The constant 3.14 stands for pi,
			// so h/128*pi spans about 2pi/3 per sector.
			if (0 <= h && h <= 85) 
			{
				b = (255 - s) / 3;
				r = (int)(((255 + ((double)s * Math.Cos(h / 128.0f * 3.14) / Math.Cos(1.0f / 3 * 3.14 - h / 128.0f * 3.14))) / 3));
				g = 255 - (b + r);
			}

			if (85 < h && h <= 171) 
			{
				r = (255 - s) / 3;
				g = (int)(((255 + ((double)s * Math.Cos((h - 85) / 128.0f * 3.14) / Math.Cos(1.0f / 3 * 3.14 - (h - 85) / 128.0f * 3.14))) / 3));
				b = 255 - (r + g);
			}

			if (171 < h && h <= 255)
			{
				g = (255 - s) / 3;
				b = (int)(((255 + ((double)s * Math.Cos((h - 171) / 128.0f * 3.14) / Math.Cos(1.0f / 3 * 3.14 - (h - 171) / 128.0f * 3.14))) / 3));
				r = 255 - (g + b);
			}

			// The caller passes i = 128, so each channel is scaled by 3*128/256 = 1.5 and then
			// clamped to 0-255.
			r = (r * 3 * i) / 256;
			g = (g * 3 * i) / 256;
			b = (b * 3 * i) / 256;

			if (r > 255)
			{
				r = 255;
			}
			else if (r < 0)
			{
				r = 0;
			}
			if (g > 255)
			{
				g = 255;
			}
			else if (g < 0)
			{
				g = 0;
			}
			if (b > 255)
			{
				b = 255;
			}
			else if (b < 0)
			{
				b = 0;
			}
		}
		#endregion
		
		/// Message from Sensor is 21 Byte and differs dependent on selected
		/// measurement configuration,beware some bits have different meaning dependent on 
		/// measuring mode! (1 or 2 dimensional position code are handled the same at sensor level)	 	 
		///   HIGH bit byte | LOW 7 bit byte
		///   0x80+HighByte | LowByte        (byte 0 and 1  Flag Bytes!)
		///    HighByte, Low xx  | Low Byte  (byte 2)	First 2-3 high bits scrambled into LowByte
		///    HighByte, Low xx  | Low Byte  (byte 3)   with lower 7bits, 
		///    HighByte, Low xx  | Low Byte  (byte 4)   but HighBytex not really highest position
		///    HighByte, Low xx  | Low Byte  (byte 5) 
		///    HighByte, Low xx  | Low Byte  (byte 6)   
		///    HighByte, Low xx  | Low Byte  (byte 7)   
		///    HighByte  | Low Byte          (byte 8)   
		///    HighByte  | Low Byte          (byte 9)   
		///    HighByte  | Low Byte          (byte 10)  angle of codeband
		///    HighByte  | Low Byte          (byte 11)   
		///    HighByte  | Low Byte          (byte 12)  
		///    HighByte  | Low Byte          (byte 13)  
		///    HighByte  | Low Byte          (byte 14) position code				
		///    HighByte  | Low Byte          (byte 15)  
		///    HighByte  | Low Byte          (byte 16) second position code (if configured)	
		///    HighByte  | Low Byte          (byte 17)   
		///    HighByte  | Low Byte          (byte 18) warning bitfield
		///    HighByte  | Low Byte          (byte 19)   
		///    0x80+HighByte | Low Byte      (byte 20)  bcc or checksum
        internal class DataMessage
        {
            /// <summary>
            /// Values to determine all bytes of a message.
            /// </summary>
            public enum DataPositions
            {
                /// <summary>Byte 0 </summary>
                FlagData = 0,

                /// <summary>Byte 2 </summary>
                XData = 2,
                /// <summary>Byte 6 </summary>
                YLeftData = 6,
                /// <summary>Byte 8 </summary>
                YRightData = 8,
                /// <summary>Byte 10 </summary>
                AngleLeftData = 10,
                /// <summary>Byte 12 </summary>
                AngleRightData = 12,
                /// <summary>Byte 14 </summary>
                InformationData1 = 14,
                /// <summary>Byte 16 </summary>   
                InformationData2 = 16,
                /// <summary>Byte 18 </summary>
                WarningBitfield = 18,
                /// <summary>Byte 20 </summary>
                CheckByte = 20,

                /// <summary>Overall length of data array. </summary>
                DataLength = 21
            }

            int _flagData;
            int _colorLeftData;
            int _colorRightData;
            int _xData;
            int _yLeftData;
            int _yRightData;
            int _angleLeftData;
            int _angleRightData;
            int _informationData1;
            int _informationData2;
            decimal _informationData3;
            decimal _informationData4;
            int _warningBitfield;
            int _checkByte;

            /// <constructor />
            /// <param name="data"></param>
            public DataMessage(byte[] data)
            {
				// A wrong length leaves every field at zero, and the caller then decodes it as a
				// 1D answer with no flags.
				if (data.Length != (int)DataPositions.DataLength) 
				{ 
					return; 
				}

                for (int i = 0; i < data.Length; i++)
                {
                    // Each byte carries only 7 data bits, so the top bit is stripped before any
                    // field is built. This changes the caller's array in place.
                    data[i] &= 0x7F;
                }

				// Two 7-bit bytes make each 14-bit field as high*128 + low. For example, 0x01,
				// 0x40 gives 192, which sets bit 0x40, the 2D-code flag.
				_flagData = data[(int)DataPositions.FlagData] * 128 + data[(int)DataPositions.FlagData + 1];

				_colorLeftData = (data[(int)DataPositions.XData] / 7) & 3;
				_colorRightData = (data[(int)DataPositions.XData] / 31) & 3;
				if ((_flagData & 0x0040) > 0)
				{
					// In 2D mode X has 23 bits: the low 2 bits of byte 2 and then three 7-bit
					// bytes. Bit 2 of byte 2 is the sign, so a set sign subtracts 2^23. For
					// example, byte 2 = 0x04 with the rest zero gives 0 - 8388608 = -8388608.
					_xData = ((((data[(int)DataPositions.XData] & 3) * 128 + data[
																   (int)DataPositions.XData + 1]) * 128 + data[
								 (int)DataPositions.XData + 2]) * 128 + data[(int)DataPositions.XData + 3]);
					if ((data[(int)DataPositions.XData] & 4) == 0x0004)
					{
						_xData = _xData - (int)Math.Pow(2, 23);
					}

					_yRightData = 0;
					_angleRightData = 0;
					// In 2D mode the right Y and right angle bytes carry the upper tag words
					// instead, so the right-side values are forced to zero.
					_informationData3 = data[(int)DataPositions.AngleRightData] * 128 + data[
																				(int)DataPositions.AngleRightData +
																				1];
					_informationData4 = data[(int)DataPositions.YRightData] * 128 + data[(int)DataPositions.YRightData +
																					 1];
				}
				else
				{
					// In 1D mode X is unsigned with 24 bits: the low 3 bits of byte 2 and then
					// three 7-bit bytes, giving 0 to 16777215.
					_xData = ((((data[(int)DataPositions.XData] & 0x07) * 128 + data[
																   (int)DataPositions.XData + 1]) * 128 + data[
								 (int)DataPositions.XData + 2]) * 128 + data[(int)DataPositions.XData + 3]);
					_yRightData = data[(int)DataPositions.YRightData] * 128 + data[(int)DataPositions.YRightData + 1];
					_angleRightData = data[(int)DataPositions.AngleRightData] * 128 + data[
																				  (int)DataPositions.AngleRightData + 1];
					_informationData3 = 0;
					_informationData4 = 0;
				}
				_yLeftData = data[(int)DataPositions.YLeftData] * 128 + data[(int)DataPositions.YLeftData + 1];
				_angleLeftData = data[(int)DataPositions.AngleLeftData] * 128 + data[(int)DataPositions.AngleLeftData +
																					 1];
				_informationData1 = data[(int)DataPositions.InformationData1] * 128 + data[
																					  (int)DataPositions.
																						   InformationData1 + 1];
				_informationData2 = data[(int)DataPositions.InformationData2] * 128 + data[
																					  (int)DataPositions.
																						   InformationData2 + 1];
				_warningBitfield = data[(int)DataPositions.WarningBitfield] * 128 + data[
																						(int)DataPositions.
																							 WarningBitfield + 1];
				_checkByte = data[(int)DataPositions.CheckByte];
            }


			/// <summary>
			/// Flag data
			/// </summary>
			public int FlagData
			{
				get { return _flagData; }
			}
			/// <summary>
			/// Left color selector
			/// </summary>
			public int ColorLeftData
			{
				get { return _colorLeftData; }
				set { _colorLeftData = value; }
			}
			public int ColorRightData
			{
				get { return _colorRightData; }
				set { _colorRightData = value; }
			}
			/// <summary>
			/// X position.
			/// </summary>
			public int XData
			{
				get { return _xData; }
			}
			/// <summary>
			/// Y position left.
			/// </summary>
			public int YLeftData
			{
				get { return _yLeftData; }
			}
			/// <summary>
			/// Y position right.
			/// </summary>
			public int YRightData
			{
				get { return _yRightData; }
			}
			/// <summary>
			/// Angle position left.
			/// </summary>
			public int AngleLeftData
			{
				get { return _angleLeftData; }
			}
			/// <summary>
			/// Angle position right.
			/// </summary>
			public int AngleRightData
			{
				get { return _angleRightData; }
			}
			/// <summary>
			/// Information data 1.
			/// </summary>
			public int InformationData1
			{
				get { return _informationData1; }
			}
			/// <summary>
			/// Information data 2.
			/// </summary>
			public int InformationData2
			{
				get { return _informationData2; }
			}
			/// <summary>
			/// Information data 3.
			/// </summary>
			public decimal InformationData3
			{
				get { return _informationData3; }
			}
			/// <summary>
			/// Information data 4.
			/// </summary>
			public decimal InformationData4
			{
				get { return _informationData4; }
			}
			/// <summary>
			/// Warningbitfield data.
			/// </summary>
			public int WarningBitfield
			{
				get { return _warningBitfield; }
			}
			/// <summary>
			/// Checkbyte position.
			/// </summary>
			public int CheckByte
			{
				get { return _checkByte; }
				set { _checkByte = value; }
			}
		}


    }
}
