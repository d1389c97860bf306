/*
 * Represents a line stored as two integer points. DefaultString and ValueString both read and
 * write StartPoint and EndPoint in the "x1,y1;x2,y2" format. Loading always leaves the line
 * disabled.
 */
using System;
using System.Drawing;
using System.Xml;

namespace LORVINOR.Foundation.Protocol.Xml
{
    public class ElementShapeLine : ElementShapeBase
    {
        private Point _startPoint = new Point(0, 0);
        private Point _endPoint = new Point(0, 0);


        /// <summary>
        /// Return the type of this element
        /// </summary>
        public override Vsx.ParameterTypes Type
        {
            get { return Vsx.ParameterTypes.Line; }
        }

        /// <summary>
        /// A field containing the item's default values
        /// </summary>
        public override string DefaultString
        {
            get
            {
                // Formats the points as "x1,y1;x2,y2", the same text the setter expects.
                return StartPoint.X + "," + StartPoint.Y + ";" + EndPoint.X + "," + EndPoint.Y;
            }
            set
            {
                // Needs exactly two ';' parts. Each part is applied only if it splits into two ','
                // parts, so "1,2;bad" sets StartPoint to (1,2) and leaves EndPoint as it was.
                string[] split = value.Split(new char[] { ';' });

                if (split.Length == 2)
                {
                    for (int i = 0; i < split.Length; i++)
                    {
                        string[] split2 = split[i].Split(new char[] { ',' });
                        if (split2.Length == 2)
                        {
                            int valx = 0;
                            int valy = 0;
                            // Coordinates must be integers; "1.5" fails to parse and becomes 0.
                            int.TryParse(split2[0], out valx);
                            int.TryParse(split2[1], out valy);

                            if (i == 0)
                                StartPoint = new Point(valx, valy);
                            else if (i == 1)
                                EndPoint = new Point(valx, valy);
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
                return StartPoint.X + "," + StartPoint.Y + ";" + EndPoint.X + "," + EndPoint.Y;
            }
            set
            {
                // Parses exactly like the DefaultString setter; "0,0;10,5" gives StartPoint (0,0)
                // and EndPoint (10,5).
                string[] split = value.Split(new char[] { ';' });

                if (split.Length == 2)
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

                            if (i == 0)
                                StartPoint = new Point(valx, valy);
                            else if (i == 1)
                                EndPoint = new Point(valx, valy);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// The point where the Line starts
        /// </summary>
        public Point StartPoint
        {
            get { return _startPoint; }
            set { _startPoint = value; }
        }

        /// <summary>
        /// The point where the Line ends
        /// </summary>
        public Point EndPoint
        {
            get { return _endPoint; }
            set { _endPoint = value; }
        }

        public override void LoadAttributesAndValue(XmlNode node)
        {
            // The line is disabled after the base load, regardless of any Enable attribute.
            base.LoadAttributesAndValue(node);

            _enable = false;
        }
    }
}
