/*
 * Decodes raw sensor frames that hold positions, speed and status flags, in one of three byte
 * layouts, and renders them as XML measurement nodes. Parse reads two start-request parameters to
 * choose the layout, which is kept in the static mMeasurement. GetMeasurement asks the sensor for
 * a frame of that kind and wraps it in a DataMessage. The DataMessage constructor unpacks the
 * 7-bit-per-byte fields and checks them with an XOR checksum, a CRC-32 and an arithmetic position
 * checksum. GetMeasurement then copies the results into clones of configured XML elements. The
 * frame counters and the last frame are static and shared by all calls, and until Parse sees a
 * start request the sil layout is used.
 */
namespace LORVINOR.VC_DorbeVex.Vsx {

	using System;
	using System.Threading;
	using System.Collections.Generic;
	using System.Xml;

	using LORVINOR.Foundation.Protocol.Xml.Vsx;
	using LORVINOR.VC_DorbeVex.Communication;
	using LORVINOR.VC_DorbeVex.Data;

    internal static class PxvSilMeasurementWorker {

		/// <summary>
		/// Selects both the request sent to the sensor and the byte layout DataMessage decodes; it
		/// starts as sil and keeps whatever the last start request chose.
		/// </summary>
		private static PxV_Sensor.MeasurementRequest mMeasurement = PxV_Sensor.MeasurementRequest.sil;

		/// <summary>
		/// Set only by Parse; the BBH value forces the bbh layout regardless of the second
		/// parameter.
		/// </summary>
		private static ProtocolType currentProtocol = ProtocolType.DEFAULT;

		private enum ProtocolType {
			DEFAULT,
			BBH
		}

		/// <summary>
		/// Each member is a distinct single bit, so several can be combined with bitwise OR into
		/// one warning word.
		/// </summary>
		private enum WarningType {
			WRONG_CODE = 0x0001,
			SENSOR_TOO_NEAR = 0x0002,
			SENSOR_TOO_FAR = 0x0004,
			Y_POSITION_TOO_HIGH = 0x0008,
			Y_POSITION_TOO_LOW = 0x0010,
			ANGLE_NEAR_TO_OUT = 0x0020,
			CODE_CONTRAST_LOW = 0x0040,
			REPAIR_CODEBAND_STRIP = 0x0080,
			TEMPERATURE_TOO_HIGH = 0x0100,
			REPAIR_STRIP_ON_CROSSING_SECTION = 0x0200
		}

		/// <summary>
		/// Counts every frame received since the last ResetCounter, valid or not; it is read and
		/// written only through Interlocked, so the 64-bit value is never torn.
		/// </summary>
		private static long _measurementCounter = 0;

		/// <summary>
		/// Counts received frames whose DataValid came out false; it is reset together with the
		/// total.
		/// </summary>
		private static long _failureCounter = 0;

		private static string _formatXValue = string.Empty;

		private static string _formatYValue = string.Empty;

		/// <summary>
		/// Last decoded frame, kept so calls with refreshValues false can redraw it without another
		/// sensor read; null until the first successful read.
		/// </summary>
		private static DataMessage dataMessage = null;

		/// <summary>
		/// Reacts only to the start request; any other idType leaves the layout unchanged.
		/// Parameter "0x5D000A" equal to "1" selects BBH, any other value selects DEFAULT.
		/// </summary>
		public static void Parse(string idType, byte[] data, VsxDocument mVsxDoc) {
			if (idType == "PcvStartRequest") {
				currentProtocol = (mVsxDoc.GetParameterAttributeValue("General", "0x5D000A", Attributes.Value.ToString()) == "1" ? ProtocolType.BBH : ProtocolType.DEFAULT);
				if (currentProtocol == ProtocolType.BBH) {
					mMeasurement = PxV_Sensor.MeasurementRequest.bbh;
				}
				else {
					// "0" picks sil and "1" picks hicore; any other value keeps the previous
					// mMeasurement, so a layout chosen by an earlier request, even bbh, can
					// persist.
					switch (mVsxDoc.GetParameterAttributeValue("General", "0x5D0006", Attributes.Value.ToString())) {
						case "0":
							mMeasurement = PxV_Sensor.MeasurementRequest.sil;
							break;
						case "1":
							mMeasurement = PxV_Sensor.MeasurementRequest.hicore;
							break;
					}
				}
			}
		}

		/// <summary>
		/// The total and the failure count are both cleared.
		/// </summary>
		public static void ResetCounter() {
			Interlocked.Exchange(ref _measurementCounter, 0);
			Interlocked.Exchange(ref _failureCounter, 0);
		}

		/// <summary>
		/// Returns false only when the sensor read fails; every other path returns true, even when
		/// nothing is appended. With refreshValues true a new frame is read, counted and decoded,
		/// and measurementNode is replaced by a childless copy of the configured measurement
		/// element. With false the last frame is rendered again into the node the caller passed in.
		/// Each value goes into a shallow clone of the element configured for that name, so the
		/// DAO's templates are not changed.
		/// </summary>
		public static bool GetMeasurement(bool refreshValues, PxV_Sensor mSensor , IParameterDAO mDAO, ref XmlNode measurementNode, ref List<XmlNode> drawNodes, ref bool continueMeasurement) {
			XmlElement measurementElement;

			if (refreshValues) {
				byte[] buffer;
				// On failure neither the counters nor dataMessage change, and the caller's node is
				// left as it was.
				if (!mSensor.GetMeasurement(mMeasurement, out buffer)) {
					return false;
				}

				// Replaces the shared last frame even when its checksum fails, so a later redraw
				// shows only the counters for it.
				dataMessage = new DataMessage(buffer, mMeasurement);

				Interlocked.Increment(ref _measurementCounter);

				if (!dataMessage.DataValid) {
					Interlocked.Increment(ref _failureCounter);
				}

				// CloneNode(false) copies the element and its attributes but no children, giving
				// an empty container for the values appended below.
				measurementNode = mDAO.GetMeasurementConfiguration().CloneNode(false);
			}
			else {
				// Nothing was ever decoded, so there is nothing to draw; the caller's node stays
				// untouched.
				if (dataMessage == null) {
					return true;
				}
			}

			measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.Counter.ToString()).CloneNode(false) as XmlElement;
			measurementElement.Attributes[Attributes.Value.ToString()].Value = Interlocked.Read(ref _measurementCounter).ToString();
			measurementNode.AppendChild(measurementElement);

			measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.Failure.ToString()).CloneNode(false) as XmlElement;
			measurementElement.Attributes[Attributes.Value.ToString()].Value = Interlocked.Read(ref _failureCounter).ToString();
			measurementNode.AppendChild(measurementElement);

			// Whole-number failure rate by integer division: 3 failures in 8 frames gives 300 / 8
			// = 37, not 37.5. A zero total yields "0" instead of dividing by zero.
			measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.Percentage.ToString()).CloneNode(false) as XmlElement;
			measurementElement.Attributes[Attributes.Value.ToString()].Value = Interlocked.Read(ref _measurementCounter) == 0 ? "0" : (Interlocked.Read(ref _failureCounter) * 100 / Interlocked.Read(ref _measurementCounter)).ToString();
			measurementNode.AppendChild(measurementElement);

			// Frames failing the XOR checksum show only the three counter values above; their
			// decoded fields are not displayed.
			if (!dataMessage.DataValid) {
				return true;
			}

			// hicore shows the code-read fields; sil and bbh share one branch because DataMessage
			// fills the same status fields for both layouts, only from different offsets.
			switch (mMeasurement) {
				case PxV_Sensor.MeasurementRequest.hicore:
					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.XPosition.ToString()).CloneNode(false) as XmlElement;
					measurementElement.Attributes[Attributes.Value.ToString()].Value = dataMessage.XPosition.ToString() + " [cm]";
					measurementNode.AppendChild(measurementElement);

					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.YPosition.ToString()).CloneNode(false) as XmlElement;
					// YPosition holds a character code here, so it is shown as that character
					// rather than as a number.
					measurementElement.Attributes[Attributes.Value.ToString()].Value = Convert.ToChar(dataMessage.YPosition).ToString();
					measurementNode.AppendChild(measurementElement);

					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.Timestamp.ToString()).CloneNode(false) as XmlElement;
					// The custom format pads to ten digits with leading zeros, e.g. 1234 becomes
					// 0000001234.
					measurementElement.Attributes[Attributes.Value.ToString()].Value = dataMessage.Timestamp.ToString("0000000000");
					measurementNode.AppendChild(measurementElement);

					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.Color.ToString()).CloneNode(false) as XmlElement;
					measurementElement.Attributes[Attributes.Value.ToString()].Value = dataMessage.Color.ToString();
					measurementNode.AppendChild(measurementElement);

					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.XFine.ToString()).CloneNode(false) as XmlElement;
					measurementElement.Attributes[Attributes.Value.ToString()].Value = dataMessage.XFinePosition.ToString();
					measurementNode.AppendChild(measurementElement);

					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.PositionValid.ToString()).CloneNode(false) as XmlElement;
					// Flag elements get a colour attribute instead of a value.
					measurementElement.Attributes[Attributes.Colour.ToString()].Value = dataMessage.PositionValid ? "green" : "red";
					measurementNode.AppendChild(measurementElement);

					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.Valid.ToString()).CloneNode(false) as XmlElement;
					measurementElement.Attributes[Attributes.Colour.ToString()].Value = dataMessage.Valid ? "green" : "red";
					measurementNode.AppendChild(measurementElement);

					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.ReedSolomon.ToString()).CloneNode(false) as XmlElement;
					// Colours are inverted here: a set ReedSolomon bit shows red, a clear one
					// green.
					measurementElement.Attributes[Attributes.Colour.ToString()].Value = dataMessage.ReedSolomon ? "red" : "green";
					measurementNode.AppendChild(measurementElement);

					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.ColorValid.ToString()).CloneNode(false) as XmlElement;
					measurementElement.Attributes[Attributes.Colour.ToString()].Value = dataMessage.ColorValid ? "green" : "red";
					measurementNode.AppendChild(measurementElement);
					break;
				case PxV_Sensor.MeasurementRequest.sil:
				case PxV_Sensor.MeasurementRequest.bbh:
					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.Event.ToString()).CloneNode(false) as XmlElement;
					// In this branch set flags show red and clear ones gray.
					measurementElement.Attributes[Attributes.Colour.ToString()].Value = dataMessage.Event ? "red" : "gray";
					measurementNode.AppendChild(measurementElement);

					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.NoPosition.ToString()).CloneNode(false) as XmlElement;
					measurementElement.Attributes[Attributes.Colour.ToString()].Value = dataMessage.NoPosition ? "red" : "gray";
					measurementNode.AppendChild(measurementElement);

					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.Error.ToString()).CloneNode(false) as XmlElement;
					measurementElement.Attributes[Attributes.Colour.ToString()].Value = dataMessage.Error ? "red" : "gray";
					measurementNode.AppendChild(measurementElement);

					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.Warning.ToString()).CloneNode(false) as XmlElement;
					measurementElement.Attributes[Attributes.Colour.ToString()].Value = dataMessage.Warning ? "red" : "gray";
					measurementNode.AppendChild(measurementElement);

					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.DefXPosition.ToString()).CloneNode(false) as XmlElement;
					measurementElement.Attributes[Attributes.Value.ToString()].Value = dataMessage.DefXPosition.ToString() + " [mm]";
					measurementNode.AppendChild(measurementElement);

					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.DefSpeed.ToString()).CloneNode(false) as XmlElement;
					// DefSpeed is in tenths: raw 133 becomes "13.3 [m/s]" with one decimal.
					measurementElement.Attributes[Attributes.Value.ToString()].Value = (dataMessage.DefSpeed / 10F).ToString("0.0") + " [m/s]";
					measurementNode.AppendChild(measurementElement);

					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.DefYPosition.ToString()).CloneNode(false) as XmlElement;
					// The sign comes from a separate bit that the constructor sets only when the
					// magnitude is nonzero, so 0 never shows as -0.
					measurementElement.Attributes[Attributes.Value.ToString()].Value = (dataMessage.YNegativeSign ? "-" : string.Empty) + dataMessage.DefYPosition.ToString() + " [mm]";
					measurementNode.AppendChild(measurementElement);

					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.DefZData.ToString()).CloneNode(false) as XmlElement;
					measurementElement.Attributes[Attributes.Value.ToString()].Value = dataMessage.DefZData.ToString();
					measurementNode.AppendChild(measurementElement);

					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.DefWarning.ToString()).CloneNode(false) as XmlElement;
					measurementElement.Attributes[Attributes.Value.ToString()].Value = dataMessage.DefWarning.ToString();
					measurementNode.AppendChild(measurementElement);

					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.DefAngle.ToString()).CloneNode(false) as XmlElement;
					measurementElement.Attributes[Attributes.Value.ToString()].Value = dataMessage.DefAngle.ToString();
					measurementNode.AppendChild(measurementElement);

					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.DefNumberOfCodes.ToString()).CloneNode(false) as XmlElement;
					measurementElement.Attributes[Attributes.Value.ToString()].Value = dataMessage.DefNumberOfCodes.ToString();
					measurementNode.AppendChild(measurementElement);

					measurementElement = mDAO.GetMeasurement(PxvSilMeasurement.DefQualityValue.ToString()).CloneNode(false) as XmlElement;
					measurementElement.Attributes[Attributes.Value.ToString()].Value = dataMessage.DefQualityValue.ToString();
					measurementNode.AppendChild(measurementElement);
					break;
			}


			measurementNode.AppendChild(measurementElement);

			return true;
		}

		/// <summary>
		/// Decodes one frame into read-only fields, all filled by the constructor alone. For a null
		/// or too-short buffer the constructor returns with every field at its default, so
		/// DataValid is false. Most sensor bytes carry 7 data bits (masks of 0x7F), so multi-byte
		/// numbers are rebuilt by base-128 accumulation. The CRC state fields at the end belong to
		/// each instance and are rebuilt on every CRC call.
		/// </summary>
		internal class DataMessage {

			private string _xPosition;
			private int _yPosition;
			private bool _positionValid;
			private decimal _timestamp;
			private bool _valid;
			private bool _reedSolomon;
			private int _color;
			private bool _colorValid;
			private bool _dataValid;
			private bool _error;
			private bool _noPosition;
			private bool _warning;
			private bool _event;
			private int _defXPosition;
			private int _defSpeed;
			private int _defYPosition;
			private bool _yNegativeSign;
			private int _defZData;
			private int _defWarning;
			private int _defAngle;
			/// <summary>
			/// Keeps bits 4 to 6 unshifted, so values are multiples of 16 from 0 to 112; the low
			/// nibble of the same byte goes to _defNumberOfCodes.
			/// </summary>
			private int _defDiagnosisHigh;
			private int _defDiagnosisLow;
			private int _defNumberOfCodes;
			private int _defQualityValue;
			/// <summary>
			/// Filled only for hicore frames; stays 0 for the other layouts.
			/// </summary>
			private decimal _xFinePosition;

			public string XPosition {
				get { return _xPosition; }
			}

			/// <summary>
			/// Eight bits in bbh and sil frames, seven in hicore.
			/// </summary>
			public int YPosition {
				get { return _yPosition; }
			}

			public bool PositionValid {
				get { return _positionValid; }
			}

			public decimal Timestamp {
				get { return _timestamp; }
			}

			public bool Valid {
				get { return _valid; }
			}

			public bool ReedSolomon {
				get { return _reedSolomon; }
			}

			public int Color {
				get { return _color; }
			}

			public bool ColorValid {
				get { return _colorValid; }
			}

			/// <summary>
			/// True only when the buffer was long enough and the XOR over the frame matched its
			/// checksum byte; the position CRC does not affect it.
			/// </summary>
			public bool DataValid {
				get { return _dataValid; }
			}

			public bool Error {
				get { return _error; }
			}

			public bool NoPosition {
				get { return _noPosition; }
			}

			public bool Warning {
				get { return _warning; }
			}

			public bool Event {
				get { return _event; }
			}

			public int DefXPosition {
				get { return _defXPosition; }
			}

			public int DefSpeed {
				get { return _defSpeed; }
			}

			public int DefYPosition {
				get { return _defYPosition; }
			}

			public bool YNegativeSign {
				get { return _yNegativeSign; }
				set { _yNegativeSign = value; }
			}

			public int DefZData {
				get { return _defZData; }
			}

			public int DefWarning {
				get { return _defWarning; }
			}

			public int DefAngle {
				get { return _defAngle; }
			}

			public int DefDiagnosisHigh {
				get { return _defDiagnosisHigh; }
			}

			public int DefDiagnosisLow {
				get { return _defDiagnosisLow; }
			}

			public int DefNumberOfCodes {
				get { return _defNumberOfCodes; }
			}

			public int DefQualityValue {
				get { return _defQualityValue; }
			}

			public decimal XFinePosition {
				get { return _xFinePosition; }
			}

			/// <summary>
			/// Byte offsets of each field in a 40-byte bbh frame: the status block comes first and
			/// the position block starts at 0x11. The constructor uses literal offsets equal to
			/// these, so editing the enum alone does not change decoding.
			/// </summary>
			public enum BbhDataPositions {
				Status = 0x00,
				XPosition = 0x01,
				Speed = 0x05,
				YPosition = 0x07,
				ZData = 0x09,
				WarningData = 0x0B,
				Angle = 0x0D,
				DiagnosisHigh = 0x0F,
				DiagnosisLow = 0x10,
				PositionValid = 0x11,
				PositionChecksum = 0x16,
				XValue = 0x18,
				YValue = 0x1E,
				Timestamp = 0x20,
				State = 0x24,
				Color = 0x25,
				CRC7 = 0x26,
				Checksum = 0x27,
				DataLength = 0x28
			}

			/// <summary>
			/// Offsets in a 25-byte hicore frame, which has no status block but adds four 8-bit
			/// XFine bytes before the checksum.
			/// </summary>
			public enum HicoreDataPositions {
				PositionValid = 0x00,
				PositionChecksum = 0x05,
				XValue = 0x06,
				YValue = 0x0C,
				Timestamp = 0x0D,
				State = 0x11,
				Color = 0x12,
				CRC7 = 0x13,
				XFine = 0x14,
				Checksum = 0x18,
				DataLength = 0x19
			}

			/// <summary>
			/// Same fields as the bbh layout in the other order: the position block starts at 0 and
			/// the status block at 0x16, and both layouts end with the checksum at 0x27.
			/// </summary>
			public enum SilDataPositions {
				PositionValid = 0x00,
				PositionChecksum = 0x05,
				XValue = 0x07,
				YValue = 0x0D,
				Timestamp = 0x0F,
				State = 0x13,
				Color = 0x14,
				CRC7 = 0x15,
				Status = 0x16,
				XPosition = 0x17,
				Speed = 0x1B,
				YPosition = 0x1D,
				ZData = 0x1F,
				WarningData = 0x21,
				Angle = 0x23,
				DiagnosisHigh = 0x25,
				DiagnosisLow = 0x26,
				Checksum = 0x27,
				DataLength = 0x28
			}

			/// <summary>
			/// protocolType picks the layout; any value other than the three handled ones leaves
			/// every field at its default. The XOR check zeroes the checksum byte in the caller's
			/// buffer, and that byte stays zero afterwards.
			/// </summary>
			public DataMessage(byte[] data, PxV_Sensor.MeasurementRequest protocolType) {
				switch (protocolType) {
					case PxV_Sensor.MeasurementRequest.bbh:
						// 40 is BbhDataPositions.DataLength; a shorter buffer would index out of
						// range below.
						if ((data == null) || (data.Length < 40)) {
							// buffer error - not valid
							break;
						}

						// Gathers the 32-bit position CRC from bits spread over bytes 0x11 to
						// 0x16. The top four bits land in bits 28 to 31, so the int can be
						// negative; it is compared bit for bit with the CRC cast to int.
						int posCRC = ((data[0x11] & 0x1F) << 2) | ((data[0x12] & 0x60) >> 5) |
									 ((data[0x12] & 0x0F) << 10) | ((data[0x13] & 0x70) << 3) |
									 ((data[0x13] & 0x07) << 18) | ((data[0x14] & 0x78) << 11) |
									 ((data[0x14] & 0x03) << 26) | ((data[0x15] & 0x7C) << 19) |
									 ((data[0x16] & 0x1E) << 27);

						// 8-bit checksum: bit 0 of byte 0x16 is its high bit and the 7 low bits of
						// 0x17 are the rest; byte 0x16 is shared with the CRC field.
						int poschecksum = ((data[0x16] & 0x01) * 128) + (data[0x17] & 0x7F);

						// Six 8-bit characters are packed across the 7-bit bytes 0x18 to 0x1E.
						// Each character takes low bits of one byte and high bits of the next, and
						// they are assembled from the end of the field backwards, so the first
						// character comes from bytes 0x1D and 0x1E.
						string xpos = ((char)(((data[0x1D] & 0x03) << 6) + ((data[0x1E] & 0x7E) >> 1))).ToString() +
									  ((char)(((data[0x1C] & 0x07) << 5) + ((data[0x1D] & 0x7C) >> 2))).ToString() +
									  ((char)(((data[0x1B] & 0x0F) << 4) + ((data[0x1C] & 0x78) >> 3))).ToString() +
									  ((char)(((data[0x1A] & 0x1F) << 3) + ((data[0x1B] & 0x70) >> 4))).ToString() +
									  ((char)(((data[0x19] & 0x3F) << 2) + ((data[0x1A] & 0x60) >> 5))).ToString() +
									  ((char)(((data[0x18] & 0x7F) << 1) + ((data[0x19] & 0x40) >> 6))).ToString();

						// Bit 0 of byte 0x1E is the high bit of y; the other 7 bits come from
						// 0x1F.
						int ypos = ((data[0x1E] & 0x01) * 128) + (data[0x1F] & 0x7F);

                        _xPosition = xpos;
						_yPosition = ypos;

						// The CRC-32 runs over y, the six characters and the position checksum,
						// each cast to a byte; every one of these values fits in 8 bits.
						_positionValid = (int)CreateCrc32(new byte[] { (byte)ypos, (byte)xpos[0], (byte)xpos[1], (byte)xpos[2], (byte)xpos[3], (byte)xpos[4], (byte)xpos[5], (byte)poschecksum }) == posCRC;
						// This second check recomputes the position checksum arithmetically.
						// Example: y 65 and characters with codes 48 to 53 give 65 + 529 + 551 +
						// 573 = 1718; 1718 - 1193 = 525; 525 % 127 = 17; plus 1 gives 18. When the
						// sum is below 1193 the remainder is negative and the byte cast wraps it,
						// e.g. -193 % 127 + 1 = -65 becomes 191.
						_positionValid = _positionValid && ((byte)((ypos + ((10 * xpos[0]) + xpos[1]) + ((10 * xpos[2]) + xpos[3]) + ((10 * xpos[4]) + xpos[5]) - 1193) % 127 + 1) == poschecksum);

						// Timestamp: four 7-bit bytes, then bits 3 to 6 of the state byte, 32 bits
						// in all, up to 2^32 - 1. A state byte of 0x58 adds (0x58 & 0x78) / 8 = 11
						// after the final multiply by 16.
						_timestamp = data[0x20] & 0x7F;
						_timestamp = _timestamp * 128 + (data[0x21] & 0x7F);
						_timestamp = _timestamp * 128 + (data[0x22] & 0x7F);
						_timestamp = _timestamp * 128 + (data[0x23] & 0x7F);
						_timestamp = _timestamp * 16 + (data[0x24] & 0x78) / 8;

						// Bits 1 and 0 of the same state byte carry the valid and ReedSolomon
						// flags.
						_valid = (data[0x24] & 0x02) == 0x02;
						_reedSolomon = (data[0x24] & 0x01) == 0x01;

						_color = (data[0x25] & 0x7F);
						byte crc7 = (byte)(data[0x26] & 0x7F);

						// Only the two exact colour and check pairs count as valid; any other
						// combination gives false.
						_colorValid = ((_color == 0x25) && (crc7 == 0x66 /*"f"*/)) || ((_color == 0x5A) && (crc7 == 0x5E /*"^"*/));

						// Bits 0 to 3 of the status byte are the four flags; higher bits are
						// ignored.
						_error = (data[0x00] & 0x01) == 0x01;
						_noPosition = (data[0x00] & 0x02) == 0x02;
						_warning = (data[0x00] & 0x04) == 0x04;
						_event = (data[0x00] & 0x08) == 0x08;
						// Four 7-bit bytes give a 28-bit value, at most 268435455, which fits an
						// int.
						_defXPosition = (((data[0x01] & 0x7F) * 128 + (data[0x02] & 0x7F)) * 128 + (data[0x03] & 0x7F)) * 128 + (data[0x04] & 0x7F);
						_defSpeed = (data[0x05] & 0x7F) * 128 + (data[0x06] & 0x7F);
						// Only 6 bits of the high byte belong to the magnitude, because bit 6 is
						// the sign.
						_defYPosition = (data[0x07] & 0x3F) * 128 + (data[0x08] & 0x7F);
						_yNegativeSign = (data[0x07] & 0x40) == 0x40 && _defYPosition != 0;
						_defZData = (data[0x09] & 0x7F) * 128 + (data[0x0A] & 0x7F);
						_defWarning = (data[0x0B] & 0x7F) * 128 + (data[0x0C] & 0x7F);
						_defAngle = (data[0x0D] & 0x7F) * 128 + (data[0x0E] & 0x7F);
						_defDiagnosisHigh = data[0x0F] & 0x70;
						_defDiagnosisLow = data[0x10] & 0x70;
						_defNumberOfCodes = data[0x0F] & 0x0F;
						_defQualityValue = data[0x10] & 0x0F;

						// Zeroing the checksum byte first makes the XOR over the whole buffer
						// equal the XOR of every other byte, so the stored value can be compared
						// directly. Bytes past 40 in a longer buffer are included too.
						int checksum = data[0x27];
						data[0x27] = 0x00;
						_dataValid = CreateXorChecksum(data) == checksum;

                        break;

					case PxV_Sensor.MeasurementRequest.sil:

						if ((data == null) || (data.Length < 40)) {
							// buffer error - not valid
							break;
						}

						// Same decoding as the bbh branch, with the position block moved to offset
						// 0 and the status block to 0x16.
						int poscrcs = ((data[0x00] & 0x1F) << 2) | ((data[0x01] & 0x60) >> 5) |
									 ((data[0x01] & 0x0F) << 10) | ((data[0x02] & 0x70) << 3) |
									 ((data[0x02] & 0x07) << 18) | ((data[0x03] & 0x78) << 11) |
									 ((data[0x03] & 0x03) << 26) | ((data[0x04] & 0x7C) << 19) |
									 ((data[0x05] & 0x1E) << 27);

						int poschecksums = ((data[0x05] & 0x01) * 128) + (data[0x06] & 0x7F);

						string xposs = ((char)(((data[0x0C] & 0x03) << 6) + ((data[0x0D] & 0x7E) >> 1))).ToString() +
									  ((char)(((data[0x0B] & 0x07) << 5) + ((data[0x0C] & 0x7C) >> 2))).ToString() +
									  ((char)(((data[0x0A] & 0x0F) << 4) + ((data[0x0B] & 0x78) >> 3))).ToString() +
									  ((char)(((data[0x09] & 0x1F) << 3) + ((data[0x0A] & 0x70) >> 4))).ToString() +
									  ((char)(((data[0x08] & 0x3F) << 2) + ((data[0x09] & 0x60) >> 5))).ToString() +
									  ((char)(((data[0x07] & 0x7F) << 1) + ((data[0x08] & 0x40) >> 6))).ToString();

						int yposs = ((data[0x0D] & 0x01) * 128) + (data[0x0E] & 0x7F);

                        _xPosition = xposs;
						_yPosition = yposs;

						_positionValid = (int)CreateCrc32(new byte[] { (byte)yposs, (byte)xposs[0], (byte)xposs[1], (byte)xposs[2], (byte)xposs[3], (byte)xposs[4], (byte)xposs[5], (byte)poschecksums }) == poscrcs;
						_positionValid = _positionValid && ((byte)((yposs + ((10 * xposs[0]) + xposs[1]) + ((10 * xposs[2]) + xposs[3]) + ((10 * xposs[4]) + xposs[5]) - 1193) % 127 + 1) == poschecksums);

						_timestamp = data[0x0F] & 0x7F;
						_timestamp = _timestamp * 128 + (data[0x10] & 0x7F);
						_timestamp = _timestamp * 128 + (data[0x11] & 0x7F);
						_timestamp = _timestamp * 128 + (data[0x12] & 0x7F);
						_timestamp = _timestamp * 16 + (data[0x13] & 0x78) / 8;

						_valid = (data[0x13] & 0x02) == 0x02;
						_reedSolomon = (data[0x13] & 0x01) == 0x01;

						_color = (data[0x14] & 0x7F);
						// Reuses the crc7 declared in the bbh case; C# switch sections share one
						// scope, so it is only assigned here, not declared again.
						crc7 = (byte)(data[0x15] & 0x7F);

						_colorValid = ((_color == 0x25) && (crc7 == 0x66 /*"f"*/)) || ((_color == 0x5A) && (crc7 == 0x5E /*"^"*/));


						_error = (data[0x16] & 0x01) == 0x01;
						_noPosition = (data[0x16] & 0x02) == 0x02;
						_warning = (data[0x16] & 0x04) == 0x04;
						_event = (data[0x16] & 0x08) == 0x08;
						_defXPosition = (((data[0x17] & 0x7F) * 128 + (data[0x18] & 0x7F)) * 128 + (data[0x19] & 0x7F)) * 128 + (data[0x1A] & 0x7F);
						_defSpeed = (data[0x1B] & 0x7F) * 128 + (data[0x1C] & 0x7F);
						_defYPosition = (data[0x1D] & 0x3F) * 128 + (data[0x1E] & 0x7F);
						_yNegativeSign = (data[0x1D] & 0x40) == 0x40 && _defYPosition != 0;
						_defZData = (data[0x1F] & 0x7F) * 128 + (data[0x20] & 0x7F);
						_defWarning = (data[0x21] & 0x7F) * 128 + (data[0x22] & 0x7F);
						_defAngle = (data[0x23] & 0x7F) * 128 + (data[0x24] & 0x7F);
						_defDiagnosisHigh = data[0x25] & 0x70;
						_defDiagnosisLow = data[0x26] & 0x70;
						_defNumberOfCodes = data[0x25] & 0x0F;
						_defQualityValue = data[0x26] & 0x0F;

						int checksums = data[0x27];
						data[0x27] = 0x00;
						_dataValid = CreateXorChecksum(data) == checksums;
						break;

					case PxV_Sensor.MeasurementRequest.hicore:
						// 25 is HicoreDataPositions.DataLength.
						if ((data == null) || (data.Length < 25)) {
							// buffer error - not valid
							break;
						}

						// This layout stores the CRC as 4 bits plus four 7-bit bytes, 32 bits in
						// all, instead of the scattered packing of the other layouts.
						int posCRC1 = data[0x00] & 0x0F;
						posCRC1 = posCRC1 * 128 + (data[0x01] & 0x7F);
						posCRC1 = posCRC1 * 128 + (data[0x02] & 0x7F);
						posCRC1 = posCRC1 * 128 + (data[0x03] & 0x7F);
						posCRC1 = posCRC1 * 128 + (data[0x04] & 0x7F);

						int poschecksum1 = data[0x05] & 0x7F;

						// Each character takes the 7 low bits of one byte; the string is built
						// from 0x0B down to 0x06, so xpos1[0] is the byte at 0x0B.
						char a1 = (char)(data[0x06] & 0x7F);
						char b1 = (char)(data[0x07] & 0x7F);
						char c1 = (char)(data[0x08] & 0x7F);
						char d1 = (char)(data[0x09] & 0x7F);
						char e1 = (char)(data[0x0A] & 0x7F);
						char f1 = (char)(data[0x0B] & 0x7F);

						string xpos1 = f1.ToString() + e1.ToString() + d1.ToString() + c1.ToString() + b1.ToString() + a1.ToString();
						int ypos1 = data[0x0C] & 0x7F;

						_xPosition = xpos1;
						_yPosition = ypos1;

						_positionValid = (int)CreateCrc32(new byte[] { (byte)ypos1, (byte)xpos1[0], (byte)xpos1[1], (byte)xpos1[2], (byte)xpos1[3], (byte)xpos1[4], (byte)xpos1[5], (byte)poschecksum1 }) == posCRC1;
						_positionValid = _positionValid && ((byte)((ypos1 + ((10 * xpos1[0]) + xpos1[1]) + ((10 * xpos1[2]) + xpos1[3]) + ((10 * xpos1[4]) + xpos1[5]) - 1193) % 127 + 1) == poschecksum1);

						_timestamp = data[0x0D] & 0x7F;
						_timestamp = _timestamp * 128 + (data[0x0E] & 0x7F);
						_timestamp = _timestamp * 128 + (data[0x0F] & 0x7F);
						_timestamp = _timestamp * 128 + (data[0x10] & 0x7F);
						_timestamp = _timestamp * 16 + (data[0x11] & 0x78) / 8;

						_valid = (data[0x11] & 0x02) == 0x02;
						_reedSolomon = (data[0x11] & 0x01) == 0x01;

						_color = (data[0x12] & 0x7F);
						crc7 = (byte)(data[0x13] & 0x7F);

						_colorValid = ((_color == 0x25) && (crc7 == 0x66 /*"f"*/)) || ((_color == 0x5A) && (crc7 == 0x5E /*"^"*/));

						// XFine uses full 8-bit bytes in big-endian order: bytes 00 00 01 02 give
						// 258.
						_xFinePosition = data[0x14];
						_xFinePosition = _xFinePosition * 256 + data[0x15];
						_xFinePosition = _xFinePosition * 256 + data[0x16];
						_xFinePosition = _xFinePosition * 256 + data[0x17];

						// The checksum byte sits at 0x18 in this layout.
						int checksum1 = data[0x18];
						data[0x18] = 0x00;
						_dataValid = CreateXorChecksum(data) == checksum1;
						break;
				}
			}

			private byte CreatePositionChecksum(byte[] buffer) {
				return (byte)((buffer[0] + (10 * buffer[1] + buffer[2]) + (10 * buffer[3] + buffer[4]) + (10 * buffer[5] + buffer[6]) - 1193) % 127 + 1);
			}

			/// <summary>
			/// A one-byte buffer yields the bitwise complement of that byte. Any other length,
			/// including zero, gives the XOR of all bytes, which is 0 for an empty buffer. Frames
			/// decoded here always take the XOR path because they have at least 25 bytes.
			/// </summary>
			private byte CreateXorChecksum(byte[] buffer) {
				byte checksum = 0;
				if (buffer.Length == 1) {
					return (byte)~buffer[0];
				}
				else {
					for (int i = 0; i < buffer.Length; i++) {
						checksum = (byte)(checksum ^ buffer[i]);
					}
				}
				return checksum;
			}


            /// <summary>
            /// CRC parameters: 32-bit width, the given polynomial, an all-ones start value and
            /// final XOR, with input and output reflected.
            /// </summary>
            private int order = 32;
			private ulong polynom = 0xf1922815;
			private ulong crcinit = 0xffffffff;
			private ulong crcxor = 0xffffffff;
			private int refin = 1;
			private int refout = 1;

			/// <summary>
			/// Derived state filled by CreateCrc32 before use; crctab is rebuilt on every call.
			/// </summary>
			private ulong crcmask;
			private ulong crchighbit;
			private ulong crcinit_direct;
			private ulong crcinit_nondirect;
			private ulong[] crctab = new ulong[256];


			/// <summary>
			/// Sets up the derived values and the table, then hashes the buffer with crctablefast,
			/// which starts from crcinit_direct. The loop computes crcinit_nondirect by running the
			/// start value backwards through 32 reflected shift steps.
			/// </summary>
			private uint CreateCrc32(byte[] buffer) {
				// Built as ((1 << 31) - 1) << 1 | 1 rather than (1 << 32) - 1, so a width of 64
				// would not need a shift by 64, which C# masks to a shift by 0. For 32 it yields
				// 0xFFFFFFFF.
				crcmask = (((((ulong)1 << (order - 1)) - 1) << 1) | 1);
				crchighbit = ((ulong)1 << (order - 1));

				generate_crc_table();

				crcinit_direct = crcinit;
				ulong crc = crcinit;
				for (int i = 0; i < order; i++) {
					ulong bit = crc & 1;
					if ((crc & 1) != 0) {
						crc ^= polynom;
					}
					crc >>= 1;
					if (bit != 0) {
						crc |= crchighbit;
					}
				}
				crcinit_nondirect = crc;

				return (uint)crctablefast(buffer, 0, buffer.Length);
			}

			/// <summary>
			/// Table-driven CRC over count bytes from start. With refin set, the register is
			/// reflected first (all ones is unchanged), and each byte is folded in at the low end:
			/// the index is (crc ^ byte) &amp; 0xFF, then crc &gt;&gt; 8 is XORed with that entry.
			/// refin and refout are equal, so no output reflection occurs; the final XOR with all
			/// ones and the mask give the 32-bit result.
			/// </summary>
			private ulong crctablefast(byte[] p, int start, int count) {
				ulong crc = crcinit_direct;

				if (refin != 0) {
					crc = reflect(crc, order);
				}
				if (0 == refin) {
					for (int i = start; i < start + count; i++) {
						crc = ((crc << 8) ^ crctab[(crc >> (order - 8) & 0xff) ^ p[i]]);
					}
				}
				else {
					for (int i = start; i < start + count; i++) {
						crc = ((crc >> 8) ^ crctab[(crc & 0xff) ^ p[i]]);
					}
				}

				if ((refout ^ refin) != 0) {
					crc = reflect(crc, order);
				}
				crc ^= crcxor;
				crc &= crcmask;

				return crc;
			}

			/// <summary>
			/// Each entry is the CRC of one byte value. The byte is reflected, moved to the top of
			/// the 32-bit register, divided bit by bit most significant first, and the 32-bit
			/// result is reflected back. The left shift can push bits above bit 31; the 32-bit
			/// reflect ignores them and the mask clears any that remain.
			/// </summary>
			private void generate_crc_table() {
				for (int i = 0; i < 256; i++) {
					ulong crc = (ulong)i;
					if (refin != 0) {
						crc = reflect(crc, 8);
					}
					crc <<= (order - 8);

					for (int j = 0; j < 8; j++) {
						ulong bit = crc & crchighbit;
						crc <<= 1;
						if (bit != 0) {
							crc ^= polynom;
						}
					}

					if (refin != 0) {
						crc = reflect(crc, order);
					}
					crc &= crcmask;
					crctab[i] = crc;
				}
			}

			/// <summary>
			/// Mirrors the low bitnum bits and drops any higher ones: j walks down from the top bit
			/// while i walks up from bit 0, e.g. reflect(0x03, 8) gives 0xC0.
			/// </summary>
			private ulong reflect(ulong crc, int bitnum) {
				ulong j, i;
				ulong value = 0;

				for (i = 1, j = (ulong)1 << (bitnum - 1); j != 0; i <<= 1, j >>= 1) {
					if ((crc & j) != 0) {
						value |= i;
					}
				}
				return value;
			}
		}
	}

}
