using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Xml;

using LORVINOR.VsxProtocolDriver.Communication.Vsx;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Device;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport;
using LORVINOR.VsxProtocolDriver.Types;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.Types;
using System.IO.Ports;


namespace LORVINOR.VsxProtocolDriver.VsxFactory
{
  /// <summary>
  /// Provides various functions for VSX clients and devices.
  /// </summary>
  /// <module>VsxProtocolFactory</module>
  /// <submodule>VsxFactory</submodule>
  public class VsxProtocolFactory
  {
    /// <summary>
    /// Event for connection disconnect detection (by client or server)
    /// </summary>
    public event DisconnectReceivedEventHandler? DisconnectReceived;

    /// <summary>
    /// Event for an invalid vsx message from device
    /// </summary>
    public event InvalidVsxDataReceivedEventHandler? InvalidVsxDataReceived;

    /// <summary>
    /// Event for draw data from sensor received
    /// </summary>
    public event XmlDrawDataReceivedEventHandler? XmlDrawDataReceived;

    /// <summary>
    /// Event for line data received
    /// </summary>
    public event LineDataReceivedEventHandler? LineDataReceived;

    /// <summary>
    /// Event for drawing result (column, row, height, point count and line index) received
    /// </summary>
    public event DrawingResultReceivedEventHandler? DrawingResultReceived;

    /// <summary>
    /// Event for status data from sensor received
    /// </summary>
    public event XmlStatusDataReceivedEventHandler? XmlStatusDataReceived;

    /// <summary>
    /// Event for debug package received
    /// </summary>
    public event DebugDataReceivedEventHandler? DebugDataReceived;

    /// <summary>
    /// Event for getting settings and data received
    /// </summary>
    public event SaveDataOnSensorReceivedEventHandler? SaveDataOnSensorReceived;

    /// <summary>
    /// Event for session data received
    /// </summary>
    public event SessionDataReceivedEventHandler? SessionDataReceived;

    /// <summary>
    /// Event for final result received
    /// </summary>
    public event ResultDataReceivedEventHandler? ResultDataReceived;

    /// <summary>
    /// Event for position data received
    /// </summary>
    public event PositionDataReceivedEventHandler? PositionDataReceived;

    /// <summary>
    /// Event for data transmission begin detecting
    /// </summary>
    public event DataBeginReceivedEventHandler? DataBeginReceived;

    /// <summary>
    /// Event for data progress detecting
    /// </summary>
    public event DataProgressReceivedEventHandler? DataProgressReceived;

    /// <summary>
    /// Event for data transmission end detecting
    /// </summary>
    public event DataEndReceivedEventHandler? DataEndReceived;

    /// <summary>
    /// Event for detected data transmit
    /// </summary>
    public event XmlDataTransmitEventHandler? XmlDataTransmit;

    /// <summary>
    /// Event for getting sensor state of mask parameters received
    /// </summary>
    public event GetSingleDataReceivedEventHandler? GetSingleDataReceived;

    /// <summary>
    /// Event for getting sensor state of mask parameters received
    /// </summary>
    public event GetConfigDataReceivedEventHandler? GetConfigDataReceived;

    /// <summary>
    /// Event for getting all parameters from sensor received
    /// </summary>
    public event GetAllDataReceivedEventHandler? GetAllDataReceived;

    /// <summary>
    /// Event for sensor information receive like name, type, firmware, mac address
    /// </summary>
    public event SensorInformationDataReceivedEventHandler? SensorInformationDataReceived;

    /// <summary>
    /// Event for getting sensor status of power states received
    /// </summary>
    public event DeviceStatusDataReceivedEventHandler? DeviceStatusDataReceived;

    /// <summary>
    /// Event for getting echo of request received
    /// </summary>
    public event EchoReceivedEventHandler? EchoReceived;

    /// <summary>
    /// Event for getting the vsx version received
    /// </summary>
    public event VersionReceivedEventHandler? VersionReceived;

    /// <summary>
    /// Event for getting network settings received
    /// </summary>
    public event GetNetworkReceivedEventHandler? GetNetworkReceived;

    /// <summary>
    /// Event for getting the log dialog
    /// </summary>
    public event GetLogReceivedEventHandler? GetLogReceived;

    /// <summary>
    /// Event for getting an error received
    /// </summary>
    public event ErrorReceivedEventHandler? ErrorReceived;

    /// <summary>
    /// Event for getting result of test system command received
    /// </summary>
    public event TestSystemDataReceivedEventHandler? TestSystemDataReceived;

    /// <summary>
    /// Event for getting an received accept command
    /// </summary>
    public event AcceptDataReceivedEventHandler? AcceptDataReceived;

    /// <summary>
    /// Event for save xml data on hdd receive
    /// </summary>
    public event SaveDataOnHddReceivedEventHandler? SaveDataOnHddReceived;

    /// <summary>
    /// Event for receive answer after factory reset
    /// </summary>
    public event FactoryResetReceivedEventHandler? FactoryResetReceived;

    /// <summary>
    /// Device information of current device
    /// </summary>
    public Device CurrentDeviceInformation { get; private set; }

    /// <summary>
    /// List with all client connections, index is connection id
    /// </summary>
    private readonly Dictionary<int, VsxDevice> _vsxClientList = new();

    /// <summary>
    /// A blocking list with log dialog messages
    /// </summary>
    public BlockingList<VsxLogMessage> LogMessageList = null!;
    /// <summary>
    /// A blocking list with full xml messages
    /// </summary>
    public BlockingList<IVsxDynamicContainer> ContainerMessageList = null!;

    /// <summary>
    /// Connection timeout in milliseconds
    /// </summary>
    private const int EthernetConnectionTimeoutMs = 1000;

    /// <summary>
    /// Hdd save file name
    /// </summary>
    private string _filename = string.Empty;
    /// <summary>
    /// Current level of the user
    /// </summary>
    private int _currentUserLevel;
    /// <summary>
    /// If xml data should append to file or overwrite
    /// </summary>
    private bool _appendToFile;
    /// <summary>
    /// Parameterset index to save
    /// </summary>
    private int _paramSetIndex;
    /// <summary>
    /// Parameterset name (file name) to save on sensor
    /// </summary>
    private string _paramSetName = string.Empty;

    /// <summary>
    /// Constructor for VsxProtocolFactory
    /// </summary>
    public VsxProtocolFactory()
    {
      //create new default device information
      CurrentDeviceInformation = new Device()
      {
        IpAddress = "0.0.0.0",
        PhysicalPort = 0,
        SensorType = string.Empty,
        SensorName = string.Empty
      };

      CurrentDeviceInformation.DeviceConnectionsList.Add(
          DeviceConnection.Id.Ethernet_First,
          new DeviceConnection(0,
            [DeviceConnection.TransportSecurityType.Unencrypted],
            [DeviceConnection.AuthenticationType.Anonymous],
              DeviceConnection.ProtocolType.Xml,
              DeviceConnection.TransportType.Ethernet,
              DeviceConnection.Type.Communication_Tablet
          )
      );
    }

    /// <summary>
    /// Connects to a vsx device via ethernet
    /// </summary>
    /// <param name="ip">IP of device</param>
    /// <param name="port">Port of device</param>
    /// <param name="sensorType">Device type (PXV or PPV)</param>
    /// <param name="connectionType">Communication type</param>
    /// <param name="connectionId">Connection id in internal dictionary</param>
    /// <param name="timeoutMs">Timeout in milliseconds</param>
    /// <returns>result of connecting</returns>
    public (bool, Error) ConnectEthernetDevice(string ip, int port, string sensorType = "", DeviceConnection.Type connectionType = DeviceConnection.Type.Recipe_Editor,
        int connectionId = 0, int timeoutMs = EthernetConnectionTimeoutMs)
    {
      Device device = new Device()
      {
        IpAddress = ip,
        PhysicalPort = port,
        SensorType = sensorType,
        SensorName = sensorType
      };

      // The Parameter Transmission Protocol uses the binary protocol. Every other connection type
      // uses XML.
      device.DeviceConnectionsList.Add(
          DeviceConnection.Id.Ethernet_First,
          new DeviceConnection(port,
            [DeviceConnection.TransportSecurityType.Unencrypted],
            [DeviceConnection.AuthenticationType.Anonymous],
              connectionType == DeviceConnection.Type.Parameter_Transmission_Protocol
              ? DeviceConnection.ProtocolType.Binary : DeviceConnection.ProtocolType.Xml,
              DeviceConnection.TransportType.Ethernet,
              connectionType
          )
      );

      if (connectionType == DeviceConnection.Type.Parameter_Transmission_Protocol)
      {
        // The transmit channel sits on the next port. For example, port 5000 gives 5001. Only
        // Ethernet_First is opened by the connect call below.
        device.DeviceConnectionsList.Add(
            DeviceConnection.Id.PpV_Transmit,
            new DeviceConnection(port + 1,
              [DeviceConnection.TransportSecurityType.Unencrypted],
            [DeviceConnection.AuthenticationType.Anonymous],
                DeviceConnection.ProtocolType.Binary,
                DeviceConnection.TransportType.Ethernet,
                connectionType
            )
        );
      }

      return ConnectEthernetDevice(device, DeviceConnection.Id.Ethernet_First, connectionId, timeoutMs);
    }

    /// <summary>
    /// Connects to a vsx device via ethernet
    /// </summary>
    /// <param name="device">The device information to connect</param>
    /// <param name="deviceConnectionId">The device connection to use for connecting</param>
    /// <param name="connectionId">Connection id in internal dictionary</param>
    /// <param name="timeoutMs">Timeout in milliseconds</param>
    /// <returns>result of connecting</returns>
    public (bool, Error) ConnectEthernetDevice(Device device, DeviceConnection.Id deviceConnectionId = DeviceConnection.Id.Ethernet_First, int connectionId = 0, int timeoutMs = EthernetConnectionTimeoutMs)
    {
      // The device information is replaced before connecting and stays replaced even if the
      // connect fails.
      CurrentDeviceInformation = device;

      return ConnectEthernetDevice(deviceConnectionId, connectionId, timeoutMs);
    }

    /// <summary>
    /// Connects to the current device via ethernet
    /// </summary>
    /// <param name="deviceConnectionId">The device connection to use for connecting</param>
    /// <param name="connectionId">Connection id in internal dictionary</param>
    /// <param name="timeoutMs">Timeout in milliseconds</param>
    /// <returns>result of connecting</returns>
    public (bool, Error) ConnectEthernetDevice(DeviceConnection.Id deviceConnectionId = DeviceConnection.Id.Ethernet_First, int connectionId = 0, int timeoutMs = EthernetConnectionTimeoutMs)
    {
      VsxDevice? vsxClient = null;
      TcpClient client = new TcpClient();
      // 1048576 bytes is a 1 MiB receive buffer.
      client.ReceiveBufferSize = 1048576;
      // NoDelay turns off Nagle's algorithm, so short XML commands go out at once instead of being
      // batched.
      client.NoDelay = true;

      try
      {
        // BeginConnect with WaitOne puts a time limit on the connect, which TcpClient.Connect does
        // not have. The default is 1000 ms.
        IAsyncResult result = client.BeginConnect(CurrentDeviceInformation.IpAddress!, CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].PortNumber, null, null);
        // The exitContext argument of false only matters inside a synchronisation context. The
        // wait blocks the calling thread for up to timeoutMs.
        bool success = result.AsyncWaitHandle.WaitOne(timeoutMs, false);

        if (!success)
        {
          client.Close();
          return (false, new Error()
          {
            Id = ErrorId.ClientTypeNotSupported,
            Message = $"Connection {CurrentDeviceInformation.IpAddress}:{CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].PortNumber} attempt timeout"
          });
        }

        // EndConnect throws when the connection was refused or failed. The catch below turns that
        // into an error result.
        client.EndConnect(result);

        // Only Recipe_Editor and Parameter_Transmission_Protocol build a client here. Every other
        // connection type leaves vsxClient null and ends in the error below.
        switch (CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].ConnectionType)
        {
          case DeviceConnection.Type.Recipe_Editor:
            // Both lists are recreated on each connect and replace the instances from any earlier
            // connect.
            ContainerMessageList = new BlockingList<IVsxDynamicContainer>(1, Strategy.Buffer);
            LogMessageList = new BlockingList<VsxLogMessage>(100, Strategy.Buffer);

            // Only the first transport security type of the connection decides between the plain
            // and the encrypted client.
            vsxClient = CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].TransportSecurityTypes[0] == DeviceConnection.TransportSecurityType.Unencrypted
                ? ClientFactory.CreateEthernetClient(client)
                : ClientFactory.CreateEncryptedEthernetClient(client);
            break;

          case DeviceConnection.Type.Parameter_Transmission_Protocol:
            vsxClient = ClientFactory.CreateDorbeVexClient(CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].ConnectionType, CurrentDeviceInformation.SensorType, client);
            ContainerMessageList = new BlockingList<IVsxDynamicContainer>(1, Strategy.Buffer);
            LogMessageList = new BlockingList<VsxLogMessage>(100, Strategy.Buffer);
            break;
        }

        if (vsxClient == null)
        {
          return (false, new Error()
          {
            Id = ErrorId.ClientTypeNotSupported,
            Message = $"Error creating client {CurrentDeviceInformation.IpAddress}:{CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].PortNumber}"
          });
        }

        // The handlers are attached only after Connect returns. Unlike the serial path, the
        // Ethernet path never subscribes to the begin, progress and end events.
        vsxClient.Connect(CurrentDeviceInformation.DeviceVsxVersionMajor >= 4);

        vsxClient.vsxDataReceived += Client_xmlDataReceived;
        vsxClient.vsxClientDisconnected += _vsxClient_OnDisconnect;
        vsxClient.RunKeepAlive = true;

        // The indexer overwrites an existing entry with the same id, where Add would throw.
        _vsxClientList[connectionId] = vsxClient;
      }
      catch (Exception e)
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = $"Connection {CurrentDeviceInformation.IpAddress}:{CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].PortNumber} error: {e.Message}"
        });
      }

      // This point is reached only when the try block completed, so the entry for connectionId
      // exists.
      if (!_vsxClientList[connectionId].Connected)
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = $"Client {CurrentDeviceInformation.IpAddress}:{CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].PortNumber} not connected"
        });
      }

      return (true, new Error());
    }

    /// <summary>
    /// Connects to a vsx device via serial port
    /// </summary>
    /// <param name="connectionType">Communication type</param>
    /// <param name="portName">The port name of device</param>
    /// <param name="sensorType">The type device (PXV or PPV)</param>
    /// <param name="baudrate">The baudrate to use</param>
    /// <param name="headAddress">The address of device</param>
    /// <param name="connectionId">Connection id in internal dictionary</param>
    /// <returns>result of connecting</returns>
    public (bool, Error) ConnectSerialDevice(DeviceConnection.Type connectionType, string portName, string sensorType = "", int baudrate = 115200, string headAddress = "0", int connectionId = 0)
    {
      Device device = new Device()
      {
        ComPort = portName,
        Baudrate = baudrate,
        Headaddress = headAddress,
        SensorType = sensorType,
        SensorName = sensorType,
      };

      // The serial connection is stored under the Ethernet_First key with port 0. Serial transport
      // and the binary protocol mark it as serial.
      device.DeviceConnectionsList.Add(
          DeviceConnection.Id.Ethernet_First,
          new DeviceConnection(0,
            [DeviceConnection.TransportSecurityType.Unencrypted],
            [DeviceConnection.AuthenticationType.Anonymous],
              DeviceConnection.ProtocolType.Binary,
              DeviceConnection.TransportType.Serial,
              connectionType
          )
      );

      return ConnectSerialDevice(device, DeviceConnection.Id.Ethernet_First, connectionId);
    }

    /// <summary>
    /// Connects to a vsx device via serial port
    /// </summary>
    /// <param name="device">The device information to connect</param>
    /// <param name="deviceConnectionId">The device connection to use for connecting</param>
    /// <param name="connectionId">Connection id in internal dictionary</param>
    /// <returns>result of connecting</returns>
    public (bool, Error) ConnectSerialDevice(Device device, DeviceConnection.Id deviceConnectionId = DeviceConnection.Id.Ethernet_First, int connectionId = 0)
    {
      CurrentDeviceInformation = device;

      return ConnectSerialDevice(deviceConnectionId, connectionId);
    }

    /// <summary>
    /// Connects to the current device via serial port
    /// </summary>
    /// <param name="deviceConnectionId">The device connection to use for connecting</param>
    /// <param name="connectionId">Connection id in internal dictionary</param>
    /// <returns>result of connecting</returns>
    public (bool, Error) ConnectSerialDevice(DeviceConnection.Id deviceConnectionId = DeviceConnection.Id.Ethernet_First, int connectionId = 0)
    {
      // There is no try/catch here, so exceptions from creating or opening the port reach the
      // caller.
      VsxDevice? vsxClient = null;

      switch (CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].ConnectionType)
      {
        case DeviceConnection.Type.Communication_Debug:
          // The debug port uses even parity, 8 data bits and one stop bit. Its read and write
          // timeouts reuse the 1000 ms Ethernet constant.
          vsxClient = ClientFactory.CreateSerialClient(new SerialPort(
                  CurrentDeviceInformation.ComPort!,
                  CurrentDeviceInformation.Baudrate,
                  Parity.Even, 8, StopBits.One)
          {
            WriteTimeout = EthernetConnectionTimeoutMs,
            ReadTimeout = EthernetConnectionTimeoutMs
          });
          // The debug client always connects with true, whereas the PxV serial clients below
          // depend on the device version.
          vsxClient.Connect(true);
          break;

        // This range pattern depends on every PxV serial connection type lying between
        // PxV_Serial_First and PxV_Serial_Last in the enum.
        case >= DeviceConnection.Type.PxV_Serial_First and <= DeviceConnection.Type.PxV_Serial_Last:
          vsxClient = ClientFactory.CreateDorbeVexClient(CurrentDeviceInformation.DeviceConnectionsList[deviceConnectionId].ConnectionType
              , CurrentDeviceInformation.SensorType, CurrentDeviceInformation.ComPort!,
              CurrentDeviceInformation.Baudrate, CurrentDeviceInformation.Headaddress!);

          ContainerMessageList = new BlockingList<IVsxDynamicContainer>(1, Strategy.Buffer);
          LogMessageList = new BlockingList<VsxLogMessage>(100, Strategy.Buffer);

          vsxClient.Connect(CurrentDeviceInformation.DeviceVsxVersionMajor >= 4);
          break;
      }

      if (vsxClient == null)
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = "Error creating client " + CurrentDeviceInformation.SensorType + ":" + CurrentDeviceInformation.ComPort
        });
      }

      vsxClient.vsxDataReceived += Client_xmlDataReceived;
      vsxClient.vsxClientDisconnected += _vsxClient_OnDisconnect;
      vsxClient.vsxBeginDataReceived += _vsxClient_vsxBeginDataReceived;
      vsxClient.vsxProgressDataReceived += _vsxClient_vsxProgressDataReceived;
      vsxClient.vsxEndDataReceived += _vsxClient_vsxEndDataReceived;

      // The serial path also forwards begin, progress and end events, so DataBeginReceived,
      // DataProgressReceived and DataEndReceived come only from serial clients.
      _vsxClientList[connectionId] = vsxClient;

      if (!_vsxClientList[connectionId].Connected)
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = $"Client {CurrentDeviceInformation.SensorType}:{CurrentDeviceInformation.ComPort} not connected"
        });
      }

      return (true, new Error());
    }

    /// <summary>
    /// Indicates connection state for connection id
    /// </summary>
    /// <param name="connectionId">The connection id to check</param>
    /// <returns>The connection state of connection id</returns>
    public bool Connected(int connectionId)
    {
      return _vsxClientList.ContainsKey(connectionId) && _vsxClientList[connectionId].Connected;
    }

    /// <summary>
    /// Indicates connection state for the default connection id
    /// </summary>
    /// <returns>The connection state of the default connection</returns>
    public bool Connected()
    {
      return Connected(0);
    }

    /// <summary>
    /// Closes connected client for connection id
    /// </summary>
    /// <param name="client">client object</param>
    private void DisconnectClient(VsxDevice client)
    {
      //remove events
      client.vsxDataReceived -= Client_xmlDataReceived;
      client.vsxClientDisconnected -= _vsxClient_OnDisconnect;
      // Removing a handler that was never added is a no-op in C#. This lets Ethernet clients,
      // which lack these three subscriptions, go through the same teardown.
      client.vsxBeginDataReceived -= _vsxClient_vsxBeginDataReceived;
      client.vsxProgressDataReceived -= _vsxClient_vsxProgressDataReceived;
      client.vsxEndDataReceived -= _vsxClient_vsxEndDataReceived;
      client.Disconnect();
    }

    /// <summary>
    /// Closes all connected clients
    /// </summary>
    private void DisconnectAllClients()
    {
      foreach (VsxDevice client in _vsxClientList.Values)
      {
        DisconnectClient(client);
      }
    }

    /// <summary>
    /// Closes connected client for connection id
    /// </summary>
    /// <param name="connectionId">client id of connection</param>
    public void Disconnect(int connectionId)
    {
      // The entry is removed before Disconnect runs, so it is gone even if Disconnect throws.
      if (!_vsxClientList.Remove(connectionId, out VsxDevice? client))
        return;

      DisconnectClient(client);
    }

    /// <summary>
    /// On client disconnect event
    /// </summary>
    /// <param name="errorString"></param>
    private void _vsxClient_OnDisconnect(string errorString)
    {
      // A disconnect reported by any single client closes every client before DisconnectReceived
      // is raised.
      DisconnectAllClients();

      DisconnectReceived?.Invoke(DisconnectEvent.ClientDisconnect, errorString);
    }

    /// <summary>
    /// Disconnects all connected clients
    /// </summary>
    /// <returns>Result of disconnecting clients</returns>
    public (bool, Error) DisconnectAll()
    {
      bool disconnect = true;
      Error error = new() { Id = ErrorId.NoError };

      try
      {
        DisconnectAllClients();
      }
      catch (Exception e)
      {
        disconnect = false;
        error.Id = ErrorId.ClientTypeNotSupported;
        error.Message = e.Message;
      }

      // The list is cleared even when disconnecting threw, so the next connect starts with no
      // entries.
      _vsxClientList.Clear();

      _filename = string.Empty;
      _paramSetName = string.Empty;

      _currentUserLevel = 2;
      _appendToFile = false;
      _paramSetIndex = 0;
      _paramSetName = string.Empty;

      // Both lists are still null if no connect ever succeeded, hence the ?.
      ContainerMessageList?.Dispose();
      LogMessageList?.Dispose();

      // Raised even when disconnecting failed. The returned tuple carries the failure.
      DisconnectReceived?.Invoke(DisconnectEvent.DeviceDisconnect, "Disconnect called by client");

      return (disconnect, error);
    }

    /// <summary>
    /// Sends an XML message to sensor for given connection
    /// </summary>
    /// <param name="xmlCommand">The XML message to send</param>
    /// <param name="packageId">Package id for this message</param>
    /// <param name="connectionId">Connection id of connection</param>
    /// <returns>result of sending</returns>
    public (bool, Error) SendXmlCommand(string xmlCommand, ushort packageId = 0, int connectionId = 0)
    {
      // This catches both an unknown id and a known client that is no longer connected. The
      // message says "not found" in both cases.
      if (!Connected(connectionId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = $"Connection id {connectionId} not found"
        });
      }

      if (!_vsxClientList[connectionId].SendXmlCommand(xmlCommand, packageId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = "Device not connected"
        });
      }

      // Raised only after a successful send, with fromSensor false to mark outgoing data.
      XmlDataTransmitEvent(xmlCommand, false);

      return (true, new Error());
    }

    /// <summary>
    /// Sends a setSingleData message for Protocol version 1.0 or a generic getMessage with modifier for Protocol version 1.1 or higher
    /// to upload sensor settings to sensor for a connection id
    /// </summary>
    /// <param name="packageId">Package id for this message</param>
    /// <param name="connectionId">Connection id of connection</param>
    /// <returns>result of sending</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) LoadSensorSettings(ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateGetMessage(Modifiers.LoadSensorSettingsState);
      return SendXmlCommand(message, packageId, connectionId);
    }

    /// <summary>
    /// Sends a saveSensorSettings command to save on new sensors
    /// to save sensor settings to file on sensor for a connection id
    /// </summary>
    /// <param name="packageId">Package id for this message</param>
    /// <param name="connectionId">Connection id of connection</param>
    /// <returns>result of sending</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) SaveSensorSettings(ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateGetMessage(Modifiers.SaveSensorSettingsState);
      return SendXmlCommand(message, packageId, connectionId);
    }

    /// <summary>
    /// Sends a getNetwork command for new sensors
    /// to request network setting from sensor
    /// </summary>
    /// <param name="packageId">Package id for this message</param>
    /// <param name="connectionId">Connection id of connection</param>
    /// <returns>result of sending</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) GetNetworkSettings(ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateGetMessage(Modifiers.NetworkSetting);
      return SendXmlCommand(message, packageId, connectionId);
    }

    /// <summary>
    /// Sends a setNetwork command for new sensors to set network settings
    /// </summary>
    /// <param name="ipAddress">The new ip address of the sensor</param>
    /// <param name="networkMask">The network mask</param>
    /// <param name="gateway">The gateway</param>
    /// <param name="packageId">Package id for this message</param>
    /// <param name="connectionId">Connection id of connection</param>
    /// <returns>result of sending</returns>
    public (bool, Error) SetNetworkSettings(string ipAddress, string networkMask, string gateway, ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateSetNetworkSettingsMessage(ipAddress, networkMask, gateway);
      return SendXmlCommand(message, packageId, connectionId);
    }

    /// <summary>
    /// Sends a setNetwork command for new sensors to set network settings via udp
    /// sensors do not send a result back
    /// </summary>
    /// <param name="ipAddress">The new ip address of the sensor</param>
    /// <param name="networkMask">The network mask</param>
    /// <param name="gateway">The gateway</param>
    /// <param name="macAddress">The mac address of the device to set network settings</param>
    public static async Task<(bool, Error)> SetNetworkSettingsUdp(string ipAddress, string networkMask, string gateway, string macAddress)
    {
      string message = VsxSendDataFunctions.CreateSetNetworkSettingsUdpMessage(ipAddress, networkMask, gateway, macAddress);

      VsxUdpClient client = ClientFactory.CreateUdpClient();
      // The sensors send no reply, so the result only says whether the broadcast was sent.
      bool result = await client.SendUdpCommand(message, 1, IPAddress.Broadcast);
      client.Disconnect();

      return (result, new Error());
    }

    /// <summary>
    /// SendImage - Sends single image to device
    /// </summary>
    /// <param name="bitmap">Image to send</param>
    /// <param name="packageId"></param>
    /// <param name="connectionId"></param>
    /// <returns></returns>
    public (bool, Error) SendImage(System.Drawing.Bitmap bitmap, ushort packageId = 0, int connectionId = 0)
    {
      if (!Connected(connectionId))
      {
        return (false, new Error() { Id = ErrorId.ClientTypeNotSupported, Message = $"Connection id {connectionId} not found" });
      }

      if (!_vsxClientList[connectionId].SendImage(bitmap, packageId))
      {
        return (false, new Error() { Id = ErrorId.ClientTypeNotSupported, Message = "Device not connected" });
      }

      return (true, new Error());
    }

    /// <summary>
    /// Gets all parameters from active parameterset and each additional parameter for any connection id
    /// </summary>
    /// <returns>Result of sending</returns>
    public (bool, Error) GetAllParametersFromSensor(ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateGetMessage(Modifiers.GetAllData);
      return SendXmlCommand(message, packageId, connectionId);
    }

    /// <summary>
    /// Loads default parameters on connected device
    /// </summary>
    /// <returns>Result of sending</returns>
    public (bool, Error) LoadDefaultParameters(ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateGetMessage(Modifiers.LoadDefaultState);
      return SendXmlCommand(message, packageId, connectionId);
    }

    /// <summary>
    /// Requests the sensor to load factory preset settings
    /// </summary>
    /// <param name="packageId">The packageid for this command</param>
    /// <param name="connectionId">The connection the command should be send</param>
    /// <returns>Result of sending</returns>
    public (bool, Error) SendFactoryReset(ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateGetMessage(Modifiers.TaughtInOriginal);
      return SendXmlCommand(message, packageId, connectionId);
    }

    /// <summary>
    /// Gets one time the current status of power states from sensor
    /// </summary>
    /// <param name="packageId">The packageid for this command</param>
    /// <param name="connectionId">The connection the command should be send</param>
    /// <returns>Result of sending</returns>
    public (bool, Error) GetSensorStatus(ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateGetMessage(Modifiers.GetSensorStatus);

      if (!Connected(connectionId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = $"Connection id {connectionId} not found"
        });
      }

      // Status commands go through SendDeviceStatusCommand instead of SendXmlCommand, so they do
      // not raise XmlDataTransmit.
      if (!_vsxClientList[connectionId].SendDeviceStatusCommand(message, packageId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = "Device not connected"
        });
      }

      return (true, new Error());
    }

    /// <summary>
    /// Enables the subscription for sensor status messages
    /// </summary>
    /// <param name="packageId">The packageid for this command</param>
    /// <param name="connectionId">The connection the command should be send</param>
    /// <returns>Result of sending</returns>
    public (bool, Error) SubscribeSensorStatus(ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateGetMessage(Modifiers.SubscribeSensorStatus);

      if (!Connected(connectionId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = $"Connection id {connectionId} not found"
        });
      }

      if (!_vsxClientList[connectionId].SendDeviceStatusCommand(message, packageId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = "Device not connected"
        });
      }

      return (true, new Error());
    }

    /// <summary>
    /// Disables the subscription for sensor status messages
    /// </summary>
    /// <param name="packageId">The packageid for this command</param>
    /// <param name="connectionId">The connection the command should be send</param>
    /// <returns>Result of sending</returns>
    public (bool, Error) UnsubscribeSensorStatus(ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateGetMessage(Modifiers.UnsubscribeSensorStatus);

      if (!Connected(connectionId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = $"Connection id {connectionId} not found"
        });
      }

      if (!_vsxClientList[connectionId].SendDeviceStatusCommand(message, packageId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = "Device not connected"
        });
      }

      return (true, new Error());
    }

    /// <summary>
    /// Sends login credentials to device for a connection
    /// </summary>
    /// <param name="username">The username of user to login</param>
    /// <param name="password">The password of user</param>
    /// <param name="packageId">Package id for this message</param>
    /// <param name="connectionId">The connection the command should be send</param>
    /// <returns>Result of sending</returns>
    public (bool, Error) SendSessionLogin(string username, string password, ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateSendSessionLoginMessage(username, password);

      if (!Connected(connectionId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = $"Connection id {connectionId} not found"
        });
      }

      // Session commands use SendSessionCommand and, like status commands, raise no
      // XmlDataTransmit.
      if (!_vsxClientList[connectionId].SendSessionCommand(message, packageId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = "Device not connected"
        });
      }

      return (true, new Error());
    }

    /// <summary>
    /// Sends system password for a connection
    /// </summary>
    /// <param name="password">The systempassword of device</param>
    /// <param name="mode">Authentication mode if system password is required for this action on device</param>
    /// <param name="packageId">Package id for this message</param>
    /// <param name="connectionId">The connection the command should be send</param>
    /// <returns>Result of sending</returns>
    public (bool, Error) SendSessionInitializeDeviceMessage(string password, DeviceAuthenticationMode mode, ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateSendSessionInitializeDeviceMessage(password, mode);

      if (!Connected(connectionId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = $"Connection id {connectionId} not found"
        });
      }

      if (!_vsxClientList[connectionId].SendSessionCommand(message, packageId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = "Device not connected"
        });
      }

      return (true, new Error());
    }

    /// <summary>
    /// Sends code for unlock authentication to set new password on sensor
    /// </summary>
    /// <param name="username">The username of user to login</param>
    /// <param name="password">The password of user</param>
    /// <param name="forUsername">The username to change password</param>
    /// <param name="newPassword">The new password</param>
    /// <param name="packageId">Package id for this message</param>
    /// <param name="connectionId">The connection the command should be send</param>
    /// <returns>Result of sending</returns>
    public (bool, Error) SendSessionSetPassword(string username, string password, string forUsername, string newPassword, ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateSendSessionSetPasswordMessage(username, password, forUsername, newPassword);

      if (!Connected(connectionId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = $"Connection id {connectionId} not found"
        });
      }

      if (!_vsxClientList[connectionId].SendSessionCommand(message, packageId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = "Device not connected"
        });
      }

      return (true, new Error());
    }

    /// <summary>
    /// Sends logout command to device
    /// </summary>
    /// <param name="packageId">Package id for this message</param>
    /// <param name="connectionId">The connection the command should be send</param>
    /// <returns>Result of sending</returns>
    public (bool, Error) SendSessionLogout(ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateSendSessionLogoutMessage();

      if (!Connected(connectionId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = $"Connection id {connectionId} not found"
        });
      }

      if (!_vsxClientList[connectionId].SendSessionCommand(message, packageId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = "Device not connected"
        });
      }

      return (true, new Error());
    }

    /// <summary>
    /// Sends keep alive message to device if session still active
    /// </summary>
    /// <param name="packageId">Package id for this message</param>
    /// <param name="connectionId">The connection the command should be send</param>
    /// <returns>Result of sending</returns>
    public (bool, Error) SendSessionKeepAlive(ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateSendSessionKeepAliveMessage();

      if (!Connected(connectionId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = $"Connection id {connectionId} not found"
        });
      }

      // The session keep-alive goes straight to the client's SendXmlCommand, so it does not raise
      // XmlDataTransmit either.
      if (!_vsxClientList[connectionId].SendXmlCommand(message, packageId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = "Device not connected"
        });
      }

      return (true, new Error());
    }

    /// <summary>
    /// Function to save all parameters (same result as getDataForSave from pxv 4.3) to file on hdd
    /// </summary>
    /// <param name="filename">The filename of temp file from device</param>
    /// <param name="userLevel">The userlevel to save. Keep current value</param>
    /// <param name="appendToFile">Append to existing file or overwrite existing</param>
    /// <param name="packageId">The package id for GetAllData message</param>
    /// <returns>Result of sending</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) SaveSettingsToFile(string filename, int userLevel = 4, bool appendToFile = false, ushort packageId = 0)
    {
      // Only stores where the next AllData reply should go. The file is written later in
      // LoadXmlSettings when that reply arrives, not here. The request always goes to connection
      // 0, because no connection id is passed on.
      _filename = filename;
      _currentUserLevel = userLevel;
      _appendToFile = appendToFile;

      return GetAllParametersFromSensor(packageId);
    }

    /// <summary>
    /// Function to save parameterset from sensor to hdd
    /// </summary>
    /// <param name="filename">The filename of temp file from device</param>
    /// <param name="index">The file index</param>
    public void SaveParametersetToFile(string filename, int index)
    {
      // Only records the name and index. They are read when a VsxRawDataMessage arrives in
      // Client_xmlDataReceived. Only DisconnectAll resets them, so every later raw message uses
      // them until then.
      _paramSetName = filename;
      _paramSetIndex = index;
    }

    /// <summary>
    /// Saves a vsx message to file on hdd
    /// </summary>
    /// <param name="filename">The filename of saved firmware file</param>
    /// <param name="message">The message containing the firmware</param>
    public static (bool, Error) SaveMessageToFile(string filename, IVsxMessageBase message)
    {
      return WriterFunctions.SaveData(filename, message);
    }

    /// <summary>
    /// Saves message xml to file on hdd
    /// </summary>
    /// <param name="doc">The xml data to save</param>
    /// <param name="filename">Filename to save</param>
    /// <param name="userLevel">The userlevel to save</param>
    /// <returns>Result of saving</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) SaveDocToFile(XmlDocument doc, string filename, int userLevel)
    {
      // Overwrites any filename armed by SaveSettingsToFile, so a pending redirect of the next
      // AllData reply is dropped after this call. _appendToFile is not set here and keeps the
      // value from the last SaveSettingsToFile call.
      _filename = filename;
      _currentUserLevel = userLevel;

      (bool Ok, string ErrorString) = VsxReceiveDataFunctions.SaveFileData(doc, CurrentDeviceInformation.SensorType!, _filename, _appendToFile, _currentUserLevel);

      if (Ok)
      {
        // This event always reports package id 0, because this save is not tied to a received
        // message.
        SaveDataOnHddReceived?.Invoke(0);
      }

      //reset details for new getAll call
      _filename = string.Empty;
      // Level 2 is the value every reset path restores, here, in DisconnectAll and after an
      // AllData save. SaveSettingsToFile defaults to 4 instead.
      _currentUserLevel = 2;

      if (!Ok)
      {
        return (false, new Error()
        {
          Message = ErrorString,
          Id = ErrorId.XmlException
        });
      }

      return (true, new Error());
    }

    /// <summary>
    /// crate a point cloud file (*.pcd)
    /// </summary>
    /// <param name="filename">filename to save</param>
    /// <param name="x">first component</param>
    /// <param name="y">second component</param>
    /// <param name="z">third component</param>
    public static (bool, Error) Save3DPointCloudData(string filename, VsxImageData2Message x, VsxImageData2Message y, VsxImageData2Message z)
    {
      // The components are passed in x, y, z order.
      return WriterFunctions.SaveImageDataPcdFormat(filename, [x, y, z]);
    }

    /// <summary>
    /// Uploads data from file to sensor
    /// </summary>
    /// <param name="filename">The filename to upload</param>
    /// <param name="packageId">Package id for this message</param>
    /// <param name="connectionId">The connection the firmware should be send</param>
    /// <returns>Result of sending</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) UploadData(string filename, ushort packageId = 0, int connectionId = 0)
    {
      (bool ok, IVsxMessageBase? message, Error error) = ReaderFunctions.LoadData(filename, packageId);

      // Returns the load result, not the send result. An unknown connection id or a null message
      // means nothing is sent, yet ok can still be true.
      if (ok && _vsxClientList.TryGetValue(connectionId, out VsxDevice? value) && message != null)
      {
        value.SendData(message);
      }

      return (ok, error);
    }

    /// <summary>
    /// Sets multiple parameters at once to sensor
    /// <br/>
    /// Use setMultipleParameters message for Pxv 5.0 and 5.1 or Pxv 3.x,
    /// all other use setAllParameters with active parameterset flag
    /// </summary>
    /// <param name="filename">The filename of source file</param>
    /// <param name="packageId">The packageid for this message</param>
    /// <param name="connectionId">The connection id of the sensor</param>
    /// <returns>Result of setting all parameters</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) SetMultipleParameters(string filename, ushort packageId = 0, int connectionId = 0)
    {
      (bool ok, string message, string error) = VsxSendDataFunctions.CreateSetAllParametersMessage(filename, CurrentDeviceInformation.DeviceConnectionsList.Values.First().ConnectionProtocolType, false);
      // The file variant passes false as the active parameterset flag. SetAllParameters passes
      // true, and that is the only difference between the two.
      if (ok)
      {
        return SendXmlCommand(message, packageId, connectionId);
      }

      return (false, new Error()
      {
        Message = error,
        Id = ErrorId.XmlException
      });
    }

    /// <summary>
    /// Sets multiple parameters at once to sensor
    /// <br/>
    /// Use setMultipleParameters message for Pxv 5.0 and 5.1 or Pxv 3.x,
    /// all other use setAllParameters with active parameterset flag
    /// </summary>
    /// <param name="parameterXml">The xml node with parameters</param>
    /// <param name="packageId">The packageid for this message</param>
    /// <param name="connectionId">The connection id of the sensor</param>
    /// <returns>Result of setting all parameters</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) SetMultipleParameters(XmlNode parameterXml, ushort packageId = 0, int connectionId = 0)
    {
      (bool ok, string message, string error) = VsxSendDataFunctions.CreateSetParameterListMessage(parameterXml, CurrentDeviceInformation.SensorType!);
      if (ok)
      {
        return SendXmlCommand(message, packageId, connectionId);
      }

      return (false, new Error()
      {
        Message = error,
        Id = ErrorId.XmlException
      });
    }

    /// <summary>
    /// Sets all parameters on a sensor for connection id
    /// <br/>
    /// Use setMultipleParameters message for Pxv 5.0 and 5.1 or Pxv 3.x,
    /// all other use setAllParameters with active parameterset flag
    /// </summary>
    /// <param name="parameterXml">The xml node with parameters</param>
    /// <param name="packageId">The packageid for this message</param>
    /// <param name="connectionId">The connection id of sensor</param>
    /// <returns>Result of setting all parameters</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) SetAllParameters(XmlNode parameterXml, ushort packageId = 0, int connectionId = 0)
    {
      (bool ok, string message, string error) = VsxSendDataFunctions.CreateSetAllParametersMessage(parameterXml, CurrentDeviceInformation.DeviceConnectionsList.Values.First().ConnectionProtocolType, true);
      if (ok)
      {
        return SendXmlCommand(message, packageId, connectionId);
      }

      return (false, new Error()
      {
        Message = error,
        Id = ErrorId.XmlException
      });
    }

    /// <summary>
    /// Sets all parameters on a sensor for connection id
    /// <br/>
    /// Use setMultipleParameters message for Pxv 5.0 and 5.1 or Pxv 3.x,
    /// all other use setAllParameters with active parameterset flag
    /// </summary>
    /// <param name="filename">The filename of source file</param>
    /// <param name="packageId">The packageid for this message</param>
    /// <param name="connectionId">The connection id of device</param>
    /// <returns>Result of setting all parameters</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) SetAllParameters(string filename, ushort packageId = 0, int connectionId = 0)
    {
      (bool ok, string message, string error) = VsxSendDataFunctions.CreateSetAllParametersMessage(filename, CurrentDeviceInformation.DeviceConnectionsList.Values.First().ConnectionProtocolType, true);
      if (ok)
      {
        return SendXmlCommand(message, packageId, connectionId);
      }

      return (false, new Error()
      {
        Message = error,
        Id = ErrorId.XmlException
      });
    }

    /// <summary>
    /// Gets all vsx devices available in network
    /// </summary>
    /// <returns>List with all available devices in network</returns>
    /// <module>VsxProtocolFactory</module>
    public static async Task<(bool, List<IVsxDeviceInformation>, Error)> GetUdpDeviceList()
    {
      string message = VsxSendDataFunctions.CreateGetMessage(Modifiers.SensorInformation);

      VsxUdpClient udpClient = ClientFactory.CreateUdpClient();
      // The command is broadcast, and GetDeviceList then collects every device that answered.
      await udpClient.SendUdpCommand(message, 2, IPAddress.Broadcast);

      List<Tuple<IPAddress, int, IVsxMessageBase>> data = udpClient.GetDeviceList();
      udpClient.Disconnect();

      (bool Ok, List<IVsxDeviceInformation> DeviceList, string ErrorString) = VsxReceiveDataFunctions.ParseUdpDeviceList(data);

      if (!Ok)
      {
        return (false, DeviceList, new Error()
        {
          Message = ErrorString,
          Id = ErrorId.ParseError
        });
      }

      return (true, DeviceList, new Error());
    }

    /// <summary>
    /// Gets a later added vsx device in network
    /// </summary>
    /// <param name="ip">The ip of device</param>
    /// <returns>Device from the given ip</returns>
    public static async Task<(bool, IVsxDeviceInformation?, Error)> GetSingleUdpDevice(string ip)
    {
      string message = VsxSendDataFunctions.CreateGetMessage(Modifiers.SensorInformation);

      IPAddress address;
      try
      {
        // IPAddress.Parse throws on a null or malformed string, and both cases are reported as
        // DeviceNotFound.
        address = IPAddress.Parse(ip);
      }
      catch (Exception)
      {
        return (false, null, new Error()
        {
          Id = ErrorId.DeviceNotFound,
          Message = "GetSingleUdpDevice: Invalid IP address."
        });
      }

      VsxUdpClient udpClient = ClientFactory.CreateUdpClient();
      // Sent to the given address only, not broadcast, so normally at most the device at that
      // address answers.
      await udpClient.SendUdpCommand(message, 2, address);

      List<Tuple<IPAddress, int, IVsxMessageBase>> data = udpClient.GetDeviceList();
      udpClient.Disconnect();

      (bool Ok, List<IVsxDeviceInformation>? DeviceList, string ErrorString) = VsxReceiveDataFunctions.ParseUdpDeviceList(data);

      if (!Ok)
      {
        return (false, null, new Error()
        {
          Id = ErrorId.ParseError,
          Message = "Error parsing udp list data: " + ErrorString
        });
      }

      // Exactly one answer is required. Zero answers and several answers both fail, and the count
      // is put in the message.
      if (DeviceList!.Count != 1)
      {
        return (false, null, new Error()
        {
          Id = ErrorId.ParseError,
          Message = $"{DeviceList.Count} devices found."
        });
      }

      return (true, DeviceList[0], new Error());
    }

    /// <summary>
    /// Requests the sensor to restart network connection
    /// The sensor does not send a result back
    /// </summary>
    /// <param name="macAddress">The mac address of the device to set network settings</param>
    public static async Task<(bool, Error)> RestartNetworkUdp(string macAddress)
    {
      string message = VsxSendDataFunctions.CreateRestartNetworkUdpMessage(macAddress);

      VsxUdpClient client = ClientFactory.CreateUdpClient();
      // The broadcast carries only the MAC address, so only the device with that MAC address is
      // meant to act on it. No reply comes back.
      bool result = await client.SendUdpCommand(message, 1, IPAddress.Broadcast);
      client.Disconnect();

      return (result, new Error());
    }


    /// <summary>
    /// Sets the logmessage value on device for any connection id
    /// </summary>
    /// <param name="messageValue">The log message field value to set</param>
    /// <param name="packageId">The packageid for this message</param>
    /// <param name="connectionId">The id of the sensor connection</param>
    /// <returns>Result of setting log value</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) SetLogMessageValue(int messageValue, ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateSetLogMessageValueMessage(messageValue);
      return SendXmlCommand(message, packageId, connectionId);
    }

    /// <summary>
    /// Gets the log message value and message string from sensor for any connection id
    /// </summary>
    /// <param name="packageId">The packageid for this message</param>
    /// <param name="connectionId">The id of the sensor connection</param>
    /// <returns>Result of sending</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) GetLogMessage(ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateGetMessage(Modifiers.LogConfigGet);
      return SendXmlCommand(message, packageId, connectionId);
    }

    /// <summary>
    /// Sets a single value for a parameter to sensor
    /// works from connected sensor only
    /// </summary>
    /// <param name="settingsVersion">The settings version of the sensor</param>
    /// <param name="configurationVersion">The configuration version of the sensor</param>
    /// <param name="configurationId">The configuration id of the sensor</param>
    /// <param name="parameterId">The parameter id to set</param>
    /// <param name="value">The value to set to parameter</param>
    /// <param name="packageId">The packageid for this message</param>
    /// <param name="connectionId">The connection id of sensor</param>
    /// <returns>Result of sending</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) SetSingleData(string settingsVersion, string configurationVersion, string configurationId
        , string parameterId, string value, ushort packageId = 0, int connectionId = 0)
    {
      // The parameter is declared non-nullable, but a null from a caller becomes an empty value
      // before the message is built.
      value ??= string.Empty;
      string message = VsxSendDataFunctions.CreateSetSingleDataMessage(settingsVersion, configurationVersion, configurationId, parameterId, value, CurrentDeviceInformation.SensorType!);
      return SendXmlCommand(message, packageId, connectionId);
    }

    /// <summary>
    /// Sends a firmware update command and common firmware data to sensor for any connection id
    /// </summary>
    /// <param name="fileName">The name of the firmware file (.vsx)</param>
    /// <param name="connectionId">The connection id of the sensor for firmware</param>
    /// <returns>Result of sending firmware update commands</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) SendFirmwareupdateCommon(string fileName, int connectionId = 0)
    {
      if (!Connected(connectionId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = $"Connection id {connectionId} not found"
        });
      }

      if (!_vsxClientList[connectionId].SendFirmwareCommon(fileName))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = "Device not connected"
        });
      }

      return (true, new Error());
    }

    /// <summary>
    /// Sends firmware update of dsp data to sensor for any connection id.
    /// </summary>
    /// <param name="fileName">The name of the firmware file (.vsx)</param>
    /// <param name="connectionId">The connection id of the sensor for firmware</param>
    /// <returns>Result of sending firmware update commands</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) SendFirmwareupdateDsp(string fileName, int connectionId = 0)
    {
      if (!Connected(connectionId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = $"Connection id {connectionId} not found"
        });
      }

      if (!_vsxClientList[connectionId].SendFirmwareDsp(fileName))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = "Device not connected"
        });
      }

      return (true, new Error());
    }

    /// <summary>
    /// Sends firmware update of dsp and pc data to sensor for any connection id
    /// </summary>
    /// <param name="fileName">The name of the firmware file (.vsx)</param>
    /// <param name="connectionId">The connection id of the sensor for firmware</param>
    /// <returns>Result of sending firmware update commands</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) SendFirmwareupdate(string fileName, int connectionId = 0)
    {
      if (!Connected(connectionId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = $"Connection id {connectionId} not found"
        });
      }

      if (!_vsxClientList[connectionId].SendFirmwareupdate(fileName))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = "Device not connected"
        });
      }

      return (true, new Error());
    }

    /// <summary>
    /// Sends firmware update of dsp and pc data to sensor for any connection id
    /// </summary>
    /// <param name="fileStream">The firmware file content</param>
    /// <param name="connectionId">The connection id of the sensor for firmware</param>
    /// <returns>Result of sending firmware update commands</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) SendFirmwareupdate(FileStream fileStream, int connectionId = 0)
    {
      if (!Connected(connectionId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = $"Connection id {connectionId} not found"
        });
      }

      if (!_vsxClientList[connectionId].SendFirmwareupdate(fileStream))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = "Device not connected"
        });
      }

      return (true, new Error());
    }

    /// <summary>
    /// Gets firmware informations from file
    /// </summary>
    /// <param name="fileName">The name of the firmware file (.vsx)</param>
    /// <returns>Result and firmware message information, if result is false null on message</returns>
    public static (bool, VsxFirmwareUpdateMessage?, Error) GetFirmwareInformations(string fileName)
    {
      (bool ok, VsxFirmwareUpdateMessage? message, string error) = VsxDevice.GetFirmwareInformations(fileName);
      if (!ok)
      {
        return (false, message, new Error()
        {
          Id = ErrorId.ParseError,
          Message = "Error loading firmware file: " + error
        });
      }

      return (true, message, new Error());
    }

    /// <summary>
    /// This command toggles to the next available state of a reed switch and
    /// returns the state after toggring the reed switch withing the getSensorState message.
    /// </summary>
    /// <param name="packageId">The package id for command</param>
    /// <param name="connectionId">The id of the sensor connection</param>
    /// <returns>Result of sending command</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) GetSensorState(ushort packageId = 0, int connectionId = 0)
    {
      if (!Connected(connectionId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = $"Connection id {connectionId} not found"
        });
      }

      // The command payload is two zero bytes.
      if (!_vsxClientList[connectionId].GetSensorState(new byte[2], packageId))
      {
        return (false, new Error()
        {
          Id = ErrorId.ClientTypeNotSupported,
          Message = "Device not connected"
        });
      }

      return (true, new Error());
    }

    /// <summary>
    /// Gets single configuration data cluster from sensor for unknown sensors with known protocol, 
    /// will be not interpretet, only direct data will be send back
    /// </summary>
    /// <param name="settingsVersion">The version of the settings</param>
    /// <param name="configVersion">The version of the configuration</param>
    /// <param name="configId">The id of the configuration</param>
    /// <param name="packageId">The packageid for command</param>
    /// <param name="connectionId">The id of the sensor connection</param>
    /// <returns>Result of getting command</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) GetConfigData(string settingsVersion, string configVersion, string configId, ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateGetConfigDataMessage(settingsVersion, configVersion, configId, CurrentDeviceInformation.SensorType!);
      return SendXmlCommand(message, packageId, connectionId);
    }

    /// <summary>
    /// Requests the vsx version of the device
    /// </summary>
    /// <param name="packageId">The packageid for command</param>
    /// <param name="connectionId">The connection id of the sensor</param>
    /// <returns>Result of getting version command</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) GetSensorVersion(ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateGetMessage(Modifiers.Version);
      return SendXmlCommand(message, packageId, connectionId);
    }

    /// <summary>
    /// Sends multiprofile file to sensor
    /// that moves it to some memory location in falcon (FIP)
    /// and parameter id 0xFB0001 will be invoked on the sensor
    /// </summary>
    /// <param name="fileName">The filename of multiprofile</param>
    /// <param name="index">The index to set in multiprofile</param>
    /// <param name="unzip">If file is zipped or otherwise</param>
    /// <param name="packageId">The package id to send</param>
    /// <param name="connectionId">The id of the sensor connection</param>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) SetMultiprofileSet(string fileName, int index, bool unzip, ushort packageId = 0, int connectionId = 0)
    {
      (bool Ok, string Message, string Error) = VsxSendDataFunctions.CreateSetMultiprofileSetMessage(fileName, index, unzip);

      if (!Ok)
      {
        return (false, new Error()
        {
          Id = ErrorId.FileLoadError,
          Message = "Error loading file: " + Error
        });
      }

      // The message built from the file is sent as the value of parameter 0xFB0001 in
      // configuration "Multiprofile", with settings and configuration version "1".
      return SetSingleData("1", "1", "Multiprofile", "0xFB0001", Message, packageId, connectionId);
    }

    /// <summary>
    /// Gets specific parameter info (minimal, maximal, current, default value) from sensor
    /// </summary>
    /// <param name="settingsVersion">The version of the settings</param>
    /// <param name="configVersion">The version of the configuration</param>
    /// <param name="configId">The id of the configuration</param>
    /// <param name="parameterId">The id of parameter</param>
    /// <param name="subParameterId">The id of subparameter (optional)</param>
    /// <param name="packageId">The package id of the command</param>
    /// <param name="connectionId">The id of the connection for command</param>
    /// <returns>Result of sending</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) GetSpecificSingleParameter(ushort settingsVersion, ushort configVersion, string configId,
        string parameterId, string subParameterId = "", ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateGetSpecificSingleParameterMessage(settingsVersion, configVersion, configId, parameterId, subParameterId, CurrentDeviceInformation.SensorType!);
      return SendXmlCommand(message, packageId, connectionId);
    }

    /// <summary>
    /// Sends firmware update via binary protocol (secure mode of pxv), does not work with pxv
    /// </summary>
    /// <param name="xmlFilePath">The parameterset file path</param>
    /// <param name="packageId">The package id of command</param>
    /// <param name="connectionId">The connection id of the sensor</param>
    /// <returns>Result of setting parameterset</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) SendVsxFile(string xmlFilePath, ushort packageId = 0, int connectionId = 0)
    {
      (bool Ok, string Message, string Error) = VsxSendDataFunctions.CreateSendVsxFileMessage(xmlFilePath);

      if (!Ok)
      {
        return (false, new Error()
        {
          Id = ErrorId.FileLoadError,
          Message = "Error loading file: " + Error
        });
      }

      return SendXmlCommand(Message, packageId, connectionId);
    }

    /// <summary>
    /// Loads vsx xml file from hdd and stores it to device structure
    /// </summary>
    /// <param name="xmlFilePath">The path of file to load</param>
    public (bool, Error) LoadVsxFile(string xmlFilePath)
    {
      StreamReader streamReader;

      try
      {
        streamReader = new StreamReader(xmlFilePath);

        string readData = streamReader.ReadToEnd();

        (bool Ok, string ErrorString) = LoadXmlSettings(readData, 0);
        if (!Ok)
        {
          return (false, new Error()
          {
            Id = ErrorId.FileLoadError,
            Message = "Error loading file: " + ErrorString
          });
        }
      }
      catch (Exception e)
      {
        return (false, new Error()
        {
          Id = ErrorId.FileLoadError,
          Message = "Error loading file: " + e.Message
        });
      }

      streamReader.Close();

      return (true, new Error());
    }

    /// <summary>
    /// Requests the sensor to execute the selected test case if available.
    /// Test cases are different for every sensor and version.
    /// The result is returned as command string together with an input string for further evaluation of the results.
    /// </summary>
    /// <param name="command">Command to execute</param>
    /// <param name="inputValue">modifier for command</param>
    /// <param name="packageId">The package id of command</param>
    /// <param name="connectionId">The connection id of the sensor</param>
    /// <returns>Result of setting test system command</returns>
    /// <module>VsxProtocolFactory</module>
    public (bool, Error) SetTestSystem(string command, string inputValue, ushort packageId = 0, int connectionId = 0)
    {
      string message = VsxSendDataFunctions.CreateSetTestSystemMessage(command, inputValue);
      return SendXmlCommand(message, packageId, connectionId);
    }


    /// <summary>
    /// Sets if device should run a keep alive to client
    /// </summary>
    /// <param name="useKeepAlive">Run keep alive</param>
    /// <param name="connectionId">Connection id to activate it</param>
    /// <module>VsxProtocolFactory</module>
    public void UseKeepAlive(bool useKeepAlive, int connectionId = 0)
    {
      // Keep-alive settings apply only to VsxEthernetClient. For other client types and unknown
      // ids the call does nothing.
      if (_vsxClientList.ContainsKey(connectionId))
      {
        VsxEthernetClient? eClient = _vsxClientList[connectionId] as VsxEthernetClient;
        if (eClient != null)
          eClient.RunKeepAlive = useKeepAlive;
      }
    }

    /// <summary>
    /// Sets the keep alive time in milliseconds
    /// </summary>
    /// <param name="keepAliveTime">The new keep alive time</param>
    /// <param name="connectionId">Connection id to activate it</param>
    /// <module>VsxProtocolFactory</module>
    public void SetKeepAliveTime(int keepAliveTime, int connectionId = 0)
    {
      if (_vsxClientList.ContainsKey(connectionId))
      {
        VsxEthernetClient? eClient = _vsxClientList[connectionId] as VsxEthernetClient;
        if (eClient != null)
          eClient.KeepAliveTime = keepAliveTime;
      }
    }

    /// <summary>
    /// Returns the keep alive time in milliseconds
    /// </summary>
    /// <param name="connectionId">Connection id to activate it</param>
    /// <module>VsxProtocolFactory</module>
    public int GetKeepAliveTime(int connectionId = 0)
    {
      if (_vsxClientList.ContainsKey(connectionId))
      {
        VsxEthernetClient? eClient = _vsxClientList[connectionId] as VsxEthernetClient;
        if (eClient != null)
          return eClient.KeepAliveTime;
      }

      // Also returned for unknown ids and non-Ethernet clients, so 0 cannot be told apart from a
      // missing connection.
      return 0;
    }

    /// <summary>
    /// Loads Setting and Structure XML container and creates binary template (if given in filename)
    /// Filename may be a zip file, on extraction filter is applied to only include xml files
    /// </summary>
    /// <param name="filename">The filename to load</param>
    /// <returns>Success, settings, structure and optional an error string as tuple</returns>
    public (bool, XmlNode?, XmlNode?, Error) LoadNodesFromFile(string filename)
    {
      (bool ok, XmlNode? settingsNode, XmlNode? structureNode, string error) = VsxSendDataFunctions.GetSettingsAndStructureFromFile(filename, CurrentDeviceInformation.DeviceConnectionsList.Values.First().ConnectionProtocolType);
      if (ok)
      {
        return (true, settingsNode, structureNode, new Error());
      }

      return (false, settingsNode, structureNode, new Error()
      {
        Id = ErrorId.FileLoadError,
        Message = error
      });
    }

    /// <summary>
    /// Invoke vsxBeginDataReceived event with type
    /// </summary>
    /// <param name="dataType">The type of command</param>
    private void _vsxClient_vsxBeginDataReceived(string dataType)
    {
      // Only the exact string "image" maps to ImageData. Every other value, including an empty
      // string, is reported as SystemTime.
      DataBeginReceived?.Invoke(dataType == "image" ? StatusDataType.ImageData : StatusDataType.SystemTime);
    }

    /// <summary>
    /// Invokes vsx data progress with type, current size and complete size
    /// </summary>
    /// <param name="dataType">The type of command 0= times to measure and 1= images</param>
    /// <param name="currentSize">Current size of complete command</param>
    /// <param name="completeSize">The complete size of command</param>
    private void _vsxClient_vsxProgressDataReceived(short dataType, int currentSize, int completeSize)
    {
      DataProgressReceived?.Invoke(dataType, currentSize, completeSize);
    }

    /// <summary>
    /// Invoke vsx data end event
    /// </summary>
    private void _vsxClient_vsxEndDataReceived()
    {
      DataEndReceived?.Invoke();
    }

    /// <summary>
    /// Invoke event for xml data detection
    /// </summary>
    private void XmlDataTransmitEvent(string xmlData, bool fromSensor)
    {
      XmlDataTransmit?.Invoke(xmlData, fromSensor);
    }

    /// <summary>
    /// Interprets every incoming data from sensor
    /// </summary>
    /// <param name="data">The data from sensor</param>
    private void Client_xmlDataReceived(VsxDataReceivedEvent data)
    {
      // The version fields are overwritten by every incoming message, whatever its type. A later
      // connect passes DeviceVsxVersionMajor >= 4 to Connect, so it uses whatever version the last
      // received message carried. If a new Device object replaced CurrentDeviceInformation, it
      // uses that object's own value instead.
      CurrentDeviceInformation.DeviceVsxVersionMajor = data.Message.VersionMajor;
      CurrentDeviceInformation.DeviceVsxVersionMinor = data.Message.VersionMinor;

      switch (data.Message)
      {
        // The image is wrapped in a fresh container under the key "Image". Consumers then read
        // images and container messages from the one ContainerMessageList.
        case IVsxImage image:
          {
            VsxDynamicContainerMessage v = new VsxDynamicContainerMessage(0);
            v.Initialize(VsxDynamicContainerMessage.SpecificType.Full);
            v.AddMessage("Image", data.Message);
            // ContainerMessageList and LogMessageList are null until the first connect creates
            // them, so every enqueue goes through ?.
            ContainerMessageList?.Enqueue(v);
            break;
          }

        case VsxLogMessage log:
          LogMessageList?.Enqueue(log);
          break;

        case VsxDynamicContainerMessage cont:
          ContainerMessageList?.Enqueue(cont);
          break;

        // The message's Status field is passed on as the package id of every event raised from
        // LoadXmlSettings. It is also passed as the third argument of InvalidVsxDataReceived.
        case VsxXmlMessage xml:
          XmlDataTransmitEvent(xml.Xml, true);

          (bool Ok, string ErrorString) = LoadXmlSettings(xml.Xml, xml.Status);
          if (!Ok)
            InvalidVsxDataReceived?.Invoke(ErrorString, xml.Xml, xml.Status);
          break;

        // Unlike a plain XML message, a device status message does not raise XmlDataTransmit
        // before it is parsed.
        case VsxDeviceStatusDataMessage status:
          (bool OkStatus, string ErrorStringStatus) = LoadXmlSettings(status.Xml, status.Status);
          if (!OkStatus)
            InvalidVsxDataReceived?.Invoke(ErrorStringStatus, status.Xml, status.Status);

          break;

        case VsxSessionMessage session:
          (bool Ok2, SessionTypes Type, SessionStatus Status, string Error, uint LifetimeSec) = VsxReceiveDataFunctions.LoadSessionMessageSettings(session.Xml);
          if (Ok2)
          {
            SessionDataReceived?.Invoke(Type, Status, Error, LifetimeSec, session.Status);
          }
          else
          {
            InvalidVsxDataReceived?.Invoke(Error, session.Xml, session.Status);
          }
          break;

        case VsxResultDataMessage result:
          XmlDataTransmitEvent(result.ResultString, true);

          (bool Ok3, XmlNode? Result, uint ValueCount, string ErrorString3) = VsxReceiveDataFunctions.LoadResultSettings(result.ResultString);
          // A successful parse still counts as invalid when no result node comes back.
          if (Ok3 && Result != null)
          {
            ResultDataReceived?.Invoke(Result, ValueCount, true);
          }
          else
          {
            InvalidVsxDataReceived?.Invoke(ErrorString3, result.ResultString, result.Status);
          }

          // The result is queued whether or not it parsed, so the queue also holds results that
          // were reported through InvalidVsxDataReceived.
          VsxDynamicContainerMessage cont1 = new VsxDynamicContainerMessage(0);
          cont1.Initialize(VsxDynamicContainerMessage.SpecificType.Full);
          cont1.AddMessage("ResultData", data.Message);
          ContainerMessageList?.Enqueue(cont1);
          break;

        case VsxDrawDataMessage xml:
          XmlDataTransmitEvent(xml.DrawString, true);

          (bool Ok4, string _, string ErrorString4) = VsxReceiveDataFunctions.LoadDrawSettings(xml.DrawString);
          if (Ok4)
          {
            XmlDrawDataReceived?.Invoke(xml.DrawString);
          }
          else
          {
            InvalidVsxDataReceived?.Invoke(ErrorString4, xml.DrawString, xml.Status);
          }

          // Draw data is queued under "DrawData" whatever the parse result, just like result data.
          VsxDynamicContainerMessage cont2 = new VsxDynamicContainerMessage(0);
          cont2.Initialize(VsxDynamicContainerMessage.SpecificType.Full);
          cont2.AddMessage("DrawData", data.Message);
          ContainerMessageList?.Enqueue(cont2);
          break;

        case VsxLineMessage line:
          LineDataReceived?.Invoke(1, line.Status, line.FrameCounter, line.Lines);
          break;

        case VsxMultiLineMessage multiline:
          // Draw results are optional on this message, so DrawingResultReceived is raised only
          // when they are present. LineDataReceived is raised in both cases.
          if (multiline.DrawResults != null)
            DrawingResultReceived?.Invoke(multiline.DrawResults);

          // The multi-line path reports type 3 and the single-line path type 1. In the default
          // unchecked context the ushort cast keeps only the low 16 bits of the frame counter. For
          // example, 70000 becomes 4464 (70000 - 65536).
          LineDataReceived?.Invoke(3, multiline.Status, (ushort)multiline.FrameCounter, multiline.Line);
          break;

        case VsxStatusMessage status:
          (bool OkSettings, string _, string ErrorString1) = VsxReceiveDataFunctions.LoadStatusSettings(status.StatusText);
          if (OkSettings)
          {
            XmlStatusDataReceived?.Invoke(status.StatusText);
          }
          else
          {
            InvalidVsxDataReceived?.Invoke(ErrorString1, status.StatusText, status.Status);
          }

          break;

        case VsxPositionDataMessage position:
          (bool Ok5, XmlNode? Result5, string ErrorString5) = VsxReceiveDataFunctions.LoadPositionData(position.PositionData);
          if (Ok5 && Result5 != null)
          {
            PositionDataReceived?.Invoke(Result5);
          }
          else
          {
            InvalidVsxDataReceived?.Invoke(ErrorString5, position.PositionData, position.Status);
          }
          break;

        case VsxDebugMessage debug:
          DebugDataReceived?.Invoke(debug.Data);
          break;

        case VsxRawDataMessage raw:
          (bool Ok6, string ErrorRaw) = VsxReceiveDataFunctions.LoadRawData(raw, _paramSetIndex, _paramSetName);
          if (Ok6)
          {
            SaveDataOnSensorReceived?.Invoke(raw.Status);
          }
          else
          {
            // On .NET 8, Encoding.Default is UTF-8, so raw bytes that are not valid UTF-8 show up
            // as U+FFFD in the reported string.
            InvalidVsxDataReceived?.Invoke(ErrorRaw, Encoding.Default.GetString(raw.RawData), raw.Status);
          }
          break;
      }
    }

    /// <summary>
    /// Loads the xml settings and parameters from given xml string
    /// </summary>
    /// <param name="xmlData">The xml string to load</param>
    /// <param name="packageId">The packageid for this message</param>
    private (bool, string) LoadXmlSettings(string xmlData, ushort packageId)
    {
      (bool Ok, Modifiers Modifier, Modifiers LastModifier,
          string SensorType, string SensorName, string FirmwareVersion,
          string MacAddress, string ErrorString) = VsxReceiveDataFunctions.LoadDeviceInfosAndModifier(xmlData);

      if (!Ok)
      {
        return (false, ErrorString);
      }

      // Only non-empty values overwrite the stored device information. A reply that lacks a field
      // keeps the value from an earlier message or from the connect call.
      if (SensorName != string.Empty)
      {
        CurrentDeviceInformation.SensorName = SensorName;
      }

      if (SensorType != string.Empty)
      {
        CurrentDeviceInformation.SensorType = SensorType;
      }

      if (FirmwareVersion != string.Empty)
      {
        CurrentDeviceInformation.FirmwareVersion = FirmwareVersion;
      }

      if (MacAddress != string.Empty)
      {
        CurrentDeviceInformation.MacAddress = MacAddress;
      }

      // Raised for every XML reply that parses, whatever its modifier, before the
      // modifier-specific handling below. The sensor name is preferred, and the type is used when
      // the name is empty.
      SensorInformationDataReceived?.Invoke(CurrentDeviceInformation.SensorName != string.Empty ? CurrentDeviceInformation.SensorName! : CurrentDeviceInformation.SensorType!,
                CurrentDeviceInformation.FirmwareVersion, CurrentDeviceInformation.MacAddress);

      switch (Modifier)
      {
        // When _filename is set, a pending SaveSettingsToFile has armed this branch. The AllData
        // reply is then written to disk and GetAllDataReceived is not raised. The state is shared
        // across all connections, so an AllData reply from any connection is captured while a
        // filename is pending.
        // The device side in part 003 answers under its own names: AllDataReply, GetData,
        // ConfigDataReply, VersionData, LogRequest (set: Reply LogReply), TaughtInOriginal.
        case Modifiers.AllData:
        case Modifiers.AllDataReply:
          //we want to save this file on hdd, stop event
          if (_filename != string.Empty)
          {
            (bool F1Ok, string F1Error) = VsxReceiveDataFunctions.SaveFileData(xmlData, CurrentDeviceInformation.SensorType!, _filename, _appendToFile, _currentUserLevel);
            // The save state is reset before the write result is checked. A failed write therefore
            // does not leave the redirect armed, and the next AllData reply is raised as
            // GetAllDataReceived again.
            _filename = string.Empty;
            _currentUserLevel = 2;
            _appendToFile = false;

            if (F1Ok)
            {
              SaveDataOnHddReceived?.Invoke(packageId);
            }
            else
            {
              // A failed write returns its error, so the caller reports the reply through
              // InvalidVsxDataReceived.
              return (F1Ok, F1Error);
            }
          }
          else
          {
            (bool Ok1, XmlNode? SettingsNode, XmlNode? StructureNode, DataModifier DataModifier, string Error) = VsxReceiveDataFunctions.LoadGetAllDataNode(xmlData);
            // GetAllDataReceived needs both the settings node and the structure node. If either
            // one is missing, the reply is reported as invalid.
            if (Ok1 && SettingsNode != null && StructureNode != null)
            {
              GetAllDataReceived?.Invoke(StructureNode, SettingsNode, DataModifier, packageId);
            }
            else
            {
              return (false, Error);
            }
          }

          break;

        case Modifiers.GetSingleData:
        case Modifiers.GetData:
        case Modifiers.GetCurrentSettingsState:
        case Modifiers.ConfigurationData:
        case Modifiers.ConfigDataReply:
          (bool Ok2, XmlNode? node, string error) = VsxReceiveDataFunctions.LoadGetSingleOrConfigDataNode(xmlData);
          if (Ok2 && node != null)
          {
            // The three modifiers share one parser. Only ConfigurationData raises
            // GetConfigDataReceived, and the other two raise GetSingleDataReceived.
            if (Modifier == Modifiers.ConfigurationData || Modifier == Modifiers.ConfigDataReply)
            {
              GetConfigDataReceived?.Invoke(node, packageId);
            }
            else
            {
              GetSingleDataReceived?.Invoke(node, packageId);
            }
          }
          else
          {
            return (false, error);
          }

          break;

        case Modifiers.GetSensorStatus:
        case Modifiers.DeviceStatus:
          (bool OkStatus, XmlNode? StatusNode, ulong dataInhibit, string ErrorStatus) = VsxReceiveDataFunctions.LoadGetSensorStatus(xmlData);
          if (!OkStatus)
            return (false, ErrorStatus);

          DeviceStatusDataReceived?.Invoke(StatusNode, Modifier, LastModifier, dataInhibit, packageId);
          break;

        case Modifiers.UnsubscribeSensorStatus:
          // Unsubscribing carries no status payload, so a null node and an inhibit value of 0 are
          // passed.
          DeviceStatusDataReceived?.Invoke(null, Modifier, LastModifier, 0, packageId);
          break;

        case Modifiers.SaveSensorSettingsState:
          SaveDataOnSensorReceived?.Invoke(packageId);
          break;

        case Modifiers.Echo:
          EchoReceived?.Invoke(packageId);
          break;

        case Modifiers.Version:
        case Modifiers.VersionData:
          (bool BoolVersion, Hashtable? hashtable, float xmlVersion, uint linkSpeed, string ErrorVersion) = VsxReceiveDataFunctions.LoadVersionSettings(xmlData);
          if (BoolVersion && hashtable != null)
          {
            VersionReceived?.Invoke(xmlVersion, hashtable, packageId);

            foreach (VsxDevice vsxClient in _vsxClientList.Values)
            {
              vsxClient.LinkSpeed = linkSpeed;
            }
          }
          else
          {
            return (false, ErrorVersion);
          }

          break;

        case Modifiers.NetworkSetting:
          // A NetworkSetting reply that follows a SetNetworkSetting request is not parsed and
          // raises no event. Only the reply to a get request updates the stored network values.
          if (LastModifier != Modifiers.SetNetworkSetting)
          {
            (bool Ok5, string Ip4Network, string IpNetworkMask, string Gateway, string ErrorNetwork) = VsxReceiveDataFunctions.LoadNetworkSettings(xmlData);
            if (Ok5)
            {
              // The values are stored even when all three are empty. The event is raised only when
              // at least one of them is non-empty.
              CurrentDeviceInformation.IpAddress = Ip4Network;
              CurrentDeviceInformation.NetworkMask = IpNetworkMask;
              CurrentDeviceInformation.Gateway = Gateway;

              if (Ip4Network != string.Empty || IpNetworkMask != string.Empty || Gateway != string.Empty)
              {
                GetNetworkReceived?.Invoke(Ip4Network, IpNetworkMask, Gateway, packageId);
              }
            }
            else
            {
              return (false, ErrorNetwork);
            }
          }
          break;

        case Modifiers.LogDialog:
        case Modifiers.LogRequest:
          // As with network settings, the reply to SetLogDialog (LogReply) is passed over, and only
          // a get reply raises GetLogReceived.
          if (LastModifier != Modifiers.SetLogDialog && LastModifier != Modifiers.LogReply)
          {
            (bool Ok6, int MessageValue, string ErrorLog) = VsxReceiveDataFunctions.LoadGetLog(xmlData);
            if (Ok6)
            {
              GetLogReceived?.Invoke(MessageValue);
            }
            else
            {
              return (false, ErrorLog);
            }
          }
          break;

        case Modifiers.Error:
          (bool OkError, string ErrorCode, string ErrorName, string ErrorError) = VsxReceiveDataFunctions.LoadError(xmlData);
          if (OkError)
          {
            ErrorReceived?.Invoke(ErrorCode, ErrorName, packageId);
          }
          else
          {
            return (false, ErrorError);
          }
          break;

        case Modifiers.Accept:
        // Part 003 acknowledges a SetData that changed nothing with ChangeToParameterMode.
        case Modifiers.ChangeToParameterMode:
          AcceptDataReceived?.Invoke(packageId);
          break;

        case Modifiers.TestSystem:
          (bool OkSystem, string Command, string Key, string Value, string ErrorSystem) = VsxReceiveDataFunctions.LoadTestSystem(xmlData);
          if (OkSystem)
          {
            TestSystemDataReceived?.Invoke(Command, Key, Value, packageId);
          }
          else
          {
            return (false, ErrorSystem);
          }
          break;

        case Modifiers.FactoryReset:
        case Modifiers.TaughtInOriginal:
          FactoryResetReceived?.Invoke(packageId);
          break;

        // Power is recognised but raises no event. It falls through to success like any modifier
        // not listed here.
        case Modifiers.Power:
          break;
      }

      return (true, string.Empty);
    }
  }
}
