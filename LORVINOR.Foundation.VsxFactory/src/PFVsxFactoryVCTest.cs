using System;
using System.Collections.Generic;
using System.Xml;
using System.Collections;
using System.Runtime.Serialization.Formatters;
using System.Globalization;


using LORVINOR.Types;
using LORVINOR.Foundation.Communication.Vsx.Device;
using LORVINOR.Foundation.Communication.Vsx.Message;
using LORVINOR.Foundation.Communication.Vsx;
using LORVINOR.Foundation.Protocol.Xml;




namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// Adds test-system, version/feature and status handling on top of PFVsxFactoryVCCustom.
    /// Incoming XML messages whose function this class does not handle are passed to the base
    /// class, as are message types other than XML and status messages.
    /// </summary>
    public class PFVsxFactoryVCTest : PFVsxFactoryVCCustom
    {
        #region Vsx custom message extentions
        /// <summary>
        /// An TestSystemDataReceivedEventHandler is called if an XML test system message is received.
        /// </summary>
        public event TestSystemDataReceivedEventHandler TestSystemDataReceived;

        /// <summary>
        /// An AcceptDataReceivedEventHandler is called if an accept message is received.
        /// </summary>
        public event AcceptDataReceivedEventHandler AcceptDataReceived;

        /// <summary>
        /// A FeaturesReceivedEventHandler is called if a features status message is received.
        /// </summary>
        public event FeaturesReceivedEventHandler FeaturesReceived;

        /// <summary>
        /// A XmlStatusDataReceivedEventHandler is called if a status message is received.
        /// </summary>
        public event XmlStatusDataReceivedEventHandler XmlStatusDataReceived;
        #endregion


        #region Methods for sending commands

        /// <summary>
        /// Send an test system XML message to the sensor.
        /// </summary>
        /// <param name="command">String with test system command</param>
        public void SetTestSystem(string command)
        {
            // An empty inputValue makes the overload omit the inputValue attribute, so only cmd is
            // sent.
            SetTestSystem(command, string.Empty);
        }

        /// <summary>
        /// Send an test system XML message to the sensor.
        /// </summary>
        /// <param name="command">String with test system command</param>
        /// <param name="inputValue">String with input value</param>
        public void SetTestSystem(string command, string inputValue)
        {
            XmlDocument xmdDocument = new XmlDocument();

            XmlElement xmlRootElement = xmdDocument.CreateElement(Vsx.Elements.vsx.ToString());
            xmlRootElement.SetAttribute(Vsx.FunctionAttributes.function.ToString(), Vsx.Modifiers.report.ToString());
            XmlElement reticleNode = xmdDocument.CreateElement(Vsx.Elements.testSystem.ToString());
            reticleNode.SetAttribute(Vsx.Attributes.cmd.ToString(), command);

            // Empty means "no input value", so the attribute is left out rather than sent empty.
            if (inputValue != string.Empty)
            {
                reticleNode.SetAttribute(Vsx.Attributes.inputValue.ToString(), inputValue);
            }

            xmlRootElement.AppendChild(reticleNode);
            // The root is attached last. InnerXml then yields just the vsx element with its
            // children, with no XML declaration.
            xmdDocument.AppendChild(xmlRootElement);

            this.sendXmlCommand(xmdDocument.InnerXml);
        }

        /// <summary>
        /// Send an xml command directly to the sensor.
        /// </summary>
        /// <param name="xmlCommand">String with xml command</param>
        public void SendXmlCommand(string xmlCommand)
        {
            this.sendXmlCommand(xmlCommand);
        }

        /// <summary>
        /// Request the sensor to send its XML version and the sent out features.
        /// </summary>
        /// <remarks>
        /// The <em>get (version)</em> command retrieves the current XML version of the sensor and the sent out features.
        /// </remarks>
        public void SendGetVersion()
        {
            XmlDocument xmdDocument = new XmlDocument();
            XmlElement xmlRootElement = xmdDocument.CreateElement(Vsx.Elements.vsx.ToString());
            // A bare get with no child elements requests the version. The reply comes back as a
            // get with a version child and is handled by loadVersionSettings.
            xmlRootElement.SetAttribute(Vsx.FunctionAttributes.function.ToString(), Vsx.Modifiers.get.ToString());
            xmdDocument.AppendChild(xmlRootElement);

            this.sendXmlCommand(xmdDocument.InnerXml);
        }

        /// <summary>
        /// Send the XML message value commands directly to the sensor.
        /// </summary>
        /// <param name="logMessageValue">Integer with value</param>
        public void SendLogMessageValue(int logMessageValue)
        {
            SetLogMessageValue(logMessageValue);
        }

        /// <summary>
        /// Starts the firmware update of the DSP firmware on the sensor.
        /// 
        /// </summary>
        /// <param name="fileName">File name</param>
        public void SendFirmwareDsp(string fileName)
        {
            // Without a connected client the request is dropped silently, with no error event. The
            // same holds for the other firmware, calibration and sensor-state calls.
            if (this._vsxClient != null)
            {
                this._vsxClient.SendFirmwareDsp(fileName);
            }
        }

        /// <summary>
        /// Starts the firmware update of the Update tool on the sensor.
        /// 
        /// </summary>
        /// <param name="fileName">File name</param>
        public void SendFirmwareupdate(string fileName)
        {
            if (this._vsxClient != null)
            {
                this._vsxClient.SendFirmwareupdate(fileName);
            }
        }

        /// <summary>
        /// Starts the firmware update of the common parts firmware on the sensor.
        /// 
        /// </summary>
        /// <param name="fileName">File name</param>
        public void SendFirmwareCommon(string fileName)
        {
            if (this._vsxClient != null)
            {
                this._vsxClient.SendFirmwareCommon(fileName);
            }
        }

        /// <summary>
        /// Starts the calibration update of the sensor.
        /// 
        /// </summary>
        /// <param name="lut">LookUpTableCalibration instance containting the calibration data.</param>
        /// <param name="minX">Minimum X coordinate</param>
        /// <param name="maxX">Maximum X coordinate</param>
        /// <param name="minZ">Minimum Z coordinate</param>
        /// <param name="maxZ">Maximum Z coordinate</param>
        public void SendCalibration(LookUpTableCalibration lut, double minX, double maxX, double minZ, double maxZ)
        {
            // Calibrates X, Y and Z by default.
            this.SendCalibration(lut, minX, maxX, minZ, maxZ, true, true, true);
        }

        /// <summary>
        /// Starts the calibration update of the sensor.
        /// 
        /// </summary>
        /// <param name="lut">LookUpTableCalibration instance containting the calibration data.</param>
        /// <param name="minX">Minimum X coordinate</param>
        /// <param name="maxX">Maximum X coordinate</param>
        /// <param name="minZ">Minimum Z coordinate</param>
        /// <param name="maxZ">Maximum Z coordinate</param>
        /// <param name="xCoords">True is X should be calibrated.</param>
        /// <param name="yCoords">True is Y coordinates are calibrated.</param>
        /// <param name="zCoords">True is Z should be calibrated.</param>
        public void SendCalibration(LookUpTableCalibration lut, double minX, double maxX, double minZ, double maxZ, bool xCoords, bool yCoords, bool zCoords)
        {
            if (this._vsxClient != null)
            {
                this._vsxClient.SendCalibration(lut, minX, maxX, minZ, maxZ, xCoords, yCoords, zCoords);
            }
        }

        /// <summary>
        /// Get the firmware version
        /// </summary>
        /// <returns>if available string containg the firmware version otherwise unknown</returns>
        public string FirmwareVersion
        {
            get { return this._firmwareVersion; }
        }

        /// <summary>
        /// Get the MAC address.
        /// </summary>
        /// <returns>if available string containg the Mac address version otherwise unknown</returns>
        public string MacAddress
        {
            get { return this._macAddress; }
        }

        /// <summary>
        /// Set the a specific parameter to the sensor.
        /// </summary>
        /// <param name="sensorType">Sensor type name</param>
        /// <param name="configId">Config id</param>
        /// <param name="parameterId">Parameter Id</param>
        /// <param name="newValue">New value</param>
        public void SetSpecificParameter(string sensorType, uint settingsVersion, uint configVersion, string configId, string parameterId, string newValue)
        {
            // Builds vsx > sensors > versions > configuration > parameter. settingsVersion goes on
            // versions and configVersion on configuration, so the two must not be swapped.
            XmlDocument xmdDocument = new XmlDocument();

            XmlElement vsxElement = xmdDocument.CreateElement(Vsx.Elements.vsx.ToString());
            vsxElement.SetAttribute(Vsx.FunctionAttributes.function.ToString(), Vsx.Modifiers.set.ToString());
            vsxElement.SetAttribute(Vsx.FunctionAttributes.target.ToString(), Vsx.ConstantValues.SEN.ToString());
            vsxElement.SetAttribute(Vsx.FunctionAttributes.source.ToString(), Vsx.ConstantValues.CMD.ToString());

            XmlElement textSensorsElement = xmdDocument.CreateElement(Vsx.Elements.sensors.ToString());
            textSensorsElement.SetAttribute(Vsx.Attributes.type.ToString(), sensorType);
            vsxElement.AppendChild(textSensorsElement);

            XmlElement versionsTextElement = xmdDocument.CreateElement(Vsx.Elements.versions.ToString());
            versionsTextElement.SetAttribute(Vsx.Attributes.version.ToString(), settingsVersion.ToString());
            textSensorsElement.AppendChild(versionsTextElement);

            XmlElement configurationTextElement = xmdDocument.CreateElement(Vsx.Elements.configuration.ToString());
            configurationTextElement.SetAttribute(Vsx.Attributes.id.ToString(), configId);
            configurationTextElement.SetAttribute(Vsx.Attributes.version.ToString(), configVersion.ToString());
            versionsTextElement.AppendChild(configurationTextElement);


            XmlElement paramterElement = xmdDocument.CreateElement(Vsx.Elements.parameter.ToString());
            paramterElement.SetAttribute(Vsx.Attributes.id.ToString(), parameterId);
            paramterElement.SetAttribute(Vsx.Attributes.value.ToString(), newValue);
            configurationTextElement.AppendChild(paramterElement);

            xmdDocument.AppendChild(vsxElement);
            this.sendXmlCommand(xmdDocument.InnerXml);
        }

        /// <summary>
        /// Get the a specific parameter to the sensor.
        /// </summary>
        /// <param name="sensorType">Sensor type name</param>
        /// <param name="configId">Config id</param>
        /// <param name="parameterId">Parameter Id</param>
        public void GetSpecificParameter(string sensorType, uint settingsVersion, uint version, string configId, string parameterId)
        {
            XmlDocument xmdDocument = new XmlDocument();

            XmlElement vsxElement = xmdDocument.CreateElement(Vsx.Elements.vsx.ToString());
            // Same path as SetSpecificParameter, but getSingle with no value attribute.
            vsxElement.SetAttribute(Vsx.FunctionAttributes.function.ToString(), Vsx.Modifiers.getSingle.ToString());
            vsxElement.SetAttribute(Vsx.FunctionAttributes.target.ToString(), Vsx.ConstantValues.SEN.ToString());
            vsxElement.SetAttribute(Vsx.FunctionAttributes.source.ToString(), Vsx.ConstantValues.CMD.ToString());

            XmlElement textSensorsElement = xmdDocument.CreateElement(Vsx.Elements.sensors.ToString());
            textSensorsElement.SetAttribute(Vsx.Attributes.type.ToString(), sensorType);
            vsxElement.AppendChild(textSensorsElement);

            XmlElement versionsTextElement = xmdDocument.CreateElement(Vsx.Elements.versions.ToString());
            versionsTextElement.SetAttribute(Vsx.Attributes.version.ToString(), settingsVersion.ToString());
            textSensorsElement.AppendChild(versionsTextElement);

            XmlElement configurationTextElement = xmdDocument.CreateElement(Vsx.Elements.configuration.ToString());
            configurationTextElement.SetAttribute(Vsx.Attributes.id.ToString(), configId);
            configurationTextElement.SetAttribute(Vsx.Attributes.version.ToString(), version.ToString());
            versionsTextElement.AppendChild(configurationTextElement);


            XmlElement paramterElement = xmdDocument.CreateElement(Vsx.Elements.parameter.ToString());
            paramterElement.SetAttribute(Vsx.Attributes.id.ToString(), parameterId);
            configurationTextElement.AppendChild(paramterElement);

            xmdDocument.AppendChild(vsxElement);
            this.sendXmlCommand(xmdDocument.InnerXml);
        }


        /// <summary>
        /// Check if the current shapes contains a specific shape (Only test shapes)
        /// </summary>
        /// <param name="frameCounter">Frame counter</param>
        /// <param name="idString">Id String</param>
        /// <param name="result">Found string</param>
        /// <returns>True is found</returns>
        public bool GetSpecificShapeString(ushort frameCounter, string idString, out string result)
        {
            // Stays empty when no shape matches.
            result = string.Empty;
            IList<ElementShapeBase> shapes = this.GetShapes(frameCounter);

            foreach (ElementShapeBase element in shapes)
            {
                // The first shape that matches both the id and the string type wins. Later
                // duplicates with the same id are ignored.
                if (element.Id == idString && element.Type == Vsx.ParameterTypes.stringValue)
                {
                    result = (element as ElementShapeText).Text;
                    //Found.
                    return true;
                }
            }

            //Not Found.
            return false;
        }

        /// <summary>
        /// Check if the result parameter exist and gets its string value.
        /// </summary>
        /// <param name="frameCounter">Frame counter</param>
        /// <param name="configId">Config id</param>
        /// <param name="parameterString">Parameter string</param>
        /// <param name="result">Found result</param>
        /// <returns>True is found</returns>
        public bool GetSpecificResultString(ushort frameCounter, string configId, string parameterString, out string result)
        {
            result = this.GetResultParameter(frameCounter, configId, parameterString);

            // An empty value counts as "not found", so a parameter whose value is really empty
            // returns false.
            if (result != string.Empty)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Request the current sensor state.
        /// </summary>
        public void getSensorState()
        {
            if (this._vsxClient != null)
            {
                this._vsxClient.GetSensorState(new byte[2]);
            }
        }

        #endregion


        #region Internal processing methods

        /// <summary>
        /// This method is an internal callback method for the vsx client. 
        /// Call this method when subscribing to VSX client events.
        /// </summary>
        protected override void Client_xmlDataReceived(LORVINOR.Foundation.Communication.Vsx.Device.VsxDataReceivedEvent data)
        {
            if (data.Message is VsxXmlMessage)
            {

                string xmlMessage = (data.Message as VsxXmlMessage).Xml;

                try
                {
                    // An empty payload is ignored silently and raises no INVALID_DATA_RECEIVED.
                    if (xmlMessage == string.Empty)
                    {
                        return;
                    }

                    XmlParser parser = new XmlParser();

                    XmlDocument xmdDocument = new XmlDocument();
                    xmdDocument.LoadXml(xmlMessage);

                    XmlElement rootElement = xmdDocument.DocumentElement;

                    // A document whose root is not vsx is dropped here without an error event and
                    // is not passed to the base class.
                    if (rootElement.Name == Vsx.Elements.vsx.ToString())
                    {
                        // Stays none if the function attribute is missing or unknown and the
                        // conversion throws. The message then falls to the default case and is
                        // passed to the base class.
                        Vsx.Modifiers modifier = Vsx.Modifiers.none;
                        try
                        {
                            modifier = Vsx.GetEnumFromString<Vsx.Modifiers>(rootElement.GetAttribute(Vsx.FunctionAttributes.function.ToString()));
                        }
                        catch
                        {
                        	
                        }

                        switch (modifier)
                        {
                            case Vsx.Modifiers.accept:
                                if (this.AcceptDataReceived != null)
                                {
                                    this.AcceptDataReceived();
                                }
                                break;
                            case Vsx.Modifiers.report:
                                // A report is used only when its first child is testSystem and
                                // someone is subscribed. Any other report is dropped, not passed
                                // to the base class.
                                if (rootElement.ChildNodes.Count > 0 && rootElement.ChildNodes[0].Name == Vsx.Elements.testSystem.ToString() && this.TestSystemDataReceived != null)
                                {
                                    // GetAttribute returns an empty string for a missing
                                    // attribute, so the handler receives "" rather than null for
                                    // cmd, outputValue or state.
                                    XmlElement testSystemNode = rootElement.ChildNodes[0] as XmlElement;
                                    String command = testSystemNode.GetAttribute(Vsx.Attributes.cmd.ToString());
                                    String outputValue = testSystemNode.GetAttribute(Vsx.Attributes.outputValue.ToString());
                                    String status = testSystemNode.GetAttribute(Vsx.Attributes.state.ToString());
                                    this.TestSystemDataReceived(command, outputValue, status);
                                }
                                break;
                            case Vsx.Modifiers.get:
                                // LoadXml does not keep insignificant whitespace by default, so
                                // indentation cannot become ChildNodes[0]. A get reply without a
                                // leading version element is dropped.
                                if (rootElement.ChildNodes.Count > 0 && rootElement.ChildNodes[0].Name == Vsx.Elements.version.ToString())
                                {
                                    loadVersionSettings(rootElement.ChildNodes[0]);
                                }
                                break;
                            default:
                                base.Client_xmlDataReceived(data);
                                break;
                        }
                    }
                }
                catch (Exception exp)
                {
                    // Event handlers and the base-class call run inside this try. An exception
                    // thrown by a subscriber is therefore also reported as INVALID_DATA_RECEIVED.
                    this.InternalErrorEvent(ErrorTypes.INVALID_DATA_RECEIVED, exp.Message);
                }
            }
            else if (data.Message is VsxStatusMessage)
            {
                VsxStatusMessage statusMessge = (data.Message as VsxStatusMessage);
                XmlDocument xmdDocument = new XmlDocument();

                try
                {
                    // Parsed only to check that the status is well-formed XML. The parsed document
                    // is discarded and subscribers get the raw string.
                    xmdDocument.LoadXml(statusMessge.Status);
                }
                catch (Exception exp)
                {
                    this.InternalErrorEvent(ErrorTypes.INVALID_DATA_RECEIVED, exp.Message);
                    // A malformed status raises an error event and no XmlStatusDataReceived.
                    return;
                }

                if (this.XmlStatusDataReceived != null)
                {
                    this.XmlStatusDataReceived(statusMessge.Status);
                }
            }
            else
            {
                base.Client_xmlDataReceived(data);
            }
        }

        /// <summary>
        /// Used to load version settings. Is called when getting the VSX version
        /// </summary>
        /// <param name="versionNode"> XmlNode</param>
        protected void loadVersionSettings(XmlNode versionNode)
        {
            float xmlVersion = 1.0f;

            XmlNode node = versionNode.Attributes.GetNamedItem(Vsx.Attributes.version.ToString());

            if (node != null)
            {
                // On a parse failure TryParse sets xmlVersion to 0, not to the 1.0 default. The
                // default applies only when the version attribute is absent.
                float.TryParse(node.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out xmlVersion);
            }

            // Stored before the version check, so the sensor's version is kept even when the check
            // fails.
            Vsx.SensorXmlVersion = xmlVersion;

            // Newer sensor protocol: raises OLD_DLL_VERSION and returns before the feature list is
            // built, so FeaturesReceived is not raised for that reply.
            if (Vsx.VcVsxVersion < Vsx.SensorVsxVersion || Vsx.VcXmlVersion < Vsx.SensorXmlVersion)
            {
                this.InternalErrorEvent(ErrorTypes.OLD_DLL_VERSION, string.Empty);
                return;
            }


            List<string> features = new List<string>();

            foreach (XmlNode node2 in versionNode.ChildNodes)
            {
                if (node2.Name == Vsx.Elements.feature.ToString())
                {
                    String featureName = string.Empty;
                    String featureStatus = string.Empty;

                    // node is reused for each attribute lookup and is reset for every feature
                    // element, so values from one feature never carry into the next.
                    node = node2.Attributes.GetNamedItem(Vsx.Attributes.id.ToString());
                    if (node != null)
                    {
                        featureName = node.Value;
                    }
                    node = node2.Attributes.GetNamedItem(Vsx.Attributes.status.ToString());
                    if (node != null)
                    {
                        featureStatus = node.Value;
                    }

                    // A feature is reported only when it has both an id and a status, and that
                    // status is not the literal "NNNNN". The list therefore holds only feature
                    // names, never their status values.
                    if (featureName != string.Empty && featureStatus != string.Empty && featureStatus != "NNNNN")
                    {
                        features.Add(featureName);
                    }

                }
            }

            // Raised even when the list is empty, so subscribers always get a call for a
            // compatible version reply.
            if (this.FeaturesReceived != null)
            {
                this.FeaturesReceived(features);
            }

        }

        #endregion
    }
}
