/*
 * Reads a settings subtree and a structure subtree of XML into configuration and element objects,
 * and writes both back under a FUNCTION and SENSOR wrapper. Settings nest as configurations
 * holding either categories or parameters, while structure nests as configurations holding
 * elements whose groups recurse to any depth. Element objects come from ElementFactory keyed by
 * the node's Type attribute, and every object reads and writes its own attributes through
 * LoadAttributesAndValue and SaveAttributesAndValue. Most load levels catch any exception and
 * return what they built so far, so a bad node cuts that level short instead of failing the whole
 * load. Saving mirrors the same nesting and lets exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace LORVINOR.Foundation.Protocol.Xml
{
    /// <summary>
    /// Turns the settings and structure XML into configuration and element objects and writes them
    /// back as a document.
    /// </summary>
    public class XmlParser
    {
        #region public methods

        /// <summary>
        /// Never throws from loading, because LoadSettings swallows every exception and still
        /// returns its Settings object.
        /// </summary>
        public Settings GetXmlSettings(XmlNode settingsNode)
        {
            return LoadSettings(settingsNode);
        }

        /// <summary>
        /// A failing configuration does not stop its siblings, since LoadConfiguration catches its
        /// own exceptions and returns a partly filled object.
        /// </summary>
        public List<IConfiguration> GetXmlStructure(XmlNode structureNode)
        {
            return LoadStructure(structureNode);
        }

        #endregion

        #region private methods

        #region Load

        /// <summary>
        /// Any exception stops loading and returns the configurations loaded so far.
        /// </summary>
        Settings LoadSettings(XmlNode nodeElement)
        {
            // Created before the try so the catch can return whatever was filled before the
            // failure.
            var settings = new Settings();

            try
            {
                // The root's own attributes are read first; if this throws, no configurations are
                // loaded at all.
                settings.LoadAttributesAndValue(nodeElement);

                // Children that are not elements, such as comments or text nodes, are skipped.
                foreach (XmlNode eConfiguration in nodeElement.ChildNodes)
                {
                    // The type test before the cast keeps comments and whitespace text from
                    // throwing an InvalidCastException.
                    if (eConfiguration is XmlElement)
                        settings.ConfigurationList.Add(LoadSettingConfiguration((XmlElement)eConfiguration));
                }
            }
            catch (Exception)
            {
                // Returns the same object as the success path, so the caller cannot tell a partial
                // load from a complete one.
                return settings;
            }
            return settings;
        }

        public IConfiguration LoadSettingConfiguration(XmlElement nodeElement)
        {
            IConfiguration configuration = new SettingConfiguration();

            try
            {
                configuration.LoadAttributesAndValue(nodeElement);
                // A configuration node with no children gets neither categories nor elements and
                // keeps what its constructor set.
                if (nodeElement.ChildNodes.Count > 0)
                {
                    // Only the first child decides: if it is a CATEGORY, all children are loaded
                    // as categories, otherwise all are loaded as parameters.
                    if (nodeElement.ChildNodes[0].Name == Vsx.Elements.CATEGORY.ToString())
                    {
                        // The foreach casts every child to XmlElement, so a comment among the
                        // categories throws here, and the catch returns the categories loaded
                        // before it. A leading comment instead has the name "#comment", which
                        // sends all children down the parameter path.
                        foreach (XmlElement eParameter in nodeElement.ChildNodes)
                        {
                            configuration.CategoryList.Add(LoadSettingCategories(eParameter));
                        }
                    }
                    else
                    {
                        // Replaces the element list instead of appending to it.
                        configuration.ElementList = LoadElements(nodeElement);
                    }
                }
            }
            catch (Exception)
            {
                return configuration;
            }
            return configuration;
        }

        private IConfiguration LoadSettingCategories(XmlElement nodeElement)
        {
            IConfiguration category = new CategoryConfiguration();

            try
            {
                category.LoadAttributesAndValue(nodeElement);
                // Category children are read exactly like a configuration's parameters, with
                // non-element nodes skipped.
                category.ElementList = LoadElements(nodeElement);
            }
            catch (Exception)
            {
                return category;
            }
            return category;
        }

        private List<IElement> LoadElements(XmlElement nodeElement)
        {
            var elements = new List<IElement>();

            try
            {
                foreach (XmlNode eParameter in nodeElement.ChildNodes)
                {
                    if (eParameter is XmlElement)
                    {
                        // An exception from the factory or an element's own loading ends this
                        // loop, and the catch returns the elements collected up to that child.
                        IElement element = LoadParameter(eParameter);
                        if (element != null)
                            elements.Add(element);
                    }
                }
            }
            catch (Exception)
            {

                return elements;
            }
            return elements;
        }

        /// <summary>
        /// A parameter without a Type attribute becomes Unknown; the factory may return null, and
        /// that null is not added to the list.
        /// </summary>
        public IElement LoadParameter(XmlNode node)
        {
            IElement element = null;
            // Callers in this class pass only XmlElement nodes, whose Attributes collection is not
            // null.
            XmlNode attribute = node.Attributes.GetNamedItem(Vsx.Attributes.Type.ToString());
            // "RadioButtons" is rewritten in the source node itself to the casing the enum lookup
            // expects.
            if (attribute != null && attribute.Value == "RadioButtons")
            {
                // This changes the caller's XML document itself, so saving or inspecting that
                // document later shows the new casing.
                attribute.Value = "Radiobuttons";
            }
            if (attribute != null)
            {
                element = ElementFactory.createElement(Vsx.GetEnumFromString<Vsx.ParameterTypes>(attribute.Value));
            }
            else
            {
                // With no Type attribute the factory is asked for Unknown; a null result leaves
                // the node unloaded.
                element = ElementFactory.createElement(Vsx.ParameterTypes.Unknown);
            }
            if (element != null)
            {
                // The element reads its attributes from the same node, which by now includes any
                // rewritten Type value.
                element.LoadAttributesAndValue(node);
            }
            
            return element;
        }

        private List<IConfiguration> LoadStructure(XmlNode nodeElement)
        {
            var structureList = new List<IConfiguration>();

            try
            {
                foreach (XmlNode eConfiguration in nodeElement.ChildNodes)
                {
                    if (eConfiguration is XmlElement)
                        structureList.Add(LoadConfiguration((XmlElement)eConfiguration));
                }
            }
            catch (Exception)
            {
                return structureList;
            }
            return structureList;
        }

        private IConfiguration LoadConfiguration(XmlElement node)
        {
            IConfiguration configuration = new StructureConfiguration();

            try
            {
                configuration.LoadAttributesAndValue(node);
                configuration.ElementList = LoadAllElements(node);
            }
            catch (Exception)
            {
                return configuration;
            }
            return configuration;
        }

        /// <summary>
        /// Children without a Type attribute, or of a type without an element class, are skipped.
        /// </summary>
        private List<IElement> LoadAllElements(XmlElement nodeElement)
        {
            var elements = new List<IElement>();

            try
            {
                foreach (XmlNode eParameter in nodeElement.ChildNodes)
                {
                    // Text and comment nodes have a null Attributes collection, so this check
                    // skips them before any lookup.
                    if (eParameter.Attributes == null)
                        continue;
                    XmlNode attribute = eParameter.Attributes.GetNamedItem(Vsx.Attributes.Type.ToString());
                    if (attribute != null)
                    {
                        // Unlike LoadParameter there is no Unknown fallback: a child without Type
                        // is skipped.
                        IElement element = LoadGroup(eParameter, attribute.Value);
                        if (element != null)
                            elements.Add(element);
                    }

                }
            }
            catch (Exception)
            {
                return elements;
            }
            return elements;
        }

        private IElement LoadGroup(XmlNode node, string valueType)
        {
            if (valueType == "RadioButtons")
            {
                // Only the local string changes here; the source node keeps "RadioButtons", unlike
                // in LoadParameter.
                valueType = "Radiobuttons";
            }
            IElement element = null;
            var type = Vsx.GetEnumFromString<Vsx.ParameterTypes>(valueType);
            element = ElementFactory.createElement(type);

            if (element != null)
            {
                // The group's own attributes load before its children, so a failure here leaves
                // the children unread.
                element.LoadAttributesAndValue(node);

                // Groups load their children recursively, so tabs, subtabs and tables nest to any
                // depth.
                if (element is ElementGroupBase)
                    ((element) as ElementGroupBase).ElementList = LoadAllElements((XmlElement)node);
            }
            return element;
        }

        #endregion


        #region Save

        /// <summary>
        /// Writes FUNCTION, SENSOR, SETTINGS and STRUCTURE; any exception is passed on to the
        /// caller, and the document may stay partly written.
        /// </summary>
        public void SaveSettings(XmlDocument doc, List<IConfiguration> structureList, Settings settingsElement)
        {
            try
            {
                // The new nodes are created detached and attached to the document only after all
                // of them are filled.
                XmlElement functionHeader = doc.CreateElement(Vsx.Elements.FUNCTION.ToString());
                XmlElement sensorNode = doc.CreateElement(Vsx.Elements.SENSOR.ToString());
                XmlElement settingsNode = doc.CreateElement(Vsx.Elements.SETTINGS.ToString());
                // Every level of the save passes OutputConfiguration.All to its objects.
                settingsElement.SaveAttributesAndValue(doc, OutputConfiguration.All, settingsNode);

                foreach (IConfiguration configuration in settingsElement.ConfigurationList)
                {
                    SaveSettingsConfiguration(doc, settingsNode, configuration);
                }

                {
                    // STRUCTURE is built after SETTINGS, and both end up under SENSOR with
                    // settings first.
                    XmlElement structureNode = doc.CreateElement(Vsx.Elements.STRUCTURE.ToString());
                    foreach (IConfiguration configuration in structureList)
                    {
                        SaveStructureConfiguration(doc, structureNode, configuration);
                    }

                    // Add all attributes and value to the xmlDocument
                    if (doc.ChildNodes.Count > 0)
                    {
                        // When the document already has children, FUNCTION is appended under the
                        // first of them, whatever kind of node it is.
                        doc.ChildNodes[0].AppendChild(functionHeader);
                        functionHeader.AppendChild(sensorNode);
                        sensorNode.AppendChild(settingsNode);
                        sensorNode.AppendChild(structureNode);
                    }
                    else
                    {
                        // On an empty document FUNCTION becomes the root element.
                        doc.AppendChild(functionHeader);
                        functionHeader.AppendChild(sensorNode);
                        sensorNode.AppendChild(settingsNode);
                        sensorNode.AppendChild(structureNode);
                    }
                }
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace; the handler adds nothing else.
                throw;
            }
        }


        private void SaveSettingsConfiguration(XmlDocument doc, XmlElement node, IConfiguration configuration)
        {
            XmlElement configurationNode = doc.CreateElement(Vsx.Elements.CONFIGURATION.ToString());
            configuration.SaveAttributesAndValue(doc, OutputConfiguration.All, configurationNode);

            // A configuration writes either its categories or its elements, never both, as loading
            // expects.
            if (configuration.CategoryList.Count > 0)
            {
                foreach (IConfiguration category in configuration.CategoryList)
                {
                    SaveCategory(doc, configurationNode, category);
                }
            }
            else
            {
                // A configuration with both categories and elements writes only the categories, so
                // its elements are not saved.
                foreach (IElement element in configuration.ElementList)
                {
                    SaveElement(doc, configurationNode, element);
                }
            }

            // Appended after its children are written, so a failure above leaves this
            // configuration out of the settings node.
            node.AppendChild(configurationNode);
        }

        private void SaveCategory(XmlDocument doc, XmlElement node, IConfiguration category)
        {
            // add category and save
            XmlElement categoryNode = doc.CreateElement(Vsx.Elements.CATEGORY.ToString());
            // The category writes its own attributes before its parameters, matching the order in
            // which loading reads them.
            category.SaveAttributesAndValue(doc, OutputConfiguration.All, categoryNode);

            foreach (IElement element in category.ElementList)
            {
                SaveElement(doc, categoryNode, element);
            }

            node.AppendChild(categoryNode);
        }

        private void SaveElement(XmlDocument doc, XmlElement node, IElement element)
        {
            // Settings parameters use the PARAMETER tag, whereas structure elements are written as
            // ELEMENT.
            XmlElement parameterNode = doc.CreateElement(Vsx.Elements.PARAMETER.ToString());
            element.SaveAttributesAndValue(doc, OutputConfiguration.All, parameterNode);

            node.AppendChild(parameterNode);
        }

        private void SaveStructureConfiguration(XmlDocument doc, XmlElement node, IConfiguration configuration)
        {
            XmlElement configurationNode = doc.CreateElement(Vsx.Elements.CONFIGURATION.ToString());
            configuration.SaveAttributesAndValue(doc, OutputConfiguration.All, configurationNode);

            // Structure configurations write only their element list; categories are never saved
            // here.
            SaveStructureElements(doc, configurationNode, configuration.ElementList);

            node.AppendChild(configurationNode);
        }

        private void SaveStructureElements(XmlDocument doc, XmlElement node, List<IElement> elementList)
        {
            foreach (IElement element in elementList)
            {
                // add element and save
                XmlElement elementNode = doc.CreateElement(Vsx.Elements.ELEMENT.ToString());
                element.SaveAttributesAndValue(doc, OutputConfiguration.All, elementNode);
                // The node is attached before its children are added; in the DOM the result is the
                // same as attaching afterwards.
                node.AppendChild(elementNode);
                // Group children are written inside the group's node, mirroring the recursive
                // load.
                if (element is ElementGroupBase)
                {
                    // Recursion depth follows the group nesting, so saving and LoadAllElements
                    // produce and read the same tree shape.
                    SaveStructureElements(doc, elementNode, ((element) as ElementGroupBase).ElementList);
                }
            }
        }

        #endregion


        #endregion
    }
}
