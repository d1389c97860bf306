using System.Diagnostics;
using System.Xml.Linq;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Types;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E.Streaming
{
    /// <summary>
    /// The container grabber (ResetDynamicContainerGrabber, GetDynamicContainer) and the log grabber of
    /// IVsxProtocolDriver on frames the stand-in pushes, and what the received containers hold (the entries as a
    /// native host reads them, and the cached containers: ExportTests).
    /// </summary>
    public class StreamingTests : StreamingTestBase
    {
        [Fact]
        public void PushedRegionImageGivesItsSizeThroughIVsxImage()
        {
            var driver = ConnectDriver();
            Push("region");

            var image = Assert.IsAssignableFrom<IVsxImage>(Next(driver).GetMessage("Image"));

            Assert.Equal((Width, Height), (image.Width, image.Height));
        }

        /// <summary>The LZ4 block (LeftRaw) and LZ4 frame (Confidence) entries come out as the device's pixels.</summary>
        [Theory]
        [InlineData("LeftRaw")]
        [InlineData("Confidence")]
        public void CompressedEntryIsDecompressedToTheDevicesPixels(string tag)
        {
            var driver = ConnectDriver();
            long fc = Push("container");

            var image = Assert.IsType<VsxImageData2Message>(Next(driver).GetMessage(tag));

            Assert.Equal((ImageData2Format.Mono8, Width, Height, Width, fc), (image.Format, image.Width, image.Height, image.LinePitch, image.FrameCounter));
            var expected = new byte[Width * Height];
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    expected[y * Width + x] = (byte)Mono8(x, y, fc);
            Assert.Equal(expected, image.ImageData);
        }

        /// <summary>
        /// A full queue: Buffer drops the oldest container and counts it as missing, Drop drops the newest.
        /// </summary>
        [Theory]
        [InlineData(Strategy.Buffer, 1, 1)]
        [InlineData(Strategy.Drop, 0, 0)]
        public void FullQueueKeepsContainersByStrategy(Strategy strategy, int firstKept, int expectedMissing)
        {
            var driver = ConnectDriver();
            driver.ResetDynamicContainerGrabber(2, strategy);
            long[] frames = { Push("container"), Push("container"), Push("container") };
            Settle(driver, () => Control("push log INFO settle"));

            Assert.Equal((strategy, 2, 2, expectedMissing),
                (driver.ContainerGrabberStrategy, driver.DynamicContainerQueueSize, driver.NumberOfCachedContainers, driver.MissingContainerFramesCounter));
            var (ok, first, missing, _) = driver.GetDynamicContainer(3000).Result;
            Assert.True(ok);
            Assert.Equal(expectedMissing, missing);
            Assert.Equal(frames[firstKept], ((VsxImageData2Message)first.GetMessage("LeftRaw")).FrameCounter);
            Assert.Equal(frames[firstKept + 1], ((VsxImageData2Message)Next(driver).GetMessage("LeftRaw")).FrameCounter);
        }

        /// <summary>A wait without data ends at its timeout, or when the caller cancels it.</summary>
        [Theory]
        [InlineData(false, ErrorId.Timeout)]
        [InlineData(true, ErrorId.WaitCancelled)]
        public void WaitForContainerEndsWithoutData(bool cancel, ErrorId expected)
        {
            var driver = ConnectDriver();
            using var cts = new CancellationTokenSource();
            if (cancel)
                cts.CancelAfter(150);
            var watch = Stopwatch.StartNew();

            var (ok, container, _, error) = driver.GetDynamicContainer(cancel ? -1 : 150, cts).Result;

            Assert.False(ok);
            Assert.Null(container);
            Assert.Equal(expected, error.Id);
            Assert.InRange(watch.ElapsedMilliseconds, 100, 2500);
        }

        /// <summary>
        /// CalibratedA/B/C are computed from the disparity image, the disparity descriptor and the transformation of the
        /// container, and carry the disparity image's frame counter.
        /// </summary>
        [Fact]
        public void PointCloudIsComputedFromTheDisparityEntries()
        {
            var driver = ConnectDriver();
            long fc = Push("container");
            var container = Next(driver);

            var axes = new[] { "CalibratedA", "CalibratedB", "CalibratedC" }.Select(t => Assert.IsType<VsxImageData2Message>(container.GetMessage(t))).ToArray();

            Assert.Equal(new[] { ImageData2Format.Coord3D_A32f, ImageData2Format.Coord3D_B32f, ImageData2Format.Coord3D_C32f }, axes.Select(a => a.Format));
            foreach (var axis in axes)
            {
                Assert.Equal((Width, Height, Width * 4, fc, 1.0), (axis.Width, axis.Height, axis.LinePitch, axis.FrameCounter, axis.CoordinateScale));
            }
            foreach (var (x, y) in new[] { (0, 0), (Width - 1, 0), (Width / 2, Height / 2), (3, Height - 1) })
            {
                var p = Point(x, y, fc);
                int i = y * Width + x;
                Assert.Equal(p.X, axes[0].ImageDataFloats[i], 4);
                Assert.Equal(p.Y, axes[1].ImageDataFloats[i], 4);
                Assert.Equal(p.Z, axes[2].ImageDataFloats[i], 4);
            }
        }

        /// <summary>A tag the container does not hold: here a point cloud asked of a container without disparity data.</summary>
        [Fact]
        public void UnknownTagGivesNoMessage()
        {
            var driver = ConnectDriver();
            Push("image mono8");
            var container = Next(driver);

            Assert.Null(container.GetMessage("CalibratedA"));
            Assert.DoesNotContain("CalibratedA", container.TagListOfContainedMessages);
        }

        /// <summary>A log message the device pushes is handed out with its type and text.</summary>
        [Fact]
        public void PushedLogMessageIsHandedOut()
        {
            var driver = ConnectDriver();
            Push("log WARNING first");

            var (ok, log, missing, error) = driver.GetLogMessage(3000).Result;

            Assert.True(ok, error?.Message);
            var entry = XElement.Parse(Assert.IsType<VsxLogMessage>(log).Log);
            Assert.Equal(("WARNING", "first", 0), ((string)entry.Attribute("Type"), entry.Value, missing));
        }
    }
}
