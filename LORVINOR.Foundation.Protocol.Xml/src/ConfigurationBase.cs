/*
 * Holds the attributes and child lists that configuration nodes share, and moves the shared
 * attributes between those nodes and an XML element. LoadAttributesAndValue copies Id, Name, Type,
 * Enable and Multiple from a node's attributes into the fields. SaveAttributesAndValue writes them
 * back in the form LoadAttributesAndValue reads, so a load followed by a save keeps their values.
 * Both methods are virtual, so subclasses can extend them with their own attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace LORVINOR.Foundation.Protocol.Xml
{
    /// <summary>
    /// Base of setting, structure and category configurations: reads and writes the attributes
    /// they share (Id, Name, Type, Enable, Multiple). The locations are resolved by the subclasses.
    /// </summary>
    public abstract class ConfigurationBase : IConfiguration
    {
        #region private fields

        /// <summary>
        /// The lists start empty. The setters replace the list object itself, so a caller still
        /// holding the old list no longer sees the one the configuration uses.
        /// </summary>
        List<IElement> _elementList = new List<IElement>();
        List<IConfiguration> _categoryList = new List<IConfiguration>();
        /// <summary>
        /// These defaults are exactly what SaveAttributesAndValue leaves out: Enable true and
        /// Multiple false are not written, and an empty Name or Type is skipped.
        /// </summary>
        bool _enable = true;
        string _id = string.Empty;
        /// <summary>
        /// Type has no setter, so inside this class only LoadAttributesAndValue changes it.
        /// </summary>
        string _type = string.Empty;
        string _name = string.Empty;
        bool _multiple;
        string _absoluteLocation = string.Empty;
        string _relativeLocation = string.Empty;

        #endregion

        #region constructor
        protected ConfigurationBase()
        {
        }

        #endregion

        #region public properties

        public List<IElement> ElementList
        {
            get { return _elementList; }
            set { _elementList = value; }
        }

        public List<IConfiguration> CategoryList
        {
            get { return _categoryList; }
            set { _categoryList = value; }
        }

        public bool Enable
        {
            get { return _enable; }
            set { _enable = value; }
        }

        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Type
        {
            get { return _type; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public bool Multiple
        {
            get { return _multiple; }
            set { _multiple = value; }
        }

        public string AbsoluteLocation
        {
            get { return _absoluteLocation; }
            set { _absoluteLocation = value; }
        }

        public string RelativeLocation
        {
            get { return _relativeLocation; }
            set { _relativeLocation = value; }
        }

        /// <summary>
        /// Each subclass returns its own fixed name here, for example "CategoryConfiguration".
        /// </summary>
        public abstract string ConfigurationType { get; }

        #endregion

        #region public methods

        /// <summary>
        /// Reads the shared attributes, leaving a property unchanged when its attribute is missing.
        /// Enable and Multiple count as set only for "1" or "true", as in ElementBase.
        /// </summary>
        public virtual void LoadAttributesAndValue(XmlNode node)
        {
            // Attribute names come from the Vsx.Attributes member names through ToString, so the
            // XML attribute name equals the enum member name.
            XmlNode attribute = node.Attributes.GetNamedItem(Vsx.Attributes.Id.ToString());
            if (attribute != null)
            {
                Id = attribute.Value;
            }
            attribute = node.Attributes.GetNamedItem(Vsx.Attributes.Name.ToString());
            if (attribute != null)
            {
                Name = attribute.Value;
            }
            attribute = node.Attributes.GetNamedItem(Vsx.Attributes.Type.ToString());
            if (attribute != null)
            {
                _type = attribute.Value;
            }
            // Only exactly "1" or "true" sets the flag, because the comparison is case-sensitive;
            // "0", "false", "TRUE" and "yes" all give false.
            attribute = node.Attributes.GetNamedItem(Vsx.Attributes.Enable.ToString());
            if (attribute != null)
            {
                Enable = attribute.Value == "1" || attribute.Value == "true";
            }
            attribute = node.Attributes.GetNamedItem(Vsx.Attributes.Multiple.ToString());
            if (attribute != null)
            {
                Multiple = attribute.Value == "1" || attribute.Value == "true";
            }
        }

        /// <summary>
        /// Writes Id always and the other shared attributes only when they differ from their
        /// defaults, in both output configurations.
        /// </summary>
        public virtual void SaveAttributesAndValue(XmlDocument doc, OutputConfiguration configuration, XmlElement node)
        {
            // Id is written even when it is empty, so every saved node carries an Id attribute,
            // possibly with an empty value.
            XmlAttribute attributeId = doc.CreateAttribute(Vsx.Attributes.Id.ToString());
            attributeId.Value = Id;
            node.SetAttributeNode(attributeId);

            if (Name != string.Empty)
            {
                XmlAttribute attributeName = doc.CreateAttribute(Vsx.Attributes.Name.ToString());
                attributeName.Value = Name;
                node.SetAttributeNode(attributeName);
            }
            if (Type != string.Empty)
            {
                XmlAttribute attributeType = doc.CreateAttribute(Vsx.Attributes.Type.ToString());
                attributeType.Value = Type;
                node.SetAttributeNode(attributeType);
            }
            // Only the non-default value is written, as "0". On load a missing attribute leaves
            // Enable unchanged, and that is true on a fresh object, so the pair round-trips.
            if (!Enable)
            {
                XmlAttribute attributeEnable = doc.CreateAttribute(Vsx.Attributes.Enable.ToString());
                attributeEnable.Value = "0";
                node.SetAttributeNode(attributeEnable);
            }
            // Multiple is written as "1" only when true, and LoadAttributesAndValue reads that
            // back as true.
            if (Multiple)
            {
                XmlAttribute attributeMultiple = doc.CreateAttribute(Vsx.Attributes.Multiple.ToString());
                attributeMultiple.Value = "1";
                node.SetAttributeNode(attributeMultiple);
            }
        }
        #endregion
    }
}
