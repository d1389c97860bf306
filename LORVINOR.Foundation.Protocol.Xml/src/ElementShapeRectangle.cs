/*
 * Represents a rectangle with a floating-point corner and an integer size. DefaultString maps to
 * DefaultLocation and DefaultSize, and ValueString to ShapeLocation and Size, each as
 * "x;y;width;height". Loading always disables the element.
 */
using System;
using System.Drawing;
using System.Xml;

namespace LORVINOR.Foundation.Protocol.Xml
{
    public class ElementShapeRectangle : ElementShapeBase
    {
        private Size _defaultSize;
        private Size _size;


        /// <summary>
        /// Return the type of this element
        /// </summary>
        public override Vsx.ParameterTypes Type
        {
            get { return Vsx.ParameterTypes.Rectangle; }
        }

        /// <summary>
        /// A field containing the item's default values
        /// </summary>
        public override string DefaultString
        {
            get
            {
                // Floats and sizes are formatted in the current culture, joined by ';'.
                return DefaultLocation.X + ";" + DefaultLocation.Y + ";" + DefaultSize.Width + ";" + DefaultSize.Height;
            }
            set
            {
                // Only exactly four ';' parts are applied. There is no comma fallback, so
                // "5,6,100,40" changes nothing.
                string[] split = value.Split(new char[] { ';' });
                if (split.Length == 4)
                {
                    float x = 0;
                    float y = 0;
                    // The location parses as float in the current culture and the sizes as int. A
                    // failed part becomes 0, so "5;6;100.5;40" gives width 0.
                    float.TryParse(split[0], out x);
                    float.TryParse(split[1], out y);
                    DefaultLocation = new PointF(x, y);

                    int width = 0;
                    int height = 0;
                    int.TryParse(split[2], out width);
                    int.TryParse(split[3], out height);
                    DefaultSize = new Size(width, height);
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
                return ShapeLocation.X + ";" + ShapeLocation.Y + ";" + Size.Width + ";" + Size.Height;
            }
            set
            {
                // Same rules as DefaultString; "5;6;100;40" sets ShapeLocation (5,6) and Size 100
                // by 40.
                string[] split = value.Split(new char[] { ';' });
                if (split.Length == 4)
                {
                    float x = 0;
                    float y = 0;
                    float.TryParse(split[0], out x);
                    float.TryParse(split[1], out y);
                    ShapeLocation = new PointF(x, y);

                    int width = 0;
                    int height = 0;
                    int.TryParse(split[2], out width);
                    int.TryParse(split[3], out height);
                    Size = new Size(width, height);
                }
            }
        }

        /// <summary>
        /// The item's default size
        /// </summary>
        public Size DefaultSize
        {
            get { return _defaultSize; }
            set { _defaultSize = value; }
        }

        /// <summary>
        /// The item's size
        /// </summary>
        public Size Size
        {
            get { return _size; }
            set { _size = value; }
        }

        public override void LoadAttributesAndValue(XmlNode node)
        {
            base.LoadAttributesAndValue(node);

            _enable = false;
        }
    }
}
