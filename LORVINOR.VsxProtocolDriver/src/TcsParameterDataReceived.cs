using System.Xml;
using LORVINOR.VsxProtocolDriver.VsxFactory;

namespace LORVINOR.VsxProtocolDriver
{
    /// <summary>
    /// ParameterNode, StructureNode and Modifier start null until the reply fills them in.
    /// </summary>
    internal class TcsParameterDataReceived : TcsDataReceived
    {
        public XmlNode ParameterNode { get; set; }
        public XmlNode StructureNode { get; set; }
        public DataModifier Modifier { get; set; }
    }
}
