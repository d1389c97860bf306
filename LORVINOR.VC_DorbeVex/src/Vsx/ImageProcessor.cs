/*
 * Handles image requests from the layer and turns sensor or file images into VSX image messages.
 * Parse first applies the request's parameters, acknowledges it, and then dispatches on the first
 * control: register writes, overlay changes, loading a file, or fetching an image from the sensor.
 * CalculateImage checks the PCV buffer, whose 12-byte header has 0xE0 at byte 1 and width, height
 * and type at offsets 6, 8 and 10. It then builds a 44-byte VSX header, adds pixel data (debayered
 * for Bayer input), and sends the result. The last buffer and resolution are cached, so
 * OverlayColor and RefreshOverlay can render the same image again with new overlay settings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.XPath;

using LORVINOR.Foundation.Protocol.Xml;
using LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.VC_DorbeVex.Communication;
using System.Drawing;
using System.Drawing.Imaging;
using LORVINOR.Types;
using System.Globalization;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    internal sealed class ImageProcessor : XmlProcessor
    {
        /// <summary>
        /// Type codes read from offset 10 of a PCV header after masking with 0x8003; that mask
        /// keeps bit 15 and the two low bits, so bayer8bit (0x8001) survives it.
        /// </summary>
        private enum ImageTypePCV : ushort
        {
            sw8bit        = 1,
            rgbcolor      = 3,
            bayer8bit     = 32769,
            standardfile  = 2,
        }

        /// <summary>
        /// Type codes written into bytes 0-1 of the VSX header.
        /// </summary>
        private enum ImageTypeVSX : ushort
        {
            sw8bit        = 1,
            sw16bit       = 2,
            sw32bit       = 3,
            bayer8bit     = 4,
            rgb24bit      = 5,
            standardfile  = 256
        }

        /// <summary>
        /// Written as a uint into header bytes 16-19 and incremented once per rendered image; as a
        /// ushort it wraps to 0 after 65535 in an unchecked context.
        /// </summary>
        private ushort _mFrameCounter = 0;
        internal static ImageProcessor Instance = new ImageProcessor();

        private const int VsxHeaderLength = 44;
        private const int PcvHeaderLength = 12;

        /// <summary>
        /// Cloned copy of the last PCV buffer given to CalculateImage, or the buffer built by
        /// LoadImage; null until one of them runs.
        /// </summary>
        private byte[]      _currentImageBuffer  = null;
        /// <summary>
        /// A value of -1 means no image yet, and CalculateImage returns at once in that case.
        /// </summary>
        private int         _currentImageResolution = -1;
        /// <summary>
        /// A value of 0 turns the overlay off; 1 to 4 select which block of hue/saturation
        /// parameters Debayer reads.
        /// </summary>
        private int         _overlayColor        = 0;

        public override void Parse(byte[] buffer)
        {
            uint[]      addresses;
            uint[]      data;
            
            Stream      stream  = new MemoryStream(buffer);
            XmlDocument xmlDoc  = new XmlDocument();
            
            xmlDoc.Load(stream);
            XPathNavigator      navigator         = xmlDoc.CreateNavigator();
            SortedList<string, string> controlList  = GetControlsFromXml(navigator, true, true);


            // Parameters are applied before the empty check, so every control in the request
            // reaches the document even though only the first one is dispatched below.
            XmlProcessor.mVsxDoc.UpdateParameterFromDocument(controlList, out addresses, out data);

            // An empty control list gets no reply at all.
            if (controlList.Count == 0) return;

            // SortedList orders keys, so the dispatched control is the first in key order, not in
            // document order.
            string controlname = controlList.Keys[0];
            string controlvalue = controlList.Values[0];

            // The key prefix is compared case-insensitively, so "0xe0..." and "0XE0..." both count
            // as register controls.
            if (controlname.ToUpper(CultureInfo.InvariantCulture).StartsWith("0XE0"))
            {
                XmlProcessor.mVsxDoc.UpdateControls(controlList);
                SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.GENERIC.ToString(), Modifiers.DATA.ToString()));
            }
            else if (controlname == "OverlayColor")
            {
                SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.GENERIC.ToString(), Modifiers.DATA.ToString()));
                // A value that isn't a number falls back to 0, which turns the overlay off and
                // hides the legend.
                if (!int.TryParse(controlvalue, out _overlayColor))
                    _overlayColor = 0;
                // Renders the cached image again with the new overlay; nothing happens if no image
                // has been cached yet.
                CalculateImage(_currentImageBuffer, _currentImageResolution);
                ShowHideLegend(_overlayColor != 0);
            }
            else if(controlname == "RefreshOverlay")
            {
                SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.GENERIC.ToString(), Modifiers.DATA.ToString()));
                CalculateImage(_currentImageBuffer, _currentImageResolution);
            }
            else if (controlname == "LoadImage")
            {
                // Any failure while loading is swallowed, and in that case no reply is sent
                // because the reply comes after the conversion.
                try
                {
                    using (System.Drawing.Image image = System.Drawing.Image.FromFile(controlvalue))
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            // Re-encoding as BMP lets any format Image.FromFile can read travel as
                            // a standardfile payload.
                            image.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                            byte[] bmp = ms.ToArray();
                            byte[] pcv = new byte[PcvHeaderLength + bmp.Length];
                            // 0xE0 at byte 1 is the marker CalculateImage checks; the other header
                            // bytes stay zero.
                            pcv[1] = 0xE0;
                            // BitConverter uses host byte order, and CalculateImage reads these
                            // fields with BitConverter too.
                            Array.Copy(BitConverter.GetBytes((ushort)image.Width), 0, pcv, 6 + 0, 2);
                            Array.Copy(BitConverter.GetBytes((ushort)image.Height), 0, pcv, 6 + 2, 2);
                            Array.Copy(BitConverter.GetBytes((ushort)ImageTypePCV.standardfile), 0, pcv, 6 + 4, 2);
                            Array.Copy(bmp, 0, pcv, PcvHeaderLength, bmp.Length);
                            _currentImageBuffer = pcv;
                            // The file is only cached here; it is shown on the next OverlayColor
                            // or RefreshOverlay request.
                            _currentImageResolution = 0;
                        }
                    }
                    SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.GENERIC.ToString(), Modifiers.DATA.ToString()));
                }
                catch (Exception)
                {
                }
                
            }
            else if (controlname == "GetImage")
            {
                SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.GENERIC.ToString(), Modifiers.DATA.ToString()));
                
                byte[] currentResolution = XmlProcessor.mVsxDoc.GetParameterValueFromDocument(0xE000u);
                int resolution = 0;
                if (currentResolution != null)
                {
                    // Only the low 7 bits of the first byte are used, so 0x82 gives resolution 2.
                    resolution = currentResolution[0] & 0x7F;
                        //In fact it is a word
                }

                // The raw parameter bytes are passed on unchanged, and they can be null if
                // parameter 0xE000 is missing.
                byte[] pcv_img_buffer = XmlProcessor.mSensor.GetImage(currentResolution);

                if (pcv_img_buffer == null)
                {
                    // On failure the previously cached image stays in place and nothing is
                    // rendered.
                    SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.ERROR, "Image-Download", "ImageProcessor.cs", 28, "Image download failed."));
                    return;
                }
                CalculateImage(pcv_img_buffer, resolution);
            }
        }

        // Take 8-bit bayer image, convert to 24 bit.
        private byte[] Debayer(byte[] bayerBuffer, int offset, int width, int height)
        {
            //Temperature of current spectral curve
            // (nothing) 256 = 1
            // (warm) 256-512 = 1-3
            // (cold) 256-128 = 1-0.5

            short overlayColorBlue = 256;
            // 256 is a factor of 1.0, because every channel is multiplied by the factor and
            // divided by 256.
            short overlayColorGreen = 256;
            short overlayColorRed = 256;
            try
            {
                // A parse failure stops the remaining reads, so later colours keep 256 while
                // earlier ones keep their parsed values.
                overlayColorRed = short.Parse(XmlProcessor.mVsxDoc.GetParameterAttributeValue("General", "0x5A0001", "Value"));
                overlayColorGreen = short.Parse(XmlProcessor.mVsxDoc.GetParameterAttributeValue("General", "0x5A0002", "Value"));
                overlayColorBlue = short.Parse(XmlProcessor.mVsxDoc.GetParameterAttributeValue("General", "0x5A0003", "Value"));
            }
            catch (Exception)
            {

            }
            // Defaults cover the full 0-255 range, so if the reads below fail, the hue and
            // saturation checks pass every pixel.
            byte overlayHueStart = 0;
            byte overlayHueEnd = 255;
            byte overlaySaturationStart = 0;
            byte overlaySaturationEnd = 255;
            if (this._overlayColor > 0)
            {
                try
                {
                    // Each overlay colour has its own block 0x10000 apart. For example, colour 3
                    // reads hue start from 0x420001; values above 4 fall back to colour 1's block.
                    int colorOffset = 0;
                    int startAddressHue = 0x400001;
                    int endAddressHue = 0x400002;
                    int startAddressSat = 0x400003;
                    int endAddressSat = 0x400004;
                    switch (this._overlayColor)
                    {
                        case 1: colorOffset = 0x00000; break;
                        case 2: colorOffset = 0x10000; break;
                        case 3: colorOffset = 0x20000; break;
                        case 4: colorOffset = 0x30000; break;
                    }
                    startAddressHue += colorOffset;
                    endAddressHue += colorOffset;
                    startAddressSat += colorOffset;
                    endAddressSat += colorOffset;

                    // Parameter values are doubled into the 0-255 scale, for example 90 becomes
                    // 180.
                    overlayHueStart = (byte)(byte.Parse(XmlProcessor.mVsxDoc.GetParameterAttributeValue("General", "0x" + startAddressHue.ToString("X"), "Value")) * 2);
                    overlayHueEnd = (byte)(byte.Parse(XmlProcessor.mVsxDoc.GetParameterAttributeValue("General", "0x" + endAddressHue.ToString("X"), "Value")) * 2);
                    overlaySaturationStart = (byte)(byte.Parse(XmlProcessor.mVsxDoc.GetParameterAttributeValue("General", "0x" + startAddressSat.ToString("X"), "Value")) * 2);
                    overlaySaturationEnd = (byte)(byte.Parse(XmlProcessor.mVsxDoc.GetParameterAttributeValue("General", "0x" + endAddressSat.ToString("X"), "Value")) * 2);
                    // 127 doubled is 254, so this lets a maximum setting also include saturation
                    // 255.
                    if (overlaySaturationEnd == 254) overlaySaturationEnd = 255;
                }
                catch (Exception)
                {
                }

                // The code reads each pixel as three bytes in B, G, R order.
                byte[] buffer = ImageFormats.ImageToByteArray(ImageFormats.CreateBayerImage(bayerBuffer, offset, width, height));
                for (int i = 0; i < buffer.Length; i += 3)
                {
                    // Mask 1 (hue and saturation both in range) paints the pixel magenta, and mask
                    // 255 (some channel already at 255) paints it cyan; these match the two legend
                    // labels.
                    byte mask = CalculateOverlay(buffer[i + 2], buffer[i + 1], buffer[i + 0], overlayColorRed, overlayColorGreen, overlayColorBlue,
                        overlayHueStart, overlayHueEnd, overlaySaturationStart, overlaySaturationEnd);
                    if (mask == 1)
                    {
                        buffer[i + 2] = 255; //R
                        buffer[i + 1] = 0; //G
                        buffer[i + 0] = 255; //B
                    }
                    else if (mask == 255)
                    {
                        buffer[i + 2] = 0;
                        buffer[i + 1] = 255;
                        buffer[i + 0] = 255;
                    }
                    else
                    {
                        // Pixels outside the overlay are only colour-weighted; for example, red
                        // 200 with factor 128 becomes 200*128/256 = 100.
                        buffer[i + 2] = (byte)((buffer[i + 2] * overlayColorRed) / 256);
                        buffer[i + 1] = (byte)((buffer[i + 1] * overlayColorGreen) / 256);
                        buffer[i + 0] = (byte)((buffer[i + 0] * overlayColorBlue) / 256);
                    }
                }
                return buffer;
            }
            else
            return ImageFormats.ImageToByteArray(ImageFormats.CreateColorWeightedBayerImage(bayerBuffer, offset, width, height, (int)overlayColorRed, (int)overlayColorGreen, (int)overlayColorBlue));
        }
        
        /// <summary>
        /// Builds a 2x3 affine matrix stored row by row. Entries 0 and 4 hold the horizontal and
        /// vertical factors, so quarter gives {4,0,0,0,4,0}; it is written into header bytes 20-43.
        /// </summary>
        private float[] GetTransformationMatrix(PxV_Sensor.ImageResolution resolution){
			float[] tmp = new float[6];
			
		    tmp[0]= 1;
		    tmp[1]= 0; 
		    tmp[2]= 0;
		    
		    tmp[3]= 0; 
		    tmp[4]= 1;
		    tmp[5]= 0; 
		
			// full, and any resolution not listed here, keep the identity matrix.
			switch (resolution)
			{
					case PxV_Sensor.ImageResolution.fullHhalfV:{
					    tmp[4]=2;
					    break;
					}
					case PxV_Sensor.ImageResolution.half:
					{
					    tmp[0]=2; 
					    tmp[4]=2;
					    break;
					}
					case PxV_Sensor.ImageResolution.halfHfullV:{
					    tmp[0]=2; 
					    break;
					}
					case PxV_Sensor.ImageResolution.quarter:{
						tmp[0] = 4;
						tmp[4] = 4;
						break;
					}
			}
			return tmp;
		}
		
		/// <summary>
		/// Both colour and Bayer input come out as 24-bit RGB, because Debayer expands Bayer data;
		/// unknown types are reported as 8-bit grayscale.
		/// </summary>
		private ImageTypeVSX GetVsxImageType(ImageTypePCV pcvType)
		{
			switch (pcvType)
			{
                case ImageTypePCV.rgbcolor:
                    return ImageTypeVSX.rgb24bit;
                case ImageTypePCV.bayer8bit:
                    return ImageTypeVSX.rgb24bit;
                case ImageTypePCV.sw8bit:
                    return ImageTypeVSX.sw8bit;
                case ImageTypePCV.standardfile:
                    return ImageTypeVSX.standardfile;
                default:
                    return ImageTypeVSX.sw8bit;
            }
        }

        /// <summary>
        /// Sizes the VSX buffer as the header plus the payload. Bayer needs 4 bytes per pixel: 3
        /// for the debayered RGB and 1 for the raw Bayer bytes, which CalculateImage writes in that
        /// order.
        /// </summary>
        private byte[] CreateOutputImageBuffer(ushort inputWidth, ushort inputHeight, ImageTypePCV type, int inputBufferLength)
        {
            switch (type)
            {
                case ImageTypePCV.rgbcolor:   return new byte[(inputWidth * inputHeight * 3) + VsxHeaderLength];
                case ImageTypePCV.sw8bit:     return new byte[(inputWidth * inputHeight) + VsxHeaderLength];
                // A standard file keeps its payload (the BMP bytes) unchanged, so its size comes
                // from the input length, not from width and height.
                case ImageTypePCV.standardfile: return new byte[(inputBufferLength - PcvHeaderLength) + VsxHeaderLength];
                case ImageTypePCV.bayer8bit:     return new byte[(inputWidth * inputHeight * 4) + VsxHeaderLength];
                default: throw new SensorException(SensorErrors.INVALID_PARAMETER, "Unknown image type: " + type.ToString());
            }
        }

        /// <summary>
        /// Divides the width from the PCV header by the horizontal factor, so quarter turns 640
        /// into 160; full and fullHhalfV keep it as it is.
        /// </summary>
        private ushort UndoHorizontalScaling(ushort w, PxV_Sensor.ImageResolution imageResolution)
        {
            switch (imageResolution)
            {
                case PxV_Sensor.ImageResolution.full:
                case PxV_Sensor.ImageResolution.fullHhalfV: return w;
                case PxV_Sensor.ImageResolution.halfHfullV:
                case PxV_Sensor.ImageResolution.half: return (ushort)(w / 2);
                case PxV_Sensor.ImageResolution.quarter: return (ushort)(w / 4);
            }
            // Any resolution outside the five cases throws, which aborts CalculateImage before any
            // message is sent.
            throw new SensorException(SensorErrors.INVALID_PARAMETER, "Unsupported image resolution: " + imageResolution.ToString());
        }

        /// <summary>
        /// Same as the horizontal case, except that fullHhalfV halves the height and halfHfullV
        /// keeps it.
        /// </summary>
        private ushort UndoVerticalScaling(ushort h, PxV_Sensor.ImageResolution imageResolution)
        {
            switch (imageResolution)
            {
                case PxV_Sensor.ImageResolution.full: return h;
                case PxV_Sensor.ImageResolution.halfHfullV: return h;
                case PxV_Sensor.ImageResolution.fullHhalfV:
                case PxV_Sensor.ImageResolution.half: return (ushort)(h / 2);
                case PxV_Sensor.ImageResolution.quarter: return (ushort)(h / 4);
            }
            throw new SensorException(SensorErrors.INVALID_PARAMETER, "Unsupported image resolution: " + imageResolution.ToString());
        }
        private void CalculateImage(byte[] pcv_img_buffer, int currentResolution)
        {
            // Calls made before any image exists, such as an early RefreshOverlay, do nothing.
            if (pcv_img_buffer == null || currentResolution == -1)
                return;
                
            // The cache holds a clone taken before the in-place reverse below. A re-render
            // therefore reverses a fresh copy and the cached image never flips back and forth.
            _currentImageBuffer = (byte[])pcv_img_buffer.Clone();
            _currentImageResolution = currentResolution;

            // The cast through byte keeps only the low 8 bits of the resolution value.
            PxV_Sensor.ImageResolution imageResolution = (PxV_Sensor.ImageResolution)(byte)currentResolution;
            
            // A buffer shorter than the 12-byte header, or without 0xE0 at byte 1, throws.
            if (pcv_img_buffer.Length < PcvHeaderLength || pcv_img_buffer[1] != 0xE0)
                throw new Exception("Corrupt Imagedata.");

            ushort width = BitConverter.ToUInt16(pcv_img_buffer, 6 + 0);
            ushort height = BitConverter.ToUInt16(pcv_img_buffer, 6 + 2);

            ushort imageWidth = UndoHorizontalScaling(width, imageResolution);
            ushort imageHeight = UndoVerticalScaling(height, imageResolution);

            ImageTypePCV imageType = (ImageTypePCV)(ushort)(BitConverter.ToUInt16(pcv_img_buffer, 6 + 4) & 0x8003);

            if (XmlProcessor.mSensor.SensorType != SensorEnum.SMARTRUNNER_DETECTOR 
            && XmlProcessor.mSensor.SensorType != SensorEnum.SMARTRUNNER_MATCHER 
            && XmlProcessor.mSensor.SensorType != SensorEnum.SMARTRUNNER_MATCHER_PLUS 
            && XmlProcessor.mSensor.SensorType != SensorEnum.SMARTRUNNER_MATCHER_MULTI
            && XmlProcessor.mSensor.SensorType != SensorEnum.SMARTRUNNER 
            && imageType == ImageTypePCV.sw8bit)
            {
                // Reversing the whole 8-bit payload in place turns a row-major image by 180
                // degrees.
                Array.Reverse(pcv_img_buffer, PcvHeaderLength, pcv_img_buffer.Length - PcvHeaderLength);
            }

            byte[] buffer = CreateOutputImageBuffer(imageWidth, imageHeight, imageType, pcv_img_buffer.Length);

            // Bytes 6-15 of the header are left as zero.
            Array.Copy(BitConverter.GetBytes((ushort)GetVsxImageType(imageType)), 0, buffer,  0, 2); // Type
            Array.Copy(BitConverter.GetBytes(imageWidth),	0, buffer,  2, 2); // Width
            Array.Copy(BitConverter.GetBytes(imageHeight),	0, buffer,  4, 2); // Height

            // The counter is read before it is incremented, so the first image carries frame
            // number 0.
            Array.Copy(BitConverter.GetBytes((uint)this._mFrameCounter++),	0, buffer, 16, 4); // Frame number

            float[] transformationMatrix = GetTransformationMatrix(imageResolution);

            for (int i = 0; i < 6; ++i)
            {
                // Each float takes 4 bytes, so the six entries fill bytes 20 to 43, up to the end
                // of the header.
                Array.Copy(BitConverter.GetBytes(transformationMatrix[i]), 0, buffer, 20 + (i * 4), 4);
            }

            int writeIndex = VsxHeaderLength;
            if (imageType == ImageTypePCV.bayer8bit)
            {
                // Debayer gets the divided width and height, not the raw header values.
                byte[] debayer = Debayer(pcv_img_buffer, PcvHeaderLength, imageWidth, imageHeight);
                Array.Copy(debayer, 0, buffer, writeIndex, debayer.Length);
                writeIndex += debayer.Length;
            }

            // The raw payload is appended for every type; for Bayer it follows the debayered RGB.
            Array.Copy(pcv_img_buffer, PcvHeaderLength, buffer, writeIndex, pcv_img_buffer.Length - PcvHeaderLength); // Create VSX image content
            writeIndex += pcv_img_buffer.Length - PcvHeaderLength;

            // For sensor types starting with "PCV", the "Quad" drawing is cleared and four black
            // 16-pixel strips are drawn along the left, top, right and bottom edges. They use the
            // undivided header width and height.
            if (TheSensor.Instance.Sensortype.StartsWith("PCV"))
            {
                byte[] dat = System.Text.Encoding.Default.GetBytes("<DRAW Id=\"Quad\" Time=\"0\" Type=\"Clear\" UserLevel=\"RRRRR\" />");
                SendMessageToLayer(new VsxMessage(VsxMessage.VSX_MSG_TYPE.DRAW, dat));
                dat = System.Text.Encoding.Default.GetBytes(string.Format("<DRAW Id = \"Quad\" Time = \"0\" Type = \"Quad\" Value = \"0,0;16,0;16,{0};0,{0}\" Color = \"#FF000000\" FillColor = \"#FF000000\" UserLevel = \"RRRRR\" />", height.ToString()));
                SendMessageToLayer(new VsxMessage(VsxMessage.VSX_MSG_TYPE.DRAW, dat));
                dat = System.Text.Encoding.Default.GetBytes(string.Format("<DRAW Id = \"Quad\" Time = \"0\" Type = \"Quad\" Value = \"0,0;{0},0;{0},16;0,16\" Color = \"#FF000000\" FillColor = \"#FF000000\" UserLevel = \"RRRRR\" />", width.ToString()));
                SendMessageToLayer(new VsxMessage(VsxMessage.VSX_MSG_TYPE.DRAW, dat));
                dat = System.Text.Encoding.Default.GetBytes(string.Format("<DRAW Id = \"Quad\" Time = \"0\" Type = \"Quad\" Value = \"{0},0;{1},0;{1},{2};{0},{2}\" Color = \"#FF000000\" FillColor = \"#FF000000\" UserLevel = \"RRRRR\" />", (width - 16).ToString(), width.ToString(), height.ToString()));
                SendMessageToLayer(new VsxMessage(VsxMessage.VSX_MSG_TYPE.DRAW, dat));
                dat = System.Text.Encoding.Default.GetBytes(string.Format("<DRAW Id = \"Quad\" Time = \"0\" Type = \"Quad\" Value = \"0,{0};{1},{0};{1},{2};0,{2}\" Color = \"#FF000000\" FillColor = \"#FF000000\" UserLevel = \"RRRRR\" />", (height - 16).ToString(), width.ToString(), height.ToString()));
                SendMessageToLayer(new VsxMessage(VsxMessage.VSX_MSG_TYPE.DRAW, dat));
                
            }

            // The image is sent after the draw messages.
            SendMessageToLayer(new VsxMessage(VsxMessage.VSX_MSG_TYPE.IMAGE, buffer as byte[]));
        }

        
        /// <summary>
        /// Returns 255 if any input channel is already 255, 1 if the colour-weighted pixel's hue
        /// and saturation both fall within the given ranges, and 0 otherwise.
        /// </summary>
        private byte CalculateOverlay(byte r, byte g, byte b, short rFactor, short gFactor, short bFactor, byte hStart, byte hEnd, byte sStart, byte sEnd)
        {
            byte hue;
            byte value;
            byte mask = 1;
            ushort minValue;

            if (255 == r || 255 == g || 255 == b)
            {
                return 255;
            }

            //Apply legend color
            r = (byte)(r * rFactor / 256);
            // The channels are weighted the same way as the non-overlay pixels, so the ranges are
            // tested against the displayed colour.
            g = (byte)(g * gFactor / 256);
            b = (byte)(b * bFactor / 256);


            // Get min value
            minValue = r;
            if (g < minValue)
            {
                minValue = g;
            }
            if (b < minValue)
            {
                minValue = b;
            }

            //Get intensity
            value = (byte)((r + g + b) / 3);

            //Get Saturation;
            byte saturation;
            // Saturation is 255 minus 255*min/mean. For example, r=200, g=100, b=0 gives mean 100
            // and min 0, so 255; an equal grey gives 0.
            if (value != 0)
            {
                saturation = (byte)(255 - (255 * minValue / value));
            }
            else
            {
                saturation = 0;
            }

            //Get Hue
            short xx = (short)(97 * (g - b)) ;
            // Both terms fit in a short: 97*255 = 24735 and 56*510 = 28560.
            short yy = (short)((112 * r) - (56 * (b + g)));

            // Atan2 in radians is scaled by 128/pi onto a 256-step wheel. Pure red (xx 0, yy
            // positive) gives 0; pure green 200 gives xx 19400 and yy -11200, about 2.094 rad, so
            // 85.
            hue = (byte)((256) / 2 / Math.PI * Math.Atan2(xx, yy));

            //Check if hue and saturation are between start and end

            if (!InRange(hue, hStart, hEnd))
            {
                mask = 0;
            }
            if (!InRange(saturation, sStart, sEnd))
            {
                mask = 0;
            }

        return mask;
        }

        /// <summary>
        /// Inclusive range test that can wrap past 255. With start 250 and end 5, both 252 and 3
        /// are in while 100 is out; if start equals end, the else branch accepts every value.
        /// </summary>
        private bool InRange(byte value, byte start, byte end)
        {
         
                if (end > start)//id est: 0-255
                {
                    if (value > end) return false;
                    if (value < start) return false;
                    return true;
                }
                else //id est 255-5
                {
                    if (value >= start) return true;
                    if (value <= end) return true;
                    return false;
                }
                
        }

        /// <summary>
        /// Sets the VIEWABLE attribute of both legend parameters to "1" or "0" and sends each as
        /// its own data reply.
        /// </summary>
        private void ShowHideLegend(bool show)
        {
            XmlDocument doc = XmlProcessor.mVsxDoc.GetParameter("Toolbar", "LegendLabelMagenta");
            XmlNode node = doc.SelectSingleNode("//PARAMETER");
            node.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.VIEWABLE.ToString()].Value = show ? "1" : "0";
            SendMessageToLayer(XmlMessageFactory.GetSingleDataReply(doc.InnerXml));
            doc = XmlProcessor.mVsxDoc.GetParameter("Toolbar", "LegendLabelCyan");
            node = doc.SelectSingleNode("//PARAMETER");
            node.Attributes[LORVINOR.Foundation.Protocol.Xml.Vsx.Attributes.VIEWABLE.ToString()].Value = show ? "1" : "0";
            SendMessageToLayer(XmlMessageFactory.GetSingleDataReply(doc.InnerXml));
        }

        /// <summary>
        /// Keeps no resources, so there is nothing to release.
        /// </summary>
        public override void DestroyProcessor()
        {
        }
    }
}
