using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

using LORVINOR.Foundation.Communication.Vsx;
using LORVINOR.Foundation.Communication.Vsx.Message;
using LORVINOR.Foundation.Communication.Vsx.Transport;
using LORVINOR.Foundation.Communication.Vsx.Device;
using LORVINOR.Foundation.Protocol.Xml;
using LORVINOR.Types;
using System.Reflection;
using System.Xml.Schema;

namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// Class containing the vc specific methods for the sensor
    /// </summary>
    public class PFVsxFactoryVC : PFVsxFactory
    {
        #region Definition of Events

        /// <summary>
        /// Event called when the log from the sensor can be handled
        /// </summary>
        public event GetLogReceivedEventHandler GetLogReceived;

        /// <summary>
        /// Event called when a single data parameter can be handled
        /// </summary>
        public event GetSingleDataReceivedEventHandler GetSingleDataReceived;

        /// <summary>
        /// Event called when a configuration can be handled
        /// </summary>
        public event GetConfigDataReceivedEventHandler GetConfigDataReceived;

        /// <summary>
        /// Event called when all parameter data can be handled
        /// </summary>
        public event GetAllDataReceivedEventHandler GetAllDataReceived;

        /// <summary>
        /// Event called when collected result data can be handled
        /// </summary>
        public event ResultDataReceivedEventHandler ResultDataReceived;

        /// <summary>
        /// Event called when XML data is received or transmitted
        /// </summary>
        public event XmlDataTransmitEventHandler XmlDataTransmit;
        
        /// <summary>
        /// Event called when image data can be handled
        /// </summary>
        public event ImageDataRegionReceivedEventHandler ImageDataRegionReceived;

        /// <summary>
        /// Event called when image data can be handled
        /// </summary>
        public event ImageDataReceivedEventHandler ImageDataReceived;

        /// <summary>
        /// Event called when firmware version data can be handled
        /// </summary>
        public event VersionReceivedEventHandler VersionReceived;

        /// <summary>
        /// Event called when log data is received
        /// </summary>
        public event XmlLogDataReceivedEventHandler XmlLogDataReceived;

        /// <summary>
        /// Event called when XML draw data can be handled
        /// </summary>
        public event XmlDrawDataReceivedEventHandler XmlDrawDataReceived;

        /// <summary>
        /// Event called when XML status data can be handled
        /// </summary>
        public event XmlStatusDataReceivedEventHandler XmlStatusDataReceived;

        /// <summary>
        /// Event called when XML position data can be handled
        /// </summary>
        public event PositionDataReceivedEventHandler PositionDataReceived;

        /// <summary>
        /// Event called when invalid VSX data can be handled
        /// </summary>
        public event InvalidVsxDataReceivedEventHandler InvalidVsxDataReceived;
        /// <summary>
        /// Event called when recieving a start of data transmission
        /// </summary>
        public event DataBeginReceivedEventHandler DataBeginReceived;
        /// <summary>
        /// Event called when the progress of the data transmission has been changed
        /// </summary>
        public event DataProgressReceivedEventHandler DataProgressReceived;
        /// <summary>
        /// Event called when the end of the data transmission has been reached
        /// </summary>
        public event DataEndReceivedEventHandler DataEndReceived;

        /// <summary>
        /// Event called when the sent data is accepted by the sensor
        /// </summary>
        public event AcceptDataReceivedEventHandler AcceptDataReceived;
        /// <summary>
        /// Event called when debug data can be handled
        /// </summary>
        public event DebugDataReceivedEventHandler DebugDataReceived;

        #endregion

        /// <summary>
        /// Shared schema set built once in the constructor; ValidateXmlData adds these schemas to
        /// each incoming document, so every validation uses whatever loaded here.
        /// </summary>
        XmlReaderSettings settings = new XmlReaderSettings();

        #region Construction

        /// <summary>
        /// Constructor for the VC factory
        /// </summary>
        public PFVsxFactoryVC()
            : base()
        {
            // Load the schema files
            try
            {
                // Every manifest resource in this assembly is read as an XSD, so any resource
                // added to the assembly must be a valid schema or loading stops at it.
                Assembly assembly = Assembly.GetExecutingAssembly();
				string[] names = assembly.GetManifestResourceNames();
				foreach(string name in names)
				{
                    using (Stream stream = assembly.GetManifestResourceStream(name))
                    {
                        using (XmlReader xmlXsdReader = XmlReader.Create(stream))
                        {
                            // A null target namespace lets each schema supply its own
                            // targetNamespace.
                            settings.Schemas.Add(null, xmlXsdReader);
                        }
                    }
				}
			}
			catch
			{
			}
            // The exception from a failing resource is swallowed, so the factory still builds with
            // only the schemas added before the failure, and validation then runs against that
            // partial set.
            settings.ValidationType = ValidationType.Schema;
            // Validation problems reach callers only through InvalidVsxDataReceived; they do not
            // throw.
            settings.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(settings_ValidationEventHandler);
        }
        #endregion

        #region Public properties

        /// <summary>
        /// Gets the firmware version number when connected
        /// </summary>
        public string FirmwareVersion
        {
            get
            {
                return _firmwareVersion;
            }
        }

        /// <summary>
        /// Gets the main firmware version number of the sensor
        /// </summary>
        public float MainFirmwareVersion
        {
            get
            {
                string firmwareVersion = _firmwareVersion;
                
                // Only the first two dot-separated parts count, so "2.13.7" gives 2.13 and "3"
                // gives 3.
                string[] spl = firmwareVersion.Split(new char[] { '.' });
                string ver = "0";
                float converted = 0;
                if ( spl.Length == 1)
                {
                    ver = spl[0];
                }
                else if ( spl.Length > 1 )
                {
                    // Joining "2" and "13" gives "2.13", which parses as 2.13; a version with a
                    // minor part of "1" and one of "10" both compare as floats, so 2.1 and 2.10
                    // are the same value.
                    ver = spl[0] + "." + spl[1];
                }

                try
                {
                    // The en-us culture makes '.' the decimal separator whatever the machine
                    // culture is; an unparsable string leaves the result at 0.
                    converted = float.Parse(ver, CultureInfo.CreateSpecificCulture("en-us"));
                }
                catch { };
                
                return converted;
            }
        }

        /// <summary>
        /// Gets the Mac address of the sensor
        /// </summary>
        public string MacAddress
        {
            get
            {
                return _macAddress;
            }
        }
        #endregion

        #region Device connection methods

        /// <summary>
        /// Starts the connection with the sensor
        /// </summary>
        /// <returns>flag to set when connected</returns>
        public bool StartConnection()
        {
            // Transfer progress handlers are attached only after a successful Connect; each
            // further call adds another copy, so each begin, progress and end event is raised once
            // more per call.
            bool succeeded = Connect();
            if (succeeded)
            {
                _vsxClient.vsxBeginDataReceived +=
                    new StreamTransport.VsxDataBeginReceivedEventHandler(_vsxClient_vsxBeginDataReceived);
                _vsxClient.vsxProgressDataReceived +=
                    new StreamTransport.VsxDataProgressReceivedEventHandler(_vsxClient_vsxProgressDataReceived);
                _vsxClient.vsxEndDataReceived +=
                    new StreamTransport.VsxDataEndReceivedEventHandler(_vsxClient_vsxEndDataReceived);
            }
            return succeeded;
        }
        
        /// <summary>
        /// Function that can be used for storing the loaded settings of the sensor to a file
        /// </summary>
        /// <param name="filename">File name for the restricted settings</param>
        /// <param name="userLevel">Level to restrict</param>
        public void SaveSettingsRestrictedToFile(string filename, int userLevel)
        {
            SaveSettingsRestrictedToFile(filename, userLevel, false);
        }

        /// <summary>
        /// Function that can be used for storing the loaded settings of the sensor to a file
        /// </summary>
        /// <param name="filename">File name for the restricted settings</param>
        /// <param name="userLevel">Level to restrict</param>
        public void SaveSettingsRestrictedToFile(string filename, int userLevel, bool appendToFile)
        {
            // These fields are read later when the GetData reply arrives in loadXmlSettings, which
            // writes the file and then resets them; the save happens asynchronously, not in this
            // call.
            _filename = filename;
            _currentUserLevel = userLevel;
            _appendToFile = appendToFile;
            GetAllParametersFromSensor();
        }

        /// <summary>
        /// Function that can be used for requesting the parameterdata of a certain paramterset
        /// </summary>
        /// <param name="filename">File name of the paramterset</param>
        /// <param name="index">Index of the paramterset</param>
        public void SaveParametersetToFile(string filename, int index)
        {
            // Only records the target; the file is written when a raw data message arrives. A name
            // ending in "_pfs" is written as a plain file, "_pfa" as a zip archive entry; any
            // other ending is never written.
            _paramSetName = filename;
            _paramSetIndex = index;
        }

        #endregion

        #region Event methods
        /// <summary>
        /// Event called from the devicecommunication to notify that 
        /// a new xml block is sent or received form the sensor
        /// </summary>
        /// <param name="dataType">Type of data being sent or received</param>
        private void _vsxClient_vsxBeginDataReceived(string dataType)
        {
            if (DataBeginReceived != null)
            {
                // Only the exact string "image" is reported as image loading; every other data
                // type counts as file loading.
                if (dataType == "image")
                {
                    DataBeginReceived(StatusDataType.LoadImageData);
                }
                else
                {
                    DataBeginReceived(StatusDataType.LoadFileData);
                }
            }
        }

        /// <summary>
        /// Event that gets called when the communication has progressed
        /// </summary>
        /// <param name="dataType">Type of the data being progressed</param>
        /// <param name="currentSize">Amount of bytes send or received</param>
        /// <param name="completeSize">Amount of bytes that needs to send or receive</param>
        private void _vsxClient_vsxProgressDataReceived(Int16 dataType, int currentSize, int completeSize)
        {
            if (DataProgressReceived != null)
            {
                DataProgressReceived(dataType, currentSize, completeSize);
            }
        }

        /// <summary>
        /// Called when the communication has finished
        /// </summary>
        private void _vsxClient_vsxEndDataReceived()
        {
            if (DataEndReceived != null)
            {
                DataEndReceived();
            }
        }

        #endregion

        /// <summary>
        /// Property to enable keep alive
        /// </summary>
        public bool UseKeepAlive
        {
            set
            {
                if (_vsxClient != null)
                {
                    if (_vsxClient is VsxEthernetClient)
                    {
                        (_vsxClient as VsxEthernetClient).RunKeepAlive = value;
                    }
                }
            }
        }
        #region Public methods

        #region Firmware update methods
                
        /// <summary>
        /// Updates the sensors firmware with the firmware file located at the filename path
        /// This is the firmware common uppdate
        /// </summary>
        /// <param name="fileName">Path to the firmware file</param>
        public void sendFirmwareupdateCommon(string fileName)
        {
            _vsxClient.SendFirmwareCommon(fileName);
        }

        /// <summary>
        /// Updates the sensors firmware with the firmware file located at the filename path
        /// This is the firmware dsp uppdate
        /// </summary>
        /// <param name="fileName">Path to the firmware file</param>
        public void sendFirmwareupdateDsp(string fileName)
        {
            _vsxClient.SendFirmwareDsp(fileName);
        }

        /// <summary>
        /// Updates the sensors firmware with the firmware file located at the filename path
        /// </summary>
        /// <param name="fileName">Path to the firmware file</param>
        public void sendFirmwareupdate(string fileName)
        {
            _vsxClient.SendFirmwareupdate(fileName);
        }
        #endregion

        #region Sensor state and communication
        /// <summary>
        /// Get the state of the sensor, might fail when the sensor is doing something else
        /// </summary>
        public void getSensorState()
        {
            VsxDevice device = _vsxClient;
            device.GetSensorState(new byte[2]);
        }
        #endregion

        #region Log and version methods

        /// <summary>
        /// Retrive the log message as XML
        /// </summary>
        public void sendGetLogMessage()
        {
            // Sensors with an XML version above 1.0 are asked for their state; the reply comes
            // back as GetState and is raised through GetLogReceived.
            if (Vsx.SensorXmlVersion > 1.0f)
            {
                // if newer format use xml
                XmlDocument xd = new XmlDocument();
                XmlElement function = xd.CreateElement(Vsx.Elements.function.ToString());
                function.SetAttribute(Vsx.FunctionAttributes.modifier.ToString(), Vsx.Modifiers.GetState.ToString());
                xd.AppendChild(function);
                _vsxClient.SendXmlCommand(xd.InnerXml);
            }
            else
            {
                // if older sensor use old method
                if (GetLogReceived != null)
                {
                    // Older sensors get no request; handlers receive 0 straight away.
                    GetLogReceived(0);
                }
            }
        }

        /// <summary>
        /// Set the value of the log level directly, use this for analog sensors only
        /// </summary>
        /// <param name="messageValue">Value for the loglevel</param>
        public void sendLogMessageValue(int messageValue)
        {
            SetLogMessageValue(messageValue);
        }

        /// <summary>
        /// Retrieve the configuration data with the values as XML
        /// </summary>
        /// <param name="settingsVersion">Version of the settings used in the value</param>
        /// <param name="configVersion">Version of the configuration to use</param>
        /// <param name="configId">Id of the configuration to use</param>
        public void sendGetConfigData(string settingsVersion, string configVersion, string configId)
        {
            XmlDocument xd = new XmlDocument();

            XmlElement function = xd.CreateElement(Vsx.Elements.function.ToString());
            function.SetAttribute(Vsx.FunctionAttributes.modifier.ToString(), Vsx.Modifiers.RetrieveData.ToString());
            function.SetAttribute(Vsx.FunctionAttributes.param_type.ToString(), Vsx.ConstantValues.single.ToString());
            // The missingdata data type marks this as a request; the sensor fills in the values in
            // its RetrieveData reply.
            function.SetAttribute(Vsx.FunctionAttributes.data_type.ToString(), Vsx.ConstantValues.missingdata.ToString());

            XmlElement sensor = xd.CreateElement(Vsx.Elements.sensor.ToString());
            // _sensorType is taken from the last sensor reply, so it is empty until one has been
            // received.
            sensor.SetAttribute(Vsx.Attributes.type.ToString(), _sensorType);

            XmlElement sysSettings = xd.CreateElement(Vsx.Elements.system_settings.ToString());
            sysSettings.SetAttribute(Vsx.Attributes.version.ToString(), settingsVersion);

            XmlElement configuration = xd.CreateElement(Vsx.Elements.configuration.ToString());
            configuration.SetAttribute(Vsx.Attributes.id.ToString(), configId);
            configuration.SetAttribute(Vsx.Attributes.version.ToString(), configVersion);

            sysSettings.AppendChild(configuration);
            sensor.AppendChild(sysSettings);
            function.AppendChild(sensor);

            xd.AppendChild(function);

            sendXmlCommand(xd.InnerXml);

        }

        /// <summary>
        /// Retrieve the version and sensor name from the sensor
        /// </summary>
        public void GetSensorVersion()
        {
            XmlDocument xd = new XmlDocument();

            XmlElement function = xd.CreateElement(Vsx.Elements.function.ToString());
            function.SetAttribute(Vsx.FunctionAttributes.modifier.ToString(), Vsx.Modifiers.GetVersion.ToString());

            xd.AppendChild(function);

            sendXmlCommand(xd.InnerXml);            
        }

        /// <summary>
        /// Sets a single parameter in the sensor
        /// </summary>
        /// <param name="settingsVersion">The version of the current settings</param>
        /// <param name="configurationVersion">The version of the current configuration</param>
        /// <param name="configurationId">The id of the current configuration</param>
        /// <param name="parameterId">The id of the parameter to change</param>
        /// <param name="value">The new value for the parameter</param>
        public void setSingleData(string settingsVersion, string configurationVersion, string configurationId, string parameterId, string value)
        {
            base.setSingleData(settingsVersion, configurationVersion, configurationId, parameterId, value);
        }

            
        /// <summary>
        /// Transform a xml file with data to the sensor and force loading on the sensor if the sensor is not connected
        /// </summary>
        /// <param name="filename">The full path to the xml file location</param>
        public override bool SetAllParameters(string filename)
        {
            return SetAllParameters(filename, 0);
        }
        
        /// <summary>
        /// Transform a xml file with data to the sensor and specify where the xml needs to be loaded from
        /// </summary>
        /// <param name="filename">The full path to the xml file location</param>
        /// <param name="loadFrom">Where to load the settings from, 2 == current, 3 == default</param>
        public override bool SetAllParameters(string filename, long loadFrom)
        {
            // The base call loads the file into _xd; the rest of this method relies on that
            // document.
            bool retVal = base.SetAllParameters(filename, loadFrom);
            if (retVal)
            {
                if (_xd != null)
                {
                    if (Connected)
                    {
                        // The parameter_restriction block is stripped before sending, so only
                        // settings go to the sensor.
                        XmlNode parameterRestrictionData = _xd.DocumentElement.SelectSingleNode("descendant::" + Vsx.Elements.parameter_restriction.ToString());
                        if (parameterRestrictionData != null)
                        {
                            parameterRestrictionData.ParentNode.RemoveChild(parameterRestrictionData);
                        }

                        // Over Ethernet, parameters the file's user level may not write are
                        // removed before sending.
                        if (TheSensor.Instance.CurrentProtocolType == TheSensor.ProtocolType.Ethernet)
                        {
                            XmlElement xe = _xd.DocumentElement.SelectSingleNode("descendant::" + Vsx.Elements.sensor.ToString()) as XmlElement;
                            // A missing user_level_write on the sensor element counts as level
                            // "4", the last position in the five-character rights string.
                            string userLevel = xe.GetAttribute(Vsx.Attributes.user_level_write.ToString()) == string.Empty ? "4" : xe.GetAttribute(Vsx.Attributes.user_level_write.ToString());

                            XmlNodeList xParameter = _xd.DocumentElement.SelectNodes("descendant::" + Vsx.Elements.parameter.ToString());
                            foreach (XmlNode node in xParameter)
                            {
                                string restriction = (node as XmlElement).GetAttribute(Vsx.Attributes.user_level_write.ToString());
                                if (!CheckUserLevel(restriction, userLevel))
                                {
                                    // Removing during the foreach is possible because SelectNodes
                                    // returns a snapshot list rather than a live child collection.
                                    node.ParentNode.RemoveChild(node);
                                }
                            }

                            XmlNodeList xConfigs = _xd.DocumentElement.SelectNodes("descendant::" + Vsx.Elements.configuration.ToString());
                            foreach (XmlNode node in xConfigs)
                            {
                                // Configurations left without any parameters are dropped so no
                                // empty configuration is sent.
                                if (node.ChildNodes.Count == 0)
                                {
                                    node.ParentNode.RemoveChild(node);
                                }
                            }
                        }

                        sendXmlCommand(_xd.InnerXml);
                    }
                    else if ((_xd.FirstChild != null) && (_xd.FirstChild.Name == Vsx.Elements.function.ToString()))
                    {                       
                        // When not connected, the file is rewritten as a GetData/AllParams reply
                        // and fed to the local parser, so the same events fire as if the sensor
                        // had sent it.
                        try
                        {
                            XmlElement function = _xd.FirstChild as XmlElement;
                            function.SetAttribute(Vsx.FunctionAttributes.modifier.ToString(), Vsx.Modifiers.GetData.ToString());
                            function.SetAttribute(Vsx.FunctionAttributes.param_type.ToString(), Vsx.Modifiers.AllParams.ToString());
                            function.RemoveAttribute(Vsx.FunctionAttributes.data_type.ToString());

                            if(!loadXmlSettings(_xd.InnerXml))
                            {
                                InternalErrorEvent(ErrorTypes.LOAD_FILE_ERROR, "file is not suitable for offline loading.");
                            }
                        }
                        catch (Exception)
                        {
                            // A failure here returns false, but _xd is not cleared on this path.
                            return false;
                        }
                    }
                }
            }

            // The loaded document is released after every other path so a later call cannot send
            // stale data.
            _xd = null;
            return retVal;
        }

        /// <summary>
        /// Transform a xml file with data to the sensor and specify where the xml needs to be loaded from
        /// </summary>
        /// <param name="fileName">The full path to the xml file location</param>
        /// <param name="index">The zero based index of the parameterset to load</param>
        /// <param name="unzip">Flag indicating that the parameterset is read from an archive</param>
        public bool SetMultiprofileSet(string fileName, int index, bool unzip)
        {
            try
            {
                // Index 32 marks the last set; a later AllParams reply then triggers a full
                // refresh from the sensor.
                _refreshData = ( index == 32 );

                byte[] data = null;
                if (unzip)
                {
                    using (ZipArchive archive = ZipArchive.OpenOnFile(fileName))
                    {
                        // Sets are stored inside the archive as Set00.pfs, Set01.pfs and so on,
                        // two digits wide.
                        ZipArchive.ZipFileInfo zFile = archive.GetFile(string.Format("Set{0:00}.pfs", index));
                        Stream fs = zFile.GetStream(FileMode.Open, FileAccess.Read);
                        data = new byte[fs.Length];
                        int bytesRead = 0;
                        // Stream.Read may return fewer bytes than asked, so reading loops until
                        // the whole entry is in the buffer.
                        while (bytesRead < fs.Length)
                        {
                            bytesRead += fs.Read(data, bytesRead, Convert.ToInt32(fs.Length) - bytesRead);
                        }
                    }
                }
                else
                {
                    data = System.IO.File.ReadAllBytes(fileName);
                }
            
                // Two prefix bytes go before the set data: 0, then the set index, truncated to one
                // byte. For index 5 and 100 data bytes the payload is 102 bytes, starting 00 05.
                byte[] setdata = new byte[data.Length + 2];
                setdata[0] = 0;
                setdata[1] = (byte)index;
                Array.Copy(data, 0, setdata, 2, data.Length);

                // The payload is sent as one base64 value of a single parameter.
                setSingleData("1", "1", "Multiprofile", "0xFB0001", Convert.ToBase64String(setdata));
            }
            catch (Exception)
            {
                InternalErrorEvent(ErrorTypes.LOAD_FILE_ERROR, "file is not suitable for loading.");
                return false;
            }
            return true;
        }        

        /// <summary>
        /// Gets a single specific parameter from the sensor
        /// </summary>
        /// <param name="version">Version number of the configuration parameters</param>
        /// <param name="configId">Configurationname</param>
        /// <param name="parameterId">The id of the parameter to get</param>
        public override void GetSpecificSingleParameter(ushort version, string configId, string parameterId)
        {
            GetSpecificSingleParameter(version, configId, parameterId, string.Empty);
        }

        /// <summary>
        /// Gets a single specific parameter from the sensor
        /// </summary>
        /// <param name="version">Version number of the configuration parameters</param>
        /// <param name="configId">Configurationname</param>
        /// <param name="parameterId">The id of the parameter to get</param>
        /// <param name="subParameterId">The id of the subparameter to get or empty string for no subparameter</param>
        public void GetSpecificSingleParameter(ushort version, string configId, string parameterId, string subParameterId)
        {
            XmlDocument xd = new XmlDocument();

            XmlElement function = xd.CreateElement(Vsx.Elements.function.ToString());
            function.SetAttribute(Vsx.FunctionAttributes.modifier.ToString(), Vsx.Modifiers.SingleParam.ToString());
            function.SetAttribute(Vsx.FunctionAttributes.param_type.ToString(), Vsx.ConstantValues.single.ToString());
            function.SetAttribute(Vsx.FunctionAttributes.data_type.ToString(), Vsx.ConstantValues.missingdata.ToString());

            XmlElement sensor = xd.CreateElement(Vsx.Elements.sensor.ToString());
            sensor.SetAttribute(Vsx.Attributes.type.ToString(), _sensorType);

            XmlElement sysSettings = xd.CreateElement(Vsx.Elements.system_settings.ToString());
            sysSettings.SetAttribute(Vsx.Attributes.version.ToString(), "1");

            XmlElement configuration = xd.CreateElement(Vsx.Elements.configuration.ToString());
            configuration.SetAttribute(Vsx.Attributes.id.ToString(), configId);
            configuration.SetAttribute(Vsx.Attributes.version.ToString(), version.ToString());

            XmlElement vscparameter = xd.CreateElement(Vsx.Elements.parameter.ToString());
            vscparameter.SetAttribute(Vsx.Attributes.id.ToString(), parameterId);
            // The sub_id attribute is written only for a non-empty sub parameter id.
            if (subParameterId != string.Empty)
            {
                vscparameter.SetAttribute(Vsx.Attributes.sub_id.ToString(), subParameterId);
            }

            configuration.AppendChild(vscparameter);

            sysSettings.AppendChild(configuration);
            sensor.AppendChild(sysSettings);
            function.AppendChild(sensor);

            xd.AppendChild(function);

            sendXmlCommand(xd.InnerXml);
        }


        /// <summary>
        /// Save the parameters to a XML file
        /// </summary>
        /// <param name="doc">XmlDocument to save</param>
        /// <param name="fileName">File to save to</param>
        /// <param name="userLevel">The maxium access level </param>
        public void SaveDocToFile(XmlDocument doc, string fileName, int userLevel)
        {
            _filename = fileName;
            _currentUserLevel = userLevel;

            SaveFileData(doc);

            // Resetting right after the save keeps a later GetData reply from being written to
            // this file too; 2 is the same default user level used after a sensor download.
            _filename = string.Empty;
            _currentUserLevel = 2;
        }

        /// <summary>
        /// Get the version of the sensor with the old method
        /// </summary>
        public void sendGetVersionMessage()
        {
            XmlDocument xd = new XmlDocument();

            XmlElement function = xd.CreateElement(Vsx.Elements.function.ToString());
            function.SetAttribute(Vsx.FunctionAttributes.modifier.ToString(), Vsx.Modifiers.GetVersion.ToString());
            xd.AppendChild(function);

            sendXmlCommand(xd.InnerXml);
        }

        /// <summary>
        /// Restarts the network at a specific sensor using the udp protocol
        /// </summary>
        /// <param name="macAddress"> The mac address of the sensor to restart network</param>
        public void RestartNetworkUdp(string macAddress)
        {
            XmlDocument xd = new XmlDocument();

            XmlElement function = xd.CreateElement(Vsx.Elements.function.ToString());

            function.SetAttribute(Vsx.FunctionAttributes.modifier.ToString(), Vsx.Modifiers.RestartNetwork.ToString());

            XmlElement network = xd.CreateElement(Vsx.Elements.network.ToString());

            network.SetAttribute(Vsx.Attributes.mac_address.ToString(), macAddress);

            function.AppendChild(network);

            xd.AppendChild(function);

            // A separate UDP client is used, so this works without an open connection to the
            // sensor.
            VsxDevice udpCommunication = ClientFactory.CreateUdpClient();

            (udpCommunication as VsxUdpClient).SendUdpCommand(xd.InnerXml, 1);

            udpCommunication.Disconnect();
        }

        /// <summary>
        /// Load a file and transmit the contents with the VSX transparent protocol
        /// </summary>
        /// <param name="xmlFilePath">Full path to the file to send</param>
        public override void SendVsxFile(string xmlFilePath)
        {
            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(xmlFilePath);
                // With no resolver, external entities and DTDs in the file are not fetched.
                reader.XmlResolver = null;
                XmlDocument xd = new XmlDocument();
                xd.Load(reader);

                if (_vsxClient != null)
                {
                    // The document is sent as loaded, without the user level filtering
                    // SetAllParameters applies.
                    _vsxClient.SendXmlCommand(xd.InnerXml);
                    XmlDataTransmitEvent(xd.InnerXml, false);
                }
            }
            catch (Exception ex)
            {
                InternalErrorEvent(ErrorTypes.LOAD_FILE_ERROR, ex.Message);
            }

            // Closing happens after the catch, so the reader is closed on both success and load
            // failure.
            if (reader != null)
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Loads the content of the file to an internal data buffer or, if it contains sensorfunction data, loads the parameter settings in the sensor
        /// Use this method to load XmlDocuments previously stored with vsxFactory
        /// </summary>
        /// <param name="xmlFilePath">The path of the file to load</param>
        public void LoadVsxFile(string xmlFilePath)
        {
            StreamReader streamReader = null;
            try
            {
                streamReader = new StreamReader(xmlFilePath);
                string content = streamReader.ReadToEnd();
                if (_vsxClient != null)
                {
                    // The file is parsed only while a client exists; with no client, the content
                    // is read and discarded.
                    loadXmlSettings(content);
                }
            }
            catch (Exception ex)
            {
                InternalErrorEvent(ErrorTypes.LOAD_FILE_ERROR, ex.Message);
            }
            finally
            {
                if (streamReader != null)
                {
                    streamReader.Close();
                }
            }
        }
        #endregion
        #endregion
        #region Private methods

        /// <summary>
        /// Method for sending the xml command to the Vsx Factory
        /// </summary>
        /// <param name="xmlCommand">The command in xml format to send</param>
        protected override void sendXmlCommand(string xmlCommand)
        {
            if (_vsxClient != null)
            {
                _vsxClient.SendXmlCommand(xmlCommand);
                XmlDataTransmitEvent(xmlCommand, false);
            }
        }

        /// <summary>
        /// Process the data from the sensor and convert to a workable model. If the data
        /// can be successfully converted to the model, the associated data is used to fire
        /// a AQFactory event
        /// </summary>
        /// <param name="xmlData">Xml formatted string containing the message</param>
        private bool loadXmlSettings(string xmlData)
        {
            // Empty input throws instead of returning false; callers catch it and report invalid
            // data.
            if (xmlData == string.Empty)
            {
                throw new Exception("Empty xml data received");
            }

            XmlParser xmlParser = new XmlParser();
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(xmlData);
            }
            catch (Exception e)
            {
                if (InvalidVsxDataReceived != null)
                {
                    InvalidVsxDataReceived(e.Message, xmlData);
                }
                // The parse error is raised to listeners first, then a general exception is thrown
                // so the caller stops processing.
                throw new Exception("Error loading xml");
            }
            XmlElement rootXmlElement = doc.DocumentElement;

            if (rootXmlElement.Name == Vsx.Elements.function.ToString())
            {
                // Sensor identity is refreshed from any function message whose first child is a
                // sensor element, whatever the modifier.
                if ((rootXmlElement.ChildNodes.Count > 0) && (rootXmlElement.ChildNodes[0].Name == Vsx.Elements.sensor.ToString()))
                {
                    XmlElement sensorNode = rootXmlElement.ChildNodes[0] as XmlElement;

                    _sensorName = sensorNode.GetAttribute(Vsx.Attributes.name.ToString());
                    _sensorType = sensorNode.GetAttribute(Vsx.Attributes.type.ToString());

                    _firmwareVersion = sensorNode.GetAttribute(Vsx.Attributes.firmware_version.ToString());
                    _macAddress = sensorNode.GetAttribute(Vsx.Attributes.mac_address.ToString());

                    // Only the part after the last dot of the firmware version is stored as the
                    // current firmware number.
                    TheSensor.Instance.CurrentFirmware = getLastFirmwareDigits(_firmwareVersion);
                    TheSensor.Instance.Sensorname = _sensorName;

                    // The name is shown when present, otherwise the type.
                    SensorInformationDataEvent((_sensorName != string.Empty ? _sensorName : _sensorType), _firmwareVersion, _macAddress);
                }

                string modifier = rootXmlElement.GetAttribute(Vsx.FunctionAttributes.modifier.ToString());
                // COUNT stands for an unknown or missing modifier; those messages are ignored by
                // the switch.
                Vsx.Modifiers mod = Vsx.Modifiers.COUNT;
                try
                {
                    mod = Vsx.GetEnumFromString<Vsx.Modifiers>(modifier);
                }
                catch { }

                Vsx.Modifiers result = Vsx.Modifiers.COUNT;
                try
                {
                    result = Vsx.GetEnumFromString<Vsx.Modifiers>(rootXmlElement.GetAttribute(Vsx.FunctionAttributes.param_type.ToString()));
                }
                catch { }

                List<IConfiguration> configs = new List<IConfiguration>();

                switch (mod)
                {
                    case Vsx.Modifiers.Start:
                    case Vsx.Modifiers.Stop:
                    case Vsx.Modifiers.RestartNetwork:
                    case Vsx.Modifiers.COUNT:
                        break;
                    case Vsx.Modifiers.SingleParam:
                        // These cases index ChildNodes[0] without checking that the root has any
                        // children, so a reply with an empty function element throws here.
                        if ((rootXmlElement.ChildNodes[0].ChildNodes.Count > 0) && (rootXmlElement.ChildNodes[0].ChildNodes[0].Name == Vsx.Elements.system_settings.ToString()))
                        {
                            if (GetSingleDataReceived != null)
                            {
                                GetSingleDataReceived(rootXmlElement.ChildNodes[0].ChildNodes[0]);
                            }
                        }
                        break;
                    case Vsx.Modifiers.RetrieveData:
                        if ((rootXmlElement.ChildNodes[0].ChildNodes.Count > 0) && (rootXmlElement.ChildNodes[0].ChildNodes[0].Name == Vsx.Elements.system_settings.ToString()))
                        {
                            if (GetConfigDataReceived != null)
                            {
                                GetConfigDataReceived(rootXmlElement.ChildNodes[0].ChildNodes[0]);
                            }
                        }
                        break;
                    case Vsx.Modifiers.GetData:

                        // If we are logging to file and receive this event then we are done downloading and we can reset the filename string
                        if (_filename != string.Empty)
                        {
                            SaveFileData(doc);
                            _filename = string.Empty;
                            _currentUserLevel = 2;
                            _appendToFile = false;
                        }

                        XmlNode parameterRestrictionData = null;
                        XmlNode sensorSettingsData = null;
                        DataModifier modifierFromSensor = DataModifier.NONE;
                        foreach (XmlNode node in rootXmlElement.ChildNodes[0].ChildNodes)
                        {
                            if (node.Name == Vsx.Elements.parameter_restriction.ToString())
                            {
                                parameterRestrictionData = node;
                            }
                            else if (node.Name == Vsx.Elements.system_settings.ToString())
                            {
                                sensorSettingsData = node;
                            }
                        }
                        // Both blocks are needed; a GetData reply missing either one makes this
                        // method return false and raises no event.
                        if ((parameterRestrictionData != null) && (sensorSettingsData != null))
                        {
                            // Any other param_type leaves the modifier at NONE.
                            if (result == Vsx.Modifiers.GetCurrentData)
                            {
                                modifierFromSensor = DataModifier.LOAD_DATA;
                            }
                            else if (result == Vsx.Modifiers.GetDefaultData)
                            {
                                modifierFromSensor = DataModifier.LOAD_DEFAULT_DATA;
                            }

                            if (GetAllDataReceived != null)
                            {
                                GetAllDataReceived(parameterRestrictionData, sensorSettingsData, modifierFromSensor);
                            }
                        }
                        else
                        {
                            return false;
                        }
                        break;
                    case Vsx.Modifiers.SaveData:
                        SaveDataEvent();
                        break;
                    case Vsx.Modifiers.Replay:
                        EchoEvent();
                        break;
                    case Vsx.Modifiers.GetVersion:
                        if ((rootXmlElement.ChildNodes.Count > 0) && (rootXmlElement.ChildNodes[0].Name == Vsx.Elements.version.ToString()))
                        {
                            loadVersionSettings(rootXmlElement.ChildNodes[0]);
                        }
                        break;
                    case Vsx.Modifiers.SensLink:
                        if (Vsx.SensorXmlVersion > 1.0f)
                        {
                            // A NetworkRestarted reply carries no version data and is skipped.
                            if (result != Vsx.Modifiers.NetworkRestarted)
                            {
                                string fwVersion = string.Empty;
                                string hwVersion = string.Empty;
                                string hwRevision = string.Empty;
                                if ((rootXmlElement.ChildNodes.Count > 0) && (rootXmlElement.ChildNodes[0].Name == Vsx.Elements.network.ToString()))
                                {
                                    XmlNode att = rootXmlElement.ChildNodes[0].Attributes.GetNamedItem(Vsx.Attributes.fw_version.ToString());
                                    if (att != null)
                                    {
                                        fwVersion = att.Value;
                                    }
                                    att = rootXmlElement.ChildNodes[0].Attributes.GetNamedItem(Vsx.Attributes.hw_version.ToString());
                                    if (att != null)
                                    {
                                        hwVersion = att.Value;
                                    }
                                    att = rootXmlElement.ChildNodes[0].Attributes.GetNamedItem(Vsx.Attributes.hw_revision.ToString());
                                    if (att != null)
                                    {
                                        hwRevision = att.Value;
                                    }

                                    int baud;

                                    att = rootXmlElement.ChildNodes[0].Attributes.GetNamedItem(Vsx.Attributes.port.ToString());
                                    if (att != null)
                                    {
                                        // Port, baud rate and head address are stored even when no
                                        // version attribute is present, but the network event
                                        // fires only when at least one version attribute is set.
                                        _comPort = att.Value;
                                    }

                                    att = rootXmlElement.ChildNodes[0].Attributes.GetNamedItem(Vsx.Attributes.baudrate.ToString());
                                    // A baud rate that is not an integer leaves the previous
                                    // value.
                                    if (att != null && Int32.TryParse(att.Value, out baud))
                                    {
                                        _baudrate = baud;
                                    }

                                    att = rootXmlElement.ChildNodes[0].Attributes.GetNamedItem(Vsx.Attributes.headaddress.ToString());
                                    if (att != null)
                                    {
                                        _headAddress = att.Value;
                                    }
                                }
                                if (fwVersion != string.Empty || hwVersion != string.Empty || hwRevision != string.Empty)
                                {
                                    NetworkReceivedEvent(fwVersion, hwVersion, hwRevision);
                                }
                            }
                        }
                        break;
                    case Vsx.Modifiers.GetState:
                        if (Vsx.SensorXmlVersion > 1.0f)
                        {
                            if (result != Vsx.Modifiers.MeasureError)
                            {
                                // -1 is passed on when the reply has no state element or no value
                                // attribute.
                                int state = -1;
                                if ((rootXmlElement.ChildNodes.Count > 0) && (rootXmlElement.ChildNodes[0].Name == Vsx.Elements.state.ToString()))
                                {
                                    XmlNode att = rootXmlElement.ChildNodes[0].Attributes.GetNamedItem(Vsx.Attributes.value.ToString());
                                    if (att != null)
                                    {
                                        // The value is read as hex with or without a "0x" prefix;
                                        // "FFFFFFFF" maps to 255 because it overflows a signed
                                        // int.
                                        string val = (att.Value.StartsWith("0x") ? att.Value.Substring(2).ToUpper() : att.Value.ToUpper());
                                        if (val == "FFFFFFFF")
                                        {
                                            state = 255;
                                        }
                                        else
                                        {
                                            // A non-hex value makes TryParse set state to 0.
                                            int.TryParse(val, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out state);
                                        }
                                    }
                                }
                                if (GetLogReceived != null)
                                {
                                    GetLogReceived(state);
                                }
                            }
                        }
                        break;
                    case Vsx.Modifiers.ReplyError:
                        if ((rootXmlElement.ChildNodes.Count > 0) && (rootXmlElement.ChildNodes[0].Name == Vsx.Elements.error.ToString()))
                        {
                            XmlElement error = rootXmlElement.ChildNodes[0] as XmlElement;
                            string errorType = error.GetAttribute(Vsx.Attributes.id.ToString());
                            string errorMessage = error.GetAttribute(Vsx.Attributes.name.ToString());
                            ErrorEvent(errorType, errorMessage);
                        }
                        else
                        {
                            ErrorEvent("ReplyError", result.ToString());
                        }
                        break;
                    case Vsx.Modifiers.Reply:
                        // Only an AllParams reply while _refreshData is set asks the sensor for
                        // all data again; every other reply goes to AcceptDataReceived.
                        if (result == Vsx.Modifiers.AllParams && _refreshData)
                        {
                            XmlDocument xd = new XmlDocument();

                            XmlElement function = xd.CreateElement(Vsx.Elements.function.ToString());

                            function.SetAttribute(Vsx.FunctionAttributes.modifier.ToString(), Vsx.Modifiers.GetData.ToString());

                            xd.AppendChild(function);

                            sendXmlCommand(xd.InnerXml);
                        }
                        else if (AcceptDataReceived != null)
                        {
                            AcceptDataReceived();
                        }
                        // The flag is set true after every reply, so outside a multiprofile load
                        // each later AllParams reply also triggers a refresh.
                        _refreshData = true;
                        break;
                }
            }
            return true;
        }


        /// <summary>
        /// Process the result data into its constituents parts, pull out the relevant 
        /// information and then use this to fire a AQFactory event.
        /// </summary>
        /// <param name="xmlData">Xml formatted string containing the result data</param>
        private void loadResultSettings(string xmlData)
        {
            XmlDocument myDoc = new XmlDocument();
            myDoc.LoadXml(xmlData);
            UInt32 delayTime = 0;
            XmlNode results = null;
            XmlElement rootXmlElement = myDoc.DocumentElement;

            if (rootXmlElement.Name == Vsx.Elements.sensor.ToString())
            {
                XmlNode attributeNode = rootXmlElement.Attributes.GetNamedItem(Vsx.Attributes.delay.ToString());
                if (attributeNode != null)
                {
                    // A delay that is missing or not an unsigned number is passed as 0.
                    UInt32.TryParse(attributeNode.Value, out delayTime);
                }

                if ((rootXmlElement.ChildNodes.Count > 0) && (rootXmlElement.ChildNodes[0].Name == Vsx.Elements.system_settings.ToString()))
                {
                    results = rootXmlElement.ChildNodes[0];
                }

                if ((results != null) && (ResultDataReceived != null))
                {
                    ResultDataReceived(results, delayTime);
                }
            }
        }

        /// <summary>
        /// Process the position message into its constituents parts, pull out the relevant 
        /// information and then use this to fire a AQFactory event.
        /// </summary>
        /// <param name="xmlData">Xml formatted string containing the result data</param>
        private void loadPositionData(string xmlData)
        {
            XmlDocument myDoc = new XmlDocument();
            myDoc.LoadXml(xmlData);

            XmlNode posNode = null;
            XmlElement rootXmlElement = myDoc.DocumentElement;

            if ((rootXmlElement.Name == Vsx.Elements.sensor.ToString()) && (rootXmlElement.ChildNodes.Count > 0))
            {
                posNode = rootXmlElement.ChildNodes[0];

                if (PositionDataReceived != null)
                {
                    PositionDataReceived(posNode);
                }
            }
        }

        /// <summary>
        /// Intended to fire an VSX Factory event when XML data is transmitted to the sensor.
        /// This function should protect all these protocol tags.
        /// 
        /// In addition, AQFactoryEvents should only fire when an XML Data MESSAGE tag is seen. 
        /// Specifically not an XML CONTROL Message.
        /// </summary>
        /// <param name="xmlData">The XML to send via AQFactoryEvent</param>
        protected override void XmlDataTransmitEvent(string xmlData, bool fromSensor)
        {
            if (XmlDataTransmit != null)
            {
                XmlDataTransmit(xmlData, fromSensor);
            }
        }

        /// <summary>
        /// Event for handling the data received from the VscPcDevice
        /// </summary>
        /// <param name="data">The data received from the sensor</param>
        protected override void Client_xmlDataReceived(VsxDataReceivedEvent data)
        {
            if (data.Message is VsxImageDataRegionMessage)
            {
                VsxImageDataRegionMessage imageMsg = (data.Message as VsxImageDataRegionMessage);
                if (ImageDataRegionReceived != null)
                {
                    // The image type goes through int and UInt16 before the cast to ImageBitDepth,
                    // so only its low 16 bits count.
                    ImageDataRegionReceived(ImageDataType.VC, imageMsg.Status, System.Text.Encoding.Default.GetString(imageMsg.FrameInformation), imageMsg.FrameCounter, imageMsg.TransformationMatrix, (ImageBitDepth)(UInt16)(int)imageMsg.ImageType, imageMsg.Image);
                }
            }
            else if (data.Message is VsxImageMessage)
            {
                VsxImageMessage imageMsg = (data.Message as VsxImageMessage);
                if (ImageDataReceived != null)
                {
                    ImageDataReceived(ImageDataType.VC, imageMsg.Status, imageMsg.FrameCounter, (ImageBitDepth)(UInt16)(int)imageMsg.ImageType, imageMsg.Image, imageMsg.ImageRawData);
                }
            }
            else if (data.Message is VsxXmlMessage)
            {
                VsxXmlMessage msg = (data.Message as VsxXmlMessage);
                // The VSX version is recorded from each XML message before parsing, so
                // loadVersionSettings compares against the latest value.
                Vsx.SensorVsxVersion = msg.VsxVersion;
                XmlDataTransmitEvent(msg.Xml, true);
                try
                {
                    loadXmlSettings(msg.Xml);
                }
                catch (Exception xmlException)
                {
                    if (InvalidVsxDataReceived != null)
                    {
                        InvalidVsxDataReceived(xmlException.Message, msg.Xml);
                    }
                }
            }
            else if (data.Message is VsxResultDataMessage)
            {
                VsxResultDataMessage msg = (data.Message as VsxResultDataMessage);
                XmlDataTransmitEvent(msg.ResultString, true);
                XmlDocument myXmlDocument = new XmlDocument();
                // This parse only reports bad XML; loadResultSettings parses the string again and
                // reports its own failure, so bad data is reported twice.
                try
                {
                    myXmlDocument.LoadXml(msg.ResultString);
                }
                catch (Exception xmlException)
                {
                    if (InvalidVsxDataReceived != null)
                    {
                        InvalidVsxDataReceived(xmlException.Message, msg.ResultString);
                    }
                }

                try
                {
                    loadResultSettings(msg.ResultString);
                }
                catch (Exception xmlException)
                {
                    if (InvalidVsxDataReceived != null)
                    {
                        InvalidVsxDataReceived(xmlException.Message, msg.ResultString);
                    }
                }
            }
            else if (data.Message is VsxDrawDataMessage)
            {
                VsxDrawDataMessage msg = (data.Message as VsxDrawDataMessage);
                XmlDataTransmitEvent(msg.DrawString, true);

                XmlDocument myXmlDocument = new XmlDocument();
                try
                {
                    myXmlDocument.LoadXml(msg.DrawString);
                }
                catch (Exception xmlException)
                {
                    if (InvalidVsxDataReceived != null)
                    {
                        InvalidVsxDataReceived(xmlException.Message, msg.DrawString);
                    }
                }

                // Validation problems are reported through the handler but ValidateXmlData still
                // returns true, so draw data is forwarded even when it fails the schema.
                if (ValidateXmlData(Vsx.Elements.draw, myXmlDocument))
                {
                    if (XmlDrawDataReceived != null)
                    {
                        XmlDrawDataReceived(msg.DrawString);
                    }
                }
            }
            else if (data.Message is VsxLineMessage)
            {
                VsxLineMessage msg = (data.Message as VsxLineMessage);
                LineDataReceivedEvent(ImageDataType.VC, msg.FrameCounter, msg.Lines, msg.Status);
            }
            else if (data.Message is VsxMultiLineMessage)
            {
                VsxMultiLineMessage msg = (data.Message as VsxMultiLineMessage);
                // The frame counter is cut to 16 bits.
                MultiLineDataReceivedEvent(ImageDataType.SMART_VC, (UInt16)msg.FrameCounter, msg.Line, msg.Status, msg.DrawResults);
            }
            else if (data.Message is VsxLogMessage)
            {
                VsxLogMessage msg = (data.Message as VsxLogMessage);
                
                XmlDocument myXmlDocument = new XmlDocument();
                try
                {
                    myXmlDocument.LoadXml(msg.Log);
                }
                catch (Exception xmlException)
                {
                    if (InvalidVsxDataReceived != null)
                    {
                        InvalidVsxDataReceived(xmlException.Message, msg.Log);
                    }
                }

                if (ValidateXmlData(Vsx.Elements.state, myXmlDocument))
                {
                    if (XmlLogDataReceived != null)
                    {
                        XmlLogDataReceived(msg.Log);
                    }
                }
            }
            else if (data.Message is VsxStatusMessage)
            {
                VsxStatusMessage msg = (data.Message as VsxStatusMessage);

                XmlDocument myXmlDocument = new XmlDocument();
                try
                {
                    myXmlDocument.LoadXml(msg.Status);
                }
                catch (Exception xmlException)
                {
                    if (InvalidVsxDataReceived != null)
                    {
                        InvalidVsxDataReceived(xmlException.Message, msg.Status);
                    }
                }

                if (ValidateXmlData(Vsx.Elements.status, myXmlDocument))
                {
                    if (XmlStatusDataReceived != null)
                    {
                        XmlStatusDataReceived(msg.Status);
                    }
                }
            }
            else if (data.Message is VsxPositionDataMessage)
            {
                VsxPositionDataMessage msg = (data.Message as VsxPositionDataMessage);

                XmlDocument myXmlDocument = new XmlDocument();
                try
                {
                    myXmlDocument.LoadXml(msg.PositionData);
                }
                catch (Exception xmlException)
                {
                    if (InvalidVsxDataReceived != null)
                    {
                        InvalidVsxDataReceived(xmlException.Message, msg.PositionData);
                    }
                }

                // loadPositionData parses again and throws on bad XML; unlike the result branch,
                // that exception is not caught here.
                loadPositionData(msg.PositionData);
            }
            else if (data.Message is VsxDebugMessage)
            {
                VsxDebugMessage debugMessage = (data.Message as VsxDebugMessage);
                if (DebugDataReceived != null)
                {
                    DebugDataReceived(debugMessage.Data);
                }
            }
            else if (data.Message is VsxRawDataMessage)
            {
                VsxRawDataMessage msg = (data.Message as VsxRawDataMessage);
                // Raw data is stored only when SaveParametersetToFile set a target; otherwise it
                // is ignored.
                if (_paramSetName != string.Empty)
                {
                    if (_paramSetName.EndsWith("_pfs"))
                    {
                        try
                        {
                            if (!Directory.Exists(Directory.GetParent(_paramSetName).FullName))
                            {
                                Directory.CreateDirectory(Directory.GetParent(_paramSetName).FullName);
                            }
                            File.WriteAllBytes(_paramSetName, msg.RawData);
                            // A single file is finished in one message, so the target is cleared
                            // at once; after a failure it is kept.
                            _paramSetName = string.Empty;
                        }
                        catch (Exception ome)
                        {
                            InternalErrorEvent(ErrorTypes.SAVE_FILE_ERROR, ome.Message);
                        }
                    }
                    else if (_paramSetName.EndsWith("_pfa"))
                    {
                        try
                        {
                            // Index 0 writes nothing; sets are numbered from 1 for the archive.
                            if (_paramSetIndex > 0)
                            {
                                using (MemoryStream mem = new MemoryStream())
                                {
                                    // The writer on the memory stream is not used for the archive,
                                    // which gets RawData written directly.
                                    using (StreamWriter sw = new StreamWriter(mem))
                                    {
                                        sw.Write(msg.RawData);
                                        sw.Flush();
                                        mem.Position = 0;

                                        if( !Directory.Exists(Directory.GetParent(_paramSetName).FullName) )
                                        {
                                            Directory.CreateDirectory(Directory.GetParent(_paramSetName).FullName);
                                        }

                                        // Set 1 creates a new archive, replacing any old file;
                                        // later sets open the existing one and fail if it does not
                                        // exist.
                                        FileMode fm = (_paramSetIndex == 1) ? FileMode.Create : FileMode.Open;

                                        using (FileStream afs = new FileStream(_paramSetName, fm, FileAccess.ReadWrite, FileShare.None))
                                        {
                                            using (ZipArchive az = ZipArchive.OpenOnStream(afs))
                                            {
                                                // Entry names match those read by
                                                // SetMultiprofileSet, for example Set07.pfs for
                                                // index 7.
                                                ZipArchive.ZipFileInfo zFile = az.AddFile(string.Format("Set{0:00}.pfs", _paramSetIndex));
                                                using(Stream fs = zFile.GetStream(FileMode.Open, FileAccess.ReadWrite))
                                                {
                                                    fs.Write(msg.RawData, 0, msg.RawData.Length);
                                                    fs.Close();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ome)
                        {
                            InternalErrorEvent(ErrorTypes.SAVE_FILE_ERROR, ome.Message);
                        }
                        
                        // Set 32 ends the series, so the target is cleared; earlier sets keep it
                        // so later messages go to the same archive.
                        if( _paramSetIndex == 32 )
                        {
                            _paramSetName = string.Empty;
                            _paramSetIndex = 0;
                        }
                    }
                    // SaveDataEvent is raised for every stored raw message, even when writing
                    // failed or the name had neither ending.
                    SaveDataEvent();                   
                }
            }
        }

        /// <summary>
        /// Sets the different restrictions per version in the sensor
        /// </summary>
        /// <param name="versionNode">The node containing the version information</param>
        protected virtual void loadVersionSettings(XmlNode versionNode)
        {
            // Sensors that send no version attribute are treated as XML version 1.0.
            float xmlVersion = 1.0f;

            XmlNode attributeNode = versionNode.Attributes.GetNamedItem(Vsx.Attributes.version.ToString());

            if (attributeNode != null)
            {
                // float.TryParse uses the invariant culture, and on failure sets the version to 0,
                // not 1.0.
                float.TryParse(attributeNode.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out xmlVersion);
            }

            // This version decides elsewhere whether newer XML requests are used.
            Vsx.SensorXmlVersion = xmlVersion;

            uint linkSpeedSetting = 100000;
            attributeNode = versionNode.Attributes.GetNamedItem(Vsx.Attributes.link_speed.ToString());
            if (attributeNode != null)
            {
                if (uint.TryParse(attributeNode.Value, out linkSpeedSetting))
                {
                    // A link speed that is not an unsigned number leaves the client's setting
                    // unchanged.
                    _vsxClient.LinkSpeed = linkSpeedSetting;
                }
            }

            // When the sensor is newer than this library, an error is raised and no feature list
            // or VersionReceived event follows.
            if ((Vsx.VcVsxVersion < Vsx.SensorVsxVersion || Vsx.VcXmlVersion < Vsx.SensorXmlVersion))
            {
                InternalErrorEvent(ErrorTypes.OLD_DLL_VERSION, string.Empty);
                return;
            }

            Hashtable features = new Hashtable();

            foreach (XmlNode featureNode in versionNode.ChildNodes)
            {
                if (featureNode.Name == Vsx.Elements.feature.ToString())
                {
                    Vsx.Features reference = Vsx.Features.COUNT;
                    string version = string.Empty;

                    attributeNode = featureNode.Attributes.GetNamedItem(Vsx.Attributes.id.ToString());
                    if (attributeNode != null)
                    {
                        try
                        {
                            reference = Vsx.GetEnumFromString<Vsx.Features>(attributeNode.Value);
                        }
                        catch
                        {
                            reference = Vsx.Features.COUNT;
                        }
                    }

                    attributeNode = featureNode.Attributes.GetNamedItem(Vsx.Attributes.user_level_write.ToString());
                    if (attributeNode != null)
                    {
                        version = attributeNode.Value;
                    }

                    // Features with an unknown id or no user_level_write are skipped; a duplicate
                    // id makes Hashtable.Add throw.
                    if (reference != Vsx.Features.COUNT && version != string.Empty)
                    {
                        features.Add(reference, version);
                    }
                }
            }

            if (VersionReceived != null)
            {
                VersionReceived(xmlVersion, features);
            }
        }

        /// <summary>
        /// Checks and validates the Xmldata retrived from the sensor
        /// </summary>
        /// <param name="elementType">The Xmldata to validate</param>
        /// <param name="doc">The document containing the Xmldata</param>
        /// <returns>Flag indicating if the data is valid</returns>
        protected bool ValidateXmlData(Vsx.Elements elementType, XmlDocument doc)
        {
            switch (elementType)
            {
                case Vsx.Elements.function:
                    Vsx.Modifiers xmlMod = Vsx.Modifiers.COUNT;
                    XmlElement rootelem = null;
                    try
                    {
                        rootelem = doc.DocumentElement;
                        // A document whose root is not a function keeps COUNT and is reported as
                        // having an unknown modifier.
                        if (rootelem.Name == Vsx.Elements.function.ToString())
                        {
                            xmlMod = Vsx.GetEnumFromString<Vsx.Modifiers>(rootelem.GetAttribute(Vsx.FunctionAttributes.modifier.ToString()));
                        }
                    }
                    catch
                    {
                        return false;
                    }

                    switch (xmlMod)
                    {
                        case Vsx.Modifiers.SaveData:
                        case Vsx.Modifiers.Replay:
                        case Vsx.Modifiers.SensLink:
                        case Vsx.Modifiers.GetState:
                        case Vsx.Modifiers.ReplyError:
                        case Vsx.Modifiers.GetVersion:
                        case Vsx.Modifiers.Start:
                            // Modifiers not listed here and not COUNT pass without schema
                            // validation.
                            doc.Schemas.Add(settings.Schemas);
                            doc.Validate(new System.Xml.Schema.ValidationEventHandler(settings_ValidationEventHandler));
                            break;
                        case Vsx.Modifiers.COUNT:
                            if (rootelem != null)
                            {
                                if (InvalidVsxDataReceived != null)
                                {
                                    // XmlElement.ToString gives the type name, not the XML, so
                                    // handlers get no message content here.
                                    InvalidVsxDataReceived("Data with unknown modifier received", rootelem.ToString());
                                }
                            }
                            return false;
                    }
                    break;
                case Vsx.Elements.state:
                case Vsx.Elements.result:
                case Vsx.Elements.status:
                case Vsx.Elements.output:
                case Vsx.Elements.draw:
                    doc.Schemas.Add(settings.Schemas);
                    doc.Validate(new System.Xml.Schema.ValidationEventHandler(settings_ValidationEventHandler));
                    break;
            }
            // Schema errors go to the validation handler only, so this returns true for any
            // document that is not rejected above.
            return true;
        }

        /// <summary>
        /// Processes the validation errors and warnings from the settingshandler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void settings_ValidationEventHandler(object sender, System.Xml.Schema.ValidationEventArgs e)
        {
            string problemXml = string.Empty;
            try
            {
                // Only schema validation exceptions carry a source node; for others problemXml
                // stays empty.
                problemXml = ((e.Exception as System.Xml.Schema.XmlSchemaValidationException).SourceObject as XmlNode).OwnerDocument.InnerXml;
            }
            catch
            {
            }

            switch (e.Severity)
            {
                case System.Xml.Schema.XmlSeverityType.Error:
                case System.Xml.Schema.XmlSeverityType.Warning:
                    if (InvalidVsxDataReceived != null)
                    {
                        InvalidVsxDataReceived(e.Message, problemXml);
                    }
                    break;
            }
        }

        /// <summary>
        /// Checks the userlevel string with the current user
        /// </summary>
        /// <param name="userLevelString">the string to check</param>
        /// <param name="currentUser">the current user</param>
        /// <returns>boolean that is true if a match is found</returns>
        private bool CheckUserLevel(string userLevelString, string currentUser)
        {
            if (userLevelString == string.Empty)
            {
                // A parameter with no restriction is writable by every level.
                return true;
            }

            // The rights string has exactly five characters, one per user level 0 to 4; 'W' at a
            // level's position grants write access. "RRWWW" allows levels 2, 3 and 4.
            char[] levels = userLevelString.ToCharArray();
            if (levels.Length != 5)
            {
                return false;
            }
            switch (currentUser)
            {
                case "0":
                    if (levels[0] == 'W') return true;
                    break;
                case "1":
                    if (levels[1] == 'W') return true;
                    break;
                case "2":
                    if (levels[2] == 'W') return true;
                    break;
                case "3":
                    if (levels[3] == 'W') return true;
                    break;
                case "4":
                    if (levels[4] == 'W') return true;
                    break;
                // Any user level outside "0" to "4" is denied.
                default:
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Get the final bit from the Firmware version 
        /// </summary>
        /// <param name="firmwareVersion">The Firmware version full string</param>
        /// <returns>The uint value of the last nibble of bits</returns> 
        private uint getLastFirmwareDigits(string firmwareVersion)
        {
            uint timestamp = 0;
            // Trailing null characters from the sensor string are removed before parsing.
            string ltfirmware = firmwareVersion.Trim().Replace("\0", "");
            int lastDelimiter = ltfirmware.LastIndexOf(".");
            // With no dot, LastIndexOf is -1 and the whole string is parsed; "1.4.2017" gives
            // 2017, and a non-numeric tail gives 0.
            uint.TryParse(ltfirmware.Substring(lastDelimiter + 1), out timestamp);
            return timestamp;
        }
        #endregion
    }
}
