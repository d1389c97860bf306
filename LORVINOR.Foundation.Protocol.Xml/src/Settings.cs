/*
 * Holds the root data of a settings document: its version and a list of configurations. Load reads
 * the Version attribute when it is present and otherwise keeps the current value; Save writes it
 * only when it is non-empty. Neither method reads or writes the configuration list.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace LORVINOR.Foundation.Protocol.Xml
{
    public class Settings
    {
        #region private fields

        /// <summary>
        /// Starts as an empty list; the setter replaces the list object itself.
        /// </summary>
        List<IConfiguration> _configurationList = new List<IConfiguration>();
        /// <summary>
        /// Empty means no version, and Save then writes no Version attribute.
        /// </summary>
        string _version = string.Empty;

        #endregion


        #region constructors

        #endregion


        #region public properties

        public List<IConfiguration> ConfigurationList
        {
            get { return _configurationList; }
            set { _configurationList = value; }
        }

        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }
        #endregion


        #region public methods
        public void LoadAttributesAndValue(XmlNode node)
        {
            XmlNode attribute = node.Attributes.GetNamedItem(Vsx.Attributes.Version.ToString());
            if (attribute != null)
            {
                Version = attribute.Value;
            }
        }

        public virtual void SaveAttributesAndValue(XmlDocument doc, OutputConfiguration configuration, XmlElement node)
        {
            if (Version != string.Empty)
            {
                XmlAttribute attributeVersion = doc.CreateAttribute(Vsx.Attributes.Version.ToString());
                attributeVersion.Value = Version;
                node.SetAttributeNode(attributeVersion);
            }
        }
        #endregion
    }
}
