/*
 * Round-trips messages through WriterFunctions.SaveData and ReaderFunctions.LoadData in a temp
 * folder that Dispose deletes along with its contents. An image is compared pixel by pixel after
 * loading, and a result string is checked by parsing the XML that was written. xUnit creates a new
 * instance for each test, so each test gets its own folder name.
 */
using System;
using System.Drawing;
using System.IO;
using System.Xml;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.VsxFactory;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part002
{
    /// <summary>
    /// WriterFunctions saves an image message (type 2) as png, which ReaderFunctions loads back, and
    /// leaves no file for a result that is no XML (containers: Device/Streaming/SaveAndUploadTests).
    /// </summary>
    public sealed class DataFileTests : IDisposable
    {
        /// <summary>
        /// The Guid in N format makes the folder unique. The folder is created only when a test or
        /// SaveData writes to it, hence the Exists check in Dispose.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "part002-files-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private static Bitmap TestImage()
        {
            var bitmap = new Bitmap(4, 3);
            for (int x = 0; x < 4; x++)
            {
                for (int y = 0; y < 3; y++)
                {
                    // The channels stay in range: red runs from 0 to 180 and green from 0 to 200.
                    // Alpha 255 keeps the colours exact through png, so ToArgb can be compared as
                    // integers.
                    bitmap.SetPixel(x, y, Color.FromArgb(255, x * 60, y * 100, 200));
                }
            }
            return bitmap;
        }

        private static void AssertSameImage(Bitmap expected, Bitmap actual)
        {
            // Size is compared first, so the pixel loops cannot index past the smaller image.
            Assert.Equal((expected.Width, expected.Height), (actual.Width, actual.Height));
            for (int x = 0; x < expected.Width; x++)
            {
                for (int y = 0; y < expected.Height; y++)
                {
                    Assert.Equal(expected.GetPixel(x, y).ToArgb(), actual.GetPixel(x, y).ToArgb());
                }
            }
        }

        [Fact]
        public void Image_IsSavedAsPngAndLoadedBack()
        {
            // The path has no extension, and its sub folder does not exist yet.
            string file = Path.Combine(_folder, "sub", "frame");
            var image = new VsxImageMessage(0) { Image = TestImage() };

            var (saved, _) = WriterFunctions.SaveData(file, image);
            var (loaded, message, _) = ReaderFunctions.LoadData(file + ".png", 7);

            Assert.True(saved);                                     // directory made, ".png" appended
            Assert.True(loaded);
            AssertSameImage(image.Image, Assert.IsType<VsxImageMessage>(message).Image);
        }

        [Fact]
        public void Result_IsSavedAsXml_AndNoFileIsLeftForOneThatIsNoXml()
        {
            string file = Path.Combine(_folder, "result");
            Directory.CreateDirectory(_folder);

            var (saved, _) = WriterFunctions.SaveData(file, new VsxResultDataMessage(0) { ResultString = "<RESULT FrameCounter=\"9\"><Value>3</Value></RESULT>" });
            // This string is an unclosed element, so it is not well-formed XML.
            var (savedBroken, _) = WriterFunctions.SaveData(file + "2", new VsxResultDataMessage(0) { ResultString = "<RESULT>" });

            Assert.True(saved);
            var doc = new XmlDocument();
            doc.Load(file + ".xml");
            // The query matches only if both the attribute and the child value were written.
            Assert.Equal("3", doc.SelectSingleNode("/RESULT[@FrameCounter='9']/Value").InnerText);
            Assert.False(savedBroken);
            Assert.False(File.Exists(file + "2.xml"));
        }

    }
}
