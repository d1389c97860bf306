/*
 * Represents a text label placed at a point, with its string and font size. Text and FontSize come
 * only from the node's attributes during loading, and the save override writes them after the base
 * attributes. Both location strings use "x;y" with an "x,y" fallback, and loading always disables
 * the element.
 */
using System;
using System.Drawing;
using System.Xml;

namespace LORVINOR.Foundation.Protocol.Xml
{
    public class ElementShapeText : ElementShapeBase
    {
        private string _text="";
        /// <summary>
        /// Stays 8 unless loading finds a FontSize attribute.
        /// </summary>
        private int _fontSize=8;

        public string Text
        {
            get { return _text; }
        }

        /// <summary>
        /// Return the type of this element
        /// </summary>
        public override Vsx.ParameterTypes Type
        {
            get { return Vsx.ParameterTypes.Text; }
        }

        public int FontSize
        {
            get { return _fontSize; }
        }

        /// <summary>
        /// A field containing the item's default values
        /// </summary>
        public override string DefaultString
        {
            get
            {
                // Always formats with ';', so the comma form accepted by the setter is never
                // produced.
                return DefaultLocation.X + ";" + DefaultLocation.Y;
            }
            set
            {
                // Tries ';' first, then ','. "3,4" has a single ';' part, so the comma branch
                // gives (3,4). Any other part count leaves DefaultLocation unchanged, and a part
                // that fails to parse becomes 0.
                string[] split = value.Split(new char[] { ';' });
                if (split.Length == 2)
                {
                    float x = 0;
                    float y = 0;
                    float.TryParse(split[0], out x);
                    float.TryParse(split[1], out y);
                    DefaultLocation = new PointF(x, y);
                }
                else
                {
                    split = value.Split(new char[] { ',' });
                    if (split.Length == 2)
                    {
                        float x = 0;
                        float y = 0;
                        float.TryParse(split[0], out x);
                        float.TryParse(split[1], out y);
                        DefaultLocation = new PointF(x, y);
                    }
                }
            }
        }

        /// <summary>
        /// A field containing the item's value string
        /// </summary>
        public override string ValueString
        {
            get
            {
                return ShapeLocation.X + ";" + ShapeLocation.Y;
            }
            set
            {
                // Same rules as DefaultString, but the result goes to ShapeLocation.
                string[] split = value.Split(new char[] { ';' });
                if (split.Length == 2)
                {
                    float x = 0;
                    float y = 0;
                    float.TryParse(split[0], out x);
                    float.TryParse(split[1], out y);
                    ShapeLocation = new PointF(x, y);
                }
                else
                {
                    split = value.Split(new char[] { ',' });
                    if (split.Length == 2)
                    {
                        float x = 0;
                        float y = 0;
                        float.TryParse(split[0], out x);
                        float.TryParse(split[1], out y);
                        ShapeLocation = new PointF(x, y);
                    }
                }
            }
        }

        public override void LoadAttributesAndValue(XmlNode node)
        {
            base.LoadAttributesAndValue(node);
            
            // Disabled after the base load, so any Enable attribute is overridden.
            _enable = false;

            XmlNode subNode = node.Attributes.GetNamedItem(Vsx.Attributes.Text.ToString());
            if (subNode != null)
            {
                _text = subNode.Value;
            }

            subNode = node.Attributes.GetNamedItem(Vsx.Attributes.FontSize.ToString());
            if (subNode != null)
            {
                // The attribute text is turned into a number by Vsx.GetValueFromString with the
                // Sizes enumeration.
                _fontSize = Vsx.GetValueFromString<Vsx.Sizes>(subNode.Value);
            }
        }

        public override void SaveAttributesAndValue(XmlDocument doc, OutputConfiguration configuration, XmlElement node)
        {
            // The base attributes are written first; the two below are then added to the same
            // element.
            base.SaveAttributesAndValue(doc, configuration, node);

            // Text is written even when it is empty.
            XmlAttribute attrText = doc.CreateAttribute(Vsx.Attributes.Text.ToString());
            attrText.Value = Text;
            node.SetAttributeNode(attrText);

            XmlAttribute attrFontSize = doc.CreateAttribute(Vsx.Attributes.FontSize.ToString());
            // The numeric size is turned back into text by Vsx.getCurrentSizeDescription.
            attrFontSize.Value = Vsx.getCurrentSizeDescription(FontSize);
            node.SetAttributeNode(attrFontSize);            
        }
    }

}
