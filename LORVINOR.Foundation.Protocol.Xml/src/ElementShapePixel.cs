/*
 * Represents a single-point pixel element whose text form is "x,y". Both strings are written and
 * parsed with the invariant culture, so text formatted under one culture reads back the same under
 * another. Loading always disables the element.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Xml;

namespace LORVINOR.Foundation.Protocol.Xml
{
    public class ElementShapePixel : ElementShapeBase
    {
        /// <summary>
        /// Return the type of this element
        /// </summary>
        public override Vsx.ParameterTypes Type
        {
            get { return Vsx.ParameterTypes.Pixel; }
        }

        /// <summary>
        /// A field containing the item's default values
        /// </summary>
        public override string DefaultString
        {
            get
            {
                return DefaultLocation.X.ToString(CultureInfo.InvariantCulture) + "," + DefaultLocation.Y.ToString(CultureInfo.InvariantCulture);
            }
            set
            {
                // Only exactly two comma parts are accepted. "12.5,7" gives (12.5, 7), while
                // "1,2,3" leaves DefaultLocation unchanged.
                string[] split = value.Split(new char[] { ',' });
                if (split.Length == 2)
                {
                    float x;
                    float y;
                    // A coordinate that fails to parse is set to 0.
                    float.TryParse(split[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out x);
                    float.TryParse(split[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out y);
                    DefaultLocation = new PointF(x, y);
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
                return ShapeLocation.X.ToString(CultureInfo.InvariantCulture) + "," + ShapeLocation.Y.ToString(CultureInfo.InvariantCulture);
            }
            set
            {
                // Same rules as DefaultString, but the result goes to ShapeLocation.
                string[] split = value.Split(new char[] { ',' });
                if (split.Length == 2)
                {
                    float x;
                    float y;
                    float.TryParse(split[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out x);
                    float.TryParse(split[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out y);
                    ShapeLocation = new PointF(x, y);
                }
            }
        }

        public override void LoadAttributesAndValue(XmlNode node)
        {
            base.LoadAttributesAndValue(node);
            _enable = false;
        }
    }

}
