/*
 * Describes a configuration: its elements, nested categories, identity, enable and multiple flags,
 * relative and absolute locations, and a pair of methods that read it from and write it to an XML
 * node.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace LORVINOR.Foundation.Protocol.Xml
{
    public interface IConfiguration
    {
        List<IElement> ElementList { get; set; }
        List<IConfiguration> CategoryList { get; set; }
        bool Enable { get; set; }
        string Id { get; set; }
        string Type { get; }
        string Name { get; set; }
        bool Multiple { get; set; }
        string AbsoluteLocation { get; set; }
        string RelativeLocation { get; set; }
        string ConfigurationType { get; }
        void LoadAttributesAndValue(XmlNode node);
        void SaveAttributesAndValue(XmlDocument doc, OutputConfiguration configuration, XmlElement node);
    }
}
