using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using LORVINOR.VsxProtocolDriver.DorbeVex.Data;
using LORVINOR.VsxProtocolDriver.DorbeVex.Vsx;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part003
{
    /// <summary>
    /// XmlDAO on the stand-in sensor's description (stubs/PxvSensor/description.xml), split as 003
    /// splits parameter 0xE200, through the VsxDocument that keeps the VSX controls and the PxV
    /// parameter bytes in step: bit fields of a shared parameter, a string parameter that names the
    /// sensor, a switched control (writing control values back: the PxV job tests).
    /// </summary>
    public class ParameterMappingTests
    {
        private readonly SortedList<uint, byte[]> _cache = new SortedList<uint, byte[]>();
        private readonly VsxDocument _doc;

        public ParameterMappingTests()
        {
            var description = new XmlDocument();
            description.Load(Path.Combine(AppContext.BaseDirectory, "description.xml"));
            XmlElement sensor = description.DocumentElement;
            string master = "<SENSOR>" + sensor["MAPPINGS"].OuterXml + "</SENSOR>";
            sensor.RemoveChild(sensor["MAPPINGS"]);
            var dao = new XmlDAO(master, sensor.OuterXml, string.Empty, string.Empty, string.Empty);
            _doc = new VsxDocument(dao, _cache, new SortedList<uint, byte[]>());
        }

        private string Value(string controlId) => _doc.GetParameterAttributeValue("General", controlId, "Value");

        [Fact]
        public void ParameterBytes_GiveControlValues()
        {
            _cache[0x3900] = new byte[] { 0x02 };
            _cache[0x0300] = Encoding.UTF8.GetBytes("PGV-7".PadRight(32, '\0'));
            _cache[0x5D00] = new byte[] { 0x02 };

            // true: the switch on 0x5D00 changed which controls are visible
            Assert.True(_doc.UpdateDocumentFromParameter(new uint[] { 0x3900, 0x0300, 0x5D00 }, new uint[0]));

            Assert.Equal("0", Value("0x390001"));                      // bit 0
            Assert.Equal("1", Value("0x390002"));                      // bit 1
            Assert.Equal("PGV-7", Value("0x030001"));
            Assert.Equal("PGV-7", _doc.GetSensorNode().Attributes["Name"].Value);
            Assert.Equal("0", _doc.GetParameterAttributeValue("General", "0x390001", "Visible")); // case "2"
            Assert.Equal("0.1 mm", _doc.GetCurrentItemName("General", "0x210001"));  // its own item 0, not the first in the document
        }
    }
}
