using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using LORVINOR.Foundation.Communication.Vsx.Device;
using LORVINOR.Foundation.Communication.Vsx.Message;
using LORVINOR.Foundation.Protocol.Xml;
using System.Drawing;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// A factory class for VC-VSX communication
    /// </summary>
    public class PFVsxFactoryVCCustom: PFVsxFactory
    {
        /// <summary>
        /// Connect client to server on specified ip and port
        /// </summary>
        /// <param name="ip">The ip of VSX server (sensor)</param>
        /// <param name="port">The port (Ethernet -> default 3000, USB Client Emulator -> uses its own port)</param>
        /// <returns></returns>
        public override bool Connect(string ip, int port)
        {
            return base.Connect(ip, port);
        }

        /// <summary>
        /// Connect cient to server - note the server can start delay, it could be good to try the following a few times:
        /// Remark: ATTENTION: You need to call either 'Connect ()' or 'Connect (string ip, int port)' to set sensor connection info - otherwise this overload will crash!
        /// </summary>
        public override bool Connect()
        {
            // The cache is refilled even when the base connect reports failure; the return value
            // is only the connect result.
            bool success = base.Connect();
            GetAllParametersFromSensor();
            return success;
        }

        /// <summary>
        /// Sets a parameter
        /// </summary>
        /// <param name="configId">The id of the configuration, e.g. "TRIGGER0"</param>
        /// <param name="parameterId">The id of the parameter, e.g. "TRIGGERMODE"</param>
        /// <param name="newValue">The new value of the parameter, e.g. "1"</param>
        [Obsolete("Please do not longer use, use SetSpecificSingleParameter instead.")]
        public override void SetSingleParameter(string configId, string parameterId, string newValue)
        {
            // Keys in the parameter cache are always "configId\parameterId", e.g.
            // "TRIGGER0\TRIGGERMODE"; every lookup must build the key the same way or it will
            // miss.
            string key = configId + "\\" + parameterId;

            if (!ParameterDataContains(key))
            {
                InternalErrorEvent(ErrorTypes.PARAMETER_NOT_FOUND, "Parameter " + configId + "\\" + parameterId + " not found");
                return;
            }

            ParameterElement p = ParameterDataGet(key);
            // The cached value is changed before the sensor answers, so the local copy shows the
            // new value even if the sensor later rejects it.
            p.Value = newValue;
            // The version comes from the cached element, so this overload only works for
            // parameters that were received before.
            setSingleData(_settingsVersion, p.Version, configId, parameterId, newValue);
        }

        /// <summary>
        /// Sets a specific parameter - contrary to the overload without specific input variable
        /// In this case the provided version is used by the sensor to set the parameter.
        /// </summary>
        /// <param name="version">The version of the specific parameter provided</param>
        /// <param name="configId">The id of the configuration, e.g. "TRIGGER0"</param>
        /// <param name="parameterId">The id of the parameter, e.g. "TRIGGERMODE"</param>
        /// <param name="newValue">The new value of the parameter, e.g. "1"</param>
        public override void SetSpecificSingleParameter(ushort version, string configId, string parameterId, string newValue)
        {
            // Unlike the obsolete overload, nothing is checked or cached here; the caller's
            // version is sent as is and the answer arrives through the events.
            setSingleData(_settingsVersion, version.ToString(), configId, parameterId, newValue);
        }

        /// <summary>
        /// Sets all parameters given by a settings file (.xml file) and forces the sensor to restart.
        /// </summary>
        /// <param name="filename">The filename, e.g. "C:\Projects\VSX-Projekt\Settings\Settings.xml"</param>
        public override bool SetAllParameters(string filename)
        {
            bool success = base.SetAllParameters(filename);

            if (success && _xd != null)
            {
                // The loaded settings are sent first and the restart command second; the sensor
                // must have the new settings before it restarts.
                sendXmlCommand(_xd.InnerXml);

                /// Forces the sensor to restart.
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement(Elements.Vsx.ToString());
                root.SetAttribute(Protocol.Xml.Vsx.FunctionAttributes.Function.ToString(), Modifiers.RESTART.ToString());
                doc.AppendChild(root);
                sendXmlCommand(doc.InnerXml);
            }

            // Cleared on every path, also on failure, so a later call never resends an old
            // document.
            _xd = null;

            return success;
        }

        /// <summary>
        /// Gets a new Parameter from the sensor - note that the result is deployed to the SingleDataReceivedEvent.
        /// </summary>
        /// <param name="configId">The id of the configuration, e.g. "TRIGGER0"</param>
        /// <param name="parameterId">The id of the parameter, e.g. "TRIGGERMODE"</param>
        [Obsolete("Please do not longer use, use GetSpecificSingleParameter instead.")]
        public override string GetSingleParameter(string configId, string parameterId)
        {
            string key = configId + "\\" + parameterId;

            /// Parameter was cached successfully...
            if (!ParameterDataContains(key))
            {
                InternalErrorEvent(ErrorTypes.PARAMETER_NOT_FOUND, "Parameter " + key + " not found");
                return string.Empty;
            }

            // Served from the local cache only; no request goes to the sensor here.
            return ParameterDataGet(key).Value;
        }

        /// <summary>
        /// Gets a specific Parameter from the sensor - contrary to the overload without the version, the specific version will be used for requesting the specific parameter and returning as callback event
        /// </summary>
        /// <param name="version">The version of the parameter defined in the configuration, between 1 and 65000</param>
        /// <param name="configId">The id of the configuration, e.g. "TRIGGER0"</param>
        /// <param name="parameterId">The id of the parameter, e.g. "TRIGGERMODE"</param>
        public override void GetSpecificSingleParameter(ushort version, string configId, string parameterId)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement(Elements.Vsx.ToString());
            root.SetAttribute(Protocol.Xml.Vsx.FunctionAttributes.Function.ToString(), Modifiers.GET_PARAMETER.ToString());
            // FunctionDone and Priority are fixed for every request made by this method.
            root.SetAttribute(Protocol.Xml.Vsx.FunctionAttributes.FunctionDone.ToString(), ConstantValues.INFINITE_ELAPSED_TIME.ToString());
            root.SetAttribute(Protocol.Xml.Vsx.FunctionAttributes.Priority.ToString(), ConstantValues.NORMAL_PRIORITY.ToString());

            XmlElement sensor = doc.CreateElement(Elements.Sensor.ToString());
            sensor.SetAttribute(Attributes.Type.ToString(), _sensorType);

            XmlElement settings = doc.CreateElement(Elements.Settings.ToString());
            // The settings version attribute is left out while no version is known, instead of
            // being sent empty.
            if (_settingsVersion != string.Empty)
            {
                settings.SetAttribute(Attributes.Version.ToString(), _settingsVersion);
            }

            XmlElement configuration = doc.CreateElement(Elements.Configuration.ToString());
            configuration.SetAttribute(Attributes.Id.ToString(), configId);
            // The requested version travels on the configuration element; the answer is raised as
            // a specific single data event with the version read back from the same place.
            configuration.SetAttribute(Attributes.Version.ToString(), version.ToString());

            XmlElement parameter = doc.CreateElement(Elements.Parameter.ToString());
            parameter.SetAttribute(Attributes.Id.ToString(), parameterId);

            configuration.AppendChild(parameter);
            settings.AppendChild(configuration);
            sensor.AppendChild(settings);
            root.AppendChild(sensor);
            doc.AppendChild(root);

            sendXmlCommand(doc.InnerXml);
        }

        /// <summary>
        /// Returns a string array of all items of a specified Parameter.
        /// ParameterTypes like ENUM and Selection have items.
        /// </summary>
        /// <param name="configId">The id of the configuration, e.g. "TRIGGER0"</param>
        /// <param name="parameterId">The id of the parameter, e.g. "TRIGGERMODE"</param>
        public override string[] GetParameterItems(string configId, string parameterId)
        {
            string key = configId + "\\" + parameterId;
            if (!ParameterDataContains(key))
            {
                InternalErrorEvent(ErrorTypes.PARAMETER_NOT_FOUND, "Parameter " + key + " not found");
                // An empty array on a miss keeps callers from having to test for null.
                return new string[0];
            }

            // The cached array is returned itself, so changes a caller makes to it show up in the
            // cache.
            return ParameterDataGet(key).Items;
        }

        /// <summary>
        /// If the result is not defined the result is empty
        /// </summary>
        /// <param name="frameCounter">The frame counter</param>
        /// <param name="configId">The id of the configuration, e.g. "TRIGGER0"</param>
        /// <param name="parameterId">The id of the result, e.g. "TRIGGERCOUNTER"</param>
        public override string GetResultParameter(uint frameCounter, string configId, string parameterId)
        {
            if (!ExistsResultParameter(frameCounter, configId, parameterId))
            {
                InternalErrorEvent(ErrorTypes.PARAMETER_NOT_FOUND, "Parameter " + configId + "\\" + parameterId + " with frame counter " + frameCounter + " not found");
                return string.Empty;
            }
            return _resultBuffer.getResult(frameCounter, configId + "\\" + parameterId);
        }

        /// <summary>
        /// Returns the stored image (Bitmap) if the frame counter exists
        /// </summary>
        /// <param name="frameCounter">The frame counter</param>
        public override Bitmap GetImage(uint frameCounter)
        {
            Bitmap image = _resultBuffer.getImage(frameCounter);
            if (image == null)
            {
                InternalErrorEvent(ErrorTypes.PARAMETER_NOT_FOUND, "Image with frame counter " + frameCounter + " does not exist");
            }
            return image;
        }

        /// <summary>
        /// Shapes of the given frame counter as held by the result buffer.
        /// </summary>
        public override IList<ElementShapeBase> GetShapes(uint frameCounter)
        {
            return _resultBuffer.getShapes(frameCounter);
        }
        
        /// <summary>
        /// Returns a List<Result> for the current frameCounter.
        /// With this list you are able to parse all ResultParameters with its Attributes in an easy way.
        /// Return null if the frame counter does not exist.
        /// The count of returned ResultParameters is the recently received ResultParameters.
        /// </summary>
        /// <param name="frameCounter">The id of the frame counter</param>
        public override IList<ElementResult> GetResultList(uint frameCounter)
        {
            return _resultBuffer.getResultList(frameCounter);
        }

        /// <summary>
        /// Get LogMessages - these messages can be output in the 'ErrorEvent'
        /// </summary>
        /// <param name="on">Enable / Disable LogMessages</param>
        public override void GetLogMessages(bool on)
        {
            // 254 enables log output and 0 turns it off; no other values are sent from here.
            int logMsg = (on ? 254 : 0);
            SetLogMessageValue(logMsg);
        }

        /// <summary>
        /// Lists all data considered within a specified group
        /// </summary>
        public override string[] ListParameterData()
        {
            ArrayList list;
            lock (_parameterDataProtection)
            {
                // The keys are copied under the lock and sorted outside it, so the lock is held
                // only for the copy.
                list = new ArrayList(_parameterData.Keys);
            }
            list.Sort();

            return (string[])list.ToArray(typeof(string));
        }

        /// <summary>
        /// Checks if the specified parameter is already listed by the factory - which means that this parameter 
        /// was received via 'GET_PARAMETER' command, so it is in fact available in the sensor.
        /// </summary>
        public override bool ExistsParameter(string configId, string parameterId)
        {
            return ParameterDataContains(configId + "\\" + parameterId);
        }

        /// <summary>
        /// Checks if a result is directly accessable with the factory. 
        /// If the result was not received since the last call of one of the deployed callback events ResultDataReceivedEvent or MultiLineDataReceivedEvent, 
        /// it is not accessable by the GetResultParameter Method.
        /// Nevertheless, the result value still can be 'called' seperately with the 'GET_PARAMETER' command.
        /// </summary>
        /// <param name="frameCounter">The frame counter</param>
        /// <param name="configId">The id of the configuration, e.g. "TRIGGER0"</param>
        /// <param name="parameterId">The id of the result, e.g. "TRIGGERCOUNTER"</param>
        public override bool ExistsResultParameter(uint frameCounter, string configId, string parameterId)
        {
            return _resultBuffer.existsResult(frameCounter, configId + "\\" + parameterId);
        }

        /// <summary>
        /// Is deployed for receiving the xml data of the sensors tcpip data port
        /// </summary>
        protected override void Client_xmlDataReceived(VsxDataReceivedEvent data)
        {
            /// Check XML message...
            if (data.Message is VsxImageDataRegionMessage)
            {
                VsxImageDataRegionMessage imageDataRegionMessage = data.Message as VsxImageDataRegionMessage;

                /// Store image in result buffer
                _resultBuffer.addImage(imageDataRegionMessage.FrameCounter, imageDataRegionMessage.Image);

                /// Get image type
                ImageTypes type = ImageTypes.UNKNOWN_IMAGE_TYPE;
                // Only the upper twelve bits of Status select the image type; the low nibble is
                // masked off by 0xFFF0. Zero means a current image, 0x8000 an error image, 0x4000
                // a teach image, and any other pattern stays UNKNOWN_IMAGE_TYPE while the image is
                // still stored and raised.
                if ((imageDataRegionMessage.Status & 0xFFF0) == 0)
                {
                    type = ImageTypes.CURRENT_IMAGE;
                }
                else if ((imageDataRegionMessage.Status & 0xFFF0) == 0x8000)
                {
                    type = ImageTypes.ERROR_IMAGE;
                }
                else if ((imageDataRegionMessage.Status & 0xFFF0) == 0x4000)
                {
                    type = ImageTypes.TEACH_IMAGE;
                }


                /// Call callback
                ImageEvent(type, imageDataRegionMessage.FrameCounter, imageDataRegionMessage.Image);

            }
            else if (data.Message is VsxXmlMessage)
            {
                VsxXmlMessage xmlMessage = data.Message as VsxXmlMessage;
                // The sensor protocol version is kept globally before parsing, so checks that
                // depend on it see the version of this message.
                Protocol.Xml.Vsx.SensorVsxVersion = xmlMessage.VsxVersion;
                try
                {
                    loadXmlSettings(xmlMessage.Xml);
                }
                catch (Exception e)
                {
                    InternalErrorEvent(ErrorTypes.INVALID_DATA_RECEIVED, e.Message);
                }
            }
            /// Check VSX Result Data message...
            else if (data.Message is VsxResultDataMessage)
            {
                try
                {
                    VsxResultDataMessage resultMessage = data.Message as VsxResultDataMessage;

                    /// Load result data...
                    XmlDocument doc = new XmlDocument();
                    // No resolver is set, so external entities or DTDs in sensor data are never
                    // fetched.
                    doc.XmlResolver = null;
                    doc.LoadXml(resultMessage.ResultString);
                    XmlElement ele = doc.DocumentElement;

                    /// Check if root element fits...
                    if (ele.Name == Elements.Sensor.ToString())
                    {
                        /// Find shapes (if existent)
                        findShapes(ele);

                        /// Get data...
                        if (ele.ChildNodes.Count > 0)
                        {
                            // Only a Settings first child makes this a result message; other roots
                            // are ignored without an event. Shapes are searched before this check,
                            // so a shape event can be raised for a message that carries no
                            // results.
                            if (ele.ChildNodes[0].Name == Elements.Settings.ToString())
                            {
                                string frameCounterStr = ele.GetAttribute(Attributes.FrameCounter.ToString());
                                uint frameCounter = 0;
                                
                                if (uint.TryParse(frameCounterStr, out frameCounter))
                                {
                                    /// Answer is 16 Bit data!
                                    frameCounter %= 0x10000;

                                    /// Fill hashtable
                                    fillHashtable(ele.ChildNodes[0], false, (ushort)frameCounter);

                                    /// Call result event...
                                    SensorResultDataReceivedEvent((ushort)frameCounter);
                                }
                                else
                                {
                                    // Thrown to reach the catch below, which turns it into an
                                    // INVALID_DATA_RECEIVED error event.
                                    throw new Exception("Result data with invalid frameCounter received, frameCounter is " + frameCounterStr + ".");
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    InternalErrorEvent(ErrorTypes.INVALID_DATA_RECEIVED, e.Message);
                }
            }
            else if (data.Message is VsxDrawDataMessage)
            {
                VsxDrawDataMessage drawDataMessage = data.Message as VsxDrawDataMessage;

                /// Analyse shape and check if it is supported.
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(drawDataMessage.DrawString);
                XmlNode node = doc.DocumentElement;
                // Attributes are read from the root element; a missing element or type attribute
                // leaves no shape.
                XmlNode attrNode = node == null ? null : node.Attributes.GetNamedItem(Attributes.Type.ToString());

                ElementShapeBase shape = null;
                // Only ImageDraw and ClearShapes produce a shape; other draw types are dropped
                // without an event.
                if (node != null && attrNode != null)
                {
                    ParameterTypes paramType = GetEnumFromString<ParameterTypes>(attrNode.Value);
                    if(paramType == ParameterTypes.ImageDraw)
                    {
                        shape = new ElementShapeQuad();
                    }
                    else if (paramType == ParameterTypes.ClearShapes)
                    {
                        shape = new ElementShapeClear();
                    }
                }

                if(shape != null)
                {
                    /// Fill parameter
                    shape.LoadAttributesAndValue(node);
                    SensorDrawDataReceivedEvent(shape);
                }
            }
            else if (data.Message is VsxImageMessage)
            {
                VsxImageMessage imageMessage = data.Message as VsxImageMessage;

                /// Store image in result buffer
                _resultBuffer.addImage(imageMessage.FrameCounter, imageMessage.Image);

                /// Get image type
                ImageTypes type = ImageTypes.UNKNOWN_IMAGE_TYPE;
                // Same status decoding as for region images: the low four bits are ignored and
                // only exact matches of 0, 0x8000 or 0x4000 give a known type; e.g. status 0x8003
                // is an error image, 0xC000 is unknown.
                if ((imageMessage.Status & 0xFFF0) == 0)
                {
                    type = ImageTypes.CURRENT_IMAGE;
                }
                else if ((imageMessage.Status & 0xFFF0) == 0x8000)
                {
                    type = ImageTypes.ERROR_IMAGE;
                }
                else if ((imageMessage.Status & 0xFFF0) == 0x4000)
                {
                    type = ImageTypes.TEACH_IMAGE;
                }

                /// Call callback
                ImageEvent(type, imageMessage.FrameCounter, imageMessage.Image);

            }
            else if (data.Message is VsxLineMessage)
            {
                VsxLineMessage lineMessage = data.Message as VsxLineMessage;

                /// Call callback
                LineDataReceivedEvent(1, lineMessage.FrameCounter, lineMessage.Lines, lineMessage.Status);
            }
            else if (data.Message is VsxMultiLineMessage)
            {
                VsxMultiLineMessage multiLineMessage = data.Message as VsxMultiLineMessage;

                /// Call callback
                LineDataReceivedEvent(3, (ushort)multiLineMessage.FrameCounter, multiLineMessage.Line, multiLineMessage.Status);
                // Multi line messages raise both events, the plain line event first, so listeners
                // of either receive them.
                MultiLineDataReceivedEvent(3, (ushort)multiLineMessage.FrameCounter, multiLineMessage.Line, multiLineMessage.Status, multiLineMessage.DrawResults);
            }
            else if (data.Message is VsxLogMessage)
            {
                VsxLogMessage logMessage = data.Message as VsxLogMessage;

                /// Validate XML data
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                try
                {
                    /// Check if valid XML message...
                    xmlDoc.LoadXml(logMessage.Log);

                    /// Check if element is a log...
                    XmlElement ele = xmlDoc.DocumentElement;
                    if (ele.Name == Elements.Log.ToString())
                    {
                        /// Find out, what log-message type
                        LogMessageTypes type = LogMessageTypes.INFO;
                        XmlNode node = ele.Attributes.GetNamedItem(Attributes.Type.ToString());
                        if (node != null)
                        {
                            string str = node.Value;

                            /// _ instead of ' ' !
                            str = str.Replace(' ', '_');
                            type = (LogMessageTypes)Enum.Parse(typeof(LogMessageTypes), str);
                        }

                        /// Call log event...
                        LogDataEvent(xmlDoc.InnerText, type);
                    }
                    else
                    {
                        /// Invalid log message...
                        throw new Exception("Log message not valid");
                    }
                }
                catch (Exception e)
                {
                    InternalErrorEvent(ErrorTypes.INVALID_DATA_RECEIVED, e.Message);
                }
            }
        }

        /// <summary>
        /// Checks if the recieved data block is a xml configuration block....
        /// On Settings block: returns function type on parameter functions!
        /// </summary>
        /// <param name="xmlData">The string xml data block</param>
        private void loadXmlSettings(string xmlData)
        {
            /// Check for config data
            if (xmlData == string.Empty)
            {
                // An empty block carries no settings and is ignored.
                return;
            }

            XmlDocument settings = new XmlDocument();
            settings.XmlResolver = null;
            XmlElement settingsRoot;

            try
            {
                /// Try to load string as xml doc
                settings.LoadXml(xmlData);
            }
            catch(Exception exc)
            {
                InternalErrorEvent(ErrorTypes.INVALID_DATA_RECEIVED, exc.Message);
                return;
            }
            
            settingsRoot = settings.DocumentElement;
            
            if (settingsRoot.Name == Elements.Vsx.ToString())
            {
                /// Check for sensor info
                if (settingsRoot.ChildNodes.Count > 0)
                {
                    if (settingsRoot.ChildNodes[0].Name == Elements.Sensor.ToString())
                    {
                        /// Get sensor type
                        XmlElement sensor = settingsRoot.ChildNodes[0] as XmlElement;
                        _sensorName = sensor.GetAttribute(Attributes.SensorName.ToString());
                        _sensorType = sensor.GetAttribute(Attributes.Type.ToString());
                        _firmwareVersion = sensor.GetAttribute(Attributes.FirmwareVersion.ToString());
                        _macAddress = sensor.GetAttribute(Attributes.MACAddress.ToString());

                        /// Call sensor information event, if the sensor type states a connected sensor...

                        // hack: Reinterpretes the alternative SensorType string of the VCS.
                        SensorInformationDataEvent(_sensorName != string.Empty ? _sensorName : _sensorType, _firmwareVersion, _macAddress);
                    }
                }

                /// Find function id...
                Modifiers function = Modifiers.NONE;
                try
                {
                    // A missing or unknown function attribute leaves NONE, which matches no case
                    // below, so the message is ignored.
                    function = GetEnumFromString<Modifiers>(settingsRoot.GetAttribute(FunctionAttributes.Function.ToString()));
                }
                catch
                {
                    // ignored
                }
	            Modifiers functionDone = Modifiers.NONE;
                try
                {
                    functionDone = GetEnumFromString<Modifiers>(settingsRoot.GetAttribute(FunctionAttributes.FunctionDone.ToString()));
                }
                catch
                {
                    // ignored
                }

            	/// Functions:
                switch (function)
                {
                    case Modifiers.SET_PARAMETER:
                    case Modifiers.GET_PARAMETER:
                        {
                            try
                            {
                                XmlElement configuration = settings.SelectSingleNode("descendant::CONFIGURATION") as XmlElement;
                                if (configuration == null)
                                    throw new Exception("Configuration not found");
                                string configId = configuration.GetAttribute(Attributes.Id.ToString());
                                string configVersion = configuration.GetAttribute(Attributes.Version.ToString());

                                XmlElement parameter = configuration.SelectSingleNode("descendant::PARAMETER") as XmlElement;
                                if (parameter == null)
                                    throw new Exception("Parameter not found");
                                string parameterId = parameter.GetAttribute(Attributes.Id.ToString());
                                string parameterValue = parameter.GetAttribute(Attributes.Value.ToString());

                                // A reply with no configuration id, parameter id or value is
                                // treated as invalid; an empty value is rejected too.
                                if (configId == string.Empty || parameterId == string.Empty || parameterValue == string.Empty)
                                {
                                    throw new Exception();
                                }

                                if (function == Modifiers.GET_PARAMETER)
                                {
                                    /// If no specific parameter version was defined, the version is 1.
                                    if (configVersion == string.Empty)
                                    {
                                        // A missing configuration version means version 1, the
                                        // same default used when filling the cache.
                                        configVersion = "1";
                                    }

                                    ushort specificVersion = 0;
                                    if (!ushort.TryParse(configVersion, out specificVersion))
                                    {
                                        throw new Exception("Specific parameter with invalid version received: " + configVersion);
                                    }

                                    /// Call parameter event
                                    SpecificSingleDataReceivedEvent(specificVersion, configId, parameterId, parameterValue);
                                }
                                else
                                {
                                    /// Call settings event
                                    SingleDataReceivedEvent(configId, parameterId, parameterValue);
                                }

                            }
                            catch (Exception e)
                            {
                                InternalErrorEvent(ErrorTypes.INVALID_DATA_RECEIVED, e.Message);
                            }
                            break;
                        }
                    case Modifiers.LOAD_SETTINGS:
                    case Modifiers.RESTART:
                        {
                            // A pending file name means this answer was requested to be saved to a
                            // file; it is written and the file state is reset instead of loading
                            // the cache.
                            if (_filename != string.Empty)
                            {
                                SaveFileData(settings);
                                _filename = string.Empty;
                                // The user level is set back to 2 after every file save.
                                _currentUserLevel = 2;
                                _appendToFile = false;
                            }
                            else
                            {
                                DataModifier modType = DataModifier.NONE;

                                if (functionDone == Modifiers.LOAD_DATA)
                                {
                                    modType = DataModifier.LOAD_DATA;
                                }
                                else if (functionDone == Modifiers.LOAD_DEFAULT_DATA)
                                {
                                    modType = DataModifier.LOAD_DEFAULT_DATA;
                                }

                                XmlNode settingsNode = null;

                                if (settingsRoot.ChildNodes.Count > 0)
                                {
                                    // The last Settings node under the first child wins if there
                                    // are several.
                                    foreach (XmlNode node in settingsRoot.ChildNodes[0].ChildNodes)
                                    {
                                        if (node.Name == Elements.Settings.ToString())
                                        {
                                            settingsNode = node;
                                        }
                                    }

                                    if (settingsNode != null)
                                    {
                                        // Parameter data uses frame counter 0; the counter only
                                        // matters for results.
                                        fillHashtable(settingsNode, true, 0);

                                        /// Call event...
                                        ParameterDataEvent(modType);
                                    }
                                }
                            }

                            break;
                        }
                    case Modifiers.SAVE:
                        {
                            /// Deploy save event....
                            SaveDataEvent();
                            break;
                        }
                    case Modifiers.ECHO:
                        {
                            /// Deploy echo event
                            EchoEvent();
                            break;
                        }
                    case Modifiers.ENABLE_NETWORK:
                        {
                            /// The Enable-Info was introduced in version 1.4, not supported with the old stuff...
                            if ((SensorXmlVersion <= 1.0f))
                            {
                                break;
                            }

                            // A network answer that finished with TRIGGER carries no address data
                            // and raises no event.
                            if (functionDone == Modifiers.TRIGGER)
                            {
                                break;
                            }

                            string ip = string.Empty;
                            string port = string.Empty;
                            string mask = string.Empty;
                            if (settingsRoot.ChildNodes.Count > 0)
                            {
                                if (settingsRoot.ChildNodes[0].Name == Elements.Enable.ToString())
                                {
                                    XmlNode ipNode = settingsRoot.ChildNodes[0].Attributes.GetNamedItem(Attributes.IP.ToString());
                                    if (ipNode != null)
                                    {
                                        ip = ipNode.Value;
                                    }
                                    ipNode = settingsRoot.ChildNodes[0].Attributes.GetNamedItem(Attributes.Port.ToString());
                                    if (ipNode != null)
                                    {
                                        port = ipNode.Value;
                                    }
                                    ipNode = settingsRoot.ChildNodes[0].Attributes.GetNamedItem(Attributes.Mask.ToString());
                                    if (ipNode != null)
                                    {
                                        mask = ipNode.Value;
                                    }
                                }
                            }

                            /// Call event...
                            NetworkReceivedEvent(ip, port, mask);
                            break;
                        }
                    case Modifiers.ERROR:
                        {
                            /// Get Error info (if existent)
                            if (settingsRoot.ChildNodes.Count > 0)
                            {
                                if (settingsRoot.ChildNodes[0].Name == Elements.Error.ToString())
                                {
                                    XmlElement error = settingsRoot.ChildNodes[0] as XmlElement;
                                    string errorId = error.GetAttribute(Attributes.Id.ToString());
                                    // The error description is taken from the sensor name
                                    // attribute.
                                    string errorDescription = error.GetAttribute(Attributes.SensorName.ToString());

                                    /// Call event
                                    ErrorEvent(errorId, errorDescription);
                                }
                            }
                            break;
                        }
                }
            }   
        }

        /// <summary>
        /// Fills the Hashtable corresponding to the current received xml algorithm data block
        /// </summary>
        /// <param name="settingsNode">The settings root node</param>
        /// <param name="isParameter">Indicates if the settings nodes contains result data (false) or parameter data (true)</param>
        private void fillHashtable(XmlNode settingsNode, bool isParameter, uint frameCounter)
        {

            /// Get settings version
            _settingsVersion = (settingsNode as XmlElement).GetAttribute(Attributes.Version.ToString());

            /// Find configuration node
            foreach (XmlNode node in settingsNode.ChildNodes)
            {
                if (node.Name == Elements.Configuration.ToString())
                {
                    /// Get config id
                    string configId = (node as XmlElement).GetAttribute(Attributes.Id.ToString());

                    /// Get config version
                    string configVersion = (node as XmlElement).GetAttribute(Attributes.Version.ToString());
                    // Configurations without a version default to "1".
                    if (configVersion == string.Empty)
                    {
                        /// Default value is 1...
                        configVersion = "1";
                    }

                    /// Go through settings..
                    foreach (XmlNode subNode in node)
                    {
                        if (isParameter)
                        {
                            /// Look for parameters...
                            findParameters(subNode as XmlElement, configId, configVersion);
                        }
                        else
                        {
                            /// Look for results...
                            findResults(subNode as XmlElement, configId, frameCounter);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds parameter fitting to the input node by recursive search...
        /// </summary>
        /// <param name="parameterNode">Node to search parameters in..</param>
        /// <param name="configId">The actual configId</param>
        /// <param name="configVersion">The actual config version</param>
        private void findParameters(XmlElement parameterNode, string configId, string configVersion)
        {
            /// Is parameter node?
            if (parameterNode.Name == Elements.Parameter.ToString())
            {
                string parameterId = parameterNode.GetAttribute(Attributes.Id.ToString());

                /// Special case...
                if (parameterNode.GetAttribute(Attributes.Type.ToString()) == ParameterTypes.Enum.ToString() && parameterNode.HasChildNodes)
                {
                    findItems(parameterId, parameterNode, configId, configVersion);
                }
                else
                {
                    /// Save value in variable....
                    ParameterDataSet(configId + "\\" + parameterId, new ParameterElement(configVersion, parameterNode.GetAttribute(Attributes.Value.ToString()), 0));
                }
            }
            else
            {
                /// Go through sub notes
                foreach (XmlNode node in parameterNode.ChildNodes)
                {
                    // Child nodes are cast with as, so text or comment nodes arrive as null here.
                    findParameters(node as XmlElement, configId, configVersion);
                }

            }
        }

        /// <summary>
        /// Finds results fitting to the input node by recursive search...
        /// </summary>
        /// <param name="resultNode">Node to search results in..</param>
        /// <param name="configId">The actual configId</param>
        /// <param name="frameCounter">The frame counter</param>
        private void findResults(XmlElement resultNode, string configId, uint frameCounter)
        {
            /// Is result node?
            if (resultNode.Name == Elements.Result.ToString() && resultNode.GetAttribute(Attributes.ResultType.ToString()) != "Image")
            {
                string resultId = resultNode.GetAttribute(Attributes.Id.ToString());
                string resultName = resultNode.GetAttribute(Attributes.SensorName.ToString());
                string value = resultNode.GetAttribute(Attributes.Value.ToString());

                /// Store parameter in dictionary...
                _resultBuffer.addResult(frameCounter, new ElementResult(configId, resultId, resultName, value));
            }
            else
            {
                /// Go through sub notes
                foreach (XmlNode node in resultNode.ChildNodes)
                {
                    findResults(node as XmlElement, configId, frameCounter);
                }

            }
        }

        /// <summary>
        /// Finds parameter items fitting to the input node by recursive search...
        /// </summary>
        /// <param name="parameterId">The id of the parameter</param>
        /// <param name="parameterNode">Node to search items in..</param>
        /// <param name="configId">The actual configId</param>
        /// <param name="configVersion">The actual config version</param>
        private void findItems(string parameterId, XmlElement parameterNode, string configId, string configVersion)
        {
            /// Create param element
            ParameterElement paramEle = new ParameterElement(configVersion, parameterNode.GetAttribute(Attributes.Value.ToString()), parameterNode.ChildNodes.Count);

            for (int i = 0; i < parameterNode.ChildNodes.Count; i++)
            {
                /// Store item id...
                paramEle.addItem((parameterNode.ChildNodes[i] as XmlElement).GetAttribute(Attributes.Id.ToString()), i);
            }

            /// Save value in variable....
            ParameterDataSet(configId + "\\" + parameterId, paramEle);
        }

        /// <summary>
        /// Finds shapes fitting to the input node by recursive search...
        /// </summary>
        /// <param name="rootNode">Node to search shapes in..</param>
        private void findShapes(XmlNode rootNode)
        {
            ushort frameCounter = 0;

            /// Check if shape elements are consistant....
            if (rootNode.ChildNodes.Count == 0)
            {
                return;
            }

            /// Get shapes node...
            XmlNode settingsNode = null;
            foreach (XmlNode node in rootNode.ChildNodes)
            {
                if (node.Name == Elements.Settings.ToString())
                {
                    settingsNode = node;
                }
            }

            if (settingsNode == null)
            {
                /// No shapes in root node!
                return;
            }

            bool hasShape = false;

            /// Find shapes node...
            foreach (XmlNode node in settingsNode.ChildNodes)
            {
                if (node.Name == Elements.Configuration.ToString())
                {
                    /// Find shapes...
                    foreach (XmlNode subNode in node.ChildNodes)
                    {
                        XmlNode attrNode = subNode.Attributes.GetNamedItem(Attributes.Type.ToString());

                        ElementShapeBase shape = null;
                        if (attrNode != null)
                        {
                            ParameterTypes paramType = GetEnumFromString<ParameterTypes>(attrNode.Value);
                            if (paramType == ParameterTypes.EmptyRectangle)
                            {
                                shape = new ElementShapeRectangle();
                            }
                            else if (paramType == ParameterTypes.Text)
                            {
                                shape = new ElementShapeText();
                            }
                        }

                        if (shape != null)
                        {
                            /// Fill parameter
                            shape.LoadAttributesAndValue(subNode);
                            
                            // Only shapes with absolute location are stored; others are loaded and
                            // dropped.
                            if(shape.AbsoluteLocation == ParameterTypes.Absolute.ToString())
                            {
                                /// Check if shape is OKAY...

                                if (!hasShape)
                                {
                                    /// Get frame counter
                                    uint rawFrameCounter;
                                    if (!uint.TryParse((rootNode as XmlElement).GetAttribute(Attributes.FrameCounter.ToString()), out rawFrameCounter))
                                    {
                                        /// No valid frame counter was transmitted
                                        return;
                                    }
                                    /// Answer is 16 Bit data!
                                    frameCounter = (ushort)(rawFrameCounter % 0x10000);

                                    hasShape = true;
                                }

                                /// Add shape...
                                _resultBuffer.addShape((uint)frameCounter, shape);
                            }
                        }
                    }
                }
            }

            // The shape event fires once per message and only when at least one shape was stored.
            if (hasShape)
            {
                /// Call result event...
                ShapeDataReceivedEvent(frameCounter);
            }

        }

        #region Parameter Data Handler and ParameterElement

        /// <summary>
        /// Parameter data.
        /// Thread safe implementation of collection manipulation
        /// </summary>
        /// <param name="parameterPath">Parameter to test, e.g. TRIGGER\TRIGGERMODE</param>
        /// <returns>True if parameter exists</returns>
        private bool ParameterDataContains(string parameterPath)
        {
            bool result;
            lock (_parameterDataProtection)
            {
                result = _parameterData.ContainsKey(parameterPath);
            }
            return result;
        }

        /// <summary>
        /// Parameter data.
        /// Thread safe implementation of collection manipulation
        /// </summary>
        /// <param name="parameterPath">Parameter to get, e.g. TRIGGER\TRIGGERMODE</param>
        /// <returns>Value of parameter</returns>
        private ParameterElement ParameterDataGet(string parameterPath)
        {
            ParameterElement element;
            lock (_parameterDataProtection)
            {
                // Throws for a missing key, so callers test with ParameterDataContains first.
                element = _parameterData[parameterPath];
            }
            return element;
        }

        /// <summary>
        /// Parameter data.
        /// Thread safe implementation of collection manipulation
        /// </summary>
        /// <param name="parameterPath">Parameter to set, e.g. TRIGGER\TRIGGERMODE</param>
        /// <param name="parameterElement">Value of parameter</param>
        private void ParameterDataSet(string parameterPath, ParameterElement parameterElement)
        {
            lock (_parameterDataProtection)
            {
                // Set replaces an existing entry, so a newer block for the same key wins.
                _parameterData[parameterPath] = parameterElement;
            }
        }

        /// <summary>
        /// Stores parameter information
        /// </summary>
        internal class ParameterElement
        {
            /// The parameter version
            private string _version;

            /// The string value
            private string _value;

            /// The items
            private string[] _items = new string[0];

            /// Returns the version of the parameter
            public string Version
            {
                get { return _version; }
                set { _version = value; }
            }

            /// Returns the value
            public string Value
            {
                get { return _value; }
                set { _value = value; }
            }

            /// Returns the items
            public string[] Items
            {
                get { return _items; }
                set { _items = value; }
            }

            /// <summary>
            /// Initializes the class 
            /// </summary>
            /// <param name="version">The version</param>
            /// <param name="value">The value</param>
            /// <param name="itemLength">The length of item-list</param>
            public ParameterElement(string version, string value, int itemLength)
            {
                Version = version;
                Value = value;
                Items = new string[itemLength];
            }

            /// <summary>
            /// Adds an item
            /// </summary>
            /// <param name="id">The id</param>
            /// <param name="pos">The position index</param>
            public void addItem(string id, int pos)
            {
                // Positions past the array length are ignored instead of growing the array.
                if (pos < Items.Length)
                {
                    Items[pos] = id;
                }
            }
        }
        #endregion

        /// <summary>
        /// The buffer queue size of the ethernet client (0 if no ethernet client is used)
        /// </summary>
        public int BufferQueueSize
        {
            get
            {
                // Buffer settings exist only for the Ethernet client; other clients read 0 and
                // ignore writes.
                if (_vsxClient != null && _vsxClient is VsxEthernetClient)
                {
                    return (_vsxClient as VsxEthernetClient).BufferQueueSize;
                }
                return 0;
            }
            set
            {
                if (_vsxClient != null && _vsxClient is VsxEthernetClient)
                {
                    (_vsxClient as VsxEthernetClient).BufferQueueSize = value;
                }
            }
        }

        /// <summary>
        /// The header position tolerance of the ethernet client (0 if no ethernet client is used)
        /// </summary>
        public int HeaderPositionTolerance
        {
            get
            {
                // Same rule as the buffer size: only the Ethernet client carries this value.
                if (_vsxClient != null && _vsxClient is VsxEthernetClient)
                {
                    return (_vsxClient as VsxEthernetClient).HeaderPositionTolerance;
                }
                return 0;
            }
            set
            {
                if (_vsxClient != null && _vsxClient is VsxEthernetClient)
                {
                    (_vsxClient as VsxEthernetClient).HeaderPositionTolerance = value;
                }
            }
        }
        
        /// <summary>
        /// The parameter data - thread safe implementation
        /// </summary>
        private readonly Dictionary<string, ParameterElement> _parameterData = new Dictionary<string, ParameterElement>();
        /// <summary>
        /// Every access to the parameter dictionary must lock this object, because sensor data
        /// arrives on another thread than application calls.
        /// </summary>
        private readonly object _parameterDataProtection = new object();

        /// <summary>
        /// The result buffer, containing the results,images and shapes per frame counter
        /// </summary>
        private readonly ResultBuffer _resultBuffer = new ResultBuffer();

        /// <summary>
        /// The version of the actual loaded settings
        /// </summary>
        private string _settingsVersion = "1";
    }
}
