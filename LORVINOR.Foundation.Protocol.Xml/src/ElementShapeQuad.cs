/*
 * Represents a four-corner element kept in PointList. Both text forms are four "x,y" pairs joined
 * by ';' and parsed into PointList. The ValueString setter also derives ShapeLocation and Size
 * from the corners. Loading always disables the element.
 */
using System;
using System.Drawing;
using System.Xml;

namespace LORVINOR.Foundation.Protocol.Xml
{
    public class ElementShapeQuad : ElementShapeBase
    {
        /// <summary>
        /// Holds four points from construction; the setters write indexes 0 to 3 in place without
        /// resizing.
        /// </summary>
        private PointF[] _pointList = new PointF[] { new PointF(0, 0), new PointF(0, 0), new PointF(0, 0), new PointF(0, 0) };
        private Size _size;

        /// <summary>
        /// Return the type of this element
        /// </summary>
        public override Vsx.ParameterTypes Type
        {
            get { return Vsx.ParameterTypes.Quad; }
        }

        /// <summary>
        /// A field containing the item's default values
        /// </summary>
        public override string DefaultString
        {
            get
            {
                string retVal = string.Empty;

                for (int i = 0; i < PointList.Length; i++)
                {
                    // Floats are formatted in the current culture.
                    retVal += PointList[i].X + "," + PointList[i].Y;
                    if (i < PointList.Length - 1)
                        retVal += ";";
                }

                return retVal;
            }
            set
            {
                // Needs exactly four ';' parts. A pair that does not split into two ',' parts
                // keeps its old point. Coordinates parse as integers, so "1.5" becomes 0.
                string[] split = value.Split(new char[] { ';' });

                if (split.Length == 4)
                {
                    for (int i = 0; i < split.Length; i++)
                    {
                        string[] split2 = split[i].Split(new char[] { ',' });
                        if (split2.Length == 2)
                        {
                            int valx = 0;
                            int valy = 0;
                            int.TryParse(split2[0], out valx);
                            int.TryParse(split2[1], out valy);

                            // The integer Point converts implicitly to PointF.
                            PointList[i] = new Point(valx, valy);
                        }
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
                string retVal = string.Empty;

                for (int i = 0; i < PointList.Length; i++)
                {
                    retVal += PointList[i].X + "," + PointList[i].Y;
                    if (i < PointList.Length - 1)
                        retVal += ";";
                }

                return retVal;
            }
            set
            {
                string[] split = value.Split(new char[] { ';' });

                if (split.Length == 4)
                {
                    for (int i = 0; i < split.Length; i++)
                    {
                        string[] split2 = split[i].Split(new char[] { ',' });
                        if (split2.Length == 2)
                        {
                            int valx = 0;
                            int valy = 0;
                            int.TryParse(split2[0], out valx);
                            int.TryParse(split2[1], out valy);

                            PointList[i]=new Point(valx, valy);
                        }
                    }
                }

                // Runs even when parsing rejected the text, recomputing from the existing points.
                ShapeLocation = PointList[0];
                // Assumes point 1 lies below point 0 and point 3 beside it. "0,0;0,10;20,10;20,0"
                // gives ShapeLocation (0,0), Height 10 and Width 20. The casts truncate fractions,
                // and reversed corners give negative sizes.
                _size.Height = (int)(PointList[1].Y - PointList[0].Y);
                _size.Width = (int)(PointList[3].X - PointList[0].X);
            }
        }

        /// <summary>
        /// A field containing the default points of this item
        /// </summary>
        public PointF[] PointList
        {
            get { return _pointList; }
            // An array with fewer than four points makes the ValueString setter throw
            // IndexOutOfRangeException, because it reads index 3.
            set { _pointList = value; }
        }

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
