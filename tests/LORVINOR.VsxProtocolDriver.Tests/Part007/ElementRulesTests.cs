/*
 * Checks, through XmlParser, how single PARAMETER elements become typed elements. Load wraps a
 * settings document in an XmlDocument, parses it with GetXmlSettings and picks one element from
 * the first configuration. LoadOne builds a one-parameter configuration with Id "C" and feeds it
 * to Load. Most theories compare properties of the parsed element; the last two call the static
 * Vsx helpers directly.
 */
using System.Drawing;
using System.Xml;
using LORVINOR.Foundation.Protocol.Xml;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part007
{
    /// <summary>
    /// Rules the parser's elements rest on: attribute defaults and malformed values, locations,
    /// slider constraints, shape value forms, and the Vsx name and colour lookups.
    /// </summary>
    public class ElementRulesTests
    {
        /// <summary>
        /// Only the first configuration is read. The index picks among its elements: the constraint
        /// test passes 1 to reach the slider, which is declared after its sibling.
        /// </summary>
        static IElement Load(string settingsXml, int index = 0)
        {
            var doc = new XmlDocument();
            doc.LoadXml(settingsXml);
            return new XmlParser().GetXmlSettings(doc.DocumentElement).ConfigurationList[0].ElementList[index];
        }

        /// <summary>
        /// The parameter Id is fixed to "P" and the configuration Id to "C", which is why the
        /// location rows expect results built from "C".
        /// </summary>
        static IElement LoadOne(string parameterAttributes)
        {
            return Load("<SETTINGS><CONFIGURATION Id=\"C\"><PARAMETER Id=\"P\" " + parameterAttributes + " /></CONFIGURATION></SETTINGS>");
        }

        [Theory]
        [InlineData("", true)]
        [InlineData("=\"1\"", true)]
        [InlineData("=\"true\"", true)]
        [InlineData("=\"True\"", false)]
        public void EnableAndVisibleAcceptOnlyOneOrTrue(string valuePart, bool expected)
        {
            // An empty valuePart leaves both attributes out, so the first row tests the defaults.
            // Otherwise the part is appended: "=\"True\"" gives Enable="True", which the row
            // expects to be rejected.
            string enable = valuePart == string.Empty ? string.Empty : "Enable" + valuePart;
            string visible = valuePart == string.Empty ? string.Empty : "Visible" + valuePart;

            IElement element = LoadOne("Type=\"Textbox\" " + enable + " " + visible);

            Assert.Equal(expected, element.Enable);
            Assert.Equal(expected, element.Visible);
        }

        [Theory]
        [InlineData("Value=\"2.5\" Min=\"-1\" Max=\"4\"", 2.5, -1, 4, 1)]
        [InlineData("Value=\"abc\" Min=\"x\" Max=\"\"", 0, 0, 0, 1)]
        public void SliderNumbersParseInvariantAndMalformedBecomeZero(string attributes, double value, double min, double max, double step)
        {
            // Step is never given in these rows and is expected as 1. "2.5" must parse with a dot
            // separator, and "abc", "x" and an empty Max are all expected as 0.
            var slider = (ElementSlider)LoadOne("Type=\"Slider\" " + attributes);

            Assert.Equal((value, min, max, step), (slider.Value, slider.Min, slider.Max, slider.Step));
        }

        [Theory]
        [InlineData("ConstrainGE", 3, 10)]
        [InlineData("ConstrainGT", 4, 10)]
        [InlineData("ConstrainLE", 0, 3)]
        [InlineData("ConstrainLT", 0, 2)]
        public void SliderConstraintNarrowsLimitFromSibling(string constraint, double min, double max)
        {
            // The sibling Limit holds 3. GE and GT raise Min to 3 or 4, and LE and LT lower Max to
            // 3 or 2, so each strict form differs by one from its inclusive form.
            var slider = (ElementSlider)Load(
                "<SETTINGS><CONFIGURATION Id=\"C\">" +
                "<PARAMETER Id=\"Limit\" Type=\"Textbox\" Value=\"3\" />" +
                "<PARAMETER Id=\"S\" Type=\"Slider\" Min=\"0\" Max=\"10\" " + constraint + "=\"Limit\" />" +
                "</CONFIGURATION></SETTINGS>", 1);

            Assert.Equal((min, max), (slider.Min, slider.Max));
        }

        [Theory]
        [InlineData("Cam.Exposure", "CamExposure")]   // absolute: used as it is, dots removed
        [InlineData(".Exposure", "CExposure")]        // relative: joined to the configuration id
        [InlineData("", "C")]                         // no Location: only the configuration id
        public void AbsoluteLocationJoinsRelativePartsUpToSettings(string location, string expected)
        {
            // An empty location drops the attribute entirely rather than writing Location="".
            IElement element = LoadOne("Type=\"Textbox\"" + (location == string.Empty ? "" : " Location=\"" + location + "\""));

            Assert.Equal(expected, element.AbsoluteLocation);
        }

        [Theory]
        [InlineData("10;20;5", 10, 20, 5)]
        [InlineData("10,20,5", 10, 20, 5)]
        [InlineData("10;20;-3", 10, 20, 0)]
        [InlineData("10;20", 0, 0, 0)]
        public void CircleValueAcceptsBothSeparatorsAndClampsRadius(string value, float x, float y, int radius)
        {
            // Enable="1" is passed so the checks below show that shapes ignore it. A two-part
            // value is expected to leave location and radius at zero, and a radius of -3 to become
            // 0.
            var circle = (ElementShapeCircle)LoadOne("Type=\"Circle\" Value=\"" + value + "\" Enable=\"1\"");

            Assert.Equal((new PointF(x, y), radius), (circle.ShapeLocation, circle.Radius));
            // Shapes are always loaded disabled and outlined red when no colour is given.
            Assert.False(circle.Enable);
            Assert.Equal(Color.Red.ToArgb(), circle.Color.ToArgb());
        }

        [Fact]
        public void QuadValueGivesLocationAndSize()
        {
            // Four corners with ';' between points and ',' inside each point. The first corner
            // gives the location. The spans 5..25 and 5..15 give width 20 and height 10, while
            // ValueString keeps the text as given.
            var quad = (ElementShapeQuad)LoadOne("Type=\"Quad\" Value=\"5,5;5,15;25,15;25,5\"");

            Assert.Equal(new PointF(5, 5), quad.ShapeLocation);
            Assert.Equal(new Size(20, 10), quad.Size);
            Assert.Equal("5,5;5,15;25,15;25,5", quad.ValueString);
        }

        [Theory]
        [InlineData("Slider", Vsx.ParameterTypes.Slider)]
        [InlineData("slider", Vsx.ParameterTypes.Unknown)]
        public void GetEnumFromStringFallsBackToUnknown(string text, Vsx.ParameterTypes expected)
        {
            // The lookup is case-sensitive: "slider" matches no member name, so Unknown comes
            // back.
            Assert.Equal(expected, Vsx.GetEnumFromString<Vsx.ParameterTypes>(text));
        }

        [Theory]
        [InlineData("#FF00FF00", 255, 0, 255, 0)]
        [InlineData("#GGGGGGGG", 255, 128, 0, 128)]   // malformed hex: purple
        [InlineData("green", 255, 100, 197, 177)]
        [InlineData("Cyan", 255, 255, 0, 0)]          // case-sensitive name: red
        public void GetCurrentColorReadsHexAndNames(string text, int a, int r, int g, int b)
        {
            // The test compares ToArgb values because Color equality also considers whether a
            // colour was named or built from ARGB. A named colour therefore would not equal its
            // FromArgb twin. In "#FF00FF00" the digits read as alpha, red, green, blue.
            Assert.Equal(Color.FromArgb(a, r, g, b).ToArgb(), Vsx.getCurrentColor(text).ToArgb());
        }
    }
}
