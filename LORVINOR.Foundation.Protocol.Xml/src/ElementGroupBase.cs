using System;
using System.Collections.Generic;

namespace LORVINOR.Foundation.Protocol.Xml
{
    /// <summary>
    /// Base of the group elements (tab, subtab, table): an element that holds child elements.
    /// XmlParser fills ElementList when loading a structure and writes it inside the group's node.
    /// </summary>
    public abstract class ElementGroupBase : ElementBase
    {
        #region private fields

        List<IElement> _elementList = new List<IElement>();

        #endregion

        #region constructor
        protected ElementGroupBase()
            : base()
        {
        }

        #endregion

        #region public properties

        public List<IElement> ElementList
        {
            get { return _elementList; }
            set { _elementList = value; }
        }

        #endregion
    }
}
