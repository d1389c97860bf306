/*
 * Parses an incoming VSX XML request and branches on the single FUNCTION Modifier attribute. ECHO,
 * VHDR, VGEN and LOG get fixed replies. PI, SA and Normal apply control values to the VSX document
 * and write changed parameters to the sensor. OSI, VAL and IPA read selected parameters. VER reads
 * all of them. RES, REF and FUP write a command value to a reserved address and then reply. All
 * replies go out through SendMessageToLayer. The inherited mSensor, mDAO, mVsxDoc and
 * mParameterCache are also used by WhitebalanceProcessor. Several branches sleep for a fixed time
 * after a write before reading or changing mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.VC_DorbeVex.Communication;
using LORVINOR.Types;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    internal sealed class XmlMessage : XmlProcessor
    {
        /// <summary>
        /// Shared static instance, typed as the processor interface.
        /// </summary>
        internal static IVsxProcessor Instance = new XmlMessage();

        public XmlMessage()
        {
        }

        public override void Parse(byte[] buffer)
        {
            uint[] defaultParameterIds;
            uint[] fieldbusParameterIds;

            var fieldbusValues = new byte[0];

            // load vsx document from buffer
            var doc = new XmlDocument { XmlResolver = null };
            // ISO-8859-1 is only the fallback: a byte order mark, if present, selects the encoding
            // instead. With XmlResolver null, no external resources are fetched while loading.
            using (Stream stream = new MemoryStream(buffer))
            using (var reader = new StreamReader(stream, Encoding.GetEncoding("ISO-8859-1"), true))
            {
                doc.Load(reader);
            }

            var nav = doc.CreateNavigator();
            string modifier = null;

            // parse modifier attribute from xml.
            // there shoudn't be more than 1 modifier attribute
            var nodeIter = nav.Select("//FUNCTION/@Modifier");
            // A second Modifier attribute under any FUNCTION element rejects the request. When
            // there is none, modifier stays null.
            while (nodeIter.MoveNext())
            {
                if (modifier == null)
                    modifier = nodeIter.Current.Value;
                else
                    throw new FormatException("xml not parseable!");
            }

            Modifiers modifierEnum;
            try
            {
                // Any exception from the conversion falls back to NO_MODIFIER, which the last
                // branch rejects with a FormatException.
                modifierEnum = GetEnumFromString<Modifiers>(modifier);
            }
            catch
            {
                modifierEnum = Modifiers.NO_MODIFIER;
            }

            // parse reply attribute from xml.
            string reply = null;
            nodeIter = nav.Select("//FUNCTION/@Reply");
            while (nodeIter.MoveNext())
            {
                if (reply == null)
                    reply = nodeIter.Current.Value;
                else
                    throw new FormatException("xml not parseable!");
            }

            // The result is discarded. Only an uncaught exception from converting the Reply text
            // has any effect here.
            GetEnumFromString<ConstantValues>(reply);

            // ECHO, VHDR, VGEN and LOG each send one reply and return without touching the sensor.
            if (modifierEnum == Modifiers.ECHO)
            {
                SendMessageToLayer(XmlMessageFactory.GetEchoMsg());
                return;
            }

            if (modifierEnum == Modifiers.VHDR)
            {
                SendMessageToLayer(XmlMessageFactory.GetVersionMsg(mDAO.GetVersionXml()));
                return;
            }

            if (modifierEnum == Modifiers.VGEN)
            {
                SendMessageToLayer(XmlMessageFactory.GetLogReplyMsg("0x00", false));
                return;
            }

            if (modifierEnum == Modifiers.LOG)
            {
                // At most one TypeMask is accepted. With none, null is passed on as the log mask.
                nodeIter = nav.Select("//FUNCTION/LOG/@TypeMask");
                string log = null;
                while (nodeIter.MoveNext())
                {
                    if (log == null)
                        log = nodeIter.Current.Value;
                    else
                        throw new FormatException("xml not parseable!");
                }

                SendMessageToLayer(XmlMessageFactory.GetLogReplyMsg(log, true));
                return;
            }

            if (modifierEnum == Modifiers.PI ||
                modifierEnum == Modifiers.SA ||
                modifierEnum == Modifiers.Normal)
            {
                // controlStrings maps control names to values, and the keys tested below select
                // the actions to run.
                var controlStrings = GetControlsFromXml(nav, true, modifierEnum == Modifiers.Normal);

                if (controlStrings.ContainsKey("PcvProtocol"))
                {
                    // Each Pcv* control that is present is copied into the Value attribute of the
                    // PARAMETER node selected from what GetParameter returns for the Measurement
                    // configuration.
                    mVsxDoc.GetParameter("Measurement", "PcvProtocol")
                        .SelectSingleNode("//PARAMETER")
                        .Attributes[Attributes.Value.ToString()]
                        .Value = controlStrings["PcvProtocol"];
                }

                if (controlStrings.ContainsKey("PcvEventBit"))
                {
                    mVsxDoc.GetParameter("Measurement", "PcvEventBit")
                        .SelectSingleNode("//PARAMETER")
                        .Attributes[Attributes.Value.ToString()]
                        .Value = controlStrings["PcvEventBit"];
                }

                if (controlStrings.ContainsKey("PcvNoPositionBit"))
                {
                    mVsxDoc.GetParameter("Measurement", "PcvNoPositionBit")
                        .SelectSingleNode("//PARAMETER")
                        .Attributes[Attributes.Value.ToString()]
                        .Value = controlStrings["PcvNoPositionBit"];
                }

                if (controlStrings.ContainsKey("PcvErrorBit"))
                {
                    mVsxDoc.GetParameter("Measurement", "PcvErrorBit")
                        .SelectSingleNode("//PARAMETER")
                        .Attributes[Attributes.Value.ToString()]
                        .Value = controlStrings["PcvErrorBit"];
                }

                if (controlStrings.ContainsKey("PcvWarningBit"))
                {
                    mVsxDoc.GetParameter("Measurement", "PcvWarningBit")
                        .SelectSingleNode("//PARAMETER")
                        .Attributes[Attributes.Value.ToString()]
                        .Value = controlStrings["PcvWarningBit"];
                }

                ///////////////////////////////////////////////////////////////////////////////////////////////////////
                //
                // change sensing mode to Fieldbus/Request/Parameter according to vsx
                if (controlStrings.ContainsKey("ChangeToParameterMode"))
                {
                    // If the mode change throws, the whole request ends with no reply. If several
                    // mode keys are present, they are applied in the order parameter, fieldbus,
                    // request, and each success sends its own OK.
                    try
                    {
                        mSensor.ChangeSensorStatus(PxV_Sensor.SensorStatus.parameterModus);
                    }
                    catch
                    {
                        return;
                    }

                    SendMessageToLayer(XmlMessageFactory.GetGenericReply(
                        Modifiers.OK.ToString(),
                        modifierEnum.ToString()));
                }

                if (controlStrings.ContainsKey("ChangeToFieldbusMode"))
                {
                    try
                    {
                        mSensor.ChangeSensorStatus(PxV_Sensor.SensorStatus.fieldbusModus);
                    }
                    catch
                    {
                        return;
                    }

                    SendMessageToLayer(XmlMessageFactory.GetGenericReply(
                        Modifiers.OK.ToString(),
                        modifierEnum.ToString()));
                }

                if (controlStrings.ContainsKey("ChangeToRequestMode"))
                {
                    try
                    {
                        mSensor.ChangeSensorStatus(PxV_Sensor.SensorStatus.requestModus);
                    }
                    catch
                    {
                        return;
                    }

                    SendMessageToLayer(XmlMessageFactory.GetGenericReply(
                        Modifiers.OK.ToString(),
                        modifierEnum.ToString()));
                }

                if (controlStrings.ContainsKey("ChangeConnectionParameters"))
                {
                    // A connection test sends OK or NOT_OK and ends the request, so no parameters
                    // are written.
                    if (mSensor.RunConnectionTest(controlStrings["ChangeConnectionParameters"]) == true)
                    {
                        SendMessageToLayer(XmlMessageFactory.GetGenericReply(
                            Modifiers.OK.ToString(),
                            modifierEnum.ToString()));
                    }
                    else
                    {
                        SendMessageToLayer(XmlMessageFactory.GetGenericReply(
                            Modifiers.NOT_OK.ToString(),
                            modifierEnum.ToString()));
                    }
                    return;
                }

                if (controlStrings.ContainsKey("SendRandomData"))
                {
                    // Same pattern as the connection test: the reply reflects the sensor's result,
                    // and the request ends here.
                    if (mSensor.SendRandomData(controlStrings["SendRandomData"]) == true)
                    {
                        SendMessageToLayer(XmlMessageFactory.GetGenericReply(
                            Modifiers.OK.ToString(),
                            modifierEnum.ToString()));
                    }
                    else
                    {
                        SendMessageToLayer(XmlMessageFactory.GetGenericReply(
                            Modifiers.NOT_OK.ToString(),
                            modifierEnum.ToString()));
                    }
                    return;
                }

                ///////////////////////////////////////////////////////////////////////////////////////////////////////
                //
                // prepare parameters
                // get paramter ids which has been changed
                if (controlStrings.ContainsKey("GetFieldbusValues"))
                {
                    // getFieldbusValues sends its own full-document reply and leaves the sensor in
                    // parameter mode. Processing then continues below.
                    getFieldbusValues();
                }

                if (controlStrings.ContainsKey("SetFieldbusValues"))
                {
                    // Only fieldbus ids are written here. Ids above 0x0800 are dropped, so
                    // [0x0400, 0x0800, 0x0900] becomes [0x0400, 0x0800].
                    mDAO.GetAllParameterIds(out defaultParameterIds, out fieldbusParameterIds);
                    defaultParameterIds = new uint[0];
                    var fieldbuslist = new List<uint>(fieldbusParameterIds);
                    for (var i = 0; i < fieldbusParameterIds.Length; i++)
                    {
                        if (fieldbusParameterIds[i] > 0x0800)
                            fieldbuslist.Remove(fieldbusParameterIds[i]);
                    }
                    fieldbusParameterIds = fieldbuslist.ToArray();
                } else
                {
                    // Otherwise the ids come from the document changes made by the controls, and
                    // any fieldbus ids returned are discarded.
                    mVsxDoc.UpdateParameterFromDocument(controlStrings, out defaultParameterIds, out fieldbusParameterIds);
                    fieldbusParameterIds = new uint[0];
                }

                if (defaultParameterIds.Length > 0)
                {
                    List<KeyValuePair<uint, byte>> failed;
                    mSensor.SetParameters(defaultParameterIds, ParameterType.Default, out failed, out fieldbusValues);
                    SendFailedParameters(failed);

                    // The job list is updated only when every default write succeeded. It is
                    // cleared whenever default writes happen.
                    if (JobListAdapter != null && failed.Count == 0)
                    {
                        JobListAdapter.UpdateVsxDocument(mVsxDoc);
                    }
                    JobListAdapter = null;
                }

                if (fieldbusParameterIds.Length > 0)
                {
                    List<KeyValuePair<uint, byte>> failed;
                    mSensor.SetParameters(fieldbusParameterIds, ParameterType.Fieldbus, out failed, out fieldbusValues);
                    SendFailedParameters(failed);
                    // After fieldbus writes, the sensor gets one second and is then switched back
                    // to parameter mode.
                    System.Threading.Thread.Sleep(1000);
                    mSensor.ChangeSensorStatus(PxV_Sensor.SensorStatus.parameterModus);
                }


                // The document is refreshed from the ids just written. Its function-call values
                // are reset for the used control keys, and derived settings such as head address,
                // baudrate and units are applied.
                mVsxDoc.UpdateDocumentFromParameter(defaultParameterIds, fieldbusParameterIds);

                mVsxDoc.ResetFunctionCallValues(controlStrings.Keys);
                checkForSpecialParameters(defaultParameterIds);

                // When UpdateControls reports true, the full document is sent and the ACK and
                // configuration replies below are skipped.
                if (mVsxDoc.UpdateControls(controlStrings) == true)
                {
                    SendMessageToLayer(XmlMessageFactory.GetAllDataReply(modifierEnum.ToString(),
                        mVsxDoc.InnerXml));

                    return;
                }

                // An ACK request gets an OK before the configuration data.
                if (reply == ConstantValues.ACK.ToString())
                {
                    SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.OK.ToString(),
                        modifierEnum.ToString()));
                }

                // The first CONFIGURATION element of the request picks which configuration is
                // returned. Without one, indexing yields null and the Attributes access throws
                // NullReferenceException.
                var newConfigId = doc.GetElementsByTagName("CONFIGURATION")[0].Attributes["Id"].Value;

                SendMessageToLayer(XmlMessageFactory.GetConfigDataReply(
                        mVsxDoc.GetConfiguration(newConfigId).InnerXml));

                return;
            }

            if (modifierEnum == Modifiers.OSI ||
                modifierEnum == Modifiers.VAL)
            {
                var controlStrings = GetControlsFromXml(nav, false, true);

                // GetRawValue is answered only when the request names exactly one parameter.
                // Otherwise it returns without a reply.
                if (controlStrings.ContainsKey("GetRawValue") == true)
                {
                    string result;
                    mSensor.GetRawValue(controlStrings["GetRawValue"], out result);

                    nodeIter = nav.Select("//CONFIGURATION/PARAMETER/@Id");
                    if (nodeIter.MoveNext() && nodeIter.Count == 1)
                    {
                        var parameterId = nodeIter.Current.Value;
                        // Moving up twice goes from the Id attribute to PARAMETER and then to
                        // CONFIGURATION, whose own Id is read next.
                        nodeIter.Current.MoveToParent();
                        nodeIter.Current.MoveToParent();
                        nodeIter.Current.MoveToAttribute("Id", "");
                        var configId = nodeIter.Current.Value;

                        // A parameter the document does not know produces an error log instead of
                        // a data reply.
                        if (mVsxDoc.SetParameterAttributeValue(configId, parameterId, "Value", result) == false)
                        {
                            SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(
                                LogMessageTypes.Error,
                                "Parameter " + parameterId + " not found",
                                string.Empty, 0, "Parameter " + parameterId + " not found"));

                            return;
                        }

                        SendMessageToLayer(XmlMessageFactory.GetSingleDataReply(
                            mVsxDoc.GetParameter(configId, parameterId).InnerXml,
                            modifierEnum));

                        return;
                    }
                    return;
                }
                // For other OSI or VAL controls, the mapped default ids are read from the sensor.
                ControlsToParameters(controlStrings, out defaultParameterIds, out fieldbusParameterIds);
                
                List<KeyValuePair<uint, byte>> failedList;

                mSensor.GetParameters(defaultParameterIds, ParameterType.Default, out failedList);
                SendFailedParameters(failedList);

                fieldbusParameterIds = new uint[0];

                for (var i = 0; i < defaultParameterIds.Length; i++)
                {
                    // Shifting right and then left by 8 clears the low byte, so 0x123456 becomes
                    // 0x123400 before the document update. The IPA branch skips this step.
                    defaultParameterIds[i] = defaultParameterIds[i] >> 8;
                    defaultParameterIds[i] = defaultParameterIds[i] << 8;
                }

                // When the update reports true, the whole document is sent. Otherwise only the
                // single requested parameter is sent, and only if exactly one is named.
                if (mVsxDoc.UpdateDocumentFromParameter(defaultParameterIds, fieldbusParameterIds) == true)
                {
                    SendMessageToLayer(XmlMessageFactory.GetAllDataReply(Modifiers.VER.ToString(),
                        mVsxDoc.InnerXml));
                }
                else
                {
                    nodeIter = nav.Select("//CONFIGURATION/PARAMETER/@Id");
                    if (nodeIter.MoveNext() && nodeIter.Count == 1)
                    {
                        var parameterId = nodeIter.Current.Value;
                        nodeIter.Current.MoveToParent();
                        nodeIter.Current.MoveToParent();
                        nodeIter.Current.MoveToAttribute("Id", "");
                        var configId = nodeIter.Current.Value;

                        SendMessageToLayer(XmlMessageFactory.GetSingleDataReply(
                            mVsxDoc.GetParameter(configId, parameterId).InnerXml,
                            modifierEnum));
                    }
                }
                return;
            }
            
            if (modifierEnum == Modifiers.IPA)
            {
                var controlStrings = GetControlsFromXml(nav, false, true);
                ControlsToParameters(controlStrings, out defaultParameterIds, out fieldbusParameterIds);

                List<KeyValuePair<uint, byte>> failedList;

                mSensor.GetParameters(defaultParameterIds, ParameterType.Default, out failedList);
                SendFailedParameters(failedList);

                fieldbusParameterIds = new uint[0];
                
                if (mVsxDoc.UpdateDocumentFromParameter(defaultParameterIds, fieldbusParameterIds) == true)
                {
                    SendMessageToLayer(XmlMessageFactory.GetAllDataReply(Modifiers.VER.ToString(),
                        mVsxDoc.InnerXml));
                }
                else
                {
                    // The IPA fallback returns the one configuration named in the request. With
                    // zero or several, it sends nothing.
                    nodeIter = nav.Select("//CONFIGURATION/@Id");

                    if (nodeIter.MoveNext() && nodeIter.Count == 1)
                    {
                        SendMessageToLayer(XmlMessageFactory.GetConfigDataReply(
                            mVsxDoc.GetConfiguration(nodeIter.Current.Value).InnerXml));
                    }
                }
                // IPA
            }
            else if (modifierEnum == Modifiers.VER)
            {
                // VER reads every default id, but among fieldbus values it reads only 0xf000.
                mDAO.GetAllParameterIds(out defaultParameterIds, out fieldbusParameterIds);

                try
                {
                    List<KeyValuePair<uint, byte>> failed;
                    mSensor.GetParameters(defaultParameterIds, ParameterType.Default, out failed);
                    SendFailedParameters(failed);

                    fieldbusParameterIds = new uint[] {0xf000};
                    mSensor.GetParameters(fieldbusParameterIds, ParameterType.Fieldbus, out failed);
                    SendFailedParameters(failed);

                    // The document is prepared in this order: write-only values, disabled flags,
                    // LED visibility, then values. The SR measuring area is calculated after the
                    // values.
                    mVsxDoc.ReadWriteOnlyParametersFromFile();

                    mVsxDoc.SetUnknownParameterDisabled();
                    mVsxDoc.SetLedDacVisibility();
                    mVsxDoc.UpdateDocumentFromParameter(defaultParameterIds, fieldbusParameterIds);
                    mVsxDoc.CalculateSrMeasuringArea();

                    // Only SMARTRUNNER sensors get the head address, baudrate and unit follow-up
                    // here.
                    if (TheSensor.Instance.Sensortype.StartsWith("SMARTRUNNER"))
                        checkForSpecialParameters(defaultParameterIds);

                    SendMessageToLayer(XmlMessageFactory.GetAllDataReply(
                        Modifiers.VER.ToString(), mVsxDoc.InnerXml));
                }
                catch (SensorException e)
                {
                    // Rethrown with the same id and message.
                    throw new SensorException(e.ErrorId, e.Message);
                }
                // VER
            }
            else if (modifierEnum == Modifiers.RES)
            {
                // Reset to factoryvalues

                uint ADR_FACTORYRESET = 0xF300;
                // 0x10 is staged in mParameterCache under the address before SetParameters is
                // called with it. The later resets below do the same.
                defaultParameterIds = new uint[] {ADR_FACTORYRESET};

                mParameterCache[ADR_FACTORYRESET] = new byte[] {0x10}; // reset value 16h

                List<KeyValuePair<uint, byte>> failed;

                // Koennte hier ein Problem machen da parameter handling anders lautet wenn Pxv oder Smartrunner
                mSensor.SetParameters(defaultParameterIds, ParameterType.Default, out failed, out fieldbusValues);
                SendFailedParameters(failed);

                // wait for sensor or for ack..
                System.Threading.Thread.Sleep(1500);

                // Sensor types other than SMARTRUNNER get a second reset at 0xF600, again followed
                // by a 1.5 s wait.
                if (TheSensor.Instance.Sensortype.StartsWith("SMARTRUNNER") == false)
                {
                    ADR_FACTORYRESET = 0xF600;
                    defaultParameterIds = new uint[] {ADR_FACTORYRESET};

                    mParameterCache[ADR_FACTORYRESET] = new byte[] {0x10}; // reset value 16h

                    // Koennte hier ein Problem machenda parameter handling anders lautet wenn Pxv oder Smartrunner
                    mSensor.SetParameters(defaultParameterIds, ParameterType.Default, out failed, out fieldbusValues);
                    SendFailedParameters(failed);

                    // wait for sensor or for ack..
                    System.Threading.Thread.Sleep(1500);
                }

                if ((int)TheSensor.Instance.CurrentConnectionType == 0x0800 || //czech pnio
                    (int)TheSensor.Instance.CurrentConnectionType == 0x0100 || //czech ethernetip
                    (int)TheSensor.Instance.CurrentConnectionType == 0x0080 || //czech modbus tcp
                    (int)TheSensor.Instance.CurrentConnectionType == 0x0200)  //czech ecat
                {
                    ADR_FACTORYRESET = 0xF000;
                    defaultParameterIds = new uint[]{ADR_FACTORYRESET};

                    mParameterCache[ADR_FACTORYRESET] = new byte[]{0x10}; //reset value 16h

                    // The same value goes to 0xF000 as a fieldbus parameter for the listed
                    // connection types. The sensor is then returned to parameter mode.
                    mSensor.SetParameters(defaultParameterIds, ParameterType.Fieldbus, out failed, out fieldbusValues);
                    SendFailedParameters(failed);
                    // wait for sensor or for ack..
                    System.Threading.Thread.Sleep(1000);

                    // change to parameter mode (set bit 27 to 0 in 0x5xxx -> fe000018 parameter)
                    mSensor.ChangeSensorStatus(PxV_Sensor.SensorStatus.parameterModus);
                }

                // failed holds only the result of the last SetParameters call, because each call
                // overwrites it.
                if (failed.Count == 0)
                {
                    // On success, the reply carries RES in the slot where other branches put OK.
                    SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.RES.ToString(), modifierEnum.ToString()));
                }
                else
                {
                    SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.NOT_OK.ToString(), modifierEnum.ToString()));
                }
                // RES
            }
            else if (modifierEnum == Modifiers.REF)
            {
                List<KeyValuePair<uint, byte>> failedList;

                // SMARTRUNNER sensors first get 0x00 written to 0xF300. If that write fails,
                // NOT_OK is sent and nothing is reread.
                if (TheSensor.Instance.Sensortype.StartsWith("SMARTRUNNER"))
                {
                    uint ADR_FR_SR = 0xF300;
                    defaultParameterIds = new uint[]{ADR_FR_SR};
                    mParameterCache[ADR_FR_SR] = new byte[]{0x00};

                    mSensor.SetParameters(defaultParameterIds, ParameterType.Default, out failedList, out fieldbusValues);
                    SendFailedParameters(failedList);
                    System.Threading.Thread.Sleep(1500);

                    if (failedList.Count > 0)
                    {
                        SendMessageToLayer(XmlMessageFactory.GetGenericReply(Modifiers.NOT_OK.ToString(),
                            modifierEnum.ToString()));
                        return;
                    }
                }

                // All default parameters are reread and the document is refreshed. The full
                // document is then sent with REF.
                mDAO.GetAllParameterIds(out defaultParameterIds, out fieldbusParameterIds);

                mSensor.GetParameters(defaultParameterIds, ParameterType.Default, out failedList);
                SendFailedParameters(failedList);

                fieldbusParameterIds = new uint[0];

                mVsxDoc.UpdateDocumentFromParameter(defaultParameterIds, fieldbusParameterIds);
                checkForSpecialParameters(defaultParameterIds);

                SendMessageToLayer(XmlMessageFactory.GetAllDataReply(Modifiers.REF.ToString(),
                    mVsxDoc.InnerXml));

                //REF
            }
            else if (modifierEnum == Modifiers.FUP)
            {
                // Field u update geht nur in wenn sensor auf requestmode steht
                // und ein firmware specialfunktion ausgeführt wird

                const uint ADR_FW_UP = 0xF300;
                defaultParameterIds = new uint[] {ADR_FW_UP};
                byte value = 0x01;
                // The value is 0x01, or 0x02 for a SMARTRUNNER with firmware below 0x4099. For
                // example, 0x4098 gives 0x02 and 0x4099 gives 0x01.
                if (TheSensor.Instance.Sensortype.StartsWith("SMARTRUNNER") && TheSensor.Instance.CurrentFirmware < 0x4099)
                {
                    value = 0x02;
                }

                mParameterCache[ADR_FW_UP] = new byte[] {value};

                List<KeyValuePair<uint, byte>> failedList;

                mSensor.SetParameters(defaultParameterIds, ParameterType.Default, out failedList, out fieldbusValues);
                SendFailedParameters(failedList);

                // need to wait until sensor is ready..?
                System.Threading.Thread.Sleep(1000);

                // After a one-second wait, all default parameters are reread so the FUP reply
                // carries current values.
                mDAO.GetAllParameterIds(out defaultParameterIds, out fieldbusParameterIds);

                mSensor.GetParameters(defaultParameterIds, ParameterType.Default, out failedList);
                SendFailedParameters(failedList);

                // FieldbusParameter werden nicht verarbeitet
                fieldbusParameterIds = new uint[0];

                mVsxDoc.UpdateDocumentFromParameter(defaultParameterIds, fieldbusParameterIds);

                SendMessageToLayer(XmlMessageFactory.GetAllDataReply(Modifiers.FUP.ToString(),
                    mVsxDoc.InnerXml));

                // FUP
            }
            else if (modifierEnum == Modifiers.NO_MODIFIER)
            {
                // Only NO_MODIFIER is rejected. Any other modifier that matches none of the
                // branches ends the call with no reply.
                throw new FormatException("modifier not parseable!");
            }
        }

        public override void DestroyProcessor()
        {
        }

        /// <summary>
        /// Converts the given ids to control strings and reacts to three entries. 0x200001 sets the
        /// head address and reports it. 0x230001 changes the baudrate and reports it. On
        /// SMARTRUNNER sensors, 0x280001 switches the unit labels of 0x290001 and 0x380001.
        /// </summary>
        private void checkForSpecialParameters(uint[] parameters)
        {
            var controlStrings = mVsxDoc.ParameterDataToControlStrings(parameters, ParameterType.Default);

            if (controlStrings.ContainsKey("0x200001"))
            {
                var sValue = mVsxDoc.GetCurrentItemName("General", "0x200001");
                byte value;
                // The head address uses the current item name and must parse as 0-255. Anything
                // else is skipped silently.
                if (byte.TryParse(sValue, out value))
                {
                    mSensor.HeadAddress = value;
                    SendMessageToLayer(XmlMessageFactory.GetNetworkDataMessage(
                        string.Empty, string.Empty, sValue));
                }
            }

            if (controlStrings.ContainsKey("0x230001"))
            {
                int baudrate;

                // The numeric control value drives ChangeBaudrate, while the reported text is the
                // item name.
                if (int.TryParse(controlStrings["0x230001"], out baudrate))
                {
                    mSensor.ChangeBaudrate(baudrate);
                    var sValue = mVsxDoc.GetCurrentItemName("General", "0x230001");
                    SendMessageToLayer(XmlMessageFactory.GetNetworkDataMessage(string.Empty, sValue,
                        string.Empty));
                }
            }

            int unit;
            if (controlStrings.ContainsKey("0x280001") && // IPA_Unit
                TheSensor.Instance.Sensortype.StartsWith("SMARTRUNNER"))
            {
                if (int.TryParse(controlStrings["0x280001"], out unit))
                {
                    // A unit of 1 gives "1/10 mm". Any other number gives "mm". Non-numeric text
                    // changes nothing.
                    if (unit == 1)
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

        private void getFieldbusValues()
        {
            // Reads every fieldbus parameter and none of the defaults, then refreshes the document
            // and sends it as a Normal reply. After one second, the sensor is switched back to
            // parameter mode. A SensorException is rethrown with the same id and message.
            uint[] defaultParameter;
            uint[] fieldbusParameter;
            mDAO.GetAllParameterIds(out defaultParameter, out fieldbusParameter);

            try
            {
                defaultParameter = new uint[0];

                List<KeyValuePair<uint, byte>> failed;
                mSensor.GetParameters(fieldbusParameter, ParameterType.Fieldbus, out failed);
                SendFailedParameters(failed);

                mVsxDoc.SetUnknownParameterDisabled();
                mVsxDoc.UpdateDocumentFromParameter(defaultParameter, fieldbusParameter);

                SendMessageToLayer(XmlMessageFactory.GetAllDataReply(
                    Modifiers.Normal.ToString(), mVsxDoc.InnerXml));
                System.Threading.Thread.Sleep(1000);
                mSensor.ChangeSensorStatus(PxV_Sensor.SensorStatus.parameterModus);
            }
            catch (SensorException e)
            {
                throw new SensorException(e.ErrorId, e.Message);
            }
        }

        private void setFieldbusValues()
        {
        }
    }
}
