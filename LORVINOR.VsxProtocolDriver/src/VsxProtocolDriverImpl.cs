/*
 * Drives a VSX device over TCP/IP or a serial line and turns its XML replies into parameter,
 * status and session results. Each request allocates a package id, registers a pending-event
 * object under that id in a concurrent dictionary, sends the command through the protocol factory,
 * and awaits the event's completion source for at most WaitTimeout milliseconds. Factory reply
 * handlers take the entry out of the dictionary by package id, or take the first pending entry
 * when the reply carries id zero, then fill its result fields and complete it. Parameter and
 * status XML become Parameter and StatusItem objects, with tab, subtab and group names looked up
 * in a separate structure tree. Firmware updates follow one of two paths chosen from the device's
 * feature list and report progress through a bounded channel. Connect must succeed before requests
 * can be answered, and Dispose disconnects and unbinds the handlers.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.Communication.Vsx;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Device;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.SensorEvents;
using LORVINOR.VsxProtocolDriver.Types;
using LORVINOR.VsxProtocolDriver.VsxFactory;
using DeviceConnection = LORVINOR.Types.DeviceConnection;
using Vsx = LORVINOR.Foundation.Protocol.Xml.Vsx;

// ReSharper disable once CheckNamespace
namespace LORVINOR.VsxProtocolDriver
{
    /// <summary>
    ///     The implementation of IVsxProtocolDriver, handling the communication with the VSX device.
    /// </summary>
    // ReSharper disable once UnusedMember.Global
    internal class VsxProtocolDriverImpl : IVsxProtocolDriver, IDisposable
    {
        /// <summary>
        /// Holds every connection slot (command, answer, firmware) and raises the reply events
        /// bound in the constructor; every request method and every property below goes through
        /// this one instance.
        /// </summary>
        private readonly VsxProtocolFactory _vsxFactory = new VsxProtocolFactory();
        /// <summary>
        /// Pending requests keyed by package id. A request method adds its entry before sending, so
        /// a fast reply can already find it. Exactly one party removes it: the reply handler that
        /// completes it, or AwaitAndCheckTcsPackage when the wait times out. A late reply therefore
        /// finds nothing and is dropped.
        /// </summary>
        private readonly ConcurrentDictionary<ushort, IVsxSensorEvent> _taskCompletionList = new ConcurrentDictionary<ushort, IVsxSensorEvent>();
        /// <summary>
        /// Holds at most 10 progress states. With DropOldest, a write to a full channel discards
        /// the oldest unread state instead of failing, so the firmware methods' TryWrite calls
        /// never block, even when no one reads FirmwareStateChannelReader.
        /// </summary>
        private readonly Channel<IFirmwareState> _firmwareStateChannel = Channel.CreateBounded<IFirmwareState>(new BoundedChannelOptions(10) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = true });
        /// <summary>
        /// One Error shared by all runs of SendFirmwareWithoutRescue. Parse failures and
        /// invalid-data replies append to its Message with +=, and the same instance is returned to
        /// the caller on success as well as on failure.
        /// </summary>
        private readonly Error _firmwareUpdateError = new Error();
        /// <summary>
        /// TCP port used only by the direct fallback connection in Connect; InitTcpDevice and the
        /// ReConnect methods set it.
        /// </summary>
        private int _port;
        /// <summary>
        /// Serial settings read by Connect's serial branch; InitSerialDevice sets all of them, and
        /// ReConnectSerialDevice replaces port, baud rate and protocol but keeps the sensor type.
        /// </summary>
        private string _serialPort;
        private int _baudrate;
        /// <summary>
        /// Serial requests wait 15 s per reply instead of the 5 s TCP default, because
        /// InitSerialDevice copies this into WaitTimeout.
        /// </summary>
        private const int DefaultSerialTimeoutMs = 15000;
        /// <summary>
        /// Target address for discovery and connection. It is also passed to OnDisconnect and used
        /// for HTTP polling and the UDP search after a firmware update.
        /// </summary>
        private string CurrentIpAddress { get; set; } = string.Empty;
        /// <summary>
        /// Factory slot numbers: 0 carries commands and most replies, 1 is the answer connection,
        /// and 2 is opened only for the duration of a firmware update.
        /// </summary>
        private const int DefaultConnId = 0;
        private const int ResultConnId = 1;
        private const int FirmwareConnId = 2;

        /// <summary>
        /// Accepts one or more printable ASCII characters from '!' to '~', so spaces, control
        /// characters and non-ASCII letters fail. An empty string also fails because of the '+'.
        /// Example: "admin" matches, "my user" does not.
        /// </summary>
        private readonly Regex _userNameRegex = new Regex("^[\\x21-\\x7E]+$");
        /// <summary>
        /// Same character rule as user names. CheckAndCodeBase64Password lets an empty password
        /// through before this regex is applied.
        /// </summary>
        private readonly Regex _passwordRegex = new Regex("^[\\x21-\\x7E]+$");
        private ConnectionType _currentConnectionType;
        private string _sensorType;
        private DeviceConnection.Type _serialConnectionType;
        /// <summary>
        /// Seed for NextPackageId; the getter increments before returning, so the first request
        /// uses id 16.
        /// </summary>
        private ushort _nextPackageId = 15;

        /// <summary>
        /// Milliseconds AwaitAndCheckTcsPackage waits for each reply before it reports a timeout.
        /// Serial drivers use 15000.
        /// </summary>
        public int WaitTimeout { get; set; } = 5000;
        /// <summary>
        /// Reports only the command slot; the firmware path's wait loop relies on this turning
        /// false when the device drops the link to reboot.
        /// </summary>
        public bool Connected => _vsxFactory.Connected(DefaultConnId);
        public ChannelReader<IFirmwareState> FirmwareStateChannelReader => _firmwareStateChannel.Reader;
        /// <summary>
        /// These counters and queue figures forward to the factory's container and log lists.
        /// Before a connection creates those lists they read as 0, and the strategies read as
        /// DropLatestValue.
        /// </summary>
        public int MissingContainerFramesCounter => _vsxFactory.ContainerMessageList?.MissingFrames ?? 0;
        public int MissingLogMessagesCounter => _vsxFactory.LogMessageList?.MissingFrames ?? 0;
        public int DynamicContainerQueueSize => _vsxFactory.ContainerMessageList?.Capacity ?? 0;
        public int NumberOfCachedContainers => _vsxFactory.ContainerMessageList?.Count ?? 0;
        public int LogMessageQueueSize => _vsxFactory.LogMessageList?.Capacity ?? 0;
        public Strategy ContainerGrabberStrategy => _vsxFactory.ContainerMessageList?.CurrentStrategy ?? Strategy.DropLatestValue;
        public Strategy LogGrabberStrategy => _vsxFactory.LogMessageList?.CurrentStrategy ?? Strategy.DropLatestValue;
        /// <summary>
        /// Cleared by _vsxFactory_XmlStatusDataReceived when an Error-level status arrives during a
        /// rescue upload. The upload's wait loop stops as soon as the flag is false and returns the
        /// stored message.
        /// </summary>
        private (bool check, string message) _updateFileCheck;
        /// <summary>
        /// Arguments are the current IP address, the disconnect kind and the factory's error
        /// message.
        /// </summary>
        public event Action<string, DisconnectEvent, string> OnDisconnect;
        public event Action<DeviceStatusScope, List<IStatusItem>> OnDeviceStatusReceived;
        public event Action<IVsxSessionData> OnSessionMessageReceived;

        /// <summary>
        /// Selects which branch Connect and the Init methods use.
        /// </summary>
        internal enum ConnectionType
        {
            TcpIp,
            Serial
        }

        /// <summary>
        /// Binds one handler per reply kind. Several events share a handler: accept, save and
        /// factory-reset replies carry no data and only signal success, and single and config data
        /// both reuse the full-data handler. Dispose unbinds them.
        /// </summary>
        internal VsxProtocolDriverImpl(ConnectionType connectionType)
        {
            _currentConnectionType = connectionType;
            // Bind events of generic VSX protocol driver.
            _vsxFactory.GetAllDataReceived += _vsxFactory_GetAllDataReceived;
            // Single and config data arrive without a structure node or modifier, so the shared
            // handler forwards them with null and DataModifier.Undefined.
            _vsxFactory.GetSingleDataReceived += _vsxFactory_GetSingleOrConfigDataReceived;
            _vsxFactory.GetConfigDataReceived += _vsxFactory_GetSingleOrConfigDataReceived;
            // Replies that only confirm a command complete whatever entry they match with success,
            // without checking its type.
            _vsxFactory.AcceptDataReceived += _vsxFactory_AcceptOrSaveDataReplyReceived;
            _vsxFactory.GetNetworkReceived += _vsxFactory_GetNetworkReceived;
            _vsxFactory.VersionReceived += _vsxFactory_VersionReceived;
            _vsxFactory.TestSystemDataReceived += _vsxFactory_TestSystemDataReceived;
            _vsxFactory.SaveDataOnHddReceived += _vsxFactory_AcceptOrSaveDataReplyReceived;
            _vsxFactory.SaveDataOnSensorReceived += _vsxFactory_AcceptOrSaveDataReplyReceived;
            _vsxFactory.DeviceStatusDataReceived += _vsxFactory_DeviceStatusDataReceived;
            _vsxFactory.SessionDataReceived += _vsxFactory_SessionDataReceived;
            _vsxFactory.DisconnectReceived += _vsxFactory_DisconnectReceived;
            _vsxFactory.ErrorReceived += _vsxFactory_ErrorReceived;
            _vsxFactory.InvalidVsxDataReceived += _vsxFactory_InvalidVsxDataReceived;
            _vsxFactory.EchoReceived += _vsxFactory_EchoReceived;
            _vsxFactory.FactoryResetReceived += _vsxFactory_AcceptOrSaveDataReplyReceived;
        }

        #region Plain instantiation

        /// <summary>
        ///     Instantiates a new IVsxProtocolDriver class to connect to the device with the parameters
        ///     given. Use "InitNetwork" to intialize the instance, e.g. get the supported protocols and so. <br />
        /// </summary>
        /// <param name="ipAddress">IP of VSX compatible device to connect.</param>
        /// <param name="port">
        ///     The port number of the device, when zero, the driver will try
        ///     automatically identify available device connections. Like the windows VSX protocol
        ///     driver.
        /// </param>
        /// <returns>
        ///     When successful true and an instance of VsxProtocolDriver properly initialized.
        ///     Use "InitNetwork" to intialize the class, e.g. get the supported protocols and so.
        ///     When not successful, the first value is false and the second class is null.
        ///     Call GetErrorCode for more details.
        /// </returns>
        internal static VsxProtocolDriverImpl InitTcpDevice(string ipAddress, int port)
        {
            // Only stores the settings; no network traffic happens until Connect is called.
            return new VsxProtocolDriverImpl(ConnectionType.TcpIp) { CurrentIpAddress = ipAddress, _port = port, WaitTimeout = 5000 };
        }

        /// <summary>
        /// Over TCP, Connect validates the address, discovers the device by UDP, and opens the
        /// Command and Answer connections it advertises into slots 0 and 1. If slot 0 is still
        /// closed afterwards, it opens a direct connection to CurrentIpAddress:_port and then reads
        /// the parameter list. Over serial, it opens slot 0 and reads the parameter list. The
        /// discovery path does not read the parameter list.
        /// </summary>
        public async Task<(bool connected, IError error)> Connect(int timeout = 1000)
        {
            if (_currentConnectionType == ConnectionType.TcpIp)
            {
                // An unparsable address fails before any network traffic is attempted.
                if (!IPAddress.TryParse(CurrentIpAddress, out _))
                {
                    return (false, new Error
                    {
                        Id = ErrorId.NotValidUserName,
                        Message = "IP " + CurrentIpAddress + " is invalid."
                    });
                }

                // Asks the device at this address to identify itself over UDP. On failure the code
                // falls through to the direct connection below.
                var (success, udpDevice, _) = await VsxProtocolFactory.GetSingleUdpDevice(CurrentIpAddress);
                if (success)
                {
                    // The discovered object must be the concrete Device, because its IpAddress and
                    // connection list are used to open the TCP connections.
                    if (udpDevice is not Device singleDevice)
                    {
                        return (false, new Error
                        {
                            Id = ErrorId.HandlingNotValidDevice,
                            Message = "Invalid device found."
                        });
                    }

                    // Overwrites the discovered address with the configured one, so the
                    // connections go to the address the caller gave.
                    singleDevice.IpAddress = CurrentIpAddress;
                    foreach (var connection in singleDevice.DeviceConnectionsList)
                    {
                        int connectionId;
                        // Only Command and Answer get a slot here; the firmware connection is
                        // opened later by the firmware update, and any other advertised service is
                        // ignored.
                        switch (connection.Key)
                        {
                            case DeviceConnection.Id.Command:
                                connectionId = DefaultConnId;
                                break;
                            case DeviceConnection.Id.Answer:
                                connectionId = ResultConnId;
                                break;
                            case DeviceConnection.Id.Firmware:
                                // Special connection ID, will open a temporary new connection afterwards
                                continue;
                            default:
                                continue;
                        }

                        // An already-open slot is skipped, so calling Connect again does not
                        // reopen live connections.
                        if (!_vsxFactory.Connected(connectionId))
                        {
                            // Runs the blocking connect on the thread pool; the timeout argument
                            // bounds each connection attempt.
                            var (connResult, error) = await Task.Run(() => _vsxFactory.ConnectEthernetDevice(singleDevice, connection.Key, connectionId, timeout)).ConfigureAwait(false);
                            if (!connResult)
                            {
                                // The first failed connection aborts Connect; a connection opened
                                // earlier in the loop stays open.
                                return (connResult, error);
                            }
                        }
                    }
                }

                // If the device connections are not yet initialized, connect to default connection only.
                // The driver may later automatically connect to other services.
                if (!_vsxFactory.Connected())
                {
                    // Also runs when discovery succeeded but the device advertised no Command
                    // connection. Slot 0 is then opened directly with the Recipe_Editor connection
                    // type.
                    var (connResult, error) = await Task.Run(() => _vsxFactory.ConnectEthernetDevice(CurrentIpAddress, _port, string.Empty, DeviceConnection.Type.Recipe_Editor, DefaultConnId, timeout)).ConfigureAwait(false);
                    if (!connResult)
                    {
                        return (connResult, error);
                    }

                    // Get all parameter automatically
                    // This is also used by the underlying protocol driver
                    var(paramGetRes, _, getParamError) = await GetParameterList();
                    // A failed parameter read makes Connect fail even though the connection itself
                    // was opened, and that connection is left open.
                    if (!paramGetRes)
                    {
                        return (false, getParamError);
                    }

                }
            }
            else if (_currentConnectionType == ConnectionType.Serial)
            {
                // Both values come from InitSerialDevice. Without them no serial connect is
                // attempted.
                if (_serialPort == null || _sensorType == null)
                {
                    return (false, new Error { Id = ErrorId.InvalidParameter, Message = "Serial port or sensor type not set" });
                }

                // Blocking serial open on the thread pool into slot 0, using the stored protocol
                // type, port, sensor type and baud rate.
                var (connResult, error) = await Task.Run(() => _vsxFactory.ConnectSerialDevice(_serialConnectionType, _serialPort, _sensorType, _baudrate, "0", DefaultConnId)).ConfigureAwait(false);
                if (!connResult)
                {
                    return (connResult, error);
                }

                // Get all parameter automatically
                // This is also used by the underlying protocol driver
                var (paramGetRes, _, getParamError) = await GetParameterList();
                // As on TCP, a failed parameter read fails the whole Connect.
                if (!paramGetRes)
                {
                    return (false, getParamError);
                }

            }

            // Reports the factory's overall connection state, paired with an empty Error even when
            // that state is false.
            return (_vsxFactory.Connected(), new Error());
        }

        /// <summary>
        /// Connect and Login in one call. If the login fails, all connections are closed, so the
        /// caller is never left holding an unauthenticated connection.
        /// </summary>
        public async Task<(bool connected, IError error)> ConnectAndLogin(string username, string password, int timeout = 1000)
        {
            var (success, error) = await Connect(timeout);
            if (!success)
            {
                return (success, error);
            }

            // Login reads the connection list from CurrentDeviceInformation, so it must run after
            // Connect has filled it.
            var loginRes = await Login(username, password);
            if (!loginRes.result)
            {
                await Disconnect();
            }

            return loginRes;
        }

        /// <summary>
        /// Closes every slot on the thread pool. Pending requests are not completed here; their
        /// waits end by timeout.
        /// </summary>
        public async Task<(bool result, IError error)> Disconnect()
        {
            var (result, error) = await Task.Run(() => _vsxFactory.DisconnectAll()).ConfigureAwait(false);
            return (result, error);
        }

        /// <summary>
        /// If the disconnect fails, the old address and port are kept and no new connect is
        /// attempted. The port default only matters for the direct fallback connection.
        /// </summary>
        public async Task<(bool result, IError error)> ReConnectTcpDevice(string ipAddress, int port = 50005)
        {
            var (result, error) = await Disconnect();
            if (!result)
            {
                return (result, error);
            }

            CurrentIpAddress = ipAddress;
            _port = port;
            // Reconnects with Connect's default 1000 ms connection timeout.
            return await Connect();
        }

        public async Task<(bool result, IError error)> ReConnectAndLoginTcpDevice(string ipAddress, string username, string password, int port = 50005)
        {
            var (result, error) = await Disconnect();
            if (!result)
            {
                return (result, error);
            }

            CurrentIpAddress = ipAddress;
            _port = port;
            return await ConnectAndLogin(username, password);
        }

        /// <summary>
        ///     Instantiates a new VsxProtocolDriver class to connect to the serial device given by serialPort with
        ///     connectionType given by connectionType.
        /// </summary>
        /// <param name="serialPort">The serial port, e.g. "ttyS2".</param>
        /// <param name="baudrate">The baud rate to use.</param>
        /// <param name="sensorType">The sensor manager to connect to.</param>
        /// <param name="connectionType">The type of protocol to use.</param>
        /// <returns>
        ///     When successful true and an instance of VsxProtocolDriver properly initialized.
        ///     Use "InitNetwork" to intialize the class, e.g. get the supported protocols and so.
        ///     When not successful, the first value is false and the second class is null.
        ///     Call GetErrorCode for more details.
        /// </returns>
        internal static VsxProtocolDriverImpl InitSerialDevice(string serialPort, int baudrate, string sensorType, SerialConnectionType connectionType)
        {
            // The serial driver gets the longer 15 s reply timeout; nothing is opened until
            // Connect.
            return new VsxProtocolDriverImpl(ConnectionType.Serial)
            {
                _serialConnectionType = ConvertConnectionType(connectionType),
                _serialPort = serialPort,
                _baudrate = baudrate,
                _sensorType = sensorType,
                _currentConnectionType = ConnectionType.Serial,
                WaitTimeout = DefaultSerialTimeoutMs
            };
        }

        /// <summary>
        /// Maps the public serial protocol enum to the factory's connection type.
        /// SerialConnectionType.Vsx maps to the plain Serial type.
        /// </summary>
        private static DeviceConnection.Type ConvertConnectionType(SerialConnectionType connectionType)
        {
            // Starting value, kept for any enum value that has no case below.
            var type = DeviceConnection.Type.SerialProtocollSdrSonic;
            switch (connectionType)
            {

                case SerialConnectionType.ProtocollAFS:
                    type = DeviceConnection.Type.SerialProtocollAfs;
                    break;
                case SerialConnectionType.ProtocollGPS:
                    type = DeviceConnection.Type.SerialProtocollGps;
                    break;
                case SerialConnectionType.ProtocollN1:
                    type = DeviceConnection.Type.SerialProtocollN1;
                    break;
                case SerialConnectionType.ProtocollRC:
                    type = DeviceConnection.Type.SerialProtocollRc;
                    break;
                case SerialConnectionType.ProtocollSDRSonic:
                    type = DeviceConnection.Type.SerialProtocollSdrSonic;
                    break;
                case SerialConnectionType.ProtocollZTown:
                    type = DeviceConnection.Type.SerialProtocollZTown;
                    break;
                case SerialConnectionType.Vsx:
                    type = DeviceConnection.Type.Serial;
                    break;
                default:
                    break;
            }

            return type;
        }

        /// <summary>
        /// The sensor type from InitSerialDevice is kept; only port, baud rate and protocol are
        /// replaced before reconnecting.
        /// </summary>
        public async Task<(bool connected, IError error)> ReConnectSerialDevice(string serialPort, int baudrate, SerialConnectionType connectionType)
        {
            var (result, error) = await Disconnect();
            if (!result)
            {
                return (result, error);
            }

            _serialConnectionType = ConvertConnectionType(connectionType);
            _serialPort = serialPort;
            _baudrate = baudrate;
            return await Connect();
        }

        #endregion

        #region Vsx Management

        /// <summary>
        ///     Asks for device information identifying the device after connecting to the device.
        /// </summary>
        public async Task<(bool success, IVsxDeviceInformation deviceInfo, IError error)> GetDeviceInformation()
        {
            // The network-settings reply only completes this entry. The returned information is
            // the factory's CurrentDeviceInformation, not the address fields the handler stores in
            // the event.
            var getNetworkDataTcs = new TcsGetNetworkData();
            var packageId = NextPackageId;
            // AddOrUpdate replaces any leftover entry with the same id, which can only exist after
            // the package ids have wrapped around.
            _taskCompletionList.AddOrUpdate(packageId, getNetworkDataTcs, (_, _) => getNetworkDataTcs);
            // Sent only after the entry is registered, so the reply handler can always find it.
            _vsxFactory.GetNetworkSettings(packageId);
            var (check, error) = await AwaitAndCheckTcsPackage(getNetworkDataTcs, packageId, "device information");
            return (check, _vsxFactory.CurrentDeviceInformation, error);
        }

        /// <summary>
        ///     Asks for the feature list of the device.
        /// </summary>
        public async Task<(bool success, float xmlVersion, Hashtable deviceFeatures, IError error)> GetFeatureList()
        {
            var getFeatureListTcs = new TcsGetFeatureList();
            var packageId = NextPackageId;
            _taskCompletionList.AddOrUpdate(packageId, getFeatureListTcs, (_, _) => getFeatureListTcs);
            _vsxFactory.GetSensorVersion(packageId);
            var (check, error) = await AwaitAndCheckTcsPackage(getFeatureListTcs, packageId, "feature list");
            // On timeout the handler never set FeatureList, so an empty Hashtable is returned
            // instead. SendFirmware relies on this when it calls Contains on the result.
            return (check, getFeatureListTcs.XmlVersion, getFeatureListTcs.FeatureList ?? (getFeatureListTcs.FeatureList = new Hashtable()), error);
        }

        /// <summary>
        ///     This function gets a list of the parameters of the sensor. This is the same list as when calling the
        ///     "GetParameterSetFromSensor", while this call this method is called implicitly.
        ///     Use this function after the "GetParameterListFromSensor"
        /// </summary>
        public async Task<(bool check, List<IParameter> parameterList, IError error)> GetParameterList()
        {
            // Connect calls this as well; the reply must carry the DisplayParameterFile modifier
            // to be accepted (see GetParameterSet).
            var (result, list, error) = await GetParameterSet(Vsx.Modifiers.GetParametersFromSensor);
            return (result, list, error);
        }

        /// <summary>
        ///     Gets a single parameter of the sensor. To get a single parameter, the config version, config id and
        ///     parameter id must be given. The ParameterList is
        ///     only saved, when the settings and config version is version 1.
        /// </summary>
        /// <param name="parameter">The parameter to get.</param>
        public async Task<(bool check, object value, IError error)> GetSingleParameterValue(IParameter parameter)
        {
            // A null parameter returns the boxed value 0 with an error, without contacting the
            // device.
            if (parameter == null)
            {
                return (false, 0, new Error { Id = ErrorId.NotValidVsxData, Message = "Parameter is NULL" });
            }
            // Delegates to the id-based overload using the parameter's own versions and ids.
            return await GetSingleParameterValue(parameter.SettingsVersion, parameter.ConfigVersion, parameter.ConfigId, parameter.ParameterId).ConfigureAwait(false);
        }

        /// <summary>
        ///     Sets a single parameter of the sensor. To set a single parameter, the config version, config id and
        ///     parameter id must be given. The ParameterList is
        ///     only saved, when the settings and config version is version 1.
        /// </summary>
        /// <param name="parameter">The parameter to set.</param>
        /// <param name="value">The value as string to set.</param>
        public async Task<(bool check, List<IParameter> parameterList, IError error)> SetSingleParameterValue(IParameter parameter, object value)
        {
            if (parameter == null)
            {
                return (false, null, new Error { Id = ErrorId.NotValidVsxData, Message = "Parameter is NULL" });
            }
            // The value is sent as its ToString() text; null stays null.
            return await SetSingleParameterValue(parameter.SettingsVersion, parameter.ConfigVersion, parameter.ConfigId, parameter.ParameterId, value?.ToString()).ConfigureAwait(false);
        }

        /// <summary>
        ///     This function gets a single parameter of the sensor. To get a single parameter, the config version, config id and
        ///     parameter id must be given. It returns the value of the parameter.
        /// </summary>
        /// <param name="settingsVersion">The settings version to get.</param>
        /// <param name="configVersion">The config version to set.</param>
        /// <param name="configId">The config id which contains the parameter.</param>
        /// <param name="parameterId">The unique parameter id of the parameter to set.</param>
        public async Task<(bool check, object value, IError error)> GetSingleParameterValue(ushort settingsVersion, ushort configVersion, string configId, string parameterId)
        {
            var getSingleDataTcs = new TcsParameterDataReceived();
            var packageId = NextPackageId;
            _taskCompletionList.AddOrUpdate(packageId, getSingleDataTcs, (_, _) => getSingleDataTcs);
            // The factory can refuse the request before sending; its error is returned directly,
            // without waiting for a reply.
            var (result, error) = _vsxFactory.GetSpecificSingleParameter(settingsVersion, configVersion, configId, parameterId, string.Empty, packageId);
            if (!result)
            {
                return (false, 0, error);
            }

            var (check, parserError) = await AwaitAndCheckTcsPackage(getSingleDataTcs, packageId, "get parameter");
            if (!check)
            {
                return (false, 0, parserError);
            }

            // Extract the value out of the settings node
            var node = getSingleDataTcs.ParameterNode;
            object resVal;
            try
            {
                // The leading "//" makes the XPath search the whole reply document, not just this
                // node. The first Parameter element whose Id equals parameterId is used.
                var paramNode = node?.SelectSingleNode($"//{Vsx.Elements.Parameter}[@{Vsx.Attributes.Id}='{parameterId}']");
                if (paramNode == null || paramNode.Attributes == null)
                {
                    throw new Exception($"Parameter {parameterId} not found");
                }

                // A missing or unknown ValueType attribute throws; the catch below turns that into
                // NotValidVsxData.
                var internalValueType = Vsx.GetEnumFromStringWithException<Vsx.ValueTypes>(paramNode.Attributes[Vsx.Attributes.ValueType.ToString()]?.Value);
                var valueData = paramNode.Attributes[Vsx.Attributes.Value.ToString()]?.Value;
                // Converted as in CreateParameter, for example a Float "2.5" becomes the double
                // 2.5. A missing Value attribute yields null, which is handled below.
                resVal = SetValueType(internalValueType, valueData);

                // Only a missing Value attribute gets here, since an empty attribute comes back as
                // an empty string rather than null.
                if (resVal == null)
                {
                    return (false, null, new Error { Id = ErrorId.HandlingNotValidDevice, Message = "Not possible to get value" });
                }
            }
            catch (Exception e)
            {
                // Conversion errors, a missing parameter and bad value types all end here, with
                // the versions and ids in the message.
                return (false, 0, new Error
                {
                    Id = ErrorId.NotValidVsxData,
                    Message = $"Error parsing received parameter value version {configVersion} with configId {configId} and parameterId {parameterId}: {e.Message}"
                });
            }

            return (true, resVal, new Error());
        }

        /// <summary>
        ///     This function sets a single parameter of the sensor. To set a single parameter, the config version, config id and
        ///     parameter id and the string value. The ParameterList is
        ///     only saved, when the settings and config version is version 1.
        /// </summary>
        /// <param name="settingsVersion">The settings version to set.</param>
        /// <param name="configVersion">The config version to set.</param>
        /// <param name="configId">The config id which contains the parameter.</param>
        /// <param name="parameterId">The unique parameter id of the parameter to set.</param>
        /// <param name="value">The value as string</param>
        public async Task<(bool check, List<IParameter>, IError error)> SetSingleParameterValue(ushort settingsVersion, ushort configVersion, string configId, string parameterId, object value)
        {
            // Only the spellings "true"/"True" and "false"/"False" become "1" and "0". A boolean
            // argument prints as "True" or "False", so it is covered; "TRUE" is sent unchanged.
            if ((value?.ToString() == "true") || (value?.ToString() == "True"))
            {
                value = "1";
            }
            if ((value?.ToString() == "false") || (value?.ToString() == "False"))
            {
                value = "0";
            }
            var setSingleDataTcs = new TcsParameterDataReceived();
            var packageId = NextPackageId;
            _taskCompletionList.AddOrUpdate(packageId, setSingleDataTcs, (_, _) => setSingleDataTcs);
            // Versions are sent as decimal text. A refusal by the factory returns at once, without
            // waiting.
            var (err, error) = _vsxFactory.SetSingleData(settingsVersion.ToString(), configVersion.ToString(), configId, parameterId, value?.ToString(), packageId);
            if (!err)
            {
                return (false, null, error);
            }

            var (check, parserError) = await AwaitAndCheckTcsPackage(setSingleDataTcs, packageId, "set parameter");
            if (!check)
            {
                return (false, null, parserError);
            }

            // The reply's settings node is parsed like a full parameter set. A reply without a
            // settings node yields success with an empty list.
            var (parseRes, resParameter, resError) = CreateParameterList(setSingleDataTcs.ParameterNode, setSingleDataTcs.StructureNode);
            return (parseRes, resParameter, resError);
        }

        /// <summary>
        ///     Sets a list of parameters.
        /// </summary>
        public async Task<(bool check, List<IParameter> parameterList, IError error)> SetMultipleParameterValues(string sourceFileName)
        {
            // Needs the device to report major version 4 or higher; older devices fail before
            // anything is sent.
            if (_vsxFactory.CurrentDeviceInformation.DeviceVsxVersionMajor < 4)
            {
                return (false, null, new Error
                {
                    Id = ErrorId.NotAllowedInCurrentVsxVersion,
                    Message = $"Vsx version on device is {_vsxFactory.CurrentDeviceInformation.DeviceVsxVersionMajor}.{_vsxFactory.CurrentDeviceInformation.DeviceVsxVersionMinor} but this feature needs at least version 4."
                });
            }

            var setMultipleParameterTcs = new TcsParameterDataReceived();
            var packageId = NextPackageId;
            _taskCompletionList.AddOrUpdate(packageId, setMultipleParameterTcs, (_, _) => setMultipleParameterTcs);
            var (result, error) = _vsxFactory.SetMultipleParameters(sourceFileName, packageId);
            if (!result)
            {
                return (false, null, error);
            }

            var (check, parserError) = await AwaitAndCheckTcsPackage(setMultipleParameterTcs, packageId, "set multiple parameter list");
            // The list is only built when the wait succeeded; otherwise the wait's error is passed
            // through with a null list.
            var (listCreateResult, parameterList, parseError) = check ? CreateParameterList(setMultipleParameterTcs.ParameterNode, setMultipleParameterTcs.StructureNode) : (false, null, parserError);
            return (listCreateResult, parameterList, parseError);
        }

        /// <summary>
        ///     Sets the device to static IP.<br />
        /// </summary>
        /// <param name="ipAddress">Static IP.</param>
        /// <param name="networkMask">The network mask in the usual "11.22.33.44" form.</param>
        /// <param name="gateway">The gateway address in the usual "11.22.33.44" form.</param>
        public async Task<(bool success, IError error)> SetNetworkSettings(string ipAddress, string networkMask, string gateway)
        {
            // Uses the network-data event type, because the device answers a set with a
            // network-settings reply that completes it.
            var setNetworkTcs = new TcsGetNetworkData();
            var packageId = NextPackageId;

            _taskCompletionList.AddOrUpdate(packageId, setNetworkTcs, (_, _) => setNetworkTcs);
            // The address strings are sent as given, with no local format check.
            _vsxFactory.SetNetworkSettings(ipAddress, networkMask, gateway, packageId);
            var (check, error) = await AwaitAndCheckTcsPackage(setNetworkTcs, packageId, "set network settings");

            return (check, error);
        }

        /// <summary>
        ///     Sends a testsystem command to the device, e.g. "CameraReset".
        /// </summary>
        /// <param name="command">The command to send.</param>
        /// <param name="inputValue">Additional parameters.</param>
        /// <param name="timeout">To wait for an answer.</param>
        public async Task<(bool check, string responseCommand, string responseValue, string state, IError sendCommandError)> SendTestSystemCommand(string command, string inputValue, int timeout = 5000)
        {
            var testSystemDataTcs = new TcsTestSystemData();
            var packageId = NextPackageId;
            _taskCompletionList.AddOrUpdate(packageId, testSystemDataTcs, (_, _) => testSystemDataTcs);
            _vsxFactory.SetTestSystem(command, inputValue, packageId);
            var (check, error) = await AwaitAndCheckTcsPackage(testSystemDataTcs, packageId, "send testsystem command");
            // On timeout or a mismatched reply, the three response strings are whatever the event
            // held, null if never set.
            return (check, testSystemDataTcs.Command, testSystemDataTcs.OutputValue, testSystemDataTcs.Status, error);
        }

        /// <summary>
        ///     Gets a list of the parameters of the sensor. This is the same list as when calling the
        ///     "GetParameterListFromSensor", while this call this function is only called explicitly.
        ///     The event "OnDownloadFinished" is triggered when the complete file has been saved.
        /// </summary>
        /// <param name="destinationFileName">The file path where to store the file with the parameters.</param>
        /// <returns></returns>
        public async Task<(bool result, IError error)> DownloadParameterSet(string destinationFileName)
        {
            // Completed by the accept/save reply handler. A parameter-data reply would fail it,
            // because the data handler accepts only TcsParameterDataReceived.
            var saveJobTcs = new TcsDataReceived();
            var packageId = NextPackageId;
            _taskCompletionList.AddOrUpdate(packageId, saveJobTcs, (_, _) => saveJobTcs);
            _vsxFactory.SaveSettingsToFile(destinationFileName, 4, false, packageId);
            var (resultCheck, error) = await AwaitAndCheckTcsPackage(saveJobTcs, packageId, "download parameter set");
            return (resultCheck, error);
        }

        /// <summary>
        ///     Uploads and shows the previously stored set of parameters from a VSX Device file.
        /// </summary>
        /// <param name="sourceFileName">The file path from where to upload the parameter set.</param>
        public async Task<(bool result, IError error)> UploadParameterSet(string sourceFileName)
        {
            var uploadParameterTcs = new TcsParameterDataReceived();
            var packageId = NextPackageId;
            _taskCompletionList.AddOrUpdate(packageId, uploadParameterTcs, (_, _) => uploadParameterTcs);
            // The factory reads the file before sending; a read or format failure is returned
            // without waiting for a reply.
            var (setDataRes, setDataError) = _vsxFactory.SetAllParameters(sourceFileName, packageId);
            if (!setDataRes)
            {
                return (false, setDataError);
            }

            // Only success is reported; any parameter data the reply carries is discarded.
            var (check, error) = await AwaitAndCheckTcsPackage(uploadParameterTcs, packageId, "upload parameter set");

            return (check, error);
        }

        /// <summary>
        /// Builds a Parameters document from the list, sends it as one multi-parameter command, and
        /// returns the parameter list parsed from the reply. Requires device version 4 or higher.
        /// </summary>
        public async Task<(bool result, List<IParameter> parameterList, IError error)> UploadParameterSet(IList<IParameter> parameterSet)
        {
            if (_vsxFactory.CurrentDeviceInformation.DeviceVsxVersionMajor < 4)
            {
                return (false, null, new Error
                {
                    Id = ErrorId.NotAllowedInCurrentVsxVersion,
                    Message = $"Vsx version on device is {_vsxFactory.CurrentDeviceInformation.DeviceVsxVersionMajor}.{_vsxFactory.CurrentDeviceInformation.DeviceVsxVersionMinor} but this feature needs at least version 4."
                });
            }

            // An empty or null set counts as success with an empty list, and nothing is sent.
            if (parameterSet == null || parameterSet.Count == 0)
            {
                return (true, new List<IParameter>(), new Error());
            }

            // The root's Version comes from the first parameter's SettingsVersion, so all entries
            // are assumed to share it. Each distinct ConfigId becomes one Config element, in
            // first-seen order, with the version of the first parameter in it. Example: (A,p1),
            // (B,p2), (A,p3) gives Config A holding p1 and p3, then Config B holding p2.
            var n1 = new XElement(Vsx.Elements.Parameters.ToString());
            var att0 = new XAttribute(Vsx.Attributes.Version.ToString(), parameterSet[0].SettingsVersion);
            n1.Add(att0);
            try
            {
                foreach (var param in parameterSet)
                {
                    // Linear search among the Config elements built so far, matched by Id.
                    var items = n1.Elements(Vsx.Elements.Config.ToString()).Where(item => item.Attribute(Vsx.Attributes.Id.ToString())?.Value == param.ConfigId);
                    XElement n2;
                    var itemPosIEnumerable = items as XElement[] ?? items.ToArray();
                    if (itemPosIEnumerable.Any())
                    {
                        n2 = itemPosIEnumerable.First();
                    }
                    else
                    {
                        n2 = new XElement(Vsx.Elements.Config.ToString(),
                            new XAttribute(Vsx.Attributes.Id.ToString(), param.ConfigId),
                            new XAttribute(Vsx.Attributes.Version.ToString(), param.ConfigVersion)
                        );
                        n1.Add(n2);
                    }

                    n2.Add(new XElement(Vsx.Elements.Parameter.ToString(),
                            new XAttribute(Vsx.Attributes.Id.ToString(), param.ParameterId),
                            new XAttribute(Vsx.Attributes.Value.ToString(), param.Value ?? string.Empty)
                        )
                    );
                }
            }
            catch (Exception ex)
            {
                return (false, null, new Error { Id = ErrorId.NotValidVsxData, Message = "Error parsing parameter list: " + ex.Message });
            }

            var tcsData = new TcsParameterDataReceived();
            var packageId = NextPackageId;
            _taskCompletionList.AddOrUpdate(packageId, tcsData, (u, _) => tcsData);

            // Copied into an XmlDocument, because this factory overload takes the DOM type rather
            // than an XElement.
            var doc = new XmlDocument();
            using (var reader = n1.CreateReader())
            {
                doc.Load(reader);
                var (setSuccess, setError) = _vsxFactory.SetMultipleParameters(doc, packageId);
                if (!setSuccess)
                {
                    return (false, null, setError);
                }
            }

            var (check, error) = await AwaitAndCheckTcsPackage(tcsData, packageId, "upload parameter set");
            var (listCreateResult, parameterList, parseError) = check ? CreateParameterList(tcsData.ParameterNode, tcsData.StructureNode) : (false, null, error);
            return (listCreateResult, parameterList, parseError);
        }

        /// <summary>
        ///     Saves the current configuration on the device.
        /// </summary>
        public async Task<(bool result, IError error)> SaveParameterSetOnDevice()
        {
            // Completed by the save-on-sensor reply through the shared accept/save handler.
            var saveOnSensorTcs = new TcsDataReceived();
            var packageId = NextPackageId;
            _taskCompletionList.AddOrUpdate(packageId, saveOnSensorTcs, (u, _) => saveOnSensorTcs);
            _vsxFactory.SaveSensorSettings(packageId);
            var (resultCheck, error) = await AwaitAndCheckTcsPackage(saveOnSensorTcs, packageId, "save parameter set on device");
            return (resultCheck, error);
        }

        /// <summary>
        ///     Loads the configuration stored on the device.
        /// </summary>
        public async Task<(bool result, List<IParameter> parameterList, IError error)> LoadParameterSetOnDevice()
        {
            // Same parsing path as GetParameterList. The reply must carry the Settings modifier,
            // otherwise it is reported as no device data.
            var (result, list, error) = await GetParameterSet(Vsx.Modifiers.LoadSensorSettings);
            return (result, list, error);
        }

        /// <summary>
        ///     Loads the default configuration stored on the device.
        /// </summary>
        public async Task<(bool result, List<IParameter> parameterList, IError error)> LoadDefaultParameterSetOnDevice()
        {
            // Here the expected reply modifier is FactorySettingsFile.
            var (result, list, error) = await GetParameterSet(Vsx.Modifiers.LoadDefaultParameters);
            return (result, list, error);
        }

        /// <summary>
        ///     Initializes device for first time use with new password given and autentication mode for tcp connection
        ///     (minimal: only for non confidential commands, maximal: full Login mode).
        /// </summary>
        /// <param name="password">The new password for the administrator.</param>
        /// <param name="authenticationMode">The authentincationmode to set.</param>
        public async Task<(bool result, IError error)> InitializeDevice(string password, Vsx.DeviceAuthenticationMode authenticationMode)
        {
            (bool success, string message) codedPassword = CheckAndCodeBase64Password(password);
            // An empty password passes unencoded, so the device receives an empty string.
            if (!codedPassword.success)
            {
                return (false, new Error { Id = ErrorId.NotValidUserName, Message = "Invalid password" });
            }

            // Escaping after Base64 normally changes nothing, since Base64 output contains only
            // letters, digits, '+', '/' and '='.
            string codedPasswordXml = CreateXmlString(codedPassword.message);
            var sessionMessageTcs = new TcsDataReceived();
            var packageId = NextPackageId;
            _taskCompletionList.AddOrUpdate(packageId, sessionMessageTcs, (_, _) => sessionMessageTcs);
            // The session reply completes this entry through _vsxFactory_SessionDataReceived,
            // which maps a non-Ok status to a VsxSessionError.
            _vsxFactory.SendSessionInitializeDeviceMessage(codedPasswordXml, authenticationMode, packageId);
            var (check, error) = await AwaitAndCheckTcsPackage(sessionMessageTcs, packageId, "initialize device");
            return (check, error);
        }

        /// <summary>
        ///     Resets the device to factory defaults.<br />
        /// </summary>
        public async Task<(bool result, IError error)> ResetDevice()
        {
            var saveOnSensorTcs = new TcsDataReceived();
            var packageId = NextPackageId;
            _taskCompletionList.AddOrUpdate(packageId, saveOnSensorTcs, (u, _) => saveOnSensorTcs);
            // Completed by FactoryResetReceived, which is routed to the shared accept/save
            // handler.
            _vsxFactory.SendFactoryReset(packageId);
            var (resultCheck, error) = await AwaitAndCheckTcsPackage(saveOnSensorTcs, packageId, "reset device to factory settings");
            return (resultCheck, error);
        }

        /// <summary>
        ///     Logs the current user out, when the device is in user login mode.
        /// </summary>
        public async Task<(bool success, IError error)> Logout()
        {
            var sessionMessageTcs = new TcsDataReceived();
            var packageId = NextPackageId;
            _taskCompletionList.AddOrUpdate(packageId, sessionMessageTcs, (_, _) => sessionMessageTcs);
            _vsxFactory.SendSessionLogout(packageId);
            var (check, error) = await AwaitAndCheckTcsPackage(sessionMessageTcs, packageId, "log out");
            return (check, error);
        }

        /// <summary>
        ///     Sends a keep alive message for the current session.
        /// </summary>
        public async Task<(bool result, IError error)> SendSessionKeepAlive()
        {
            // Completed by the echo handler, which marks any pending entry successful regardless
            // of its type.
            var setEchoData = new TcsParameterDataReceived();
            var packageId = NextPackageId;
            _taskCompletionList.AddOrUpdate(packageId, setEchoData, (_, _) => setEchoData);
            _vsxFactory.SendSessionKeepAlive(packageId);
            var (check, error) = await AwaitAndCheckTcsPackage(setEchoData, packageId, "echo");
            return (check, error);
        }

        /// <summary>
        ///     Logs the current user in at specified user level on the device, when the device is in user login mode.
        /// </summary>
        /// <param name="username">The username to log in.</param>
        /// <param name="password">The user password.</param>
        public async Task<(bool result, IError error)> Login(string username, string password)
        {
            // Checked before anything is sent; an empty user name fails the regex.
            if (!CheckUserName(username))
            {
                return (false, new Error { Id = ErrorId.NotValidUserName, Message = "Invalid user name" });
            }

            var codedPassword = CheckAndCodeBase64Password(password);
            if (!codedPassword.success)
            {
                return (false, new Error { Id = ErrorId.NotValidUserName, Message = "Invalid password" });
            }

            // Escaped for XML embedding; the password is escaped after its Base64 encoding.
            var usernameXml = CreateXmlString(username);
            var passwordXml = CreateXmlString(codedPassword.message);
            var isLoginNeeded = false;
            // Sends a login on each connection listed in CurrentDeviceInformation whose first
            // transport security type is not Complete, waiting for each reply before the next.
            foreach (var connection in _vsxFactory.CurrentDeviceInformation.DeviceConnectionsList)
            {
                // Only the first listed transport security type decides; a connection whose first
                // type is Complete is skipped entirely.
                if (connection.Value.TransportSecurityTypes[0] == DeviceConnection.TransportSecurityType.Complete)
                {
                    continue;
                }

                // Connections other than Command and Answer (or Ethernet_First, the command
                // connection of a direct connect) also count as needing a login, but no login
                // message is sent on them.
                isLoginNeeded = true;
                int connectionId;
                switch (connection.Key)
                {
                    // A direct-connect command connection uses slot 0, just like a discovered
                    // Command connection.
                    case DeviceConnection.Id.Ethernet_First:
                    case DeviceConnection.Id.Command:
                        connectionId = DefaultConnId;
                        break;
                    case DeviceConnection.Id.Answer:
                        connectionId = ResultConnId;
                        break;
                    default:
                        continue;
                }

                var sessionMessageTcs = new TcsDataReceived();
                var packageId = NextPackageId;
                _taskCompletionList.AddOrUpdate(packageId, sessionMessageTcs, (_, _) => sessionMessageTcs);
                // Sent on the slot mapped above. The first rejected login returns at once; logins
                // that already succeeded on earlier connections stay in effect.
                _vsxFactory.SendSessionLogin(usernameXml, passwordXml, packageId, connectionId);
                var (check, error) = await AwaitAndCheckTcsPackage(sessionMessageTcs, packageId, "log in");
                if (!check)
                {
                    return (check, error);
                }
            }

            // If every connection reported Complete transport security, no login was sent and the
            // result is false with NotConnectedWithDevice. Otherwise reaching this point means
            // every login that was sent succeeded.
            var (isLoggedIn, isLoggedInError) = !isLoginNeeded ? (false, new Error { Id = ErrorId.NotConnectedWithDevice, Message = "Login called but no login needed" }) : (true, new Error());

            return (isLoggedIn, isLoggedInError);
        }

        /// <summary>
        /// Changes a user's password, authorized by another user's credentials; both passwords are
        /// checked and Base64-encoded like in Login.
        /// </summary>
        public async Task<(bool success, IError error)> SetPassword(string authorizationUsername, string authorizationPassword, string username, string newPassword)
        {
            // An empty authorizing user name skips its check, but the target user name must always
            // match the regex.
            if (((authorizationUsername != string.Empty) && !CheckUserName(authorizationUsername)) || !CheckUserName(username))
            {
                return (false, new Error { Id = ErrorId.NotValidUserName, Message = "Invalid user name" });
            }

            var autorizationCodedPassword = CheckAndCodeBase64Password(authorizationPassword);
            // Either password may be empty; it is then sent unencoded as an empty string.
            var newCodedPassword = CheckAndCodeBase64Password(newPassword);

            if (!autorizationCodedPassword.success || !newCodedPassword.success)
            {
                return (false, new Error { Id = ErrorId.NotValidUserName, Message = "Invalid password" });
            }

            string userNameXml = CreateXmlString(authorizationUsername);
            string autorizationCodedPasswordXml = CreateXmlString(autorizationCodedPassword.message);
            string usernameXml = CreateXmlString(username);
            string newCodedPasswordXml = CreateXmlString(newCodedPassword.message);

            var sessionMessageTcs = new TcsDataReceived();
            var packageId = NextPackageId;
            _taskCompletionList.AddOrUpdate(packageId, sessionMessageTcs, (_, _) => sessionMessageTcs);
            // Sent without a connection id, unlike Login's per-connection messages.
            _vsxFactory.SendSessionSetPassword(userNameXml, autorizationCodedPasswordXml, usernameXml, newCodedPasswordXml, packageId);
            var (check, error) = await AwaitAndCheckTcsPackage(sessionMessageTcs, packageId, "set password");
            return (check, error);
        }

        #endregion

        #region Device status

        /// <summary>
        ///     Gets the current status for the device.
        /// </summary>
        public async Task<(bool result, List<IStatusItem> deviceStatusList, IError error)> GetAllDeviceStatusData()
        {
            // The items come back in the pending event filled by
            // _vsxFactory_DeviceStatusDataReceived; an absent list becomes an empty one.
            var (result, list, error) = await GetDeviceStatusItemSet(Vsx.Modifiers.GetSensorStatus);
            return (result, list, error);
        }

        /// <summary>
        ///     Subscribes for the device status data changes.
        /// </summary>
        public async Task<(bool result, IError error)> SubscribeToDeviceStatusData()
        {
            // The subscription reply's items are discarded here; the handler also passes them to
            // OnDeviceStatusReceived.
            var (result, _, error) = await GetDeviceStatusItemSet(Vsx.Modifiers.SubscribeSensorStatus);
            return (result, error);
        }

        /// <summary>
        ///     Unsubscribes for the device status data changes.
        /// </summary>
        public async Task<(bool result, IError error)> UnsubscribeToDeviceStatusData()
        {
            // Completed in the UnsubscribeSensorStatus branch of the status handler, which carries
            // an empty item list.
            var deviceStatusDataTcs = new TcsDeviceStatusData();
            var packageId = NextPackageId;
            _taskCompletionList.AddOrUpdate(packageId, deviceStatusDataTcs, (_, _) => deviceStatusDataTcs);
            _vsxFactory.UnsubscribeSensorStatus(packageId);
            var (check, error) = await AwaitAndCheckTcsPackage(deviceStatusDataTcs, packageId, "unsubscribe to device status");
            return (check, error);
        }

        /// <summary>
        ///     Requests the device status items with the given command and waits for the answer.
        /// </summary>
        /// <param name="command">The identifier for the device status command.</param>
        private async Task<(bool result, List<IStatusItem> statusItemList, Error error)> GetDeviceStatusItemSet(Vsx.Modifiers command)
        {
            // Only GetSensorStatus and SubscribeSensorStatus are sent; any other modifier returns
            // an error before anything is sent.
            var deviceStatusDataTcs = new TcsDeviceStatusData();
            var packageId = NextPackageId;
            _taskCompletionList.AddOrUpdate(packageId, deviceStatusDataTcs, (_, _) => deviceStatusDataTcs);
            switch (command)
            {
                case Vsx.Modifiers.GetSensorStatus:
                    _vsxFactory.GetSensorStatus(packageId);
                    break;
                case Vsx.Modifiers.SubscribeSensorStatus:
                    _vsxFactory.SubscribeSensorStatus(packageId);
                    break;
                default:
                    return (false, new List<IStatusItem>(0), new Error { Id = ErrorId.UnknownError, Message = "Invalid command sent" });
            }

            var (check, error) = await AwaitAndCheckTcsPackage(deviceStatusDataTcs, packageId, "get device status");
            // On timeout AllStatusItems was never set, so an empty list is returned instead of
            // null.
            return (check, deviceStatusDataTcs.AllStatusItems ?? (deviceStatusDataTcs.AllStatusItems = new List<IStatusItem>(0)), error);
        }

        #endregion

        #region Miscellaneous controls

        /// <summary>
        ///     Upload data from device. May last several seconds to minutes.
        /// </summary>
        public async Task<(bool result, IError error)> UploadData(string filename)
        {
            // Runs the transfer on the thread pool; no package id is used, so no reply is awaited
            // and WaitTimeout does not apply.
            var (uploadResult, error) = await Task.Run(() => _vsxFactory.UploadData(filename)).ConfigureAwait(false);
            return (uploadResult, error);
        }

        /// <summary>
        ///     Sends a custom XML Command to the device.
        /// </summary>
        /// <param name="xml">Content of xml custom command.</param>
        public async Task<(bool result, IError error)> SendXmlDataMessage(string xml)
        {
            // Fire-and-forget: the result is always success with an empty Error, whatever the
            // factory did.
            await Task.Run(() => _vsxFactory.SendXmlCommand(xml)).ConfigureAwait(false);

            return (true, new Error());
        }

        /// <summary>
        ///     Resets the dynamic container grapper by clearing the current buffer, setting a new buffer size and
        ///     handling strategy for container messages.
        /// </summary>
        /// <param name="bufferSize">The new buffer size of the container.</param>
        /// <param name="strategy">The new strategy to use when reading buffer content.</param>
        public void ResetDynamicContainerGrabber(int bufferSize, Strategy strategy = 0)
        {
            // Before a connection creates the list this does nothing.
            _vsxFactory.ContainerMessageList?.Reset(bufferSize, strategy);
        }

        /// <summary>
        ///     Gets the next container message from the list. If none present, it waits.
        /// </summary>
        /// <param name="timeoutMs">Time to wait for new data in ms, do not wait when -1.</param>
        /// <param name="cts">Externally abort wait.</param>
        public async Task<(bool result, IVsxDynamicContainer vsxDataContainer, int missingContainerFramesCounter, IError error)> GetDynamicContainer(int timeoutMs = -1, CancellationTokenSource cts = null)
        {
            // The container list exists only after a connection created it.
            if (_vsxFactory.ContainerMessageList == null)
            {
                return (false, null, MissingContainerFramesCounter, new Error { Id = ErrorId.NotConnectedWithDevice, Message = "Not connected with device." });
            }

            // GetElement blocks for up to timeoutMs, so it runs on the thread pool. Its error is
            // an ErrorId that is copied into the returned Error.
            var (result, message, error) = await Task.Run(() => _vsxFactory.ContainerMessageList.GetElement(timeoutMs, cts));
            // The missing-frames counter is read after the wait, so it includes frames lost while
            // waiting.
            var (parseRes, data, missingFrames, parseError) = result ? (true, message, MissingContainerFramesCounter, new Error()) : (false, null, MissingContainerFramesCounter, new Error { Id = error, Message = "Reader error." });
            return (parseRes, data, missingFrames, parseError);
        }

        /// <summary>
        ///     Gets the next cached dynamic container message from the list by position.
        /// </summary>
        /// <param name="pos">Position in queue (0 = oldest entry, count-1 = newest entry).</param>
        public IVsxDynamicContainer GetCachedContainer(int pos)
        {
            // Null when not connected. Position 0 is the oldest cached container.
            return _vsxFactory.ContainerMessageList?.GetElementAt(pos);
        }

        /// <summary>
        ///     Resets the log message grapper by clearing the current buffer, setting a new buffer size and
        ///     handling strategy for log messages.
        /// </summary>
        /// <param name="bufferSize">The new buffer size of the log messages.</param>
        /// <param name="typeMask">Decimal value sum as mask to filter which log messages should be set in queue. Setting it to zero will clear queue. If -1 then every type will be queued.</param>
        /// <param name="strategy">The new strategy to use when reaching the buffer size.</param>
        public void ResetLogMessageGrabber(int bufferSize, int typeMask, Strategy strategy = 0)
        {
            // Only the size and strategy reach the log list.
            _vsxFactory.LogMessageList?.Reset(bufferSize, strategy);
        }

        /// <summary>
        ///     Gets the next log message from the list. If none present, it waits.
        /// </summary>
        /// <param name="timeoutMs">Time to wait for new data in ms, do not wait when -1.</param>
        /// <param name="cts">Externally abort wait.</param>
        public async Task<(bool result, IVsxLogData vsxLogMessage, int missingLogMessagesCounter, IError error)> GetLogMessage(int timeoutMs = -1, CancellationTokenSource cts = null)
        {
            if (_vsxFactory.LogMessageList == null)
            {
                return (false, null, MissingLogMessagesCounter, new Error { Id = ErrorId.NotConnectedWithDevice, Message = "Not connected with device." });
            }

            // Same blocking wait and result shape as GetDynamicContainer, but on the log message
            // list.
            var (result, message, error) = await Task.Run(() => _vsxFactory.LogMessageList.GetElement(timeoutMs, cts));
            var (parseRes, data, missingMessages, parseError) = result ? (true, message, MissingLogMessagesCounter, new Error()) : (false, null, MissingLogMessagesCounter, new Error { Id = error, Message = "Reader error." });
            return (parseRes, data, missingMessages, parseError);
        }

        #endregion

        /// <summary>
        ///     Gets the parameter set from the device and converts it to the Parameter list.
        /// </summary>
        /// <param name="command">The identifier for the parameter set command.</param>
        private async Task<(bool result, List<IParameter> parameterList, Error error)> GetParameterSet(Vsx.Modifiers command)
        {
            // Core of the three parameter-set requests: it sends the command for the modifier,
            // waits for the reply, checks the reply's modifier, and converts each Parameter
            // element under the settings node.
            var allParameterList = new List<IParameter>(0);
            var getAllDataTcs = new TcsParameterDataReceived();
            var packageId = NextPackageId;
            _taskCompletionList.AddOrUpdate(packageId, getAllDataTcs, (_, _) => getAllDataTcs);
            bool result;
            DataModifier expectedModifier;
            // Each command is paired with the modifier its reply must carry. A reply with a
            // different modifier still completes the wait, but it is rejected below.
            switch (command)
            {
                case Vsx.Modifiers.GetParametersFromSensor:
                    expectedModifier = DataModifier.DisplayParameterFile;
                    _vsxFactory.GetAllParametersFromSensor(packageId);
                    break;
                case Vsx.Modifiers.LoadSensorSettings:
                    expectedModifier = DataModifier.Settings;
                    _vsxFactory.LoadSensorSettings(packageId);
                    break;
                case Vsx.Modifiers.LoadDefaultParameters:
                    expectedModifier = DataModifier.FactorySettingsFile;
                    _vsxFactory.LoadDefaultParameters(packageId);
                    break;
                default:
                    // Unsupported modifiers return before anything is sent.
                    return (false, allParameterList, new Error {Id = ErrorId.UnknownError, Message = "Invalid command sent" });
            }

            (result, Error error) = await AwaitAndCheckTcsPackage(getAllDataTcs, packageId, "get parameter set");
            if (!result)
            {
                return (false, allParameterList, error);
            }

            // Result is safe to read here, because AwaitAndCheckTcsPackage succeeds only when the
            // task finished with true.
            if (getAllDataTcs.TaskCompletionSource.Task.Result && getAllDataTcs.Modifier == expectedModifier)
            {
                // get config node
                var settingsNode = getAllDataTcs.ParameterNode;
                var structureNode = getAllDataTcs.StructureNode;
                // get all parameters from the config node
                try
                {
                    if (settingsNode != null)
                    {
                        // Each child of the settings node is a config node. Loading it into an
                        // XDocument lets Descendants find Parameter elements at any depth inside
                        // that config.
                        foreach (XmlNode configNode in settingsNode.ChildNodes)
                        {
                            using var reader = new XmlNodeReader(configNode);
                            // CreateParameter throws on missing required attributes; ToList forces
                            // that to happen inside the try.
                            var parameterList = XDocument.Load(reader)
                            .Descendants(Vsx.Elements.Parameter.ToString())
                            .Select(r => CreateParameter(settingsNode, configNode, structureNode, r))
                            .ToList();

                            allParameterList.AddRange(parameterList);
                        }
                    }
                }
                catch (Exception e)
                {
                    // The parameters from configs parsed before the failure are returned together
                    // with the error.
                    return (false, allParameterList, new Error { Id = ErrorId.NotValidVsxData, Message = e.Message });
                }
            }
            else
            {
                // Reached when the reply's modifier does not match, for example a factory-defaults
                // reply arriving while the display parameter file was requested.
                return (false, allParameterList, new Error { Id = ErrorId.NotConnectedWithDevice, Message = "No device data received" });
            }

            return (true, allParameterList, new Error());
        }

        /// <summary>
        ///     Creates the parameter.
        /// </summary>
        /// <param name="settingsNode">The settings node.</param>
        /// <param name="configNode">The config node.</param>
        /// <param name="structureNode">The structure node.</param>
        /// <param name="r">The r.</param>
        private Parameter CreateParameter(XmlNode settingsNode, XmlNode configNode, XmlNode structureNode, XElement r)
        {
            var parameter = new Parameter();
            try
            {
                parameter.ConfigId = configNode.Attributes?[Vsx.Attributes.Id.ToString()]?.Value ?? throw new Exception("ConfigId is null");
                parameter.ConfigType = configNode.Attributes?[Vsx.Attributes.Type.ToString()]?.Value ?? string.Empty;
                parameter.ParameterId = (string)r.Attribute(Vsx.Attributes.Id.ToString()) ?? throw new Exception("ParameterId is null");
                // A missing or unparsable version falls back to 1. Example: "70000" overflows
                // ushort, TryParse fails, and the version becomes 1.
                parameter.SettingsVersion = ushort.TryParse(settingsNode.Attributes?[Vsx.Attributes.Version.ToString()]?.Value, out var setVersion) ? setVersion : (ushort)1;
                parameter.ConfigVersion = ushort.TryParse(configNode.Attributes?[Vsx.Attributes.Version.ToString()]?.Value, out var confVersion) ? confVersion : (ushort)1;

                parameter.Name = (string)r.Attribute(Vsx.Attributes.Name.ToString()) ?? throw new Exception("Parameter name is null");
                // The plural spelling "RadioButtons" is read as RadioButton; any other unknown
                // type name throws.
                parameter.Type = (string)r.Attribute(Vsx.Attributes.Type.ToString()) == "RadioButtons" ? Vsx.ParameterTypes.RadioButton : Vsx.GetEnumFromStringWithException<Vsx.ParameterTypes>((string)r.Attribute(Vsx.Attributes.Type.ToString()));
                parameter.ValueType = Vsx.GetEnumFromStringWithException<Vsx.ValueTypes>((string)r.Attribute(Vsx.Attributes.ValueType.ToString()));
                // Only the exact text "1" enables; "true", or a missing attribute, gives false.
                parameter.Enable = (string)r.Attribute(Vsx.Attributes.Enable.ToString()) == "1";
                parameter.Visible = (string)r.Attribute(Vsx.Attributes.Visible.ToString()) == "1";
                // A missing attribute gives null, while an empty attribute stays an empty string
                // (see SetValueType).
                parameter.Min = SetValueType(parameter.ValueType, (string)r.Attribute(Vsx.Attributes.Min.ToString()));
                parameter.Max = SetValueType(parameter.ValueType, (string)r.Attribute(Vsx.Attributes.Max.ToString()));
                parameter.Step = SetValueType(parameter.ValueType, (string)r.Attribute(Vsx.Attributes.Step.ToString()));
                parameter.Value = SetValueType(parameter.ValueType, (string)r.Attribute(Vsx.Attributes.Value.ToString()));
                parameter.DefaultValue = SetValueType(parameter.ValueType, (string)r.Attribute(Vsx.Attributes.Default.ToString()));
                parameter.UserLevel = (string)r.Attribute(Vsx.Attributes.UserLevel.ToString()) ?? string.Empty;
                parameter.Unit = (string)r.Attribute(Vsx.Attributes.Unit.ToString()) ?? string.Empty;
                parameter.Items = new List<IItemTuple>();
                switch (parameter.Type)
                {
                    case Vsx.ParameterTypes.ComboBox:
                    case Vsx.ParameterTypes.RadioButton:
                    case Vsx.ParameterTypes.BitField:
                        // Only these three parameter types read child Item elements, and every
                        // item needs both Id and Name.
                        parameter.Items.AddRange(r.Descendants(Vsx.Elements.Item.ToString()).Select(s => new ItemTuple
                        {
                            Id = s.Attribute(Vsx.Attributes.Id.ToString())?.Value ?? throw new Exception("Null is not allowed as combobox item id."),
                            Name = s.Attribute(Vsx.Attributes.Name.ToString())?.Value ?? throw new Exception("Null is not allowed as combobox item name.")
                        }).ToList()
                        );
                        break;
                }

                // The device may send an Edit or Slider parameter without a step: 0.1 for Float and
                // Double, 1 otherwise.
                if (((parameter.Type == Vsx.ParameterTypes.Edit) || (parameter.Type == Vsx.ParameterTypes.Slider)) && (parameter.Step == null))
                {
                    switch (parameter.ValueType)
                    {
                        case Vsx.ValueTypes.Double:
                        case Vsx.ValueTypes.Float:
                            // The default is a boxed float, while a parsed Float or Double step is
                            // a boxed double.
                            parameter.Step = 0.1f;
                            break;
                        default:
                            // The default is a boxed int, while a parsed integer step is a boxed
                            // long.
                            parameter.Step = 1;
                            break;
                    }
                }

                var location = (string)r.Attribute(Vsx.Attributes.Location.ToString());
                // A relative location is anchored at the config. Example: ConfigId "Cam" with
                // "./Tab1/Sub" becomes "Cam/Tab1/Sub".
                if ((location != null) && location.StartsWith("."))
                {
                    location = parameter.ConfigId + location[1..];
                }

                // Unresolved levels give empty names, never null.
                var (tabName, subTabName, groupName) = GetStructureNames(structureNode, location);
                parameter.TabName = tabName;
                parameter.SubtabName = subTabName;
                parameter.GroupName = groupName;
            }
            catch (Exception ex)
            {
                // Rethrown with the ids read so far; these are null when the failure happened
                // while reading them.
                throw new Exception($"Error parsing parameter with configID {parameter.ConfigId} and paramID {parameter.ParameterId}: {ex.Message}", ex);
            }

            return parameter;
        }

        /// <summary>
        /// Resolves a slash-separated location to display names. Segment 0 selects a Config that is
        /// a direct child of the structure root; segments 1 to 3 select a Tab, Subtab and Group,
        /// each searched anywhere beneath the previous match. The walk stops at the first level not
        /// found and keeps the names found so far; segments after the fourth are ignored. Example:
        /// "Cam/T1/S2" fills the tab and subtab names and leaves the group empty.
        /// </summary>
        public static (string, string, string) GetStructureNames(XmlNode structureNode, string location)
        {
            if ((structureNode == null) || string.IsNullOrWhiteSpace(location))
            {
                return (string.Empty, string.Empty, string.Empty);
            }

            // Empty segments are dropped, so "Cam//T1/" splits into ["Cam", "T1"].
            var path = location.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (path.Length == 0)
            {
                return (string.Empty, string.Empty, string.Empty);
            }

            string tabName = string.Empty;
            string subtabName = string.Empty;
            string groupName = string.Empty;

            // Start search from root (Structure)
            var currentNode = structureNode;

            // Step 1: Config node directly under root structure
            var configNode = currentNode.SelectSingleNode($"{Vsx.Elements.Config}[@{Vsx.Attributes.Id}='{path[0]}']");
            // The relative XPath matches only direct Config children of the structure node;
            // without a match every name stays empty.
            if (configNode == null)
            {
                return (tabName, subtabName, groupName);
            }

            currentNode = configNode;

            // Optional: Tab node under this config
            if (path.Length > 1)
            {
                string tabId = path[1];
                // The type is compared to the enum member's name text, for example "Tab".
                var tabNode = FindChildByIdAndType(currentNode, tabId, nameof(Vsx.ParameterTypes.Tab));
                if (tabNode != null)
                {
                    tabName = tabNode.Attributes?[Vsx.Attributes.Name.ToString()]?.Value ?? string.Empty;
                    currentNode = tabNode;
                }
                else
                {
                    return (tabName, subtabName, groupName);
                }
            }

            // Optional: Subtab node under this tab
            if (path.Length > 2)
            {
                string subtabId = path[2];
                var subtabNode = FindChildByIdAndType(currentNode, subtabId, nameof(Vsx.ParameterTypes.Subtab));
                if (subtabNode != null)
                {
                    subtabName = subtabNode.Attributes?[Vsx.Attributes.Name.ToString()]?.Value ?? string.Empty;
                    currentNode = subtabNode;
                }
                else
                {
                    return (tabName, subtabName, groupName);
                }
            }

            // Optional: Group node under this subtab
            if (path.Length > 3)
            {
                string groupId = path[3];
                var group = FindChildByIdAndType(currentNode, groupId, nameof(Vsx.ParameterTypes.Group));
                if (group != null)
                {
                    groupName = group.Attributes?[Vsx.Attributes.Name.ToString()]?.Value ?? string.Empty;
                }
                else
                {
                    return (tabName, subtabName, groupName);
                }
            }

            return (tabName, subtabName, groupName);
        }

        /// <summary>
        /// Depth-first search in document order. Only Page elements are tested, and they must match
        /// both Id and Type. The search descends into every child, including Page elements that did
        /// not match, and returns the first hit, or null.
        /// </summary>
        private static XmlNode FindChildByIdAndType(XmlNode parent, string id, string type)
        {
            if (parent == null)
            {
                return null;
            }

            foreach (XmlNode child in parent.ChildNodes)
            {
                if (child.Name == Vsx.Elements.Page.ToString())
                {
                    string nodeId = child.Attributes?[Vsx.Attributes.Id.ToString()]?.Value;
                    string nodeType = child.Attributes?[Vsx.Attributes.Type.ToString()]?.Value;

                    if (nodeId == id && nodeType == type)
                    {
                        return child;
                    }
                }

                var result = FindChildByIdAndType(child, id, type);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        ///     Statuses the item.
        /// </summary>
        /// <param name="r">The r.</param>
        private StatusItem CreateStatusItem(XmlNode settingsNode, XmlNode configNode, XElement r, ulong sensorTime)
        {
            // A config node with attributes must supply Class and the item's Id, otherwise this
            // throws. Time defaults to 0 and versions to 1, Name is optional, and ValueType is
            // required. Combo items are collected only for the Combo value type.
            var statusData = new StatusItem();

            try
            {
                statusData.SensorTime = sensorTime;
                // XmlNode.Attributes is null for non-element nodes such as text or comments; those
                // skip the id, time and version fields.
                if (configNode.Attributes != null)
                {
                    var att1 = configNode.Attributes?[Vsx.Attributes.Class.ToString()]?.Value ?? throw new Exception("ConfigId is null");
                    statusData.ConfigurationClass = att1;
                    var att2 = (string)r.Attribute(Vsx.Attributes.Id.ToString()) ?? throw new Exception("StatusItemId is null");
                    statusData.StatusItemId = att2;

                    var strTime = (string)r.Attribute(Vsx.Attributes.Timestamp.ToString());
                    // A missing or non-numeric timestamp becomes 0.
                    statusData.Time = ulong.TryParse(strTime, out var time) ? time : 0;
                    statusData.SettingsVersion = settingsNode.Attributes?[Vsx.Attributes.Version.ToString()] != null &&
                                                 ushort.TryParse(settingsNode.Attributes?[Vsx.Attributes.Version.ToString()]?.Value, out var setVersion) ? setVersion : (ushort)1;
                    statusData.ConfigVersion = configNode.Attributes?[Vsx.Attributes.Version.ToString()] != null &&
                                               ushort.TryParse(configNode.Attributes?[Vsx.Attributes.Version.ToString()]?.Value, out var confVersion) ? confVersion : (ushort)1;
                }

                var optionalAttribute = (string)(r.Attribute(Vsx.Attributes.Name.ToString()));
                if (optionalAttribute != null)
                {
                    statusData.Name = optionalAttribute;
                }

                statusData.ValueType = Vsx.GetEnumFromStringWithException<Vsx.ValueTypes>((string)r.Attribute(Vsx.Attributes.ValueType.ToString()));
                statusData.Value = SetValueType(statusData.ValueType, (string)r.Attribute(Vsx.Attributes.Value.ToString()));

                statusData.Items = new List<IItemTuple>();
                if (statusData.ValueType == Vsx.ValueTypes.Combo)
                {
                    // Helpful for Status parameters like PersonsCountered
                    statusData.Items.AddRange(r.Descendants(Vsx.Elements.Item.ToString()).Select(s => new ItemTuple
                    {
                        Id = s.Attribute(Vsx.Attributes.Id.ToString())?.Value ?? throw new Exception("Null is not allowed as combobox item id."),
                        Name = s.Attribute(Vsx.Attributes.Name.ToString())?.Value ?? throw new Exception("Null is not allowed as combobox item name.")
                    }).ToList()
                    );
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Error parsing status item with configuration class {statusData.ConfigurationClass} and status item id {statusData.StatusItemId}: {ex.Message}", ex);
            }

            return statusData;
        }

        /// <summary>
        ///     Converts the string value to the valueType given by good practice.
        /// </summary>
        /// <param name="valueType">Type to convert.</param>
        /// <param name="valueString">Value as string representation.</param>
        private object SetValueType(Vsx.ValueTypes valueType, string valueString)
        {
            if (string.IsNullOrEmpty(valueString))
            {
                return valueString;
            }
            try
            {
                switch (valueType)
                {
                    case Vsx.ValueTypes.Boolean:
                        return valueString == "1" || valueString.ToUpper(CultureInfo.InvariantCulture) == "TRUE";
                    case Vsx.ValueTypes.Int:
                    case Vsx.ValueTypes.Long:
                    case Vsx.ValueTypes.Uint:
                    case Vsx.ValueTypes.Ulong:
                        // Example: "42" becomes 42L for Int, Long, Uint and Ulong alike.
                        return long.Parse(valueString);
                    case Vsx.ValueTypes.Float:
                    case Vsx.ValueTypes.Double:
                        // NaN is matched in any casing. Other text is parsed with the invariant
                        // culture, so "1.5" means one and a half regardless of the machine's
                        // locale.
                        return valueString.ToUpper(CultureInfo.InvariantCulture) == "NAN" ?
                            double.NaN :
                            double.Parse(valueString, CultureInfo.InvariantCulture);
                    default:
                        return valueString;
                }
            }
            catch (Exception e)
            {
                // Any parse failure is rethrown with the value and type in the message and the
                // original exception as the inner exception.
                throw new Exception($"Cannot convert value {valueString} to value type {valueType}", e);
            }
        }

        /// <summary>
        ///     Create a string containing the XML for the given parameter set
        /// </summary>
        /// <param name="parameterList">List to convert.</param>
        private (bool success, XElement parameterSet, Error error) CreateXmlFromParameterList(List<Parameter> parameterList)
        {
            // Builds the same Parameters tree as UploadParameterSet, but wraps it in a Command
            // element carrying the SetParameters modifier, a Device element with the sensor type
            // and name, and the first parameter's settings version. An empty list makes the index
            // of the first parameter throw, which is returned as NotValidVsxData.
            XElement n2;
            try
            {
                var n1 = new XElement(Vsx.Elements.Parameters.ToString());

                foreach (var param in parameterList)
                {
                    var items = n1.Elements(Vsx.Elements.Config.ToString())
                        .Where(item => item.Attribute(Vsx.Attributes.Id.ToString())?.Value == param.ConfigId);

                    XElement itemPos;
                    var itemPosIEnumerable = items as XElement[] ?? items.ToArray();
                    if (itemPosIEnumerable.Any())
                    {
                        itemPos = itemPosIEnumerable.First();
                    }
                    else
                    {
                        itemPos = new XElement(Vsx.Elements.Config.ToString(),
                            new XAttribute(Vsx.Attributes.Id.ToString(), param.ConfigId),
                            new XAttribute(Vsx.Attributes.Version.ToString(), param.ConfigVersion)
                        );
                        n1.Add(itemPos);
                    }

                    itemPos.Add(new XElement(Vsx.Elements.Parameter.ToString(),
                            new XAttribute(Vsx.Attributes.Id.ToString(), param.ParameterId),
                            new XAttribute(Vsx.Attributes.Value.ToString(), param.Value ?? string.Empty)
                        )
                    );
                }

                // Attributes and child elements can be mixed in the constructor arguments; LINQ to
                // XML places each XAttribute on the element regardless of its position.
                n2 = new XElement(Vsx.Elements.Command.ToString(),
                    new XAttribute(Vsx.FunctionAttributes.Modifier.ToString(), Vsx.Modifiers.SetParameters.ToString()),
                    new XAttribute(Vsx.FunctionAttributes.Direction.ToString(), Vsx.ConstantValues.Get.ToString()),
                    new XAttribute(Vsx.FunctionAttributes.Response.ToString(), Vsx.ConstantValues.Xml.ToString()),
                    new XElement(Vsx.Elements.Device.ToString(),
                        new XAttribute(Vsx.Attributes.Type.ToString(), _vsxFactory.CurrentDeviceInformation.SensorType),
                        new XAttribute(Vsx.Attributes.Name.ToString(), _vsxFactory.CurrentDeviceInformation.SensorName),
                        n1,
                        new XAttribute(Vsx.Attributes.Version.ToString(), parameterList[0].SettingsVersion)
                    )
                );
            }
            catch (Exception ex)
            {
                return (false, null, new Error { Id = ErrorId.NotValidVsxData, Message = "Error parsing parameter list: " + ex.Message });
            }

            return (true, n2, new Error());
        }

        /// <summary>
        ///     Create a list of parameters from the given parameter node.
        /// </summary>
        /// <param name="settingsNode">Xml node containing the current settings.</param>
        /// <param name="structureNode">xml node containing the tabs and card structure.</param>
        private (bool, List<IParameter>, Error) CreateParameterList(XmlNode settingsNode, XmlNode structureNode)
        {
            // Same conversion loop as GetParameterSet, but without a modifier check. A null
            // settings node gives success with an empty list, and on a parse error the parameters
            // collected so far are returned.
            var parameterList = new List<IParameter>();
            if (settingsNode != null)
            {
                try
                {
                    foreach (XmlNode configNode in settingsNode.ChildNodes)
                    {
                        using var reader = new XmlNodeReader(configNode);
                        var parameterListFromFile = XDocument.Load(reader)
                            .Descendants(Vsx.Elements.Parameter.ToString())
                            .Select(r => CreateParameter(settingsNode, configNode, structureNode, r))
                            .ToList();

                        parameterList.AddRange(parameterListFromFile);
                    }
                }
                catch (Exception ex)
                {
                    return (false, parameterList, new Error { Id = ErrorId.NotValidVsxData, Message = ex.Message });
                }
            }

            return (true, parameterList, new Error());
        }

        /// <summary>
        ///     Waits until the given tcsSensorEvent is completed or timeout triggeres.
        /// </summary>
        /// <param name="tcsSensorEvent">The tcsSensorEvent to wait for or timeout exceeds.</param>
        /// <param name="packageId">The package id of this data package to remove from waiting list.</param>
        /// <param name="functionName">The vsx function, which has been executed.</param>
        /// <returns></returns>
        private async Task<(bool check, Error error)> AwaitAndCheckTcsPackage(IVsxSensorEvent tcsSensorEvent, ushort packageId, string functionName)
        {
            // Waits for whichever comes first, the reply or WaitTimeout; with 5000 ms a reply
            // arriving after 5 s counts as a timeout.
            await Task.WhenAny(tcsSensorEvent.TaskCompletionSource.Task, Task.Delay(WaitTimeout)).ConfigureAwait(false);
            // On timeout the entry is removed here, so a reply that arrives later finds no waiter
            // and is ignored.
            if (!tcsSensorEvent.TaskCompletionSource.Task.IsCompleted)
            {
                // Timeout
                _taskCompletionList.TryRemove(packageId, out _);
                return (false, new Error
                {
                    Id = ErrorId.NotConnectedWithDevice,
                    Message = "Asking for " + functionName + " but no answer from device received"
                });
            }

            // A result of false means the reply handler found an event of an unexpected type.
            // Handlers only call TrySetResult, so reading Result here cannot throw.
            if (!tcsSensorEvent.TaskCompletionSource.Task.Result)
            {
                return (false, new Error
                {
                    Id = ErrorId.HandlingNotValidDevice,
                    Message = "Invalid answer from device received"
                });
            }

            // Device errors, invalid data and session failures complete with true but set Succ to
            // false; the event's own Error is returned in that case.
            if (!tcsSensorEvent.Succ)
            {
                return (false, tcsSensorEvent.Error);
            }

            return (true, new Error());
        }

        /// <summary>
        /// Shared by accept, save and factory-reset replies. A reply id of 0 takes the first key of
        /// the dictionary; ConcurrentDictionary keys have no defined order, so with several pending
        /// requests the chosen one is not tied to send order.
        /// </summary>
        private void _vsxFactory_AcceptOrSaveDataReplyReceived(ushort packageId)
        {
            // Keys.First() would throw on an empty collection; with nothing pending, the reply is
            // ignored.
            if (_taskCompletionList.Count == 0)
            {
                return;
            }

            var id = packageId == 0 ? _taskCompletionList.Keys.First() : packageId;
            // TryRemove makes sure a pending entry is completed by at most one party, either this
            // handler or the timeout path.
            if (!_taskCompletionList.TryRemove(id, out var vsxSensorEvent))
            {
                // No waiting thread found
                return;
            }

            vsxSensorEvent.Succ = true;
            // No type check is made here, so any pending request completes with success.
            vsxSensorEvent.TaskCompletionSource.TrySetResult(true);
        }

        /// <summary>
        /// Adapter for replies without a structure node or modifier.
        /// </summary>
        private void _vsxFactory_GetSingleOrConfigDataReceived(XmlNode singleNode, ushort packageId)
        {
            _vsxFactory_GetAllDataReceived(null, singleNode, DataModifier.Undefined, packageId);
        }

        /// <summary>
        /// Only TcsParameterDataReceived accepts parameter data; any other pending type completes
        /// with false, which the awaiting method reports as an invalid answer.
        /// </summary>
        private void _vsxFactory_GetAllDataReceived(XmlNode structureNode, XmlNode settingsNode, DataModifier modifier, ushort packageId)
        {
            if (_taskCompletionList.Count == 0)
            {
                return;
            }

            var id = packageId == 0 ? _taskCompletionList.Keys.First() : packageId;
            if (!_taskCompletionList.TryRemove(id, out var vsxSensorEvent))
            {
                // No waiting thread found
                return;
            }

            if (vsxSensorEvent is TcsParameterDataReceived paramDataEvent)
            {
                paramDataEvent.Succ = true;
                paramDataEvent.ParameterNode = settingsNode;
                paramDataEvent.StructureNode = structureNode;
                // The modifier is stored so GetParameterSet can reject a reply of the wrong kind.
                paramDataEvent.Modifier = modifier;
                paramDataEvent.TaskCompletionSource.TrySetResult(true);
            }
            else
            {
                vsxSensorEvent.Succ = false;
                vsxSensorEvent.TaskCompletionSource.TrySetResult(false);
            }
        }

        /// <summary>
        /// Fills network data only into TcsGetNetworkData; any other pending type completes with
        /// false.
        /// </summary>
        private void _vsxFactory_GetNetworkReceived(string ipAddress, string networkMask, string gateway, ushort packageId)
        {
            if (_taskCompletionList.Count == 0)
            {
                return;
            }

            var id = packageId == 0 ? _taskCompletionList.Keys.First() : packageId;
            if (!_taskCompletionList.TryRemove(id, out var vsxSensorEvent))
            {
                // No waiting thread found
                return;
            }

            if (vsxSensorEvent is TcsGetNetworkData networkDataEvent)
            {
                networkDataEvent.Succ = true;
                networkDataEvent.Ip = ipAddress;
                networkDataEvent.NetworkMask = networkMask;
                networkDataEvent.Gateway = gateway;
                networkDataEvent.TaskCompletionSource.TrySetResult(true);
            }
            else
            {
                vsxSensorEvent.Succ = false;
                vsxSensorEvent.TaskCompletionSource.TrySetResult(false);
            }
        }

        /// <summary>
        /// Fills the test-system reply only into TcsTestSystemData; any other pending type
        /// completes with false.
        /// </summary>
        private void _vsxFactory_TestSystemDataReceived(string command, string outputValue, string status, ushort packageId)
        {
            if (_taskCompletionList.Count == 0)
            {
                return;
            }

            var id = packageId == 0 ? _taskCompletionList.Keys.First() : packageId;
            if (!_taskCompletionList.TryRemove(id, out var vsxSensorEvent))
            {
                // No waiting thread found
                return;
            }

            if (vsxSensorEvent is TcsTestSystemData testSystemDataEvent)
            {
                testSystemDataEvent.Succ = true;
                testSystemDataEvent.Command = command;
                testSystemDataEvent.OutputValue = outputValue;
                testSystemDataEvent.Status = status;
                testSystemDataEvent.TaskCompletionSource.TrySetResult(true);
            }
            else
            {
                vsxSensorEvent.Succ = false;
                vsxSensorEvent.TaskCompletionSource.TrySetResult(false);
            }
        }

        /// <summary>
        /// Fills the version and feature list only into TcsGetFeatureList; any other pending type
        /// completes with false.
        /// </summary>
        private void _vsxFactory_VersionReceived(float xmlVersion, Hashtable featureList, ushort packageId)
        {
            if (_taskCompletionList.Count == 0)
            {
                return;
            }

            var id = packageId == 0 ? _taskCompletionList.Keys.First() : packageId;
            if (!_taskCompletionList.TryRemove(id, out var vsxSensorEvent))
            {
                // No waiting thread found
                return;
            }

            if (vsxSensorEvent is TcsGetFeatureList getFeatureDataEvent)
            {
                getFeatureDataEvent.Succ = true;
                getFeatureDataEvent.XmlVersion = xmlVersion;
                getFeatureDataEvent.FeatureList = featureList;
                getFeatureDataEvent.TaskCompletionSource.TrySetResult(true);
            }
            else
            {
                vsxSensorEvent.Succ = false;
                vsxSensorEvent.TaskCompletionSource.TrySetResult(false);
            }
        }

        /// <summary>
        /// Parses status items for GetSensorStatus and DeviceStatus replies, then routes by reply
        /// kind. A subscribe confirmation completes the pending request and raises
        /// OnDeviceStatusReceived; an unsolicited status only raises the event; any other reply
        /// only completes the request. Unsubscribe replies complete a request with an empty list,
        /// and a parse failure completes the pending request with the error.
        /// </summary>
        private void _vsxFactory_DeviceStatusDataReceived(XmlNode settingsNode, Vsx.Modifiers modifier, Vsx.Modifiers reply, ulong sensorTime, ushort packageId)
        {
            var statusItemList = new List<IStatusItem>(0);
            try
            {
                // Status items are parsed only for GetSensorStatus and DeviceStatus, the two status
                // modifiers the factory raises this event with. For any other modifier except
                // UnsubscribeSensorStatus no pending request is completed, so its caller runs into
                // the timeout.
                if (modifier == Vsx.Modifiers.GetSensorStatus || modifier == Vsx.Modifiers.DeviceStatus)
                {
                    // Execute this only for device status update events.
                    if (settingsNode != null)
                    {
                        // process all status items recursively
                        foreach (XmlNode configNode in settingsNode.ChildNodes)
                        {
                            // Each config child is loaded into an XDocument, so StatusItem
                            // elements at any depth inside it are found.
                            using var reader = new XmlNodeReader(configNode);
                            var statusItemListFromSensor = XDocument.Load(reader)
                            .Descendants(Vsx.Elements.StatusItem.ToString())
                            .Select(r => CreateStatusItem(settingsNode, configNode, r, sensorTime))
                            .ToList();

                            statusItemList.AddRange(statusItemListFromSensor);
                        }
                    }

                    // Notify everyone who has called GetAllDeviceStatusData()
                    switch (reply)
                    {
                        // A subscribe confirmation both completes the pending subscription request
                        // and delivers the current items to subscribers.
                        case Vsx.Modifiers.SubscribeSensorStatus:
                            if (_taskCompletionList.Count == 0)
                            {
                                return;
                            }

                            var id = packageId == 0 ? _taskCompletionList.Keys.First() : packageId;
                            if (!_taskCompletionList.TryRemove(id, out var vsxSensorEvent))
                            {
                                return;
                            }

                            if (vsxSensorEvent is TcsDeviceStatusData deviceStatusDataEvent)
                            {
                                deviceStatusDataEvent.Succ = true;
                                deviceStatusDataEvent.AllStatusItems = statusItemList;
                                deviceStatusDataEvent.TaskCompletionSource.TrySetResult(true);
                            }
                            else
                            {
                                vsxSensorEvent.Succ = false;
                                vsxSensorEvent.TaskCompletionSource.TrySetResult(false);
                            }

                            // The scope is All only when the modifier is GetSensorStatus; a
                            // DeviceStatus push is reported as Subscribed.
                            OnDeviceStatusReceived?.Invoke(modifier == Vsx.Modifiers.GetSensorStatus ? DeviceStatusScope.All : DeviceStatusScope.Subscribed, statusItemList);

                            break;
                        // Unsolicited status: the pending dictionary is not touched, so requests
                        // waiting for other replies are unaffected.
                        case Vsx.Modifiers.Status:
                            // This is a unsolicited status data event.
                            OnDeviceStatusReceived?.Invoke(modifier == Vsx.Modifiers.GetSensorStatus ? DeviceStatusScope.All : DeviceStatusScope.Subscribed, statusItemList);

                            break;
                        default:
                            // Answer to a request only, no event needed.
                            if (_taskCompletionList.Count == 0)
                            {
                                return;
                            }

                            // Same id fallback as the other handlers: an id of 0 takes the first
                            // pending entry.
                            var pendingId = packageId == 0 ? _taskCompletionList.Keys.First() : packageId;
                            if (!_taskCompletionList.TryRemove(pendingId, out var pendingEvent))
                            {
                                return;
                            }

                            if (pendingEvent is TcsDeviceStatusData pendingStatusEvent)
                            {
                                pendingStatusEvent.Succ = true;
                                pendingStatusEvent.AllStatusItems = statusItemList;
                                pendingStatusEvent.TaskCompletionSource.TrySetResult(true);
                            }
                            else
                            {
                                pendingEvent.Succ = false;
                                pendingEvent.TaskCompletionSource.TrySetResult(false);
                            }

                            break;
                    }
                }
                else if (modifier == Vsx.Modifiers.UnsubscribeSensorStatus)
                {
                    // This is only an answer for unsubscribing the status. No event needed.
                    if (_taskCompletionList.Count == 0)
                    {
                        return;
                    }

                    // The unsubscribe confirmation completes the waiter with the still-empty item
                    // list.
                    var id = packageId == 0 ? _taskCompletionList.Keys.First() : packageId;
                    if (!_taskCompletionList.TryRemove(id, out var vsxSensorEvent))
                    {
                        return;
                    }

                    if (vsxSensorEvent is TcsDeviceStatusData deviceStatusDataEvent)
                    {
                        deviceStatusDataEvent.Succ = true;
                        deviceStatusDataEvent.AllStatusItems = statusItemList;
                        deviceStatusDataEvent.TaskCompletionSource.TrySetResult(true);
                    }
                    else
                    {
                        vsxSensorEvent.Succ = false;
                        vsxSensorEvent.TaskCompletionSource.TrySetResult(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when CreateStatusItem throws. The pending entry is completed with true
                // but Succ false, so AwaitAndCheckTcsPackage returns the parse error below.
                if (_taskCompletionList.Count == 0)
                {
                    return;
                }

                var id = packageId == 0 ? _taskCompletionList.Keys.First() : packageId;
                if (!_taskCompletionList.TryRemove(id, out var vsxSensorEvent))
                {
                    return;
                }

                if (vsxSensorEvent is TcsDeviceStatusData deviceStatusDataEvent)
                {
                    deviceStatusDataEvent.Succ = false;
                    deviceStatusDataEvent.AllStatusItems = statusItemList;
                    deviceStatusDataEvent.Error = new Error { Id = ErrorId.NotValidVsxData, Message = "Error parsing status data: " + ex.Message };
                    // Completing with true, rather than false, is what makes the waiter report the
                    // stored parse error instead of an invalid answer.
                    deviceStatusDataEvent.TaskCompletionSource.TrySetResult(true);
                }
                else
                {
                    vsxSensorEvent.Succ = false;
                    vsxSensorEvent.TaskCompletionSource.TrySetResult(false);
                }

                // Return without calling user event (we're only interested in valid events)
            }
        }

        /// <summary>
        /// Builds the response text and error from the session status. Five session types are
        /// raised on OnSessionMessageReceived; all types then complete the pending request, with
        /// Succ true only for an Ok status.
        /// </summary>
        private void _vsxFactory_SessionDataReceived(Vsx.SessionTypes type, Vsx.SessionStatus status, string message, uint timeoutS, ushort packageId)
        {
            // Example: Login with an empty message gives "Login"; with "denied" it gives "Login:
            // denied".
            string response = message == string.Empty ? type.ToString() : type + ": " + message;
            Error parseError = status == Vsx.SessionStatus.Ok ? new Error() : new Error { Id = ErrorId.VsxSessionError, Message = response };

            switch (type)
            {
                case Vsx.SessionTypes.Login:
                case Vsx.SessionTypes.Logout:
                case Vsx.SessionTypes.KeepAlive:
                case Vsx.SessionTypes.Initialize:
                case Vsx.SessionTypes.SetPassword:
                    {
                        // Session started or ended
                        var sessionMessage = new SessionMessage
                        {
                            SessionType = type,
                            Message = response,
                            Timeout = new TimeSpan(0, 0, (int)timeoutS)
                        };
                        // The device's timeout in seconds becomes a TimeSpan; values above
                        // int.MaxValue wrap negative in the cast.
                        OnSessionMessageReceived?.Invoke(sessionMessage);
                        break;
                    }
                case Vsx.SessionTypes.Busy:
                    break;
                case Vsx.SessionTypes.Timeout:
                    break;
                case Vsx.SessionTypes.NoCredential:
                    break;
                case Vsx.SessionTypes.AlreadyInitialized:
                    break;
                case Vsx.SessionTypes.InvalidSession:
                    break;
                default:
                    break;
            }

            if (_taskCompletionList.Count == 0)
            {
                return;
            }

            var id = packageId == 0 ? _taskCompletionList.Keys.First() : packageId;
            if (!_taskCompletionList.TryRemove(id, out var vsxSensorEvent))
            {
                return;
            }

            if (vsxSensorEvent is TcsDataReceived sessionDataEvent)
            {
                // Completed with true even on a non-Ok status, so the waiter returns this session
                // error rather than an invalid answer.
                sessionDataEvent.Succ = status == Vsx.SessionStatus.Ok;
                sessionDataEvent.Error = parseError;
                sessionDataEvent.TaskCompletionSource.TrySetResult(true);
            }
            else
            {
                vsxSensorEvent.Succ = false;
                vsxSensorEvent.TaskCompletionSource.TrySetResult(false);
            }
        }

        /// <summary>
        /// A device error reply fails whichever request it matches, of any type, and the waiter
        /// returns DeviceHasFailed with the device's id and text.
        /// </summary>
        private void _vsxFactory_ErrorReceived(string id, string text, ushort packageId)
        {
            if (_taskCompletionList.Count == 0)
            {
                return;
            }

            var iId = packageId == 0 ? _taskCompletionList.Keys.First() : packageId;
            if (!_taskCompletionList.TryRemove(iId, out var vsxSensorEvent))
            {
                // Global error, no waiting thread to handle
                return;
            }

            vsxSensorEvent.Succ = false;
            vsxSensorEvent.Error = new Error { Id = ErrorId.DeviceHasFailed, Message = "A device error occurred: " + id + ", " + text };
            vsxSensorEvent.TaskCompletionSource.TrySetResult(true);
        }

        /// <summary>
        /// Same pattern as device errors, with the parser message and the raw XML in the error
        /// text.
        /// </summary>
        private void _vsxFactory_InvalidVsxDataReceived(string errorMessage, string xmlData, ushort packageId)
        {
            if (_taskCompletionList.Count == 0)
            {
                return;
            }

            var id = packageId == 0 ? _taskCompletionList.Keys.First() : packageId;
            if (!_taskCompletionList.TryRemove(id, out var vsxSensorEvent))
            {
                // Global error
                return;
            }

            vsxSensorEvent.Succ = false;
            vsxSensorEvent.Error = new Error { Id = ErrorId.HandlingNotValidDevice, Message = "Invalid device data received: " + errorMessage + ": " + xmlData };
            vsxSensorEvent.TaskCompletionSource.TrySetResult(true);
        }

        /// <summary>
        /// Completes any pending entry type with success; SendSessionKeepAlive waits on this.
        /// </summary>
        private void _vsxFactory_EchoReceived(ushort packageId)
        {
            if (_taskCompletionList.Count == 0)
            {
                return;
            }

            var iId = packageId == 0 ? _taskCompletionList.Keys.First() : packageId;
            if (!_taskCompletionList.TryRemove(iId, out var vsxSensorEvent))
            {
                // Global error, no waiting thread to handle
                return;
            }

            vsxSensorEvent.Succ = true;
            vsxSensorEvent.Error = new Error();
            vsxSensorEvent.TaskCompletionSource.TrySetResult(true);
        }

        /// <summary>
        /// Only forwards the event with the current address; pending requests are left to time out.
        /// </summary>
        private void _vsxFactory_DisconnectReceived(DisconnectEvent disconnectEvent, string errorMessage)
        {
            // call Disconnect Event
            OnDisconnect?.Invoke(CurrentIpAddress, disconnectEvent, errorMessage);
        }

        /// <summary>
        ///     Queries the device for update and sends a firmware update to the device.
        /// </summary>
        /// <param name="filename">The corresponding .up3 firmware file for the device.</param>
        /// <returns>A <see cref="Task{T}" /> with whether the firmware update was sent successfully and an <see cref="IError" />.</returns>
        // The VSX Firmware update for V4 product, including the
        // ReTerminal variants is now a multi step update.
        // - First use the standard V4 protocol to determine if a special HTTP service
        //   is supported by the connect Sensor Manager and if one or two
        //   reTerminal boxes are connected to the Sensor.
        // - Any reTerminalw was connected, it is used to update
        //   the GDD220 or second TFT attached  the GDD200. This requires the
        //   GDD200 to restart two time, to flash its firmware and run on
        //   it while flashing the ReTerminal and also required a timeout in
        //   Passenger Counting communication to prevent the jumping of the counter.
        //   While the Firmware for Sensor and GDD200 is transfered to the GDD230, the
        //   Sensor will auto detect this and transfer the firmware to the GDD200.
        // - If there is no reTerminal connected or the Sensor does not
        //   all the HTTP update, the old pre V4 style firmware update is executed.
        public async Task<(bool check, IError error)> SendFirmware(string filename, bool quitAfterFileSent = false)
        {
            // The first progress state is written before any device traffic.
            _firmwareStateChannel.Writer.TryWrite(new FirmwareState(0, "Checking device"));

            var (featureTaskCompleted, _, featureList, featureError) = await GetFeatureList().ConfigureAwait(false);
            if (!featureTaskCompleted)
            {
                // The feature request's own error is replaced by a generic DeviceHasFailed
                // message.
                return (false, new Error { Id = ErrorId.DeviceHasFailed, Message = "Error receiving data from device. No feature list received." });
            }

            var keyBase64 = string.Empty;
            // A null feature value makes keyBase64 null, which leads to the status-message path
            // below.
            if (featureList.Contains(Vsx.Features.SecureFirmwareUpdate))
            {
                keyBase64 = featureList[Vsx.Features.SecureFirmwareUpdate]?.ToString();
            }

            if (keyBase64 == "WWWWW")
            {
                // New firmware format (whole bundle)
                return await SendFirmwareWithRescue(filename, quitAfterFileSent);
            }

            // Old firmware format - single file type
            var (check, error) = await SendFirmwareWithoutRescue(filename);
            return (check, error);
        }

        /// <summary>
        /// Uploads the bundle on the firmware slot when the device lists one, otherwise on slot 0.
        /// It then waits for the device to drop the command connection, polls the device's HTTP
        /// status until it stops answering, and searches by UDP until the same MAC address
        /// reappears. Progress goes to the firmware channel, and each phase is bounded by
        /// maxBootTimeS seconds.
        /// </summary>
        private async Task<(bool check, IError error)> SendFirmwareWithRescue(string filename, bool quitAfterFileSent = false)
        {
            // 1) Connect with port 50010 to sensor to update file
            var connectionIndex = DefaultConnId;

            // Saved before the update so that the rebooted device can be recognized at the same
            // address.
            var currentMacAddress = _vsxFactory.CurrentDeviceInformation.MacAddress;

            if (_vsxFactory.CurrentDeviceInformation.DeviceConnectionsList.ContainsKey(DeviceConnection.Id.Firmware))
            {
                // HTTP Rescue port 50010 supported. Connect to use for firmware update.
                var (firwwareConnRes, firmwareConnError) = _vsxFactory.ConnectEthernetDevice(DeviceConnection.Id.Firmware, FirmwareConnId, 1000);
                if (!firwwareConnRes)
                {
                    return (firwwareConnRes, firmwareConnError);
                }

                connectionIndex = FirmwareConnId;
            }

            // 2) Start file update.
            var maxBootTimeS = 180;

            // Reset before the status handler is bound, so a failure from an earlier run cannot
            // end this wait early.
            _updateFileCheck = (true, string.Empty);

            // Bind and unbind events, those event handler are not needed for the firmware update.
            _vsxFactory.XmlStatusDataReceived += _vsxFactory_XmlStatusDataReceived;
            _vsxFactory.DisconnectReceived -= _vsxFactory_DisconnectReceived;

            _firmwareStateChannel.Writer.TryWrite(new FirmwareState(0, "Sending firmware file..."));
            await Task.Run(() => _vsxFactory.SendFirmwareupdate(filename, connectionIndex)).ConfigureAwait(false);
            int counter;
            // Polls once per second. It stops after 180 rounds, when slot 0 reports disconnected
            // (the expected reboot), or when the status handler flagged an error.
            for (counter = 0; (counter < maxBootTimeS) && Connected && _updateFileCheck.check; counter++)
            {
                // Blocks the current thread for each second of polling.
                Task.Delay(1000).Wait();
            }

            _vsxFactory.XmlStatusDataReceived -= _vsxFactory_XmlStatusDataReceived;
            // Restored on every path past this point, including the error returns below.
            _vsxFactory.DisconnectReceived += _vsxFactory_DisconnectReceived;

            if (!_updateFileCheck.check)
            {
                return (false, new Error { Id = ErrorId.FileCopyFailed, Message = _updateFileCheck.message });
            }

            // Counter at the limit means the device was still connected after the full wait, so no
            // reboot was seen.
            if (counter == maxBootTimeS)
            {
                return (false, new Error { Id = ErrorId.FileCopyFailed, Message = $"Device did not restart within {maxBootTimeS} seconds." });
            }

            // Returns once the device has dropped the connection, without waiting for flashing or
            // reboot.
            if (quitAfterFileSent)
            {
                _firmwareStateChannel.Writer.TryWrite(new FirmwareState(0, "Firmware file sent, device will flash file and reboot."));
                return (true, new Error());
            }

            // Progress values rise from 0 while sending to 3 when finished, following the phases
            // below.
            _firmwareStateChannel.Writer.TryWrite(new FirmwareState(1, "Firmware file sent, waiting for device to flash file."));

            // 3) Wait for device to restart
            Task.Delay(10000).Wait();

            // - Devices with reterminal(s) need more time until HTTP client is running
            try
            {
                var file = new FileInfo(filename).Length;
                // Files over 10000 bytes extend every later wait from 180 to 300 seconds.
                if (file > 10000)
                {
                    // Worst case scenario
                    maxBootTimeS += 120;
                }
            }
            catch (Exception e)
            {
                return (false, new Error { Id = ErrorId.FailedToReadFile, Message = "Error processing file size: " + e.Message + "." });
            }

            // A client of another type yields null and ends the update with FileCopyFailed.
            var client = ClientFactory.CreateHttpClient() as VsxHttpClient;
            if (client == null)
            {
                return (false, new Error { Id = ErrorId.FileCopyFailed, Message = "Client is no HTTP client." });
            }

            (var result, FirmwareState msg, string info) = (false, new FirmwareState(0, string.Empty, 0, 0), string.Empty);

            //  Connect to device and poll for status messages (RestAPI)
            var limitI = maxBootTimeS;
            // Phase one: poll the device's HTTP status once per second until it returns a message,
            // then forward a fixed "Flashing" state followed by that message.
            for (var i = 0; i < limitI; i++)
            {
                Task.Delay(1000).Wait();
                (result, msg, info) = client.GetHttpMessage(CurrentIpAddress);
                if (result && (msg != null))
                {
                    // If client is available, inform that flashing started
                    _firmwareStateChannel.Writer.TryWrite(new FirmwareState(1, "Flashing file...", 0, 1));
                    _firmwareStateChannel.Writer.TryWrite(msg);
                    break;
                }
            }

            // False here means the HTTP service never answered within the limit.
            if (!result)
            {
                return (false, new Error { Id = ErrorId.FileCopyFailed, Message = $"HTTP client did not start within {maxBootTimeS} seconds." });
            }

            // Phase two: keep forwarding status messages each second; the loop ends only when
            // GetHttpMessage reports false, which is taken as flashing finished.
            while (result)
            {
                Task.Delay(1000).Wait();
                (result, msg, info) = client.GetHttpMessage(CurrentIpAddress);
                if (result && (msg != null))
                {
                    _firmwareStateChannel.Writer.TryWrite(msg);
                }
            }

            _firmwareStateChannel.Writer.TryWrite(new FirmwareState(2, "Flashing file finished, rebooting device...", 0, 1));

            // (GDD200) could prepare or flash GDD380/GDD235 (up to 60s)
            Task.Delay(10000).Wait();

            var connRes = false;
            // Phase three: search by UDP once per second until a device at the address answers
            // with the saved MAC; another device answering at that address does not count.
            for (int i = 0; i < maxBootTimeS; i++)
            {
                Task.Delay(1000).Wait();
                var (deviceFound, udpDevice, _) = await VsxProtocolFactory.GetSingleUdpDevice(CurrentIpAddress);
                if (deviceFound)
                {
                    if (udpDevice?.MacAddress == currentMacAddress)
                    {
                        connRes = true;
                        break;
                    }
                }
            }

            if (!connRes)
            {
                return (false, new Error { Id = ErrorId.FileCopyFailed, Message = $"Device did not reboot within {maxBootTimeS} seconds." });
            }

            // Only reached after the same device was found again.
            _firmwareStateChannel.Writer.TryWrite(new FirmwareState(3, "Firmware update finished.", 0, 2));

            return (true, new Error());
        }

        /// <summary>
        /// Handler used only during the bundle upload. An Error log level on the root element
        /// stores its text and stops the upload's wait loop.
        /// </summary>
        private void _vsxFactory_XmlStatusDataReceived(string xmlMessage)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlMessage);
            // FirstChild can be an XML declaration, which is not an XmlElement; such messages are
            // ignored.
            var root = doc.FirstChild as XmlElement;
            if (root == null)
            {
                return;
            }

            if (root.Attributes[Vsx.Attributes.LogLevel.ToString()]?.Value == Vsx.LogMessageTypes.Error.ToString())
            {
                _updateFileCheck = (false, root.InnerText);
            }
        }

        /// <summary>
        /// Uploads on the firmware slot if the device lists one. It raises the keep-alive time to
        /// 300 for the duration and then loops over status messages, each awaited for up to 5
        /// minutes, forwarding them to the channel. It ends on an overall UPDATE_ALL message with
        /// state OK or ERROR, or on a wait with no message.
        /// </summary>
        private async Task<(bool check, Error error)> SendFirmwareWithoutRescue(string filename)
        {
            // 1) Connect with port 50010 to sensor to update file
            var connectionIndex = DefaultConnId;
            if (_vsxFactory.CurrentDeviceInformation.DeviceConnectionsList.ContainsKey(DeviceConnection.Id.Firmware))
            {
                // HTTP Rescue port 50010 supported. Connect to use for firmware update.
                var (firwwareConnRes, firmwareConnError) = _vsxFactory.ConnectEthernetDevice(DeviceConnection.Id.Firmware, FirmwareConnId, 1000);
                if (!firwwareConnRes)
                {
                    return (firwwareConnRes, firmwareConnError);
                }

                connectionIndex = FirmwareConnId;
            }

            // Both handlers feed _statusDataTcs; they are removed again after the loop.
            _vsxFactory.XmlStatusDataReceived += _vsxFactory_FwWithoutRescueStatusDataReceived;
            _vsxFactory.InvalidVsxDataReceived += _vsxFactory_InvalidFwVsxDataReceived;

            // 2) Start file update.
            var keepAliveTime = _vsxFactory.GetKeepAliveTime(connectionIndex);
            _vsxFactory.SetKeepAliveTime(300, connectionIndex);
            _vsxFactory.SendFirmwareupdate(filename, connectionIndex);

            // Wait for completion or error
            FirmwareStatusMessage statusMessage = null;
            do
            {
                // A fresh completion source for each message, which the handlers complete with the
                // raw XML.
                _statusDataTcs = new TaskCompletionSource<string>();
                // 300000 ms is a five-minute window for each message; if it passes, the loop ends
                // with the last parsed message.
                await Task.WhenAny(_statusDataTcs.Task, Task.Delay(300000)).ConfigureAwait(false);
                if (!_statusDataTcs.Task.IsCompleted)
                {
                    // Timeout
                    break;
                }

                // Process incoming message
                try
                {
                    var doc = new XmlDocument();
                    doc.LoadXml(_statusDataTcs.Task.Result);
                    if (doc.FirstChild is XmlElement firstChildElement)
                    {
                        // An unknown Type or State value makes Enum.Parse throw. The catch appends
                        // the message and the loop keeps the previously parsed status.
                        statusMessage = new FirmwareStatusMessage(
                            (FirmwareStatusMessage.Types)Enum.Parse(typeof(FirmwareStatusMessage.Types), firstChildElement.GetAttribute(nameof(FirmwareStatusMessage.Attributes.Type))),
                            firstChildElement.GetAttribute(FirmwareStatusMessage.Attributes.Device.ToString()),
                            firstChildElement.GetAttribute(FirmwareStatusMessage.Attributes.Product.ToString()),
                            firstChildElement.GetAttribute(FirmwareStatusMessage.Attributes.Version.ToString()),
                            firstChildElement.GetAttribute(FirmwareStatusMessage.Attributes.Category.ToString()),
                            firstChildElement.InnerText,
                            (FirmwareStatusMessage.State)Enum.Parse(typeof(FirmwareStatusMessage.State), firstChildElement.GetAttribute(nameof(FirmwareStatusMessage.Attributes.State)))
                        );
                        // Overall messages are shown as plain text; per-device messages are
                        // prefixed with the device name.
                        _firmwareStateChannel.Writer.TryWrite(new FirmwareState((int)statusMessage.CurrentState, statusMessage.Type == FirmwareStatusMessage.Types.UPDATE_ALL ? firstChildElement.InnerText : statusMessage.Device + ": " + firstChildElement.InnerText));
                    }
                }
                catch (Exception e)
                {
                    _firmwareUpdateError.Message += e.Message;
                }
            } while (statusMessage is not { Type: FirmwareStatusMessage.Types.UPDATE_ALL, CurrentState: FirmwareStatusMessage.State.ERROR or FirmwareStatusMessage.State.OK });

            _vsxFactory.XmlStatusDataReceived -= _vsxFactory_FwWithoutRescueStatusDataReceived;
            _vsxFactory.InvalidVsxDataReceived -= _vsxFactory_InvalidFwVsxDataReceived;

            _vsxFactory.SetKeepAliveTime(keepAliveTime, connectionIndex);

            // Slot 2 is disconnected whichever slot was used for the upload.
            _vsxFactory.Disconnect(FirmwareConnId);

            if (statusMessage?.CurrentState == FirmwareStatusMessage.State.OK)
            {
                // Success still returns the shared error object, which may carry messages appended
                // during parsing.
                return (true, _firmwareUpdateError);
            }

            _firmwareUpdateError.Id = ErrorId.HandlingNotValidDevice;
            return (false, _firmwareUpdateError);
        }

        /// <summary>
        /// Shared between SendFirmwareWithoutRescue's loop and its two handlers; null until the
        /// first update starts.
        /// </summary>
        private TaskCompletionSource<string> _statusDataTcs;

        /// <summary>
        /// Marks the shared error and passes the raw XML on to the loop, which still tries to parse
        /// it.
        /// </summary>
        private void _vsxFactory_InvalidFwVsxDataReceived(string errorMessage, string xmlData, ushort packageId)
        {
            _firmwareUpdateError.Id = ErrorId.HandlingNotValidDevice;
            _firmwareUpdateError.Message += errorMessage;
            _statusDataTcs?.TrySetResult(xmlData);
        }

        private void _vsxFactory_FwWithoutRescueStatusDataReceived(string xmlMessage)
        {
            _statusDataTcs?.TrySetResult(xmlMessage);
        }

        /// <summary>
        ///     Checks the user name regex.
        /// </summary>
        /// <param name="username">The username to check.</param>
        private bool CheckUserName(string username)
        {
            // Regex.IsMatch throws ArgumentNullException for a null name.
            return _userNameRegex.IsMatch(username);
        }

        /// <summary>
        ///     Checks the user and device password regex and encodes it to Base64
        /// </summary>
        /// <param name="passwordToEncode">The password to check and encode</param>
        private (bool success, string message) CheckAndCodeBase64Password(string passwordToEncode)
        {
            // An empty password counts as valid and is returned unencoded.
            if (passwordToEncode == string.Empty)
            {
                return (true, passwordToEncode);
            }

            if (!_passwordRegex.IsMatch(passwordToEncode))
            {
                return (false, string.Empty);
            }

            // The regex admits only printable ASCII, so ASCII encoding loses nothing. Example:
            // "abc" becomes "YWJj".
            string codedPassword = Convert.ToBase64String(Encoding.ASCII.GetBytes(passwordToEncode));
            return (true, codedPassword);
        }

        /// <summary>
        ///     Adds the XML special chars escape characters
        /// </summary>
        /// <param name="inputString">The string to escape</param>
        private string CreateXmlString(string inputString)
        {
            // Replaces <, >, &, " and ' with XML entities, for example "a<b" becomes "a&lt;b"; a
            // null result becomes an empty string.
            return SecurityElement.Escape(inputString) ?? string.Empty;
        }

        /// <summary>
        /// Ids run 16, 17 and so on up to 65535, then wrap to 16. Zero is skipped because every
        /// reply handler treats id 0 as "take the first pending request".
        /// </summary>
        private ushort NextPackageId
        {
            get
            {
                _nextPackageId++;
                if (_nextPackageId == 0)
                {
                    // Overflow, skip 0 as it is invalid
                    _nextPackageId = 16;
                }

                return _nextPackageId;
            }
        }

        /// <summary>
        /// Closes all connections if any are open, then unbinds the reply handlers bound in the
        /// constructor.
        /// </summary>
        public void Dispose()
        {
            if (_vsxFactory.Connected())
            {
                _vsxFactory.DisconnectAll();
            }

            // Unbind events of generic VSX protocol driver.
            _vsxFactory.GetAllDataReceived -= _vsxFactory_GetAllDataReceived;
            _vsxFactory.GetSingleDataReceived -= _vsxFactory_GetSingleOrConfigDataReceived;
            _vsxFactory.AcceptDataReceived -= _vsxFactory_AcceptOrSaveDataReplyReceived;
            _vsxFactory.GetNetworkReceived -= _vsxFactory_GetNetworkReceived;
            _vsxFactory.VersionReceived -= _vsxFactory_VersionReceived;
            _vsxFactory.TestSystemDataReceived -= _vsxFactory_TestSystemDataReceived;
            _vsxFactory.SaveDataOnHddReceived -= _vsxFactory_AcceptOrSaveDataReplyReceived;
            _vsxFactory.SaveDataOnSensorReceived -= _vsxFactory_AcceptOrSaveDataReplyReceived;
            _vsxFactory.DisconnectReceived -= _vsxFactory_DisconnectReceived;
            _vsxFactory.DeviceStatusDataReceived -= _vsxFactory_DeviceStatusDataReceived;
            _vsxFactory.SessionDataReceived -= _vsxFactory_SessionDataReceived;
            _vsxFactory.GetConfigDataReceived -= _vsxFactory_GetSingleOrConfigDataReceived;
            _vsxFactory.ErrorReceived -= _vsxFactory_ErrorReceived;
            _vsxFactory.InvalidVsxDataReceived -= _vsxFactory_InvalidVsxDataReceived;
            _vsxFactory.EchoReceived -= _vsxFactory_EchoReceived;
        }
    }
}
