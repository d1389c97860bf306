/*
 * A group element whose Type is always Table; everything else is inherited from ElementGroupBase.
 */
using System;
using System.Xml;

namespace LORVINOR.Foundation.Protocol.Xml
{
    public class ElementTable : ElementGroupBase
    {
        #region constructor
        public ElementTable() : base()
        {
        }

        #endregion

        #region public properties
        public override Vsx.ParameterTypes Type
        {
            get { return Vsx.ParameterTypes.Table; }
        }

        #endregion
    }
}
