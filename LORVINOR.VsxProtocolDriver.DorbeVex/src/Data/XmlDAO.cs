/*
 * Loads up to five XML descriptions once, in the constructor, and indexes the MAPPINGS of the
 * master and sensor descriptions into lists and lookups that later queries only read. Parameter
 * queries match a PxV id by its parsed number and kind, control queries match control ids as exact
 * text, and the measurement, sharpness and result queries search the PARAMETER children of the
 * CONFIGURATION node kept for each. The master description is indexed first, so for a control
 * mapped in both descriptions the sensor entry is kept, while a parameter lookup returns the first
 * matching mapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Data
{
    /// <summary>
    /// IParameterDAO over the XML descriptions of a sensor.
    /// The sensor (communication) description is /SENSOR with SETTINGS/CONFIGURATION/PARAMETER,
    /// STRUCTURE and VERSION; it becomes the VSX document. The master description holds MAPPINGS:
    /// <code>
    /// &lt;MAPPINGS&gt;
    ///   &lt;PARAMETER Id="0x9800" Size="4" Type="Default|Fieldbus" Led="1"&gt;      PxV parameter, Size in bytes
    ///     &lt;CONTROL Id="0x980001" LeftShift="0" BitSize="8" ValueType="uint"/&gt;  VSX control fed by its bits
    ///   &lt;/PARAMETER&gt;
    ///   &lt;SWITCH Control="0x980001"&gt;                                            visibility set by a control's value
    ///     &lt;CASE Value="2"&gt;&lt;CONTROL Id="0x990001" Visible="0"/&gt;&lt;/CASE&gt;
    ///   &lt;/SWITCH&gt;
    ///   &lt;MERGE Control="0x5A0001"/&gt;
    /// &lt;/MAPPINGS&gt;
    /// </code>
    /// A control attribute missing on the mapping is taken from the control's PARAMETER in the
    /// sensor description (Type, ValueType...). The measurement, sharpness and result descriptions
    /// each hold a CONFIGURATION whose PARAMETER children (by Id) are the message templates. What
    /// no description holds is answered with null.
    /// </summary>
    internal class XmlDAO : IParameterDAO
    {
        /// <summary>
        /// One MAPPINGS/PARAMETER element: its Id as written, the number that Id parses to, its
        /// kind, and the ids of its CONTROL children in document order.
        /// </summary>
        private class ParameterMapping
        {
            public string Id;
            public uint Number;
            public ParameterType Type;
            public XmlElement Element;
            public List<string> Controls = new List<string>();
        }

        private readonly string mSensorXml;
        private readonly XmlDocument mSensorDoc;
        private readonly XmlNode mMeasurementConfiguration;
        private readonly XmlNode mSharpnessConfiguration;
        private readonly XmlNode mResultsConfiguration;
        private readonly string mVersionXml;

        private readonly List<ParameterMapping> mParameters = new List<ParameterMapping>();
        /// <summary>
        /// Control id to its CONTROL element and owning mapping; a control id met again replaces
        /// the earlier entry.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<XmlElement, ParameterMapping>> mControls =
            new Dictionary<string, KeyValuePair<XmlElement, ParameterMapping>>();
        private readonly List<XmlElement> mSwitches = new List<XmlElement>();
        /// <summary>
        /// Control ids named by MERGE elements; repeated ids collapse into one.
        /// </summary>
        private readonly HashSet<string> mMergeControls = new HashSet<string>();

        public XmlDAO(string masterXml, string communicationXml, string measurementXml, string sharpnessXml, string resultXml)
        {
            // Load gives null for a null or empty string, so any description may be left out;
            // malformed XML makes LoadXml throw XmlException and the constructor fails.
            XmlDocument masterDoc = Load(masterXml);
            mSensorXml = communicationXml;
            mSensorDoc = Load(communicationXml);
            mMeasurementConfiguration = Configuration(Load(measurementXml));
            mSharpnessConfiguration = Configuration(Load(sharpnessXml));
            mResultsConfiguration = Configuration(Load(resultXml));

            // The VERSION child of the root element, taken from the sensor description first and
            // from the master description only when the sensor one has none or is absent.
            XmlNode version = mSensorDoc?.SelectSingleNode("/*/VERSION") ?? masterDoc?.SelectSingleNode("/*/VERSION");
            mVersionXml = version?.OuterXml;

            foreach (XmlDocument doc in new[] { masterDoc, mSensorDoc })
            {
                if (doc == null)
                {
                    continue;
                }
                foreach (XmlElement parameter in doc.SelectNodes("//MAPPINGS/PARAMETER"))
                {
                    // Type is Fieldbus only for the exact text Fieldbus; a missing or differently
                    // cased attribute gives Default.
                    var mapping = new ParameterMapping
                    {
                        Id = parameter.GetAttribute("Id"),
                        Number = ParseId(parameter.GetAttribute("Id")),
                        Type = parameter.GetAttribute("Type") == ParameterType.Fieldbus.ToString() ? ParameterType.Fieldbus : ParameterType.Default,
                        Element = parameter
                    };
                    foreach (XmlElement control in parameter.SelectNodes("CONTROL"))
                    {
                        string controlId = control.GetAttribute("Id");
                        mapping.Controls.Add(controlId);
                        // Indexer instead of Add, so a repeated control id overwrites rather than
                        // throws.
                        mControls[controlId] = new KeyValuePair<XmlElement, ParameterMapping>(control, mapping);
                    }
                    mParameters.Add(mapping);
                }
                foreach (XmlElement switchElement in doc.SelectNodes("//MAPPINGS/SWITCH"))
                {
                    mSwitches.Add(switchElement);
                }
                foreach (XmlElement merge in doc.SelectNodes("//MAPPINGS/MERGE"))
                {
                    mMergeControls.Add(merge.GetAttribute("Control"));
                }
            }
        }

        public string GetSensorXml()
        {
            return mSensorXml;
        }

        public string GetVersionXml()
        {
            return mVersionXml;
        }

        public void GetAllParameterIds(out uint[] defaultParameterIds, out uint[] fieldbusParameterIds)
        {
            var defaultIds = new List<uint>();
            var fieldbusIds = new List<uint>();
            foreach (ParameterMapping mapping in mParameters)
            {
                // Ids are kept once per kind, in first-seen order, and compared as numbers: Id
                // 0x9800 and Id 0x09800 both parse to 38912 and yield one entry.
                List<uint> ids = mapping.Type == ParameterType.Fieldbus ? fieldbusIds : defaultIds;
                if (!ids.Contains(mapping.Number))
                {
                    ids.Add(mapping.Number);
                }
            }
            defaultParameterIds = defaultIds.ToArray();
            fieldbusParameterIds = fieldbusIds.ToArray();
        }

        public void GetAllLedParameterIds(out uint[] ledParameterIds)
        {
            var ids = new List<uint>();
            foreach (ParameterMapping mapping in mParameters)
            {
                string led = mapping.Element.GetAttribute("Led");
                // Only Default parameters whose Led text is exactly 1 or true are counted.
                if (mapping.Type == ParameterType.Default && (led == "1" || led == "true") && !ids.Contains(mapping.Number))
                {
                    ids.Add(mapping.Number);
                }
            }
            ledParameterIds = ids.ToArray();
        }

        public string GetControlAttributeValue(string controlId, string attribute)
        {
            // An attribute on the mapping's CONTROL wins; HasAttribute lets an attribute set to an
            // empty string still win over the sensor description.
            if (controlId != null && mControls.TryGetValue(controlId, out var control) && control.Key.HasAttribute(attribute))
            {
                return control.Key.GetAttribute(attribute);
            }
            // This fallback compares the Id text exactly, unlike the numeric match of parameter
            // ids, so 0x700 does not find a PARAMETER whose Id is 0x0700. A null controlId gives
            // null.
            XmlElement parameter = FindById(mSensorDoc, "//SETTINGS/CONFIGURATION/PARAMETER", controlId);
            return parameter != null && parameter.HasAttribute(attribute) ? parameter.GetAttribute(attribute) : null;
        }

        public string GetParameterAttributeValue(string pxvId, string attribute, ParameterType type)
        {
            ParameterMapping mapping = FindParameter(pxvId, type);
            return mapping != null && mapping.Element.HasAttribute(attribute) ? mapping.Element.GetAttribute(attribute) : null;
        }

        public bool GetPxVIdfromControl(string controlId, out string pxvId, out ParameterType type)
        {
            if (controlId != null && mControls.TryGetValue(controlId, out var control))
            {
                // The mapping's Id as written in the description, not normalized through ParseId.
                pxvId = control.Value.Id;
                type = control.Value.Type;
                return true;
            }
            pxvId = null;
            type = ParameterType.Default;
            return false;
        }

        public string[] GetVsxIdsfromParameter(string pxvId, ParameterType type)
        {
            // Null when no mapping matches; otherwise a new array the caller may change.
            return FindParameter(pxvId, type)?.Controls.ToArray();
        }

        /// <summary>
        /// For every SWITCH whose control is among the given values, the controls of the CASE that
        /// matches the value, with their Visible value.
        /// </summary>
        public SortedList<string, string> GetSwitchedControls(SortedList<string, string> controlValues)
        {
            var switched = new SortedList<string, string>();
            foreach (XmlElement switchElement in mSwitches)
            {
                // The switch's Control text must equal a key of the given values exactly.
                if (!controlValues.TryGetValue(switchElement.GetAttribute("Control"), out string value))
                {
                    continue;
                }
                foreach (XmlElement caseElement in switchElement.SelectNodes("CASE"))
                {
                    // CASE values are compared as text, so 2 and 02 differ; every matching CASE is
                    // applied.
                    if (caseElement.GetAttribute("Value") != value)
                    {
                        continue;
                    }
                    foreach (XmlElement control in caseElement.SelectNodes("CONTROL"))
                    {
                        // A later switch that sets the same control overwrites the earlier value;
                        // a CONTROL without a Visible attribute gives an empty string.
                        switched[control.GetAttribute("Id")] = control.GetAttribute("Visible");
                    }
                }
            }
            return switched;
        }

        /// <summary>
        /// The given values whose control is listed as MERGE.
        /// </summary>
        public SortedList<string, string> GetMergeControls(SortedList<string, string> controlValues)
        {
            var merge = new SortedList<string, string>();
            foreach (KeyValuePair<string, string> controlValue in controlValues)
            {
                if (mMergeControls.Contains(controlValue.Key))
                {
                    // Add never meets a duplicate, because the keys come from another SortedList.
                    merge.Add(controlValue.Key, controlValue.Value);
                }
            }
            return merge;
        }

        public XmlNode GetMeasurementConfiguration()
        {
            return mMeasurementConfiguration;
        }

        public XmlNode GetMeasurement(string name)
        {
            return FindById(mMeasurementConfiguration, "PARAMETER", name);
        }

        public XmlNode GetSharpnessConfiguration()
        {
            return mSharpnessConfiguration;
        }

        public XmlNode GetSharpness(string name)
        {
            return FindById(mSharpnessConfiguration, "PARAMETER", name);
        }

        public XmlNode GetResultsConfiguration()
        {
            return mResultsConfiguration;
        }

        public XmlNode GetResult(string name)
        {
            return FindById(mResultsConfiguration, "PARAMETER", name);
        }

        /// <summary>
        /// The first CONFIGURATION of a description; null without a description.
        /// </summary>
        private static XmlNode Configuration(XmlDocument description)
        {
            // The first CONFIGURATION anywhere in the document, in document order.
            return description?.SelectSingleNode("//CONFIGURATION");
        }

        private ParameterMapping FindParameter(string pxvId, ParameterType type)
        {
            // Null or empty ids match nothing and are not parsed.
            if (string.IsNullOrEmpty(pxvId))
            {
                return null;
            }
            uint number = ParseId(pxvId);
            // The first mapping with this kind and number, so a master entry comes before a sensor
            // entry.
            return mParameters.Find(p => p.Type == type && p.Number == number);
        }

        private static XmlElement FindById(XmlNode doc, string path, string id)
        {
            if (doc == null || id == null)
            {
                return null;
            }
            // The path is evaluated relative to the given node: PARAMETER selects children of a
            // CONFIGURATION, and a path starting with // searches the whole document.
            foreach (XmlElement element in doc.SelectNodes(path))
            {
                if (element.GetAttribute("Id") == id)
                {
                    return element;
                }
            }
            return null;
        }

        /// <summary>
        /// "0x0700" and "0x700" name the same parameter.
        /// </summary>
        private static uint ParseId(string id)
        {
            // Hex after a 0x or 0X prefix, so 0x9800 gives 38912; otherwise decimal. Text that
            // fits neither gives 0 because TryParse sets the result to 0 on failure, so 0xZZ and
            // abc both give 0.
            if (id.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                uint.TryParse(id.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint number))
            {
                return number;
            }
            uint.TryParse(id, out number);
            return number;
        }

        private static XmlDocument Load(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return null;
            }
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }
    }
}
