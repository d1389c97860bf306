using System;
using System.Drawing;
using System.Drawing.Imaging;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part005
{
    /// <summary>
    /// The image messages' headers (type codes 2, 9, 17) and the bitmaps built from them with
    /// System.Drawing.
    /// </summary>
    public class ImageMessageTests
    {
        private static readonly byte[] Pixels = { 0, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100, 110 };  // 4 x 3, 8 bit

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

            image.GenerateData(out byte[] data, out ushort typeCode);
            Assert.Equal(2, typeCode);
            Assert.Equal(payload, data);
        }

        private static byte[] RegionPayload(float a11, float a12, float a22)
        {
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
        public void ImageDataRegion_HeaderAndPixels()
        {
            var region = Assert.IsType<VsxImageDataRegionMessage>(VsxMessageFactory.CreateVsxRequest(MessageFactoryTests.Frame(9, 0, RegionPayload(1, 0, 1))));

            Assert.Equal(LORVINOR.VsxProtocolDriver.Types.ImageFormat.MONO_8, region.ImageType);
            Assert.Equal(4u, region.Width);
            Assert.Equal(3u, region.Height);
            Assert.Equal(0x01020304, region.FrameCounter);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, region.FrameInformation);
            Assert.Equal(Pixels, region.ImageData);
            AssertGrey(region.Image, 4, 3);
        }

        [Fact]
        public void ImageDataRegion_ScaledImage_AndOnlyScalingAccepted()
        {
            var region = (VsxImageDataRegionMessage)VsxMessageFactory.CreateVsxRequest(MessageFactoryTests.Frame(9, 0, RegionPayload(2, 0, 2)));
            Assert.Equal(8, region.Image.Width);
            Assert.Equal(6, region.Image.Height);

            Assert.Throws<Exception>(() => VsxMessageFactory.CreateVsxRequest(MessageFactoryTests.Frame(9, 0, RegionPayload(1, 0.5f, 1))));
        }

        [Fact]
        public void ImageData2_HeaderRoundTripAndMono8Image()
        {
            var sent = new VsxImageData2Message(0, true)
            {
                Format = (LORVINOR.VsxProtocolDriver.Types.ImageData2Format)0x01080001,
                Width = 4,
                Height = 3,
                LinePitch = 4,
                FrameCounter = 0x0102030405060708,
                CoordinateScale = 0.5,
                CoordinateOffset = -1.25,
                AxisMin = 2,
                AxisMax = 3,
                InvalidDataValue = double.NaN,
                ImageData = (byte[])Pixels.Clone()
            };
            sent.GenerateData(out byte[] data, out ushort typeCode);
            Assert.Equal(64 + Pixels.Length, data.Length);

            var image = Assert.IsType<VsxImageData2Message>(VsxMessageFactory.CreateVsxRequest(MessageFactoryTests.Frame(typeCode, 0, data)));

            Assert.Equal(0x01080001, (int)image.Format);
            Assert.Equal((4, 3, 4), (image.Width, image.Height, image.LinePitch));
            Assert.Equal(0x0102030405060708, image.FrameCounter);
            Assert.Equal((0.5, -1.25, 2.0, 3.0), (image.CoordinateScale, image.CoordinateOffset, image.AxisMin, image.AxisMax));
            Assert.True(double.IsNaN(image.InvalidDataValue));
            Assert.Equal(Pixels, image.ImageData);
            AssertGrey(image.Image, 4, 3);
        }
    }
}
