/*
 * Handles one incoming VSX XML request. Parse loads the raw bytes as an XML document, reads the
 * single Modifier and Reply attributes of FUNCTION, and dispatches on the modifier. Each branch
 * reads or writes sensor parameters through mSensor and keeps the shared mVsxDoc document and
 * mParameterCache in step with the sensor. It answers through SendMessageToLayer using messages
 * built by XmlMessageFactory. Parameter ids come either from mDAO or from the request's controls,
 * split into default and fieldbus lists; fieldbus writes are followed by a pause and a switch back
 * to parameter mode. Parse calls the two private helpers after writes and when fieldbus values are
 * requested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;

using static LORVINOR.Foundation.Protocol.Xml.Vsx;

#pragma warning disable CS8602, CS8604, CS8600, CS8625
namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    using Vsx = LORVINOR.Foundation.Protocol.Xml.Vsx;

    /// <summary>
    /// Processor for XML requests. All state it touches (mSensor, mVsxDoc, mDAO, mParameterCache,
    /// JobListAdapter) is reached through members it does not declare here.
    /// </summary>
    internal sealed class XmlMessage : XmlProcessor
    {
        /// <summary>
        /// One shared processor instance handed out to callers instead of constructing new ones.
        /// </summary>
        internal static IVsxProcessor Instance = new XmlMessage();

        public override void Parse(byte[] buffer)
        {
            // Stays null if the request has no Modifier attribute; the conversion below then falls
            // back to Undefined.
            string vModifier = null;
            string vReply = null;
            // Filled by whichever branch runs, either from mDAO, from the request's controls or as
            // a single preset id.
            uint[] vParameterIdsDefault;
            uint[] vParameterIdsFieldbus;
            // Receives the raw answer bytes from each SetParameters call.
            byte[] response = new byte[0];
            XmlDocument vDocument = new XmlDocument();

            using (Stream vFile = new MemoryStream(buffer))
            {
                // Bytes are decoded as ISO-8859-1 by the reader, so one byte maps to one
                // character. XmlDocument.Load on a TextReader does not apply an encoding named in
                // the XML declaration.
                using (StreamReader vReader = new StreamReader(vFile, Encoding.GetEncoding("ISO-8859-1")))
                {
                    vDocument.Load(vReader);
                }
            }
            XPathNavigator vNavigator = vDocument.CreateNavigator();

            // The XPath matches every FUNCTION element anywhere in the document, not only the root
            // one.
            XPathNodeIterator vIterator = vNavigator.Select("//FUNCTION/@Modifier");

            // Keeps the first match and rejects any second one. Exactly one or zero Modifier
            // attributes are accepted; with two FUNCTION elements both carrying Modifier, the
            // second iteration throws.
            while (vIterator.MoveNext())
            {
                if (vModifier == null)
                {

                    vModifier = vIterator.Current.Value;
                    continue;

                }
                throw new System.FormatException("xml not parseable!");
            }

            Modifiers vModifierValue;
            // Any exception from the conversion, including one caused by a null or unknown name,
            // turns into Undefined. Undefined is then rejected by the last branch of the dispatch.
            try
            {
                vModifierValue = Vsx.GetEnumFromString<Vsx.Modifiers>(vModifier);
            }
            catch
            {
                vModifierValue = Vsx.Modifiers.Undefined;
            }

            // Same single-occurrence rule as for Modifier.
            vIterator = vNavigator.Select("//FUNCTION/@Reply");

            while (vIterator.MoveNext())
            {
                if (vReply == null)
                {
                    vReply = vIterator.Current.Value;
                    continue;
                }
                throw new System.FormatException("xml not parseable!");
            }
            // The converted value is not kept. vReply stays a string, and later branches compare
            // it with ConstantValues.None.ToString() to decide whether a generic reply is still
            // owed.
            Vsx.GetEnumFromString<ConstantValues>(vReply);

            // Echo, Version and both log-config modifiers answer immediately and never touch the
            // sensor.
            if (vModifierValue == Vsx.Modifiers.Echo)
            {
                this.SendMessageToLayer(XmlMessageFactory.GetEchoMsg());
                return;
            }
            else if (vModifierValue == Vsx.Modifiers.Version)
            {
                this.SendMessageToLayer(XmlMessageFactory.GetVersionMsg(mDAO.GetVersionXml()));
                return;
            }
            else if (vModifierValue == Vsx.Modifiers.LogConfigGet)
            {
                this.SendMessageToLayer(XmlMessageFactory.GetLogReplyMsg("0x00", false));
                return;
            }
            else if (vModifierValue == Vsx.Modifiers.LogConfigSet)
            {
                // Only the first LOG TypeMask attribute is accepted. If there is none, vTypeMask
                // stays null and is passed on as null.
                vIterator = vNavigator.Select("//FUNCTION/LOG/@TypeMask");
                string vTypeMask = null;

                while (vIterator.MoveNext())
                {
                    if (vTypeMask == null)
                    {
                        vTypeMask = vIterator.Current.Value;
                        continue;
                    }
                    throw new System.FormatException("xml not parseable!");
                }

                this.SendMessageToLayer(XmlMessageFactory.GetLogReplyMsg(vTypeMask, true));
                return;
            }

            else if (vModifierValue == Vsx.Modifiers.SetData ||
              vModifierValue == Vsx.Modifiers.SetDataNoReply ||
              vModifierValue == Vsx.Modifiers.SetDataAsync)
            {
                // Control values from the request, keyed by control name. The last argument is
                // true only for plain SetData, not for the NoReply or Async variants.
                SortedList<string, string> vFunctionCalls = this.GetControlsFromXml(vNavigator, true, vModifierValue == Vsx.Modifiers.SetData);

                // Each Pcv* control present in the request is copied into the VisualValue
                // attribute of the node that //PARAMETER selects from the Measurement parameter's
                // node.
                if (vFunctionCalls.ContainsKey("PcvProtocol"))
                    mVsxDoc.GetParameter("Measurement", "PcvProtocol").SelectSingleNode("//PARAMETER").Attributes[Vsx.Attributes.VisualValue.ToString()].Value = vFunctionCalls["PcvProtocol"];

                if (vFunctionCalls.ContainsKey("PcvEventBit"))
                    mVsxDoc.GetParameter("Measurement", "PcvEventBit").SelectSingleNode("//PARAMETER").Attributes[Vsx.Attributes.VisualValue.ToString()].Value = vFunctionCalls["PcvEventBit"];

                if (vFunctionCalls.ContainsKey("PcvNoPositionBit"))
                    mVsxDoc.GetParameter("Measurement", "PcvNoPositionBit").SelectSingleNode("//PARAMETER").Attributes[Vsx.Attributes.VisualValue.ToString()].Value = vFunctionCalls["PcvNoPositionBit"];

                if (vFunctionCalls.ContainsKey("PcvErrorBit"))
                    mVsxDoc.GetParameter("Measurement", "PcvErrorBit").SelectSingleNode("//PARAMETER").Attributes[Vsx.Attributes.VisualValue.ToString()].Value = vFunctionCalls["PcvErrorBit"];

                if (vFunctionCalls.ContainsKey("PcvWarningBit"))
                    mVsxDoc.GetParameter("Measurement", "PcvWarningBit").SelectSingleNode("//PARAMETER").Attributes[Vsx.Attributes.VisualValue.ToString()].Value = vFunctionCalls["PcvWarningBit"];

                // The mode-change controls are checked independently, so a request naming several
                // of them performs each switch in this order. If a switch throws, Parse returns at
                // once with no reply, and nothing later in this branch runs.
                if (vFunctionCalls.ContainsKey("ChangeToParameterMode"))
                {
                    try
                    {
                        mSensor.ChangeSensorStatus(LORVINOR.VsxProtocolDriver.DorbeVex.Communication.PxV_Sensor.SensorStatus.parameterModus);
                    }
                    catch
                    {
                        return;
                    }
                    this.SendMessageToLayer(XmlMessageFactory.GetGenericReply(Vsx.Modifiers.ChangeToParameterMode.ToString(), vModifierValue.ToString()));
                }
                if (vFunctionCalls.ContainsKey("ChangeToFieldbusMode"))
                {
                    try
                    {
                        mSensor.ChangeSensorStatus(LORVINOR.VsxProtocolDriver.DorbeVex.Communication.PxV_Sensor.SensorStatus.fieldbusModus);
                    }
                    catch
                    {
                        return;
                    }
                    this.SendMessageToLayer(XmlMessageFactory.GetGenericReply(Vsx.Modifiers.ChangeToParameterMode.ToString(), vModifierValue.ToString()));
                }
                if (vFunctionCalls.ContainsKey("ChangeToRequestMode"))
                {
                    try
                    {
                        mSensor.ChangeSensorStatus(LORVINOR.VsxProtocolDriver.DorbeVex.Communication.PxV_Sensor.SensorStatus.requestModus);
                    }
                    catch
                    {
                        return;
                    }
                    this.SendMessageToLayer(XmlMessageFactory.GetGenericReply(Vsx.Modifiers.ChangeToParameterMode.ToString(), vModifierValue.ToString()));
                }

                // Both outcomes return, so any other controls in the same request are not
                // processed. This includes parameter writes, SendRandomData and the final reply.
                if (vFunctionCalls.ContainsKey("ChangeConnectionParameters")) //only check
                {
                    if (mSensor.RunConnectionTest(vFunctionCalls["ChangeConnectionParameters"]))
                    {
                        this.SendMessageToLayer(XmlMessageFactory.GetGenericReply(Vsx.Modifiers.ChangeToParameterMode.ToString(), vModifierValue.ToString()));
                        return;
                    }
                    this.SendMessageToLayer(XmlMessageFactory.GetGenericReply(Vsx.Modifiers.NotHandled.ToString(), vModifierValue.ToString()));
                    return;
                }
                // Like the connection test, this ends the request whether or not sending succeeds;
                // only the reply text differs.
                if (vFunctionCalls.ContainsKey("SendRandomData"))
                {
                    if (mSensor.SendRandomData(vFunctionCalls["SendRandomData"]))
                    {
                        this.SendMessageToLayer(XmlMessageFactory.GetGenericReply(Vsx.Modifiers.ChangeToParameterMode.ToString(), vModifierValue.ToString()));
                        return;
                    }
                    this.SendMessageToLayer(XmlMessageFactory.GetGenericReply(Vsx.Modifiers.NotHandled.ToString(), vModifierValue.ToString()));
                    return;
                }
                // Sends its own full-document reply and switches back to parameter mode.
                // Processing of the request then continues below.
                if (vFunctionCalls.ContainsKey("GetFieldbusValues"))
                    this.getFieldbusValues();

                // Fieldbus write path. Default ids are dropped and only fieldbus ids not above
                // 0x00000800 are kept. Example: fieldbus ids {0x400, 0x900} become {0x400}.
                // Because the default list is emptied here and the fieldbus list is emptied in the
                // else branch, at most one of the two SetParameters calls below runs.
                if (vFunctionCalls.ContainsKey("SetFieldbusValues"))
                {
                    mDAO.GetAllParameterIds(out vParameterIdsDefault, out vParameterIdsFieldbus);
                    vParameterIdsDefault = new uint[0];
                    List<uint> vFieldbusIds = new List<uint>(vParameterIdsFieldbus);
                    for (int i = 0; i < vParameterIdsFieldbus.Length; i++)
                        if (vParameterIdsFieldbus[i] > 0x00000800) vFieldbusIds.Remove(vParameterIdsFieldbus[i]);
                    vParameterIdsFieldbus = vFieldbusIds.ToArray();
                }
                else
                {
                    // Translates the requested control values into parameter data and returns the
                    // affected ids. Only the default ids are used on this path.
                    mVsxDoc.UpdateParameterFromDocument(vFunctionCalls, out vParameterIdsDefault, out vParameterIdsFieldbus);
                    vParameterIdsFieldbus = new uint[0];
                }

                // JobListAdapter is given the updated document only when every default parameter
                // was written. It is cleared afterwards in all cases, so it serves a single write.
                if (vParameterIdsDefault.Length != 0)
                {
                    List<KeyValuePair<uint, byte>> vFailedSetList;
                    mSensor.SetParameters(vParameterIdsDefault, LORVINOR.VsxProtocolDriver.DorbeVex.Communication.ParameterType.Default, out vFailedSetList, out response);
                    this.SendFailedParameters(vFailedSetList);

                    if (JobListAdapter != null && vFailedSetList.Count == 0)
                    {
                        JobListAdapter.UpdateVsxDocument(mVsxDoc);
                    }
                    JobListAdapter = null;
                }

                // After a fieldbus write the code waits one second, then returns the sensor to
                // parameter mode.
                if (vParameterIdsFieldbus.Length != 0)
                {
                    List<KeyValuePair<uint, byte>> vFailedSetList;
                    mSensor.SetParameters(vParameterIdsFieldbus, LORVINOR.VsxProtocolDriver.DorbeVex.Communication.ParameterType.Fieldbus, out vFailedSetList, out response);
                    this.SendFailedParameters(vFailedSetList);
                    System.Threading.Thread.Sleep(1000);
                    mSensor.ChangeSensorStatus(LORVINOR.VsxProtocolDriver.DorbeVex.Communication.PxV_Sensor.SensorStatus.parameterModus);
                }

                // Refreshes the document for the ids just written, then clears the request's
                // function-call values in it. With the fieldbus path the default list is empty, so
                // checkForSpecialParameters below finds no ids to inspect.
                mVsxDoc.UpdateDocumentFromParameter(vParameterIdsDefault, vParameterIdsFieldbus);
                mVsxDoc.ResetFunctionCallValues(vFunctionCalls.Keys);

                this.checkForSpecialParameters(vParameterIdsDefault);

                bool vIoExtPortChange = false;
                // Mirrors the changeable IO port choice into three related parameters. Example:
                // value "129" sets 0x990001 and 0x9A0001 to "0" and 0xA70003 to "1"; any other
                // value sets "1", "1" and "0". Setting vIoExtPortChange forces a full-document
                // reply.
                if (vFunctionCalls.ContainsKey("0xA70001"))
                {
                    string vIoInNew = vFunctionCalls["0xA70001"] == "129" ? "0" : "1";
                    string vIoOutNew = vFunctionCalls["0xA70001"] == "129" ? "1" : "0";
                    mVsxDoc.SetParameterAttributeValue("General", "0x990001", Vsx.Attributes.Value.ToString(), vIoInNew);
                    mVsxDoc.SetParameterAttributeValue("General", "0x9A0001", Vsx.Attributes.Value.ToString(), vIoInNew);
                    mVsxDoc.SetParameterAttributeValue("General", "0xA70003", Vsx.Attributes.Value.ToString(), vIoOutNew);
                    vIoExtPortChange = true;
                }


                // Reply choice: the full document if any control changed or the IO port was set.
                // Otherwise, for plain SetData on sensor types in the enum range, the
                // configuration named in the request is sent. Otherwise a generic reply is sent
                // only when Reply is None; in every other case no reply is sent.
                if (mVsxDoc.UpdateControls(vFunctionCalls) || vIoExtPortChange)
                {
                    this.SendMessageToLayer(XmlMessageFactory.GetAllDataReply(vModifierValue.ToString(), mVsxDoc.InnerXml));
                }
                else if ((vModifierValue == Vsx.Modifiers.SetData) && (mSensor.mSensorType >= SensorEnum.PCV25ROW19SP_C5001 && mSensor.mSensorType <= SensorEnum.PGV80ROW19SD_C5001))
                {
                    try
                    {
                        // Uses the Id of the first CONFIGURATION element in the request. A missing
                        // element or attribute throws, and the catch falls back to the generic
                        // reply when Reply is None.
                        string strCurrentConfigId = vDocument.GetElementsByTagName("CONFIGURATION")[0].Attributes["Id"].Value;
                        this.SendMessageToLayer(XmlMessageFactory.GetConfigDataReply(mVsxDoc.GetConfiguration(strCurrentConfigId).InnerXml));
                    }
                    catch (System.Exception)
                    {
                        if (vReply == ConstantValues.None.ToString())
                            this.SendMessageToLayer(XmlMessageFactory.GetGenericReply(Vsx.Modifiers.ChangeToParameterMode.ToString(), vModifierValue.ToString()));
                    }
                }
                else if (vReply == ConstantValues.None.ToString())
                {
                    this.SendMessageToLayer(XmlMessageFactory.GetGenericReply(Vsx.Modifiers.ChangeToParameterMode.ToString(), vModifierValue.ToString()));
                    return;
                }
            }
            else if ((vModifierValue == Vsx.Modifiers.GetData) || (vModifierValue == Vsx.Modifiers.SetRawValue))
            {
                // GetData and SetRawValue share one path. GetRawValue is handled alone; every
                // other control set is read from the sensor as default parameters.
                SortedList<string, string> vFunctionCalls = this.GetControlsFromXml(vNavigator, false, true);

                if (vFunctionCalls.ContainsKey("GetRawValue"))
                {
                    string vValue;
                    mSensor.GetRawValue(vFunctionCalls["GetRawValue"], out vValue);
                    vIterator = vNavigator.Select("//CONFIGURATION/PARAMETER/@Id");
                    // Proceeds only when the request holds exactly one CONFIGURATION/PARAMETER Id.
                    // Otherwise the raw value is read but nothing is sent.
                    if (vIterator.MoveNext() && vIterator.Count == 1)
                    {
                        string vParamId = vIterator.Current.Value;
                        // Walks from the Id attribute up to its PARAMETER element, then to the
                        // enclosing CONFIGURATION, whose Id names the configuration in mVsxDoc.
                        vIterator.Current.MoveToParent();
                        vIterator.Current.MoveToParent();//Move over "Configuration" node
                        vIterator.Current.MoveToAttribute("Id", "");
                        string vConfigId = vIterator.Current.Value;
                        // Stores the raw value in the Value attribute. If the parameter is not in
                        // the document, a HostError log message replaces the data reply.
                        if (!mVsxDoc.SetParameterAttributeValue(vConfigId, vParamId, "Value", vValue))
                        {
                            this.SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(Vsx.LogMessageTypes.HostError,
       "Parameter " + vParamId + " not found", string.Empty,
       0, "Parameter " + vParamId + " not found"));
                            return;
                        }
                        this.SendMessageToLayer(XmlMessageFactory.GetSingleDataReply(mVsxDoc.GetParameter(vConfigId, vParamId).InnerXml, vModifierValue));
                    }
                }
                else
                {
                    // Maps the requested controls to parameter ids and reads the default ones from
                    // the sensor. Fieldbus ids are ignored here.
                    this.ControlsToParameters(vFunctionCalls, out vParameterIdsDefault, out vParameterIdsFieldbus);
                    mSensor.GetParameters(vParameterIdsDefault, LORVINOR.VsxProtocolDriver.DorbeVex.Communication.ParameterType.Default, out List<KeyValuePair<uint, byte>> vFailedGetList);
                    this.SendFailedParameters(vFailedGetList);

                    vParameterIdsFieldbus = new uint[0];

                    // Clears the low 8 bits of each id after the sensor read, so the read itself
                    // used the full ids. Example: 0x200105 >> 8 = 0x2001, << 8 = 0x200100. The
                    // array is changed in place.
                    for (int index = 0; index < (vParameterIdsDefault.Length); index++)
                    {
                        vParameterIdsDefault[index] = vParameterIdsDefault[index] >> 8;
                        vParameterIdsDefault[index] = vParameterIdsDefault[index] << 8;
                    }

                    // A true result leads to a full-document reply labelled GetAllData. Otherwise
                    // a single-parameter reply is sent, and only when the request names exactly
                    // one parameter.
                    if (mVsxDoc.UpdateDocumentFromParameter(vParameterIdsDefault, vParameterIdsFieldbus))
                    {
                        this.SendMessageToLayer(XmlMessageFactory.GetAllDataReply(Vsx.Modifiers.GetAllData.ToString(), mVsxDoc.InnerXml));
                    }
                    else
                    {
                        vIterator = vNavigator.Select("//CONFIGURATION/PARAMETER/@Id");
                        if (vIterator.MoveNext() && vIterator.Count == 1)
                        {
                            string vParamId = vIterator.Current.Value;
                            vIterator.Current.MoveToParent();
                            vIterator.Current.MoveToParent();//Move over "Configuration" node
                            vIterator.Current.MoveToAttribute("Id", "");
                            string vConfigId = vIterator.Current.Value;
                            this.SendMessageToLayer(XmlMessageFactory.GetSingleDataReply(mVsxDoc.GetParameter(vConfigId, vParamId).InnerXml, vModifierValue));
                        }
                    }
                }
            }
            else if (vModifierValue == Vsx.Modifiers.GetDataNoReply)
            {
                // Same read as GetData, but without clearing the low bits. When the document
                // update returns false, the reply is the whole configuration named by the
                // request's single CONFIGURATION Id.
                SortedList<string, string> vFunctionCalls = this.GetControlsFromXml(vNavigator, false, true);
                this.ControlsToParameters(vFunctionCalls, out vParameterIdsDefault, out vParameterIdsFieldbus);
                mSensor.GetParameters(vParameterIdsDefault, LORVINOR.VsxProtocolDriver.DorbeVex.Communication.ParameterType.Default, out List<KeyValuePair<uint, byte>> vFailedGetList);
                this.SendFailedParameters(vFailedGetList);

                vParameterIdsFieldbus = new uint[0];

                if (mVsxDoc.UpdateDocumentFromParameter(vParameterIdsDefault, vParameterIdsFieldbus))
                {
                    this.SendMessageToLayer(XmlMessageFactory.GetAllDataReply(Vsx.Modifiers.GetAllData.ToString(), mVsxDoc.InnerXml));
                }
                else
                {
                    vIterator = vNavigator.Select("//CONFIGURATION/@Id");
                    if (vIterator.MoveNext() && vIterator.Count == 1)
                        this.SendMessageToLayer(XmlMessageFactory.GetConfigDataReply(mVsxDoc.GetConfiguration(vIterator.Current.Value).InnerXml));
                }
            }
            else if (vModifierValue == Vsx.Modifiers.GetAllData)
            {
                // Full read. All default ids are read, and of the fieldbus ids only 0x0000f000 is
                // kept if present. Example: fieldbus ids {0x100, 0xf000} become {0xf000}; {0x100}
                // becomes an empty list, which is still passed to GetParameters.
                mDAO.GetAllParameterIds(out vParameterIdsDefault, out vParameterIdsFieldbus);
                try
                {
                    mSensor.GetParameters(vParameterIdsDefault, LORVINOR.VsxProtocolDriver.DorbeVex.Communication.ParameterType.Default, out List<KeyValuePair<uint, byte>> vFailedGetList);
                    this.SendFailedParameters(vFailedGetList);


                    if ((vParameterIdsFieldbus.Length != 0) && Array.Exists(vParameterIdsFieldbus, e => e == 0x0000f000))
                        vParameterIdsFieldbus = new uint[] { 0x0000f000 };
                    else
                        vParameterIdsFieldbus = new uint[] { };

                    mSensor.GetParameters(vParameterIdsFieldbus, LORVINOR.VsxProtocolDriver.DorbeVex.Communication.ParameterType.Fieldbus, out vFailedGetList);
                    this.SendFailedParameters(vFailedGetList);

                    // The document adjustments run in this fixed order before and after the update
                    // from sensor values. The IO port mirroring and access changes below then
                    // overwrite attributes in the refreshed document.
                    mVsxDoc.ReadWriteOnlyParametersFromFile();
                    mVsxDoc.SetUnknownParameterDisabled();
                    mVsxDoc.SetLedDacVisibility();
                    mVsxDoc.UpdateDocumentFromParameter(vParameterIdsDefault, vParameterIdsFieldbus);
                    mVsxDoc.CalculateSrMeasuringArea();

                    // Sensor-family checks use the SensorType name prefix, so any type named
                    // PCV..., PXV... or PGV... qualifies. They mirror the changeable IO port as in
                    // the SetData path, but read VisualValue here and do nothing if it is null.
                    if (mSensor.SensorType.ToString().StartsWith("PCV") || mSensor.SensorType.ToString().StartsWith("PXV") || mSensor.SensorType.ToString().StartsWith("PGV"))
                    {
                        string vChangableIOPort = mVsxDoc.GetParameterAttributeValue("General", "0xA70001", Vsx.Attributes.VisualValue.ToString());
                        if (vChangableIOPort != null)
                        {
                            string vIoInMin = vChangableIOPort == "129" ? "0" : "1";
                            string vIoIoutMax = vChangableIOPort == "129" ? "1" : "0";

                            mVsxDoc.SetParameterAttributeValue("General", "0x990001", Vsx.Attributes.Value.ToString(), vIoInMin);
                            mVsxDoc.SetParameterAttributeValue("General", "0x9A0001", Vsx.Attributes.Value.ToString(), vIoInMin);
                            mVsxDoc.SetParameterAttributeValue("General", "0xA70003", Vsx.Attributes.Value.ToString(), vIoIoutMax);
                        }

                        string vIoExtPort;

                        vIoExtPort = mVsxDoc.GetParameterAttributeValue("General", "0x5D0009", Vsx.Attributes.VisualValue.ToString());

                        // When parameter 0x5D0009 shows "0" or "1", the Codeband structure's
                        // access is overwritten and four toolbar entries are hidden.
                        if (vIoExtPort == "0" || vIoExtPort == "1")
                        {
                            mVsxDoc.SetStructureAttributeValue("General", "Codeband", Vsx.Attributes.Access.ToString(), "NNNNN");
                            mVsxDoc.SetParameterAttributeValue("Toolbar", "OverlayColor", Vsx.Attributes.Visible.ToString(), "0");
                            mVsxDoc.SetParameterAttributeValue("Toolbar", "RefreshOverlay", Vsx.Attributes.Visible.ToString(), "0");
                            mVsxDoc.SetParameterAttributeValue("Toolbar", "LegendLabelMagenta", Vsx.Attributes.Visible.ToString(), "0");
                            mVsxDoc.SetParameterAttributeValue("Toolbar", "LegendLabelCyan", Vsx.Attributes.Visible.ToString(), "0");
                        }
                    }
                    if (mSensor.SensorType.ToString().StartsWith("PXV"))
                    {
                        mVsxDoc.SetParameterAttributeValue("General", "0x240001", Vsx.Attributes.Access.ToString(), "NNNNN");
                    }

                    // The description check is a prefix match on the VisualValue text; a null or
                    // empty value skips it.
                    string vSensorDescription = mVsxDoc.GetParameterAttributeValue("General", "0x030001", Vsx.Attributes.VisualValue.ToString());
                    if (!string.IsNullOrEmpty(vSensorDescription))
                    {
                        if (vSensorDescription.StartsWith("PCV30RS-F213"))
                        {
                            mVsxDoc.SetParameterAttributeValue("General", "0xC80001", Vsx.Attributes.Access.ToString(), "NNWWW");
                            mVsxDoc.SetParameterAttributeValue("General", "0xC90001", Vsx.Attributes.Access.ToString(), "NNWWW");
                            mVsxDoc.SetStructureAttributeValue("General", "SensorBehaviour", Vsx.Attributes.Access.ToString(), "NNWWW");
                            mVsxDoc.SetParameterAttributeValue("General", "0xA70001", "18", Vsx.Attributes.Access.ToString(), "NNWWW");
                        }
                    }

                    // Only SmartRunner types get the special-parameter handling after a full read.
                    // That handling may change the head address or units and send network
                    // messages.
                    if (mSensor.mSensorType == SensorEnum.SMARTRUNNER ||
                        mSensor.mSensorType == SensorEnum.SMARTRUNNER_DETECTOR ||
                        mSensor.mSensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS ||
                        mSensor.mSensorType == SensorEnum.SMARTRUNNER_MATCHER ||
                        mSensor.mSensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI)
                    {
                        this.checkForSpecialParameters(vParameterIdsDefault);
                    }
                    this.SendMessageToLayer(XmlMessageFactory.GetAllDataReply(Vsx.Modifiers.GetAllData.ToString(), mVsxDoc.InnerXml));
                }
                catch (SensorException ex)
                {
                    throw new SensorException(ex.ErrorId, ex.Message);
                }
            }
            else if (vModifierValue == Vsx.Modifiers.TaughtInOriginal)
            {
                uint vPresetId = 0x0000F300;
                vParameterIdsDefault = new uint[1];
                vParameterIdsDefault[0] = vPresetId;

                mParameterCache[vPresetId] = new byte[1];
                mParameterCache[vPresetId][0] = 0x10;

                mSensor.SetParameters(vParameterIdsDefault, LORVINOR.VsxProtocolDriver.DorbeVex.Communication.ParameterType.Default, out List<KeyValuePair<uint, byte>> vFailedSetList, out response);
                this.SendFailedParameters(vFailedSetList);
                // A 1.5 second pause follows each default preset write before the next step.
                System.Threading.Thread.Sleep(1500);

                // Non-SmartRunner sensors get a second preset write on 0x0000F600.
                if ((mSensor.mSensorType != SensorEnum.SMARTRUNNER) &&
                    (mSensor.mSensorType != SensorEnum.SMARTRUNNER_DETECTOR) &&
                    (mSensor.mSensorType != SensorEnum.SMARTRUNNER_MATCHER_PLUS) &&
                    (mSensor.mSensorType != SensorEnum.SMARTRUNNER_MATCHER) &&
                    (mSensor.mSensorType != SensorEnum.SMARTRUNNER_MATCHER_MULTI))
                {
                    vPresetId = 0x0000F600;
                    vParameterIdsDefault = new uint[1];
                    vParameterIdsDefault[0] = vPresetId;

                    mParameterCache[vPresetId] = new byte[1];
                    mParameterCache[vPresetId][0] = 0x10;

                    mSensor.SetParameters(vParameterIdsDefault, LORVINOR.VsxProtocolDriver.DorbeVex.Communication.ParameterType.Default, out vFailedSetList, out response);
                    this.SendFailedParameters(vFailedSetList);
                    System.Threading.Thread.Sleep(1500);
                }


                // On these interfaces a third write goes to 0x0000F000 as a fieldbus parameter,
                // followed by a one-second wait and a return to parameter mode.
                if ((mSensor.mInterface == InterfaceEnum.PROFIBUS) ||
                    (mSensor.mInterface == InterfaceEnum.DEVICENET) ||
                    (mSensor.mInterface == InterfaceEnum.INTERBUS) ||
                    (mSensor.mInterface == InterfaceEnum.CANOPEN) ||
                    (mSensor.mInterface == InterfaceEnum.FIELDBUS))
                {
                    vPresetId = 0x0000F000;
                    vParameterIdsDefault = new uint[1];
                    vParameterIdsDefault[0] = vPresetId;

                    mParameterCache[vPresetId] = new byte[1];
                    mParameterCache[vPresetId][0] = 0x10;

                    mSensor.SetParameters(vParameterIdsDefault, LORVINOR.VsxProtocolDriver.DorbeVex.Communication.ParameterType.Fieldbus, out vFailedSetList, out response);
                    this.SendFailedParameters(vFailedSetList);
                    System.Threading.Thread.Sleep(1000);
                    mSensor.ChangeSensorStatus(LORVINOR.VsxProtocolDriver.DorbeVex.Communication.PxV_Sensor.SensorStatus.parameterModus);
                }

                // vFailedSetList is reassigned by each write, so only the last write performed
                // decides the reply. Failures of earlier writes were already reported by
                // SendFailedParameters.
                if (vFailedSetList.Count == 0)
                {
                    this.SendMessageToLayer(XmlMessageFactory.GetGenericReply(Vsx.Modifiers.TaughtInOriginal.ToString(), vModifierValue.ToString()));
                }
                else
                {
                    this.SendMessageToLayer(XmlMessageFactory.GetGenericReply(Vsx.Modifiers.NotHandled.ToString(), vModifierValue.ToString()));
                }
            }
            else if (vModifierValue == Vsx.Modifiers.TaughtInFactory)
            {
                // For SmartRunner types a zero is first written to preset 0x0000F300. A failure
                // answers NotHandled and stops before the read.
                if ((mSensor.mSensorType == SensorEnum.SMARTRUNNER) ||
                    (mSensor.mSensorType == SensorEnum.SMARTRUNNER_DETECTOR) ||
                    (mSensor.mSensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS) ||
                    (mSensor.mSensorType == SensorEnum.SMARTRUNNER_MATCHER) ||
                    (mSensor.mSensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI))
                {
                    uint vPresetId = 0x0000F300;
                    vParameterIdsDefault = new uint[1];
                    vParameterIdsDefault[0] = vPresetId;

                    mParameterCache[(uint)vPresetId] = new byte[1];
                    mParameterCache[(uint)vPresetId][0] = 0x0;

                    mSensor.SetParameters(vParameterIdsDefault, LORVINOR.VsxProtocolDriver.DorbeVex.Communication.ParameterType.Default, out List<KeyValuePair<uint, byte>> vFailedSetList, out response);
                    this.SendFailedParameters(vFailedSetList);
                    System.Threading.Thread.Sleep(1500);

                    if (vFailedSetList.Count > 0)
                    {
                        this.SendMessageToLayer(XmlMessageFactory.GetGenericReply(Vsx.Modifiers.NotHandled.ToString(), vModifierValue.ToString()));
                        return;
                    }
                }

                // Every type then rereads all default parameters, refreshes the document, applies
                // the special-parameter handling and sends the full document.
                mDAO.GetAllParameterIds(out vParameterIdsDefault, out vParameterIdsFieldbus);
                mSensor.GetParameters(vParameterIdsDefault, LORVINOR.VsxProtocolDriver.DorbeVex.Communication.ParameterType.Default, out List<KeyValuePair<uint, byte>> vFailedGetList);

                this.SendFailedParameters(vFailedGetList);

                vParameterIdsFieldbus = new uint[0];

                mVsxDoc.UpdateDocumentFromParameter(vParameterIdsDefault, vParameterIdsFieldbus);

                this.checkForSpecialParameters(vParameterIdsDefault);

                this.SendMessageToLayer(XmlMessageFactory.GetAllDataReply(Vsx.Modifiers.TaughtInFactory.ToString(), mVsxDoc.InnerXml));
            }
            else if (vModifierValue == Vsx.Modifiers.UploadRequest)
            {
                // Writes 1 to preset 0x0000F300, waits one second, then rereads all default
                // parameters. The full document is sent even if the preset write failed.
                uint vPresetId = 0x0000F300;
                byte vPresetValue = 1;
                vParameterIdsDefault = new uint[1];
                vParameterIdsDefault[0] = vPresetId;

                mParameterCache[vPresetId] = new byte[1];
                mParameterCache[vPresetId][0] = vPresetValue;

                mSensor.SetParameters(vParameterIdsDefault, LORVINOR.VsxProtocolDriver.DorbeVex.Communication.ParameterType.Default, out List<KeyValuePair<uint, byte>> vFailedSetList, out response);
                this.SendFailedParameters(vFailedSetList);
                System.Threading.Thread.Sleep(1000);

                mDAO.GetAllParameterIds(out vParameterIdsDefault, out vParameterIdsFieldbus);
                mSensor.GetParameters(vParameterIdsDefault, LORVINOR.VsxProtocolDriver.DorbeVex.Communication.ParameterType.Default, out List<KeyValuePair<uint, byte>> vFailedGetList);

                this.SendFailedParameters(vFailedGetList);

                vParameterIdsFieldbus = new uint[0];

                mVsxDoc.UpdateDocumentFromParameter(vParameterIdsDefault, vParameterIdsFieldbus);

                this.SendMessageToLayer(XmlMessageFactory.GetAllDataReply(Vsx.Modifiers.UploadRequest.ToString(), mVsxDoc.InnerXml));
            }
            else
                if (vModifierValue == Vsx.Modifiers.Undefined)
            {
                throw new System.FormatException("modifier not parseable!");
            }
        }

        public override void DestroyProcessor()
        {
        }

        /// <summary>
        /// Applies side effects for a few parameters among the given ids, as found by converting
        /// them to control strings. An empty id list does nothing.
        /// </summary>
        private void checkForSpecialParameters(uint[] parameters)
        {
            System.Collections.Generic.SortedList<string, string> vParametersValues = mVsxDoc.ParameterDataToControlStrings(parameters, LORVINOR.VsxProtocolDriver.DorbeVex.Communication.ParameterType.Default);

            // The head address comes from the current item name, not the control value. It is
            // applied only if that text parses as a byte, 0 to 255; "300" or non-numeric text is
            // ignored. The new address goes in the third field of the network message.
            if (vParametersValues.ContainsKey("0x200001"))
            {
                string vNewValue = mVsxDoc.GetCurrentItemName("General", "0x200001");
                byte nNewVal;
                if (byte.TryParse(vNewValue, out nNewVal))
                {
                    mSensor.HeadAddress = nNewVal;
                    this.SendMessageToLayer(XmlMessageFactory.GetNetworkDataMessage(string.Empty, string.Empty, vNewValue));
                }
            }

            // For non-SmartRunner types the baudrate control value is parsed as an integer and
            // applied to the sensor. The item name, not the number, is then reported in the second
            // field of the network message.
            if (vParametersValues.ContainsKey("0x230001") &&
            (mSensor.mSensorType != SensorEnum.SMARTRUNNER) &&
            (mSensor.mSensorType != SensorEnum.SMARTRUNNER_DETECTOR) &&
            (mSensor.mSensorType != SensorEnum.SMARTRUNNER_MATCHER_PLUS) &&
            (mSensor.mSensorType != SensorEnum.SMARTRUNNER_MATCHER) &&
            (mSensor.mSensorType != SensorEnum.SMARTRUNNER_MATCHER_MULTI))
            {
                int baudrate;
                if (Int32.TryParse(vParametersValues["0x230001"], out baudrate))
                {
                    mSensor.ChangeBaudrate(baudrate);
                    string vBaudrate = mVsxDoc.GetCurrentItemName("General", "0x230001");
                    this.SendMessageToLayer(XmlMessageFactory.GetNetworkDataMessage(string.Empty, vBaudrate, string.Empty));
                }
            }

            // For SmartRunner types a value of 1 sets the unit of 0x290001 and 0x380001 to "1/10
            // mm". Any other integer sets "mm"; non-numeric text leaves both units unchanged.
            if (vParametersValues.ContainsKey("0x280001"))
            {
                if ((mSensor.mSensorType == SensorEnum.SMARTRUNNER) ||
                    (mSensor.mSensorType == SensorEnum.SMARTRUNNER_DETECTOR) ||
                    (mSensor.mSensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS) ||
                    (mSensor.mSensorType == SensorEnum.SMARTRUNNER_MATCHER) ||
                    (mSensor.mSensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI))
                {
                    int vAdaptProtocol;
                    if (Int32.TryParse(vParametersValues["0x280001"], out vAdaptProtocol))
                        if (vAdaptProtocol == 1)
                        {
                            mVsxDoc.SetParameterAttributeValue("General", "0x290001", "Unit", "1/10 mm");
                            mVsxDoc.SetParameterAttributeValue("General", "0x380001", "Unit", "1/10 mm");
                        }
                        else
                        {
                            mVsxDoc.SetParameterAttributeValue("General", "0x290001", "Unit", "mm");
                            mVsxDoc.SetParameterAttributeValue("General", "0x380001", "Unit", "mm");
                        }
                }
            }
        }

        /// <summary>
        /// Reads every fieldbus parameter, refreshes the document for those ids only, and sends the
        /// full document labelled SetData. It then waits one second and returns the sensor to
        /// parameter mode.
        /// </summary>
        private void getFieldbusValues()
        {
            uint[] vValues, vParameterIds;

            // The first out argument receives the default ids into vValues, which is emptied next.
            // vParameterIds holds the fieldbus ids.
            mDAO.GetAllParameterIds(out vValues, out vParameterIds);
            try
            {
                vValues = new uint[0];
                mSensor.GetParameters(vParameterIds, LORVINOR.VsxProtocolDriver.DorbeVex.Communication.ParameterType.Fieldbus, out List<KeyValuePair<uint, byte>> vFailedGetList);
                this.SendFailedParameters(vFailedGetList);
                mVsxDoc.SetUnknownParameterDisabled();
                mVsxDoc.UpdateDocumentFromParameter(vValues, vParameterIds);
                this.SendMessageToLayer(XmlMessageFactory.GetAllDataReply(Vsx.Modifiers.SetData.ToString(), mVsxDoc.InnerXml));
                System.Threading.Thread.Sleep(1000);
                mSensor.ChangeSensorStatus(LORVINOR.VsxProtocolDriver.DorbeVex.Communication.PxV_Sensor.SensorStatus.parameterModus);
            }
            catch (SensorException ex)
            {
                throw new SensorException(ex.ErrorId, ex.Message);
            }
        }
    }
}
