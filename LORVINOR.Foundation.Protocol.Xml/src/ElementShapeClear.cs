/*
 * Represents a Clear shape element that carries no geometry of its own. After the shared shape
 * loading it always forces Enable to false.
 */
using System;
using System.Xml;

namespace LORVINOR.Foundation.Protocol.Xml
{
    public class ElementShapeClear : ElementShapeBase
    {
        /// <summary>
        /// Return the type of this element
        /// </summary>
        public override Vsx.ParameterTypes Type
        {
            get { return Vsx.ParameterTypes.Clear; }
        }

        public override void LoadAttributesAndValue(XmlNode node)
        {
            base.LoadAttributesAndValue(node);

            _enable = false;
        }
    }
}
