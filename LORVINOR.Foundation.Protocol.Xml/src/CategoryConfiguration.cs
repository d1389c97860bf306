using System;
using System.Xml;

namespace LORVINOR.Foundation.Protocol.Xml
{
    /// <summary>
    /// CATEGORY under a setting configuration; it holds the parameters of that category in
    /// ElementList. It sits under SETTINGS like its configuration, so it reads and writes its
    /// Location and resolves its absolute location as a setting configuration does.
    /// </summary>
    public class CategoryConfiguration : SettingConfiguration
    {
        #region public properties

        public override string ConfigurationType
        {
            get { return "CategoryConfiguration"; }
        }
        #endregion

        #region constructor
        public CategoryConfiguration()
            : base()
        {
        }

        #endregion
    }
}
