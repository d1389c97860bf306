using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using LORVINOR.VsxProtocolDriver.Communication.Vsx;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Device;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.File;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport;
using LORVINOR.VsxProtocolDriver.Types;
using LORVINOR.VsxProtocolDriver.Types.Vsx;

namespace LORVINOR.VsxProtocolDriver.VsxFactory
{
    using Types = LORVINOR.Types;

    /// <summary>
    /// This is the main class to send and receive VSX commands.
    /// 
    /// </summary>
    public class VsxProtocolFactory
    {
        #region events

        /// <summary>
        /// Triggered on disconnect
        /// </summary>
        public event DisconnectReceivedEventHandler DisconnectReceived;

        /// <summary>
        /// Trigged on invalid vsx datas
        /// </summary>
        public event InvalidVsxDataReceivedEventHandler InvalidVsxDataReceived;

        /// <summary>
        /// Trigged when xml draw datas receiyed
        /// </summary>
        public event XmlDrawDataReceivedEventHandler XmlDrawDataReceived;

        /// <summary>
        /// Trigged when line datas received
        /// </summary>
        public event LineDataReceivedEventHandler LineDataReceived;

        /// <summary>
        /// Trigged when drawing result received
        /// </summary>
        public event DrawingResultReceivedEventHandler DrawingResultReceived;

        /// <summary>
        /// Trigged when status xml results received 
        /// </summary>
        public event XmlStatusDataReceivedEventHandler XmlStatusDataReceived;

        /// <summary>
        /// Trigged when debug data received
        /// </summary>
        public event DebugDataReceivedEventHandler DebugDataReceived;

        /// <summary>
        /// Trigged when sfx file saved on device
        /// </summary>
        public event SaveDataOnSensorReceivedEventHandler SaveDataOnSensorReceived;

        /// <summary>
        /// Trigged when session datas received or changed
        /// </summary>
        public event SessionDataReceivedEventHandler SessionDataReceived;

        /// <summary>
        /// Trigged when result datas received
        /// </summary>
        public event ResultDataReceivedEventHandler ResultDataReceived;

        /// <summary>
        /// Trigged when position datas (encoder) received
        /// </summary>
        public event PositionDataReceivedEventHandler PositionDataReceived;

        /// <summary>
        /// Trigged when begin transfering datas
        /// </summary>
        public event DataBeginReceivedEventHandler DataBeginReceived;

        /// <summary>
        /// Trigged on progress receiving datas
        /// </summary>
        public event DataProgressReceivedEventHandler DataProgressReceived;

        /// <summary>
        /// Trigged when done transfering
        /// </summary>
        public event DataEndReceivedEventHandler DataEndReceived;

        /// <summary>
        /// Trigged when xml data transfered from pc or sensor
        /// </summary>
        public event XmlDataTransmitEventHandler XmlDataTransmit;

        /// <summary>
        /// Trigged when get single parameter received
        /// </summary>
        public event GetSingleDataReceivedEventHandler GetSingleDataReceived;

        /// <summary>
        /// Trigged when get config parameters received
        /// </summary>
        public event GetConfigDataReceivedEventHandler GetConfigDataReceived;

        /// <summary>
        /// Trigged when get all parameters received
        /// </summary>
        public event GetAllDataReceivedEventHandler GetAllDataReceived;

        /// <summary>
        /// Trigged when sensor information received
        /// </summary>
        public event SensorInformationDataReceivedEventHandler SensorInformationDataReceived;

        /// <summary>
        /// Trigged when device status received
        /// </summary>
        public event DeviceStatusDataReceivedEventHandler DeviceStatusDataReceived;

        /// <summary>
        /// Trigged when echo received
        /// </summary>
        public event EchoReceivedEventHandler EchoReceived;

        /// <summary>
        /// Trigged when sensor version received
        /// </summary>
        public event VersionReceivedEventHandler VersionReceived;

        /// <summary>
        /// Trigged when sensor network informations received
        /// </summary>
        public event GetNetworkReceivedEventHandler GetNetworkReceived;

        /// <summary>
        /// Trigged when log message received
        /// </summary>
        public event GetLogReceivedEventHandler GetLogReceived;

        /// <summary>
        /// Trigged when device error received
        /// </summary>
        public event ErrorReceivedEventHandler ErrorReceived;

        /// <summary>
        /// Trigged when testsystem data received
        /// </summary>
        public event TestSystemDataReceivedEventHandler TestSystemDataReceived;

        /// <summary>
        /// Trigged when sensor accepted current command
        /// </summary>
        public event AcceptDataReceivedEventHandler AcceptDataReceived;

        /// <summary>
        /// Trigged when received data saved on pc hdd
        /// </summary>
        public event SaveDataOnHddReceivedEventHandler SaveDataOnHddReceived;

        /// <summary>
        /// Trigged when factory reset request was sent to sensor
        /// </summary>
        public event FactoryResetReceivedEventHandler FactoryResetReceived;

        #endregion

        private readonly Dictionary<int, VsxDevice> _vsxClientList = new Dictionary<int, VsxDevice>();

        /// <summary>
        /// Contains the current device connection informations
        /// </summary>
        public Types.Device CurrentDeviceInformation { get; private set; }

        /// <summary>
        /// a list of VsxLogMessages;
        /// </summary>
        public BlockingList<VsxLogMessage> LogMessageList;

        /// <summary>
        /// containers per connection id
        /// </summary>
        public BlockingList<IVsxDynamicContainer> ContainerMessageList;

        // attributes used for get/setall operations
        private string _filename = string.Empty;
        private const int EthernetConnectionTimeoutMs = 1000;
        private int _currentUserLevel;
        private bool _appendToFile;

        private string _paramSetName;
        private int _paramSetIndex;

        /// <summary>
        /// VsxProtocolFactory CTor
        /// 
        /// if you are using a third-party device with a custom protocol, please
        /// inherit the class from this and call this ctor as base();
        /// 
        /// </summary>
        public VsxProtocolFactory()
        {
            // These are placeholder values until a connect overload sets the real device. Members
            // that index DeviceConnectionsList with PrimaryVsxConnection rely on this entry
            // existing.
            CurrentDeviceInformation = new Types.Device()
            {
                IpAddress = "0.0.0.0",
                PhysicalPort = 0,
                SensorType = string.Empty,
                SensorName = string.Empty,
            };

            CurrentDeviceInformation.DeviceConnectionsList.Add(Types.DeviceConnection.Id.PrimaryVsxConnection,
                new Types.DeviceConnection(
                    0,
                    new List<Types.DeviceConnection.TransportSecurityType>() { Types.DeviceConnection.TransportSecurityType.Unecrypted },
                    new List<Types.DeviceConnection.AuthenticationType>() { Types.DeviceConnection.AuthenticationType.NoAuthentication },
                    Types.DeviceConnection.ProtocolType.Binary,
                    Types.DeviceConnection.TransportType.Udp,
                    Types.DeviceConnection.Type.Undefined))
            ;
        }

        #region Connect
        /// <summary>
        /// Connect to ethernet based device
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <param name="sensorType"></param>
        /// <param name="connectionType"></param>
        /// <param name="connectionId"></param>
        /// <param name="timeoutMs"></param>
        /// <returns>true on success otherwise error</returns>
        public (bool, Types.Error) ConnectEthernetDevice(string ip, int port, string sensorType = "", Types.DeviceConnection.Type connectionType = Types.DeviceConnection.Type.Ethernet, int connectionId = 0, int timeoutMs = EthernetConnectionTimeoutMs)
        {
            var device = new Types.Device()
            {
                IpAddress = ip,
                PhysicalPort = port,
                SensorType = sensorType,
                SensorName = sensorType,
            };
            // DorbeVex devices speak XML and everything else speaks binary. The transport is
            // always recorded as Udp here, even though the connection itself is TCP.
            device.DeviceConnectionsList.Add(Types.DeviceConnection.Id.PrimaryVsxConnection,
                new Types.DeviceConnection(
                    port,
                    new List<Types.DeviceConnection.TransportSecurityType>() { Types.DeviceConnection.TransportSecurityType.Unecrypted },
                    new List<Types.DeviceConnection.AuthenticationType>() { Types.DeviceConnection.AuthenticationType.NoAuthentication },
                    (connectionType == Types.DeviceConnection.Type.DorbeVex) ? Types.DeviceConnection.ProtocolType.Xml: Types.DeviceConnection.ProtocolType.Binary,
                    Types.DeviceConnection.TransportType.Udp,
                    connectionType)
                );

            if (connectionType == Types.DeviceConnection.Type.DorbeVex) 
            {
                // DorbeVex adds a second XML connection on the next port, for example 5000 →
                // 5001, for sensor state data. Only the primary connection is opened here.
                device.DeviceConnectionsList.Add(Types.DeviceConnection.Id.SensorStateConnection,
                new Types.DeviceConnection(
                    port+1, // sensor state port
                    new List<Types.DeviceConnection.TransportSecurityType>() { Types.DeviceConnection.TransportSecurityType.Unecrypted },
                    new List<Types.DeviceConnection.AuthenticationType>() { Types.DeviceConnection.AuthenticationType.NoAuthentication },
                    Types.DeviceConnection.ProtocolType.Xml,
                    Types.DeviceConnection.TransportType.Udp,
                    connectionType)
                );
            }

            // This overload always connects the primary connection.
            return ConnectEthernetDevice(device, Types.DeviceConnection.Id.PrimaryVsxConnection, connectionId, timeoutMs);
        }

        /// <summary>
        /// Connect to ethernet based device
        /// </summary>
        /// <param name="device">a device configuration</param>
        /// <param name="deviceConnectionId">use device.DeviceConnectionsList[XYZ] to get the id</param>
        /// <param name="connectionId"></param>
        /// <param name="timeoutMs"></param>
        /// <returns>true on success otherwise error</returns>
        public (bool, Types.Error) ConnectEthernetDevice(Types.Device device, Types.DeviceConnection.Id deviceConnectionId = Types.DeviceConnection.Id.PrimaryVsxConnection, int connectionId = 0, int timeoutMs= EthernetConnectionTimeoutMs)
        {
            // The device configuration is replaced before the connection is attempted, so a failed
            // connect still leaves this device as current.
            CurrentDeviceInformation = device;

            return ConnectEthernetDevice(deviceConnectionId, connectionId, timeoutMs);
        }

        /// <summary>
        /// Connect to ethernet based device
        /// </summary>
        /// <param name="deviceConnectionId">use device.DeviceConnectionsList[XYZ] to get the id</param>
        /// <param name="connectionId"></param>
        /// <param name="timeoutMs"></param>
        /// <returns>true on success otherwise error</returns>
        public (bool, Types.Error) ConnectEthernetDevice(Types.DeviceConnection.Id deviceConnectionId = Types.DeviceConnection.Id.PrimaryVsxConnection, int connectionId = 0, int timeoutMs = EthernetConnectionTimeoutMs)
        {
            VsxDevice client = null;
            // network connection
            var socket = new TcpClient();
            // A 1 MiB receive buffer is used, with Nagle's algorithm turned off so short commands
            // go out without delay.
            socket.ReceiveBufferSize = 1024 * 1024;
            socket.NoDelay = true;

            try
            {
                // BeginConnect plus a wait handle gives the connection a timeout, because
                // TcpClient.Connect has none of its own. An unknown deviceConnectionId throws
                // KeyNotFoundException inside the try block and is reported as a connection error.
                var result = socket.BeginConnect(CurrentDeviceInformation.IpAddress, CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].PortNumber, null, null);

                if (!result.AsyncWaitHandle.WaitOne(timeoutMs, false))
                {
                    // Closing the socket on timeout abandons the pending connect, so the socket is
                    // not left half-open.
                    socket.Close();
                    return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Connection {CurrentDeviceInformation.IpAddress}:{CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].PortNumber} attempt timeout"});
                }

                // EndConnect rethrows any connect failure, such as a refused connection, and the
                // catch below turns it into an error result.
                socket.EndConnect(result);
            }
            catch (Exception ex)
            {
                // Every failure is reported as ErrorConnectionTimeout, including a refused
                // connection or an unresolvable host. The message text holds the actual reason.
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Connection {CurrentDeviceInformation.IpAddress}:{CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].PortNumber} error: {ex.Message}" });
            }

            // A connection type that matches neither case leaves client null, and the method
            // returns an error below. On that path the connected socket is not closed.
            switch (CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].ConnectionType)
            {
                case Types.DeviceConnection.Type.Ethernet:

                    // These queues are replaced on every connect, so items still queued from an
                    // earlier connection are discarded.
                    ContainerMessageList = new BlockingList<IVsxDynamicContainer>(1);
                    LogMessageList = new BlockingList<VsxLogMessage>(100);

                    // Only the first listed transport security type decides between a plain client
                    // and an encrypted client.
                    client = CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].TransportSecurityTypes[0] == Types.DeviceConnection.TransportSecurityType.Unecrypted
                        ? ClientFactory.CreateEthernetClient(socket)
                        : ClientFactory.CreateEncryptedEthernetClient(socket);
                    break;

                case Types.DeviceConnection.Type.DorbeVex:

                    client = ClientFactory.CreateDorbeVexClient(CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].ConnectionType, CurrentDeviceInformation.SensorType, socket);

                    ContainerMessageList = new BlockingList<IVsxDynamicContainer>(1);
                    LogMessageList = new BlockingList<VsxLogMessage>(100);
                    break;
            }

            if (client == null)
            {
                return (false, new Types.Error() {Id = ErrorId.ErrorConnectionTimeout, Message = $"Error creating client {CurrentDeviceInformation.IpAddress}:{CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].PortNumber}" });
            }

            // Connect runs before the event handlers are attached, so data arriving during Connect
            // is not delivered through Client_xmlDataReceived. The flag is true when the last
            // known VSX major version is 4 or higher.
            client.Connect(CurrentDeviceInformation.DeviceVsxVersionMajor >= 4);
            client.vsxDataReceived += Client_xmlDataReceived;
            client.vsxClientDisconnected += _vsxClient_OnDisconnect;
            client.RunKeepAlive = true;
            // Reusing a connectionId replaces the earlier client in the map without disconnecting
            // it first.
            _vsxClientList[connectionId] = client;

            // The client stays in the map even when it failed to connect, so
            // Connected(connectionId) then reports false rather than the id being unknown.
            if (!_vsxClientList[connectionId].Connected)
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Client {CurrentDeviceInformation.IpAddress}:{CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].PortNumber} not connected" });
            }

            return (true, new Types.Error());
        }


        /// <summary>
        /// Connect to serial based device
        /// </summary>
        /// <param name="connectionType"></param>
        /// <param name="portName"></param>
        /// <param name="sensorType"></param>
        /// <param name="baudrate"></param>
        /// <param name="headAddress"></param>
        /// <param name="connectionId"></param>
        /// <returns>true on success otherwise error</returns>
        public (bool, Types.Error) ConnectSerialDevice(Types.DeviceConnection.Type connectionType, string portName, string sensorType = "", int baudrate = 115200, string headAddress = "0", int connectionId = 0)
        {
            var device = new Types.Device()
            {
                ComPort = portName,
                Baudrate = baudrate,
                Headaddress = headAddress,
                SensorType = sensorType,
                SensorName = sensorType,
            };

            device.DeviceConnectionsList.Add(Types.DeviceConnection.Id.PrimaryVsxConnection,
                new Types.DeviceConnection(
                    0,
                    new List<Types.DeviceConnection.TransportSecurityType>() { Types.DeviceConnection.TransportSecurityType.Unecrypted },
                    new List<Types.DeviceConnection.AuthenticationType>() { Types.DeviceConnection.AuthenticationType.NoAuthentication },
                    Types.DeviceConnection.ProtocolType.Xml,
                    Types.DeviceConnection.TransportType.RS232,
                    connectionType));
            
            return ConnectSerialDevice(device, Types.DeviceConnection.Id.PrimaryVsxConnection, connectionId);
        }

        /// <summary>
        /// Connect to serial based device
        /// </summary>
        /// <param name="device">a device configuration</param>
        /// <param name="deviceConnectionId">use device.DeviceConnectionsList[XYZ] to get the id</param>
        /// <param name="connectionId"></param>
        /// <returns>true on success otherwise error</returns>
        public (bool, Types.Error) ConnectSerialDevice(Types.Device device, Types.DeviceConnection.Id deviceConnectionId = Types.DeviceConnection.Id.PrimaryVsxConnection, int connectionId = 0)
        {
            // The device replaces the current one before the connect attempt, the same as on the
            // Ethernet path.
            CurrentDeviceInformation = device;

            return ConnectSerialDevice(deviceConnectionId, connectionId);
        }

        /// <summary>
        /// Connect to serial based device
        /// </summary>
        /// <param name="deviceConnectionId">use device.DeviceConnectionsList[XYZ] to get the id</param>
        /// <param name="connectionId"></param>
        /// <returns>true on success otherwise error</returns>
        public (bool, Types.Error) ConnectSerialDevice(Types.DeviceConnection.Id deviceConnectionId = Types.DeviceConnection.Id.PrimaryVsxConnection, int connectionId = 0)
        {
            // The Ethernet path sets RunKeepAlive and does not subscribe to the begin, progress
            // and end transfer events. The serial path does the opposite.
            VsxDevice client = null;
            switch (CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].ConnectionType )
            {
                // All serial and USB variants share one plugin client. Any other connection type
                // leaves client null.
                case Types.DeviceConnection.Type.Serial232:
                    case Types.DeviceConnection.Type.Serial422:
                        case Types.DeviceConnection.Type.Serial485:
                            case Types.DeviceConnection.Type.Serial422Loop485:
                                case Types.DeviceConnection.Type.Serial232Loop485:
                                case Types.DeviceConnection.Type.USB:
                client = ClientFactory.CreateDorbeVexClient(CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].ConnectionType,
                        CurrentDeviceInformation.SensorType,
                        CurrentDeviceInformation.ComPort,
                        CurrentDeviceInformation.Baudrate,
                        CurrentDeviceInformation.Headaddress);

                    ContainerMessageList = new BlockingList<IVsxDynamicContainer>(1);
                    LogMessageList = new BlockingList<VsxLogMessage>(100);
                    // Here Connect runs before the null check and before the handlers are
                    // attached, the same ordering as on the Ethernet path.
                    client.Connect(CurrentDeviceInformation.DeviceVsxVersionMajor >= 4);
                    break;
            }

            if (client == null)
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Error creating client {CurrentDeviceInformation.SensorType}:{CurrentDeviceInformation.ComPort}" });
            }

            client.vsxDataReceived += Client_xmlDataReceived;
            client.vsxClientDisconnected += _vsxClient_OnDisconnect;

            client.vsxBeginDataReceived += _vsxClient_vsxBeginDataReceived;
            client.vsxProgressDataReceived += _vsxClient_vsxProgressDataReceived;
            client.vsxEndDataReceived += _vsxClient_vsxEndDataReceived;

            _vsxClientList[connectionId] = client;

            if (!_vsxClientList[connectionId].Connected) 
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Client {CurrentDeviceInformation.SensorType}:{CurrentDeviceInformation.ComPort} not connected" });
            }

            return (true, new Types.Error());
        }

        /// <summary>
        /// returns true if connected
        /// </summary>
        /// <returns></returns>
        public bool Connected(int connectionId)
        {
            // Checking the key first keeps the indexer from throwing for an unknown id.
            return _vsxClientList.ContainsKey(connectionId) && _vsxClientList[connectionId].Connected;
        }

        /// <summary>
        /// returns true if the default connection is connected
        /// </summary>
        /// <returns></returns>
        public bool Connected()
        {
            return Connected(0);
        }



        /// <summary>
        /// Disconnect from device.
        /// Internal use by the _vsxClient_OnDisconnect 
        /// do not call from outside since Disconnected is triggered by events
        /// </summary>
        private void DisconnectClient(VsxDevice client)
        {
            // The handlers are detached before Disconnect, so a disconnect event raised by the
            // client itself does not come back into this class.
            client.vsxDataReceived -= Client_xmlDataReceived;
            client.vsxClientDisconnected -= _vsxClient_OnDisconnect;

            client.vsxBeginDataReceived -= _vsxClient_vsxBeginDataReceived;
            client.vsxProgressDataReceived -= _vsxClient_vsxProgressDataReceived;
            client.vsxEndDataReceived -= _vsxClient_vsxEndDataReceived;

            client.Disconnect();
        }

        private void DisconnectAllClients()
        {
            // The map is not cleared here. The callers decide whether the entries are removed.
            foreach (var client in _vsxClientList.Values)
            {
                DisconnectClient(client);
            }
        }

        /// <summary>
        /// Disconnect from device.
        /// </summary>
        public void Disconnect(int connectionId)
        {
            VsxDevice client;
            if (!_vsxClientList.TryGetValue(connectionId, out client))
            {
                return;
            }
            // The entry is removed before DisconnectClient runs, so nothing looking the id up
            // during teardown finds a client that is closing.
            _vsxClientList.Remove(connectionId);
            DisconnectClient(client);
        }

        /// <summary>
        /// Disconnect from device.
        /// 
        /// Do not call this method inside of an event response !
        /// </summary>
        private void _vsxClient_OnDisconnect(string errorString)
        {
            // One client reporting an error tears down every client but keeps them in the map.
            // Connected() then returns false for those ids while the entries remain.
            DisconnectAllClients();

            DisconnectReceived?.Invoke(DisconnectEvent.DisconnectOnError, errorString);
        }

        /// <summary>
        /// disconnect from all devices
        /// </summary>
        public void DisconnectAll()
        {
            DisconnectAllClients();
            // Clearing the map after DisconnectAllClients drops the dead clients, so the ids are
            // unknown afterwards.
            _vsxClientList.Clear();

            _filename = string.Empty;
            _paramSetName = string.Empty;

            // User level 2 is the reset value used wherever save state is cleared.
            // SaveSettingsToFile defaults it to 4.
            _currentUserLevel = 2;
            _appendToFile = false;
            _paramSetIndex = 0;
            _paramSetName = string.Empty;

            // The queues are disposed but the fields keep their references, so the ?. guards in
            // Client_xmlDataReceived do not protect against a disposed queue if data is still
            // arriving.
            ContainerMessageList?.Dispose();
            LogMessageList?.Dispose();

            DisconnectReceived?.Invoke(DisconnectEvent.DisconnectByClient, "Disconnect called by client");
        }
        #endregion

        #region Commands
        #region CoreCommands

        /// <summary>
        /// Send a custom XML command
        /// </summary>
        /// <param name="xmlCommand"></param>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SendXmlCommand(string xmlCommand, ushort packageId = 0, int connectionId = 0)
        {
            // This check also covers ids that were never connected, so the indexer on the next
            // line does not throw.
            if (!Connected(connectionId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Connection id {connectionId} not found" });
            }

            if (!_vsxClientList[connectionId].SendXmlCommand(xmlCommand, packageId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = "Device not connected" });
            }

            // XmlDataTransmit reports outgoing XML only after a successful send, with fromSensor
            // set to false.
            XmlDataTransmitEvent(xmlCommand, false);

            return (true, new Types.Error());
        }
        #endregion

        #region CommandLoadSensorSettings

        /// <summary>
        /// Command LoadSensorSettings - Loads sensor settings from device to hdd
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) LoadSensorSettings(ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateGetMessage(Modifiers.LoadSensorSettings);
            return SendXmlCommand(xml, packageId, connectionId);
        }
        #endregion

        #region CommandSaveSensorSettings

        /// <summary>
        /// Command SaveSensorSettings - Saves sensor settings to device flash
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SaveSensorSettings(ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateGetMessage(Modifiers.SaveSensorSettings);
            return SendXmlCommand(xml, packageId, connectionId);
        }
        #endregion

        #region CommandGetNetwotkSettings
        /// <summary>
        /// Command GetNetworkSettings - Gets sensor network settings via Ethernet
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) GetNetworkSettings(ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateGetMessage(Modifiers.GetNetworkSettings);
            return SendXmlCommand(xml, packageId, connectionId);
        }
        #endregion

        #region CommandSetNetwotkSettings
        /// <summary>
        /// Command SetNetworkSettings - Sets sensor network settings via Ethernet
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="networkMask"></param>
        /// <param name="gateway"></param>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SetNetworkSettings(string ipAddress, string networkMask, string gateway, ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateSetNetworkSettingsMessage(ipAddress, networkMask, gateway);
            return SendXmlCommand(xml, packageId, connectionId);
        }

        /// <summary>
        /// Command SetNetworkSettingsUdp - Sets sensor network settings via Udp
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="networkMask"></param>
        /// <param name="gateway"></param>
        public static async Task<(bool, Types.Error)> SetNetworkSettingsUdp(string ipAddress, string networkMask, string gateway, string macAddress)
        {
            var xml = VsxSendDataFunctions.CreateSetNetworkSettingsUdpMessage(ipAddress, networkMask, gateway, macAddress);

            var udpClient = ClientFactory.CreateUdpClient();

            // The set command is sent by broadcast, so a device can be reached even when its
            // current address is unknown or in another subnet. The 1 passed here is meaningful to
            // SendUdpCommand and is passed as is.
            var status = await udpClient.SendUdpCommand(xml, 1, IPAddress.Broadcast);

            udpClient.Disconnect();

            // The error is always empty. Failure is reported only by the returned flag.
            return (status, new Types.Error());
        }

        /// <summary>
        /// SendImage - Sends single image to device
        /// </summary>
        /// <param name="bitmap">Image to send</param>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SendImage(Bitmap bitmap, ushort packageId = 0, int connectionId = 0)
        {
            if (!Connected(connectionId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Connection id {connectionId} not found" });
            }

            if (!_vsxClientList[connectionId].SendImage(bitmap, packageId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = "Device not connected" });
            }

            return (true, new Types.Error());
        }
        #endregion

        #region CommandGetAllParameters

        /// <summary>
        /// Command GetAllParameters - Get all parameters of sensor
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) GetAllParametersFromSensor(ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateGetMessage(Modifiers.GetAllParameters);
            return SendXmlCommand(xml, packageId, connectionId);
        }

        /// <summary>
        /// Command LoadDefaultParameters - Loads default parameters from sensor database
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) LoadDefaultParameters(ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateGetMessage(Modifiers.LoadDefaultParameters);
            return SendXmlCommand(xml, packageId, connectionId);
        }

        /// <summary>
        /// Command SendFactoryReset - Loads factory reset settings on sensor
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SendFactoryReset(ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateGetMessage(Modifiers.FactoryReset);
            return SendXmlCommand(xml, packageId, connectionId);
        }

        /// <summary>
        /// Command DeviceStatus - Reads device status
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) GetSensorStatus(ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateGetMessage(Modifiers.Status);
            // Status commands go through SendDeviceStatusCommand rather than SendXmlCommand, so no
            // XmlDataTransmit event is raised for them.
            if (!Connected(connectionId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Connection id {connectionId} not found" });
            }

            if (!_vsxClientList[connectionId].SendDeviceStatusCommand(xml, packageId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = "Device not connected" });
            }

            return (true, new Types.Error());
        }

        /// <summary>
        /// Command DeviceSubscribeStatus - Subscribe device status
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SubscribeSensorStatus(ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateGetMessage(Modifiers.SubscribeStatus);
            if (!Connected(connectionId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Connection id {connectionId} not found" });
            }

            if (!_vsxClientList[connectionId].SendDeviceStatusCommand(xml, packageId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = "Device not connected" });
            }

            return (true, new Types.Error());
        }

        /// <summary>
        /// Command DeviceUnsubscribeStatus - Unsubscribe device status
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) UnsubscribeSensorStatus(ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateGetMessage(Modifiers.UnsubscribeStatus);
            if (!Connected(connectionId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Connection id {connectionId} not found" });
            }

            if (!_vsxClientList[connectionId].SendDeviceStatusCommand(xml, packageId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = "Device not connected" });
            }

            return (true, new Types.Error());
        }
        #endregion


        #region CommandSessionDatas
        /// <summary>
        /// Command SessionLogin - Log into selected device as user/service
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SendSessionLogin(string username, string password, ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateSendSessionLoginMessage(username, password);
            if (!Connected(connectionId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Connection id {connectionId} not found" });
            }

            // Session commands use a separate send path and are not echoed through
            // XmlDataTransmit, so the credentials are not passed to that event.
            if (!_vsxClientList[connectionId].SendSessionCommand(xml, packageId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = "Device not connected" });
            }

            return (true, new Types.Error());
        }

        /// <summary>
        /// Password Command DeviceAuthentication - Initialize new device for senid password.
        /// Password and ModeName must be defined as constants in your software.
        /// Do not get the values from this methods.
        /// </summary>
        /// <param name="password"></param>
        /// <param name="mode"></param>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SendSessionInitializeDeviceMessage(string password, DeviceAuthenticationMode mode, ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateSendSessionInitializeDeviceMessage(password, mode);
            if (!Connected(connectionId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Connection id {connectionId} not found" });
            }

            if (!_vsxClientList[connectionId].SendSessionCommand(xml, packageId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = "Device not connected" });
            }

            return (true, new Types.Error());
        }

        /// <summary>
        /// Command SessionSetPassword - Log in as service and changes user password
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="forUsername"></param>
        /// <param name="newPassword"></param>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SendSessionSetPassword(string username, string password, string forUsername, string newPassword, ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateSendSessionSetPasswordMessage(username, password, forUsername, newPassword);
            if (!Connected(connectionId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Connection id {connectionId} not found" });
            }

            if (!_vsxClientList[connectionId].SendSessionCommand(xml, packageId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = "Device not connected" });
            }

            return (true, new Types.Error());
        }

        /// <summary>
        /// Command SessionLogout - Log out from sensor
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SendSessionLogout(ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateSendSessionLogoutMessage();
            if (!Connected(connectionId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Connection id {connectionId} not found" });
            }

            if (!_vsxClientList[connectionId].SendSessionCommand(xml, packageId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = "Device not connected" });
            }

            return (true, new Types.Error());
        }

        /// <summary>
        /// Command SessionKeepAlive - Send keep alive
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SendSessionKeepAlive(ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateSendSessionKeepAliveMessage();
            if (!Connected(connectionId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Connection id {connectionId} not found" });
            }

            // Unlike the other session commands, keep-alive uses the plain XML send and skips the
            // transmit event.
            if (!_vsxClientList[connectionId].SendXmlCommand(xml, packageId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = "Device not connected" });
            }

            return (true, new Types.Error());
        }
        #endregion

        #region Helper

        #region SaveSettingsToFile
        /// <summary>
        /// Save settings from connected sensor to hdd
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="userLevel"></param>
        /// <param name="appendToFile"></param>
        /// <param name="packageId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SaveSettingsToFile(string filename, int userLevel = 4, bool appendToFile = false, ushort packageId = 0)
        {
            // These fields are read when the GetAllParameters reply arrives. Another
            // SaveSettingsToFile before that reply overwrites them, and only one save can be
            // pending at a time.
            _filename = filename;
            _currentUserLevel = userLevel;
            _appendToFile = appendToFile;

            // The request always goes to connection 0 because no connectionId is passed.
            return GetAllParametersFromSensor(packageId);
        }
        #endregion

        #region SaveParametersetToFile
        /// <summary>
        /// Sets the file name and index used when a parameter set is received
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="index"></param>
        public void SaveParametersetToFile(string filename, int index)
        {
            _paramSetName = filename;
            _paramSetIndex = index;
        }
        #endregion

        #region SaveMessageToFile

        /// <summary>
        /// Save message to file. Feature to store feature messages is not active right now in the vsx driver. You need to create your own message class for that.
        ///
        /// To save image data, you have to use SaveDataToFile
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="message"></param>
        public static (bool, Types.Error) SaveMessageToFile(string filename, IVsxMessageBase message)
        {
            return WriterFunctions.SaveData(filename, message);
        }

        /// <summary>
        /// Save xml doc to file. Need getAll or get over packageid for save
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="filename"></param>
        /// <param name="userLevel"></param>
        /// <returns></returns>
        public (bool, Types.Error) SaveDocToFile(XmlDocument doc, string filename, int userLevel)
        {
            // _appendToFile is not set from the arguments here. The value left by an earlier
            // SaveSettingsToFile is used, and this method does not reset it.
            _filename = filename;
            _currentUserLevel = userLevel;

            // Save the configuration
            var saveSettings = VsxReceiveDataFunctions.SaveFileData(
                doc,
                CurrentDeviceInformation.SensorType,
                _filename,
                _appendToFile,
                _currentUserLevel);

            if (saveSettings.Item1)
            {
                SaveDataOnHddReceived?.Invoke(0);
            }

            // The shared save state is reset after the write, so a GetAll reply that arrives later
            // is raised as an event instead of being saved.
            _filename = string.Empty;
            _currentUserLevel = 2;

            if (!saveSettings.Item1)
            {
                return (false, new Types.Error() { Message = saveSettings.Item2, Id = ErrorId.ErrorInvalidMessage });
            }

            return (true, new Types.Error());
        }

        /// <summary>
        /// Save 3d pointcloud file (business edition only). This is a special version of the mesh format. Meshlab support this kind of format natively.
        /// You need to create an image data 2 (16 bit) container for depth, x and z direction by a 3d sensor, for example using a calibrator
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <returns></returns>
        public static (bool, Types.Error) Save3DPointCloudData(string filename, VsxImageData2Message x, VsxImageData2Message y, VsxImageData2Message z)
        {
            return WriterFunctions.SaveImageDataPcdFormat(filename, new[] { x, y, z });
        }
        #endregion

        /// <summary>
        /// Command SendImage - Upload filename to sensor
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) UploadData(string filename, ushort packageId = 0, int connectionId = 0)
        {
            var message = ReaderFunctions.LoadData(filename, packageId);

            // A file that loads but has no matching connection id is still reported as a success.
            if (message.Item1 && _vsxClientList.ContainsKey(connectionId))
            {
                _vsxClientList[connectionId].SendData(message.Item2);
            }

            return (message.Item1, message.Item3);
        }


        /// <summary>
        /// Loads parameters from a saved file and sends them to the device
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SetMultipleParameters(string filename, ushort packageId = 0, int connectionId = 0)
        {
            // The protocol type always comes from the primary connection, whatever connectionId is
            // passed. The final argument selects a partial set rather than SetAll.
            var xml = VsxSendDataFunctions.CreateSetAllParametersMessage(filename, CurrentDeviceInformation.DeviceConnectionsList[Types.DeviceConnection.Id.PrimaryVsxConnection].ConnectionProtocolType, false);

            if (xml.Item1)
            {
                return SendXmlCommand(xml.Item2, packageId, connectionId);
            }

            return (false, new Types.Error() { Message = xml.Item3, Id = ErrorId.ErrorInvalidMessage });
        }

        /// <summary>
        /// Send parameter settings to device without xml command
        /// </summary>
        /// <param name="parameterXml"></param>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SetMultipleParameters(XmlNode parameterXml, ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateSetParameterListMessage(parameterXml, CurrentDeviceInformation.SensorType);

            if (xml.Item1)
            {
                return SendXmlCommand(xml.Item2, packageId, connectionId);
            }

            return (false, new Types.Error() { Message = xml.Item3, Id = ErrorId.ErrorInvalidMessage });
        }

        /// <summary>
        /// Send loaded settings with SetAll command
        /// </summary>
        /// <param name="parameterXml"></param>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SetAllParameters(XmlNode parameterXml, ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateSetAllParametersMessage(parameterXml, CurrentDeviceInformation.DeviceConnectionsList[Types.DeviceConnection.Id.PrimaryVsxConnection].ConnectionProtocolType, true);

            if (xml.Item1)
            {
                return SendXmlCommand(xml.Item2, packageId, connectionId);
            }

            return (false, new Types.Error() { Message = xml.Item3, Id = ErrorId.ErrorInvalidMessage });
        }

        /// <summary>
        /// SetAllParameters - Loads settings from saved XML file, then loads into the device
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SetAllParameters(string filename, ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateSetAllParametersMessage(filename, CurrentDeviceInformation.DeviceConnectionsList[Types.DeviceConnection.Id.PrimaryVsxConnection].ConnectionProtocolType, true);
            if (xml.Item1)
            {
                return SendXmlCommand(xml.Item2, packageId, connectionId);
            }

            return (false, new Types.Error() { Message = xml.Item3, Id = ErrorId.ErrorInvalidMessage });
        }

        /// <summary>
        /// GetUdpDeviceList - Gets a list of connected sensors that are broadcasting on the network
        /// </summary>
        public static async Task<(bool, List<IVsxDeviceInformation>, Types.Error)> GetUdpDeviceList()
        {
            var xml = VsxSendDataFunctions.CreateGetMessage(Modifiers.Ping);
            var udpClient = ClientFactory.CreateUdpClient();

            // The 2 passed here differs from the 1 used by the set commands and is passed to
            // SendUdpCommand as is. Replies are gathered only after the awaited send finishes.
            await udpClient.SendUdpCommand(xml, 2, IPAddress.Broadcast);

            var udpList = udpClient.GetDeviceList();

            udpClient.Disconnect();

            var ping =  VsxReceiveDataFunctions.ParseUdpDeviceList(udpList);
            if (ping.Item1)
            {
                return (true, ping.Item2, new Types.Error());
            }

            // The parsed list is returned even on failure, so callers can still inspect any
            // partial results.
            return (false, ping.Item2, new Types.Error() { Message = ping.Item3, Id = ErrorId.ErrorParseDataFailed });
        }

        public static async Task<(bool, IVsxDeviceInformation, Types.Error)> GetSingleUdpDevice(string ip)
        {
            var xml = VsxSendDataFunctions.CreateGetMessage(Modifiers.Ping);
            IPAddress ipAddress;
            try
            {
                // IPAddress.Parse throws FormatException on text it cannot read. The exception is
                // turned into an error result.
                ipAddress = IPAddress.Parse(ip);
            }
            catch (Exception)
            {
                return (false, null, new Types.Error() { Id = ErrorId.ErrorUdpSingleDeviceNotMatching, Message = "GetSingleUdpDevice: Invalid IP address." });
            }
            
            var udpClient = ClientFactory.CreateUdpClient();

            await udpClient.SendUdpCommand(xml, 2, ipAddress);

            var udpList = udpClient.GetDeviceList();
            udpClient.Disconnect();

            var ping = VsxReceiveDataFunctions.ParseUdpDeviceList(udpList);
            if (!ping.Item1)
            {
                return (false, null, new Types.Error() { Id = ErrorId.ErrorParseDataFailed, Message = "Error parsing udp list data: " + ping.Item3 });
            }
            // Anything other than exactly one reply, including zero, counts as failure, because a
            // unicast ping should reach a single device.
            if (ping.Item2.Count != 1) 
            {
                return (false, null, new Types.Error() { Id = ErrorId.ErrorParseDataFailed, Message = $"{ping.Item2.Count} devices found." });
            }

            return (true, ping.Item2[0], new Types.Error() );
        }

        /// <summary>
        /// Sets vsx log message value
        /// </summary>
        /// <param name="messageValue"></param>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SetLogMessageValue(int messageValue, ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateSetLogMessageValueMessage(messageValue);
            return SendXmlCommand(xml, packageId, connectionId);
        }

        /// <summary>
        /// Gets vsx log message value
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) GetLogMessage(ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateGetMessage(Modifiers.GetLog);

            return SendXmlCommand(xml, packageId, connectionId);
        }

        /// <summary>
        /// SetSingleData - Sets/Adds single parameter on loaded configuration
        /// </summary>
        /// <param name="settingsVersion"></param>
        /// <param name="configurationVersion"></param>
        /// <param name="configurationId"></param>
        /// <param name="parameterId"></param>
        /// <param name="value"></param>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SetSingleData(string settingsVersion, string configurationVersion, string configurationId, string parameterId, string value, ushort packageId = 0, int connectionId = 0)
        {
            // A null value is sent as an empty string, so the message builder never gets null.
            value = value ?? string.Empty;

            var xml = VsxSendDataFunctions.CreateSetSingleDataMessage(settingsVersion, configurationVersion, configurationId, parameterId, value, CurrentDeviceInformation.SensorType);
            return SendXmlCommand(xml, packageId, connectionId);
        }

        /// <summary>
        /// FirmwareupdateCommon - Send common firmwareupdate datas (web server, tcp server, slave application, slave firmware)
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SendFirmwareupdateCommon(string fileName, int connectionId = 0)
        {
            if (!Connected(connectionId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Connection id {connectionId} not found" });
            }

            if (!_vsxClientList[connectionId].SendFirmwareCommon(fileName))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = "Device not connected" });
            }

            return (true, new Types.Error());
        }

        /// <summary>
        /// FirmwareupdateDsp - Send firmware update datas (dsp firmware)
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SendFirmwareupdateDsp(string fileName, int connectionId = 0)
        {
            if (!Connected(connectionId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Connection id {connectionId} not found" });
            }

            if (!_vsxClientList[connectionId].SendFirmwareDsp(fileName))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = "Device not connected" });
            }

            return (true, new Types.Error());
        }

        /// <summary>
        /// Firmwareupdate - Sends full firmware update of sensor
        /// A alternative version that takes stream instead of file path is here to be used when Firmwarfile is not located on file system
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SendFirmwareupdate(string fileName, int connectionId = 0)
        {
            if (!Connected(connectionId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Connection id {connectionId} not found" });
            }

            if (!_vsxClientList[connectionId].SendFirmwareupdate(fileName))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = "Device not connected" });
            }

            return (true, new Types.Error());
        }

        /// <summary>
        /// Firmwareupdate - Sends full firmware update of sensor
        /// </summary>
        /// <param name="fileStream">Stream of firmware file</param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SendFirmwareupdate(FileStream fileStream, int connectionId = 0)
        {
            if (!Connected(connectionId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Connection id {connectionId} not found" });
            }

            if (!_vsxClientList[connectionId].SendFirmwareupdate(fileStream))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = "Device not connected" });
            }

            return (true, new Types.Error());
        }

        /// <summary>
        /// GetFirmwareInformations - Gets sensor engineering name
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static (bool, VsxFirmwareUpdateMessage, Types.Error) GetFirmwareInformations(string fileName)
        {
            var bl = VsxDevice.GetFirmwareInformations(fileName);

            if (!bl.Item1)
            {
                return (false, bl.Item2, new Types.Error(){ Id = ErrorId.ErrorParseDataFailed, Message = "Error loading firmware file: " + bl.Item3});
            }

            return (true, bl.Item2, new Types.Error());
        }

        /// <summary>
        /// Method GetSensorState
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) GetSensorState(ushort packageId = 0, int connectionId = 0)
        {
            if (!Connected(connectionId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = $"Connection id {connectionId} not found" });
            }

            // The two-byte payload is all zero and is passed as is to GetSensorState.
            if (!_vsxClientList[connectionId].GetSensorState(new byte[2], packageId))
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorConnectionTimeout, Message = "Device not connected" });
            }

            return (true, new Types.Error());
        }

        /// <summary>
        /// GetConfigData - Loads config data from sensor
        /// </summary>
        /// <param name="settingsVersion"></param>
        /// <param name="configVersion"></param>
        /// <param name="configId"></param>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) GetConfigData(string settingsVersion, string configVersion, string configId, ushort packageId = 0, int connectionId = 0)
        {
            string xml;
            xml = VsxSendDataFunctions.CreateGetConfigDataMessage(settingsVersion, configVersion, configId, CurrentDeviceInformation.SensorType);

            return SendXmlCommand(xml, packageId, connectionId);
        }

        /// <summary>
        /// Get sensor version
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) GetSensorVersion(ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateGetMessage(Modifiers.Version);
            return SendXmlCommand(xml, packageId, connectionId);
        }

        /// <summary>
        /// Set multiprofileset(multiprofile) file
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="index"></param>
        /// <param name="unzip"></param>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SetMultiprofileSet(string fileName, int index, bool unzip, ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateSetMultiprofileSetMessage(fileName, index, unzip);
            if (!xml.Item1)
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorLoadDataFailed, Message = "Error loading file: " + xml.Item3 });
            }

            // The multiprofile set is sent as a single data write with fixed settings version,
            // configuration version, configuration id and parameter id.
            return SetSingleData("1", "1", "Multiprofile", "0xFB0001", xml.Item2, packageId, connectionId);
        }

        /// <summary>
        /// GetSpecificSingleParameter - Gets specific single parameter from sensor
        /// </summary>
        /// <param name="settingsVersion"></param>
        /// <param name="configVersion"></param>
        /// <param name="configId"></param>
        /// <param name="parameterId"></param>
        /// <param name="subParameterId"></param>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) GetSpecificSingleParameter(ushort settingsVersion, ushort configVersion, string configId, string parameterId, string subParameterId = "", ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateGetSpecificSingleParameterMessage(settingsVersion, configVersion, configId, parameterId, subParameterId, CurrentDeviceInformation.SensorType);

            return SendXmlCommand(xml, packageId, connectionId);
        }

        /// <summary>
        /// Network Restart function
        /// </summary>
        public static async Task<(bool, Types.Error)> RestartNetworkUdp(string macAddress)
        {
            var xml = VsxSendDataFunctions.CreateRestartNetworkUdpMessage(macAddress);

            var udpClient = ClientFactory.CreateUdpClient();

            var status = await udpClient.SendUdpCommand(xml, 1, IPAddress.Broadcast);

            udpClient.Disconnect();

            return (status, new Types.Error());
        }

        /// <summary>
        /// SendVsxFile - Loads and sends file without modifying
        /// </summary>
        /// <param name="xmlFilePath"></param>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SendVsxFile(string xmlFilePath, ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateSendVsxFileMessage(xmlFilePath);
            if (!xml.Item1)
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorLoadDataFailed, Message = "Error loading file: " + xml.Item3 });
            }

            return SendXmlCommand(xml.Item2, packageId, connectionId);
        }

        /// <summary>
        /// LoadVsxFile - Loads full XML file without modifying and validate it. Used to save multiple settings to hdd
        /// </summary>
        /// <param name="xmlFilePath">Input xml file path</param>
        public (bool, Types.Error) LoadVsxFile(string xmlFilePath)
        {
            try
            {
                // On the early return for invalid content the reader is never closed, because only
                // the success path calls Close.
                var sr = new StreamReader(xmlFilePath);
                var content = sr.ReadToEnd();

                // Loading the file runs it through the same dispatch as sensor replies, with
                // packageId 0, so the matching events fire and pending save state is used.
                var valid = LoadXmlSettings(content, 0);
                if (!valid.Item1)
                {
                    return (false, new Types.Error() { Id = ErrorId.ErrorLoadDataFailed, Message = "Error loading file: " + valid.Item2 });
                }

                sr.Close();
            }
            catch (Exception ex)
            {
                return (false, new Types.Error() { Id = ErrorId.ErrorLoadDataFailed, Message = "Error loading file: " + ex.Message });
            }

            return (true, new Types.Error());
        }

        /// <summary>
        /// Command SetTestSystem - Configure test system
        /// </summary>
        /// <param name="command"></param>
        /// <param name="inputValue"></param>
        /// <param name="packageId"></param>
        /// <param name="connectionId"></param>
        /// <returns></returns>
        public (bool, Types.Error) SetTestSystem(string command, string inputValue, ushort packageId = 0, int connectionId = 0)
        {
            var xml = VsxSendDataFunctions.CreateSetTestSystemMessage(command, inputValue);
            return SendXmlCommand(xml, packageId, connectionId);
        }
        #endregion
        #endregion

        #region keepalive
        /// <summary>
        /// use keep alive
        /// </summary>
        /// <param name="useKeepAlive"></param>
        public void UseKeepAlive(bool useKeepAlive, int connectionId = 0)
        {
            if (!_vsxClientList.ContainsKey(connectionId))
            {
                return;
            }
            // The keep-alive settings apply only to Ethernet clients. For any other client type
            // these calls do nothing, and the getter returns 0.
            var ethClient = _vsxClientList[connectionId] as VsxEthernetClient;
            if (ethClient != null)
                ethClient.RunKeepAlive = useKeepAlive;
        }

        /// <summary>
        /// sets the keepalive time
        /// </summary>
        /// <param name="keepAliveTime"></param>
        public void SetKeepAliveTime(int keepAliveTime, int connectionId = 0)
        {
            if (!_vsxClientList.ContainsKey(connectionId))
            {
                return;
            }
            var ethClient = _vsxClientList[connectionId] as VsxEthernetClient;
            if (ethClient != null)
                ethClient.KeepAliveTime = keepAliveTime;
        }

        /// <summary>
        /// gets the keepalive time
        /// </summary>
        /// <returns></returns>
        public int GetKeepAliveTime(int connectionId = 0)
        {
            if (!_vsxClientList.ContainsKey(connectionId))
            {
                return 0;
            }
            var ethClient = _vsxClientList[connectionId] as VsxEthernetClient;
            if (ethClient != null)
                return ethClient.KeepAliveTime;

            return 0;
        }
        #endregion

        #region Underlaying Functions
        #region LoadNodesFromFile

        /// <summary>
        /// Validates and loads nodes from saved xml file
        /// </summary>
        /// <param name="filename">Filepath and filename</param>
        public (bool, XmlNode, XmlNode, Types.Error) LoadNodesFromFile(string filename)
        {
            // The file format is decided by the protocol type of the primary connection.
            var node = VsxSendDataFunctions.GetSettingsAndStructureFromFile(filename, CurrentDeviceInformation.DeviceConnectionsList[Types.DeviceConnection.Id.PrimaryVsxConnection].ConnectionProtocolType);
            if (node.Item1)
            {
                return (true, node.Item2, node.Item3, new Types.Error());
            }

            return (false, node.Item2, node.Item3, new Types.Error() { Id = ErrorId.ErrorLoadDataFailed, Message = node.Item4 });
        }
        #endregion

        #region _vsxClient vsx datas events

        private void _vsxClient_vsxBeginDataReceived(string dataType)
        {
            // Any data type other than "image" is reported as a file transfer.
            DataBeginReceived?.Invoke(dataType == "image" ? StatusDataType.Image : StatusDataType.File);
        }

        private void _vsxClient_vsxProgressDataReceived(short dataType, int currentSize, int completeSize)
        {
            DataProgressReceived?.Invoke(dataType, currentSize, completeSize);
        }

        private void _vsxClient_vsxEndDataReceived()
        {
            DataEndReceived?.Invoke();
        }
        #endregion

        #region XmlDataTransmit
        private void XmlDataTransmitEvent(string xmlData, bool fromSensor)
        {
            XmlDataTransmit?.Invoke(xmlData, fromSensor);
        }
        #endregion

        #region xmlDataReceived

        /// <summary>
        /// xmlDataReceived
        /// </summary>
        /// <param name="data"></param>
        private void Client_xmlDataReceived(VsxDataReceivedEvent data)
        {
            // Every inbound message overwrites the VSX protocol version, so the version check in
            // ConnectEthernetDevice/ConnectSerialDevice uses whatever the device last reported,
            // and the version stays zero until the first message arrives.
            CurrentDeviceInformation.DeviceVsxVersionMajor = data.Message.VersionMajor;
            CurrentDeviceInformation.DeviceVsxVersionMinor = data.Message.VersionMinor;
            
            if (data.Message is IVsxImage)
            {
                // Image messages are not raised as events. They are wrapped in a container and
                // queued, so consumers must drain ContainerMessageList to receive images.
                var container = new VsxDynamicContainerMessage(0);
                container.Initialize(VsxDynamicContainerMessage.SpecificType.Image);
                container.AddMessage("Image", data.Message);
                // The null-conditional skips the enqueue when no connection has created the lists
                // yet, so anything received before that is dropped silently.
                ContainerMessageList?.Enqueue(container);
            }

            else if (data.Message is VsxLogMessage logMessage)
            {
                LogMessageList?.Enqueue(logMessage);
            }
            else if (data.Message is VsxDynamicContainerMessage dyncontainer)
            {
                ContainerMessageList?.Enqueue(dyncontainer);
            }
            else if (data.Message is VsxXmlMessage vsxXmlMessage)
            {
                XmlDataTransmitEvent(vsxXmlMessage.Xml, true);
                // The message status is passed in the packageId slot, so handlers raised by
                // LoadXmlSettings for this path get the status value as their packageId.
                var v = LoadXmlSettings(vsxXmlMessage.Xml, vsxXmlMessage.Status);

                if (!v.Item1)
                {
                    InvalidVsxDataReceived?.Invoke(v.Item2, vsxXmlMessage.Xml, vsxXmlMessage.Status);
                }
            }
            else if (data.Message is VsxDeviceStatusDataMessage vsxDeviceStatusMessage)
            {
                // Device status replies go through the same modifier dispatch as ordinary XML
                // replies, but they are not echoed through XmlDataTransmit.
                var v = LoadXmlSettings(vsxDeviceStatusMessage.Xml, vsxDeviceStatusMessage.Status);

                if (!v.Item1)
                {
                    InvalidVsxDataReceived?.Invoke(v.Item2, vsxDeviceStatusMessage.Xml, vsxDeviceStatusMessage.Status);
                }
            }
            else if (data.Message is VsxSessionMessage vsxSessionMessage)
            {
                var v = VsxReceiveDataFunctions.LoadSessionMessageSettings(vsxSessionMessage.Xml);

                if (v.Item1)
                {
                    SessionDataReceived?.Invoke(v.Item2, v.Item3, v.Item4, v.Item5, vsxSessionMessage.Status);
                }
                else
                {
                    InvalidVsxDataReceived?.Invoke(v.Item4, vsxSessionMessage.Xml, vsxSessionMessage.Status);
                }
            }
            else if (data.Message is VsxResultDataMessage resultMessage)
            {
                XmlDataTransmitEvent(resultMessage.ResultString, true);
                var v = VsxReceiveDataFunctions.LoadResultSettings(resultMessage.ResultString);

                if (v.Item1)
                {
                    ResultDataReceived?.Invoke(v.Item2, v.Item3, true);
                }
                else
                {
                    InvalidVsxDataReceived?.Invoke(v.Item4, resultMessage.ResultString, resultMessage.Status);
                }
            }
            else if (data.Message is VsxDrawDataMessage drawMessage)
            {
                XmlDataTransmitEvent(drawMessage.DrawString, true);
                var v = VsxReceiveDataFunctions.LoadDrawSettings(drawMessage.DrawString);

                if (v.Item1)
                {
                    XmlDrawDataReceived?.Invoke(drawMessage.DrawString);
                }
                else
                {
                    InvalidVsxDataReceived?.Invoke(v.Item3, drawMessage.DrawString, drawMessage.Status);
                }
            }
            else if (data.Message is VsxLineMessage linesMessage)
            {
                // The first argument tags the event source. Single-line messages pass 1 and
                // multi-line messages pass 3, and handlers can branch on that tag.
                LineDataReceived?.Invoke(1, linesMessage.Status, linesMessage.FrameCounter, linesMessage.Lines);
            }
            else if (data.Message is VsxMultiLineMessage multiLinesMessage)
            {
                // DrawingResultReceived is raised before LineDataReceived, so handlers for the
                // lines can rely on the drawing results having been delivered first.
                DrawingResultReceived?.Invoke(multiLinesMessage.DrawResults);
                // The frame counter is narrowed to ushort to fit the shared LineDataReceived
                // signature, so for example 70000 arrives as 70000 - 65536 = 4464.
                LineDataReceived?.Invoke(3, multiLinesMessage.Status, (ushort)multiLinesMessage.FrameCounter, multiLinesMessage.Line);
            }
            else if (data.Message is VsxStatusMessage statusMessage)
            {
                var v = VsxReceiveDataFunctions.LoadStatusSettings(statusMessage.StatusText);
                if (v.Item1)
                {
                    XmlStatusDataReceived?.Invoke(statusMessage.StatusText);
                }
                else
                {
                    InvalidVsxDataReceived?.Invoke(v.Item3, statusMessage.StatusText, statusMessage.Status);
                }
            }
            else if (data.Message is VsxPositionDataMessage positionMessage)
            {
                var v = VsxReceiveDataFunctions.LoadPositionData(positionMessage.PositionData);

                if (v.Item1)
                {
                    PositionDataReceived?.Invoke(v.Item2);
                }
                else
                {
                    InvalidVsxDataReceived?.Invoke(v.Item3, positionMessage.PositionData, positionMessage.Status);
                }
            }
            else if (data.Message is VsxDebugMessage debugMessage)
            {
                DebugDataReceived?.Invoke(debugMessage.Data);
            }
            else if (data.Message is VsxRawDataMessage rawMessage)
            {
                // The parameter-set name and index set earlier by SaveParametersetToFile decide
                // where the raw data is stored. They are not reset here, so later raw messages
                // reuse them.
                var v = VsxReceiveDataFunctions.LoadRawData(rawMessage, _paramSetIndex, _paramSetName);

                if (v.Item1)
                {
                    SaveDataOnSensorReceived?.Invoke(rawMessage.Status);
                }
                else
                {
                    // Raw bytes are decoded with the platform default encoding only so they can be
                    // included in the error event text.
                    InvalidVsxDataReceived?.Invoke(v.Item2, Encoding.Default.GetString(rawMessage.RawData), rawMessage.Status);
                }
            }
        }

        /// <summary>
        /// LoadXmlSettings - Load xml data from sensor
        /// </summary>
        /// <param name="xmlData"></param>
        /// <param name="packageId"></param>
        /// <returns></returns>
        private (bool, string) LoadXmlSettings(string xmlData, ushort packageId)
        {
            var node = VsxReceiveDataFunctions.LoadDeviceInfosAndModifier(xmlData);

            if (!node.Item1)
            {
                // Tuples with more than seven elements keep their eighth and later elements in
                // Rest, so this reads the error text at position eight.
                return (false, node.Rest.Item1);
            }

            // setting sensor type for the first time or 
            // updating sensortype if its empty 
            // and inform someone else that we got new datas
            if (node.Item5 != string.Empty)
            {
                CurrentDeviceInformation.SensorName = node.Item5;
            }

            if (node.Item4 != string.Empty)
            {
                CurrentDeviceInformation.SensorType = node.Item4;
            }

            if (node.Item6 != string.Empty)
            {
                CurrentDeviceInformation.FirmwareVersion = node.Item6;
            }

            if (node.Item7 != string.Empty)
            {
                CurrentDeviceInformation.MacAddress = node.Item7;
            }

            // This event fires on every valid XML reply, even when nothing changed. The name falls
            // back to the sensor type when the name is still empty.
            SensorInformationDataReceived?.Invoke(
                CurrentDeviceInformation.SensorName != string.Empty
                    ? CurrentDeviceInformation.SensorName
                    : CurrentDeviceInformation.SensorType
                , CurrentDeviceInformation.FirmwareVersion
                , CurrentDeviceInformation.MacAddress);

            // The switch dispatches on the reply modifier. Item3 appears to carry the modifier of
            // the request that triggered the reply, and the network and log cases use it to ignore
            // acknowledgements of set commands.
            switch (node.Item2)
            {
                case Modifiers.GetSingleData:
                case Modifiers.LoadSingleSetting:
                case Modifiers.GetConfigData:
                    {
                        // These three modifiers share one parser. The modifier then decides
                        // whether the config event or the single-data event is raised.
                        var r = VsxReceiveDataFunctions.LoadGetSingleOrConfigDataNode(xmlData);

                        if (r.Item1)
                        {
                            if (node.Item2 == Modifiers.GetConfigData)
                            {
                                GetConfigDataReceived?.Invoke(r.Item2, packageId);
                            }
                            else
                            {
                                GetSingleDataReceived?.Invoke(r.Item2, packageId);
                            }
                        }
                        else
                        {
                            return (false, r.Item3);
                        }

                        break;
                    }
                case Modifiers.GetAllParameters:
                    {

                        // if we are saving to file
                        if (_filename != string.Empty)
                        {
                            var save = VsxReceiveDataFunctions.SaveFileData(xmlData
                                , CurrentDeviceInformation.SensorType
                                , _filename
                                , _appendToFile
                                , _currentUserLevel);

                            // The save state is reset before the result is checked, so a failed
                            // save also ends file mode and the next GetAll reply is raised as an
                            // event.
                            _filename = string.Empty;
                            _currentUserLevel = 2;
                            _appendToFile = false;

                            if (save.Item1)
                            {
                                SaveDataOnHddReceived?.Invoke(packageId);
                            }
                            else
                            {
                                // A save failure returns its own (false, message) tuple, and
                                // Client_xmlDataReceived turns it into InvalidVsxDataReceived.
                                return save;
                            }
                        }
                        else
                        {
                            // loading all parameter into xmlnode
                            var loadData = VsxReceiveDataFunctions.LoadGetAllDataNode(xmlData);

                            if (loadData.Item1)
                            {
                                GetAllDataReceived?.Invoke(loadData.Item2, loadData.Item3, loadData.Item4, packageId);
                            }
                            else
                            {
                                return (false, loadData.Item5);
                            }
                        }

                        break;
                    }
                case Modifiers.Status:
                case Modifiers.SubscribedStatus:
                    {
                        var status = VsxReceiveDataFunctions.LoadGetSensorStatus(xmlData);

                        if (status.Item1)
                        {
                            DeviceStatusDataReceived?.Invoke(status.Item2, node.Item2, node.Item3, status.Item3, packageId);
                        }
                        else
                        {
                            return (false, status.Item4);
                        }
                        break;
                    }
                case Modifiers.UnsubscribeStatus:
                    // An unsubscribe reply carries no status data, so handlers receive null and 0
                    // here.
                    DeviceStatusDataReceived?.Invoke(null, node.Item2, node.Item3, 0, packageId);
                    break;

                case Modifiers.SaveSensorSettings:
                    SaveDataOnSensorReceived?.Invoke(packageId);
                    break;
                    
                case Modifiers.Echo:
                    EchoReceived?.Invoke(packageId);
                    break;
                    
                case Modifiers.Version:
                    var versionLoad = VsxReceiveDataFunctions.LoadVersionSettings(xmlData);
                    if (versionLoad.Item1)
                    {
                        VersionReceived?.Invoke(versionLoad.Item3, versionLoad.Item2, packageId);
                        // The link speed reported in the version reply is applied to every open
                        // client, not only the one that answered.
                        foreach (var client in _vsxClientList.Values)
                        {
                            client.LinkSpeed = versionLoad.Item4;
                        }
                    }
                    else
                    {
                        return (false, versionLoad.Item5);
                    }
                    break;

                case Modifiers.GetNetworkSettings:
                    {
                        // A reply to SetNetworkSettings arrives with this modifier too. It is
                        // skipped so that it does not overwrite the stored address or raise
                        // GetNetworkReceived.
                        if (node.Item3 != Modifiers.SetNetworkSettings)
                        {
                            var r = VsxReceiveDataFunctions.LoadNetworkSettings(xmlData);

                            if (r.Item1)
                            {
                                // The stored address, mask and gateway are updated even when all
                                // three are empty, while the event below is suppressed in that
                                // case.
                                CurrentDeviceInformation.IpAddress = r.Item2;
                                CurrentDeviceInformation.NetworkMask = r.Item3;
                                CurrentDeviceInformation.Gateway = r.Item4;

                                // avoid message when set "none" is recived
                                if (r.Item2 != string.Empty || r.Item3 != string.Empty || r.Item4 != string.Empty)
                                {
                                    GetNetworkReceived?.Invoke(r.Item2, r.Item3, r.Item4, packageId);
                                }
                            }
                            else
                            {
                                return (false, r.Item5);
                            }
                        }
                    }
                    break;

                case Modifiers.GetLog:
                    if (node.Item3 != Modifiers.SetLog)
                    {
                        var r = VsxReceiveDataFunctions.LoadGetLog(xmlData);

                        if (r.Item1)
                        {
                            GetLogReceived?.Invoke(r.Item2);
                        }
                        else
                        {
                            return (false, r.Item3);
                        }
                    }

                    break;

                case Modifiers.Error:
                    var error = VsxReceiveDataFunctions.LoadError(xmlData);

                    if (error.Item1)
                    {
                        ErrorReceived?.Invoke(error.Item2, error.Item3, packageId);
                    }
                    else
                    {
                        return (false, error.Item4);
                    }

                    break;

                case Modifiers.Accepted:
                    AcceptDataReceived?.Invoke(packageId);
                    break;

                case Modifiers.TestSystem:
                    var test = VsxReceiveDataFunctions.LoadTestSystem(xmlData);

                    if (test.Item1)
                    {
                        TestSystemDataReceived?.Invoke(test.Item2, test.Item3, test.Item4, packageId);
                    }
                    else
                    {
                        return (false, test.Item5);
                    }

                    break;

                case Modifiers.FactoryReset:
                    FactoryResetReceived?.Invoke(packageId);
                    break;
                // Keep-alive replies are accepted with no event. Modifiers without a case also
                // fall through and return success.
                case Modifiers.SessionKeepAlive:
                    break;
            }

            return (true, string.Empty);
        }
        #endregion
        #endregion
    }
}
