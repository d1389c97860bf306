/*
 * Keeps a sensor's XML description in memory and moves values between it and two caches of raw
 * parameter bytes, one for default and one for fieldbus parameters, keyed by parameter number.
 * Reading runs from cached bytes through ParameterDataToControlStrings, which cuts out each
 * control's bit field and formats it by the control's ValueType, into UpdateControls, which writes
 * Value and Visible attributes. Writing runs the other way through UpdateParameterFromDocument,
 * which parses control text into bytes and shifts or merges them into the caches. The data access
 * object supplies the XML and every mapping between control ids and parameter ids, plus attributes
 * such as LeftShift, BitSize, Type and ValueType. Further methods adjust attributes after data
 * arrives and copy or query parts of the document by XPath.
 */
using System;
using System.Text;
using System.Xml;
using System.Globalization;
using LORVINOR.VsxProtocolDriver.DorbeVex.Data;
using System.Collections.Generic;
using System.Xml.XPath;
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using LORVINOR.VsxProtocolDriver.DorbeVex.Utility;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    
	class VsxDocument
	{
        /// <summary>
        /// Name of the attribute that holds a control's value.
        /// </summary>
        public const string ValueString = "Value";

        #region private member variables

        /// <summary>
        /// The live sensor document; every setter below edits it in place, while GetConfiguration
        /// and GetConfigurationAndStructure work on reparsed copies of it.
        /// </summary>
        XmlDocument mDoc = new XmlDocument();
        /// <summary>
        /// Supplies the sensor XML and every lookup between control ids and parameter ids used
        /// here, along with control and parameter attributes.
        /// </summary>
        IParameterDAO mDAO;
        /// <summary>
        /// Raw default-parameter bytes keyed by parameter number. A null value marks a parameter
        /// for which the sensor delivered no data, which SetUnknownParameterDisabled and
        /// SetLedDacVisibility act on.
        /// </summary>
        private SortedList<uint, byte[]> mParameterCache;
        /// <summary>
        /// Same role for fieldbus parameters; methods pick one of the two caches by comparing the
        /// type with ParameterType.Fieldbus.
        /// </summary>
        private SortedList<uint, byte[]> mFieldbusParameterCache;

        #endregion


        // constructor
        public VsxDocument(IParameterDAO dao, SortedList<uint, byte[]> parameterCache, SortedList<uint, byte[]> fieldbusParameterCache)
		{            
            // Both caches are kept by reference, so entries written here are visible to whoever
            // passed the lists in, and the reverse.
            mParameterCache = parameterCache;
            mFieldbusParameterCache = fieldbusParameterCache;                        
			mDAO = dao;
            // The document is parsed once here; LoadXml throws XmlException if the text is not
            // well-formed, leaving no instance.
            mDoc.LoadXml(mDAO.GetSensorXml());
		}        

        /// <summary>
        /// Serialized form of the live document, including every change made through this instance.
        /// </summary>
        public string InnerXml
        {
            get
            {
                return mDoc.InnerXml;
            }
        }

        /// <summary>
        /// Each list is formatted with its own cache and then written by UpdateControls. An
        /// exception from ParameterDataToControlStrings on the default list leaves the document
        /// unchanged and skips the fieldbus pass.
        /// </summary>
        public bool UpdateDocumentFromParameter(uint[] defaultParameterToUpdate, uint[] fieldbusParameterToUpdate)
        {
            SortedList<string, string> controlValues = ParameterDataToControlStrings(defaultParameterToUpdate, ParameterType.Default);
            bool switched = UpdateControls(controlValues);
            controlValues = ParameterDataToControlStrings(fieldbusParameterToUpdate, ParameterType.Fieldbus);
            // The non-short-circuit | makes the fieldbus update run even when the default update
            // returned true. The result is true if either call switched controls.
            return switched | UpdateControls(controlValues);
        }

        /// <summary>
        /// For each control id starting with 0x that maps to a parameter, clears that control's bit
        /// field in the cached bytes, but only when the control's Type is FunctionCall, the
        /// parameter is shared by more than one control and the cache already holds it. Ids without
        /// the prefix or without a mapping are skipped, and the method returns true in every case.
        /// </summary>
        public bool ResetFunctionCallValues(IList<string> updatedControls)
        {
            foreach(string controlId in updatedControls)
            {
                string pxvId;
                ParameterType type;
                uint pId;
                if (controlId.StartsWith("0x") && mDAO.GetPxVIdfromControl(controlId, out pxvId, out type))
                {
                    // Parameter ids arrive as 0x hex text, e.g. "0x5800" parses to 22528;
                    // malformed hex text throws FormatException here, which is not caught.
                    pId = StrToUInt32(pxvId); 
                    uint size = StrToUInt32(mDAO.GetParameterAttributeValue(pxvId, "Size", type));
                    byte[] data = new byte[1];              

                    UInt32 leftShift;
                    string ls = mDAO.GetControlAttributeValue(controlId, "LeftShift");
                    // A missing or empty LeftShift places the field at bit 0.
                    if (ls == null || ls == "")
                    {
                        leftShift = 0;
                    }
                    else
                    {
                        leftShift = StrToUInt32(ls);
                    }
                    UInt32 bitSize;
                    // A missing BitSize yields 0 through StrToUInt32, and 0x text that fails to
                    // parse is caught here and also yields 0.
                    try
                    {
                        bitSize = StrToUInt32(mDAO.GetControlAttributeValue(controlId, "BitSize"));
                    }
                    catch (System.FormatException)
                    {
                        bitSize = 0;
                    }
                    data = data.GetLSBs(bitSize);
                    data = data.LeftShiftByteArray(leftShift, size);
                    // The parameter type from the mapping decides which cache is edited.
                    SortedList<uint, byte[]> parameterCache = type == ParameterType.Fieldbus ? mFieldbusParameterCache : mParameterCache;
                    // Only parameters shared by several controls are touched, since these hold
                    // several controls' fields in one value; a parameter with a single control
                    // keeps its cached bytes.
                    if (mDAO.GetVsxIdsfromParameter(pxvId, type).Length > 1 && parameterCache.ContainsKey(pId) && mDAO.GetControlAttributeValue(controlId, "Type") == "FunctionCall")
                    {
                        // The result of ClearBits with this control's LeftShift and BitSize
                        // replaces the cached entry.
                        parameterCache[pId] = parameterCache[pId].ClearBits(leftShift, bitSize);
                    }
                }
            }
            return true;
        }



        /// <summary>
        /// Converts edited control values back into raw parameter bytes in the caches and reports
        /// the parameter numbers touched, split by type, each at most once and in the order first
        /// met. SortedList enumerates by key, so controls are handled in ascending id order. Keys
        /// without the 0x prefix, controls with no mapping and values whose ValueType yields no
        /// bytes are skipped.
        /// </summary>
        public void UpdateParameterFromDocument(SortedList<string, string> updatedControls, out uint[] defaultParameters, out uint[] fieldbusParameters)
		{
            List<UInt32> defaultParaList = new List<uint>();
            List<UInt32> fieldbusParaList = new List<uint>();            
            string controlId;
            string controlValue;
            string pxvId;
            ParameterType type;
            uint pId;
            foreach (KeyValuePair<string, string> kvp in updatedControls)
            {                
                if (kvp.Key.StartsWith("0x"))
                {
                    controlId = kvp.Key;
                    controlValue = kvp.Value;
                    if (mDAO.GetPxVIdfromControl(controlId, out pxvId, out type))
                    {
                        pId = StrToUInt32(pxvId);
                        // Size from the parameter description is the byte width the shifted value
                        // is fitted to; for string and base64 it is replaced below by the encoded
                        // length.
                        uint size = StrToUInt32(mDAO.GetParameterAttributeValue(pxvId, "Size", type));
                        string valueType = mDAO.GetControlAttributeValue(controlId, "ValueType");
                        byte[] val = null;                        
                        // Can throw FormatException, e.g. for bad hexstring or base64 text or
                        // invalid 0x-prefixed numbers; the exception leaves the loop with controls
                        // before this one already written to the caches.
                        val = ValueStringToBytes(controlValue, valueType);
                        // Variable-length values carry their own size, e.g. "abc" as string gains
                        // a terminating NUL and encodes to four bytes in a single-byte or UTF-8
                        // default encoding, so size becomes 4.
                        if (valueType == "string" || valueType == "base64")
                        {
                            size = (uint)val.Length;
                        }


                        UInt32 leftShift;
                        string ls = mDAO.GetControlAttributeValue(controlId, "LeftShift");
                        if (ls == null || ls == "")
                        {
                            leftShift = 0;
                        }
                        else
                        {
                            leftShift = StrToUInt32(ls);
                        }
                        // val is null for ValueTypes that ValueStringToBytes has no case for and
                        // for quad text without exactly four ';' parts; such controls change
                        // nothing and are not reported.
                        if (val != null)
                        {
                            UInt32 bitSize;
                            try
                            {
                                bitSize = StrToUInt32(mDAO.GetControlAttributeValue(controlId, "BitSize"));
                            }
                            catch (System.FormatException)
                            {
                                bitSize = 0;
                            }                            
                            // Masks the value to BitSize and shifts it by LeftShift into an array
                            // fitted to size, the field that ParameterDataToControlStrings
                            // extracts again with RightShiftByteArray and GetLSBs.
                            val = val.GetLSBs(bitSize);
                            val = val.LeftShiftByteArray(leftShift, size);
                            SortedList<uint,byte[]> parameterCache = (type == ParameterType.Fieldbus) ? mFieldbusParameterCache : mParameterCache;
                            // A parameter shared by several controls is rebuilt from its cached
                            // bytes so the other controls' fields are kept; without a cached entry
                            // nothing is written, yet its number is still reported below.
                            if (mDAO.GetVsxIdsfromParameter(pxvId,type).Length > 1)
                            {
                                if (parameterCache.ContainsKey(pId))
                                {
                                    if (mDAO.GetControlAttributeValue(controlId, "Type") == "FunctionCall")
                                    {
                                        parameterCache[pId] = parameterCache[pId].ClearBits(leftShift, bitSize);
                                    }
                                    else
                                    {
                                        parameterCache[pId] = parameterCache[pId].ClearBits(leftShift, bitSize);
                                    }

                                    // The cleared cached bytes and the new field are combined by
                                    // MergeByteArrays, and the result replaces the entry.
                                    parameterCache[pId] = val.MergeByteArrays(parameterCache[pId]);
                                }
                            }
                            else
                            {
                                // A parameter with a single control takes the new bytes whole,
                                // overwriting any cached value.
                                parameterCache[pId] = val;
                            }


                            // Contains keeps each number once even when several of its controls
                            // changed.
                            List<uint> paraList = (type == ParameterType.Fieldbus) ? fieldbusParaList : defaultParaList;
                            if (!paraList.Contains(pId))
                            {
                                paraList.Add(pId);
                            }

                        }
                    }
                }
            }            
            // Both arrays are assigned on every normal return and are empty when nothing
            // qualified.
            fieldbusParameters = fieldbusParaList.ToArray();
            defaultParameters = defaultParaList.ToArray();
        }

        /// <summary>
        /// Parameter 0xE000 (Z-Projection Matrix) needs to be taken over from the document
        /// into the parameter cache, when master data is reset. 
        /// </summary>
        public void ReadWriteOnlyParametersFromFile()
        {            
            // Copies the document's Value text of every control mapped to parameter 0xE000 into
            // the default cache through the same path as an edit. The General configuration is
            // used only when a control id occurs more than once in the document. SortedList.Add
            // throws ArgumentException if the mapping lists one id twice.
            SortedList<string, string> updatedControls = new SortedList<string, string>();
            string[] pxvIds = mDAO.GetVsxIdsfromParameter("0xE000", ParameterType.Default);
            // With no controls mapped to 0xE000 the cache stays unchanged.
            if (pxvIds == null)
            {
                return;
            }            
            foreach (string pxvId in pxvIds)
            {
                updatedControls.Add(pxvId, GetParameterAttributeValue("General", pxvId, "Value"));
            }
            // Only the cache update matters here; both out results go into one discarded variable.
            uint[] uselessCall;
            UpdateParameterFromDocument(updatedControls, out uselessCall, out uselessCall);
        }

        /// <summary>
        /// Parameters the sensor could not communicate (no data in the cache) are set disabled,
        /// because the document doesn't know about them.
        /// </summary>
        public void SetUnknownParameterDisabled()
        {
            // Every parameter whose cached value is null gets Enable set to 0 on each of its
            // controls, in the General configuration for default parameters and the Fieldbus
            // configuration below.
            foreach (uint parameterId in mParameterCache.Keys)
            {
                if (mParameterCache[parameterId] == null)
                {
                    // The X4 format gives at least four uppercase hex digits, e.g. 0x5800 becomes
                    // "0x5800" and 0x2A becomes "0x002A".
                    string[] ids = mDAO.GetVsxIdsfromParameter("0x" + parameterId.ToString("X4"),ParameterType.Default);
                    if (ids != null)
                    {
                        foreach (string pxvId in ids)
                        {
                            SetParameterAttributeValue("General", pxvId, "Enable", "0");
                        }
                    }
                }
            }
            foreach (uint parameterId in mFieldbusParameterCache.Keys)
            {
                if (mFieldbusParameterCache[parameterId] == null)
                {
                    string[] ids = mDAO.GetVsxIdsfromParameter("0x" + parameterId.ToString("X4"), ParameterType.Fieldbus);
                    if (ids != null)
                    {
                        foreach (string pxvId in ids)
                        {
                            SetParameterAttributeValue("Fieldbus", pxvId, "Enable", "0");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hides the LED DAC parameters 0x5800 and 0x5900 when the sensor delivers no data for them,
        /// otherwise hides the LED DAC parameter 0x3300.
        /// </summary>                
        public void SetLedDacVisibility()
        {
            // Both keys must exist in the cache; if either is missing the method changes nothing.
            if (!mParameterCache.ContainsKey(0x5800) || !mParameterCache.ContainsKey(0x5900))
            {
                return;
            }
            // Either null entry changes both parameters' controls and both structure elements,
            // even when only one of the two values is missing.
            if (mParameterCache[0x5800] == null || mParameterCache[0x5900] == null)
            {
                foreach (string pxvId in mDAO.GetVsxIdsfromParameter("0x5800", ParameterType.Default))
                {
                    SetParameterAttributeValue("General", pxvId, "UserLevel", "NNNNN");
                }
                foreach (string pxvId in mDAO.GetVsxIdsfromParameter("0x5900", ParameterType.Default))
                {
                    SetParameterAttributeValue("General", pxvId, "UserLevel", "NNNNN");
                }
                SetStructureAttributeValue("General", "LedCalibrationValueDac1", "UserLevel", "NNNNN");
                SetStructureAttributeValue("General", "LedCalibrationValueDac2", "UserLevel", "NNNNN");
            }
            else
            {
                // With both values present the 0x3300 controls and the LedCalibrationValueDac
                // element are changed instead, but only if 0x3300 is a cache key.
                if (mParameterCache.ContainsKey(0x3300))
                {
                    string[] ids = mDAO.GetVsxIdsfromParameter("0x3300", ParameterType.Default);
                    if (ids != null)
                    {
                        foreach (string pxvId in ids)
                        {
                            SetParameterAttributeValue("General", pxvId, "UserLevel", "NNNNN");
                        }
                    }
                    SetStructureAttributeValue("General", "LedCalibrationValueDac", "UserLevel", "NNNNN");
                }
            }            
        }

        /// <summary>
        /// Chooses one of two fixed ViewingRange strings for the Device configuration from a 3x3
        /// matrix held, row by row, in the nine controls of parameter 0x7B00 in the Invisible
        /// configuration. Two fixed image points are mapped through the matrix's adjugate, and the
        /// y value of the mapped point with the smaller absolute x decides the range. Nothing
        /// changes when 0x7B00 is not cached or does not map to exactly nine controls.
        /// </summary>
        public void CalculateSrMeasuringArea()
        {
            if (mParameterCache.ContainsKey(0x7B00))
            {
                string[] ids = mDAO.GetVsxIdsfromParameter("0x7B00", ParameterType.Default);
                if (ids != null && ids.Length == 9)   // for debugging and old fw version without matrix values
                {
                    string[] values = new string[ids.Length];
                    float[] floatValues = new float[ids.Length];
                    for (int i = 0; i < ids.Length; i++)
                    {
                        values[i] = GetParameterAttributeValue("Invisible", ids[i], "Value");
                        // Text that fails to parse leaves the element at 0, so a missing value
                        // counts as a zero matrix entry.
                        float.TryParse(values[i], NumberStyles.Float, CultureInfo.InvariantCulture, out floatValues[i]);
                    }
                    float[] invertedValues = new float[9];
                    // Calculation of inverting the matrix
                    invertedValues[0] = floatValues[4] * floatValues[8] - floatValues[5] * floatValues[7];
                    invertedValues[1] = floatValues[2] * floatValues[7] - floatValues[1] * floatValues[8];
                    invertedValues[2] = floatValues[1] * floatValues[5] - floatValues[2] * floatValues[4];
                    invertedValues[3] = floatValues[5] * floatValues[6] - floatValues[3] * floatValues[8];
                    invertedValues[4] = floatValues[0] * floatValues[8] - floatValues[2] * floatValues[6];
                    invertedValues[5] = floatValues[2] * floatValues[3] - floatValues[0] * floatValues[5];
                    invertedValues[6] = floatValues[3] * floatValues[7] - floatValues[4] * floatValues[6];
                    invertedValues[7] = floatValues[1] * floatValues[6] - floatValues[0] * floatValues[7];
                    invertedValues[8] = floatValues[0] * floatValues[4] - floatValues[1] * floatValues[3];
                    // Calculation whether the 115mm distance is in horizontal or in vertical position
                    float[] leftBottomVector = new float[3] { 376, 240, 1 };
                    // Points are homogeneous (x, y, 1). Traced with the identity matrix,
                    // (376,240,1) maps to x 376, y 240 and (640,480,1) to x 640, y 480.
                    float[] leftBottomRazor = multiplyVector(invertedValues, leftBottomVector);
                    float[] rightBottomVector = new float[3] { 640, 480, 1 };
                    float[] rightBottomRazor = multiplyVector(invertedValues, rightBottomVector);
                    // Dividing by the third component removes the homogeneous scale; float
                    // division by zero gives infinity or NaN rather than throwing.
                    float leftX = leftBottomRazor[0] / leftBottomRazor[2];
                    float rightX = rightBottomRazor[0] / rightBottomRazor[2];
                    float leftY = leftBottomRazor[1] / leftBottomRazor[2];
                    float rightY = rightBottomRazor[1] / rightBottomRazor[2];
                    // In the identity trace, |640| is not below |376|, so deltaLength is leftY =
                    // 240, which exceeds 115 and selects the second range. A NaN deltaLength also
                    // fails the <= test and selects the second range.
                    float deltaLength = Math.Abs(rightX) < Math.Abs(leftX) ? rightY : leftY;
                    try  // required for window determination in case a matrix with determinant = 0 was used
                    {
                        if (deltaLength <= 115)
                        {
                            // Each range string is four comma-separated pairs joined by
                            // semicolons, the same layout BytesToValueString produces for quad
                            // values.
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

        /// <summary>
        /// Multiplies a row-major 3x3 matrix by a 3-vector, so result[i] is the dot product of row
        /// i with the vector. The loops are fixed at 3, so the matrix needs nine elements and the
        /// vector three.
        /// </summary>
        private float[] multiplyVector(float[] matrix, float[] vector)
        {
            float[] result = new float[vector.Length];
            for(int i = 0; i < 3; i++) 
            {
                for (int j = 0; j < 3; j++)
                {
                    result[i] += matrix[3 * i + j] * vector[j];
                }
            }
            return result;
        }

        /// <summary>
        /// Get a parameter binary data with the given Parameter Number. If it does not exist the return value is null.
        /// </summary>
        /// <param name="paramNum">Parameter Number</param>
        /// <returns>Parameter binary data</returns>
        public Byte[] GetParameterValueFromDocument(uint paramNum)
        {
            // Reads the default cache, not the XML; null means either no entry or an entry for
            // which the sensor delivered no data.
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
		///  set controls in document by value in document
		/// </summary>
		/// <param name="vsxValues">controlIds and their Values  - format of value depends on type of control</param>		
		public bool UpdateControls(SortedList<string, string> vsxValues)
		{
            // The mapping returns control id to new Visible text for the given values; how many
            // entries it returns decides this method's result.
            SortedList<string, string> switchedControls = mDAO.GetSwitchedControls(vsxValues);
            XPathNavigator docNav = mDoc.CreateNavigator();
            // Every PARAMETER of every CONFIGURATION is visited, so an id present in several
            // configurations gets the same value in each.
            XPathNodeIterator configParams = docNav.Select("//CONFIGURATION/PARAMETER");
            while (configParams.MoveNext())
            {
                XPathNavigator parameterValue = null;
                XPathNavigator visibility = null;
                string id = null;
                string type = null;
                // One pass over the attributes collects Id and Type and clones navigators on Value
                // and Visible, so those navigators stay on their attributes after the iterator
                // moves on.
                configParams.Current.MoveToFirstAttribute();
                do
                {
                    if (configParams.Current.Name == "Id")
                    {
                        id = configParams.Current.Value;
                    }
                    else if (configParams.Current.Name == "Value")
                    {
                        parameterValue = configParams.Current.Clone();
                    }
                    else if (configParams.Current.Name == "Visible")
                    {
                        visibility = configParams.Current.Clone();
                    }
					else if (configParams.Current.Name == "Type") 
					{
						type = configParams.Current.Value;							
					}
				}
                while (configParams.Current.MoveToNextAttribute());
                // A parameter lacking an Id or Value attribute is left untouched, and so is any
                // parameter of Type FunctionCall, including its Visible attribute.
                if (id != null && parameterValue != null)
                {
					if (type == null || type != "FunctionCall") // avoid value setting because type is FunctionCall
					{
						if (vsxValues.ContainsKey(id))
						{
							parameterValue.SetValue(vsxValues[id]);
						}
						if (switchedControls.ContainsKey(id))
						{
                            visibility.SetValue(switchedControls[id]);
						}
					}
                }
            }

            // set version attribute
            configParams = docNav.Select("//SENSOR/@Firmware");
            // Firmware is written only when exactly one SENSOR element carries it and the values
            // include control 0x070001; the Name attribute below follows the same rule with
            // control 0x030001.
            if (configParams.MoveNext())
            {
                if (configParams.Count == 1)
                {
                    XPathNavigator version = configParams.Current.Clone();
                    if (version != null)
                    {                              
                        if (vsxValues.ContainsKey("0x070001"))
                        {
                            version.SetValue(vsxValues["0x070001"]);
                        }
                    }
                }
            }

            // set name attribute
            configParams = docNav.Select("//SENSOR/@Name");
            if (configParams.MoveNext())
            {
                if (configParams.Count == 1)
                {
                    XPathNavigator version = configParams.Current.Clone();
                    if (version != null)
                    {
                        if (vsxValues.ContainsKey("0x030001"))
                        {
                            version.SetValue(vsxValues["0x030001"]);
                        }
                    }
                }
            }
            // True whenever the mapping reported a visibility switch, even if the control was
            // skipped above as FunctionCall or not found in the document.
            return (switchedControls.Count > 0);
        }

        /// <summary>
        /// Asks the mapping alone whether any of the given values belong to merge controls; the
        /// document is not consulted.
        /// </summary>
        public bool ContainsMergeControls(SortedList<string,string> vsxValues)
        {
            return mDAO.GetMergeControls(vsxValues).Count > 0;
        }
        
        /// <summary>
        /// Convert given Parameter Vector into a String Vector of corresponding Control String
        /// </summary>
        /// <param name="parameterToUpdate">Parameter Id Vector of Parameters that shall be updated</param>
        /// <returns></returns>
        public SortedList<string, string> ParameterDataToControlStrings(UInt32[] parameterToUpdate, ParameterType parameterType)
        {                                                
            // For each parameter number, reads its bytes from the cache chosen by parameterType
            // and adds one entry per mapped control, control id to display text. A number missing
            // from the cache raises a lookup exception that is swallowed, leaving the bytes null.
            SortedList<string, string> vsxIdStringValue = new SortedList<string, string>();            
            for (Int32 i = 0; i < parameterToUpdate.Length; i++)
            {
                uint paraNum = parameterToUpdate[i];
                Byte[] nsbyList = null;
                                
                try
                {
                    nsbyList = parameterType == ParameterType.Fieldbus ? mFieldbusParameterCache[paraNum] : mParameterCache[paraNum];
                }
                catch (System.Exception)
                {   
                }
                // Control ids are requested with the hex text from UInt32ToStrHex, which always
                // has an even digit count.
                string[] controlIds = mDAO.GetVsxIdsfromParameter(UInt32ToStrHex(paraNum),parameterType);
                uint leftShift;
                uint bitSize;  
                Byte[] data;
                // The do-while visits the controls from last to first and runs at least once, so
                // each parameter needs at least one mapped control.
                Int32 controlCount = controlIds.Length;
                try
                {
                    do
                    {
                        controlCount--;
                        string type = mDAO.GetControlAttributeValue(controlIds[controlCount], "Type");
                        try
                        {
                            // LeftShift or BitSize 0x text that fails to parse means 0, and a
                            // missing attribute also gives 0 through StrToUInt32.
                            leftShift = StrToUInt32(mDAO.GetControlAttributeValue(controlIds[controlCount], "LeftShift"));
                        }
                        catch (System.FormatException)
                        {
                            leftShift = 0;
                        }

                        try
                        {
                            bitSize = StrToUInt32(mDAO.GetControlAttributeValue(controlIds[controlCount], "BitSize"));
                        }
                        catch (System.FormatException)
                        {
                            bitSize = 0;
                        } 
                        // Extracts the control's field from the whole parameter value by the
                        // inverse steps of UpdateParameterFromDocument: RightShiftByteArray by
                        // LeftShift, then GetLSBs with BitSize.
                        data = nsbyList.RightShiftByteArray(leftShift);
                        data = data.GetLSBs(bitSize);
                        if (data != null)
                        {
                            // FunctionCall controls always read back as "0" whatever the cached
                            // bits are; other controls get text only when the extracted bytes are
                            // non-empty.
                            if (type == "FunctionCall")
                            {
                                vsxIdStringValue.Add(controlIds[controlCount], "0");
                            }
                            else if (data.Length != 0) // not empty
                            {
                                vsxIdStringValue.Add(controlIds[controlCount], BytesToValueString(data, controlIds[controlCount]));   
                            }
                        }
                    }
                    while (controlCount != 0);
                }
                catch (System.Exception)
                {
                    // Any failure in the loop, such as a duplicate control id for SortedList.Add
                    // or an error in BytesToValueString, is replaced by this one message naming
                    // the first control id, without the original exception.
                    throw new Exception("Parameter " + controlIds[0] + " is unknown in VSX document.");
                }
            }
            return vsxIdStringValue;
        }

        /// <summary>
        /// Deletes only the first PARAMETER with this Id anywhere in the document; copies in other
        /// configurations remain.
        /// </summary>
        private void RemoveControl(string controlId)
        {
            XPathNodeIterator configParams = mDoc.CreateNavigator().Select("//PARAMETER[@Id=\"" + controlId + "\"]");
            if (configParams.MoveNext())
            {
                configParams.Current.DeleteSelf();
            }            
        }

        /// <summary>
        /// Reads record ElementNumber, counted from 1, from a buffer of records laid out as type
        /// byte, name length byte, name bytes, type length byte, type bytes, so each record spans
        /// name length plus type length plus 3 bytes. For example, bytes 1, 2, 'a', 'b', 1, 'x'
        /// form one six-byte record with type 1, name "ab" and type text "x".
        /// </summary>
        private string ExtractJobInfo(int ElementNumber, Byte[] buffer)
        {
            int offset = 0;
            byte InfoType = buffer[offset];
            int JobNameLength = buffer[offset + 1];
            int JobTypeLength = buffer[offset + JobNameLength + 2];

            // Advances one record per step only while the next record would start inside the
            // buffer, so a number beyond the last record returns the last reachable one, and 0 or
            // 1 return the first.
            for (int i = 1; i < ElementNumber && (offset + JobNameLength + JobTypeLength + 3) < buffer.Length; i++)
            {
                offset += JobNameLength + JobTypeLength + 3;
                InfoType = buffer[offset];
                JobNameLength = buffer[offset + 1];
                JobTypeLength = buffer[offset + JobNameLength + 2];
            }

            // Name and type text are decoded as UTF-7 and their padding NULs trimmed.
            string JobName = Encoding.UTF7.GetString(buffer, offset+2, JobNameLength).Trim('\0');
            string JobType = Encoding.UTF7.GetString(buffer, offset + JobNameLength + 3, JobTypeLength).Trim('\0');

            // The three fields are joined with char 30, so the example record gives "1", char 30,
            // "ab", char 30, "x".
            return (InfoType).ToString() + (char)30 + JobName + (char)30 + JobType;
        }
   
        /// <summary>
        /// Convert Parameter Value into a human readable value (string)
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        private string BytesToValueString(Byte[] buffer, string vsxId)
        {
            // Fixed-width numbers are zero-padded or truncated by Array.Resize before BitConverter
            // reads them in the platform's byte order, so a one-byte field 0x05 read as int gives
            // "5".
            string valueType = mDAO.GetControlAttributeValue(vsxId, "ValueType");
            string valueStr;
            short valueShort;
            string hex;
            switch (valueType)
            {
                case "bool":
                    // A non-zero first byte gives "1" and zero gives "0"; an empty buffer makes
                    // ToBoolean throw.
                    return Convert.ToUInt32(BitConverter.ToBoolean(buffer, 0)).ToString();
                case "int":
                    Array.Resize(ref buffer, 4);
                    Int32 valueInt = BitConverter.ToInt32(buffer, 0);
                    return valueInt.ToString();
                case "int16":
                    Array.Resize(ref buffer, 2);
                    return BitConverter.ToInt16(buffer, 0).ToString();
                case "int8":
                    if (buffer.Length == 0)
                    {
                        return "0";
                    }
                    // Bytes above 128 become 128 minus the byte, e.g. 200 gives -72 and 129 gives
                    // -1, while 0 to 128 stay as they are.
                    valueShort = buffer[0];

                    if (valueShort > 128)
                    {
                        valueShort = (short)(128 - valueShort);
                    }
                    return valueShort.ToString();
                case "long":
                    Array.Resize(ref buffer, 8);
                    return BitConverter.ToInt64(buffer, 0).ToString();
                case "uint":
                    Array.Resize(ref buffer, 4);
                    return BitConverter.ToUInt32(buffer, 0).ToString();
                case "float":
                    Array.Resize(ref buffer, 4);
                    return BitConverter.ToSingle(buffer, 0).ToString(CultureInfo.InvariantCulture);
                case "double":
                    Array.Resize(ref buffer, 8);
                    return BitConverter.ToDouble(buffer, 0).ToString(CultureInfo.InvariantCulture);
                case "string":
                    {
                        // Decoded as UTF-8 with trailing NULs removed, so a NUL-terminated field
                        // loses its terminator.
                        return Encoding.UTF8.GetString(buffer).TrimEnd('\0');
                    }                    
                case "hexstring":                    
                    hex = string.Empty;
                    // Two uppercase hex digits per byte, e.g. bytes 0x0A, 0xFF give "0AFF".
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        hex += buffer[i].ToString("X2");
                    }
                    return hex;
                case "base64":                    
                    return Convert.ToBase64String(buffer);
                case "cellarray":                    
                    // The element number is the decimal value of the id after its first four
                    // characters, e.g. "0x120003" gives 3; text that is not a number makes
                    // Int32.Parse throw.
                    Int32 ElementNumber = Int32.Parse(vsxId.Substring(4));
                    return ExtractJobInfo(ElementNumber, buffer);                    
                case "enum":
                    Array.Resize(ref buffer, 4);
                    return BitConverter.ToUInt32(buffer, 0).ToString();
                case "ip":
                    // Only a four-byte buffer is formatted; any other length gives "0".
                    return HexVal2Ip(buffer);                    
                case "rectangle":
                    // Four Int32 values at offsets 0, 4, 8 and 12 joined by ';', e.g. "1;2;3;4".
                    Array.Resize(ref buffer, 16);
                    Int32 val = BitConverter.ToInt32(buffer, 0);
                    valueStr = val.ToString();
                    for (Int32 i = 4; i < 16; i+=4)
                    {
                        valueStr += ";" + BitConverter.ToInt32(buffer, i).ToString();
                    }                    
                    return valueStr;
                case "quad":
                    // Four pairs of Int32 values from 32 bytes, pair members joined by ',' and
                    // pairs by ';', e.g. "1,2;3,4;5,6;7,8".
                    Array.Resize(ref buffer, 32);                    
                    val = BitConverter.ToInt32(buffer, 0);
                    valueStr = val.ToString() + ",";
                    val = BitConverter.ToInt32(buffer, 4); 
                    valueStr += val.ToString();
                    for (int i = 8; i < 32; i += 8)
                    {
                        valueStr += ";" + BitConverter.ToInt32(buffer, i).ToString()+",";
                        valueStr += BitConverter.ToInt32(buffer, i +4).ToString();
                    }
                    return valueStr;
                // Unknown types, including a null ValueType, give an empty string, which
                // ParameterDataToControlStrings then skips as non-empty check passes only for
                // data, but still formats here.
                default:
                    {
                        return string.Empty;
                    }
            }
        }

        /// <summary>
        /// Convert a human readable value (string) into a byte array according to the VsxValueType
        /// </summary>
        /// <param name="value"></param>
        /// <param name="valueType"></param>
        /// <returns></returns>
        private Byte[] ValueStringToBytes(string value, string valueType)
        {            
            // Numeric types go through the Str helpers, which give 0 for unparsable decimal text
            // and throw for bad 0x text. Results are four bytes for bool, int, uint, enum and
            // float, two for int16, one for int8 and eight for long. Types without a case, such as
            // double, cellarray or a null type, return null.
            Byte[] outputBuffer = null;
            Byte[] tmp = null;
            int offset = 0;
            switch (valueType)
            {
                case "bool":                                        
                    outputBuffer = BitConverter.GetBytes(StrToUInt32(value));
                    break;
                case "int":                    
                    outputBuffer = BitConverter.GetBytes(StrToInt32(value));
                    break;
                case "int16":                        
                    outputBuffer = BitConverter.GetBytes(StrToInt16(value));
                    break;
                case "int8":                    
                    byte valueByte = StrToInt8(value);
                    outputBuffer = new byte[] { valueByte };
                    break;
                case "long":
                    outputBuffer = BitConverter.GetBytes(StrToLong(value));
                    break;
                case "uint":                    
                    outputBuffer = BitConverter.GetBytes(StrToUInt32(value));
                    break;                
                case "float":                    
                    outputBuffer = BitConverter.GetBytes(StrToFloat(value));
                    break;
                case "string":                    
                    outputBuffer = new Byte[value.Length + 1];
                    // A terminating NUL is appended before encoding with Encoding.Default, so the
                    // byte count includes it.
                    string newValue = String.Concat(value, '\0');
                    outputBuffer = Encoding.Default.GetBytes(newValue);
                    break;
                case "hexstring":
                    if (value.Length % 2 != 0)   // pad with 0
                    {
                        value = "0" + value;
                    }
                    // For example "ABC" is padded to "0ABC" and gives bytes 0x0A, 0xBC; a non-hex
                    // pair makes Byte.Parse throw FormatException.
                    outputBuffer = new Byte[value.Length / 2];
                    for (int i = 0; i < outputBuffer.Length; i++)
                    {
                        string hexvalue = value.Substring(i * 2, 2);
                        outputBuffer[i] = Byte.Parse(hexvalue,NumberStyles.HexNumber);
                    }
                    break;
                case "enum":                    
                    outputBuffer = BitConverter.GetBytes(StrToUInt32(value));
                    break;
                case "ip":
                    outputBuffer = Ip2HexVal(value);
                    break;
                case "rectangle":
                    // Any number of ';' parts is accepted, each written as a four-byte int, e.g.
                    // "1;2;3;4" gives 16 bytes.
                    string[] ival = value.Split(';');
                    outputBuffer = new Byte[ival.Length * 4];
                    foreach (string tmpStr in ival)
                    {
                        tmp = ValueStringToBytes(tmpStr, "int");
                        tmp.CopyTo(outputBuffer, offset);
                        offset += tmp.Length;
                    }
                    break;
                case "quad":
                    ival = value.Split(';');
                    // Only exactly four ';' parts are converted, each split on ',' into ints
                    // written one after another; any other count leaves the result null.
                    if (ival.Length == 4)
                    {
                        outputBuffer = new Byte[ival.Length * 8];
                        for (int i = 0; i < ival.Length; i++)
                        {
                            string[] strtmp = ival[i].Split(',');
                            foreach (string tmpStr in strtmp)
                            {
                                tmp = ValueStringToBytes(tmpStr, "int");
                                tmp.CopyTo(outputBuffer, offset);
                                offset += tmp.Length;
                            }
                        }
                    }
                    break;
                case "base64":
                    // Text that is not valid base64 throws FormatException.
                    outputBuffer = Convert.FromBase64String(value);
                    break;
            }

            return outputBuffer;
        }

        /// <summary>
        /// Convert an integer to a human readable string.
        /// </summary>
        /// <param name="number">The integer</param>
        /// <returns>A human readable string</returns>
        private String IntToStrDec(int number)
        {
            return number.ToString();
        }

        /// <summary>
        /// Convert an unsigned integer to a human readable string.
        /// </summary>
        /// <param name="number">The unsigned integer</param>
        /// <returns>A human readable string</returns>
        private String UInt32ToStrDec(UInt32 number)
        {
            return number.ToString();
        }

        /// <summary>
        /// Convert an integer to a human readable string with leading 0x
        /// </summary>
        /// <param name="number">Integer number</param>
        /// <returns>Human readable string with leading 0x</returns>
        private String IntToStrHex(int number)
        {
            // Hex digits are padded to an even count, e.g. 0x5 gives "0x05" and 0x123 gives
            // "0x0123".
            string result = number.ToString("X");
            if (result.Length % 2 != 0)
            {
                result = "0" + result;
            }
            return "0x" + result;
        }

        /// <summary>
        /// Convert an integer to a human readable string with leading 0x
        /// </summary>
        /// <param name="number">Integer number</param>
        /// <returns>Human readable string with leading 0x</returns>
        private String UInt32ToStrHex(UInt32 number)
        {
            // Unsigned form of the same padding, e.g. 0x70001 gives "0x070001" and 0x5800 gives
            // "0x5800".
            string result = number.ToString("X");
            if (result.Length % 2 != 0)
            {
                result = "0" + result;
            }
            return "0x" + result;
        }

        /// <summary>
        /// Convert a human readable string with leading 0x into an unsigned 32 bit integer.
        /// </summary>
        /// <param name="number">A string containing a hexadecimal number</param>
        /// <returns>The unsigned integer value</returns>
        /// <exception cref="FormatException">Thrown when the conversion from string to unsigned integer fails</exception>
        private UInt32 StrToUInt32(string number)
        {
            // Null gives 0. Text starting with 0x is parsed as hex and throws FormatException when
            // invalid or empty after the prefix, e.g. "0x5800" gives 22528; any other text is
            // parsed as decimal and yields 0 on failure, e.g. "" or "abc".
            if (number == null) return 0;
            UInt32 result = 0;
            if (number.StartsWith("0x"))
            {
                return UInt32.Parse(number.Remove(0, 2), NumberStyles.AllowHexSpecifier);
            }
            else
            {
                UInt32.TryParse(number, out result);
                return result;
            }
        }

        /// <summary>
        /// Convert a human readable string with leading 0x into an signed 32 bit integer.
        /// </summary>
        /// <param name="number">A string containing a hexadecimal number</param>
        /// <returns>The signed integer value</returns>
        /// <exception cref="FormatException">Thrown when the conversion from string to signed integer fails</exception>
        private Int32 StrToInt32(string number)
        {
            if (number == null) return 0;
            Int32 result = 0;
            if (number.StartsWith("0x"))
            {
                // Hex text may set the sign bit, e.g. "0xFFFFFFFF" gives -1; decimal text that
                // fails to parse gives 0.
                return Int32.Parse(number.Remove(0, 2), NumberStyles.AllowHexSpecifier);
            }
            else
            {
                Int32.TryParse(number, out result);
                return result;
            }
        }

        /// <summary>
        /// Convert a human readable string with leading 0x into a signed 16 bit integer.
        /// </summary>
        /// <param name="number">A string containing a hexadecimal number</param>
        /// <returns>The signed short integer value</returns>
        private Int16 StrToInt16(string number)
        {
            if (number == null) return 0;
            Int16 result = 0;
            if (number.StartsWith("0x"))
            {
                // Same rules at 16 bits, e.g. "0xFFFF" gives -1, while more than four significant
                // hex digits throw OverflowException.
                return Int16.Parse(number.Remove(0, 2), NumberStyles.AllowHexSpecifier);
            }
            else
            {
                Int16.TryParse(number, out result);
                return result;
            }
        }

        /// <summary>
        /// Convert a human readable string into 8 bit interger value.
        /// </summary>
        /// <param name="number">A string containing a hexadecimal or decimal number</param>
        /// <returns>The 8 bit integer value</returns>
        private byte StrToInt8(string number)
        {
            // Hex text above two significant digits, such as "0x1FF", throws OverflowException.
            if (string.IsNullOrEmpty(number))
            {
                return 0;
            }            
            if (number.StartsWith("0x"))
            {
                return Byte.Parse(number.Remove(0, 2), NumberStyles.AllowHexSpecifier);
            }
            else
            {
                Byte result = 0;
                // Negative decimal text from -127 to -1 maps to 128 minus the value, the inverse
                // of the int8 read in BytesToValueString. Other text outside 0..255 gives 0.
                if (Byte.TryParse(number, out result))
                {
                    return result;
                }
                Int16 negative;
                // For example "-72" gives 200 and "-1" gives 129, while "-128" is outside the
                // accepted range and gives 0.
                if (Int16.TryParse(number, out negative) && negative < 0 && negative > -128)
                {
                    return (byte)(128 - negative);
                }
                return 0;
            }
        }

        /// <summary>
        /// Convert a human readable string with leading 0x into an signed 64 bit integer.
        /// </summary>
        /// <param name="number">A string containing a hexadecimal number</param>
        /// <returns>The signed integer value</returns>
        /// <exception cref="FormatException">Thrown when the conversion from string to signed long integer fails</exception>
        private long StrToLong(string number)
        {
            // Same rules as StrToInt32 at 64 bits, with empty text returning 0 before any parse.
            if (string.IsNullOrEmpty(number)) return 0;
            Int64 result = 0;
            if (number.StartsWith("0x"))
            {
                return Int64.Parse(number.Remove(0, 2), NumberStyles.AllowHexSpecifier);
            }
            else
            {
                Int64.TryParse(number, out result);
                return result;
            }
        }

        /// <summary>
        /// Convert a human readable string into single precicion floating point value.
        /// </summary>
        /// <param name="number">A string containing a floating point number</param>
        /// <returns>The floating point value</returns>
        private float StrToFloat(string number)
        {
            // Parsed as double in the invariant culture, so '.' is the decimal separator, then
            // narrowed to float; null and unparsable text give 0.
            double tmp = 0;
            double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out tmp);
            return (float)tmp;
        }
        
        private string HexVal2Ip(byte[] hexvals)
        {
            if (hexvals.Length != 4)
            {
                return "0";
            }
            string result = string.Empty;

            // Each byte is inserted at the front, so the bytes come out reversed: bytes a, b, c, d
            // give "d.c.b.a", and Ip2HexVal reverses them back.
            for (int j = 0; j < 4; j++)
            {
                result = result.Insert(0, hexvals[j].ToString());

                if (j < 3)
                    result = result.Insert(0, ".");
            }

            return result;
        }

        private Byte[] Ip2HexVal(string ip)
        {
            // Returns four bytes in every case; empty text, null text and a part count other than
            // four after dropping empty parts give all zeros.
            Byte[] retVal = new byte[4];
            if (ip == string.Empty)
            {
                return retVal;
            }
            try
            {
                int j = 0;
                int i = 0;
                string[] ipParts = ip.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                if (ipParts.Length != 4)
                {
                    return retVal;
                }
                // Parts are stored last to first, the mirror of HexVal2Ip; a part that
                // Convert.ToByte rejects is caught, keeping the bytes already written and zeros
                // after them.
                for (j = ipParts.Length - 1; j >= 0; j--)
                {
                    retVal[i++] = Convert.ToByte(ipParts[j]);
                }
            }
            catch
            {
            }
            return retVal;
        }

        public XmlDocument GetParameter(string configurationId , string parameterId)
        {
            XmlDocument subDoc = GetConfiguration(configurationId);
            XPathNodeIterator allParameters = subDoc.CreateNavigator().Select("//PARAMETER[@Id!='" + parameterId + "']");
            List<XPathNavigator>toDelete = new List<XPathNavigator>();
            while (allParameters.MoveNext())
            {                
                // Deleting from document here will cause the iterator to get invalidated
                toDelete.Add(allParameters.Current.Clone());                 
            }

            foreach (XPathNavigator refOfConfig in toDelete)
            {
                refOfConfig.DeleteSelf();
            }
            
            return subDoc;
        }

        public XmlNode GetSensorNode()
        {
            // The navigator wraps the live document, so the XmlNode returned is part of it and
            // edits through it change this document; null when there is no SENSOR element.
            XPathNavigator configuration = mDoc.CreateNavigator().SelectSingleNode("//SENSOR");
            XmlNode returnConfigurationDocumentFragment = null;
            if (configuration != null)
            {
                returnConfigurationDocumentFragment = configuration.UnderlyingObject as XmlNode;
            }

            return returnConfigurationDocumentFragment;
        }

        public XPathNavigator GetFieldbusNavigator()
        {
            // Returns a navigator on the live document positioned on the first fieldbus
            // CONFIGURATION, or null if there is none.
            return mDoc.CreateNavigator().SelectSingleNode("//CONFIGURATION[@Type='Fieldbus']");
        }

        public XmlDocument GetConfiguration(string configurationId)
        {
            XmlDocument subDoc = new XmlDocument();
            // Reloading InnerXml gives an independent copy, so the deletions below never touch the
            // live document.
            subDoc.LoadXml(mDoc.InnerXml);
            // Removes SETTINGS configurations with a different Id and the STRUCTURE element;
            // configurations without an Id attribute stay.
            XPathNodeIterator allConfigs = subDoc.CreateNavigator().Select("/SENSOR/SETTINGS/CONFIGURATION[@Id!='" + configurationId + "'] | /SENSOR/STRUCTURE");
            List<XPathNavigator> toDelete = new List<XPathNavigator>();
            while (allConfigs.MoveNext())
            {
                // Deleting from document here will cause allConfigs to get invalidated
                toDelete.Add(allConfigs.Current.Clone());
            }

            foreach (XPathNavigator refOfConfig in toDelete)
            {
                refOfConfig.DeleteSelf();
            }

            return subDoc;
        }

        public XmlDocument GetConfigurationAndStructure(string configurationId)
        {
            XmlDocument subDoc = new XmlDocument();
            subDoc.LoadXml(mDoc.InnerXml);
            // Same as GetConfiguration except that the STRUCTURE element is kept.
            XPathNodeIterator allConfigs = subDoc.CreateNavigator().Select("/SENSOR/SETTINGS/CONFIGURATION[@Id!='" + configurationId + "']");
            List<XPathNavigator> toDelete = new List<XPathNavigator>();
            while (allConfigs.MoveNext())
            {
                // Deleting from document here will cause allConfigs to get invalidated
                toDelete.Add(allConfigs.Current.Clone());
            }

            foreach (XPathNavigator refOfConfig in toDelete)
            {
                refOfConfig.DeleteSelf();
            }

            return subDoc;
        }

        public String GetParameterAttributeValue(string configurationId, string parameterId, string attribute)
        {

            // The configuration id is used only when the Id occurs more than once in the document,
            // so a unique id is found even under a different configuration. Returns null when
            // nothing matches and throws when the configuration itself holds several matches.
            XPathNodeIterator parameterAttribute = mDoc.CreateNavigator().Select("//PARAMETER[@Id='" + parameterId + "']/@" + attribute);
            if (parameterAttribute.Count > 1)  // id not unique in document ---> get via Configuration
            {
                parameterAttribute = mDoc.CreateNavigator().Select("//CONFIGURATION[@Id='" + configurationId + "']/PARAMETER[@Id='" + parameterId + "']/@" + attribute);
                if (parameterAttribute.Count > 1)
                {
                    throw new System.Exception("There should be only one Attribute Element with the same Name and ParameterId");
                }
            }
            if (parameterAttribute.Count < 1)  // parameterId or element not found in the document
            {
                return null;
            }
            if (parameterAttribute.MoveNext())
            {
                return parameterAttribute.Current.Value;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the Name of the ITEM child whose Id equals the parameter's Value, using the same
        /// lookup rules as GetParameterAttributeValue; null when the parameter, its Value or the
        /// item is missing.
        /// </summary>
        public String GetCurrentItemName(string configurationId, string parameterId)
        {
            XPathNodeIterator parameterAttribute = mDoc.CreateNavigator().Select("//PARAMETER[@Id='" + parameterId + "']/@Value");
            if (parameterAttribute.Count > 1)  // id not unique in document ---> get via Configuration
            {
                parameterAttribute = mDoc.CreateNavigator().Select("//CONFIGURATION[@Id='" + configurationId + "']/PARAMETER[@Id='" + parameterId + "']/@Value");
                if (parameterAttribute.Count > 1)
                {
                    throw new System.Exception("There should be only one Attribute Element with the same Name and ParameterId");
                }
            }
            if (parameterAttribute.Count < 1)  // parameterId or element not found in the document
            {
                return null;
            }
            if (parameterAttribute.MoveNext())
            {
                string itemId = parameterAttribute.Current.Value;
                // The item id stored in Value is searched among the ITEM children of this
                // parameter only.
                XPathNavigator itemName = parameterAttribute.Current.SelectSingleNode("../ITEM[@Id='" + itemId + "']/@Name"); // selectattribute
                if (itemName != null)
                {
                    return itemName.Value;
                }
            }
            return null;
        }

        public bool SetParameterAttributeValue(string configurationId, string parameterId, string attribute, string value)
        {

            // Only an existing attribute is overwritten, never created: the result is false when
            // none is found and true after writing, with the same configuration rule for repeated
            // ids as GetParameterAttributeValue.
            XPathNodeIterator parameterAttribute = mDoc.CreateNavigator().Select("//PARAMETER[@Id='" + parameterId + "']/@" + attribute);
            if (parameterAttribute.Count > 1)  // id not unique in document ---> get via Configuration
            {
                parameterAttribute = mDoc.CreateNavigator().Select("//CONFIGURATION[@Id='" + configurationId + "']/PARAMETER[@Id='" + parameterId + "']/@" + attribute);
                if (parameterAttribute.Count > 1)
                {
                    throw new System.Exception("There should be only one Attribute Element with the same Name and ParameterId");
                }
            }
            if (parameterAttribute.Count < 1)  // parameterId or element not found in the document
            {
                return false;
            }
            if (parameterAttribute.MoveNext())
            {               
                parameterAttribute.Current.SetValue(value); 
            }
            return true;
        }

        public bool SetParameterAttributeValue(string configurationId, string parameterId, string itemId, string attribute, string value)
        {
            
            // Same rules as the overload above, applied to an attribute of the ITEM child with
            // this itemId.
            XPathNodeIterator parameterAttribute = mDoc.CreateNavigator().Select("//PARAMETER[@Id='" + parameterId + "']/ITEM[@Id='"+itemId+"']/@" + attribute);
            if (parameterAttribute.Count > 1)  // id not unique in document ---> get via Configuration
            {
                parameterAttribute = mDoc.CreateNavigator().Select("//CONFIGURATION[@Id='" + configurationId + "']/PARAMETER[@Id='" + parameterId + "']/ITEM[@Id='"+itemId+"']/@" + attribute);
                if (parameterAttribute.Count > 1)
                {
                    throw new System.Exception("There should be only one Attribute Element with the same Name and ParameterId");
                }
            }
            if (parameterAttribute.Count < 1)  // parameterId or element not found in the document
            {
                return false;
            }
            if (parameterAttribute.MoveNext())
            {
                parameterAttribute.Current.SetValue(value);
            }
            return true;
        }

        /// <summary>
        /// Special treatment of spots (`ELEMENT` of `STRUCTURE`) since they are unique and not bound to a `CONFIGURATION`. 
        /// </summary>
        public void SetStructureAttributeValue(string configurationId, string elementId, string attribute, string value)
        {
            // Only ELEMENTs below a STRUCTURE's CONFIGURATION with this Id are searched; no match
            // changes nothing, several matches throw.
            XPathNodeIterator structureAttribute = mDoc.CreateNavigator().Select("//STRUCTURE//CONFIGURATION[@Id='" + configurationId + "']//ELEMENT[@Id='" + elementId + "']/@" + attribute);
            if (structureAttribute.Count > 1)
            {
                throw new System.Exception("There should be only one Attribute Element with the same Name and ParameterId");
            }
            if (structureAttribute.Count == 1 && structureAttribute.MoveNext())
            {
                structureAttribute.Current.SetValue(value);
            }
        }

        public void SetParameter(string configurationId, XmlDocumentFragment parameter)
        {
            // check parameter matches configuration and overwrite xml in document
            XPathNodeIterator parameterId = parameter.CreateNavigator().Select("//PARAMETER/@Id");
            if (parameterId.Count > 1)
            {
                throw new System.Exception("There should be only one Parameter.");
            }
            if (parameterId.MoveNext())
            {
                // The target is looked up inside the given configuration only, unlike
                // SetParameterAttributeValue, which first searches the whole document.
                XPathNodeIterator existingParameter = mDoc.CreateNavigator().Select("//CONFIGURATION[@Id='" + configurationId + "']/PARAMETER[@Id='" + parameterId.Current.Value + "']");
                if (existingParameter.Count > 1)
                {
                    throw new System.Exception("There should be only one Parameter with Id = '" + configurationId + "' and  Configuration = '" + parameterId.Current.Value + "'");
                }
                if (existingParameter.MoveNext())
                {
                    parameterId.Current.MoveToParent();   // move to node PARAMETER from attribute
                    // Setting OuterXml on the navigator replaces the whole existing element,
                    // attributes and children included, with the fragment's PARAMETER markup.
                    existingParameter.Current.OuterXml = parameterId.Current.OuterXml;
                }
            }
        }		
	}

}
