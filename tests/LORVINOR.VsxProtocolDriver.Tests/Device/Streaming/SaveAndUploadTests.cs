using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using LORVINOR.VsxProtocolDriver.Types;
using SkiaSharp;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E.Streaming
{
    /// <summary>
    /// Saving what the stand-in pushed (SaveData picks the file type by message type and pixel format; the whole
    /// container with its index; Save3DPointCloudData) and uploading saved files to the device, which reads them back.
    /// </summary>
    public class SaveAndUploadTests : StreamingTestBase
    {
        /// <summary>
        /// An image of each pixel format is saved in the file type of its format and read back with the device's values:
        /// 8-bit as png, 12/16-bit and 16-bit coordinates as pgm (big-endian samples), float coordinates as pcd.
        /// </summary>
        [Theory]
        [InlineData("image mono8", ".png")]
        [InlineData("region", ".png")]
        [InlineData("image mono12", ".pgm")]
        [InlineData("image coord3d_a32f", ".pcd")]
        public void PushedImageIsSavedInTheFileTypeOfItsFormatAndReadBack(string push, string extension)
        {
            var driver = ConnectDriver();
            long fc = Push(push);
            string file = TempPath("image");

            var (ok, error) = VsxProtocolDriverSync.SaveData(file, Next(driver).GetMessage("Image"));

            Assert.True(ok, error?.Message);
            Func<int, int, double> expected = push switch
            {
                "image mono12" => (x, y) => Mono16(x, y, fc, 0xFFF),
                "image coord3d_a32f" => (x, y) => x - Width / 2,
                _ => (x, y) => Mono8(x, y, fc),
            };
            var read = extension switch
            {
                ".png" => ReadPng(file + extension),
                ".pgm" => ReadPgm(file + extension),
                _ => ReadPcd(file + extension, 1),
            };
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    Assert.Equal(expected(x, y), read[y * Width + x]);
        }

        /// <summary>Results are saved as xml, descriptors as json.</summary>
        [Theory]
        [InlineData("ResultData", ".xml", "FrameCounter")]
        [InlineData("DisparityDesc", ".json", "FocalLength")]
        public void EntryIsSavedAsXmlOrJsonByItsType(string tag, string extension, string field)
        {
            var driver = ConnectDriver();
            long fc = Push("container");
            string file = TempPath(tag);

            var (ok, error) = VsxProtocolDriverSync.SaveData(file, Next(driver).GetMessage(tag));

            Assert.True(ok, error?.Message);
            string text = File.ReadAllText(file + extension);
            string value = extension == ".xml"
                ? (string)XDocument.Parse(text).Root.Attribute(field)
                : JsonDocument.Parse(text).RootElement.GetProperty(field).GetRawText();
            Assert.Equal(field == "FocalLength" ? "500" : fc.ToString(), value);
        }

        /// <summary>
        /// The whole container goes into a zip (one entry per message in the type of its format, the point cloud, the
        /// index); UploadData sends the zip back to the device as a container, which the device reads entry by entry.
        /// </summary>
        [Fact]
        public void WholeContainerIsSavedAsZipAndUploadedToTheDevice()
        {
            var driver = ConnectDriver();
            Push("container");
            string file = TempPath("frame.zip");

            var (ok, error) = VsxProtocolDriverSync.SaveData(file, Next(driver));

            Assert.True(ok, error?.Message);
            using (var zip = ZipFile.OpenRead(file))
            {
                Assert.Equal(new[] { "LeftRaw.png", "DisparityC.pgm", "DisparityDesc.json", "Transformation.json", "CaptureInfo.json", "Confidence.png", "ResultData.xml", "PointCloud.pcd", "Index.json" },
                    zip.Entries.Select(e => e.FullName));
            }

            (ok, error) = driver.UploadData(file).Result;

            Assert.True(ok, error?.Message);
            Assert.True(WaitFor(() => Control("uploads").StartsWith("OK 1 ")));
            string report = Control("uploads");
            Assert.Contains("container type 1 entries 6 [LeftRaw:17:", report);
            Assert.Contains($" DisparityC:17:{64 + Width * Height * 2} DisparityDesc:22:80 Transformation:20:56 CaptureInfo:21:58 Confidence:17:", report);
        }

        /// <summary>A file that cannot be read is not sent: UploadData fails and the connection stays up.</summary>
        [Theory]
        [InlineData("missing.png")]
        [InlineData("missing.zip")]
        public void UploadOfAFileThatCannotBeReadFailsAndKeepsTheConnection(string name)
        {
            var driver = ConnectDriver();

            var (ok, error) = driver.UploadData(TempPath(name)).Result;

            Assert.False(ok);
            Assert.Equal(ErrorId.DataReadError, error.Id);
            Push("result");
            Next(driver);
            Assert.True(driver.Connected);
            Assert.Equal("OK 0 ", Control("uploads"));
        }

        /// <summary>The factory's SendImage sends a bitmap as an 8-bit image frame (red channel), which the device reads.</summary>
        [Fact]
        public void FactorySendsAnImageToTheDevice()
        {
            StartDevice();
            var factory = new VsxFactory.VsxProtocolFactory();
            Track(new Release(() => factory.DisconnectAll()));
            var (ok, error) = factory.ConnectEthernetDevice(Address, Device.CommandPort);
            Assert.True(ok, error?.Message);
            using var bitmap = new System.Drawing.Bitmap(3, 2);
            for (int y = 0; y < 2; y++)
                for (int x = 0; x < 3; x++)
                    bitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(1 + x + 10 * y, 0, 0));

            (ok, error) = factory.SendImage(bitmap);

            Assert.True(ok, error?.Message);
            Assert.True(WaitFor(() => Control("uploads").StartsWith("OK 1 ")));
            Assert.Equal("OK 1 image format 1 3x2 frame 0 pixelbytes 6 bytesum 42", Control("uploads"));
        }

        /// <summary>The computed point cloud is saved as interleaved x y z floats (".pcd" is added to another name).</summary>
        [Fact]
        public void PointCloudIsSavedAsXyzPoints()
        {
            var driver = ConnectDriver();
            long fc = Push("container");
            var container = Next(driver);
            string file = TempPath("cloud.csv");

            var (ok, error) = VsxProtocolDriverSync.Save3DPointCloudData(file, (IVsxImage)container.GetMessage("CalibratedA"),
                (IVsxImage)container.GetMessage("CalibratedB"), (IVsxImage)container.GetMessage("CalibratedC"));

            Assert.True(ok, error?.Message);
            var points = ReadPcd(file + ".pcd", 3, "FIELDS x y z");
            foreach (var (x, y) in new[] { (0, 0), (Width - 1, Height - 1), (10, 20) })
            {
                var p = Point(x, y, fc);
                int i = (y * Width + x) * 3;
                Assert.Equal(new[] { p.X, p.Y, p.Z }, new[] { points[i], points[i + 1], points[i + 2] }, new Tolerance(1e-4));
            }
        }

        private sealed class Tolerance : IEqualityComparer<double>
        {
            private readonly double tolerance;
            public Tolerance(double tolerance) => this.tolerance = tolerance;
            public bool Equals(double a, double b) => Math.Abs(a - b) <= tolerance;
            public int GetHashCode(double value) => 0;
        }

        private double[] ReadPng(string file)
        {
            using var bitmap = SKBitmap.Decode(file);
            Assert.Equal((Width, Height), (bitmap.Width, bitmap.Height));
            return Enumerable.Range(0, Width * Height).Select(i => (double)bitmap.GetPixel(i % Width, i / Width).Red).ToArray();
        }

        /// <summary>P5, a comment line, "width height", the maximum value, then the samples (two bytes, big-endian, above 255).</summary>
        private double[] ReadPgm(string file)
        {
            byte[] data = File.ReadAllBytes(file);
            int pos = 0;
            string Line()
            {
                int end = Array.IndexOf(data, (byte)'\n', pos);
                string line = Encoding.ASCII.GetString(data, pos, end - pos);
                pos = end + 1;
                return line;
            }
            Assert.Equal("P5", Line());
            Assert.StartsWith("# ", Line());
            Assert.Equal($"{Width} {Height}", Line());
            int bytes = double.Parse(Line(), System.Globalization.CultureInfo.InvariantCulture) > 255 ? 2 : 1;
            Assert.Equal(pos + Width * Height * bytes, data.Length);
            return Enumerable.Range(0, Width * Height)
                .Select(i => bytes == 2 ? (double)BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(pos + i * 2)) : data[pos + i]).ToArray();
        }

        private double[] ReadPcd(string file, int fields, string fieldsLine = null)
        {
            byte[] data = File.ReadAllBytes(file);
            string marker = "DATA binary\n";
            string text = Encoding.ASCII.GetString(data);
            int start = text.IndexOf(marker, StringComparison.Ordinal) + marker.Length;
            Assert.Contains($"WIDTH {Width}\nHEIGHT {Height}\n", text.Substring(0, start));
            if (fieldsLine != null)
                Assert.Contains(fieldsLine + "\n", text.Substring(0, start));
            Assert.Equal(start + Width * Height * fields * 4, data.Length);
            return Enumerable.Range(0, Width * Height * fields).Select(i => (double)BitConverter.ToSingle(data, start + i * 4)).ToArray();
        }
    }
}
