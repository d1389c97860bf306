/*
 * Loads and saves a configuration that sits under the STRUCTURE element. The Location attribute
 * becomes the relative location, and the absolute location is assembled by walking up through the
 * node's ancestors to STRUCTURE. Saving writes the base attributes first and then the relative
 * location, except when only values are requested.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace LORVINOR.Foundation.Protocol.Xml
{
    public class StructureConfiguration : ConfigurationBase
    {
        #region public properties

        public override string ConfigurationType
        {
            get { return "StructureConfiguration"; }
        }
        #endregion

        #region constructor
        public StructureConfiguration()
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
            // A Location without a leading dot already counts as absolute; with a leading dot, or
            // with no Location at all, the path is collected from the ancestors.
            if (attribute != null && !attribute.Value.StartsWith("."))
            {
                absoluteLocation = attribute.Value;
            }
            else
            {
                do
                {
                    // The direct child of STRUCTURE adds its Id, and every lower level adds its
                    // Location; the node itself is never moved past STRUCTURE.
                    if (n.ParentNode != null && n.ParentNode.Name == Vsx.Elements.STRUCTURE.ToString())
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
                    if (n.Name != Vsx.Elements.STRUCTURE.ToString())
                    {
                        n = n.ParentNode;
                    }
                    // The walk also ends when a node has no parent.
                    if (n == null)
                    {
                        break;
                    }
                } while (n.Name != Vsx.Elements.STRUCTURE.ToString());

                // Popping joins the parts outermost first, so Id "a", Location ".b" and the node's
                // ".c" become "a.b.c", and the dots are then stripped to give "abc".
                while (stack.Count > 0)
                    absoluteLocation = absoluteLocation + stack.Pop();
            }
            AbsoluteLocation = absoluteLocation.Replace(".", "");
        }

        public override void SaveAttributesAndValue(XmlDocument doc, OutputConfiguration configuration, XmlElement node)
        {
            base.SaveAttributesAndValue(doc, configuration, node);

            // OnlyValue output skips the Location attribute.
            if (configuration == OutputConfiguration.OnlyValue)
            {
                return;
            }

            // The original relative text is saved rather than the computed absolute path.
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
