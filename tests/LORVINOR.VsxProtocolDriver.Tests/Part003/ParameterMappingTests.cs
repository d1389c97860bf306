using System.Collections.Generic;
using System.Text;
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using LORVINOR.VsxProtocolDriver.DorbeVex.Data;
using LORVINOR.VsxProtocolDriver.DorbeVex.Vsx;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part003
{
    /// <summary>
    /// XmlDAO on a small sensor description, through the VsxDocument that keeps the VSX controls
    /// and the PxV parameter bytes in step: bit fields of a shared parameter, a string parameter,
    /// a switched control, and the way back from control values to parameter bytes.
    /// </summary>
    public class ParameterMappingTests
    {
        internal const string Mappings =
            "<MAPPINGS>" +
            "<PARAMETER Id=\"0x9800\" Size=\"1\">" +
            "<CONTROL Id=\"0x980001\" LeftShift=\"0\" BitSize=\"4\"/>" +
            "<CONTROL Id=\"0x980002\" LeftShift=\"4\" BitSize=\"4\"/>" +
            "</PARAMETER>" +
            "<PARAMETER Id=\"0x0300\" Size=\"8\"><CONTROL Id=\"0x030001\"/></PARAMETER>" +
            "<PARAMETER Id=\"0x2700\" Size=\"1\"><CONTROL Id=\"0x270001\"/></PARAMETER>" +
            "<PARAMETER Id=\"0x4100\" Size=\"2\"><CONTROL Id=\"0x410001\" ValueType=\"int16\"/></PARAMETER>" +
            "</MAPPINGS>";

        internal const string Settings =
            "<SETTINGS><CONFIGURATION Id=\"General\" Type=\"Default\">" +
            "<PARAMETER Id=\"0x980001\" Value=\"0\" Visible=\"1\" Type=\"Spinbox\" ValueType=\"uint\"/>" +
            "<PARAMETER Id=\"0x980002\" Value=\"0\" Visible=\"1\" Type=\"Spinbox\" ValueType=\"uint\"/>" +
            "<PARAMETER Id=\"0x030001\" Value=\"\" Visible=\"1\" Type=\"Textbox\" ValueType=\"string\"/>" +
            "<PARAMETER Id=\"0x270001\" Value=\"0\" Visible=\"1\" Type=\"Spinbox\" ValueType=\"uint\"/>" +
            "<PARAMETER Id=\"0x410001\" Value=\"0\" Visible=\"1\" Type=\"Spinbox\"/>" +
            "</CONFIGURATION></SETTINGS>" +
            "<STRUCTURE/>" +
            "<VERSION><FEATURE Id=\"ParameterView\"/></VERSION>";

        private const string Switch =
            "<MAPPINGS><SWITCH Control=\"0x980001\">" +
            "<CASE Value=\"2\"><CONTROL Id=\"0x410001\" Visible=\"0\"/></CASE>" +
            "<CASE Value=\"3\"><CONTROL Id=\"0x410001\" Visible=\"1\"/></CASE>" +
            "</SWITCH></MAPPINGS>";

        private readonly SortedList<uint, byte[]> _cache = new SortedList<uint, byte[]>();
        private readonly VsxDocument _doc;

        public ParameterMappingTests()
        {
            string master = "<SENSOR Type=\"PXV\">" + Mappings + Switch + "</SENSOR>";
            string sensor = "<SENSOR Type=\"PXV\" Name=\"\" Firmware=\"\">" + Settings + "</SENSOR>";
            var dao = new XmlDAO(master, sensor, string.Empty, string.Empty, string.Empty);
            _doc = new VsxDocument(dao, _cache, new SortedList<uint, byte[]>());
        }

        private string Value(string controlId) => _doc.GetParameterAttributeValue("General", controlId, "Value");

        [Fact]
        public void ParameterBytes_GiveControlValues()
        {
            _cache[0x9800] = new byte[] { 0x52 };
            _cache[0x0300] = Encoding.UTF8.GetBytes("PXV-7\0\0\0");

            _doc.UpdateDocumentFromParameter(new uint[] { 0x9800, 0x0300 }, new uint[0]);

            Assert.Equal("2", Value("0x980001"));                      // low nibble
            Assert.Equal("5", Value("0x980002"));                      // high nibble
            Assert.Equal("PXV-7", Value("0x030001"));
            Assert.Equal("PXV-7", _doc.GetSensorNode().Attributes["Name"].Value);
            Assert.Equal("0", _doc.GetParameterAttributeValue("General", "0x410001", "Visible")); // case "2"
        }

        [Fact]
        public void ControlValues_GiveParameterBytes()
        {
            _cache[0x9800] = new byte[] { 0x52 };

            _doc.UpdateParameterFromDocument(
                new SortedList<string, string> { { "0x980002", "7" }, { "0x410001", "-2" }, { "Unmapped", "1" } },
                out uint[] defaultIds, out uint[] fieldbusIds);

            Assert.Equal(new byte[] { 0x72 }, _cache[0x9800]);         // only the high nibble changes
            Assert.Equal(new byte[] { 0xFE, 0xFF }, _cache[0x4100]);   // ValueType from the mapping
            Assert.Equal(new uint[] { 0x4100, 0x9800 }, defaultIds);
            Assert.Empty(fieldbusIds);
        }
    }
}
