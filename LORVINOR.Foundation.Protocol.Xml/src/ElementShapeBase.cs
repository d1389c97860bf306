/*
 * Adds the default and current locations shared by shape elements, and shape-specific loading of
 * colours and time. DefaultLocation and ShapeLocation are plain fields that subclasses fill when
 * their DefaultString and ValueString setters parse text.
 */
using System.Drawing;
using System.Xml;

namespace LORVINOR.Foundation.Protocol.Xml
{
    /// <summary>
    /// Parent for all the other shapes
    /// </summary>
    public abstract class ElementShapeBase : ElementBase
    {
        private PointF _defaultLocation;
        private PointF _shapeLocation;
                

        /// <summary>
        /// A field containing the item's default location
        /// </summary>
        public PointF DefaultLocation
        {
            get { return _defaultLocation; }
            set{ _defaultLocation = value; }
        }

        /// <summary>
        /// A field containing the item's shape location
        /// </summary>
        public PointF ShapeLocation
        {
            get { return _shapeLocation; }
            set { _shapeLocation = value; }
        }

        public override void LoadAttributesAndValue(XmlNode node)
        {
            // The base load runs first. Color is then read again so that a shape without the
            // attribute gets red instead of the base black.
            base.LoadAttributesAndValue(node);

            XmlNode subNode = node.Attributes.GetNamedItem(Vsx.Attributes.Color.ToString());
            if (subNode != null)
            {
                _color = Vsx.getCurrentColor(subNode.Value);
            }
            else
            {
                _color = Color.Red;
            }
            subNode = node.Attributes.GetNamedItem(Vsx.Attributes.FillColor.ToString());
            if (subNode != null)
            {
                _fillColor = Vsx.getCurrentColor(subNode.Value);
            }
            else
            {
                // Alpha 0 makes the default fill fully transparent. Time is read only when
                // present, otherwise it keeps its previous value.
                _fillColor = Color.FromArgb(0, Color.Red);
            }
            subNode = node.Attributes.GetNamedItem(Vsx.Attributes.Time.ToString());
            if (subNode != null)
            {
                _time = subNode.Value;
            }
        }
    }
}
