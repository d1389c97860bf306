/*
 * Checks how the driver turns a slash-separated parameter location into tab, subtab and group
 * names by walking a nested Page tree, one location segment per level, and leaving every deeper
 * name empty once a segment finds no match.
 */
using System.Xml;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part004
{
    /// <summary>
    /// The tab, subtab and group names the driver gives a parameter from the structure reply and the parameter's location.
    /// </summary>
    public class ReplyParsingTests
    {
        /// <summary>
        /// One page on each level: Config "Cam" holds tab T1, which holds subtab S1, which holds
        /// group G1.
        /// </summary>
        private const string Structure =
            "<Structure><Config Id=\"Cam\"><Page Id=\"T1\" Type=\"Tab\" Name=\"Tab one\"><Page Id=\"S1\" Type=\"Subtab\" Name=\"Sub one\">" +
            "<Page Id=\"G1\" Type=\"Group\" Name=\"Group one\"/></Page></Page></Config></Structure>";

        /// <summary>
        /// Returns the document element, so GetStructureNames starts from the Structure element
        /// itself, not from the document.
        /// </summary>
        private static XmlNode Node(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        /// <summary>
        /// S9 matches no subtab, so the group stays empty even though G1 exists under S1; the empty
        /// segment in "Cam//T1" still reaches the tab; "Other" matches no Config, so all three
        /// names stay empty.
        /// </summary>
        [Theory]
        [InlineData("Cam/T1/S1/G1", "Tab one", "Sub one", "Group one")]
        [InlineData("Cam/T1/S9/G1", "Tab one", "", "")]
        [InlineData("Cam//T1", "Tab one", "", "")]
        [InlineData("Other/T1", "", "", "")]
        public void StructureNamesFollowTheLocationUntilALevelIsMissing(string location, string tab, string subtab, string group)
        {
            Assert.Equal((tab, subtab, group), VsxProtocolDriverImpl.GetStructureNames(Node(Structure), location));
        }
    }
}
