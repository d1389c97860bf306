/*
 * Loads and saves a configuration that sits under the SETTINGS element. It keeps the Location
 * attribute as the relative location and builds an absolute location from the node's ancestors.
 * Saving writes the base attributes and then, unless only values are wanted, the relative
 * location.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace LORVINOR.Foundation.Protocol.Xml
{
    public class SettingConfiguration : ConfigurationBase
    {
        #region public properties

        public override string ConfigurationType
        {
            get { return "SettingConfiguration"; }
        }
        #endregion

        #region constructor
        public SettingConfiguration()
            : base()
        {
        }

        #endregion

        #region public methods

        public override void LoadAttributesAndValue(XmlNode node)
        {
            string absoluteLocation = string.Empty;

            base.LoadAttributesAndValue(node);

            XmlNode attribute = node.Attributes.GetNamedItem(Vsx.Attributes.Location.ToString());
            if (attribute != null)
            {
                RelativeLocation = attribute.Value;
            }

            XmlNode n = node;
            var stack = new Stack<string>();

            attribute = n.Attributes.GetNamedItem(Vsx.Attributes.Location.ToString());
            // A Location that does not start with a dot is taken as absolute as it stands;
            // otherwise the path is rebuilt from the ancestors.
            if (attribute != null && !attribute.Value.StartsWith("."))
            {
                absoluteLocation = attribute.Value;
            }
            else
            {
                do
                {
                    // Each level contributes its Location, except the direct child of SETTINGS,
                    // which contributes its Id; the walk stops on reaching SETTINGS.
                    if (n.ParentNode != null && n.ParentNode.Name == Vsx.Elements.SETTINGS.ToString())
                    {
                        attribute = n.Attributes.GetNamedItem(Vsx.Attributes.Id.ToString());
                    }
                    else
                    {
                        attribute = n.Attributes.GetNamedItem(Vsx.Attributes.Location.ToString());
                    }
                    if (attribute != null)
                    {
                        stack.Push(attribute.Value);
                    }
                    if (n.Name != Vsx.Elements.SETTINGS.ToString())
                    {
                        n = n.ParentNode;
                    }
                    // The null check ends the walk once a node has no parent.
                    if (n == null)
                    {
                        break;
                    }
                } while (n.Name != Vsx.Elements.SETTINGS.ToString());

                // The stack reverses the collected parts into outermost-first order: Id "a", then
                // Location ".b", then the node's own ".c" give "a.b.c", which the dot removal
                // below turns into "abc".
                while (stack.Count > 0)
                    absoluteLocation = absoluteLocation + stack.Pop();
            }
            AbsoluteLocation = absoluteLocation.Replace(".", "");
        }

        public override void SaveAttributesAndValue(XmlDocument doc, OutputConfiguration configuration, XmlElement node)
        {
            base.SaveAttributesAndValue(doc, configuration, node);

            // With OnlyValue the Location attribute is left out.
            if (configuration == OutputConfiguration.OnlyValue)
            {
                return;
            }

            // Only RelativeLocation is written back; AbsoluteLocation is worked out again on each
            // load.
            if (RelativeLocation != string.Empty)
            {
                XmlAttribute attributeLocation = doc.CreateAttribute(Vsx.Attributes.Location.ToString());
                attributeLocation.Value = RelativeLocation;
                node.SetAttributeNode(attributeLocation);
            }
        }
        #endregion
    }
}
