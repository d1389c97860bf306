/*
 * Holds a text-box parameter of an XML element and adds an optional maximum length and unit to
 * what ElementBase loads and saves. Load reads the base attributes first, then MaxLength and Unit
 * when they are present; Save writes each of them only when it differs from its default.
 */
using System;
using System.Xml;

namespace LORVINOR.Foundation.Protocol.Xml
{
    public class ElementTextbox : ElementBase
    {
        #region private fields
        /// <summary>
        /// -1 stands for no MaxLength attribute, and only values above -1 are written. An attribute
        /// that does not parse sets this to 0, which is then written back.
        /// </summary>
        int _maxLength = -1;
        string _unit = string.Empty;
        Vsx.ParameterTypes _type;

        #endregion

        #region constructor
        /// <summary>
        /// Type reports the value passed here.
        /// </summary>
        public ElementTextbox(Vsx.ParameterTypes type)
        {
            _type = type;
        }
        
        #endregion

        #region public properties
        public override Vsx.ParameterTypes Type
        {
            get { return _type; }
        }

        public int MaxLength
        {
            get { return _maxLength; }
        }

        public string Unit
        {
            get { return _unit; }
        }

        #endregion

        #region public method
        public override void LoadAttributesAndValue(XmlNode node)
        {
            base.LoadAttributesAndValue(node);

            XmlNode attribute = node.Attributes.GetNamedItem(Vsx.Attributes.MaxLength.ToString());
            if (attribute != null)
            {
                Int32.TryParse(attribute.Value, out _maxLength);
            }
            attribute = node.Attributes.GetNamedItem(Vsx.Attributes.Unit.ToString());
            if (attribute != null)
            {
                _unit = attribute.Value;
            }
        }

        public override void SaveAttributesAndValue(XmlDocument doc, OutputConfiguration configuration, XmlElement node)
        {
            base.SaveAttributesAndValue(doc, configuration, node);

            if (MaxLength > -1)
            {
                node.SetAttribute(Vsx.Attributes.MaxLength.ToString(), MaxLength.ToString());
            }
            // An empty unit means the attribute was absent, so it is not written.
            if (Unit != string.Empty)
            {
                node.SetAttribute(Vsx.Attributes.Unit.ToString(), Unit);
            }
        }

        #endregion
    }
}
