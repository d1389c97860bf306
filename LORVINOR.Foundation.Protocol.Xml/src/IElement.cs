using System;
using System.Xml;
using System.Drawing;

namespace LORVINOR.Foundation.Protocol.Xml {
    /// <summary>
    /// Raised with the element whose value changed, so one handler can serve many elements.
    /// </summary>
    public delegate void ValueChangedEventHandler(IElement changedElement);
    /// <summary>
    /// Selects what SaveAttributesAndValue writes: All writes every attribute, OnlyValue writes
    /// just the value.
    /// </summary>
    public enum OutputConfiguration { All, OnlyValue };

    /// <summary>
    /// This interface defines a default for every element. In comparison to the xsd, this interface is on a high level,
    /// so that it offers basic properties to all elements and specifies a base directory that makes it operable for different xml nodes.
    /// </summary>
    public interface IElement {
        event ValueChangedEventHandler ValueChanged;

        String Id { get; }
        String Name { get; }
        String AbsoluteLocation { get; }
        String Help { get; }
        Boolean Enable { get; }
        Boolean Visible { get; }
        String UserLevel { get; }
        Color Color { get; }

        String ValueType { get; }
        String ValueString { get; }
        String ConfigurationId { get; }
        String ConfigurationVersion { get; }
        String SettingsVersion { get; }
        String RelativeLocation { get; }
        Vsx.ParameterTypes Type { get; }

        /// <summary>
        /// This function loads the data of a given element into the wrapper.
        /// </summary>
        /// <param name="node">The source element.</param>
        void LoadAttributesAndValue(XmlNode node);

        /// <summary>
        /// Writes this element into node; doc is used to create the attributes and children that go
        /// into it.
        /// </summary>
        void SaveAttributesAndValue(XmlDocument doc, OutputConfiguration configuration, XmlElement node);
    }
}
