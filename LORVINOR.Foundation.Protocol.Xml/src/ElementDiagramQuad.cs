using System;
using System.Drawing;
using System.Globalization;
using System.Xml;

namespace LORVINOR.Foundation.Protocol.Xml
{
    /// <summary>
    /// A quad whose value also records world coordinates. After each value is set, they are a copy
    /// of the parsed point list.
    /// </summary>
    public class ElementDiagramQuad : ElementShapeQuad
    {

        /// <summary>
        /// a list of 4 PointFs representing the World Coordinates
        /// </summary>
        private PointF[] _worlPoints;


        public ElementDiagramQuad()
            : base()
        {
            // Four entries, to match the four corners that the base quad parses.
            _worlPoints = new PointF[4];

        }

        /// <summary>
        /// Return the type of this element
        /// </summary>
        public override Vsx.ParameterTypes Type
        {
            get { return Vsx.ParameterTypes.QuadDiagram; }
        }


        /// <summary>
        /// A field containing the item's value string
        /// </summary>
        public override string ValueString
        {
            get
            {
                string retVal = string.Empty;

                // Serialises the world points rather than PointList, as "x,y;x,y;x,y;x,y".
                for (int i = 0; i < WorldCoordinates.Length; i++)
                {
                    retVal += WorldCoordinates[i].X.ToString(CultureInfo.InvariantCulture) + "," + WorldCoordinates[i].Y.ToString(CultureInfo.InvariantCulture);
                    if (i < WorldCoordinates.Length - 1)
                        retVal += ";";
                }

                return retVal;
            }
            set
            {
                base.ValueString = value;

                // Cloned so later edits to PointList do not change the world coordinates.
                _worlPoints = (PointF[])PointList.Clone();
            }
        }

        /// <summary>
        /// Extract the double vlaue and populate the input Rectangle with the 
        /// correct values.
        /// </summary>
        /// <param name="valStrings">the input string</param>
        /// <param name="rec">the rectangle output structure</param>
        private void extractVal(string[] valStrings, out RectangleF rec)
        {
            float left = 0, top = 0;
            float.TryParse(valStrings[0], out left);
            float.TryParse(valStrings[2], out top);

            float width = 0;
            float height = 0;
            float.TryParse(valStrings[1], out width);
            width -= left;
            float.TryParse(valStrings[3], out height);
            height -= top;

            rec = new RectangleF(left, top, width, height);
        }

        /// <summary>
        /// A list of float arrays containing World Coordinates
        /// </summary>
        public PointF[] WorldCoordinates
        {
            get { return _worlPoints; }
        }

  
    }
}
