/*
 * Checks XmlParser against two inline documents: GetXmlSettings turns a SETTINGS element into a
 * Settings object, GetXmlStructure turns a STRUCTURE element into configurations, and SaveSettings
 * writes both back under FUNCTION/SENSOR. Several tests feed that written output back into the
 * same parser, so a round trip shows what survives. The other tests build small malformed inputs
 * to pin down which entries are skipped and where parsing goes on. Root parses a string and hands
 * its document element to the parser.
 */
using System.Linq;
using System.Xml;
using LORVINOR.Foundation.Protocol.Xml;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part007
{
    /// <summary>
    /// XmlParser jobs: SETTINGS into Settings, STRUCTURE into configurations with nested groups,
    /// and both written back as a FUNCTION/SENSOR document.
    /// </summary>
    public class XmlParserTests
    {
        /// <summary>
        /// Cam holds parameters directly and carries Version 2; Io has no Version and opens with a
        /// CATEGORY. Every Location starts with a dot and is relative to its parent, which the
        /// AbsoluteLocation checks below rely on.
        /// </summary>
        const string SettingsXml =
            "<SETTINGS Version=\"3\">" +
            "  <CONFIGURATION Id=\"Cam\" Name=\"Camera\" Version=\"2\">" +
            "    <PARAMETER Id=\"Exposure\" Name=\"Exposure\" Type=\"Slider\" Location=\".Exposure\" Value=\"1.5\" Min=\"0\" Max=\"10\" Step=\"0.5\" DecimalPlaces=\"1\" Unit=\"ms\" />" +
            "    <PARAMETER Id=\"Label\" Name=\"Label\" Type=\"Textbox\" Location=\".Label\" Value=\"abc\" MaxLength=\"8\" UserLevel=\"RRWWW\" />" +
            "  </CONFIGURATION>" +
            "  <CONFIGURATION Id=\"Io\" Name=\"IO\">" +
            "    <CATEGORY Id=\"Out\" Name=\"Outputs\" Location=\".Out\">" +
            "      <PARAMETER Id=\"Gain\" Type=\"Spinbox\" Location=\".Gain\" Value=\"4\" Min=\"1\" Max=\"8\" />" +
            "    </CATEGORY>" +
            "  </CONFIGURATION>" +
            "</SETTINGS>";

        /// <summary>
        /// Two levels of grouping: a Tab holding a Subtab and a Table, with the slider inside the
        /// Subtab. Here the slider's Location is written as Cam.Exposure, yet the tests expect the
        /// same CamExposure as from the settings document.
        /// </summary>
        const string StructureXml =
            "<STRUCTURE>" +
            "  <CONFIGURATION Id=\"Cam\" Name=\"Camera\">" +
            "    <ELEMENT Id=\"Main\" Name=\"Main\" Type=\"Tab\">" +
            "      <ELEMENT Id=\"Exp\" Name=\"Exposure\" Type=\"Subtab\">" +
            "        <ELEMENT Id=\"Exposure\" Name=\"Exposure\" Type=\"Slider\" Location=\"Cam.Exposure\" />" +
            "      </ELEMENT>" +
            "      <ELEMENT Id=\"Grid\" Name=\"Grid\" Type=\"Table\" />" +
            "    </ELEMENT>" +
            "  </CONFIGURATION>" +
            "</STRUCTURE>";

        static XmlElement Root(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        [Fact]
        public void GetXmlSettings_ReadsConfigurationsCategoriesAndParameters()
        {
            Settings settings = new XmlParser().GetXmlSettings(Root(SettingsXml));

            Assert.Equal("3", settings.Version);
            Assert.Equal(2, settings.ConfigurationList.Count);

            IConfiguration cam = settings.ConfigurationList[0];
            Assert.Equal("Cam", cam.Id);
            Assert.Equal("Camera", cam.Name);
            // A configuration's own AbsoluteLocation is its Id alone; its elements build on it.
            Assert.Equal("Cam", cam.AbsoluteLocation);
            Assert.Empty(cam.CategoryList);
            var slider = Assert.IsType<ElementSlider>(cam.ElementList[0]);
            Assert.Equal(Vsx.ParameterTypes.Slider, slider.Type);
            Assert.Equal(1.5, slider.Value);
            Assert.Equal(0.5, slider.Step);
            Assert.Equal(10, slider.Max);
            Assert.Equal(1, slider.DecimalPlaces);
            Assert.Equal("ms", slider.Unit);
            // Id Cam joined with Location .Exposure, dot dropped: Cam plus Exposure gives
            // CamExposure.
            Assert.Equal("CamExposure", slider.AbsoluteLocation);
            // Each element keeps the Id and Version of its configuration and the Version of the
            // enclosing SETTINGS, here Cam, 2 and 3.
            Assert.Equal(("Cam", "2", "3"), (slider.ConfigurationId, slider.ConfigurationVersion, slider.SettingsVersion));
            var textbox = Assert.IsType<ElementTextbox>(cam.ElementList[1]);
            Assert.Equal("abc", textbox.ValueString);
            Assert.Equal(8, textbox.MaxLength);
            Assert.Equal("RRWWW", textbox.UserLevel);

            // The first child is a CATEGORY, so the configuration holds categories, not elements.
            IConfiguration io = settings.ConfigurationList[1];
            Assert.Empty(io.ElementList);
            IConfiguration category = Assert.Single(io.CategoryList);
            Assert.IsType<CategoryConfiguration>(category);
            Assert.Equal("Out", category.Id);
            var gain = Assert.IsType<ElementSlider>(Assert.Single(category.ElementList));
            // A Spinbox parameter is built as an ElementSlider; only its Type tells the two apart.
            Assert.Equal(Vsx.ParameterTypes.Spinbox, gain.Type);
            Assert.Equal(4, gain.Value);
            // Three levels joined: Io, then .Out from the category, then .Gain, gives IoOutGain.
            Assert.Equal("IoOutGain", gain.AbsoluteLocation);
            // A configuration without Version counts as version 1.
            Assert.Equal("1", gain.ConfigurationVersion);
        }

        [Fact]
        public void SaveSettings_WritesChangedSettingsBackAsFunctionDocument()
        {
            var parser = new XmlParser();
            Settings settings = parser.GetXmlSettings(Root(SettingsXml));
            ((ElementSlider)settings.ConfigurationList[0].ElementList[0]).Value = 7.25;

            var doc = new XmlDocument();
            // With an empty structure list and a document that has no root, the test expects
            // SaveSettings to create FUNCTION as the root, with SENSOR, SETTINGS and STRUCTURE
            // beneath it.
            parser.SaveSettings(doc, new System.Collections.Generic.List<IConfiguration>(), settings);

            Assert.Equal("FUNCTION", doc.DocumentElement.Name);
            var exposureNode = (XmlElement)doc.SelectSingleNode("/FUNCTION/SENSOR/SETTINGS/CONFIGURATION[@Id='Cam']/PARAMETER[@Id='Exposure']");
            Assert.Equal("7.25", exposureNode.GetAttribute("Value"));
            Assert.Equal("Slider", exposureNode.GetAttribute("Type"));
            // Location is written back in its relative form, not as the absolute CamExposure.
            Assert.Equal(".Exposure", exposureNode.GetAttribute("Location"));
            // Attributes at their defaults are left out.
            Assert.False(exposureNode.HasAttribute("UserLevel"));
            Assert.False(exposureNode.HasAttribute("Enable"));
            // STRUCTURE is written even though the structure list passed in was empty.
            Assert.NotNull(doc.SelectSingleNode("/FUNCTION/SENSOR/STRUCTURE"));

            // The written SETTINGS node is parsed again: the changed value 7.25, the untouched
            // Step, the textbox attributes and the category nesting must all come back.
            Settings reread = parser.GetXmlSettings(doc.SelectSingleNode("/FUNCTION/SENSOR/SETTINGS"));
            Assert.Equal("3", reread.Version);
            var slider = (ElementSlider)reread.ConfigurationList[0].ElementList[0];
            Assert.Equal(7.25, slider.Value);
            Assert.Equal(0.5, slider.Step);
            Assert.Equal("CamExposure", slider.AbsoluteLocation);
            var textbox = (ElementTextbox)reread.ConfigurationList[0].ElementList[1];
            Assert.Equal(("abc", 8, "RRWWW"), (textbox.ValueString, textbox.MaxLength, textbox.UserLevel));
            var gain = (ElementSlider)reread.ConfigurationList[1].CategoryList[0].ElementList[0];
            Assert.Equal((Vsx.ParameterTypes.Spinbox, 4.0, "IoOutGain"), (gain.Type, gain.Value, gain.AbsoluteLocation));

            // A save that cannot be built is reported, not shown as done.
            Assert.ThrowsAny<Exception>(() => parser.SaveSettings(new XmlDocument(), new System.Collections.Generic.List<IConfiguration>(), null));
        }

        [Fact]
        public void SaveSettings_AppendsUnderExistingRoot()
        {
            var parser = new XmlParser();
            var doc = new XmlDocument();
            // The document already has a root, so the test expects FUNCTION to be appended under
            // VSX rather than to replace it.
            doc.LoadXml("<VSX />");

            parser.SaveSettings(doc, new System.Collections.Generic.List<IConfiguration>(), parser.GetXmlSettings(Root(SettingsXml)));

            Assert.Equal("VSX", doc.DocumentElement.Name);
            Assert.Equal(2, doc.SelectNodes("/VSX/FUNCTION/SENSOR/SETTINGS/CONFIGURATION").Count);
        }

        [Fact]
        public void GetXmlStructure_ReadsNestedGroupsAndWritesThemBack()
        {
            var parser = new XmlParser();
            var structure = parser.GetXmlStructure(Root(StructureXml));

            IConfiguration cam = Assert.Single(structure);
            Assert.IsType<StructureConfiguration>(cam);
            Assert.Equal("Cam", cam.AbsoluteLocation);
            // Grouping elements hold their children in ElementList, in document order: Subtab
            // first, then Table.
            var tab = Assert.IsType<ElementTab>(Assert.Single(cam.ElementList));
            Assert.Equal(2, tab.ElementList.Count);
            var subtab = Assert.IsType<ElementSubtab>(tab.ElementList[0]);
            Assert.IsType<ElementTable>(tab.ElementList[1]);
            var slider = Assert.IsType<ElementSlider>(Assert.Single(subtab.ElementList));
            Assert.Equal("CamExposure", slider.AbsoluteLocation);

            var doc = new XmlDocument();
            // An empty Settings goes alongside the parsed structure, so only the structure content
            // is under test.
            parser.SaveSettings(doc, structure, new Settings());
            XmlNode structureNode = doc.SelectSingleNode("/FUNCTION/SENSOR/STRUCTURE");
            // The XPath walks the full nesting, so a flattened write would not match.
            Assert.NotNull(structureNode.SelectSingleNode("CONFIGURATION[@Id='Cam']/ELEMENT[@Type='Tab']/ELEMENT[@Type='Subtab']/ELEMENT[@Id='Exposure']"));

            // Parsing the written STRUCTURE node must rebuild the same nesting and the same
            // absolute location.
            var reread = parser.GetXmlStructure(structureNode);
            var rereadTab = (ElementTab)reread[0].ElementList[0];
            var rereadSlider = (ElementSlider)((ElementSubtab)rereadTab.ElementList[0]).ElementList[0];
            Assert.Equal("CamExposure", rereadSlider.AbsoluteLocation);
        }

        [Fact]
        public void GetXmlStructure_SkipsElementsWithoutTypeOrWithoutClass()
        {
            // NoType has no Type attribute and Check names a type with no structure element class.
            // Only the Tab is expected to survive, so the skipped entries do not stop the one
            // after them.
            const string xml =
                "<STRUCTURE><CONFIGURATION Id=\"C\">" +
                "<ELEMENT Id=\"NoType\" />" +
                "<ELEMENT Id=\"Check\" Type=\"Checkbox\" />" +
                "<ELEMENT Id=\"T\" Type=\"Tab\" />" +
                "</CONFIGURATION></STRUCTURE>";

            var elements = new XmlParser().GetXmlStructure(Root(xml))[0].ElementList;

            Assert.IsType<ElementTab>(Assert.Single(elements));
        }

        /// <summary>
        /// Each case gives parameter A a different bad Type; every case must leave exactly B.
        /// </summary>
        [Theory]
        [InlineData("")]                            // Type missing
        [InlineData("Type=\"NoSuchType\"")]         // Type not in the vocabulary
        [InlineData("Type=\"RadioButtons\"")]       // rewritten to Radiobuttons, which has no element class
        public void LoadParameter_MissingOrUnknownTypeIsLeftOut(string typeAttribute)
        {
            // B follows the bad parameter and shows that parsing goes on after a parameter is left
            // out.
            string xml = "<SETTINGS><CONFIGURATION Id=\"C\">" +
                         "<PARAMETER Id=\"A\" " + typeAttribute + " Value=\"1\" />" +
                         "<PARAMETER Id=\"B\" Type=\"Textbox\" Value=\"x\" />" +
                         "</CONFIGURATION></SETTINGS>";

            var elements = new XmlParser().GetXmlSettings(Root(xml)).ConfigurationList[0].ElementList;

            Assert.Equal("x", Assert.Single(elements).ValueString);
        }

        [Fact]
        public void GetXmlSettings_SkipsNonElementChild()
        {
            // A comment node sits between the two configurations; the test expects it to be
            // skipped and A and B to be kept in document order.
            const string xml = "<SETTINGS Version=\"1\">" +
                               "<CONFIGURATION Id=\"A\" />" +
                               "<!-- comment -->" +
                               "<CONFIGURATION Id=\"B\" />" +
                               "</SETTINGS>";

            Settings settings = new XmlParser().GetXmlSettings(Root(xml));

            Assert.Equal("1", settings.Version);
            Assert.Equal(new[] { "A", "B" }, settings.ConfigurationList.Select(c => c.Id));
        }

        [Fact]
        public void GetXmlSettings_ConstraintNamingNoSiblingEndsThatConfiguration()
        {
            // getConstrainValue throws on a missing sibling; the parameters loaded before it stay.
            const string xml = "<SETTINGS><CONFIGURATION Id=\"C\">" +
                               "<PARAMETER Id=\"A\" Type=\"Textbox\" />" +
                               "<PARAMETER Id=\"S\" Type=\"Slider\" Min=\"0\" Max=\"9\" ConstrainGE=\"Missing\" />" +
                               "<PARAMETER Id=\"B\" Type=\"Textbox\" />" +
                               "</CONFIGURATION><CONFIGURATION Id=\"D\" /></SETTINGS>";

            Settings settings = new XmlParser().GetXmlSettings(Root(xml));

            // D still loads, so the failure ends only configuration C, not the whole SETTINGS.
            Assert.Equal(2, settings.ConfigurationList.Count);
            // A was loaded before the bad constraint and stays; S and B after it are lost.
            Assert.Equal("A", Assert.Single(settings.ConfigurationList[0].ElementList).Id);
        }
    }
}
