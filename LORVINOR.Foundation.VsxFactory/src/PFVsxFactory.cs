using System;
using System.Collections.Generic;
using System.Text;
using LORVINOR.Foundation.Communication.Vsx.Device;
using System.IO.Ports;
using System.Drawing;
using LORVINOR.Types;
using LORVINOR.Foundation.Communication.Vsx.Message;
using LORVINOR.Foundation.Protocol.Xml;
using System.Xml;
using System.IO;

namespace LORVINOR.Foundation.VsxFactory
{
	public class PFVsxFactory : IPFVsxFactory
	{
		public event LogDataReceivedEventHandler LogDataReceived;
		public event SensorInformationDataReceivedEventHandler SensorInformationDataReceived;
		public event SingleDataReceivedEventHandler SingleDataReceived;
		public event SaveDataOnSensorReceivedEventHandler SaveDataOnSensorReceived;
		public event GetNetworkReceivedEventHandler GetNetworkReceived;
		public event ErrorReceivedEventHandler ErrorReceived;
		public event DisconnectReceivedEventHandler DisconnectReceived;
		public event InternalErrorEventHandler InternalError;
		public event EchoReceivedEventHandler EchoReceived;
		public event ParameterDataReceivedEventHandler ParameterDataReceived;
		public event SensorResultDataReceivedEventHandler SensorResultDataReceived;
		public event SensorDrawDataReceivedEventHandler SensorDrawDataReceived;
		public event ImageReceivedEventHandler ImageReceived;
		public event SaveDataOnHddReceivedEventHandler SaveDataOnHddReceived;
		public event LineDataReceivedEventHandler LineDataReceived;
		[Obsolete("Use DrawingResultReceived instead")]
		public event MultiLineDataReceivedEventHandler MultiLineDataReceived;
		public event DrawingResultReceivedEventHandler DrawingResultReceived;
		public event ShapeDataReceivedEventHandler ShapeDataReceived;
		public event SpecificSingleDataReceivedEventHandler SpecificSingleDataReceived;

		protected delegate void spDataReceivedDelegate(VsxDataReceivedEvent data);

		protected VsxDevice _vsxClient;
		protected TheSensor.ConnectionType _connectionType = TheSensor.ConnectionType.ETHERNET;
		protected string _filename = string.Empty;
		protected int _paramSetIndex;
		protected string _paramSetName = string.Empty;
		protected int _currentUserLevel = (int)Vsx.ParameterPermissions.READ;
		protected bool _appendToFile;
		protected bool _refreshData = true;
		protected int _port = -1;
		protected string _ip = string.Empty;
		protected string _comPort = string.Empty;
		protected int _baudrate;
		protected string _sensorType = string.Empty;
		protected string _headAddress = string.Empty;
		protected string _sensorName = string.Empty;
		protected string _firmwareVersion = string.Empty;
		protected string _macAddress = string.Empty;

		protected XmlDocument _xd;

		protected PFVsxFactory()
		{

		} 

		/// <summary>
		/// destructor
		/// </summary>
		~PFVsxFactory()
		{
			Disconnect();
		}

		#region set connection parameters
		/// <summary>
		/// set the IP that should be used
		/// </summary>
		/// <param name="ip">IP of the sensor</param>
		/// <param name="port">Port of the sensor(normally 10001)</param>
		public void SetEthernetConnectionSettings(string ip, int port)
		{
			_ip = ip;
			_port = port;
			_connectionType = TheSensor.ConnectionType.ETHERNET;

		}

		/// <summary>
		/// setup the connection for a SerialCloud device.
		/// </summary>
		/// <param name="comPort">The com port to connect (COM1, COM2...)</param>
		public void SetUsbVcpConnectionSettings(string comPort)
		{
			_comPort = comPort;
			_connectionType = TheSensor.ConnectionType.USBVCP;
		}

		/// <summary>
		/// setup the connection to a serial plugin device.
		/// </summary>
		/// <param name="sensorName">name of the serial plugin device (PCD12N1...)</param>
		/// <param name="portName">The com port to connect (COM1, COM2...)</param>
		/// <param name="baudrate">The baudrate of the device.</param>
		public void SetSerialPluginSettings(string sensorName, string portName, int baudrate, string headAddress)
		{
			_sensorName = sensorName;
			_comPort = portName;
			_baudrate = baudrate;
			_headAddress = headAddress;
			_connectionType = TheSensor.ConnectionType.SERIAL;
			if (TheSensor.Instance.Sensortype == string.Empty) 
			{
				TheSensor.Instance.Sensortype = sensorName;
			}
		}

		/// <summary>
		/// setup the connection to a rs485 plugin device.
		/// </summary>
		/// <param name="sensorName">name of the rs485 plugin device (PGV10E...)</param>
		/// <param name="portName">The com port to connect (COM1, COM2...)</param>
		/// <param name="baudrate">The baudrate of the device.</param>
		/// <param name="headAddress">The head address of the device.</param>
		public void SetRs485PluginSettings(string sensorName, string portName, int baudrate, string headAddress)
		{
			_sensorName = sensorName;
			_comPort = portName;
			_baudrate = baudrate;
			_headAddress = headAddress;
			_connectionType = TheSensor.ConnectionType.RS485;
			if (TheSensor.Instance.Sensortype == string.Empty)
			{
				TheSensor.Instance.Sensortype = sensorName;
			}

            if ((sensorName.StartsWith("PCV")) || (sensorName.StartsWith("PGV")) || (sensorName.StartsWith("SMARTRUNNER")))
            {
                TheSensor.Instance.CurrentProtocolType = TheSensor.ProtocolType.PCV_PGV;
            } 
		}

        /// <summary>
        /// setup the connection to a rs485 plugin device without setting the connectiontype.
        /// </summary>
        /// <param name="portName">The com port to connect (COM1, COM2...)</param>
        /// <param name="baudrate">The baudrate of the device.</param>
        /// <param name="headAddress">The head address of the device.</param>
        public void SetRs485PluginSettings(string portName, int baudrate, string headAddress)
        {
            _baudrate = baudrate;
            _comPort = portName;
            _headAddress = headAddress;
        }

        /// <summary>
        /// setup the connection to a usbssi plugin device.
        /// </summary>
        /// <param name="sensorName">name of the usbssi plugin device (LME125C...)</param>
        /// <param name="portName">The com port to connect (COM1, COM2...)</param>
        /// <param name="baudrate">The baudrate of the device.</param>
        /// <param name="headAddress">The head address of the device.</param>
        public void SetUsbSsiPluginSettings(string sensorName, string portName, int baudrate, string headAddress)
        {
            _sensorName = sensorName;
            _comPort = portName;
            _baudrate = baudrate;
            _headAddress = headAddress;
			_connectionType = TheSensor.ConnectionType.USBSSI;
            if (TheSensor.Instance.Sensortype == string.Empty)
            {
                TheSensor.Instance.Sensortype = sensorName;
            }
        }

        /// <summary>
        /// setup the connection to a usbssi plugin device without setting the connectiontype.
        /// </summary>
        /// <param name="portName">The com port to connect (COM1, COM2...)</param>
        /// <param name="baudrate">The baudrate of the device.</param>
        public void SetUsbSsiPluginSettings(string portName, int baudrate)
        {
            _comPort = portName;
            _baudrate = baudrate;
        }

		/// <summary>
		/// setup the connection to a profibus plugin device.
		/// </summary>
		/// <param name="sensorName">name of the profibus plugin device (PCD12N1...)</param>
		/// <param name="portName">The com port to connect (COM1, COM2...)</param>
		/// <param name="baudrate">The baudrate of the device.</param>
		public void SetProfibusPluginSettings(string sensorName, string portName, int baudrate, string headAddress)
		{
			_sensorName = sensorName;
			_comPort = portName;
			_baudrate = baudrate;
			_headAddress = headAddress;
			_connectionType = TheSensor.ConnectionType.PROFIBUS;
			if (TheSensor.Instance.Sensortype == string.Empty)
			{
				TheSensor.Instance.Sensortype = sensorName;
			}
		}

		/// <summary>
		/// setup the connection to a profibus plugin device without setting the connectiontype.
		/// </summary>
		/// <param name="portName">The com port to connect (COM1, COM2...)</param>
		/// <param name="baudrate">The baudrate of the device.</param>
		public void SetProfibusPluginSettings(string portName, int baudrate)
		{
			_comPort = portName;
			_baudrate = baudrate;
		}

		/// <summary>
		/// setup the connection to a profinet plugin device.
		/// </summary>
		/// <param name="sensorName">Name of the profinet plugin (PCD12N3P...).</param>
		/// <param name="portName">The com port to connect (COM1, COM2...)</param>
		/// <param name="baudrate">The baudrate of the device.</param>
		public void SetProfinetPluginSettings(string sensorName, string portName, int baudrate, string headAddress)
		{
			_sensorName = sensorName;
			_comPort = portName;
			_baudrate = baudrate;
			_headAddress = headAddress;
			_connectionType = TheSensor.ConnectionType.PROFINET;
			if (TheSensor.Instance.Sensortype == string.Empty)
			{
				TheSensor.Instance.Sensortype = sensorName;
			}
		}

		/// <summary>
		/// setup the connection to a profinet plugin device without setting the connectiontype.
		/// </summary>
		/// <param name="portName">The com port to connect (COM1, COM2...)</param>
		/// <param name="baudrate">The baudrate of the device.</param>
		public void SetProfinetPluginSettings(string portName, int baudrate)
		{
			_comPort = portName;
			_baudrate = baudrate;
		}

		/// <summary>
		/// setup the connection to a fieldbus plugin device.
		/// </summary>
		/// <param name="portName">The com port to connect (COM1, COM2...)</param>
		/// <param name="baudrate">The baudrate of the device.</param>
		public void SetFieldbusPluginSettings(string portName, int baudrate)
		{
			_comPort = portName;
			_baudrate = baudrate;
		}

		/// <summary>
		/// setup the connection to a ethernet/ip plugin device.
		/// </summary>
		/// <param name="sensorName">Name of the ethernet ip plugin (PCD12YRP1...).</param>
		/// <param name="portName">The com port to connect (COM1, COM2...)</param>
		/// <param name="baudrate">The baudrate of the device.</param>
		/// <param name="headAddress">The head address of the plugin.</param>
		public void SetEthernetIpPluginSettings(string sensorName, string portName, int baudrate, string headAddress)
		{
			_sensorName = sensorName;
			_comPort = portName;
			_baudrate = baudrate;
			_headAddress = headAddress;
			_connectionType = TheSensor.ConnectionType.ETHERNET_IP;
			if (TheSensor.Instance.Sensortype == string.Empty)
			{
				TheSensor.Instance.Sensortype = sensorName;
			}
		}

		/// <summary>
		/// setup the connection to a ethernet/ip plugin device without setting the connectiontype.
		/// </summary>
		/// <param name="portName">The com port to connect (COM1, COM2...)</param>
		/// <param name="baudrate">The baudrate of the device.</param>
		public void SetEthernetIpPluginSettings(string portName, int baudrate)
		{
			_comPort = portName;
			_baudrate = baudrate;
		}

		/// <summary>
		/// setup the connection to a canopen plugin device.
		/// </summary>
		/// <param name="sensorName">Name of the canopen plugin (PCD12xxx...).</param>
		/// <param name="portName">The com port to connect (COM1, COM2...)</param>
		/// <param name="baudrate">The baudrate of the device.</param>
		/// <param name="headAddress">The head address of the plugin.</param>
		public void SetCanOpenPluginSettings(string sensorName, string portName, int baudrate, string headAddress)
		{
			_sensorName = sensorName;
			_comPort = portName;
			_baudrate = baudrate;
			_headAddress = headAddress;
			_connectionType = TheSensor.ConnectionType.CAN_OPEN;
			if (TheSensor.Instance.Sensortype == string.Empty)
			{
				TheSensor.Instance.Sensortype = sensorName;
			}
		}

		/// <summary>
		/// setup the connection to a canopen plugin device without setting the connectiontype.
		/// </summary>
		/// <param name="portName">The com port to connect (COM1, COM2...)</param>
		/// <param name="baudrate">The baudrate of the device.</param>
		public void SetCanOpenPluginSettings(string portName, int baudrate)
		{
			_comPort = portName;
			_baudrate = baudrate;
		}
		#endregion
		#region connection functions, base class functions
		/// <summary>
		/// connect to the given ip and port.
		/// </summary>
		/// <param name="ip">IP of the sensor</param>
		/// <param name="port">Port of the sensor(normally 10001)</param>
		/// <returns>True if the connection was successful.</returns>
		public virtual bool Connect(string ip, int port)
		{
			_ip = ip;
			_port = port;

			return Connect();
		}

		/// <summary>
		/// connect with the given connection parameters.
		/// </summary>
		/// <returns>True if the connection was successful.</returns>
		public virtual bool Connect()
		{
			//check if connection settings were already set
			switch (_connectionType)
			{
				case TheSensor.ConnectionType.ETHERNET:
					{
						if (_port == -1 || _ip == string.Empty)
						{
							InternalErrorEvent(ErrorTypes.CONNECT_SETTINGS_NOT_SET, "Please set connection settings first");
							return false;
						}
                        break;
					}

				case TheSensor.ConnectionType.USBVCP:
					{
						if (_comPort == string.Empty)
						{
							InternalErrorEvent(ErrorTypes.CONNECT_SETTINGS_NOT_SET, "Please set connection settings first");
							return false;
						}
                        break;
					}

				case TheSensor.ConnectionType.SERIAL:
				case TheSensor.ConnectionType.RS485:
					{
						if (_baudrate == -1 || _comPort == string.Empty)
						{
							InternalErrorEvent(ErrorTypes.CONNECT_SETTINGS_NOT_SET, "Please set connection settings first");
							return false;
						}
                        break;
					}
				case TheSensor.ConnectionType.USBSSI:
				case TheSensor.ConnectionType.PROFIBUS:
				case TheSensor.ConnectionType.PROFINET:
				case TheSensor.ConnectionType.ETHERNET_IP:
				case TheSensor.ConnectionType.CAN_OPEN:
					{
						if (_comPort == string.Empty)
						{
							InternalErrorEvent(ErrorTypes.CONNECT_SETTINGS_NOT_SET, "Please set connection settings first");
							return false;
						}
                        break;
					}
			}

			try
			{
				if (_connectionType == TheSensor.ConnectionType.ETHERNET)
				{
					System.Net.Sockets.TcpClient tc = new System.Net.Sockets.TcpClient();
					IAsyncResult connectResult = tc.BeginConnect(_ip, _port, null, null);
					if (!connectResult.AsyncWaitHandle.WaitOne(1000, false))
					{
						tc.Close();
						return false;
					}
					else
					{
						tc.EndConnect(connectResult);
					}

					_vsxClient = ClientFactory.CreateEthernetClient(tc);
				}
				else if (_connectionType == TheSensor.ConnectionType.USBVCP)
				{
					_vsxClient = ClientFactory.CreateUsbVcpClient(new SerialPort(_comPort, 115200));
					_vsxClient.Connect();
				}
				else if ((_connectionType == TheSensor.ConnectionType.RS485) ||
					(_connectionType == TheSensor.ConnectionType.SERIAL) ||
					(_connectionType == TheSensor.ConnectionType.USBSSI) ||
					(_connectionType == TheSensor.ConnectionType.PROFINET) ||
					(_connectionType == TheSensor.ConnectionType.ETHERNET_IP) ||
					(_connectionType == TheSensor.ConnectionType.CAN_OPEN) ||
					(_connectionType == TheSensor.ConnectionType.PROFIBUS))
				{
					_vsxClient = ClientFactory.CreateDorbeVexClient(_sensorName, _connectionType, _comPort, _baudrate, _headAddress);
					_vsxClient.Connect();
				}

				_vsxClient.vsxDataReceived += new VsxDataReceivedEventHandler(Connection_xmlDataReceived);
				_vsxClient.vsxClientDisconnected += new VsxClientDisconnectEventHandler(PFVsxFactory_vsxClientDisconnected);
			}
			catch (Exception)
			{
				return false;
			}

			if (!_vsxClient.Connected)
			{
				return false;
			}

			SetLogMessageValue(254);
			return true;
		}

		/// <summary>
		/// disconnect from the sensor.
		/// </summary>
		public void Disconnect()
		{
			_filename = string.Empty;
			_paramSetName = string.Empty;
			_currentUserLevel = (int)Vsx.ParameterPermissions.READ;
			_appendToFile = false;
			_refreshData = true;
			_paramSetIndex = 0;
			_paramSetName = string.Empty;

			if (_vsxClient != null)
			{
				_vsxClient.vsxDataReceived -= new VsxDataReceivedEventHandler(Connection_xmlDataReceived);
				_vsxClient.Disconnect();
			}
		}

		private void PFVsxFactory_vsxClientDisconnected(string errorString)
		{
			this.Disconnect();
			if (DisconnectReceived != null)
			{
				DisconnectReceived(errorString);
			}
		}

		/// <summary>
		/// returns the information if a vsx connection has been established
		/// </summary>
		/// <returns>true if connected, otherwise false</returns>
		public bool Connected
		{
			get
			{
				return _vsxClient != null && _vsxClient.Connected;
			}
		}

		public float SensorVsxVersion
		{
			get
			{
				return Vsx.SensorVsxVersion;
			}
		}

		/// <summary>
		/// the sensor name of the current device.
		/// </summary>
		public string SensorName
		{
			get
			{
				if (_sensorName != string.Empty)
				{
					return _sensorName;
				}
				else
				{
					return _sensorType;
				}
			}
		}

		/// <summary>
		/// the sensor type of the current device.
		/// </summary>
		public string SensorType
		{
			get
			{
				return _sensorType;
			}
		}
		#endregion
		#region sensor specific functions
		/// <summary>
		/// get the current sensor settings (like firmware version).
		/// </summary>
		public void LoadSensorSettings()
		{
			XmlDocument doc = new XmlDocument();

			XmlElement el = doc.CreateElement(Vsx.Elements.VSX.ToString());
			el.SetAttribute(Vsx.FunctionAttributes.function.ToString(), Vsx.Modifiers.get.ToString());
			doc.AppendChild(el);

			//send packet
			sendXmlCommand(doc.InnerXml);
		}

		/// <summary>
		/// save sensor specific settings to the sensor.
		/// </summary>
		public void SaveSensorSettings()
		{
			XmlDocument doc = new XmlDocument();

			XmlElement el = doc.CreateElement(Vsx.Elements.VSX.ToString());
			el.SetAttribute(Vsx.FunctionAttributes.function.ToString(), Vsx.Modifiers.save.ToString());
			doc.AppendChild(el);

			//send packet
			sendXmlCommand(doc.InnerXml);
		}

		/// <summary>
		/// request the network settings from the sensor.
		/// </summary>
		public void GetNetworkSettings()
		{
            if (Vsx.SensorXmlVersion > 1f)
            {
                XmlDocument doc = new XmlDocument();

                XmlElement el = doc.CreateElement(Vsx.Elements.VSX.ToString());
                el.SetAttribute(Vsx.FunctionAttributes.function.ToString(), Vsx.Modifiers.network.ToString());
                doc.AppendChild(el);

                //send packet
                _vsxClient.SendXmlCommand(doc.InnerXml);
            }
            else if (GetNetworkReceived != null)
            {
                GetNetworkReceived(_ip, string.Empty, string.Empty);
            }
		}

		/// <summary>
		/// set the network settings of the sensor.
		/// </summary>
		/// <param name="ipAddress">IP of the sensor</param>
		/// <param name="networkMask">Netwaork mask</param>
		/// <param name="gateway">Gateway</param>
		public void SetNetworkSettings(string ipAddress, string networkMask, string gateway)
		{
			XmlDocument doc = new XmlDocument();

			XmlElement el = doc.CreateElement(Vsx.Elements.VSX.ToString());
			el.SetAttribute(Vsx.FunctionAttributes.function.ToString(), Vsx.Modifiers.setsave.ToString());

			XmlElement el2 = doc.CreateElement(Vsx.Elements.NETWORK.ToString());
			if (ipAddress != string.Empty)
			{
				el2.SetAttribute(Vsx.Attributes.ipaddress.ToString(), ipAddress);
			}
			if (networkMask != string.Empty)
			{
				el2.SetAttribute(Vsx.Attributes.networkmask.ToString(), networkMask);
			}
			if (gateway != string.Empty)
			{
				el2.SetAttribute(Vsx.Attributes.gateway.ToString(), gateway);
			}
			el2.SetAttribute(Vsx.FunctionAttributes.nextPackage.ToString(), Vsx.ConstantValues.no.ToString());
			el.AppendChild(el2);
			doc.AppendChild(el);

			//send packet
			sendXmlCommand(doc.InnerXml);
		}

		/// <summary>
		/// set the network settings of the sensor via udp.
		/// </summary>
		/// <param name="ipAddress">IP of the sensor</param>
		/// <param name="networkMask">Netwaork mask</param>
		/// <param name="gateway">Gateway</param>
		public void SetNetworkSettingsUdp(string ipAddress, string networkMask, string gateway, string macAddress)
		{
			XmlDocument doc = new XmlDocument();

			XmlElement el = doc.CreateElement(Vsx.Elements.VSX.ToString());
			el.SetAttribute(Vsx.FunctionAttributes.function.ToString(), Vsx.Modifiers.setsave.ToString());

			XmlElement el2 = doc.CreateElement(Vsx.Elements.NETWORK.ToString());
			el2.SetAttribute(Vsx.Attributes.ipaddress.ToString(), ipAddress);
			el2.SetAttribute(Vsx.Attributes.networkmask.ToString(), networkMask);
			el2.SetAttribute(Vsx.Attributes.gateway.ToString(), gateway);
			el2.SetAttribute(Vsx.Attributes.macaddress.ToString(), macAddress);
			el.AppendChild(el2);
			doc.AppendChild(el);

			VsxDevice udpClient = ClientFactory.CreateUdpClient();
			(udpClient as VsxUdpClient).SendUdpCommand(doc.InnerXml, (uint)Vsx.UdpModifier.SETSAVE);
			udpClient.Disconnect();
		}

        /// <summary>
		/// send an image to the sensor.
        /// only works if a vsx connection is established.
		/// </summary>
        /// <param name="bitmap">image to send to the sensor.</param>
		public void SendImage(Bitmap bitmap)
		{
            if (_vsxClient != null)
            {
                _vsxClient.SendImage(bitmap);
            }
		}

		/// <summary>
		/// send command for getting all parameters from the current sensor.
		/// </summary>
		public void GetAllParametersFromSensor()
		{
			XmlDocument doc = new XmlDocument();

			XmlElement el = doc.CreateElement(Vsx.Elements.VSX.ToString());
			el.SetAttribute(Vsx.FunctionAttributes.function.ToString(), Vsx.Modifiers.all.ToString());
			doc.AppendChild(el);

			//send packet
			sendXmlCommand(doc.InnerXml);
		}

		/// <summary>
		/// reset the sensor with the changed parameter settings and disconnect.
		/// </summary>
		public void ResetSensor()
		{
			XmlDocument doc = new XmlDocument();

			XmlElement el = doc.CreateElement(Vsx.Elements.VSX.ToString());
			el.SetAttribute(Vsx.FunctionAttributes.function.ToString(), Vsx.Modifiers.reset.ToString());
			doc.AppendChild(el);

			//send packet
			sendXmlCommand(doc.InnerXml);
		}

		/// <summary>
		/// save the sensor parameters to the given file.
		/// </summary>
		/// <param name="filename">Filename including path for the param file.</param>
		public void SaveSettingsToFile(string filename)
		{
			_filename = filename;
			GetAllParametersFromSensor();
		}

		/// <summary>
		/// set all parameters from sensor using the given parameter file.
		/// </summary>
		/// <param name="filename">Path of the xml param file.</param>
		/// <returns>True if setting was successful.</returns>
		public virtual bool SetAllParameters(string filename)
		{
			return SetAllParameters(filename, 0);
		}

		/// <summary>
		/// set all parameters from sensor using the given parameter file.
		/// </summary>
		/// <param name="filename">Path of the xml param file.</param>
		/// <param name="loadFrom">start index for the data in the file</param>
		/// <returns>True if setting was successful.</returns>
		public virtual bool SetAllParameters(string filename, long loadFrom)
		{
            bool fileDecoded = false;
            System.Security.Cryptography.CryptoStream cs = null;
            XmlTextReader reader = null;

			_xd = new XmlDocument();

            try
            {
                string pwd = "<FILE_ENCRYPTION_PASSWORD>";
                string salt = "<FILE_ENCRYPTION_SALT>";

                System.Security.Cryptography.RijndaelManaged r = new System.Security.Cryptography.RijndaelManaged();
                r.KeySize = 256;
                r.BlockSize = 256;
                r.Mode = System.Security.Cryptography.CipherMode.CBC;

                System.Security.Cryptography.Rfc2898DeriveBytes deriveBytes = new System.Security.Cryptography.Rfc2898DeriveBytes(pwd, System.Text.Encoding.ASCII.GetBytes(salt), 999);
                r.IV = deriveBytes.GetBytes(r.BlockSize / 8);
                r.Key = deriveBytes.GetBytes(r.KeySize / 8);

                // decrypt
                FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
                fs.Seek(loadFrom, SeekOrigin.Begin);
                cs = new System.Security.Cryptography.CryptoStream(fs, r.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Read);
                reader = new XmlTextReader(cs);
                reader.XmlResolver = null;
                _xd.Load(reader);

                fileDecoded = true;
            }
            catch (Exception)
            {
                //just try to open the file decrypted, if the file is not encrypted
            }

            try
            {
                if (!fileDecoded)
                {
                    reader = new XmlTextReader(filename);
                    reader.XmlResolver = null;
                    _xd.Load(reader);
                }
                fileDecoded = false;

                XmlNode node = _xd.DocumentElement;
                if (Connected && TheSensor.Instance.CurrentProtocolType == TheSensor.ProtocolType.PCV_PGV)
                {
                    foreach (XmlElement el in node.SelectNodes("descendant::" + Vsx.Elements.PARAMETER.ToString() + "[@" + Vsx.Attributes.value.ToString() + "]"))
                    {
                        if (el.Attributes[Vsx.Attributes.value.ToString()].Value == string.Empty)
                        {
                            el.ParentNode.RemoveChild(el);
                            continue;
                        }
                        else if ((el.Attributes[Vsx.Attributes.type.ToString()] == null) || 
                                 (el.Attributes[Vsx.Attributes.type.ToString()].Value != Vsx.ParameterTypes.Password.ToString()))
                        {
                            if ((el.Attributes[Vsx.Attributes.sendable.ToString()] != null) && 
                                (el.Attributes[Vsx.Attributes.sendable.ToString()].Value == "0"))
                            {
                                el.ParentNode.RemoveChild(el);
                            }
                            continue;
                        }
                        else
                        {
                            el.ParentNode.RemoveChild(el);
                            continue;
                        }
                    }
                }
                XmlElement main = _xd.CreateElement(Vsx.Elements.VSX.ToString());
                main.SetAttribute(Vsx.FunctionAttributes.function.ToString(), Vsx.Modifiers.setall.ToString());
                main.SetAttribute(Vsx.FunctionAttributes.nextPackage.ToString(), Vsx.ConstantValues.no.ToString());
                main.SetAttribute(Vsx.FunctionAttributes.firstPackage.ToString(), Vsx.ConstantValues.yes.ToString());

                main.AppendChild(node);
                _xd.RemoveAll();
                _xd.AppendChild(main);

                fileDecoded = true;
            }
            catch (Exception ex)
            {
                InternalErrorEvent(ErrorTypes.LOAD_FILE_ERROR, ex.Message);
            }

            if (reader != null)
            {
                reader.Close();
            }
            try
            {
                if (cs != null)
                {
                    cs.Close();
                }
            }
            catch
            { }

            return fileDecoded;
		}

		/// <summary>
		/// get the list of the devices that are found via udp.
		/// </summary>
		/// <returns>List of devices that were found via udp.</returns>
		public List<ElementDevice> GetUdpDeviceList()
		{
			XmlDocument doc1 = new XmlDocument();

			XmlElement el = doc1.CreateElement(Vsx.Elements.VSX.ToString());
			el.SetAttribute(Vsx.FunctionAttributes.function.ToString(), Vsx.Modifiers.search.ToString());
			doc1.AppendChild(el);

			VsxDevice vd = ClientFactory.CreateUdpClient();
			(vd as VsxUdpClient).SendUdpCommand(doc1.InnerXml, (uint)Vsx.UdpModifier.SEARCH);
			List<IMessage> list = (vd as VsxUdpClient).GetDeviceList();
			vd.Disconnect();

			List<ElementDevice> ret = new List<ElementDevice>();

			foreach (IMessage msg in list)
			{
				if (msg is VsxXmlMessage)
				{
					string xml = (msg as VsxXmlMessage).Xml;

					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					try
					{
						doc.LoadXml(xml);
					}
					catch (Exception)
					{
						continue;
					}
					XmlElement rootEl = doc.DocumentElement;

					if (rootEl.Name == Vsx.Elements.VSX.ToString() && rootEl.ChildNodes.Count > 0)
					{
						if (rootEl.ChildNodes[0].Name == Vsx.Elements.NETWORK.ToString())
						{
							XmlElement helpEl = rootEl.ChildNodes[0] as XmlElement;

							ElementDevice dev = new ElementDevice();
							dev.IpAddress = helpEl.GetAttribute(Vsx.Attributes.ipaddress.ToString());
							dev.NetworkMask = helpEl.GetAttribute(Vsx.Attributes.networkmask.ToString());
							dev.Gateway = helpEl.GetAttribute(Vsx.Attributes.gateway.ToString());
							dev.MacAddress = helpEl.GetAttribute(Vsx.Attributes.macaddress.ToString()).ToUpper();
							dev.FirmwareVersion = helpEl.GetAttribute(Vsx.Attributes.firmwareversion.ToString());
							dev.Identifier = helpEl.GetAttribute(Vsx.Attributes.identifier.ToString());
							dev.SensorType = helpEl.GetAttribute(Vsx.Attributes.type.ToString());

							bool mac_exists = false;
							foreach (ElementDevice ed in ret)
							{
								if (ed.MacAddress == dev.MacAddress)
								{
									mac_exists = true;
								}
							}
							if (!mac_exists)
							{
								ret.Add(dev);
							}
							
						}
					}
				}
			}

			return ret;
		}

            /// <summary>
            /// set a specified parameter to the sensor.
            /// </summary>
            /// <param name="configId">id of the configuration group the parameter belongs to.</param>
            /// <param name="parameterId">id of the single parameter.</param>
            /// <param name="value">Value to which the parameter should be set.</param>
			[Obsolete("Please do not longer use, use SetSpecificSingleParameter instead.")]
            public virtual void SetSingleParameter(string configId, string parameterId, string value)
            { }

            /// <summary>
            /// set a specified parameter to the sensor.
            /// </summary>
            /// <param name="version">vsx version of the file where the id and value is known.</param>
            /// <param name="configId">id of the configuration group the parameter belongs to.</param>
            /// <param name="parameterId">id of the single parameter.</param>
            /// <param name="value">Value to which the parameter should be set.</param>
            public virtual void SetSpecificSingleParameter(UInt16 version, string configId, string parameterId, string value)
            { }

            /// <summary>
            /// get the single parameter value from the sensor.
            /// </summary>
            /// <param name="configId">id of the configuration group the parameter belongs to.</param>
            /// <param name="parameterId">id of the single parameter.</param>
            [Obsolete("Please do not longer use, use GetSpecificSingleParameter instead.")]
            public virtual string GetSingleParameter(string configId, string parameterId)
            { return string.Empty; }

            /// <summary>
            /// get the single parameter value from the sensor.
            /// </summary>
            /// <param name="version">vsx version of the file where the id and value is known.</param>
            /// <param name="configId">id of the configuration group the parameter belongs to.</param>
            /// <param name="parameterId">id of the single parameter.</param>
            public virtual void GetSpecificSingleParameter(UInt16 version, string configId, string parameterId)
            { }

            /// <summary>
            /// list all items of an item parameter.
            /// </summary>
            /// <param name="configId">id of the configuration group the parameter belongs to.</param>
            /// <param name="parameterId">id of the single parameter.</param>
            /// <returns></returns>
            public virtual string[] GetParameterItems(string configId, string parameterId)
            { return new string[0]; }

            /// <summary>
            /// get the result parameter from the given frame.
            /// </summary>
            /// <param name="frameCounter">frame id of the result</param>
            /// <param name="configId">id of the configuration group the result belongs to.</param>
            /// <param name="parameterId">id of the result parameter.</param>
            /// <returns></returns>
            public virtual string GetResultParameter(uint frameCounter, string configId, string parameterId)
            { return string.Empty; }

            /// <summary>
            /// get the image of the given frame.
            /// </summary>
            /// <param name="frameCounter">frame id of the result</param>
            /// <returns></returns>
            public virtual Bitmap GetImage(uint frameCounter)
            { return null; }

            /// <summary>
            /// get the shapes of the given frame.
            /// </summary>
            /// <param name="frameCounter">frame id of the result</param>
            /// <returns></returns>
            public virtual IList<ElementShapeBase> GetShapes(uint frameCounter)
            { return null; }

            /// <summary>
            /// get the result list of the given frame.
            /// </summary>
            /// <param name="frameCounter">frame id of the result</param>
            /// <returns></returns>
            public virtual IList<ElementResult> GetResultList(uint frameCounter)
            { return null; }

            /// <summary>
            /// list all single existing parameter from the param file.
            /// </summary>
            /// <returns></returns>
            public virtual string[] ListParameterData()
            { return new string[0]; }

            /// <summary>
            /// checks if a parameter from the param file exists.
            /// </summary>
            /// <param name="configId">id of the configuration group the parameter belongs to.</param>
            /// <param name="parameterId">id of the single parameter.</param>
            /// <returns></returns>
            public virtual bool ExistsParameter(string configId, string parameterId)
            { return false; }

            /// <summary>
            /// checks if a parameter from the result file exists.
            /// </summary>
            /// <param name="frameCounter">frame id of the result</param>
            /// <param name="configId">id of the configuration group the result belongs to.</param>
            /// <param name="parameterId">id of the result parameter.</param>
            /// <returns></returns>
            public virtual bool ExistsResultParameter(uint frameCounter, string configId, string parameterId)
            { return false; }

            /// <summary>
            /// enable or disable the log messages.
            /// </summary>
            /// <param name="on">on = true, off = false</param>
            public virtual void GetLogMessages(bool on)
            {}

            /// <summary>
            /// send a vsx  file to the sensor via xml message
            /// </summary>
            /// <param name="xmlFilePath">path to the xml vsx file</param>
            public virtual void SendVsxFile(string xmlFilePath)
            {
                XmlTextReader reader =null;
                try
                {
                    reader = new XmlTextReader(xmlFilePath);
                    reader.XmlResolver = null;

                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(reader);
                    if (_vsxClient != null)
                    {
                        _vsxClient.SendXmlCommand(xmlDoc.InnerXml);
                    }
                }
                catch (Exception ex) 
                {
                    this.InternalErrorEvent(LORVINOR.Foundation.VsxFactory.ErrorTypes.LOAD_FILE_ERROR, ex.Message);
                }
				if (reader != null)
				{
					reader.Close();
				}
            }
        #endregion
		#region protected functions
		protected void SetLogMessageValue(int messageValue)
		{
			string value;
			if (messageValue == (int)LORVINOR.Foundation.Protocol.Xml.Vsx.LogMessage.LOG_ALL)
			{
				value = "0xFFFFFFFF";
			}
			else
			{
				value = "0x"+messageValue.ToString("X");
			}
			XmlDocument xmldoc = new XmlDocument();
			XmlElement el1 = xmldoc.CreateElement(Vsx.Elements.VSX.ToString());
			el1.SetAttribute(Vsx.FunctionAttributes.function.ToString(), Vsx.Modifiers.log.ToString());

			XmlElement el2 = xmldoc.CreateElement(Vsx.Elements.DEBUG.ToString());
			el2.SetAttribute(Vsx.Attributes.messages.ToString(), value);

			el1.AppendChild(el2);
			xmldoc.AppendChild(el1);
			
			_vsxClient.SendXmlCommand(xmldoc.InnerXml);
		}

        /// <summary>
        /// send a xmlstring to the sensor
        /// </summary>
        /// <param name="xmlCommand">xml string that should be sent</param>
        protected virtual void sendXmlCommand(string xmlCommand)
        {
            if (_vsxClient != null)
            {
                _vsxClient.SendXmlCommand(xmlCommand);
            }
        }
		#endregion
		#region vsx message handling
		void Connection_xmlDataReceived(VsxDataReceivedEvent data)
		{
			Client_xmlDataReceived(data);
		}

		protected virtual void Client_xmlDataReceived(VsxDataReceivedEvent data)
		{
		}

        /// <summary>
        /// Single parameter has been sent
        /// </summary>
        /// <param name="settingsVersion">Setting version of the sent parameter</param>
        /// <param name="configurationVersion">Configuration version of the sent parameter</param>
        /// <param name="configurationId">Configuration id of the sent parameter</param>
        /// <param name="parameterId">Parameter id of the sent parameter</param>
        /// <param name="value">Value of the sent parameter</param>
		protected virtual void setSingleData(string settingsVersion, string configurationVersion, string configurationId, string parameterId, string value)
		{	
			XmlDocument xmldoc = new XmlDocument();

			XmlElement el = xmldoc.CreateElement(Vsx.Elements.VSX.ToString());
			el.SetAttribute(Vsx.FunctionAttributes.function.ToString(), Vsx.Modifiers.set.ToString());
			el.SetAttribute(Vsx.FunctionAttributes.firstPackage.ToString(), Vsx.ConstantValues.yes.ToString());
			el.SetAttribute(Vsx.FunctionAttributes.nextPackage.ToString(), Vsx.ConstantValues.no.ToString());

			XmlElement el2 = xmldoc.CreateElement(Vsx.Elements.SENSOR.ToString());
            el2.SetAttribute(Vsx.Attributes.type.ToString(), _sensorType);
			
			XmlElement el3 = xmldoc.CreateElement(Vsx.Elements.SETTINGS.ToString());
            if (settingsVersion != string.Empty)
            {
                el3.SetAttribute(Vsx.Attributes.version.ToString(), settingsVersion);
            }

			XmlElement el4 = xmldoc.CreateElement(Vsx.Elements.CONFIGURATION.ToString());
            el4.SetAttribute(Vsx.Attributes.id.ToString(), configurationId);
            if (configurationVersion != string.Empty)
            {
                el4.SetAttribute(Vsx.Attributes.version.ToString(), configurationVersion);
            }

			XmlElement el5 = xmldoc.CreateElement(Vsx.Elements.PARAMETER.ToString());
            el5.SetAttribute(Vsx.Attributes.id.ToString(), parameterId);
            el5.SetAttribute(Vsx.Attributes.value.ToString(), value);

			el4.AppendChild(el5);
			el3.AppendChild(el4);
			el2.AppendChild(el3);
			el.AppendChild(el2);
			xmldoc.AppendChild(el);

			this.sendXmlCommand(xmldoc.InnerXml);
		}
		#endregion
		#region helper functions
		/// <summary>
		/// save the content of the given xml document to the internally saved filename.
		/// </summary>
		/// <param name="doc">document that should be saved</param>
		protected void SaveFileData(XmlDocument doc)
		{
			XmlNode root = doc.DocumentElement;

			if (root.FirstChild != null && root.FirstChild.Name == Vsx.Elements.SENSOR.ToString())
			{
                XmlNode firstNode = root.FirstChild;
                try
                {
                    string version = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
                    (firstNode as XmlElement).SetAttribute(Vsx.Attributes.latestCreationVsx.ToString(), version);
                }
                catch { }
                (firstNode as XmlElement).SetAttribute(Vsx.Attributes.permission.ToString(), _currentUserLevel.ToString());
                (firstNode as XmlElement).SetAttribute(Vsx.Attributes.isoStatus.ToString(), "0");
			}
			else
			{
				throw new Exception("invalid xml data received");
			}

			// create directory if necessary
			if (!Directory.Exists(Directory.GetParent(_filename).FullName))
			{
				Directory.CreateDirectory(Directory.GetParent(_filename).FullName);
			}

			string pwd = "<FILE_ENCRYPTION_PASSWORD>";
			string salt = "<FILE_ENCRYPTION_SALT>";

			System.Security.Cryptography.RijndaelManaged r = new System.Security.Cryptography.RijndaelManaged();
			r.KeySize = 256;
			r.BlockSize = 256;
			r.Mode = System.Security.Cryptography.CipherMode.CBC;

			System.Security.Cryptography.Rfc2898DeriveBytes deriveBytes = new System.Security.Cryptography.Rfc2898DeriveBytes(pwd, System.Text.Encoding.ASCII.GetBytes(salt), 999);
			r.IV = deriveBytes.GetBytes(r.BlockSize / 8);
			r.Key = deriveBytes.GetBytes(r.KeySize / 8);

			FileStream fs = null;
			System.Security.Cryptography.CryptoStream cs = null;

			try
			{
				if (_appendToFile)
				{
					fs = new FileStream(_filename, FileMode.Append, FileAccess.Write);
				}
				else
				{
					fs = new FileStream(_filename, FileMode.Create, FileAccess.Write);
				}

				byte[] buffer = System.Text.ASCIIEncoding.ASCII.GetBytes(root.FirstChild.OuterXml);
				if (TheSensor.Instance.Sensortype.StartsWith("LR300"))
				{
					// do not encrypt because lr300 reader cant precess encrypted files yet
					fs.Write(buffer, 0, buffer.Length);
				}
				else
				{
					// encrypt data
					cs = new System.Security.Cryptography.CryptoStream(fs, r.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);
					cs.Write(buffer, 0, buffer.Length);
				}

				if (SaveDataOnHddReceived != null)
				{
					SaveDataOnHddReceived();
				}
			}
			catch (Exception ex)
			{
				InternalErrorEvent(ErrorTypes.SAVE_FILE_ERROR, ex.Message);
			}

			if (cs != null)
			{
				cs.Close();
			}
			else if (fs != null)
			{
				fs.Close();
			}
		}

        /// <summary>
        /// invoke the event for an internal error.
        /// </summary>
        /// <param name="errorType">type of the error</param>
        /// <param name="errorDescr">description of the error</param>
        protected void InternalErrorEvent(ErrorTypes errorType, string errorDescr)
		{
			if (InternalError != null)
			{
				InternalError(errorType, errorDescr);
			}
		}

        /// <summary>
        /// invoke the event for setting that the data are saved on the sensor.
        /// </summary>
		protected void SaveDataEvent()
		{
			if (SaveDataOnSensorReceived != null)
			{
				SaveDataOnSensorReceived();
			}
		}

        /// <summary>
        /// invoke the event for an echo.
        /// </summary>
		protected void EchoEvent()
		{
			if (EchoReceived != null)
			{
				EchoReceived();
			}
		}

		/// <summary>
		/// fire the event for network settings.
		/// </summary>
		/// <param name="ipAddress"></param>
		/// <param name="mask"></param>
		/// <param name="gateway"></param>
		protected void NetworkReceivedEvent(string ipAddress, string mask, string gateway)
		{
			if (GetNetworkReceived != null)
			{
				GetNetworkReceived(ipAddress, mask, gateway);
			}
		}

		/// <summary>
		/// fire the event for an error message from the sensor.
		/// </summary>
		/// <param name="id">id of the error code.</param>
		/// <param name="name">name of the corresponding error id.</param>
		protected void ErrorEvent(string id, string name)
		{
			if (ErrorReceived != null)
			{
				ErrorReceived(id, name);
			}
		}

		/// <summary>
		/// fire the event for sensor informations
		/// </summary>
		/// <param name="sensorType">sensor type (PCD20N2...)</param>
		/// <param name="firmwareVersion">installed firmware version</param>
		/// <param name="macAddress">mac address of the current sensor</param>
		protected void SensorInformationDataEvent(string sensorType, string firmwareVersion, string macAddress)
		{
			if (SensorInformationDataReceived != null)
			{
				SensorInformationDataReceived(sensorType, firmwareVersion, macAddress);
			}
		}

		/// <summary>
		/// fire the event for parameter data
		/// </summary>
		/// <param name="modifier"></param>
		protected void ParameterDataEvent(DataModifier modifier)
		{
			if (ParameterDataReceived != null)
			{
				ParameterDataReceived(modifier);
			}
		}

		/// <summary>
		/// fire the event for log data
		/// </summary>
		/// <param name="logText">log text from the sensor.</param>
        /// <param name="logType">type of the log message</param>
        protected void LogDataEvent(string logText, LogMessageTypes logType)
		{
			if (LogDataReceived != null)
			{
				LogDataReceived(logText, logType);
			}
		}

		/// <summary>
		/// fire the event for the image
		/// </summary>
		/// <param name="status">Status of the image data</param>
		/// <param name="frameCounter">Frame counter of the image</param>
		/// <param name="image">The received image.</param>
		protected void ImageEvent(ImageTypes status, uint frameCounter, Bitmap image)
		{
			if (ImageReceived != null)
			{
				ImageReceived(status, frameCounter, image);
			}
		}

		/// <summary>
		/// fire the event for a single parameter change.
		/// </summary>
		/// <param name="configId">id of the configuration group the parameter belongs to.</param>
		/// <param name="parameterId">id of the changed parameter.</param>
		/// <param name="value">new value of the changed parameter.</param>
		protected void SingleDataReceivedEvent(string configId, string parameterId, string value)
		{
			if (SingleDataReceived != null)
			{
                SingleDataReceived(configId, parameterId, value);
			}
		}

        /// <summary>
        /// fire the event for a single parameter change.
        /// </summary>
        /// <param name="version">vsx version where the parameter was changed</param>
        /// <param name="configId">id of the configuration group the parameter belongs to.</param>
        /// <param name="parameterId">id of the changed parameter.</param>
        /// <param name="value">new value of the changed parameter.</param>
        protected void SpecificSingleDataReceivedEvent(UInt16 version, string configId, string parameterId, string value)
        {
            if (SpecificSingleDataReceived != null)
            {
                SpecificSingleDataReceived(version, configId, parameterId, value);
            }
        }

		/// <summary>
		/// fire the event for sensor result data.
		/// </summary>
		/// <param name="frameCounter">Frame counter of the result</param>
		protected void SensorResultDataReceivedEvent(UInt16 frameCounter)
		{
			if (SensorResultDataReceived != null)
			{
				SensorResultDataReceived(frameCounter);
			}
		}

		/// <summary>
		/// fire the event for sensor drawing element data.
		/// </summary>
		/// <param name="drawElement">The received drawing element.</param>
		protected void SensorDrawDataReceivedEvent(ElementShapeBase drawElement)
		{
			if (SensorDrawDataReceived != null)
			{
				SensorDrawDataReceived(drawElement);
			}
		}

		/// <summary>
		/// fire the event for all shape data after one shape data structure has been received
		/// </summary>
		/// <param name="frameCounter">Frame id of the result.</param>
		protected void ShapeDataReceivedEvent(UInt16 frameCounter)
		{
			if (ShapeDataReceived != null)
			{
				ShapeDataReceived(frameCounter);
			}
		}

		/// <summary>
		/// fire the event for the multi line data
		/// </summary>
		/// <param name="version">Version of the data.</param>
		/// <param name="frameCounter">Frame id of the result.</param>
		/// <param name="lines">Multi line struct received.</param>
		/// <param name="status">Status of the result.</param>
		/// <param name="drawResultData">A list of all elements drawn in the result drawing section</param>
		protected void MultiLineDataReceivedEvent(UInt16 version, UInt16 frameCounter, LineMulti lines, UInt16 status, DrawingResultContainer drawResultData)
		{
			if (DrawingResultReceived != null)
			{
				DrawingResultReceived(drawResultData);
			}
			if (MultiLineDataReceived != null)
			{
				MultiLineDataReceived(version, status, frameCounter, lines, drawResultData);
			}
			else if (LineDataReceived != null) // handling if just the line receive event exists
			{
				LineDataReceived(version, status, frameCounter, lines);
			}
			
		}

		/// <summary>
		/// fire the event for the line data
		/// </summary>
		/// <param name="version">Version of the data.</param>
		/// <param name="frameCounter">Frame id of the result.</param>
		/// <param name="lines">Multi line struct received.</param>
		/// <param name="status">Status of the result.</param>
		protected void LineDataReceivedEvent(UInt16 version, UInt16 frameCounter, LineMulti lines, UInt16 status)
		{
			if (LineDataReceived != null)
			{
				LineDataReceived(version, status, frameCounter, lines);
			}
		}

		/// <summary>
		/// fire the event when an xml datatransmission or reception has finished.
		/// </summary>
		/// <param name="xmlData"></param>
		/// <param name="fromSensor"></param>
		protected virtual void XmlDataTransmitEvent(string xmlData, bool fromSensor)
		{
		}
		/// <summary>
		/// remove all attributes from the xml except the ones, that are required for the sensor software
		/// </summary>
		/// <param name="node">root node - Vsx tag</param>
		private void removeNodeAttributes(XmlNode node)
		{
			if (node.Name == Vsx.Elements.PARAMETER.ToString() || node.Name == Vsx.Elements.CONFIGURATION.ToString())
			{
				node.Attributes.RemoveNamedItem(Vsx.Attributes.type.ToString());
			}

			foreach (Vsx.Attributes value in Enum.GetValues(typeof(Vsx.Attributes)))
			{
				if (value != Vsx.Attributes.type && value != Vsx.Attributes.id && value != Vsx.Attributes.value &&
					value != Vsx.Attributes.version && value != Vsx.Attributes.firmwareversion && value != Vsx.Attributes.latestCreationVsx &&
					value != Vsx.Attributes.contractor)
				{
					node.Attributes.RemoveNamedItem(value.ToString());
				}
			}
			if (node.ChildNodes.Count > 0 && node.ChildNodes[0].Name == Vsx.Elements.ERROR.ToString())
			{
				while (node.ChildNodes.Count > 0)
				{
					XmlNode node2 = node.ChildNodes[0];
					node.RemoveChild(node2);
				}
			}
			else
			{
				foreach (XmlNode el in node.ChildNodes)
				{
					removeNodeAttributes(el);
				}
			}
		}
		#endregion
	}
}
