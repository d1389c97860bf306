/*
 * Holds a sensor XML description loaded through a parameter data-access object and keeps it in
 * step with two byte caches keyed by parameter number, one for default and one for fieldbus
 * parameters. Going from the caches into the document, ParameterDataToControlStrings cuts each
 * cached parameter into per-control bit fields and formats them by ValueType, and UpdateControls
 * writes those strings into the Value and switched Visible attributes. Going the other way,
 * UpdateParameterFromDocument turns edited control strings back into bytes, shifts them into
 * place, stores them in the caches and reports which parameters changed. Other methods return
 * trimmed copies of the document for one configuration, read or write single attributes, and set
 * Enable or UserLevel attributes from what the caches hold. The caches are kept by reference, so
 * the caller sees every change made here.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using LORVINOR.VC_DorbeVex.Communication;
using LORVINOR.VC_DorbeVex.Data;
using LORVINOR.VC_DorbeVex.Utility;
using System.Xml.XPath;
using System.Globalization;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    /// <summary>
    /// Owns one XmlDocument built once from mDAO.GetSensorXml; the Set and Update methods edit it
    /// in place, while GetConfiguration and GetConfigurationAndStructure return separate parsed
    /// copies.
    /// </summary>
    class VsxDocument
    {
        /// <summary>
        /// Supplies the sensor XML and the mapping between control ids (those starting with "0x")
        /// and parameter numbers, along with the Size, BitSize, LeftShift, Type and ValueType
        /// attributes used for byte conversion.
        /// </summary>
        IParameterDAO mDAO;
        /// <summary>
        /// The live document; its XmlResolver is cleared before any load, so external resources
        /// referenced by the XML are not resolved.
        /// </summary>
        XmlDocument mDoc = new XmlDocument();

        /// <summary>
        /// Default parameter bytes keyed by parameter number; a key with a null value marks a
        /// parameter whose data is unknown, which SetUnknownParameterDisabled and
        /// SetLedDacVisibility test for.
        /// </summary>
        SortedList<uint, byte[]> mParameterCache;
        /// <summary>
        /// Fieldbus counterpart of mParameterCache, chosen whenever a control maps to
        /// ParameterType.Fieldbus.
        /// </summary>
        SortedList<uint, byte[]> mFieldbusParameterCache;

        #region Constructors

        /// <summary>
        /// Both caches are stored as given, not copied, so writes made here appear in the caller's
        /// lists; GetSensorXml must return well-formed XML or LoadXml throws.
        /// </summary>
        public VsxDocument(IParameterDAO dao, SortedList<uint, byte[]> parameterCache, SortedList<uint, byte[]> fieldbusParameterCache)
        {
            mParameterCache = parameterCache;
            mFieldbusParameterCache = fieldbusParameterCache;
            mDAO = dao;
            // Set before LoadXml so that the setting is in force while the text is parsed.
            mDoc.XmlResolver = null;
            mDoc.LoadXml(mDAO.GetSensorXml());
        }

        #endregion

        #region Properties

        /// <summary>
        /// Serializes the current document, including every edit made through this class.
        /// </summary>
        public string InnerXml
        {
            get
            {
                return mDoc.InnerXml;
            }
        }

        #endregion

        /// <summary>
        /// Starts from GetConfiguration's copy (one configuration, no STRUCTURE) and removes every
        /// PARAMETER with a different Id, leaving only the match. Ids are placed inside single
        /// quotes in the XPath, so an id containing an apostrophe makes the expression invalid.
        /// </summary>
        public XmlDocument GetParameter(string configurationId, string parameterId)
        {
            XmlDocument retDoc = GetConfiguration(configurationId);
            // A PARAMETER without an Id attribute is not selected, because an XPath != test
            // against a missing attribute is false, so such elements stay in the result.
            XPathNodeIterator iterator = retDoc.CreateNavigator().Select("//PARAMETER[@Id!='" + parameterId + "']");

            // Matches are cloned into a list and deleted afterwards, so that deleting nodes does
            // not happen while the iterator is still walking the document.
            List<XPathNavigator> deleteList = new List<XPathNavigator>();

            while (iterator.MoveNext())
            {
                deleteList.Add(iterator.Current.Clone());
            }

            foreach (XPathNavigator delete in deleteList)
            {
                delete.DeleteSelf();
            }
            return retDoc;
        }

        /// <summary>
        /// Returns the first SENSOR element of the live document, not a copy, or null when there is
        /// none; edits to the returned node change mDoc.
        /// </summary>
        public XmlNode GetSensorNode()
        {
            XPathNavigator navi = mDoc.CreateNavigator().SelectSingleNode("//SENSOR");
            XmlNode retNode = null;
            if (navi != null)
            {
                // For a navigator created from an XmlDocument, UnderlyingObject is the XmlNode it
                // points at.
                retNode = (navi.UnderlyingObject as XmlNode);
            }
            return retNode;
        }

        /// <summary>
        /// Navigator on the first fieldbus configuration of the live document, or null if none has
        /// Type 'Fieldbus'.
        /// </summary>
        public XPathNavigator GetFieldbusNavigator()
        {
            return mDoc.CreateNavigator().SelectSingleNode("//CONFIGURATION[@Type='Fieldbus']");
        }

        /// <summary>
        /// Searches all configurations by parameter id first and narrows to configurationId only
        /// when that finds more than one match. A unique id is therefore returned even when it sits
        /// in another configuration. Returns null when the parameter or the attribute is absent,
        /// and throws if the narrowed search still matches several.
        /// </summary>
        public string GetParameterAttributeValue(string configurationId, string parameterId, string attribute)
        {
            XPathNodeIterator iterator = mDoc.CreateNavigator().Select("//PARAMETER[@Id='" + parameterId + "']/@" + attribute);
            // Count leaves the iterator's position unchanged, so the MoveNext below still yields
            // the first match.
            if (iterator.Count > 1)
            {
                iterator = mDoc.CreateNavigator().Select("//CONFIGURATION[@Id='" + configurationId + "']/PARAMETER[@Id='" + parameterId + "']/@" + attribute);
                if (iterator.Count > 1)
                {
                    throw new Exception("There should be only one Attribute Element with the same Name and ParameterId");
                }
            }
            if (iterator.Count < 1)
            {
                return null;
            }
            if (iterator.MoveNext())
            {
                return iterator.Current.Value;
            }
            return null;
        }

        /// <summary>
        /// Uses the same lookup rule as GetParameterAttributeValue for the Value attribute, then
        /// maps that value to the Name of the ITEM with the same Id. For example, Value "2" with an
        /// ITEM Id="2" Name="Fast" returns "Fast"; null is returned when no such ITEM exists.
        /// </summary>
        public string GetCurrentItemName(string configurationId, string parameterId)
        {
            XPathNodeIterator iterator = mDoc.CreateNavigator().Select("//PARAMETER[@Id='" + parameterId + "']/@Value");
            if (iterator.Count > 1)
            {
                iterator = mDoc.CreateNavigator().Select("//CONFIGURATION[@Id='" + configurationId + "']/PARAMETER[@Id='" + parameterId + "']/@Value");
                if (iterator.Count > 1)
                {
                    throw new Exception("There should be only one Attribute Element with the same Name and ParameterId");
                }
            }
            if (iterator.Count < 1)
            {
                return null;
            }

            if (iterator.MoveNext())
            {
                string value = iterator.Current.Value;
                // The path starts at the parent of the Value attribute, so the ITEM is looked up
                // only under this parameter.
                XPathNavigator nav = iterator.Current.SelectSingleNode("..//ITEM[@Id='" + value + "']/@Name");
                if (nav != null)
                {
                    return nav.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the same lookup rule as GetParameterAttributeValue and writes into the live
        /// document. It never creates a missing attribute: it returns false instead, and callers
        /// inside this class ignore that result.
        /// </summary>
        public bool SetParameterAttributeValue(string configurationId, string parameterId, string attribute, string value)
        {
            XPathNodeIterator iterator = mDoc.CreateNavigator().Select("//PARAMETER[@Id='" + parameterId + "']/@" + attribute);
            if (iterator.Count > 1)
            {
                iterator = mDoc.CreateNavigator().Select("//CONFIGURATION[@Id='" + configurationId + "']/PARAMETER[@Id='" + parameterId + "']/@" + attribute);
                if (iterator.Count > 1)
                {
                    throw new Exception("There should be only one Attribute Element with the same Name and ParameterId");
                }
            }
            if (iterator.Count < 1)
            {
                return false;
            }
            if (iterator.MoveNext())
            {
                iterator.Current.SetValue(value);
            }
            return true;
        }

        /// <summary>
        /// Only searches under STRUCTURE, for an ELEMENT at any depth inside the named
        /// configuration; unlike SetParameterAttributeValue, a missing target throws instead of
        /// returning false.
        /// </summary>
        public void SetStructureAttributeValue(string configurationId, string elementId, string attribute, string value)
        {
            XPathNodeIterator iterator = mDoc.CreateNavigator().Select("//STRUCTURE//CONFIGURATION[@Id='" + configurationId +
                "']//ELEMENT[@Id='" + elementId + "']/@" + attribute);
            if (iterator.Count > 1)
            {
                throw new Exception("There should be only one Attribute Element with the same Name and ParameterId");
            }
            if (iterator.Count < 1)
            {
                throw new Exception("Parameter(Control) not found.");
            }
            if (iterator.MoveNext())
            {
                iterator.Current.SetValue(value);
            }
        }

        /// <summary>
        /// Replaces the PARAMETER with the fragment's Id in the given configuration by the
        /// fragment's whole PARAMETER element. It does nothing when the fragment has no PARAMETER
        /// Id or the document has no match, and throws when either side has more than one.
        /// </summary>
        public void SetParameter(string configurationId, XmlDocumentFragment parameter)
        {
            XPathNodeIterator iterator = parameter.CreateNavigator().Select("//PARAMETER/@Id");
            if (iterator.Count > 1)
            {
                throw new Exception("There should be only one Parameter.");
            }
            if (iterator.MoveNext())
            {
                XPathNodeIterator iterator2 = mDoc.CreateNavigator().Select("//CONFIGURATION[@Id='" + configurationId + "']/PARAMETER[@Id='" + iterator.Current.Value + "']");
                if (iterator2.Count > 1)
                {
                    throw new Exception("There should be only one Parameter with Id = '" + configurationId + "' and  Configuration = '" + iterator.Current.Value + "'");
                }
                if (iterator2.MoveNext())
                {
                    // The iterator stands on the Id attribute, so moving to its parent reaches the
                    // PARAMETER element whose markup is copied.
                    iterator.Current.MoveToParent();
                    // Setting OuterXml on the document navigator replaces the existing element
                    // node with the parsed fragment markup.
                    iterator2.Current.OuterXml = iterator.Current.OuterXml;
                }
            }
        }

        /// <summary>
        /// Reparses InnerXml into a new document so mDoc stays untouched. It then removes the
        /// STRUCTURE element and every configuration under SENSOR/SETTINGS except the requested
        /// one; an unknown id leaves no configuration at all.
        /// </summary>
        public XmlDocument GetConfiguration(string configurationId)
        {
            XmlDocument retDoc = new XmlDocument();
            retDoc.XmlResolver = null;
            retDoc.LoadXml(mDoc.InnerXml);
            // The union selects both groups in one pass, so one delete loop handles them.
            XPathNodeIterator iterator = retDoc.CreateNavigator()
                .Select("/SENSOR/SETTINGS/CONFIGURATION[@Id!='" + configurationId + "'] | /SENSOR/STRUCTURE");
            List<XPathNavigator> deleteList = new List<XPathNavigator>();

            while (iterator.MoveNext())
            {
                deleteList.Add(iterator.Current.Clone());
            }

            foreach (XPathNavigator delete in deleteList)
            {
                delete.DeleteSelf();
            }
            return retDoc;
        }

        /// <summary>
        /// Same copy-and-trim as GetConfiguration, but STRUCTURE is kept in the result.
        /// </summary>
        public XmlDocument GetConfigurationAndStructure(string configurationId)
        {
            XmlDocument retDoc = new XmlDocument();
            retDoc.XmlResolver = null;
            retDoc.LoadXml(mDoc.InnerXml);
            XPathNodeIterator iterator = retDoc.CreateNavigator()
                .Select("/SENSOR/SETTINGS/CONFIGURATION[@Id!='" + configurationId + "']");
            List<XPathNavigator> deleteList = new List<XPathNavigator>();

            while (iterator.MoveNext())
            {
                deleteList.Add(iterator.Current.Clone());
            }

            foreach (XPathNavigator delete in deleteList)
            {
                delete.DeleteSelf();
            }
            return retDoc;
        }

        /// <summary>
        /// Converts the listed default parameters first, then the fieldbus ones, writing each set
        /// into the document. An exception from the default conversion stops the method before the
        /// fieldbus set is touched.
        /// </summary>
        public bool UpdateDocumentFromParameter(uint[] defaultParameterToUpdate, uint[] fieldbusParameterToUpdate)
        {
            SortedList<string, string> valLstUpdate = ParameterDataToControlStrings(defaultParameterToUpdate, ParameterType.Default);
            bool retValDefault = UpdateControls(valLstUpdate);
            valLstUpdate = ParameterDataToControlStrings(fieldbusParameterToUpdate, ParameterType.Fieldbus);
            bool retValfieldbus = UpdateControls(valLstUpdate);
            // Both updates have already run. The result is true if either reported visibility
            // switches.
            return retValDefault | retValfieldbus;
        }

        /// <summary>
        /// For each mapped control, clears its bit field in the cache only when the parameter is
        /// shared by several controls, already cached and the control's Type is FunctionCall.
        /// Returns true in every case that does not throw.
        /// </summary>
        public bool ResetFunctionCallValues(IList<string> updatedControls)
        {
            foreach (string control in updatedControls)
            {
                // Ids without the "0x" prefix have no parameter mapping and are skipped.
                if (control.StartsWith("0x"))
                {
                    string paramString;
                    ParameterType type;
                    if (mDAO.GetPxVIdfromControl(control, out paramString, out type))
                    {
                        uint param = StrToUInt32(paramString);
                        uint paramsize = StrToUInt32(mDAO.GetParameterAttributeValue(paramString, "Size", type));
                        byte[] buffer = new byte[1];
                        string leftShiftString = mDAO.GetControlAttributeValue(control, "LeftShift");
                        uint leftShift;
                        // A missing or empty LeftShift places the field at bit 0.
                        if (leftShiftString == null || leftShiftString == "")
                        {
                            leftShift = 0;
                        }
                        else
                        {
                            leftShift = StrToUInt32(leftShiftString);
                        }
                        uint bitSize;
                        // StrToUInt32 throws FormatException only for a malformed "0x" value;
                        // other bad text already yields 0, so in both cases the bit size becomes
                        // 0.
                        try
                        {
                            bitSize = StrToUInt32(mDAO.GetControlAttributeValue(control, "BitSize"));
                        }
                        catch (FormatException)
                        {
                            bitSize = 0;
                        }
                        buffer = ByteArrayUt.GetLSBs(buffer, bitSize);
                        buffer = ByteArrayUt.LeftShiftByteArray(buffer, leftShift, paramsize);
                        // The ParameterType returned by the DAO decides which of the two shared
                        // caches is edited.
                        SortedList<uint, byte[]> cachePointer = (type == ParameterType.Fieldbus) ? mFieldbusParameterCache : mParameterCache;
                        if (mDAO.GetVsxIdsfromParameter(paramString, type).Length > 1
                            && cachePointer.ContainsKey(param)
                            && mDAO.GetControlAttributeValue(control, "Type") == "FunctionCall")
                        {
                            cachePointer[param] = ByteArrayUt.ClearBits(cachePointer[param], leftShift, bitSize);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Converts each edited control value to bytes by its ValueType, keeps BitSize low bits,
        /// shifts them by LeftShift within Size bytes and stores the result in the matching cache.
        /// The out arrays list each touched parameter number once, in first-seen order, split into
        /// default and fieldbus. UpdateDocumentFromParameter can then take these arrays to refresh
        /// the document.
        /// </summary>
        public void UpdateParameterFromDocument(SortedList<string, string> updatedControls, out uint[] defaultParameters, out uint[] fieldbusParameters)
        {
            string controlString;
            string paramString;
            uint param;
            List<uint> defaultParametersToBeUpdated = new List<uint>();
            List<uint> fieldbusParametersToBeUpdated = new List<uint>();
            ParameterType type;

            foreach (KeyValuePair<string, string> control in updatedControls)
            {
                // Only "0x" ids map to parameters; other keys are ignored.
                if (!control.Key.StartsWith("0x")) { continue; }
                controlString = control.Key;
                string valString = control.Value;
                if (mDAO.GetPxVIdfromControl(controlString, out paramString, out type))
                {
                    uint paramsize;
                    param = StrToUInt32(paramString);
                    paramsize = StrToUInt32(mDAO.GetParameterAttributeValue(paramString, "Size", type));
                    string valueType = mDAO.GetControlAttributeValue(controlString, "ValueType");
                    byte[] buffer = null;
                    buffer = ValueStringToBytes(valString, valueType);
                    // For these types the field width is the encoded length instead of the
                    // declared Size; "abc" as string gives four bytes including the trailing zero,
                    // so paramsize becomes 4.
                    if (valueType == "string" || valueType == "base64")
                    {
                        paramsize = (uint)buffer.Length;
                    }
                    string leftShiftString = mDAO.GetControlAttributeValue(controlString, "LeftShift");
                    uint leftShift;
                    if (leftShiftString == null || leftShiftString == "")
                    {
                        leftShift = 0;
                    }
                    else
                    {
                        leftShift = StrToUInt32(leftShiftString);
                    }
                    // A null buffer (a ValueType with no conversion, or a quad without exactly
                    // four pairs) skips the control, and its parameter is not reported.
                    if (buffer != null)
                    {
                        uint bitSize;
                        try
                        {
                            bitSize = StrToUInt32(mDAO.GetControlAttributeValue(controlString, "BitSize"));
                        }
                        catch (FormatException)
                        {
                            bitSize = 0;
                        }
                        buffer = ByteArrayUt.GetLSBs(buffer, bitSize);
                        buffer = ByteArrayUt.LeftShiftByteArray(buffer, leftShift, paramsize);
                        SortedList<uint, byte[]> cachePointer = (type == ParameterType.Fieldbus) ? mFieldbusParameterCache : mParameterCache;
                        // Several controls share this parameter, so each owns only a bit field of
                        // it; the field is written only into an existing cache entry. A missing
                        // entry is not created here, but the parameter is still reported below.
                        if (mDAO.GetVsxIdsfromParameter(paramString, type).Length > 1)
                        {
                            //falls er in der Tabelle schon da ist dann die restlichen bits einlesen und die belegten rausmacehn
                            if (cachePointer.ContainsKey(param))
                            {
                                if (mDAO.GetControlAttributeValue(controlString, "Type") == "FunctionCall")
                                {
                                    cachePointer[param] = ByteArrayUt.ClearBits(cachePointer[param], leftShift, bitSize);
                                }
                                else
                                {
                                    cachePointer[param] = ByteArrayUt.ClearBits(cachePointer[param], leftShift, bitSize);
                                }
                                cachePointer[param] = ByteArrayUt.MergeByteArrays(buffer, cachePointer[param]);
                            }
                        }
                        else
                        {
                            // A parameter owned by a single control takes the new buffer whole,
                            // adding the cache entry if it was absent.
                            cachePointer[param] = buffer;
                        }
                        // The Contains check keeps each parameter number once even when several of
                        // its controls were edited.
                        List<uint> paramList = (type == ParameterType.Fieldbus) ? fieldbusParametersToBeUpdated : defaultParametersToBeUpdated;
                        if (!paramList.Contains(param))
                        {
                            paramList.Add(param);
                        }
                    }
                }
            }
            // Lists become arrays only after all controls are processed, so each appears exactly
            // once.
            fieldbusParameters = fieldbusParametersToBeUpdated.ToArray();
            defaultParameters = defaultParametersToBeUpdated.ToArray();
        }


        /// <summary>
        /// Reads the document Value of every control mapped to default parameter 0xE000 (looked up
        /// via "General" when ambiguous) and pushes it into the cache; the changed-parameter lists
        /// are discarded. Returns early if the DAO maps no controls to that parameter.
        /// </summary>
        public void ReadWriteOnlyParametersFromFile()
        {
            SortedList<string, string> updatedControls = new SortedList<string, string>();
            string[] paramList = mDAO.GetVsxIdsfromParameter("0xE000", ParameterType.Default);
            if (paramList == null)
            {
                return;
            }
            foreach (string item in paramList)
            {
                // SortedList.Add throws ArgumentException if the DAO returns the same control id
                // twice; a missing Value is added as null.
                updatedControls.Add(item, GetParameterAttributeValue("General", item, "Value"));
            }
            uint[] tmp;
            UpdateParameterFromDocument(updatedControls, out tmp, out tmp);
        }

        /// <summary>
        /// For every cached parameter whose bytes are null, sets Enable="0" on each of its
        /// controls, looking them up under "General" for default parameters and "Fieldbus" for
        /// fieldbus ones. Only the document is edited, so enumerating the cache keys is not
        /// disturbed.
        /// </summary>
        public void SetUnknownParameterDisabled()
        {
            foreach (uint paramID in mParameterCache.Keys)
            {
                if (mParameterCache[paramID] == null)
                {
                    // X4 pads to at least four hex digits, so 0x5800 becomes "0x5800" and 0x12
                    // becomes "0x0012".
                    string[] controls = mDAO.GetVsxIdsfromParameter("0x" + paramID.ToString("X4"), ParameterType.Default);
                    if (controls != null)
                    {
                        foreach (string control in controls)
                        {
                            // Controls without an Enable attribute are left as they are, since the
                            // setter does not create attributes.
                            SetParameterAttributeValue("General", control, "Enable", "0");
                        }
                    }
                }
            }

            foreach (uint paramID in mFieldbusParameterCache.Keys)
            {
                if (mFieldbusParameterCache[paramID] == null)
                {
                    string[] controls = mDAO.GetVsxIdsfromParameter("0x" + paramID.ToString("X4"), ParameterType.Fieldbus);
                    if (controls != null)
                    {
                        foreach (string control in controls)
                        {
                            SetParameterAttributeValue("Fieldbus", control, "Enable", "0");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing unless both 0x5800 and 0x5900 are cache keys. If either holds null bytes,
        /// its controls and two structure elements get UserLevel "NNNNN"; otherwise, when 0x3300 is
        /// cached, its controls and a third element do. SetStructureAttributeValue throws if a
        /// named element is missing.
        /// </summary>
        public void SetLedDacVisibility()
        {
            if (!mParameterCache.ContainsKey(0x5800) || !mParameterCache.ContainsKey(0x5900))
            {
                return;
            }
            if (mParameterCache[0x5800] == null || mParameterCache[0x5900] == null)
            {
                string[] paramList = mDAO.GetVsxIdsfromParameter("0x5800", ParameterType.Default);
                foreach (string param in paramList)
                {
                    SetParameterAttributeValue("General", param, "UserLevel", "NNNNN");
                }
                paramList = mDAO.GetVsxIdsfromParameter("0x5900", ParameterType.Default);
                foreach (string param in paramList)
                {
                    SetParameterAttributeValue("General", param, "UserLevel", "NNNNN");
                }
                SetStructureAttributeValue("General", "LedCalibrationValueDac1", "UserLevel", "NNNNN");
                SetStructureAttributeValue("General", "LedCalibrationValueDac2", "UserLevel", "NNNNN");
            }
            else
            {
                if (mParameterCache.ContainsKey(0x3300))
                {
                    string[] paramList = mDAO.GetVsxIdsfromParameter("0x3300", ParameterType.Default);
                    if (paramList != null)
                    {
                        foreach (string param in paramList)
                        {
                            SetParameterAttributeValue("General", param, "UserLevel", "NNNNN");
                        }
                    }
                    SetStructureAttributeValue("General", "LedCalibrationValueDac", "UserLevel", "NNNNN");
                }
            }
        }

        /// <summary>
        /// Reads the nine controls of parameter 0x7B00 from the "Invisible" configuration as a
        /// row-major 3x3 matrix, maps two fixed points through it and picks one of two ViewingRange
        /// strings for the "Device" configuration.
        /// </summary>
        public void CalculateSrMeasuringArea()
        {
            if (mParameterCache.ContainsKey(0x7B00))
            {
                string[] paramList = mDAO.GetVsxIdsfromParameter("0x7B00", ParameterType.Default);
               // Exactly nine controls are required; any other count leaves the document
               // unchanged.
               if (paramList != null && paramList.Length == 9)
                {
                    string[] xArray = new string[paramList.Length];
                    float[] outValue = new float[paramList.Length];
                    for (int i = 0; i < paramList.Length; i++)
                    {
                        xArray[i] = GetParameterAttributeValue("Invisible", paramList[i], "Value");
                        // TryParse leaves 0 for a value that cannot be parsed, so a missing entry
                        // counts as zero in the matrix.
                        float.TryParse(xArray[i], NumberStyles.Float, CultureInfo.InvariantCulture, out outValue[i]);
                    }
                    float[] inv = new float[9];
                    // The nine entries form the adjugate (transposed cofactors). The adjugate
                    // equals the determinant times the inverse, and that factor cancels in the
                    // divisions by the third component below, so the determinant is never needed.
                    inv[0] = (outValue[3 * 1 + 1] * outValue[3 * 2 + 2]) - (outValue[3 * 1 + 2] * outValue[3 * 2 + 1]);
                    inv[1] = (outValue[3 * 0 + 2] * outValue[3 * 2 + 1]) - (outValue[3 * 0 + 1] * outValue[3 * 2 + 2]);
                    inv[2] = (outValue[3 * 0 + 1] * outValue[3 * 1 + 2]) - (outValue[3 * 0 + 2] * outValue[3 * 1 + 1]);
                    inv[3] = (outValue[3 * 1 + 2] * outValue[3 * 2 + 0]) - (outValue[3 * 1 + 0] * outValue[3 * 2 + 2]);
                    inv[4] = (outValue[3 * 0 + 0] * outValue[3 * 2 + 2]) - (outValue[3 * 0 + 2] * outValue[3 * 2 + 0]);
                    inv[5] = (outValue[3 * 0 + 2] * outValue[3 * 1 + 0]) - (outValue[3 * 0 + 0] * outValue[3 * 1 + 2]);
                    inv[6] = (outValue[3 * 1 + 0] * outValue[3 * 2 + 1]) - (outValue[3 * 1 + 1] * outValue[3 * 2 + 0]);
                    inv[7] = (outValue[3 * 0 + 1] * outValue[3 * 2 + 0]) - (outValue[3 * 0 + 0] * outValue[3 * 2 + 1]);
                    inv[8] = (outValue[3 * 0 + 0] * outValue[3 * 1 + 1]) - (outValue[3 * 0 + 1] * outValue[3 * 1 + 0]);

                    // Points are homogeneous, with third component 1, so the projective mapping
                    // applies.
                    float[] refPos = new float[] { 376, 240, 1 };
                    float[] realPos = multiplyVector(inv, refPos);
                    float[] refPos2 = new float[] { 640, 480, 1 };
                    float[] realPos2 = multiplyVector(inv, refPos2);
                    // A zero third component gives an infinity or NaN instead of an exception; NaN
                    // fails the <= test below and selects the second range.
                    float x = realPos[0] / realPos[2];
                    float x2 = realPos2[0] / realPos2[2];
                    float y = realPos[1] / realPos[2];
                    float y2 = realPos2[1] / realPos2[2];
                    // Takes y of whichever point has the smaller |x|, with ties going to the first
                    // point; for example x=5, x2=-3 gives |x2|<|x|, so y2 is used.
                    float display2 = Math.Abs(x2) < Math.Abs(x) ? y2 : y;

                    try
                    {
                        // For example display2 = 100 selects the first range and 120 selects the
                        // second.
                        if (display2 <= 115.0f)
                        {
                            SetParameterAttributeValue("Device", "ViewingRange", "Value", "-80,350;80,350;20,60;-20,60");
                        }
                        else
                        {
                            SetParameterAttributeValue("Device", "ViewingRange", "Value", "-30,100;30,100;150,700;-150,700");
                        }
                    }
                    catch { }
                }
            }
        }


        // *********************************** BELOW SOME FUNCTIONS TO CONVERT BYTE TO VALUES *****************************

        float[] multiplyVector(float[] matrix, float[] vector)
        {
            // matrix[3*i+j] is row i, column j; the loops are fixed at three, so the vector needs
            // at least three entries, and any extra result slots stay 0.
            float[] result = new float[vector.Length];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    result[i] += matrix[3 * i + j] * vector[j];
                }
            }
            return result;
        }

        /// <summary>
        /// Reads only the default parameter cache, not the XML; it returns the stored array itself,
        /// which may be null, and also returns null when the key is absent.
        /// </summary>
        public byte[] GetParameterValueFromDocument(uint paramNum)
        {
            if (mParameterCache.ContainsKey(paramNum))
            {
                return mParameterCache[paramNum];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Asks the DAO which visibilities switch for the new values. It then writes Value and
        /// Visible on each PARAMETER directly under a CONFIGURATION that has Id and Value and is
        /// not a FunctionCall. Returns true when the DAO's switch list is non-empty, whether or not
        /// any parameter matched.
        /// </summary>
        public bool UpdateControls(SortedList<string, string> vsxValues)
        {
            SortedList<string, string> changedControlVisibilities = mDAO.GetSwitchedControls(vsxValues);
            XPathNavigator nav = mDoc.CreateNavigator();
            XPathNodeIterator iterator = nav.Select("//CONFIGURATION/PARAMETER");
            while (iterator.MoveNext())
            {
                XPathNavigator valueNav = null;
                XPathNavigator visNav = null;
                string id = null;
                string type = null;
                // Attributes are gathered in one pass; Value and Visible are cloned so they can be
                // written after the cursor has moved on. An element without attributes runs the
                // loop once on its own name, which matches nothing.
                iterator.Current.MoveToFirstAttribute();
                do
                {
                    if (iterator.Current.Name == "Id")
                    {
                        id = iterator.Current.Value;
                    }
                    else if (iterator.Current.Name == "Value")
                    {
                        valueNav = iterator.Current.Clone();
                    }
                    else if (iterator.Current.Name == "Visible")
                    {
                        visNav = iterator.Current.Clone();
                    }
                    else if (iterator.Current.Name == "Type")
                    {
                        type = iterator.Current.Value;
                    }
                } while (iterator.Current.MoveToNextAttribute());
                // A missing Type counts as a normal control; FunctionCall parameters keep their
                // document values.
                if (id != null && valueNav != null && (type == null || type != "FunctionCall"))
                {
                    if (vsxValues.ContainsKey(id))
                    {
                        valueNav.SetValue(vsxValues[id]);
                    }
                    if (changedControlVisibilities.ContainsKey(id))
                    {
                        visNav.SetValue(changedControlVisibilities[id]);
                    }
                }
            }
            iterator = nav.Select("//SENSOR/@Firmware");
            // The SENSOR Firmware and Name attributes are updated only when exactly one of each
            // exists and the matching control id was supplied.
            if (iterator.MoveNext() && iterator.Count == 1)
            {
                XPathNavigator firmwareVersion = iterator.Current.Clone();
                if (firmwareVersion != null && vsxValues.ContainsKey("0x070001"))
                {
                    firmwareVersion.SetValue(vsxValues["0x070001"]);
                }
            }
            iterator = nav.Select("//SENSOR/@Name");
            if (iterator.MoveNext() && iterator.Count == 1)
            {
                XPathNavigator sensorName = iterator.Current.Clone();
                if (sensorName != null && vsxValues.ContainsKey("0x030001"))
                {
                    sensorName.SetValue(vsxValues["0x030001"]);
                }
            }
            return changedControlVisibilities.Count > 0;
        }

        /// <summary>
        /// Looks up each parameter's bytes in the chosen cache; a missing key is caught and leaves
        /// null. For every mapped control it extracts the bit field and formats it by ValueType.
        /// FunctionCall controls always get "0". Any failure inside the control loop, including a
        /// duplicate control id across parameters, is rethrown as a generic exception naming the
        /// first control.
        /// </summary>
        public SortedList<string, string> ParameterDataToControlStrings(uint[] parameterToUpdate, ParameterType parameterType)
        {
            SortedList<string, string> controls = new SortedList<string, string>();
            for (int i = 0; i < parameterToUpdate.Length; i++)
            {
                uint param = parameterToUpdate[i];
                byte[] paramData = null;
                try
                {
                    paramData = parameterType == ParameterType.Fieldbus ? mFieldbusParameterCache[param] : mParameterCache[param];
                }
                catch (Exception) { }
                string[] controlArray = mDAO.GetVsxIdsfromParameter(UInt32ToStrHex(param), parameterType);
                uint leftShift;
                uint bitSize;
                byte[] buffer;
                // The length is read outside the try, and the do-while runs its body before
                // testing, so the DAO must return a list with at least one control.
                int num = controlArray.Length;
                try
                {
                    do
                    {
                        // Walks the controls from the last index down to 0.
                        num--;
                        string controlType = mDAO.GetControlAttributeValue(controlArray[num], "Type");
                        try
                        {
                            // A null LeftShift reaches StrToUInt32, which returns 0, so a missing
                            // attribute places the field at bit 0.
                            leftShift = StrToUInt32(mDAO.GetControlAttributeValue(controlArray[num], "LeftShift"));
                        }
                        catch (FormatException)
                        {
                            leftShift = 0;
                        }
                        try
                        {
                            bitSize = StrToUInt32(mDAO.GetControlAttributeValue(controlArray[num], "BitSize"));
                        }
                        catch (FormatException)
                        {
                            bitSize = 0;
                        }


                        // This mirrors the write path in UpdateParameterFromDocument, which keeps
                        // BitSize low bits and shifts them left by LeftShift.
                        buffer = ByteArrayUt.RightShiftByteArray(paramData, leftShift);
                        buffer = ByteArrayUt.GetLSBs(buffer, bitSize);

                        // A control whose buffer is null, or empty for non-FunctionCall types,
                        // gets no entry, so UpdateControls leaves its document value unchanged.
                        if (buffer != null)
                        {
                            if (controlType == "FunctionCall")
                            {
                                controls.Add(controlArray[num], "0");
                            }
                            else if (buffer.Length > 0)
                            {
                                controls.Add(controlArray[num], BytesToValueString(buffer, controlArray[num]));
                            }
                        }
                    } while (num != 0);
                }
                catch (Exception)
                {
                    throw new Exception("Parameter " + controlArray[0] + " is unknown in VSX document.");
                }
            }
            return controls;
        }

        /// <summary>
        /// Deletes only the first PARAMETER with that Id anywhere in the live document; this query
        /// puts the id in double quotes.
        /// </summary>
        void RemoveControl(string controlId)
        {
            XPathNodeIterator iterator = mDoc.CreateNavigator().Select("//PARAMETER[@Id=\"" + controlId + "\"]");
            if (iterator.MoveNext())
            {
                iterator.Current.DeleteSelf();
            }
        }

        /// <summary>
        /// Reads records laid out as one id byte, one name-length byte, the name, one
        /// description-length byte and the description, so each record takes 3 + name + description
        /// bytes. It advances to the 1-based ElementNumber-th record, or stops at the last complete
        /// start when the buffer runs out. For bytes {5,2,'A','B',1,'C'} the first record gives
        /// "5", "AB" and "C".
        /// </summary>
        string ExtractJobInfo(int ElementNumber, byte[] buffer)
        {
            int LIndex = 0;
            byte ApplicationId = buffer[LIndex];
            int LengthOFJobName = buffer[LIndex + 1];
            int LengthOFJobDescription = buffer[LIndex + LengthOFJobName + 2];
            for (int i = 1; i < ElementNumber && (LIndex + LengthOFJobName + LengthOFJobDescription + 3) < buffer.Length; i++)
            {
                LIndex = LIndex + LengthOFJobName + LengthOFJobDescription + 3;
                ApplicationId = buffer[LIndex];
                LengthOFJobName = buffer[LIndex + 1];
                LengthOFJobDescription = buffer[LIndex + LengthOFJobName + 2];
            }
            // The name starts two bytes after the record start; the description starts after the
            // name plus three header bytes. Trailing NUL padding is trimmed.
            string JobName = Encoding.UTF7.GetString(buffer, LIndex + 2, LengthOFJobName).Trim('\0');
            string JobDescription = Encoding.UTF7.GetString(buffer, LIndex + LengthOFJobName + 3, LengthOFJobDescription).Trim('\0');
            // The three parts are joined with the U+001E record separator character.
            return ApplicationId.ToString() + "\u001e" + JobName + "\u001e" + JobDescription;
        }

        /// <summary>
        /// Converts data that come from the Sensor to the representation in this program.
        /// </summary>
        /// <param name="buffer">The data.</param>
        /// <param name="vsxId">The control whose value type gives the representation of the data.</param>
        /// <returns>The concverted data.</returns>
        string BytesToValueString(byte[] buffer, string vsxId)
        {
            // ValueType comes from the DAO for this control; a missing or unknown type falls to
            // the default case and yields an empty string.
            string type = mDAO.GetControlAttributeValue(vsxId, "ValueType");
            switch (type)
            {
                case "bool":
                    {
                        // Only the first byte counts: any nonzero value gives "1", zero gives "0".
                        uint retValue = Convert.ToUInt32(BitConverter.ToBoolean(buffer, 0));
                        return retValue.ToString();
                    }
                case "int":
                    {
                        // Array.Resize pads with zeros or truncates a local copy, so the caller's
                        // array is not changed. On a little-endian machine, {0xFF} becomes FF 00
                        // 00 00 and reads as 255.
                        Array.Resize(ref buffer, 4);
                        int retValue = BitConverter.ToInt32(buffer, 0);
                        return retValue.ToString();
                    }

                case "int16":
                    {
                        Array.Resize(ref buffer, 2);
                        Int16 retValue = BitConverter.ToInt16(buffer, 0);
                        return retValue.ToString();
                    }
                case "long":
                    {
                        Array.Resize(ref buffer, 8);
                        Int64 retValue = BitConverter.ToInt64(buffer, 0);
                        return retValue.ToString();
                    }

                case "uint":
                    {
                        Array.Resize(ref buffer, 4);
                        uint retValue = BitConverter.ToUInt32(buffer, 0);
                        return retValue.ToString();
                    }

                case "float":
                    {
                        Array.Resize(ref buffer, 4);
                        float retValue = BitConverter.ToSingle(buffer, 0);
                        // The invariant culture writes "1.5" and never "1,5", which matches what
                        // StrToFloat parses.
                        return retValue.ToString(CultureInfo.InvariantCulture);
                    }

                case "double":
                    {
                        Array.Resize(ref buffer, 8);
                        double retValue = BitConverter.ToDouble(buffer, 0);
                        return retValue.ToString(CultureInfo.InvariantCulture);
                    }

                case "string":
                    {
                        string retValue = Encoding.UTF8.GetString(buffer);
                        // Drops the last decoded character, which pairs with the '\0' that
                        // ValueStringToBytes appends.
                        return retValue.Remove(retValue.Length - 1);
                    }

                case "hexstring":
                    {
                        string retValue = String.Empty;
                        for (int i = 0; i < buffer.Length; i++)
                        {
                            // Two uppercase digits per byte in buffer order, so {0x0A, 0xFF} gives
                            // "0AFF".
                            retValue += buffer[i].ToString("X2");
                        }
                        return retValue;
                    }

                case "base64":
                    {
                        return Convert.ToBase64String(buffer);
                    }

                case "enum":
                    {
                        Array.Resize(ref buffer, 4);
                        uint retValue = BitConverter.ToUInt32(buffer, 0);
                        return retValue.ToString();
                    }

                case "ip":
                    {
                        return HexVal2Ip(buffer);
                    }

                case "rectangle":
                    {
                        string rval;
                        // Four Int32 values joined by ';', read from a buffer padded or cut to 16
                        // bytes.
                        Array.Resize(ref buffer, 4 * 4);
                        rval = BitConverter.ToInt32(buffer, 0).ToString();
                        for (int i = 4; i < 16; i += 4)
                        {
                            rval += ";" + BitConverter.ToInt32(buffer, i).ToString();
                        }
                        return rval;
                    }

                case "quad":
                    {
                        string rval;
                        // Eight Int32 values written as four "a,b" pairs joined by ';', the same
                        // shape as the ViewingRange strings in CalculateSrMeasuringArea.
                        Array.Resize(ref buffer, 4 * 4 * 2);
                        rval = BitConverter.ToInt32(buffer, 0).ToString();
                        rval += ",";
                        rval += BitConverter.ToInt32(buffer, 4).ToString();

                        for (int i = 8; i < 32; i += 8)
                        {
                            rval += ";";
                            rval += BitConverter.ToInt32(buffer, i).ToString();
                            rval += ",";
                            rval += BitConverter.ToInt32(buffer, i + 4).ToString();
                        }
                        return rval;
                    }

                case "cellarray":
                    {
                        // The element number is the control id after its first four characters, so
                        // an id "abcd12" selects record 12; a non-numeric remainder throws
                        // FormatException.
                        int ElementNumber = Int32.Parse(vsxId.Substring(4));
                        return ExtractJobInfo(ElementNumber, buffer);
                    }

                default:
                    return String.Empty;
            }
        }


        /// <summary>
        /// Inverse of BytesToValueString for the write path. Any ValueType without a case here
        /// returns null, which UpdateParameterFromDocument treats as nothing to write.
        /// </summary>
        byte[] ValueStringToBytes(string value, string valueType)
        {
            byte[] ret = null;
            byte[] tmpBuffer = null;
            switch (valueType)
            {
                case "bool":
                    {
                        // A bool is stored as the four bytes of a uint; later only the BitSize low
                        // bits are kept.
                        ret = BitConverter.GetBytes(StrToUInt32(value));
                        break;
                    }

                case "int":
                    {
                        ret = BitConverter.GetBytes(StrToInt32(value));
                        break;
                    }

                case "int16":
                    {
                        ret = BitConverter.GetBytes(StrToInt16(value));
                        break;
                    }

                case "long":
                    {
                        ret = BitConverter.GetBytes(StrToLong(value));
                        break;
                    }

                case "uint":
                    {
                        ret = BitConverter.GetBytes(StrToUInt32(value));
                        break;
                    }

                case "float":
                    {
                        ret = BitConverter.GetBytes(StrToFloat(value));
                        break;
                    }

                case "string":
                    {
                        ret = new byte[value.Length + 1];
                        // The appended '\0' gives the terminator that BytesToValueString removes
                        // again; "abc" becomes 61 62 63 00.
                        string temp2 = value + '\0';
                        ret = Encoding.UTF8.GetBytes(temp2);
                        break;
                    }

                case "hexstring":
                    {
                        // An odd-length string gets a leading zero, so "ABC" becomes "0ABC" and
                        // then {0x0A, 0xBC}; non-hex characters make byte.Parse throw
                        // FormatException.
                        if (value.Length % 2 != 0)
                        {
                            value = "0" + value;
                        }

                        ret = new byte[value.Length / 2];
                        for (int i = 0; i < ret.Length; i++)
                        {
                            ret[i] = byte.Parse(value.Substring(i * 2, 2), NumberStyles.HexNumber);
                        }
                        break;
                    }

                case "enum":
                    {
                        ret = BitConverter.GetBytes(StrToUInt32(value));
                        break;
                    }

                case "ip":
                    {
                        ret = Ip2HexVal(value);
                        break;
                    }

                case "rectangle":
                    {
                        // Any number of ';' parts is accepted, each stored as a four-byte int in
                        // order.
                        string[] temp = value.Split(new char[] { ';' });
                        ret = new byte[temp.Length * 4];
                        int j = 0;
                        foreach (string s in temp)
                        {
                            tmpBuffer = ValueStringToBytes(s, "int");
                            tmpBuffer.CopyTo(ret, j);
                            j += tmpBuffer.Length;
                        }
                        break;
                    }

                case "quad":
                    {
                        string[] temp = value.Split(new char[] { ';' });
                        // Exactly four ';' groups are required, each normally holding two ','
                        // values; any other count leaves the result null.
                        if (temp.Length == 4)
                        {
                            ret = new byte[temp.Length * 2 * 4];
                            int j = 0;
                            for (int i = 0; i < temp.Length; i++)
                            {
                                string[] temp1 = temp[i].Split(new char[] { ',' });
                                foreach (string s in temp1)
                                {
                                    tmpBuffer = ValueStringToBytes(s, "int");
                                    tmpBuffer.CopyTo(ret, j);
                                    j += tmpBuffer.Length;
                                }
                            }
                        }
                        break;
                    }
                case "base64":
                    {
                        ret = System.Convert.FromBase64String(value);
                        break;
                    }
                default:
                    break;
            }
            return ret;
        }


        #region Converts Data

        string IntToStrDec(Int32 number)
        {
            return number.ToString();
        }

        string UInt32ToStrDec(uint number)
        {
            return number.ToString();
        }

        /// <summary>
        /// Pads to an even number of digits, so 0x123 becomes "0x0123"; negative values show their
        /// two's complement, so -1 becomes "0xFFFFFFFF".
        /// </summary>
        string IntToStrHex(Int32 number)
        {
            string ret = number.ToString("X");
            if ((ret.Length) % 2 != 0)
            {
                ret = "0" + ret;
            }
            return "0x" + ret;
        }

        /// <summary>
        /// Produces the key used for DAO lookups in ParameterDataToControlStrings; 0x7B00 gives
        /// "0x7B00" and 0x5 gives "0x05".
        /// </summary>
        string UInt32ToStrHex(uint number)
        {
            string ret = number.ToString("X");
            if ((ret.Length) % 2 != 0)
            {
                ret = "0" + ret;
            }
            return "0x" + ret;
        }

        /// <summary>
        /// Null gives 0. A lowercase "0x" prefix is parsed as hex and throws FormatException on bad
        /// digits, which callers catch for BitSize. Other text is parsed as decimal, and failure
        /// gives 0, so "abc", "-1" and "0X10" all become 0.
        /// </summary>
        uint StrToUInt32(string number)
        {
            uint retValue = 0;
            if (number == null)
            {
                return 0;
            }
            if (number.StartsWith("0x"))
            {
                return UInt32.Parse(number.Remove(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            UInt32.TryParse(number, out retValue);
            return retValue;
        }

        /// <summary>
        /// Hex input can express negatives: "0xFFFFFFFF" gives -1; failed decimal text gives 0.
        /// </summary>
        Int32 StrToInt32(string number)
        {
            Int32 retValue = 0;
            if (number == null)
            {
                return 0;
            }
            if (number.StartsWith("0x"))
            {
                return Int32.Parse(number.Remove(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            Int32.TryParse(number, out retValue);
            return retValue;
        }

        /// <summary>
        /// "0x8000" gives -32768, while decimal "40000" overflows Int16 and falls back to 0.
        /// </summary>
        Int16 StrToInt16(string number)
        {
            Int16 retValue = 0;
            if (number == null)
            {
                return 0;
            }
            if (number.StartsWith("0x"))
            {
                return Int16.Parse(number.Remove(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            Int16.TryParse(number, out retValue);
            return retValue;
        }

        /// <summary>
        /// Needs a non-null value: only the empty string short-cuts to 0, and StartsWith throws on
        /// null.
        /// </summary>
        Int64 StrToLong(string number)
        {
            Int64 retValue = 0;
            if (number == string.Empty)
            {
                return 0;
            }
            if (number.StartsWith("0x"))
            {
                return Int64.Parse(number.Remove(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            Int64.TryParse(number, out retValue);
            return retValue;
        }

        float StrToFloat(string number)
        {
            // Parses with the invariant culture, as BytesToValueString writes floats with the
            // invariant culture.
            double retValue = 0;
            // Parsed as a double and narrowed, so a failed parse gives 0 and "1e40" becomes
            // positive infinity.
            Double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out retValue);
            return (float)retValue;
        }

        string HexVal2Ip(byte[] hexvals)
        {
            if (hexvals.Length != 4)
            {
                return "0";
            }
            string ret = string.Empty;
            for (int i = 0; i < 4; i++)
            {
                ret = ret.Insert(0, hexvals[i].ToString());
                if (i < 3)
                {
                    ret = ret.Insert(0, ".");
                }
            }
            return ret;
        }

        byte[] Ip2HexVal(string ip)
        {
            byte[] retVal = new byte[4];
            if (ip == string.Empty)
            {
                return retVal;
            }
            try
            {
                int j = 0;
                // RemoveEmptyEntries makes "1..2.3.4" count as four parts.
                string[] sa = ip.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                if (sa.Length != 4)
                {
                    return retVal;
                }
                for (int i = sa.Length - 1; i >= 0; i--)
                {
                    retVal[j++] = Convert.ToByte(sa[i]);
                }
            }
            catch { }
            return retVal;
        }

        #endregion
    }
}
