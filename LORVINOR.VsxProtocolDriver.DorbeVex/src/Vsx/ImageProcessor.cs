/*
 * Turns sensor image frames into image messages and handles the image commands of the view. Parse
 * reads the first parameter of an XML command: GetImage downloads a frame, and LoadImage wraps an
 * image file from disk in the same 12-byte input header. OverlayColor, RefreshOverlay and
 * ShowCenterCross re-render or redraw the last cached frame. CalculateImage checks the input
 * header and writes a 44-byte output header with type, size, frame counter and scale matrix. It
 * debayers colour frames, optionally marking pixels that fall inside a hue and saturation range,
 * and sends the result. The cached buffer, resolution, overlay colour and cross flag are shared
 * state, so the refresh commands do nothing until a frame has been cached.
 */
#pragma warning restore 169
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Xml;


namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
	internal sealed class ImageProcessor : XmlProcessor
	{
		#region PinnedByVslCompiler
		/// <summary>
		/// Every Parse call made through this shared instance sees the same cached image and
		/// overlay state.
		/// </summary>
		internal static ImageProcessor Instance = new ImageProcessor();

        /// <summary>
        /// Image type codes written into bytes 0-1 of the output header.
        /// </summary>
        private enum ImageTypeVSX : ushort
        {
            sw8bit = 1,
            sw16bit = 2,
            sw32bit = 3,
            bayer8bit = 4,
            rgb24bit = 5,
            standardfile = 0x00000100
        };

        /// <summary>
        /// Image type codes read from bytes 10-11 of the input header after masking with 0x8003,
        /// which keeps exactly the bits these values use.
        /// </summary>
        private enum ImageTypePCV : ushort
        {
            sw8bit = 1,
            rgbcolor = 3,
            bayer8bit = 0x00008001,
            standardfile = 0x00000002
        };

        /// <summary>
        /// Read from parameter 0x5D0009 in Debayer; only RGGB changes the result, by swapping the
        /// red and blue channels.
        /// </summary>
        private enum ColorType
        {
            Unkown = 0,
            Mono = 1,
            BGGR = 2,
            RGGB = 3
        };


		/// <summary>
		/// Written to output header bytes 16-19 and incremented once per rendered image; being a
		/// ushort, it wraps from 65535 back to 0.
		/// </summary>
		private ushort _mFrameCounter;

		#region Constants
		/// <summary>
		/// 20 bytes of leading fields plus six 4-byte floats starting at offset 20 give 44.
		/// </summary>
		private const int VsxHeaderLength = 44;
		private const int PcvHeaderLength = 12;
		#endregion

		/// <summary>
		/// Last frame passed to CalculateImage or loaded from file, kept so overlay and cross
		/// changes can re-render it without a new download; -1 resolution means nothing is cached
		/// yet.
		/// </summary>
		private byte[] _currentImageBuffer;
		private int _currentImageResolution = -1;
		private int _overlayColor;
		private bool _showCenterCross;

		public override void Parse(byte[] buffer)
		{
			string paramId = "";
			string paramValue = "";
			Stream xmlStream = new MemoryStream(buffer);
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.Load(xmlStream);

			var nav = xmlDoc.CreateNavigator();
			var parameters = GetControlsFromXml(nav, true, true);

			// The document is updated with every parsed parameter before the empty check, so
			// GetImage later reads the current 0xE000 value from it.
			mVsxDoc.UpdateParameterFromDocument(parameters, out uint[] errors, out uint[] updated);
			if (parameters.Count == 0) return;
			paramId = parameters.Keys[0];
			paramValue = parameters.Values[0];
			// IDs beginning with 0xE0, in any letter case, are passed on to the controls rather
			// than handled here.
			if (paramId.ToUpper(CultureInfo.InvariantCulture).StartsWith("0XE0"))
			{
				mVsxDoc.UpdateControls(parameters);
				SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.ID.ToString(), Modifiers.Place.ToString()));
			}
			else if (paramId == "OverlayColor")
			{
				SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.ID.ToString(), Modifiers.Place.ToString()));
				// A non-numeric value falls back to 0, which turns the overlay off.
				if (!int.TryParse(paramValue,out _overlayColor))
				{
					_overlayColor = 0;
				}

				// Re-renders the cached frame so the new colour shows at once; CalculateImage
				// returns without sending anything if no frame is cached.
				CalculateImage(_currentImageBuffer, _currentImageResolution);
				ShowHideLegend(_overlayColor != 0);
			}
			else if (paramId == "RefreshOverlay")
			{
				SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.ID.ToString(), Modifiers.Place.ToString()));
				CalculateImage(_currentImageBuffer, _currentImageResolution);
			}
			else if (paramId == "ShowCenterCross")
			{
				SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.ID.ToString(), Modifiers.Place.ToString()));
				if (!int.TryParse(paramValue, out int showC) || showC == 0)
				{
					_showCenterCross = false;
				}
				else
				{
					_showCenterCross = true;
				}
                // Only the cross messages are resent here; the image itself is not rebuilt.
                if (_currentImageBuffer != null)
                    ShowCenterCross(_currentImageBuffer, _currentImageResolution);
			}
			else if (paramId == "LoadImage")
			{
				try
				{
					// Builds an input-style buffer so a file can be rendered like a downloaded
					// frame; on any failure the exception is dropped and no reply is sent.
					using (var testImage = Image.FromFile(paramValue))
					{
						//Convert Image to Bitmap to get rid of formats like 1 Bit Monochrome etc.
						using (var ms = new MemoryStream())
						{
							testImage.Save(ms, ImageFormat.Bmp);
							var bmpBytes = ms.ToArray();
							// Header bytes other than 1 and 6-11 stay zero; width and height are
							// truncated to 16 bits.
							var imageBuffer = new byte[PcvHeaderLength + bmpBytes.Length];
							imageBuffer[1] = (byte)PxV_Sensor.Commands.CMD_SENDIMAGE;
							Array.Copy(BitConverter.GetBytes((ushort)testImage.Width), 0, imageBuffer, 6, 2);
							Array.Copy(BitConverter.GetBytes((ushort)testImage.Height), 0, imageBuffer, 8, 2);
							Array.Copy(BitConverter.GetBytes((ushort)ImageTypePCV.standardfile), 0, imageBuffer, 10, 2);
							Array.Copy(bmpBytes, 0, imageBuffer, PcvHeaderLength, bmpBytes.Length);
							_currentImageBuffer = imageBuffer;
							// Setting 0 instead of -1 lets a later RefreshOverlay or OverlayColor
							// render the loaded image; nothing is sent until then.
							_currentImageResolution = 0;
						}
					}
					SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.ID.ToString(), Modifiers.Place.ToString()));
				}
				catch (Exception) { }
			}
			else if (paramId == "GetImage")
			{
				SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.ID.ToString(), Modifiers.Place.ToString()));

				int currentResolution = 0;

				byte[] valueBuffer = mVsxDoc.GetParameterValueFromDocument(0xE000u);
				if (valueBuffer != null)
					currentResolution = valueBuffer[0] & 127;

				byte[] pcv_img_buffer = mSensor.GetImage(valueBuffer);

				if (pcv_img_buffer == null)
				{
					SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Error, "Image-Download", "ImageProcessor.cs", 28, "Image download failed."));
					return;
				}

				CalculateImage(pcv_img_buffer, currentResolution);
			}
		}

		private byte[] Debayer(byte[] bayerBuffer, int offset, int width, int height)
		{
			// Gains are applied as value * gain / 256, so 256 leaves a channel unchanged and 512
			// doubles it.
			short rGain = 256;
			short gGain = 256;
			short bGain = 256;
			ColorType colCode = ColorType.Unkown;

			// A failing parse stops at that point, so gains read before it are kept and the rest
			// keep their defaults.
			try
			{
				rGain = short.Parse(mVsxDoc.GetParameterAttributeValue("General", "0x5A0001", "Value"));
				gGain = short.Parse(mVsxDoc.GetParameterAttributeValue("General", "0x5A0002", "Value"));
				bGain = short.Parse(mVsxDoc.GetParameterAttributeValue("General", "0x5A0003", "Value"));
				colCode = (ColorType)short.Parse(mVsxDoc.GetParameterAttributeValue("General", "0x5D0009", "Value"));
			}
			catch (Exception) { }


			// Defaults cover the full byte range, but they are only used when the overlay is
			// active.
			byte hStart = 0, hEnd = 255, sStart = 0, sEnd = 255;


			if (_overlayColor > 0)
			{
				try
				{
					uint param_offset = 0;
					
					// Each overlay colour has a block of four parameters 0x10000 apart; for colour
					// 3 the offset 131072 moves the hue-start address from 0x400001 to 0x420001.
					// Values outside 1-4 keep offset 0 and use the block of colour 1.
					uint Hstart_addr = 4194305;
					uint Hend_addr = 4194306;
					uint Sstart_addr = 4194307;
					uint Send_addr = 4194308;
					switch (_overlayColor)
					{
						case 1:
							param_offset = 0;
							break;
						case 2:
							param_offset = 65536;
							break;
						case 3:
							param_offset = 131072;
							break;
						case 4:
							param_offset = 196608;
							break;
                    }
					Hstart_addr += param_offset;
					Hend_addr += param_offset;
					Sstart_addr += param_offset;
					Send_addr += param_offset;

					// Stored limits are doubled into the byte scale used by CalculateOverlay; sEnd
					// of 254 is raised to 255 so fully saturated pixels can still match.
					hStart = (byte)(byte.Parse(mVsxDoc.GetParameterAttributeValue("General", "0x" + Hstart_addr.ToString("X"), "Value"))*2);
					hEnd = (byte)(byte.Parse(mVsxDoc.GetParameterAttributeValue("General", "0x" + Hend_addr.ToString("X"), "Value"))*2);
					sStart = (byte)(byte.Parse(mVsxDoc.GetParameterAttributeValue("General", "0x" + Sstart_addr.ToString("X"), "Value"))*2);
					sEnd = (byte)(byte.Parse(mVsxDoc.GetParameterAttributeValue("General", "0x" + Send_addr.ToString("X"), "Value"))*2);
					if (sEnd == 254) sEnd = 255;
				}
				catch (Exception) { }

				// The loop reads the debayered data as 3-byte pixels with blue at i, green at i+1
				// and red at i+2.
				var rgbBuffer = ImageFormats.ImageToByteArray(ImageFormats.CreateBayerImage(bayerBuffer, offset, width, height));
				for (var i = 0; i < rgbBuffer.Length; i += 3)
				{
					if (colCode == ColorType.RGGB)
					{
						var hlp = rgbBuffer[i + 2];
						rgbBuffer[i + 2] = rgbBuffer[i];
						rgbBuffer[i] = hlp;
					}

					// In-range pixels are painted magenta and overexposed pixels cyan, matching
					// the two legend labels that ShowHideLegend toggles; other pixels only get the
					// gains applied.
					var overlay = CalculateOverlay(rgbBuffer[i + 2], rgbBuffer[i + 1], rgbBuffer[i], rGain, gGain, bGain, hStart, hEnd, sStart, sEnd);
					if (overlay == 1)
					{
						rgbBuffer[i + 2] = 255;
						rgbBuffer[i + 1] = 0;
						rgbBuffer[i] = 255;
					}
					else if (overlay == 255)
					{
						rgbBuffer[i + 2] = 0;
						rgbBuffer[i + 1] = 255;
						rgbBuffer[i] = 255;
					}
					else
					{
						rgbBuffer[i + 2] = (byte)(rgbBuffer[i + 2] * rGain / 256);
						rgbBuffer[i + 1] = (byte)(rgbBuffer[i + 1] * gGain / 256);
						rgbBuffer[i] = (byte)(rgbBuffer[i] * bGain / 256);
					}
				}
				return rgbBuffer;
			}

			// Without an overlay, gains and channel order are applied by the image helper instead
			// of the loop above.
			return ImageFormats.ImageToByteArray(ImageFormats.CreateColorWeightedBayerImage(bayerBuffer, offset, width, height, rGain, gGain, bGain, colCode == ColorType.RGGB));
		}

		float[] GetTransformationMatrix(PxV_Sensor.ImageResolution resolution)
		{
			// Six floats with index 0 as the horizontal and index 4 as the vertical factor; full
			// resolution keeps the identity values. The vertical factor is 2 for fullHhalfV, and
			// the horizontal factor is 2 for halfHfullV, so each factor follows the axis that
			// UndoHorizontalScaling and UndoVerticalScaling divide.
			var gMatrix = new float[] { 1.0f, 0.0f, 0.0f, 0.0f, 1.0f, 0.0f };

			switch (resolution)
			{
				case Communication.PxV_Sensor.ImageResolution.fullHhalfV:
					gMatrix[4] = 2.0f;
					break;
				case Communication.PxV_Sensor.ImageResolution.half:
					gMatrix[0] = 2.0f;
					gMatrix[4] = 2.0f;
					break;
				case Communication.PxV_Sensor.ImageResolution.halfHfullV:
					gMatrix[0] = 2.0f;
					break;
				case Communication.PxV_Sensor.ImageResolution.quarter:
					gMatrix[0] = 4.0f;
					gMatrix[4] = 4.0f;
					break;
			}

			return gMatrix;
		}

		private ImageTypeVSX GetVsxImageType(ImageTypePCV pcvType)
		{
			switch (pcvType)
			{
				case ImageTypePCV.sw8bit:
					return ImageTypeVSX.sw8bit;
				case ImageTypePCV.rgbcolor:
					return ImageTypeVSX.rgb24bit;
				case ImageTypePCV.bayer8bit:
					// Bayer frames are sent as 24-bit colour because CalculateImage replaces them
					// with debayered data.
					return ImageTypeVSX.rgb24bit; //debayered to 24bit
				case ImageTypePCV.standardfile:
					return ImageTypeVSX.standardfile;
			}
			return ImageTypeVSX.sw8bit;
		}

		private byte[] CreateOutputImageBuffer(ushort inputWidth, ushort inputHeight, ImageTypePCV type, int inputBufferLength)
		{
			// Sizes use the scaled output dimensions, e.g. an sw8bit frame of 320x240 gives 76800
			// + 44 = 76844 bytes. 8-bit and RGB payloads may be shorter than the pixel count but
			// not longer, while Bayer payloads must match it exactly.
			long pixelCount = (long)inputWidth * inputHeight;
			long payloadLength = (long)inputBufferLength - PcvHeaderLength;
			switch (type)
			{
				case ImageTypePCV.sw8bit:
					if (payloadLength > pixelCount)
						throw new SensorException(SensorErrors.IMG_RES_ERR, "Image data does not match image size.");
					return new byte[pixelCount + VsxHeaderLength];
				case ImageTypePCV.rgbcolor:
					if (payloadLength > pixelCount * 3)
						throw new SensorException(SensorErrors.IMG_RES_ERR, "Image data does not match image size.");
					return new byte[pixelCount * 3 + VsxHeaderLength];
				case ImageTypePCV.bayer8bit:
					if (payloadLength != pixelCount)
						throw new SensorException(SensorErrors.IMG_RES_ERR, "Image data does not match image size.");
					// Four bytes per pixel leave room for the debayered data followed by the raw
					// Bayer payload, which CalculateImage copies in that order.
					return new byte[pixelCount * 4 + VsxHeaderLength];
				case ImageTypePCV.standardfile:
					return new byte[inputBufferLength - PcvHeaderLength + VsxHeaderLength];
				default:
					throw new SensorException(SensorErrors.IMG_RES_ERR, "Unknown image type: " + type.ToString());
			}
		}

		private ushort UndoHorizontalScaling(ushort w, PxV_Sensor.ImageResolution imageResolution)
		{
			switch (imageResolution)
			{
				case PxV_Sensor.ImageResolution.full:
				case PxV_Sensor.ImageResolution.fullHhalfV:
					return w;
				case PxV_Sensor.ImageResolution.halfHfullV:
				case PxV_Sensor.ImageResolution.half:
					// For example, an input width of 640 becomes 320 at half resolution and 160 at
					// quarter resolution.
					return (ushort)(w / 2);
				case PxV_Sensor.ImageResolution.quarter:
					return (ushort)(w / 4);
				default:
					throw new SensorException(SensorErrors.IMG_RES_ERR, "Unsupported image resolution: " + imageResolution.ToString());
			}
		}

		private ushort UndoVerticalScaling(ushort h, PxV_Sensor.ImageResolution imageResolution)
		{
			switch (imageResolution)
			{
				case PxV_Sensor.ImageResolution.full:
				case PxV_Sensor.ImageResolution.halfHfullV:
					return h;
				case PxV_Sensor.ImageResolution.fullHhalfV:
				case PxV_Sensor.ImageResolution.half:
					return (ushort)(h / 2);
				case PxV_Sensor.ImageResolution.quarter:
					return (ushort)(h / 4);
				default:
					throw new SensorException(SensorErrors.IMG_RES_ERR, "Unsupported image resolution: " + imageResolution.ToString());
			}
		}

        private void ShowCenterCross(byte[] pcvImgBuffer, int currentResolution)
        {
			ushort inputWidth = BitConverter.ToUInt16(pcvImgBuffer, 6);
			ushort inputHeight = BitConverter.ToUInt16(pcvImgBuffer, 8);
			// Turning the cross off sends a single Clear for the shared "Cross" id.
			if (!_showCenterCross)
			{
				string noCross = "<DRAW Id=\"Cross\" Time=\"0\" Type=\"Clear\" UserLevel=\"RRRRR\" />";
				var drawMsg = System.Text.Encoding.Default.GetBytes(noCross);
				SendMessageToLayer(new VsxMessage(VsxMessage.VSX_MSG_TYPE.GENERAL_REPLY, drawMsg));
				return;
			}
			var resolution = (Communication.PxV_Sensor.ImageResolution)(byte)currentResolution;
			// Centre point in output coordinates; with an input width of 640 at full resolution
			// the centre x is 320, so the horizontal bar spans x 300-340 and y from centre-1 to
			// centre+1.
			var width = (ushort)(UndoHorizontalScaling(inputWidth, resolution)/2);
			var height = (ushort)(UndoVerticalScaling(inputHeight, resolution)/2);
			string crossH = $"<DRAW Id = \"Cross\" Time = \"0\" Type = \"Quad\" Value = \"{width - 20},{height - 1};{width + 20},{height - 1};{width + 20},{height + 1};{width - 20},{height + 1}\" Color = \"lime\" FillColor = \"lime\" UserLevel = \"RRRRR\" />";
			byte[] drawMsgH = System.Text.Encoding.Default.GetBytes(crossH);
			SendMessageToLayer(new VsxMessage(VsxMessage.VSX_MSG_TYPE.GENERAL_REPLY, drawMsgH));
			string crossV = $"<DRAW Id = \"Cross\" Time = \"0\" Type = \"Quad\" Value = \"{width-1},{height - 20};{width-1},{height+20};{width+1},{height + 20};{width+1},{height-20}\" Color = \"lime\" FillColor = \"lime\" UserLevel = \"RRRRR\" />";
			byte[] drawMsgV = System.Text.Encoding.Default.GetBytes(crossV);
			SendMessageToLayer(new VsxMessage(VsxMessage.VSX_MSG_TYPE.GENERAL_REPLY, drawMsgV));
		}

		private void CalculateImage(byte[] pcv_img_buffer, int currentResolution)
        {
			// Returns quietly when nothing is cached, which makes the refresh commands harmless
			// before the first frame.
			if (pcv_img_buffer == null || currentResolution == -1) return;
			// The buffer is cached before validation, so it is kept even if the checks below
			// throw.
			_currentImageBuffer = pcv_img_buffer;
			_currentImageResolution = currentResolution;

			var resolution = (Communication.PxV_Sensor.ImageResolution)(byte)currentResolution;


			#region check for valid img

			if(pcv_img_buffer.Length < PcvHeaderLength || pcv_img_buffer[1] != (byte)PxV_Sensor.Commands.CMD_SENDIMAGE)
			{
				throw new Exception("Corrupt Imagedata.");
			}

			#endregion
			ushort inputWidth = BitConverter.ToUInt16(pcv_img_buffer, 6);
			ushort inputHeight = BitConverter.ToUInt16(pcv_img_buffer, 8);

			ushort outputWidth = UndoHorizontalScaling(inputWidth, resolution);
			ushort outputHeight = UndoVerticalScaling(inputHeight, resolution);

			// The mask keeps bits 15, 1 and 0, so 0x8001 stays Bayer while a value such as 0x0101
			// is treated as sw8bit.
			var pcvImageType = (ImageTypePCV)(BitConverter.ToUInt16(pcv_img_buffer, 10) & 0x8003);

            if (mSensor.SensorType != SensorEnum.SMARTRUNNER_DETECTOR && mSensor.SensorType != SensorEnum.SMARTRUNNER_MATCHER && mSensor.SensorType != SensorEnum.SMARTRUNNER_MATCHER_PLUS && mSensor.SensorType != SensorEnum.SMARTRUNNER_MATCHER_MULTI
				&& mSensor.SensorType != SensorEnum.SMARTRUNNER)
            {
				if (pcvImageType == ImageTypePCV.sw8bit)
				{
					// Reversing a row-major 8-bit frame rotates it by 180 degrees. The clone keeps
					// the cached buffer unreversed, so repeated refreshes do not flip it back and
					// forth.
					pcv_img_buffer = (byte[])pcv_img_buffer.Clone();
					Array.Reverse(pcv_img_buffer, PcvHeaderLength, pcv_img_buffer.Length - PcvHeaderLength);
				}
			}

			var outputBuffer = CreateOutputImageBuffer(outputWidth, outputHeight, pcvImageType, pcv_img_buffer.Length);

			Array.Copy(BitConverter.GetBytes((ushort)GetVsxImageType(pcvImageType)), 0, outputBuffer, 0, 2);
			Array.Copy(BitConverter.GetBytes(outputWidth), 0, outputBuffer, 2, 2);
			Array.Copy(BitConverter.GetBytes(outputHeight), 0, outputBuffer, 4, 2);
			// Bytes 6-15 of the output header are left zero.
			Array.Copy(BitConverter.GetBytes((uint)_mFrameCounter++), 0, outputBuffer, 16, 4);

			var gMatrix = GetTransformationMatrix(resolution);

			for(int i = 0; i < 6; i++)
			{
				Array.Copy(BitConverter.GetBytes(gMatrix[i]), 0, outputBuffer, 20 + 4 * i, 4);
			}

			var index = VsxHeaderLength;

			if (pcvImageType == ImageTypePCV.bayer8bit)
			{
				var debayeredBuffer = Debayer(pcv_img_buffer, PcvHeaderLength, outputWidth, outputHeight);
				Array.Copy(debayeredBuffer, 0, outputBuffer, index, debayeredBuffer.Length);
				index += debayeredBuffer.Length;
			}

			// Runs for every type, so Bayer frames carry the raw data after the debayered data.
			Array.Copy(pcv_img_buffer, PcvHeaderLength, outputBuffer, index, pcv_img_buffer.Length - PcvHeaderLength);
			index += pcv_img_buffer.Length - PcvHeaderLength;


			if (_showCenterCross)
            {
				// Cross messages are sent before the image message.
				ShowCenterCross(pcv_img_buffer, currentResolution);
			}

			SendMessageToLayer(new VsxMessage(VsxMessage.VSX_MSG_TYPE.DO_IMAGE, outputBuffer));
		}

		private byte CalculateOverlay(byte r,byte g, byte b, short rFactor, short gFactor, short bFactor, byte hStart, byte hEnd, byte sStart, byte sEnd)
        {
			byte result = 1; // 1 if in hsv range, else 0
			// Any channel at 255 counts as overexposed before gains are applied.
			if (255 == r || 255 == g || 255 == b)
			{
				return 255; // overexposed
			}
			// gain compensation
			r = (byte)(r * rFactor / 256);
			g = (byte)(g * gFactor / 256);
			b = (byte)(b * bFactor / 256);
			//RGB to Hue Saturation Value (HSV)
			var min = r; 
			if (g < min)
			{
				min = g;
			}
			if (b < min)
			{
				min = b;
			}
			// Value is the channel mean, not the maximum; for r=200, g=100, b=100 it is 133, and
			// saturation is 255 - 25500/133 = 64.
			var val = (byte)((r + g + b)/3); 
			byte sat;
			if (val != 0)
			{
				sat = (byte)(255 - (255 * min / val));
			}
		
			else
			{
				sat = 0;
			}
			
			// Both terms fit in a short, since 97*255 and 112*255 are at most 28560 in size; for
			// r=200, g=100, b=100 the difference is 0, so the hue is 0.
			var hueDif = (short)(97 * (g - b));
			var hueDiv = (short)(112 * r - 56 * (b + g));
			var hue = (byte)((40.74366543152521) * Math.Atan2(hueDif, hueDiv));

			if (!InRange(hue, hStart, hEnd)) result = 0;
			if (!InRange(sat, sStart, sEnd)) result = 0;
			return result;
		}

		private bool InRange(byte value, byte start, byte end)
		{
			// When end is not above start, the range wraps around, e.g. 240-20 matches 250 and 10;
			// when start equals end, every value matches.
			if (end > start)
			{
				if (value > end) return false;
				if (value < start) return false;
				return true;
			}
			if(value >= start) return true;
			if (value <= end) return true;
			return false;
		}

		private void ShowHideLegend(bool show)
		{
			XmlDocument doc = mVsxDoc.GetParameter("Toolbar", "LegendLabelMagenta");
			XmlNode node1 = doc.SelectSingleNode("//PARAMETER");
			// Sets the ControlState of both legend labels and sends each one as a separate data
			// reply.
			node1.Attributes[Attributes.ControlState.ToString()].Value = show ? "1" : "0";
			SendMessageToLayer(XmlMessageFactory.GetSingleDataReply(doc.InnerXml));

			doc = mVsxDoc.GetParameter("Toolbar", "LegendLabelCyan");
			node1 = doc.SelectSingleNode("//PARAMETER");
			node1.Attributes[Attributes.ControlState.ToString()].Value = show ? "1" : "0";
			SendMessageToLayer(XmlMessageFactory.GetSingleDataReply(doc.InnerXml));
		}

		public override void DestroyProcessor()
		{
		}
		#endregion

	}
}
