/*
 * A group element whose Type is always Tab; everything else is inherited from ElementGroupBase.
 */
using System;
using System.Xml;

namespace LORVINOR.Foundation.Protocol.Xml
{
    public class ElementTab : ElementGroupBase
    {
        #region constructor
        public ElementTab() : base()
        {
        }

        #endregion

        #region public properties
        public override Vsx.ParameterTypes Type
        {
            get { return Vsx.ParameterTypes.Tab; }
        }

        #endregion
    }
}
