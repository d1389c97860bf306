/*
 * Represents a circle whose geometry is a centre point and an integer radius. DefaultString feeds
 * DefaultLocation and ValueString feeds ShapeLocation. Both share Radius, so whichever string is
 * set last decides the radius. Loading always leaves the circle disabled.
 */
using System;
using System.Drawing;
using System.Xml;

namespace LORVINOR.Foundation.Protocol.Xml
{
    public class ElementShapeCircle : ElementShapeBase
    {
        private int _radius;


        /// <summary>
        /// Return the type of this element
        /// </summary>
        public override Vsx.ParameterTypes Type
        {
            get { return Vsx.ParameterTypes.Circle; }
        }

        /// <summary>
        /// A field containing the item's default values
        /// </summary>
        public override string DefaultString
        {
            get
            {
                // Always joins with ';' and formats floats in the current culture, so the comma
                // form accepted by the setter is never produced.
                return DefaultLocation.X + ";" + DefaultLocation.Y + ";" + Radius;
            }
            set
            {
                // Tries "x;y;r" first, then "x,y,r"; any other part count leaves the location and
                // radius untouched. A part that fails to parse becomes 0, because TryParse sets
                // its output to 0 on failure.
                string[] split = value.Split(new char[] { ';' });
                if (split.Length == 3)
                {
                    float x = 0;
                    float y = 0;
                    float.TryParse(split[0], out x);
                    float.TryParse(split[1], out y);
                    DefaultLocation = new PointF(x, y);

                    int rad = 0;
                    int.TryParse(split[2], out rad);
                    // Negative radii are clamped, so "10;20;-5" gives location (10,20) and Radius
                    // 0.
                    Radius = Math.Max(0, rad);
                }
                else
                {
                    split = value.Split(new char[] { ',' });
                    if (split.Length == 3)
                    {
                        float x = 0;
                        float y = 0;
                        float.TryParse(split[0], out x);
                        float.TryParse(split[1], out y);
                        DefaultLocation = new PointF(x, y);

                        int rad = 0;
                        int.TryParse(split[2], out rad);
                        Radius = Math.Max(0, rad);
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
                return ShapeLocation.X + ";" + ShapeLocation.Y + ";" + Radius;
            }
            set
            {
                // Same parsing as DefaultString but targets ShapeLocation. "10,20,5" has a single
                // ';' part, so the comma branch gives (10,20) and Radius 5.
                string[] split = value.Split(new char[] { ';' });
                if (split.Length == 3)
                {
                    float x = 0;
                    float y = 0;
                    float.TryParse(split[0], out x);
                    float.TryParse(split[1], out y);
                    ShapeLocation = new PointF(x, y);

                    int rad = 0;
                    // The radius must be an integer; "5.5" fails to parse and becomes 0.
                    int.TryParse(split[2], out rad);
                    Radius = Math.Max(0, rad);
                }
                else
                {
                    split = value.Split(new char[] { ',' });
                    if (split.Length == 3)
                    {
                        float x = 0;
                        float y = 0;
                        float.TryParse(split[0], out x);
                        float.TryParse(split[1], out y);
                        ShapeLocation = new PointF(x, y);

                        int rad = 0;
                        int.TryParse(split[2], out rad);
                        Radius = Math.Max(0, rad);
                    }
                }
            }
        }

        /// <summary>
        /// The item's radius
        /// </summary>
        public int Radius
        {
            get { return _radius; }
            set { _radius = value; }
        }

        public override void LoadAttributesAndValue(XmlNode node)
        {
            // Circles are always disabled after loading, which overrides any Enable attribute.
            base.LoadAttributesAndValue(node);

            _enable = false;
        }
    }
}
