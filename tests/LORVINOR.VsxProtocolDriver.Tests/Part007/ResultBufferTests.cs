/*
 * Exercises ResultBuffer, which stores an image, results and shapes keyed by a uint frame counter.
 * Results are looked up with a "config\parameter" key such as @"2\Width". Shapes are built with
 * XmlParser.LoadParameter. The tests cover lookups, misses, replacement within a frame and
 * eviction once an eleventh frame arrives.
 */
using System.Drawing;
using System.Linq;
using System.Xml;
using LORVINOR.Foundation.Protocol.Xml;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part007
{
    /// <summary>
    /// ResultBuffer: images, results and shapes per frame counter, ten frames held.
    /// </summary>
    public class ResultBufferTests
    {
        /// <summary>
        /// Parses a lone PARAMETER with no SETTINGS or CONFIGURATION around it. The cast expects a
        /// shape type such as Rectangle, Circle or Pixel.
        /// </summary>
        static ElementShapeBase Shape(string id, string type, string value)
        {
            var doc = new XmlDocument();
            doc.LoadXml("<PARAMETER Id=\"" + id + "\" Type=\"" + type + "\" Value=\"" + value + "\" />");
            return (ElementShapeBase)new XmlParser().LoadParameter(doc.DocumentElement);
        }

        [Fact]
        public void HoldsImageResultsAndShapesPerFrame()
        {
            var buffer = new ResultBuffer();
            using var image = new Bitmap(2, 2);

            buffer.addImage(7, image);
            // Width is added before Count, so the sorted list asserted below can be told apart
            // from insertion order.
            buffer.addResult(7, new ElementResult("2", "Width", "Width", "12"));
            buffer.addResult(7, new ElementResult("1", "Count", "Count", "3"));
            // Roi is added before Mark, yet Mark is expected first, so shapes also come back
            // sorted, here by their ids.
            buffer.addShape(7, Shape("Roi", "Rectangle", "1;2;30;40"));
            buffer.addShape(7, Shape("Mark", "Circle", "5;6;2"));

            // Assert.Same checks that the buffer returns the same Bitmap instance it was given.
            Assert.Same(image, buffer.getImage(7));
            Assert.Equal("12", buffer.getResult(7, @"2\Width"));
            Assert.True(buffer.existsResult(7, @"1\Count"));
            // Results come back ordered by their "config\parameter" key.
            Assert.Equal(new[] { "Count", "Width" }, buffer.getResultList(7).Select(r => r.ParameterId));
            Assert.Equal(new[] { "Mark", "Roi" }, buffer.getShapes(7).Select(s => s.Id));
        }

        [Fact]
        public void UnknownFrameOrIdGivesEmptyAnswers()
        {
            var buffer = new ResultBuffer();
            buffer.addResult(1, new ElementResult("1", "A", "A", "x"));

            // Frame 1 holds results but no image, so getImage still gives null, just as it does
            // for the unknown frame 2.
            Assert.Null(buffer.getImage(1));
            Assert.Null(buffer.getImage(2));
            Assert.Equal(string.Empty, buffer.getResult(1, "A"));      // id without its config part
            Assert.Equal(string.Empty, buffer.getResult(2, @"1\A"));
            Assert.False(buffer.existsResult(2, @"1\A"));
            Assert.Empty(buffer.getResultList(2));
            // Frame 1 exists only through a result; asking it for shapes gives an empty sequence
            // rather than null.
            Assert.Empty(buffer.getShapes(1));
        }

        [Fact]
        public void SameKeyInOneFrameReplacesEarlierEntry()
        {
            var buffer = new ResultBuffer();

            // Both results share config "1" and parameter "A", so the second overwrites the first.
            // Likewise both Pixel shapes share Id "S", and the later 9,9 remains.
            buffer.addResult(4, new ElementResult("1", "A", "A", "old"));
            buffer.addResult(4, new ElementResult("1", "A", "A", "new"));
            buffer.addShape(4, Shape("S", "Pixel", "1,1"));
            buffer.addShape(4, Shape("S", "Pixel", "9,9"));

            Assert.Equal("new", Assert.Single(buffer.getResultList(4)).Value);
            Assert.Equal(new PointF(9, 9), Assert.Single(buffer.getShapes(4)).ShapeLocation);
        }

        [Fact]
        public void EleventhFrameEvictsLowestFrameCounter()
        {
            var buffer = new ResultBuffer();
            // Fills the buffer with exactly ten frames, 1 through 10.
            for (uint frame = 1; frame <= 10; frame++)
            {
                buffer.addResult(frame, new ElementResult("1", "A", "A", frame.ToString()));
            }
            // A frame already held is reused and evicts nothing.
            buffer.addResult(5, new ElementResult("1", "B", "B", "b"));
            Assert.True(buffer.existsResult(1, @"1\A"));

            // Frame 11 is new, so frame 1, the lowest counter, is dropped. Frames 2 and 5 stay,
            // including the B result added to frame 5 afterwards.
            buffer.addResult(11, new ElementResult("1", "A", "A", "11"));

            Assert.False(buffer.existsResult(1, @"1\A"));
            Assert.Equal("2", buffer.getResult(2, @"1\A"));
            Assert.Equal("11", buffer.getResult(11, @"1\A"));
            Assert.Equal("b", buffer.getResult(5, @"1\B"));
        }
    }
}
