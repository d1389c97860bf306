/*
 * A group element whose Type is always Subtab; everything else is inherited from ElementGroupBase.
 */
using System;
using System.Xml;

namespace LORVINOR.Foundation.Protocol.Xml
{
    public class ElementSubtab : ElementGroupBase
    {
        #region constructor
        public ElementSubtab() : base()
        {
        }

        #endregion

        #region public properties
        public override Vsx.ParameterTypes Type
        {
            get { return Vsx.ParameterTypes.Subtab; }
        }

        #endregion
    }
}
