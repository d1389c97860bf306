using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using LORVINOR.VsxProtocolDriver.Types;
using LORVINOR.VsxProtocolDriver.Wrapper;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E.Streaming
{
    /// <summary>
    /// What a native host gets from the plug-in's exports for the frames the stand-in pushes: containers from the
    /// grabber, the entries of a container as C structs, result elements by XPath, and
    /// files written by the save exports. The sensor is made as vsx_InitTcpSensor makes it, only with the stand-in's
    /// port (vsx_InitTcpSensor always uses 50005), and connected through vsx_Connect.
    /// </summary>
    public class ExportTests : StreamingTestBase
    {
        /// <summary>
        /// The sensor handle from CSensor. It stays zero until ConnectSensor runs, and every export
        /// that takes a sensor receives it.
        /// </summary>
        private nint vsx;

        private void ConnectSensor()
        {
            StartDevice();
            vsx = CSensor();
            // 0 is the status these exports give on success, and every export call below is
            // checked against it.
            Assert.Equal(0, Native.Connect(vsx));
            Width = int.Parse(Param("ImageWidth"), CultureInfo.InvariantCulture);
            Height = int.Parse(Param("ImageHeight"), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Used for the counter exports: the export writes a 32-bit value into a four-byte buffer,
        /// which is read only after the status is checked.
        /// </summary>
        private int Counter(Func<nint, nint, int> export)
        {
            nint result = Mem.Bytes(4);
            Assert.Equal(0, export(vsx, result));
            return Marshal.ReadInt32(result);
        }

        /// <summary>A container from vsx_GetDataContainer; released at the end of the test.</summary>
        private nint TakeContainer()
        {
            // The slot lives in Mem until the end of the test, so the release that runs at dispose
            // still finds the container pointer in it. Tracked items are disposed in reverse order
            // before Mem is freed.
            nint pDch = Mem.Slot();
            Assert.Equal(0, Native.GetDataContainer(vsx, pDch, 3000));
            Track(new Release(() => Native.ReleaseDataContainer(pDch)));
            return Marshal.ReadIntPtr(pDch);
        }

        /// <summary>Calls a getter with a fresh output slot, reads the struct and releases it with its release export.</summary>
        private T Get<T>(Func<nint, nint, nint, int> getter, Func<nint, int> release, nint dch, string tag)
        {
            nint slot = Mem.Slot();
            Assert.Equal(0, getter(dch, Mem.Utf8(tag), slot));
            // The struct is copied into managed memory before its release export runs, so the
            // returned value stays readable after the native one is freed.
            var value = Marshal.PtrToStructure<T>(Marshal.ReadIntPtr(slot));
            Assert.Equal(0, release(slot));
            return value;
        }

        /// <summary>
        /// Unlike Get, this calls no release export, because callers read rawdata after it returns.
        /// </summary>
        private VsxImage GetImage(nint dch, string tag)
        {
            nint slot = Mem.Slot();
            Assert.Equal(0, Native.GetImage(dch, Mem.Utf8(tag), slot));
            return Marshal.PtrToStructure<VsxImage>(Marshal.ReadIntPtr(slot));
        }

        private static long FrameOf(VsxImage image) => image.frameCounter;

        [Fact]
        public void ContainersAreGrabbedAndCachedThroughTheExports()
        {
            ConnectSensor();
            // A queue of 3 with Strategy.Buffer. Two pushes must leave two cached containers.
            Assert.Equal(0, Native.ResetDynamicContainerGrabber(vsx, 3, (int)Strategy.Buffer));
            long first = Push("container"), second = Push("container");
            Assert.True(WaitFor(() => Counter(Native.GetNumberOfCachedContainers) == 2));

            nint pCached = Mem.Slot();
            // Position 1 gives the second container pushed. Position 2 lies past the two cached
            // containers, so it returns the not-cached status.
            Assert.Equal(0, Native.GetCachedContainer(vsx, pCached, 1));
            Assert.Equal(second, FrameOf(GetImage(Marshal.ReadIntPtr(pCached), "LeftRaw")));
            Assert.Equal(0, Native.ReleaseDataContainer(pCached));
            Assert.Equal((int)VsxStatusCode.VSX_STATUS_ERROR_POSITION_INVALID_OR_NOT_CACHED, Native.GetCachedContainer(vsx, Mem.Slot(), 2));

            // Taking containers hands them out in push order, first then second. Afterwards the
            // queue size is still 3 with nothing cached or missed, and a 100 ms wait ends with
            // Timeout.
            Assert.Equal(first, FrameOf(GetImage(TakeContainer(), "LeftRaw")));
            Assert.Equal(second, FrameOf(GetImage(TakeContainer(), "LeftRaw")));
            Assert.Equal((3, 0, 0), (Counter(Native.GetDynamicContainerQueueSize), Counter(Native.GetNumberOfCachedContainers), Counter(Native.GetMissingContainerFramesCounter)));
            Assert.Equal((int)ErrorId.Timeout, Native.GetDataContainer(vsx, Mem.Slot(), 100));
        }

        /// <summary>A size below 1 gives a queue without limit; DropLatestValue keeps no queue, and no export fails on that.</summary>
        [Fact]
        public void GrabbersWithoutLimitOrWithDropLatestValueKeepTheExportsWorking()
        {
            ConnectSensor();
            // A size of 0 is below 1, so the queue has no limit and its size reads as -1.
            Assert.Equal(0, Native.ResetDynamicContainerGrabber(vsx, 0, (int)Strategy.Buffer));
            Push("container");
            Push("container");
            Assert.True(WaitFor(() => Counter(Native.GetNumberOfCachedContainers) == 2));
            Assert.Equal(-1, Counter(Native.GetDynamicContainerQueueSize));

            // With DropLatestValue no container is kept. A push is therefore followed by
            // ConnectionError from GetDataContainer, and both counters read 0.
            Assert.Equal(0, Native.ResetDynamicContainerGrabber(vsx, 3, (int)Strategy.DropLatestValue));
            Assert.Equal(0, Native.ResetLogMessageGrabber(vsx, 3, 0, (int)Strategy.DropLatestValue));
            Push("container");
            Assert.Equal((int)ErrorId.ConnectionError, Native.GetDataContainer(vsx, Mem.Slot(), 100));
            Assert.Equal((0, 0), (Counter(Native.GetNumberOfCachedContainers), Counter(Native.GetDynamicContainerQueueSize)));
            Assert.Equal(0, Native.Disconnect(vsx));
        }

        [Fact]
        public void ContainerEntriesComeBackAsCStructs()
        {
            ConnectSensor();
            long fc = Push("container");
            nint dch = TakeContainer();

            nint pList = Mem.Slot();
            // The tag list holds length pointers to UTF-8 strings, placed one IntPtr size apart
            // starting at list.tags.
            Assert.Equal(0, Native.GetTagList(dch, pList));
            var list = Marshal.PtrToStructure<VsxTagList>(Marshal.ReadIntPtr(pList));
            Assert.Equal(new[] { "LeftRaw", "DisparityC", "DisparityDesc", "Transformation", "CaptureInfo", "Confidence", "ResultData" },
                Enumerable.Range(0, list.length).Select(i => Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(list.tags, i * IntPtr.Size))));

            var left = GetImage(dch, "LeftRaw");
            // Mono8 with a line pitch equal to the width means one byte per pixel and no padding.
            // Width*Height bytes therefore cover the image, and the last byte is the pixel at
            // (Width-1, Height-1).
            Assert.Equal(((int)ImageData2Format.Mono8, Width, Height, Width, fc), (left.format, left.width, left.height, left.linePitch, left.frameCounter));
            var pixels = new byte[Width * Height];
            Marshal.Copy(left.rawdata, pixels, 0, pixels.Length);
            Assert.Equal(Mono8(Width - 1, Height - 1, fc), pixels[^1]);

            // CalibratedC is requested by tag even though the list above does not name it. It
            // holds one float per pixel, so the point at x 5, y 7 sits at index 7*Width+5.
            var z = GetImage(dch, "CalibratedC");
            var depth = new float[Width * Height];
            Marshal.Copy(z.rawdata, depth, 0, depth.Length);
            Assert.Equal(((int)ImageData2Format.Coord3D_C32f, fc), (z.format, z.frameCounter));
            Assert.Equal(Point(5, 7, fc).Z, depth[7 * Width + 5], 4);

            var descriptor = Get<VsxDisparityDescriptor2>(Native.GetDisparityDescriptor2, Native.ReleaseDisparityDescriptor2, dch, "DisparityDesc");
            // The principal point is expected at the image centre. Dividing by 2.0 keeps half a
            // pixel for an odd width.
            Assert.Equal((500.0, Width / 2.0, Height / 2.0, 0.1), (descriptor.focalLength, descriptor.principalPointU, descriptor.principalPointV, descriptor.baseline));

            var t = Get<VsxTransformation>(Native.GetTransformation, Native.ReleaseTransformation, dch, "Transformation");
            // Zero translation and quaternion (1, 0, 0, 0), meaning no rotation.
            Assert.Equal(new[] { 0.0, 0, 0, 1, 0, 0, 0 }, new[] { t.translationTX, t.translationTY, t.translationTZ, t.quaternionQ0, t.quaternionQ1, t.quaternionQ2, t.quaternionQ3 });

            var capture = Get<VsxCaptureInformation>(Native.GetCaptureInformation, Native.ReleaseCaptureInformation, dch, "CaptureInfo");
            // Gain arrives as a decimal string and is expected in the struct in hundredths: the
            // factory value 1.5 becomes 1.5*100 = 150.
            uint gain = (uint)Math.Round(double.Parse(Param("Gain"), CultureInfo.InvariantCulture) * 100);
            // The illumination byte is expected to be 1 only when the parameter reads exactly "1".
            Assert.Equal(((ulong)fc, (ulong)fc, 10 * fc, uint.Parse(Param("ExposureTime")), gain, (byte)(Param("Illumination") == "1" ? 1 : 0)),
                (capture.triggerCounter, capture.frameCounter, capture.rotaryEncoder, capture.exposureTime, capture.gain, capture.illumination));
        }

        [Fact]
        public void Olr2EntriesComeBackAsCStructs()
        {
            ConnectSensor();
            long fc = Push("container olr2");
            nint dch = TakeContainer();
            uint exposure = uint.Parse(Param("ExposureTime"));

            var capture = Get<VsxOlr2CaptureInformation>(Native.GetOlr2CaptureInformation, Native.ReleaseOlr2CaptureInformation, dch, "Olr2CaptureInfo");
            // fc & 0xF keeps the low four bits, so for frame 21 (binary 10101) the io state is 5.
            Assert.Equal(((ulong)fc, (ulong)fc + 100, fc * 0.5, (ulong)(fc & 0xF)), (capture.frameCounter, capture.triggerCounter, capture.currentPosition, capture.ioState));
            Assert.Equal(new[] { exposure, 2 * exposure, 3 * exposure, 4 * exposure }, new[] { capture.lmaExposureTime1, capture.lmaExposureTime2, capture.lmbExposureTime1, capture.lmbExposureTime2 });
            // Light module A's window covers the whole image; B starts at half the width and half
            // the height.
            Assert.Equal(new[] { 0, Width, 0, Height, Width / 2, Width / 2, Height / 2, Height / 2, 50 },
                new int[] { capture.lmaRoiOffsetX, capture.lmaRoiLengthX, capture.lmaRoiOffsetZ, capture.lmaRoiLengthZ, capture.lmbRoiOffsetX, capture.lmbRoiLengthX, capture.lmbRoiOffsetZ, capture.lmbRoiLengthZ, capture.autoTriggerFrameRate });

            var modbus = Get<VsxOlr2ModbusData>(Native.GetOlr2ModbusData, Native.ReleaseOlr2ModbusData, dch, "Olr2ModbusData");
            Assert.Equal((10 * fc, fc % 2, 5 * fc), ((long)modbus.activationTimer, (long)modbus.compareBuffer, (long)modbus.targetPosition));
            // robotData holds 13 values counting up from the frame counter: fc, fc+1, up to fc+12.
            Assert.Equal(Enumerable.Range(0, 13).Select(i => (ushort)(fc + i)), modbus.robotData);

            var profile = GetImage(dch, "Profile");
            // Mono16 takes two bytes per pixel, so the line pitch is Width*2 and the axis maximum
            // is 65535.
            Assert.Equal(((int)ImageData2Format.FORMAT_UINT_MONO_16, Width * 2, 65535.0), (profile.format, profile.linePitch, profile.axisMax));
            // The offset 2*Width*2 + 2 skips two rows of Width*2 bytes plus one 2-byte pixel,
            // landing on x 1, y 2. The cast to ushort compares the value as unsigned.
            Assert.Equal(Mono16(1, 2, fc, 0xFFFF), (ushort)Marshal.ReadInt16(profile.rawdata, 2 * Width * 2 + 2));
        }

        [Fact]
        public void ResultElementsAreReadByXPathOnTheDevicesResult()
        {
            ConnectSensor();
            long fc = Push("result");
            nint dch = TakeContainer();
            // Eight bytes are enough for each result below, so the same buffer takes the Int32,
            // the Int64 and the double in turn.
            nint id = Mem.Utf8("ResultData"), value = Mem.Bytes(8);

            Assert.Equal(0, Native.GetResultElementInt32(dch, id, Mem.Utf8("ELEMENT[@Id='Width']/@Value"), value));
            Assert.Equal(Width, Marshal.ReadInt32(value));
            Assert.Equal(0, Native.GetResultElementInt64(dch, id, Mem.Utf8("@FrameCounter"), value));
            Assert.Equal(fc, Marshal.ReadInt64(value));
            Assert.Equal(0, Native.GetResultElementDouble(dch, id, Mem.Utf8("ELEMENT[@Id='MeanGray']/@Value"), value));
            double mean = Enumerable.Range(0, Height).SelectMany(y => Enumerable.Range(0, Width).Select(x => Mono8(x, y, fc))).Average();
            // The double is read back through its raw 64 bits. It must equal the mean of every
            // pushed pixel rounded to 3 decimals, compared to 9 places.
            Assert.Equal(Math.Round(mean, 3), BitConverter.Int64BitsToDouble(Marshal.ReadInt64(value)), 9);
        }

        /// <summary>vsx_SaveData with tag "*" writes the whole container; vsx_Save3DPointCloudData the computed points.</summary>
        [Fact]
        public void SaveExportsWriteTheContainerAndItsPointCloud()
        {
            ConnectSensor();
            Push("container");
            nint dch = TakeContainer();
            string file = TempPath("frame"), cloud = TempPath("cloud.csv");

            // Both exports add their own extension: the test then opens file + ".zip" and cloud +
            // ".pcd". The cloud is built from the three calibrated coordinate images.
            Assert.Equal(0, Native.SaveData(dch, Mem.Utf8("*"), Mem.Utf8(file)));
            Assert.Equal(0, Native.Save3DPointCloudData(dch, Mem.Utf8("CalibratedA"), Mem.Utf8("CalibratedB"), Mem.Utf8("CalibratedC"), Mem.Utf8(cloud)));

            using (var zip = ZipFile.OpenRead(file + ".zip"))
                Assert.Contains("Index.json", zip.Entries.Select(e => e.FullName));
            // The cloud must hold one point per pixel, Width*Height in all.
            Assert.Contains($"POINTS {Width * Height}\n", File.ReadAllText(cloud + ".pcd"));
        }

        /// <summary>vsx_UploadData sends an image file to the device, which reads it back.</summary>
        [Fact]
        public void ImageFileIsUploadedToTheDevice()
        {
            ConnectSensor();
            long fc = Push("container");
            nint dch = TakeContainer();
            string file = TempPath("left.png");
            Assert.Equal(0, Native.SaveData(dch, Mem.Utf8("LeftRaw"), Mem.Utf8(file)));

            Assert.Equal(0, Native.UploadData(vsx, Mem.Utf8(file)));

            Assert.True(WaitFor(() => Control("uploads").StartsWith("OK 1 ")));
            long sum = Enumerable.Range(0, Height).SelectMany(y => Enumerable.Range(0, Width).Select(x => (long)Mono8(x, y, fc))).Sum();
            Assert.EndsWith($" {Width}x{Height} frame 0 pixelbytes {Width * Height} bytesum {sum}", Control("uploads"));
        }
    }
}
