/*
 * Builds image payloads by hand and checks the parsed header fields, the pixel bytes, and the
 * System.Drawing bitmaps made from them. Each grey value must come back as the red channel of its
 * pixel. The tests cover a type-2 image round trip through GenerateData, a Mono8 image whose row
 * length is no multiple of four, and a type-9 region image whose transform may only scale.
 */
using System;
using System.Drawing;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part005
{
    /// <summary>
    /// The image message's header (type code 2), the scaled region image (type code 9), and the
    /// bitmaps built from them with System.Drawing.
    /// </summary>
    public class ImageMessageTests
    {
        /// <summary>
        /// Twelve bytes, read as 4 × 3 by most tests and as 6 × 2 in the ImageData2 test.
        /// </summary>
        private static readonly byte[] Pixels = { 0, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100, 110 };  // 4 x 3, 8 bit

        /// <summary>
        /// Row-major lookup: with width 4, pixel (1, 2) is Pixels[9], which is 90. Only the red
        /// channel is compared.
        /// </summary>
        private static void AssertGrey(Bitmap image, int width, int height)
        {
            Assert.Equal(width, image.Width);
            Assert.Equal(height, image.Height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    Assert.Equal(Pixels[y * width + x], image.GetPixel(x, y).R);
        }

        [Fact]
        public void ImageData_HeaderAndPixels()
        {
            // Header of four 16-bit fields: format, width, height and frame counter, with the
            // pixels from byte 8.
            var payload = new byte[8 + Pixels.Length];
            BitConverter.GetBytes((ushort)VsxImageMessage.ImageFormat.SW8bit).CopyTo(payload, 0);
            BitConverter.GetBytes((ushort)4).CopyTo(payload, 2);
            BitConverter.GetBytes((ushort)3).CopyTo(payload, 4);
            BitConverter.GetBytes((ushort)513).CopyTo(payload, 6);
            Pixels.CopyTo(payload, 8);

            var image = Assert.IsType<VsxImageMessage>(VsxMessageFactory.CreateVsxRequest(MessageFactoryTests.Frame(2, 0, payload)));

            Assert.Equal(VsxImageMessage.ImageFormat.SW8bit, image.ImageType);
            Assert.Equal(4, image.Width);
            Assert.Equal(3, image.Height);
            Assert.Equal(513, image.FrameCounter);
            Assert.Equal(Pixels, image.ImageData);
            AssertGrey(image.Image, 4, 3);

            // GenerateData must give back the exact payload it was parsed from, under type code 2.
            image.GenerateData(out byte[] data, out ushort typeCode);
            Assert.Equal(2, typeCode);
            Assert.Equal(payload, data);
        }

        [Fact]
        public void ImageData2_LinePitchNoMultipleOfFour_IsCopiedRowByRow()
        {
            // bitmap rows are padded to 8 bytes, the image's to 6
            var image = new VsxImageData2Message(0, false)
            {
                Format = LORVINOR.VsxProtocolDriver.Types.ImageData2Format.Mono8, Width = 6, Height = 2, LinePitch = 6, ImageData = Pixels
            };

            AssertGrey(image.Image, 6, 2);
        }

        private static byte[] RegionPayload(float a11, float a12, float a22)
        {
            // A 44-byte header: format, width and height at bytes 0 to 5, bytes 6 to 15 set to 1
            // to 10, a uint at byte 16, floats a11 at 20, a12 at 24 and a22 at 36, then the
            // pixels.
            var payload = new byte[44 + Pixels.Length];
            BitConverter.GetBytes((ushort)LORVINOR.VsxProtocolDriver.Types.ImageFormat.MONO_8).CopyTo(payload, 0);
            BitConverter.GetBytes((ushort)4).CopyTo(payload, 2);
            BitConverter.GetBytes((ushort)3).CopyTo(payload, 4);
            for (int i = 0; i < 10; i++)
                payload[6 + i] = (byte)(i + 1);
            BitConverter.GetBytes(0x01020304u).CopyTo(payload, 16);
            BitConverter.GetBytes(a11).CopyTo(payload, 20);
            BitConverter.GetBytes(a12).CopyTo(payload, 24);
            BitConverter.GetBytes(a22).CopyTo(payload, 36);
            Pixels.CopyTo(payload, 44);
            return payload;
        }

        [Fact]
        public void ImageDataRegion_ScaledImage_AndOnlyScalingAccepted()
        {
            // With a11 = a22 = 2 and a12 = 0, each axis doubles, so 4 × 3 becomes 8 × 6.
            var region = (VsxImageDataRegionMessage)VsxMessageFactory.CreateVsxRequest(MessageFactoryTests.Frame(9, 0, RegionPayload(2, 0, 2)));
            Assert.Equal(8, region.Image.Width);
            Assert.Equal(6, region.Image.Height);

            // A nonzero a12 adds shear, which is refused. Assert.Throws needs the thrown type to
            // be exactly Exception.
            Assert.Throws<Exception>(() => VsxMessageFactory.CreateVsxRequest(MessageFactoryTests.Frame(9, 0, RegionPayload(1, 0.5f, 1))));
        }

    }
}
