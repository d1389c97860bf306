using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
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
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Device;
using LORVINOR.VsxProtocolDriver.SensorEvents;
using LORVINOR.VsxProtocolDriver.Types;
using LORVINOR.VsxProtocolDriver.VsxFactory;

using DisconnectEvent = LORVINOR.VsxProtocolDriver.Types.DisconnectEvent;
using IError = LORVINOR.VsxProtocolDriver.Types.IError;
using IFirmwareState = LORVINOR.VsxProtocolDriver.Types.IFirmwareState;
using IItemTuple = LORVINOR.VsxProtocolDriver.Types.IItemTuple;
using IParameter = LORVINOR.VsxProtocolDriver.Types.IParameter;
using IStatusItem = LORVINOR.VsxProtocolDriver.Types.IStatusItem;
using IVsxDeviceInformation = LORVINOR.VsxProtocolDriver.Types.IVsxDeviceInformation;
using IVsxDynamicContainer = LORVINOR.VsxProtocolDriver.Types.IVsxDynamicContainer;
using IVsxLogData = LORVINOR.VsxProtocolDriver.Types.IVsxLogData;
using IVsxSessionData = LORVINOR.VsxProtocolDriver.Types.IVsxSessionData;
using Strategy = LORVINOR.VsxProtocolDriver.Types.Strategy;
using Vsx = LORVINOR.VsxProtocolDriver.Types.Vsx;
using WaitingType = LORVINOR.VsxProtocolDriver.Types.WaitingType;


namespace LORVINOR.VsxProtocolDriver;

/// <summary>
/// Implements the communication with a VSX device
/// </summary> 
/// <example>
/// For examples refer to <seealso cref="IVsxProtocolDriver"/>
/// </example>
internal class VsxProtocolDriverImpl : IVsxProtocolDriver, IDisposable
{
    /// <summary>
    /// Initializes a new instance of the <see cref="VsxProtocolDriverImpl" /> class.
    /// </summary>
    /// <param name="connectionType">Initial connection type.</param>
    internal VsxProtocolDriverImpl(ConnectionType connectionType)
    {
        // Everything the device sends back arrives through these factory events; each handler
        // completes the pending request whose package id matches the reply.
        _currentConnectionType = connectionType;

        //register events from factory which are important for the driver     
        _vsxFactory.GetAllDataReceived += _vsxFactory_GetAllDataReceived;
        // Single-parameter and config replies share one handler, which forwards them to the
        // get-all handler with the GetSingle modifier.
        _vsxFactory.GetSingleDataReceived += _vsxFactory_GetSingleOrConfigDataReceived;
        _vsxFactory.GetConfigDataReceived += _vsxFactory_GetSingleOrConfigDataReceived;
        // Accept, save-on-disk and save-on-sensor replies carry no payload, so one handler only
        // marks the pending request as successful.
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
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VsxProtocolDriverImpl" /> class.
    /// </summary>
    /// <param name="ipAddress">The ip address.</param>
    /// <param name="port">The port.</param>
    /// <returns>A new <see cref="VsxProtocolDriverImpl"/> instance per TCP/IP configuration.</returns>
    internal static VsxProtocolDriverImpl InitTcpDevice(string ipAddress, int port)
    {
        // TCP instances use the shorter default timeout; serial instances get
        // DefaultSerialTimeoutMs instead.
        return new VsxProtocolDriverImpl(ConnectionType.TcpIp)
        {
            CurrentIpAddress = ipAddress, _port = port, WaitTimeout = DefaultTimeoutMs
        };
    }

    /// <summary>
    /// Converts the serial connection type into the device connection type.
    /// </summary>
    /// <param name="connectionType">Type of the serial connection.</param>
    /// <returns>The matching device connection type.</returns>
    private static DeviceConnection.Type ConvertConnectionType(SerialConnectionType connectionType)
    {
        // Any value not listed below falls back to TTL mode.
        DeviceConnection.Type type = DeviceConnection.Type.SerialTtlMode;
        switch (connectionType)
        {
            case SerialConnectionType.Rs232:
                type = DeviceConnection.Type.SerialRs232Mode;
                break;
            case SerialConnectionType.Rs485:
                type = DeviceConnection.Type.SerialRs485Mode;
                break;
            case SerialConnectionType.Usb:
                type = DeviceConnection.Type.SerialUsbMode;
                break;
            case SerialConnectionType.IoLink:
                type = DeviceConnection.Type.SerialIoLinkMode;
                break;
            case SerialConnectionType.Ttl:
                type = DeviceConnection.Type.SerialTtlMode;
                break;
            case SerialConnectionType.Bluetooth:
                type = DeviceConnection.Type.SerialBluetoothMode;
                break;
        }

        return type;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VsxProtocolDriverImpl" /> class.
    /// </summary>
    /// <param name="serialPort">The serial port.</param>
    /// <param name="baudrate">The baudrate.</param>
    /// <param name="sensorType">Type of the sensor.</param>
    /// <param name="connectionType">Type of the connection.</param>
    /// <returns>A new <see cref="VsxProtocolDriverImpl"/> instance per serial configuration.</returns>
    internal static VsxProtocolDriverImpl InitSerialDevice(string serialPort, int baudrate, string sensorType,
        SerialConnectionType connectionType)
    {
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
    /// Gets or sets the timeout for network communications.
    /// </summary>
    /// <value>
    /// The wait timeout in milliseconds.
    /// </value>
    public int WaitTimeout { get; set; } = DefaultTimeoutMs;

    /// <summary>
    /// Connects to a device with a given IP address and starts the default protocol drivers
    /// (SRTM - Synchronous Request Time Management and
    /// Keep-Alive service). It connects to the default port 50005 and to the TCP layer only. 
    /// </summary>
    /// <returns>
    /// A task bool: indicating whether the function was processed successfully or not. 
    /// </returns>
    /// <remarks>
    /// This is needed to be called before any other functionality can be processed.
    /// </remarks>
    public async Task<(bool Success, IError Error)> Connect(int timeout = 1000)
    {
        // TCP path: try UDP discovery first and open every advertised connection; if nothing gets
        // connected, fall back to a plain SRTM connection on the configured port.
        if (_currentConnectionType == ConnectionType.TcpIp)
        {
            // Only a literal IP address is accepted here; host names are rejected before any
            // network traffic.
            if (!IPAddress.TryParse(CurrentIpAddress, out _))
            {
                return (false,
                    new Error { Id = ErrorId.InvalidInput, Message = "IP " + CurrentIpAddress + " is invalid." });
            }

            var tupleSingleDevice = await VsxProtocolFactory.GetSingleUdpDevice(CurrentIpAddress);
            if (tupleSingleDevice.Item1)
            {
                // Discovery can succeed with an object of another type, so the reply is checked
                // before its connection list is used.
                if (tupleSingleDevice.Item2 is not Device singleDevice)
                {
                    return (false,
                        new Error { Id = ErrorId.UnexpectedAnswerFromDevice, Message = "Invalid device found." });
                }

                // The discovery reply's address is overwritten with the address the caller asked
                // for, and later connects use this address.
                singleDevice.IpAddress = CurrentIpAddress;

                // Only the AB and result connections are opened here; the firmware connection is
                // opened later, on demand, by the firmware update code.
                foreach (var connection in singleDevice.DeviceConnectionsList)
                {
                    int connectionId;
                    switch (connection.Key)
                    {
                        case DeviceConnection.Id.AbMode:
                            connectionId = DefaultConnId;
                            break;
                        case DeviceConnection.Id.ResultMode:
                            connectionId = ResultConnId;
                            break;
                        case DeviceConnection.Id.FirmwareMode:
                            continue;
                        default:
                            continue;
                    }

                    // A connection id that is already open is left as it is, so calling Connect
                    // twice does not reconnect.
                    if (_vsxFactory.Connected(connectionId))
                    {
                        continue;
                    }

                    //connect to the device
                    var connectTuple = await Task.Run(() =>
                        _vsxFactory.ConnectEthernetDevice(singleDevice, connection.Key,
                            connectionId, timeout)).ConfigureAwait(false);
                    if (!connectTuple.Success)
                    {
                        return (connectTuple.Success, connectTuple.Error);
                    }
                }
            }

            // If discovery opened at least one connection, the method returns here without loading
            // the parameter list.
            if (_vsxFactory.Connected())
            {
                return (true, new Error());
            }

            // Fallback when discovery found nothing: connect straight to SRTM mode on _port.
            var tupleConnect = await Task.Run(() =>
                _vsxFactory.ConnectEthernetDevice(CurrentIpAddress, _port, string.Empty, DeviceConnection.Type.SrtmMode,
                    DefaultConnId, timeout)).ConfigureAwait(false);
            if (!tupleConnect.Success)
            {
                return (tupleConnect.Success, tupleConnect.Error);
            }

            // The full parameter list is fetched as a first request; a connection whose device
            // does not answer it counts as failed.
            var tupleParameters = await GetParameterList();
            if (!tupleParameters.Success)
            {
                return (false, tupleParameters.Error);
            }
        }
        else if (_currentConnectionType == ConnectionType.Serial)
        {
            // Both values are set by InitSerialDevice; without them the serial connect cannot be
            // made.
            if (_serialPort == null || _sensorType == null)
            {
                return (false, new Error { Id = ErrorId.SerialPortNotSet, Message = "Serial port or sensor type not set" });
            }

            var connectTuple = await Task.Run(() =>
                _vsxFactory.ConnectSerialDevice(_serialConnectionType, _serialPort, _sensorType, _baudrate, "0", 0)).ConfigureAwait(false);
            if (!connectTuple.Success)
            {
                return (connectTuple.Success, connectTuple.Error);
            }

            var tupleParameters = await GetParameterList();
            if (!tupleParameters.Success)
            {
                return (false, tupleParameters.Error);
            }
        }

        // Success depends on whether any connection is open, not only on the steps above.
        return (_vsxFactory.Connected(), new Error());
    }

    /// <summary>
    /// Connects to a device with a given IP address and starts the default protocol drivers
    /// (SRTM - Synchronous Request Time Management and
    /// Keep-Alive service). It connects to the default port 50005 and to the TCP layer only. When connection is
    /// established, it also performs a login with the given username and password.
    /// </summary>
    /// <param name="username">The username.</param>
    /// <param name="password">The password.</param>
    /// <returns>
    /// A task which tells whether the connection was established and the login was performed successfully or not.
    /// </returns>
    /// <remarks>
    /// This is needed to be called before any other functionality can be processed or the
    /// <see cref="ConnectAndLogin"/> methods needed for requesting functions. Changing the IP address will 
    /// need new connection and login.
    /// </remarks>
    public async Task<(bool Success, IError Error)> ConnectAndLogin(string username, string password, int timeout = 1000)
    {
        // Login is tried only after the connection is up.
        var tupleConnect = await Connect(timeout);
        if (!tupleConnect.Success)
        {
            return tupleConnect;
        }

        return await Login(username, password);
    }

    /// <summary>
    /// Disconnects this driver from the device.
    /// </summary>
    /// <remarks>
    /// If this driver was not connected before this call, it will do nothing.
    /// </remarks>
    public async Task<(bool Success, IError Error)> Disconnect()
    {
        // DisconnectAll runs on the thread pool so a slow socket close does not block the caller;
        // this method always reports success.
        await Task.Run(() =>
        {
            _vsxFactory.DisconnectAll();
        }).ConfigureAwait(false);
        return (true, new Error());
    }

    /// <summary>
    /// Reconnects the tcp device to a given IP address and connects again.
    /// </summary>
    /// <param name="ipAddress">IPAdress to set.</param>
    /// <param name="port">The new port where SRTM mode is running.</param>
    /// <returns>
    /// A task with an error tell whether the function was processed successfully or not.
    /// </returns>
    public async Task<(bool Success, IError Error)> ReConnectTcpDevice(string ipAddress, int port = 50005)
    {
        var tuple = await Disconnect();
        if (!tuple.Success)
        {
            return tuple;
        }

        // The new address and port are stored only after the old connections are closed, so the
        // disconnect still uses the old values.
        CurrentIpAddress = ipAddress;
        _port = port;

        return await Connect();
    }

    /// <summary>
    /// Reconnects the tcp device to a given IP address and connects again.
    /// After connection, it performs a login with the given username and password.
    /// </summary> 
    /// <param name="ipAddress">IPAdress to set.</param>
    /// <param name="username">The username to log in after reconnecting</param>
    /// <param name="password">The password to log in after reconnecting</param>
    /// <param name="port">The port.</param>
    /// <returns>
    /// A task with an error tell whether the function was processed successfully or not.
    /// </returns>
    public async Task<(bool Success, IError Error)> ReConnectAndLoginTcpDevice(string ipAddress, string username,
        string password, int port = 50005)
    {
        var tuple = await Disconnect();
        if (!tuple.Success)
        {
            return tuple;
        }

        CurrentIpAddress = ipAddress;
        _port = port;

        return await ConnectAndLogin(username, password);
    }

    /// <summary>
    /// Reconnects the serial device to a given serial port and connects again.
    /// </summary>
    /// <param name="serialPort">The new port.</param>
    /// <param name="baudrate">The new baudrate.</param>
    /// <param name="connectionType">The connection type.</param>
    /// <returns>
    /// A task with an error tell whether the function was processed successfully or not.
    /// </returns>
    public async Task<(bool Success, IError Error)> ReConnectSerialDevice(string serialPort, int baudrate,
        SerialConnectionType connectionType)
    {
        var tuple = await Disconnect();
        if (!tuple.Success)
        {
            return tuple;
        }

        // The sensor type is not changed here; the value from InitSerialDevice is kept.
        _serialConnectionType = ConvertConnectionType(connectionType);
        _serialPort = serialPort;
        _baudrate = baudrate;

        return await Connect();
    }

    /// <summary>
    /// Gets the device information from the connected device.
    /// </summary>
    /// <returns>Details on the device which was connected to.</returns>
    public async Task<(
        bool Success,
        IVsxDeviceInformation DeviceInformation,
        IError Error)>
        GetDeviceInformation()
    {
        // Request pattern used throughout: register the completion object under a fresh package id
        // before sending, so a reply that arrives at once still finds it; then wait with
        // AwaitAndCheckTcsPackage.
        TcsGetNetworkData getNetworkDataTcs = new TcsGetNetworkData();
        var nextPackageId = NextPackageId;
        _taskCompletionList.AddOrUpdate(nextPackageId, getNetworkDataTcs,
            (_, _) => getNetworkDataTcs);
        _vsxFactory.GetNetworkSettings(nextPackageId, DefaultConnId);
        var tupleAwait = await AwaitAndCheckTcsPackage(getNetworkDataTcs, nextPackageId, "device information");
        // The device information comes from the factory's cached state, not from the completion
        // object, and is returned even when the wait failed.
        return (tupleAwait.Success, _vsxFactory.CurrentDeviceInformation, tupleAwait.Error);
    }

    /// <summary>
    /// Gets information about the features of the device.
    /// </summary>
    /// <returns>A list of features.</returns>    
    public async Task<(
        bool Success,
        float XmlVersion,
        Hashtable FeatureList,
        IError Error)>
        GetFeatureList()
    {
        TcsGetFeatureList getFeatureListTcs = new TcsGetFeatureList();
        var nextPackageId = NextPackageId;
        _taskCompletionList.AddOrUpdate(nextPackageId, getFeatureListTcs,
            (_, _) => getFeatureListTcs);
        _vsxFactory.GetSensorVersion(nextPackageId, DefaultConnId);

        var tupleAwait = await AwaitAndCheckTcsPackage(getFeatureListTcs, nextPackageId, "feature list");
        // A missing feature list is replaced by an empty table, so callers can call Contains
        // without a null check.
        return (tupleAwait.Success, getFeatureListTcs.XmlVersion, getFeatureListTcs.FeatureList ??= new Hashtable(), tupleAwait.Error);
    }

    /// <summary>
    /// Retrieves the parameter list from the connected device.
    /// </summary>
    /// <returns>The list of available parameters from the connected device.</returns>
    /// <remarks>
    /// This will ask for the current parameter settings at the device.
    /// </remarks>
    public async Task<(
        bool Success,
        List<IParameter> ParametersList,
        IError Error)>
        GetParameterList()
    {
        // GetAll is the only modifier the reply must match for this call to succeed.
        var parameterData = await GetParameterSet(Vsx.Modifiers.GetAll);
        return (parameterData.Success, parameterData.ParametersList, parameterData.Error);
    }

    /// <summary>
    /// Gets a single parameter value from the connected device.
    /// </summary>
    /// <param name="parameter">The parameter of interest.</param>
    /// <returns>The current value of the parameter.</returns>
    public async Task<(bool Success, object VectorValue, IError Error)> GetSingleParameterValue(IParameter parameter)
    {
        if (parameter == null)
        {
            // On failure the value slot holds 0, not null.
            return (false, 0, new Error { Id = ErrorId.ErrorParsingXmlData, Message = "Parameter is NULL" });
        }
        return await GetSingleParameterValue(parameter.SettingsVersion, parameter.ConfigVersion, parameter.ConfigId, parameter.ParameterId).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets a single parameter value from the connected device.
    /// </summary>
    /// <param name="settingsVersion">Version of the settings.</param>
    /// <param name="configVersion">Version of the configuration.</param>
    /// <param name="configId">Configuration ID.</param>
    /// <param name="parameterId">Parameter ID.</param> 
    /// <returns>The current value of the desired parameter.</returns>
    public async Task<(bool Success, object VectorValue, IError Error)> GetSingleParameterValue(ushort settingsVersion,
        ushort configVersion, string configId, string parameterId)
    {
        TcsParameterDataReceived getSingleDataTcs = new TcsParameterDataReceived();
        var nextPackageId = NextPackageId;
        _taskCompletionList.AddOrUpdate(nextPackageId, getSingleDataTcs,
            (_, _) => getSingleDataTcs);

        var ret = _vsxFactory.GetSpecificSingleParameter(settingsVersion, configVersion, configId, parameterId, string.Empty, nextPackageId, DefaultConnId);
        if (!ret.Success)
        {
            return (false, 0, ret.Error);
        }

        var tupleAwait = await AwaitAndCheckTcsPackage(getSingleDataTcs, nextPackageId, "get parameter");
        if (!tupleAwait.Success)
        {
            return (false, 0, tupleAwait.Error);
        }

        var settingsNode = getSingleDataTcs.ParameterNode;
        object value;
        try
        {
            // The XPath looks for a Vector element with the requested id anywhere in the reply;
            // the id is placed into the expression as it is.
            var node = settingsNode?.SelectSingleNode($"//{Vsx.Elements.Vector}[@{Vsx.Attributes.Id}='{parameterId}']");
            if (node?.Attributes == null)
            {
                // Thrown here so the catch below turns it into an ErrorParsingXmlData result that
                // names the parameter.
                throw new Exception("Parameter " + parameterId + " not found");
            }

            var attrValueType = node.Attributes[Vsx.Attributes.ValueType.ToString()]?.Value;
            var attrValueString = node.Attributes[Vsx.Attributes.VectorValue.ToString()]?.Value;

            // An unknown value type throws and ends in the same parsing error.
            var valueType = Vsx.GetEnumFromStringWithException<Vsx.ValueTypes>(attrValueType);
            var valueString = attrValueString;
            value = SetValueType(valueType, valueString);
            // SetValueType returns null only when the attribute is missing; an empty string is
            // returned as it is and counts as a value.
            if (value == null)
            {
                return (false, null, new Error { Id = ErrorId.UnexpectedAnswerFromDevice, Message = "Not possible to get value" });
            }
        }
        catch (Exception ex)
        {
            return (false, 0,
                new Error
                {
                    Id = ErrorId.ErrorParsingXmlData,
                    Message =
                        $"Error parsing received parameter value version {configVersion} with configId {configId} and parameterId {parameterId}: {ex.Message}"
                });
        }

        return (true, value, new Error());
    }

    /// <summary>
    /// Sets a single parameter value of the connected device.
    /// </summary>
    /// <param name="parameter">The parameter of interest to set the value to.</param>
    /// <param name="value">The new value to set</param> 
    /// <returns>
    /// A list of currently available parameter configurations for the connected device.
    /// </returns>
    public async Task<(bool Success, List<IParameter> ParametersList, IError Error)> SetSingleParameterValue(
        IParameter parameter,
        object value)
    {
        if (parameter == null)
        {
            return (false, null, new Error { Id = ErrorId.ErrorParsingXmlData, Message = "Parameter is NULL" });
        }
        // The value is turned into a string here; null stays null.
        return await SetSingleParameterValue(parameter.SettingsVersion, parameter.ConfigVersion, parameter.ConfigId, parameter.ParameterId, value?.ToString()).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets a single parameter value of the connected device.
    /// </summary>
    /// <param name="settingsVersion">Version of the settings.</param>
    /// <param name="configVersion">Version of the configuration.</param>
    /// <param name="configId">Configuration ID.</param>
    /// <param name="parameterId">Parameter ID.</param> 
    /// <param name="value">The value.</param>
    /// <returns>
    /// A list of currently available parameter configurations for the connected device.
    /// </returns>
    public async Task<(bool Success, List<IParameter> ParametersList, IError Error)> SetSingleParameterValue(
        ushort settingsVersion, ushort configVersion, string configId, string parameterId, object value)
    {
        // Booleans are sent as "1" and "0"; only the exact spellings "true", "True", "false" and
        // "False" are converted, others such as "TRUE" are sent unchanged.
        if (value?.ToString() == "true" || value?.ToString() == "True")
        {
            value = "1";
        }
        if (value?.ToString() == "false" || value?.ToString() == "False")
        {
            value = "0";
        }

        TcsParameterDataReceived setSingleDataTcs = new TcsParameterDataReceived();
        var nextPackageId = NextPackageId;
        _taskCompletionList.AddOrUpdate(nextPackageId, setSingleDataTcs,
            (_, _) => setSingleDataTcs);

        var ret = _vsxFactory.SetSingleData(settingsVersion.ToString(), configVersion.ToString(), configId, parameterId,
            value?.ToString(), nextPackageId, DefaultConnId);
        if (!ret.Success)
        {
            return (false, null, ret.Error);
        }

        var tupleAwait = await AwaitAndCheckTcsPackage(setSingleDataTcs, nextPackageId, "set parameter");
        if (!tupleAwait.Success)
        {
            return (false, null, tupleAwait.Error);
        }

        // The device answers a set with the resulting parameter data, which is parsed into the
        // returned list.
        var parsedParamSet = CreateParameterList(setSingleDataTcs.ParameterNode);
        return (parsedParamSet.Success, parsedParamSet.ParamList, parsedParamSet.Error);
    }

    /// <summary>
    /// Sets a whole set of parameter values of the connected device by a parameter file.
    /// </summary>
    /// <param name="sourceFileName">The path and name of the parameter file.</param>
    /// <returns>A parameter list with the result which was set.</returns>
    public async Task<(bool Success, List<IParameter> ParametersList, IError Error)>
        SetMultipleParameterValues(string sourceFileName)
    {
        // Setting multiple parameters needs VSX major version 4 or later; the version comes from
        // the cached device information.
        if (_vsxFactory.CurrentDeviceInformation.DeviceVsxVersionMajor < 4)
        {
            return (false, null, new Error { Id = ErrorId.FunctionNotSupported, Message = $"Vsx version on device is {_vsxFactory.CurrentDeviceInformation.DeviceVsxVersionMajor}.{_vsxFactory.CurrentDeviceInformation.DeviceVsxVersionMinor} but this feature needs at least version 4." });
        }

        TcsParameterDataReceived setMultipleParameterTcs = new TcsParameterDataReceived();
        var nextPackageId = NextPackageId;
        _taskCompletionList.AddOrUpdate(nextPackageId, setMultipleParameterTcs,
            (_, _) => setMultipleParameterTcs);

        var ret = _vsxFactory.SetMultipleParameters(sourceFileName, nextPackageId, DefaultConnId);
        if (!ret.Success)
        {
            return (false, null, ret.Error);
        }

        var tupleAwait = await AwaitAndCheckTcsPackage(setMultipleParameterTcs, nextPackageId, "set multiple parameter list");
        if (!tupleAwait.Success)
        {
            return (false, null, tupleAwait.Error);
        }

        var parsedParamSet = CreateParameterList(setMultipleParameterTcs.ParameterNode);
        return (parsedParamSet.Success, parsedParamSet.ParamList, parsedParamSet.Error);
    }

    /// <summary>
    /// Sets the network settings of the connected device.
    /// </summary>
    /// <param name="ipAddress">The IP address.</param>
    /// <param name="networkMask">The network mask.</param>
    /// <param name="gateway">The gateway.</param>
    /// <example>The values of <seealso cref="ipAddress"/>, <seealso cref="networkMask"/>, <seealso cref="gateway"/> are e.g. "192.168.100.250", "255.255.255.0" and "192.168.100.1"</example>
    /// <remarks>
    /// New IP address is only possible when the device is powered off or in stand by mode. Also this will restart the device after the change,
    /// when it is connected via TCP/IP. 
    /// </remarks>
    public async Task<(bool Success, IError Error)> SetNetworkSettings(string ipAddress, string networkMask,
        string gateway)
    {
        TcsGetNetworkData setNetworkTcs = new TcsGetNetworkData();
        var nextPackageId = NextPackageId;
        _taskCompletionList.AddOrUpdate(nextPackageId, setNetworkTcs,
            (_, _) => setNetworkTcs);

        // The device may restart after this change, so the reply can be missing and the call then
        // ends by timeout.
        _vsxFactory.SetNetworkSettings(ipAddress, networkMask, gateway, nextPackageId, DefaultConnId);

        var tupleAwait = await AwaitAndCheckTcsPackage(setNetworkTcs, nextPackageId, "set network settings");
        return (tupleAwait.Success, tupleAwait.Error);
    }

    /// <summary>
    /// Sends the firmware file.
    /// </summary>
    /// <param name="filename">File name.</param>
    /// <param name="quitAfterFileSent">If after sending firmware no reset of the device and reconnection should happen.</param>
    /// <remarks>
    /// Only supported for TCP/IP connection. On higher firmware versions of VSX devices, this will immediately send the file to the device,
    /// which will flash the file and reboot after that if flag has set to reset device. This
    /// will also restart the device, so a new connection needs to be made afterwards.
    /// </remarks>
    public async Task<(bool Success, IError Error)> SendFirmware(string filename, bool quitAfterFileSent = false)
    {
        // The first state is written before any request, so a reader of the channel sees progress
        // at once.
        _firmwareStateChannel.Writer.TryWrite(new FirmwareState(
        (int)WaitingType.ConnectingToDevice, "Checking device"));

        var featureList = await GetFeatureList().ConfigureAwait(false);
        if (!featureList.Success)
        {
            return (false,
                new Error { Id = ErrorId.DeviceErrorReceived, Message = "Error receiving data from device. No feature list received." });
        }

        // A missing boot loader entry leaves the string empty and leads to the path without
        // rescue.
        var bootLoaderVersion = string.Empty;
        if (featureList.FeatureList.Contains(Vsx.Features.BootLoaderVersion))
        {
            bootLoaderVersion = featureList.FeatureList[Vsx.Features.BootLoaderVersion]?.ToString();
        }

        // Only this exact boot loader version takes the rescue path; any other value uses the
        // older status-message protocol.
        if (bootLoaderVersion == "WWWWW")
        {
            return await SendFirmwareWithRescue(filename, quitAfterFileSent);
        }

        var tupleNoRescue = await SendFirmwareWithoutRescue(filename);
        return (tupleNoRescue.Success, tupleNoRescue.Error);
    }

    /// <summary>
    /// Uploads the available parameter data from the device and saves it to a file.
    /// </summary>
    /// <param name="destinationFileName">The file name including path to save the parameter to.</param>
    public async Task<(bool Success, IError Error)> DownloadParameterSet(string destinationFileName)
    {
        TcsDataReceived saveJobTcs = new TcsDataReceived();
        var nextPackageId = NextPackageId;
        _taskCompletionList.AddOrUpdate(nextPackageId, saveJobTcs,
            (_, _) => saveJobTcs);

        // This request goes out without a connection id argument.
        _vsxFactory.SaveSettingsToFile(destinationFileName, 4, false, nextPackageId);

        var tupleAwait = await AwaitAndCheckTcsPackage(saveJobTcs, nextPackageId, "download parameter set");
        return (tupleAwait.Success, tupleAwait.Error);
    }

    /// <summary>
    /// Uploads the parameter values from a given file to the connected device.
    /// </summary>
    /// <param name="sourceFileName">The path and name of the source file to get the values from.</param>
    public async Task<(bool Success, IError Error)> UploadParameterSet(string sourceFileName)
    {
        TcsParameterDataReceived uploadParameterTcs = new TcsParameterDataReceived();
        var nextPackageId = NextPackageId;
        _taskCompletionList.AddOrUpdate(nextPackageId, uploadParameterTcs,
            (_, _) => uploadParameterTcs);

        var ret = _vsxFactory.SetAllParameters(sourceFileName, nextPackageId, DefaultConnId);
        if (!ret.Success)
        {
            return (false, ret.Error);
        }

        var tupleAwait = await AwaitAndCheckTcsPackage(uploadParameterTcs, nextPackageId, "upload parameter set");
        return (tupleAwait.Success, tupleAwait.Error);
    }

    /// <summary>
    /// Uploads the parameter values to the connected device. Only values of the given parameter list are uploaded.
    /// </summary>
    /// <param name="parameterSet">An ordered list of parameters to set.</param>
    public async Task<(bool Success, List<IParameter> ParametersList, IError Error)>
        UploadParameterSet(List<IParameter> parameterSet)
    {
        if (_vsxFactory.CurrentDeviceInformation.DeviceVsxVersionMajor < 4)
        {
            return (false, null, new Error { Id = ErrorId.FunctionNotSupported, Message = $"Vsx version on device is {_vsxFactory.CurrentDeviceInformation.DeviceVsxVersionMajor}.{_vsxFactory.CurrentDeviceInformation.DeviceVsxVersionMinor} but this feature needs at least version 4." });
        }

        // An empty or null list is treated as success without contacting the device.
        if (parameterSet == null || parameterSet.Count == 0)
        {
            return (true, new List<IParameter>(0), new Error());
        }

        // Builds Settings/Configuration/Vector elements, one Configuration per distinct ConfigId;
        // the settings version is taken from the first parameter only.
        XElement xmlNodes = new XElement(Vsx.Elements.Settings.ToString());
        XAttribute xAttribute =
            new XAttribute(Vsx.Attributes.SettingsVersion.ToString(), parameterSet[0].SettingsVersion);
        xmlNodes.Add(xAttribute);

        try
        {
            foreach (var param in parameterSet)
            {
                // Example: parameters (A,p1), (B,p2), (A,p3) give two Configuration elements, A
                // holding p1 and p3 and B holding p2, in order of first appearance.
                var configElements = from item in xmlNodes.Elements(Vsx.Elements.Configuration.ToString())
                                     where item.Attribute(Vsx.Attributes.Id.ToString())?.Value == param.ConfigId
                                     select item;
                var configElementArray = configElements as XElement[] ?? configElements.ToArray();

                XElement xmlConfigNode;
                if (configElementArray.Any())
                {
                    xmlConfigNode = configElementArray.First();
                }
                else
                {
                    xmlConfigNode = new XElement(Vsx.Elements.Configuration.ToString(),
                        new XAttribute(Vsx.Attributes.Id.ToString(), param.ConfigId),
                        new XAttribute(Vsx.Attributes.SettingsVersion.ToString(), param.ConfigVersion));
                    xmlNodes.Add(xmlConfigNode);
                }

                xmlConfigNode.Add(new XElement(Vsx.Elements.Vector.ToString(),
                    new XAttribute(Vsx.Attributes.Id.ToString(), param.ParameterId),
                    new XAttribute(Vsx.Attributes.VectorValue.ToString(), param.Value ?? string.Empty)));
            }
        }
        catch (Exception xcp)
        {
            return (false, null, new Error { Id = ErrorId.ErrorParsingXmlData, Message = "Error parsing parameter list: " + xcp.Message });
        }

        TcsParameterDataReceived setMultipleParameterTcs = new TcsParameterDataReceived();
        var nextPackageId = NextPackageId;
        _taskCompletionList.AddOrUpdate(nextPackageId, setMultipleParameterTcs,
            (_, _) => setMultipleParameterTcs);

        // The factory takes an XmlDocument, so the XElement tree is copied into one through a
        // reader.
        var nodeXmlDocument = new XmlDocument();
        using (var xmlReader = xmlNodes.CreateReader())
        {
            nodeXmlDocument.Load(xmlReader);

            var ret = _vsxFactory.SetMultipleParameters(nodeXmlDocument, nextPackageId, DefaultConnId);
            if (!ret.Success)
            {
                return (false, null, ret.Error);
            }
        }

        var tupleAwait = await AwaitAndCheckTcsPackage(setMultipleParameterTcs, nextPackageId, "upload parameter set");
        // Parsing happens only when the device answered successfully.
        var parsedParamSet = !tupleAwait.Success
            ? (false, null, tupleAwait.Error)
            : CreateParameterList(setMultipleParameterTcs.ParameterNode);
        return (parsedParamSet.Item1, parsedParamSet.Item2, parsedParamSet.Item3);
    }

    /// <summary>
    /// Saves the current parameters to permanent device memory, so after a restart the same parameter set is loaded.
    /// </summary>
    public async Task<(bool Success, IError Error)> SaveParameterSetOnDevice()
    {
        TcsDataReceived saveOnSensorTcs = new TcsDataReceived();
        var nextPackageId = NextPackageId;
        _taskCompletionList.AddOrUpdate(nextPackageId, saveOnSensorTcs,
            (_, _) => saveOnSensorTcs);

        _vsxFactory.SaveSensorSettings(nextPackageId, DefaultConnId);

        var tupleAwait = await AwaitAndCheckTcsPackage(saveOnSensorTcs, nextPackageId, "save parameter set on device");
        return (tupleAwait.Success, tupleAwait.Error);
    }

    /// <summary>
    /// Loads the parameter set from the connected device. 
    /// </summary>
    public async Task<(bool Success, List<IParameter> ParametersList, IError Error)> LoadParameterSetOnDevice()
    {
        // LoadSettings must be answered with the GetConfig modifier, as checked in
        // GetParameterSet.
        var tuple = await GetParameterSet(Vsx.Modifiers.LoadSettings);
        return (tuple.Success, tuple.ParametersList, tuple.Error);
    }

    /// <summary>
    /// Loads the default parameter set on the connected device. 
    /// </summary>
    public async Task<(bool Success, List<IParameter> ParametersList, IError Error)>
        LoadDefaultParameterSetOnDevice()
    {
        // ResetSensor must be answered with the ResetSensor modifier.
        var tuple = await GetParameterSet(Vsx.Modifiers.ResetSensor);
        return (tuple.Success, tuple.ParametersList, tuple.Error);
    }

    /// <summary>
    /// Resets the dynamic container grabber. Elements cached in the current buffer will be removed.
    /// </summary>
    /// <param name="bufferSize">Size of the buffer.</param>
    /// <param name="strategy">The grabber strategy, having @GrabberStrategy.Latest will be the default value.</param>
    public void ResetDynamicContainerGrabber(int bufferSize, Strategy strategy = Strategy.Latest)
    {
        // Before connecting the list is null and this call does nothing.
        _vsxFactory.ContainerMessageList?.Reset(bufferSize, strategy);
    }

    /// <summary>
    /// Gets the element of the dynamic container grabber. When the data are grabbed, the element will be removed from stack.
    /// </summary>
    /// <param name="timeoutMs">Timeout in milliseconds, -1 if shall timeout stay infinite.</param>
    /// <param name="cts">Cancellation token source.</param>
    /// <returns>
    /// The dynamic container response element and the amount of missed packages counter.
    /// </returns>
    /// <remarks>
    /// When this function is called the first time, the element returned will be null if the first
    /// maximum cache size values have not been reached. This will happen only once. 
    /// </remarks>
    public async Task<(bool Success, IVsxDynamicContainer DynamicContainerData, int MissedPackages, IError Error)>
        GetDynamicContainer(int timeoutMs = -1, CancellationTokenSource cts = null)
    {
        // The container list exists only once connected, so its absence is reported as "not
        // connected".
        if (_vsxFactory.ContainerMessageList == null)
        {
            return (false, null, MissingContainerFramesCounter, new Error { Id = ErrorId.NoValidDataReceivedFromDevice, Message = "Not connected with device." });
        }

        // GetElement can block for up to timeoutMs, or without limit at -1, so it runs on the
        // thread pool.
        var tupleResponse = await Task.Run(() => _vsxFactory.ContainerMessageList.GetElement(timeoutMs, cts));
        (bool Success, IVsxDynamicContainer DynamicContainerData, int MissedPackages, Error Error) tupleFinal = tupleResponse.Item1
            ? (true, tupleResponse.Item2, MissingContainerFramesCounter, new Error())
            : (false, null, MissingContainerFramesCounter, new Error { Id = tupleResponse.Item3, Message = "Reader error." });
        return (tupleFinal.Success, tupleFinal.DynamicContainerData, tupleFinal.MissedPackages, tupleFinal.Error);
    }

    /// <summary>
    /// Returns the specified cached dynamic container from the queue.
    /// </summary>
    /// <param name="pos">Position of the desired element.</param>
    /// <returns>A specific cached element or null if no data available.</returns>
    public IVsxDynamicContainer GetCachedContainer(int pos)
    {
        return _vsxFactory.ContainerMessageList?.GetElementAt(pos);
    }

    /// <summary>
    /// Resets the log message grabber.
    /// </summary>
    /// <param name="bufferSize">Size of the buffer.</param>
    /// <param name="typeMask">The log type mask.</param>
    /// <param name="strategy">The grabber strategy, having @GrabberStrategy.Latest will be the default value.</param>
    /// <remarks>
    /// For details on log mask look at the LORVINOR.VsxProtocolDriver.Vsx.Vsx enum.
    /// </remarks>
    /// <example>
    /// Set mask to LORVINOR.VsxProtocolDriver.Vsx.Vsx.LogMessageTypes.AllLocalMessages (=1) if only local circuits messages shall be read, set it to
    /// LORVINOR.VsxProtocolDriver.Vsx.Vsx.LogMessageTypes.AllLocalMessages (=16) if only IO-Link status messages shall be read or to (17=LORVINOR.VsxProtocolDriver.Vsx.Vsx.LogMessageTypes.AllLocalMessages &amp; LORVINOR.VsxProtocolDriver.Vsx.Vsx.LogMessageTypes.AllIoLinkStatusMessages) to
    /// read both types.
    /// </example>
    public void ResetLogMessageGrabber(int bufferSize, int typeMask, Strategy strategy = Strategy.Latest)
    {
        // typeMask is not passed on; only the buffer size and strategy are applied.
        _vsxFactory.LogMessageList?.Reset(bufferSize, strategy);
    }

    /// <summary>
    /// Gets the element of the log message grabber.
    /// </summary>
    /// <param name="timeoutMs">Timeout in milliseconds, -1 if shall timeout stay infinite.</param>
    /// <param name="cts">Cancellation token source.</param>
    /// <returns>A log data element.</returns>
    /// <example>
    /// The <see cref="LogMessage"/> property can be used to get detailed message. The value of the <see cref="LogMessage"/> property
    /// can be the detailed message itself or another message (e.g. an XML document). This depends from the message type (<see cref="LogMessageType"/>). 
    /// </example>
    public async Task<(bool Success, IVsxLogData LogData, int MissedPackages, IError Error)>
        GetLogMessage(int timeoutMs = -1, CancellationTokenSource cts = null)
    {
        if (_vsxFactory.LogMessageList == null)
        {
            return (false, null, MissingLogMessagesCounter, new Error { Id = ErrorId.NoValidDataReceivedFromDevice, Message = "Not connected with device." });
        }

        var tupleResponse = await Task.Run(() => _vsxFactory.LogMessageList.GetElement(timeoutMs, cts));
        (bool Success, IVsxLogData LogData, int MissedPackages, Error Error) tupleFinal = tupleResponse.Item1
            ? (true, tupleResponse.Item2, MissingLogMessagesCounter, new Error())
            : (false, null, MissingLogMessagesCounter, new Error { Id = tupleResponse.Item3, Message = "Reader error." });
        return (tupleFinal.Success, tupleFinal.LogData, tupleFinal.MissedPackages, tupleFinal.Error);
    }

    /// <summary>
    /// Sends data via post method.
    /// </summary>
    /// <param name="filename">File containing data.</param>
    /// <remarks>
    /// Data type of file must be supported by the device. Otherwise http 500 error will be returned. 
    /// </remarks>
    public async Task<(bool Success, IError Error)> UploadData(string filename)
    {
        var tuple = await Task.Run(() => _vsxFactory.UploadData(filename)).ConfigureAwait(false);
        return (tuple.Success, tuple.Error);
    }

    /// <summary>
    /// Sends an VSX xml command. This function is used for fire-and-forget messages
    /// without any relation to an answer.
    /// </summary>
    /// <param name="xml">Xml message which should be sent.</param>
    /// <remarks>
    /// For correct VSX xml messages please look at the communication interface specification.
    /// </remarks>
    public async Task<(bool Success, IError Error)> SendXmlDataMessage(string xml)
    {
        // Fire and forget: no package id is registered and success is always reported.
        await Task.Run(() => _vsxFactory.SendXmlCommand(xml)).ConfigureAwait(false);
        return (true, new Error());
    }

    /// <summary>
    /// Gets the device status of the sensor.
    /// </summary>
    /// <returns>A status information list of all sensor data.</returns>
    public async Task<(bool Success, List<IStatusItem> StatusItemList, IError Error)> GetAllDeviceStatusData()
    {
        var tupleResponse = await GetDeviceStatusItemSet(Vsx.Modifiers.GetStatus);
        return (tupleResponse.Success, tupleResponse.StatusItemsList, tupleResponse.Error);
    }

    /// <summary>
    /// Subscribes to the device status. Function GetAllDeviceStatusData must be called again after UnsubscribeToDeviceStatusData and again to subscribeToDeviceStatusData.
    /// </summary>
    /// <remarks>
    /// Subscriptions will end after every disconnect. 
    /// </remarks>
    public async Task<(bool Success, IError Error)> SubscribeToDeviceStatusData()
    {
        // The subscribe reply carries the current status items, but only success and error are
        // returned here.
        var tupleResponse = await GetDeviceStatusItemSet(Vsx.Modifiers.SubscribeStatus);
        return (tupleResponse.Success, tupleResponse.Error);
    }

    /// <summary>
    /// Unsubscribes to device status data.
    /// </summary>
    public async Task<(bool Success, IError Error)> UnsubscribeToDeviceStatusData()
    {
        TcsDeviceStatusData deviceStatusDataTcs = new TcsDeviceStatusData();
        var nextPackageId = NextPackageId;
        _taskCompletionList.AddOrUpdate(nextPackageId, deviceStatusDataTcs, (_, _) => deviceStatusDataTcs);

        _vsxFactory.UnsubscribeSensorStatus(nextPackageId, DefaultConnId);

        var tupleAwait = await AwaitAndCheckTcsPackage(deviceStatusDataTcs, nextPackageId, "unsubscribe to device status");
        return (tupleAwait.Success, tupleAwait.Error);
    }

    /// <summary>
    /// Sends a session login command to the VSX device.
    /// </summary>
    /// <param name="username">The username.</param>
    /// <param name="password">The password.</param>
    /// <returns>
    /// A task which tells whether the login was performed successfully or not.
    /// </returns>
    /// <remarks>
    /// If voting for login was successful, also the permanent connection to the device will get login credentials. 
    /// </remarks>
    public async Task<(bool Success, IError Error)> Login(string username, string password)
    {
        // User names must be one or more printable ASCII characters without spaces (0x21 to 0x7E).
        if (!CheckUserName(username))
        {
            return (false, new Error { Id = ErrorId.InvalidInput, Message = "Invalid user name" });
        }
        var tuple = CheckAndCodeBase64Password(password);
        if (!tuple.Success)
        {
            return (false, new Error { Id = ErrorId.InvalidInput, Message = "Invalid password" });
        }

        // Names and Base64 passwords are XML-escaped because they are placed in an XML message.
        var usernameXml = CreateXmlString(username);
        var passwordXml = CreateXmlString(tuple.PasswordBase64);
        var isLoginNeeded = false;
        // Login is sent on each connection whose first transport security type is not None, one
        // after another; the first failure stops the loop.
        foreach (var connection in _vsxFactory.CurrentDeviceInformation.DeviceConnectionsList)
        {
            // Only the first entry of TransportSecurityTypes is checked.
            if (connection.Value.TransportSecurityTypes[0] == DeviceConnection.TransportSecurityType.None)
            {
                continue;
            }

            isLoginNeeded = true;
            int connectionIndex;
            switch (connection.Key)
            {
                case DeviceConnection.Id.AbMode:
                    connectionIndex = DefaultConnId;
                    break;
                case DeviceConnection.Id.ResultMode:
                    connectionIndex = ResultConnId;
                    break;
                default:
                    // Secured connections other than AB and result mark a login as needed but get
                    // no login message.
                    continue;
            }

            TcsDataReceived sessionMessageTcs = new TcsDataReceived();
            var nextPackageId = NextPackageId;
            _taskCompletionList.AddOrUpdate(nextPackageId, sessionMessageTcs, (_, _) => sessionMessageTcs);

            _vsxFactory.SendSessionLogin(usernameXml, passwordXml, nextPackageId, connectionIndex);

            var tupleWait = await AwaitAndCheckTcsPackage(sessionMessageTcs, nextPackageId, "log in");
            if (!tupleWait.Success)
            {
                return tupleWait;
            }
        }

        // If no connection needed a login, the call reports failure so the caller knows no login
        // took place.
        return !isLoginNeeded ? (false, new Error { Id = ErrorId.NoValidDataReceivedFromDevice, Message = "Login called but no login needed" }) : (true, new Error());
    }

    /// <summary>
    /// Sends a session setPassword command to the VSX device.
    /// </summary>
    /// <param name="authorizationUsername">The authorization username. If empty, no authorization is send.</param>
    /// <param name="authorizationPassword">The authorization password.</param>
    /// <param name="username">The username of the user which password should be changed.</param>
    /// <param name="newPassword">The new password.</param>
    /// <returns>
    /// A task bool which tells whether the setting of the password and username was performed successfully or not.
    /// </returns>
    public async Task<(bool Success, IError Error)> SetPassword(string authorizationUsername,
        string authorizationPassword, string username, string newPassword)
    {
        // An empty authorization name skips its check; the target user name is always checked.
        if ((authorizationUsername != string.Empty && !CheckUserName(authorizationUsername)) || !CheckUserName(username))
        {
            return (false, new Error { Id = ErrorId.InvalidInput, Message = "Invalid user name" });
        }

        // An empty password passes unencoded; any other must be printable ASCII and is sent as
        // Base64.
        var oldPasswordTuple = CheckAndCodeBase64Password(authorizationPassword);
        var newPasswordTuple = CheckAndCodeBase64Password(newPassword);
        if (!oldPasswordTuple.Success || !newPasswordTuple.Success)
        {
            return (false, new Error { Id = ErrorId.InvalidInput, Message = "Invalid password" });
        }

        var authUsernameXml = CreateXmlString(authorizationUsername);
        var authPasswordXml = CreateXmlString(oldPasswordTuple.PasswordBase64);
        var usernameXml = CreateXmlString(username);
        var passwordXml = CreateXmlString(newPasswordTuple.PasswordBase64);

        TcsDataReceived sessionMessageTcs = new TcsDataReceived();
        var nextPackageId = NextPackageId;
        _taskCompletionList.AddOrUpdate(nextPackageId, sessionMessageTcs, (_, _) => sessionMessageTcs);

        // This message is sent without a connection id argument.
        _vsxFactory.SendSessionSetPassword(authUsernameXml, authPasswordXml, usernameXml, passwordXml, nextPackageId);

        var tupleAwait = await AwaitAndCheckTcsPackage(sessionMessageTcs, nextPackageId, "set password");

        return (tupleAwait.Success, tupleAwait.Error);
    }

    /// <summary>
    /// Sends a session initialize device command to the VSX device.
    /// </summary>
    /// <param name="password">The password of the user LORVINOR with password of sensor.</param>
    /// <param name="authenticationMode">The authentication mode (INITIAL_PASSWORD or SECURITY_PASSWORD).</param>
    /// <returns>
    /// A task which tells whether the password was initialized successfully or not.
    /// </returns>
    public async Task<(bool Success, IError Error)> InitializeDevice(string password,
        Vsx.DeviceAuthenticationMode authenticationMode)
    {
        var tuple = CheckAndCodeBase64Password(password);
        if (!tuple.Success)
        {
            return (false, new Error { Id = ErrorId.InvalidInput, Message = "Invalid password" });
        }

        var passwordXml = CreateXmlString(tuple.PasswordBase64);

        TcsDataReceived sessionMessageTcs = new TcsDataReceived();
        var nextPackageId = NextPackageId;
        _taskCompletionList.AddOrUpdate(nextPackageId, sessionMessageTcs, (_, _) => sessionMessageTcs);

        _vsxFactory.SendSessionInitializeDeviceMessage(passwordXml, authenticationMode, nextPackageId, DefaultConnId);

        var tupleAwait = await AwaitAndCheckTcsPackage(sessionMessageTcs, nextPackageId, "initialize device");

        return (tupleAwait.Success, tupleAwait.Error);
    }

    /// <summary>
    /// Logouts the user and ends connection on the device.
    /// </summary>
    public async Task<(bool Success, IError Error)> Logout()
    {
        TcsDataReceived sessionMessageTcs = new TcsDataReceived();
        var nextPackageId = NextPackageId;
        _taskCompletionList.AddOrUpdate(nextPackageId, sessionMessageTcs, (_, _) => sessionMessageTcs);

        _vsxFactory.SendSessionLogout(nextPackageId, DefaultConnId);

        var tupleAwait = await AwaitAndCheckTcsPackage(sessionMessageTcs, nextPackageId, "log out");

        return (tupleAwait.Success, tupleAwait.Error);
    }

    /// <summary>
    /// Sends a session keep alive command to the VSX device.
    /// </summary>
    /// <returns>
    /// A task bool which tells whether the session keep alive command was performed successfully or not.
    /// </returns>
    public async Task<(bool Success, IError Error)> SendSessionKeepAlive()
    {
        // The keep-alive reply arrives as an echo, whose handler accepts any pending object type,
        // so the parameter-data object only serves as a carrier.
        TcsParameterDataReceived setEchoData = new TcsParameterDataReceived();
        var nextPackageId = NextPackageId;
        _taskCompletionList.AddOrUpdate(nextPackageId, setEchoData, (_, _) => setEchoData);

        _vsxFactory.SendSessionKeepAlive(nextPackageId, DefaultConnId);

        var tupleAwait = await AwaitAndCheckTcsPackage(setEchoData, nextPackageId, "echo");

        return (tupleAwait.Success, tupleAwait.Error);
    }

    /// <summary>
    /// Sends a test system command to the VSX device.
    /// </summary>
    /// <param name="command">The command.</param>
    /// <param name="inputValue">The input value.</param>
    /// <param name="timeout">Timeout in milliseconds.</param>
    /// <returns>
    /// A task bool tells whether the test system command was processed successfully or not and several details.
    /// </returns>
    public async Task<(bool Success, string Command, string OutputValue, string Status, IError Error)> SendTestSystemCommand(string command, string inputValue, int timeout = 5000)
    {
        TcsTestSystemData testSystemDataTcs = new TcsTestSystemData();
        var nextPackageId = NextPackageId;
        _taskCompletionList.AddOrUpdate(nextPackageId, testSystemDataTcs,
            (_, _) => testSystemDataTcs);
        _vsxFactory.SetTestSystem(command, inputValue, nextPackageId, DefaultConnId);

        var tupleAwait = await AwaitAndCheckTcsPackage(testSystemDataTcs, nextPackageId, "send testsystem command");

        // The test system fields stay null if the wait fails.
        return (tupleAwait.Success, testSystemDataTcs.Command, testSystemDataTcs.OutputValue, testSystemDataTcs.Status, tupleAwait.Error);
    }

    /// <summary>
    /// Disconnects from the device and unregisters the factory events.
    /// </summary>
    public void Dispose()
    {
        // Closes the connections first, so no event arrives while the handlers are being removed.
        if (_vsxFactory.Connected())
        {
            _vsxFactory.DisconnectAll();
        }

        //unregister events
        _vsxFactory.GetAllDataReceived -= _vsxFactory_GetAllDataReceived;
        // Each handler added in the constructor is removed here; a new subscription there needs a
        // matching line here.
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

    /// <summary>
    /// Event handler which is fired when the connection to the device is interrupted.
    /// </summary>
    public event Action<string, DisconnectEvent, string> OnDisconnect;

    /// <summary>
    /// Event handler that is called if the device status has been received.
    /// Status items will be here returned after device status change.
    /// </summary>
    public event Action<DeviceStatusScope, List<IStatusItem>> OnDeviceStatusReceived;

    /// <summary>
    /// Event handler that is called if a session message arrives.
    /// This can be a warning, info or information text.
    /// </summary>
    public event Action<IVsxSessionData> OnSessionMessageReceived;

    /// <summary>
    /// Gets a value indicating whether the driver is connected to the device or not.
    /// </summary>
    /// <value>
    ///   <c>true</c> if connected; otherwise, <c>false</c>.
    /// </value>
    public bool Connected => _vsxFactory.Connected(DefaultConnId);

    /// <summary>
    /// Gets the firmware update state readerm which is filled with information about the status of the firmware update. 
    /// </summary>
    /// <value>
    /// The firmware state channel reader.
    /// </value>
    public ChannelReader<IFirmwareState> FirmwareStateChannelReader => _firmwareStateChannel.Reader;

    /// <summary>
    /// Gets the missing container frames counter, which tells how often this event was called.
    /// </summary>
    /// <value>
    /// The missing container frames counter.
    /// </value>
    public int MissingContainerFramesCounter => _vsxFactory.ContainerMessageList?.MissingFrames ?? 0;

    /// <summary>
    /// Gets the amount of missing log messages. 
    /// </summary>
    public int MissingLogMessagesCounter => _vsxFactory.LogMessageList?.MissingFrames ?? 0;

    /// <summary>
    /// Gets the maximum size of the queue.
    /// </summary>
    /// <value>
    /// Size of the queue.
    /// </value>
    public int DynamicContainerQueueSize => _vsxFactory.ContainerMessageList?.Capacity ?? 0;

    /// <summary>
    /// Gets the number of currently cached containers in the queue.
    /// </summary>
    /// <value>
    /// Number of cached containers.
    /// </value>
    public int NumberOfCachedContainers => _vsxFactory.ContainerMessageList?.Count ?? 0;

    /// <summary>
    /// Gets the maximum size of the log message queue.
    /// </summary>
    public int LogMessageQueueSize => _vsxFactory.LogMessageList?.Capacity ?? 0;

    /// <summary>
    /// Gets the current container grabber strategy.
    /// </summary>
    public Strategy ContainerGrabberStrategy => _vsxFactory.ContainerMessageList?.CurrentStrategy ?? default;

    /// <summary>
    /// Gets the current log grabber strategy.
    /// </summary>
    public Strategy LogGrabberStrategy => _vsxFactory.LogMessageList?.CurrentStrategy ?? default;

    #region private

    /// <summary>
    /// The connection type.
    /// </summary>
    internal enum ConnectionType
    {
        TcpIp,
        Serial
    }

    /// <summary>
    /// Pending requests keyed by package id; the reply handlers remove an entry before completing
    /// it, so each request completes at most once.
    /// </summary>
    private readonly ConcurrentDictionary<ushort, IVsxSensorEvent> _taskCompletionList =
        new ConcurrentDictionary<ushort, IVsxSensorEvent>();
    /// <summary>
    /// Holds at most 10 firmware states; when the reader falls behind the oldest ones are dropped,
    /// so writes never block during an update.
    /// </summary>
    private readonly Channel<IFirmwareState> _firmwareStateChannel = Channel.CreateBounded<IFirmwareState>(
        new BoundedChannelOptions(10) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = true });
    private readonly VsxProtocolFactory _vsxFactory = new VsxProtocolFactory();
    private const int DefaultTimeoutMs = 5000;
    private const int DefaultSerialTimeoutMs = 15000;
    private string CurrentIpAddress { get; set; } = string.Empty;
    private int _port;
    private string _serialPort;
    private int _baudrate;
    private const int DefaultConnId = 0;
    private const int ResultConnId = 1;
    private const int FirmwareConnId = 2;
    private ConnectionType _currentConnectionType;
    private string _sensorType;
    private DeviceConnection.Type _serialConnectionType;
    /// <summary>
    /// Both patterns allow only printable ASCII without space (0x21 to 0x7E), at least one
    /// character.
    /// </summary>
    private readonly Regex _userNameRegex = new Regex("^[\\x21-\\x7E]+$");
    private readonly Regex _passwordRegex = new Regex("^[\\x21-\\x7E]+$");
    private (bool success, string errorMessage) _updateFileCheck;
    private TaskCompletionSource<string> _statusDataTcs;
    private readonly Error _firmwareUpdateError = new Error();
    /// <summary>
    /// Start value; the first id handed out is 16.
    /// </summary>
    private ushort _nextPackageId = 15;

    /// <summary>
    /// Firmware update for devices with the rescue boot loader: send the file, wait for the device
    /// to drop off, follow flashing over HTTP, then find the device again by UDP with the same MAC
    /// address.
    /// </summary>
    private async Task<(bool, IError)> SendFirmwareWithRescue(string filename, bool quitAfterFileSent = false)
    {
        var connectionIndex = DefaultConnId;
        // The MAC address is kept so the device found after reboot can be matched, even if its IP
        // address answers from another device.
        var currentMacAddress = _vsxFactory.CurrentDeviceInformation.MacAddress;

        //connect to firmware update port if available
        if (_vsxFactory.CurrentDeviceInformation.DeviceConnectionsList.ContainsKey(DeviceConnection.Id.FirmwareMode))
        {
            var op = _vsxFactory.ConnectEthernetDevice(DeviceConnection.Id.FirmwareMode, FirmwareConnId, 1000);
            if (!op.Success)
            {
                return op;
            }

            connectionIndex = FirmwareConnId;
        }

        // 180 s is the limit for each waiting phase; it becomes 300 s for files larger than 10000
        // bytes.
        var maxBootTimeS = 180;
        int elapsedTimeS;
        _updateFileCheck = (true, string.Empty);
        // Progress messages sent during the transfer can end the wait loop below.
        _vsxFactory.XmlStatusDataReceived += _vsxFactory_XmlStatusDataReceived;

        // The device is expected to drop the connection during the update, so OnDisconnect is kept
        // from firing until this method restores the handler.
        _vsxFactory.DisconnectReceived -= _vsxFactory_DisconnectReceived;

        _firmwareStateChannel.Writer.TryWrite(new FirmwareState((int)WaitingType.ConnectingToDevice,
            "Sending firmware file..."));
        await Task.Run(() => _vsxFactory.SendFirmwareupdate(filename, connectionIndex)).ConfigureAwait(false);
        // Waits one second per round while still connected; ends when the device drops the
        // connection, after 180 rounds, or when a status message cleared _updateFileCheck.
        for (elapsedTimeS = 0; Connected && elapsedTimeS < maxBootTimeS && _updateFileCheck.success; elapsedTimeS++)
        {
            // Blocking wait on purpose: it holds the thread for each one-second round.
            Task.Delay(1000).Wait();
        }

        _vsxFactory.XmlStatusDataReceived -= _vsxFactory_XmlStatusDataReceived;

        // Restored before the first return below, so every later exit leaves the disconnect
        // handler registered again.
        _vsxFactory.DisconnectReceived += _vsxFactory_DisconnectReceived;

        if (!_updateFileCheck.success)
        {
            // A status message with the progress message id ends the wait, and its text is
            // returned as the error message.
            return (false,
                new Error { Id = ErrorId.FwFileTransmissionError, Message = _updateFileCheck.errorMessage });
        }

        // The loop ran its full count, so the device stayed connected for the whole time.
        if (elapsedTimeS == maxBootTimeS)
        {
            return (false,
                new Error { Id = ErrorId.FwFileTransmissionError, Message = $"Device did not restart within {maxBootTimeS} seconds." });
        }

        // The caller asked not to wait for flashing and reboot; the device continues on its own.
        if (quitAfterFileSent)
        {
            _firmwareStateChannel.Writer.TryWrite(new FirmwareState(
                (int)WaitingType.ConnectingToDevice,
                "Firmware file sent, device will flash file and reboot."));
            return (true, new Error());
        }

        _firmwareStateChannel.Writer.TryWrite(new FirmwareState(
            (int)WaitingType.Flashing, "Firmware file sent, waiting for device to flash file."));
        Task.Delay(10 * 1000).Wait(); //sensor could lose connection and be offline for few seconds, we'll wait

        //in case of reboot, wait for full reboot (may take longer)
        try
        {
            var fileInfo = new System.IO.FileInfo(filename);
            // Example: a 2 MB file raises each later wait from 180 to 300 seconds.
            if (fileInfo.Length > 10000)
            {
                maxBootTimeS += 120;
            }
        }
        catch (Exception exception)
        {
            return (false,
                new Error { Id = ErrorId.FileAccessError, Message = $"Error processing file size: {exception.Message}." });
        }

        var client = ClientFactory.CreateHttpClient() as VsxHttpClient;
        if (client == null)
        {
            return (false, new Error { Id = ErrorId.FwFileTransmissionError, Message = "Client is no HTTP client." });
        }

        (bool Success, FirmwareState State, string Message) response = (false, new FirmwareState(), string.Empty);
        // Polls the device's HTTP state once a second until the first valid state arrives or the
        // time limit runs out.
        for (int i = 0; i < maxBootTimeS; i++)
        {
            Task.Delay(1000).Wait();
            response = client.GetHttpMessage(CurrentIpAddress);
            if (response.Success && response.State != null)
            {
                _firmwareStateChannel.Writer.TryWrite(new FirmwareState((int)WaitingType.Flashing,
                    "Flashing file...", 0, 1));
                _firmwareStateChannel.Writer.TryWrite(response.State);
                break;
            }
        }

        if (!response.Success)
        {
            return (false,
                new Error { Id = ErrorId.FwFileTransmissionError, Message = $"HTTP client did not start within {maxBootTimeS} seconds." });
        }

        // Keeps forwarding HTTP states while the device answers; the first failed request is taken
        // as the start of the reboot.
        while (response.Success)
        {
            Task.Delay(1000).Wait();
            response = client.GetHttpMessage(CurrentIpAddress);
            if (response.Success && response.State != null)
            {
                _firmwareStateChannel.Writer.TryWrite(response.State);
            }
        }

        _firmwareStateChannel.Writer.TryWrite(new FirmwareState((int)WaitingType.Rebooting,
            "Flashing file finished, rebooting device...", 0, 1));
        Task.Delay(10 * 1000).Wait(); //sensor could lose connection and be offline for few seconds, we'll wait

        //connection dropped due firmware update, connecting again 
        bool connRes = false;
        // After the reboot the device is searched by UDP once a second and accepted only with the
        // MAC address seen before the update.
        for (int i = 0; i < maxBootTimeS; i++)
        {
            Task.Delay(1000).Wait();
            var resultDevice = await VsxProtocolFactory.GetSingleUdpDevice(CurrentIpAddress);
            if (resultDevice.Item1 && resultDevice.Item2.MacAddress == currentMacAddress)
            {
                connRes = true;
                break;
            }
        }

        if (!connRes)
        {
            return (false,
                new Error { Id = ErrorId.FwFileTransmissionError, Message = $"Device did not reboot within {maxBootTimeS} seconds." });
        }

        // Done is the last state written for a successful update.
        _firmwareStateChannel.Writer.TryWrite(new FirmwareState((int)WaitingType.Done, "Firmware update finished.", 0, 2));
        return (true, new Error());
    }

    private void _vsxFactory_XmlStatusDataReceived(string xmlMessage)
    {
        // Throws on XML that cannot be parsed; this runs inside the factory's event call.
        var doc1 = new XmlDocument();
        doc1.LoadXml(xmlMessage);

        if (doc1.FirstChild is XmlElement elem)
        {
            if (elem.Attributes[Vsx.Attributes.MessageId.ToString()]?.Value ==
                Vsx.LogMessageTypes.FwUpdateProgressMessage.ToString())
            {
                _updateFileCheck = (false, elem.InnerText);
            }
        }
    }

    /// <summary>
    /// Firmware update for devices without the rescue boot loader: send the file and follow XML
    /// status messages until the device reports OK or ERROR.
    /// </summary>
    private async Task<(bool Success, Error Error)> SendFirmwareWithoutRescue(string filename)
    {
        //until we have proper messages from older VSX10/VSX20 firmware update, we will define fix estimated time values
        const int expectedUploadFlashingRebootTimeS = 30;

        var connectionIndex = DefaultConnId;
        if (_vsxFactory.CurrentDeviceInformation.DeviceConnectionsList.ContainsKey(DeviceConnection.Id.FirmwareMode))
        {
            var op = _vsxFactory.ConnectEthernetDevice(DeviceConnection.Id.FirmwareMode, FirmwareConnId, 1000);
            if (!op.Success)
            {
                return op;
            }

            connectionIndex = FirmwareConnId;
        }

        // redirect incoming xml status messages (firmware update information) and set a proper timeout period 
        _vsxFactory.XmlStatusDataReceived += _vsxFactory_FwWithoutRescueStatusDataReceived;
        // Invalid VSX data also completes the wait, and its message is added to the returned error
        // text.
        _vsxFactory.InvalidVsxDataReceived += _vsxFactory_InvalidFwVsxDataReceived;
        var oldKeepAliveTime = _vsxFactory.GetKeepAliveTime(connectionIndex);
        // Keep-alive is raised to 300 s for the update, so the connection is not closed while the
        // device flashes; the old value is restored afterwards.
        _vsxFactory.SetKeepAliveTime(expectedUploadFlashingRebootTimeS * 10, connectionIndex);

        _vsxFactory.SendFirmwareupdate(filename, connectionIndex);

        StatusMessage parsedStatusMessage = null;
        do
        {
            // A new completion source for each status message; the handlers complete whichever one
            // is current.
            _statusDataTcs = new TaskCompletionSource<string>();
            // Each message may take up to 300 s; if none arrives in that time the loop ends.
            await Task.WhenAny(_statusDataTcs.Task, Task.Delay(expectedUploadFlashingRebootTimeS * 10 * 1000))
                .ConfigureAwait(false);
            if (_statusDataTcs.Task.IsCompleted)
            {
                try
                {
                    var doc1 = new XmlDocument();
                    doc1.LoadXml(_statusDataTcs.Task.Result);

                    if (doc1.FirstChild is XmlElement elem)
                    {
                        parsedStatusMessage = new StatusMessage()
                        {
                            Device = elem.GetAttribute("Device"),
                            Product = elem.GetAttribute("Product"),
                            Version = elem.GetAttribute("Version"),
                            Category = elem.GetAttribute("Category"),
                            Type = elem.GetAttribute("Type"),
                            Progress = elem.InnerText,
                            CurrentState = Enum.Parse<StatusMessage.State>(elem.GetAttribute("State"))
                        };
                        _firmwareStateChannel.Writer.TryWrite(new FirmwareState((int)parsedStatusMessage.CurrentState,
                            parsedStatusMessage.Progress));
                    }
                }
                catch (Exception ex)
                {
                    // Parse errors are collected rather than thrown, so the loop keeps waiting for
                    // a final state.
                    _firmwareUpdateError.Message += ex.Message;
                }

                if (parsedStatusMessage?.CurrentState is StatusMessage.State.OK or StatusMessage.State.ERROR)
                {
                    break;
                }
            }
        } while (_statusDataTcs.Task.IsCompleted);

        _vsxFactory.XmlStatusDataReceived -= _vsxFactory_FwWithoutRescueStatusDataReceived;
        _vsxFactory.InvalidVsxDataReceived -= _vsxFactory_InvalidFwVsxDataReceived;
        _vsxFactory.SetKeepAliveTime(oldKeepAliveTime, connectionIndex);
        // Always closes FirmwareConnId, even when the update used the default connection.
        _vsxFactory.Disconnect(FirmwareConnId);

        if (parsedStatusMessage?.CurrentState == StatusMessage.State.OK)
        {
            // _firmwareUpdateError is an object of this instance, so text from earlier updates
            // stays in its message.
            return (true, _firmwareUpdateError);
        }

        _firmwareUpdateError.Id = ErrorId.UnexpectedAnswerFromDevice;
        return (false, _firmwareUpdateError);
    }

    private void _vsxFactory_InvalidFwVsxDataReceived(string errorMessage, string xmlData, ushort packageId)
    {
        _firmwareUpdateError.Message += errorMessage;
        // TrySetResult ignores a second message for the same wait, so only the first one is
        // handled.
        _statusDataTcs?.TrySetResult(xmlData);
    }

    private void _vsxFactory_FwWithoutRescueStatusDataReceived(string xmlMessage)
    {
        _statusDataTcs?.TrySetResult(xmlMessage);
    }

    #region EventHandler

    //these events are needed in the TPL extension code because the use of async wait for a result.
    //received data will fire TaskCompletionSources from each task pool and with the result the received data will be transmitted.

    private void _vsxFactory_AcceptOrSaveDataReplyReceived(ushort packageId)
    {
        // Every reply handler follows one pattern: a reply with package id 0 is matched to the
        // first key the dictionary lists, which need not be the oldest request; that is why ids
        // handed out never reach 0.
        if (_taskCompletionList.Count == 0)
        {
            return;
        }

        ushort nextPackageId = (packageId == 0) ? _taskCompletionList.Keys.First() : packageId;
        // The entry may already have been removed by a timeout; a late reply is then dropped.
        if (!_taskCompletionList.TryRemove(nextPackageId, out var tcs))
        {
            return;
        }

        tcs.Succ = true;
        tcs.TaskCompletionSource.TrySetResult(true);
    }

    private void _vsxFactory_GetSingleOrConfigDataReceived(XmlNode singleNode, ushort packageId)
    {
        _vsxFactory_GetAllDataReceived(null, singleNode, DataModifier.GetSingle, packageId);
    }

    private void _vsxFactory_GetAllDataReceived(XmlNode structureNode, XmlNode settingsNode,
        DataModifier modifier, ushort packageId)
    {
        if (_taskCompletionList.Count == 0)
        {
            return;
        }

        //parameter result
        ushort nextPackageId = (packageId == 0) ? _taskCompletionList.Keys.First() : packageId;
        if (!_taskCompletionList.TryRemove(nextPackageId, out var tcs))
        {
            return;
        }

        if (tcs is TcsParameterDataReceived tcsParamData)
        {
            tcsParamData.Succ = true;
            tcsParamData.ParameterNode = settingsNode;
            tcsParamData.Modifier = modifier;
            tcsParamData.TaskCompletionSource.TrySetResult(true);
        }
        else
        {
            // Wrong completion type for this reply: the task result false makes
            // AwaitAndCheckTcsPackage report an unexpected answer.
            tcs.Succ = false;
            tcs.TaskCompletionSource.TrySetResult(false);
        }
    }

    private void _vsxFactory_GetNetworkReceived(string ipAddress, string networkMask, string gateway,
        ushort packageId)
    {
        if (_taskCompletionList.Count == 0)
        {
            return;
        }

        //network data
        ushort nextPackageId = (packageId == 0) ? _taskCompletionList.Keys.First() : packageId;
        if (!_taskCompletionList.TryRemove(nextPackageId, out var tcs))
        {
            return;
        }

        if (tcs is TcsGetNetworkData networkData)
        {
            networkData.Succ = true;
            networkData.Ip = ipAddress;
            networkData.NetworkMask = networkMask;
            networkData.Gateway = gateway;
            networkData.TaskCompletionSource.TrySetResult(true);
        }
        else
        {
            tcs.Succ = false;
            tcs.TaskCompletionSource.TrySetResult(false);
        }
    }

    private void _vsxFactory_TestSystemDataReceived(string command, string outputValue, string status,
        ushort packageId)
    {
        if (_taskCompletionList.Count == 0)
        {
            return;
        }

        //test system data
        ushort nextPackageId = (packageId == 0) ? _taskCompletionList.Keys.First() : packageId;
        if (!_taskCompletionList.TryRemove(nextPackageId, out var tcs))
        {
            return;
        }

        if (tcs is TcsTestSystemData testSystemData)
        {
            testSystemData.Succ = true;
            testSystemData.Command = command;
            testSystemData.OutputValue = outputValue;
            testSystemData.Status = status;
            testSystemData.TaskCompletionSource.TrySetResult(true);
        }
        else
        {
            tcs.Succ = false;
            tcs.TaskCompletionSource.TrySetResult(false);
        }
    }


    private void _vsxFactory_VersionReceived(float xmlVersion, Hashtable featureList,
        ushort packageId)
    {
        if (_taskCompletionList.Count == 0)
        {
            return;
        }

        //feature list
        ushort nextPackageId = (packageId == 0) ? _taskCompletionList.Keys.First() : packageId;
        if (!_taskCompletionList.TryRemove(nextPackageId, out var tcs))
        {
            return;
        }

        if (tcs is TcsGetFeatureList featureData)
        {
            featureData.Succ = true;
            featureData.XmlVersion = xmlVersion;
            featureData.FeatureList = featureList;
            featureData.TaskCompletionSource.TrySetResult(true);
        }
        else
        {
            tcs.Succ = false;
            tcs.TaskCompletionSource.TrySetResult(false);
        }
    }

    private void _vsxFactory_DeviceStatusDataReceived(XmlNode settingsNode, Vsx.Modifiers modifier,
        Vsx.Modifiers reply, ulong sensorTime, ushort packageId)
    {
        List<IStatusItem> deviceStatusData = new List<IStatusItem>(0);
        try
        {
            // Only GetStatus and StatusChanged replies carry status items; StatusSubscribed only
            // confirms the request.
            if (modifier is Vsx.Modifiers.GetStatus or Vsx.Modifiers.StatusChanged)
            {
                foreach (XmlNode configNode in settingsNode.ChildNodes)
                {
                    using (var reader = new XmlNodeReader(configNode))
                    {
                        var options = XDocument.Load(reader);

                        var statusItems =
                            from r in options.Descendants(Vsx.Elements.PddItem.ToString())
                            select CreateStatusItem(settingsNode, configNode, r, sensorTime);

                        deviceStatusData.AddRange(statusItems.ToList());
                    }
                }

                // A subscribe reply completes the pending request and also raises
                // OnDeviceStatusReceived with the items.
                if (reply == Vsx.Modifiers.SubscribeStatus)
                {
                    if (_taskCompletionList.Count == 0)
                    {
                        return;
                    }

                    //device status subscription result
                    ushort nextPackageId = (packageId == 0) ? _taskCompletionList.Keys.First() : packageId;
                    if (!_taskCompletionList.TryRemove(nextPackageId, out var tcs2))
                    {
                        return;
                    }

                    if (tcs2 is TcsDeviceStatusData deviceStatusData2)
                    {
                        deviceStatusData2.Succ = true;
                        deviceStatusData2.AllStatusItems = deviceStatusData;
                        deviceStatusData2.TaskCompletionSource.TrySetResult(true);
                    }
                    else
                    {
                        tcs2.Succ = false;
                        tcs2.TaskCompletionSource.TrySetResult(false);
                    }

                    // GetStatus maps to the NOW scope, every other modifier to ALL_AVAILABLE.
                    OnDeviceStatusReceived?.Invoke(
                        modifier == Vsx.Modifiers.GetStatus
                            ? DeviceStatusScope.NOW
                            : DeviceStatusScope.ALL_AVAILABLE,
                        deviceStatusData);
                }
                else if (reply == Vsx.Modifiers.UnsubscribeStatus)
                {
                    OnDeviceStatusReceived?.Invoke(
                        modifier == Vsx.Modifiers.GetStatus
                            ? DeviceStatusScope.NOW
                            : DeviceStatusScope.ALL_AVAILABLE,
                        deviceStatusData);
                }
                else
                {
                    if (_taskCompletionList.Count == 0)
                    {
                        return;
                    }

                    //device status result
                    ushort nextPackageId = (packageId == 0) ? _taskCompletionList.Keys.First() : packageId;
                    if (!_taskCompletionList.TryRemove(nextPackageId, out var tcs2))
                    {
                        return;
                    }

                    if (tcs2 is TcsDeviceStatusData deviceStatusData2)
                    {
                        deviceStatusData2.Succ = true;
                        deviceStatusData2.AllStatusItems = deviceStatusData;
                        deviceStatusData2.TaskCompletionSource.TrySetResult(true);
                    }
                    else
                    {
                        tcs2.Succ = false;
                        tcs2.TaskCompletionSource.TrySetResult(false);
                    }
                }
            }
            else if (modifier == Vsx.Modifiers.StatusSubscribed)
            {
                if (_taskCompletionList.Count == 0)
                {
                    return;
                }

                //device status subscription result
                ushort nextPackageId = (packageId == 0) ? _taskCompletionList.Keys.First() : packageId;
                if (!_taskCompletionList.TryRemove(nextPackageId, out var tcs))
                {
                    return;
                }

                if (tcs is TcsDeviceStatusData deviceStatusData2)
                {
                    deviceStatusData2.Succ = true;
                    deviceStatusData2.AllStatusItems = deviceStatusData;
                    deviceStatusData2.TaskCompletionSource.TrySetResult(true);
                }
                else
                {
                    tcs.Succ = false;
                    tcs.TaskCompletionSource.TrySetResult(false);
                }
            }
        }
        catch (Exception errorStatusAnalysis)
        {
            // On a parsing error the pending request is still completed, with Succ false and the
            // parsing message, so the caller does not wait until the timeout.
            if (_taskCompletionList.Count == 0)
            {
                return;
            }

            //device status subscription result
            ushort nextPackageId = (packageId == 0) ? _taskCompletionList.Keys.First() : packageId;
            if (!_taskCompletionList.TryRemove(nextPackageId, out var tcs))
            {
                return;
            }

            if (tcs is TcsDeviceStatusData deviceStatusData2)
            {
                deviceStatusData2.Succ = false;
                deviceStatusData2.AllStatusItems = deviceStatusData;
                deviceStatusData2.Error = new Error
                {
                    Id = ErrorId.ErrorParsingXmlData,
                    Message = "Error parsing status data: " + errorStatusAnalysis.Message
                };
                // The result true lets AwaitAndCheckTcsPackage reach the Succ check and return
                // this error instead of the generic one.
                deviceStatusData2.TaskCompletionSource.TrySetResult(true);
            }
            else
            {
                tcs.Succ = false;
                tcs.TaskCompletionSource.TrySetResult(false);
            }
        }
    }

    private void _vsxFactory_SessionDataReceived(Vsx.SessionTypes type, Vsx.SessionStatus status, string message,
        uint timeoutS, ushort packageId)
    {
        // Example: type Warning and message "x" give "Warning: x"; an empty message gives just
        // "Warning".
        var messageFull = message == string.Empty ? type.ToString() : $"{type}: {message}";
        // Every session status other than Success is reported as LoginCredentialsMissing.
        var error = (status == Vsx.SessionStatus.Success)
            ? new Error()
            : new Error { Id = ErrorId.LoginCredentialsMissing, Message = messageFull };

        // These types are also passed to subscribers; all session replies still complete a pending
        // request below.
        switch (type)
        {
            case Vsx.SessionTypes.Info:
            case Vsx.SessionTypes.Warning:
            case Vsx.SessionTypes.Information:
            case Vsx.SessionTypes.Timeout:
            case Vsx.SessionTypes.LogoutPossible:
                OnSessionMessageReceived?.Invoke(new SessionMessage
                {
                    SessionType = type, Message = messageFull, Timeout = new TimeSpan(0, 0, (int)timeoutS)
                });
                break;
            default:
                break;
        }

        if (_taskCompletionList.Count == 0)
        {
            return;
        }

        //session message result
        ushort nextPackageId = (packageId == 0) ? _taskCompletionList.Keys.First() : packageId;
        if (!_taskCompletionList.TryRemove(nextPackageId, out var tcs))
        {
            return;
        }

        if (tcs is TcsDataReceived sessionData)
        {
            sessionData.Succ = status == Vsx.SessionStatus.Success;
            sessionData.Error = error;
            sessionData.TaskCompletionSource.TrySetResult(true);
        }
        else
        {
            tcs.Succ = false;
            tcs.TaskCompletionSource.TrySetResult(false);
        }
    }

    private void _vsxFactory_ErrorReceived(string id, string text, ushort packageId)
    {
        if (_taskCompletionList.Count == 0)
        {
            return;
        }

        //device error result
        ushort nextPackageId = (packageId == 0) ? _taskCompletionList.Keys.First() : packageId;
        if (!_taskCompletionList.TryRemove(nextPackageId, out var tcs))
        {
            return;
        }

        // Device errors and invalid data fail the request with their own error but complete the
        // task with true, so that error reaches the caller.
        tcs.Succ = false;
        tcs.Error = new Error
        {
            Id = ErrorId.DeviceErrorReceived, Message = "A device error occurred: " + id + ", " + text
        };
        tcs.TaskCompletionSource.TrySetResult(true);
    }

    private void _vsxFactory_InvalidVsxDataReceived(string errorMessage, string xmlData, ushort packageId)
    {
        if (_taskCompletionList.Count == 0)
        {
            return;
        }

        ushort nextPackageId = (packageId == 0) ? _taskCompletionList.Keys.First() : packageId;
        if (!_taskCompletionList.TryRemove(nextPackageId, out var tcs))
        {
            return;
        }

        tcs.Succ = false;
        tcs.Error = new Error
        {
            Id = ErrorId.UnexpectedAnswerFromDevice, Message = "Invalid device data received: " + errorMessage + ": " + xmlData
        };
        tcs.TaskCompletionSource.TrySetResult(true);
    }

    private void _vsxFactory_EchoReceived(ushort packageId)
    {
        if (_taskCompletionList.Count == 0)
        {
            return;
        }

        //echo answer
        ushort nextPackageId = (packageId == 0) ? _taskCompletionList.Keys.First() : packageId;
        if (!_taskCompletionList.TryRemove(nextPackageId, out var tcs))
        {
            return;
        }

        tcs.Succ = true;
        tcs.Error = new Error();
        tcs.TaskCompletionSource.TrySetResult(true);
    }

    private void _vsxFactory_DisconnectReceived(DisconnectEvent disconnectEvent, string errorMessage)
    {
        // Reports the address of this driver, not one sent by the factory.
        OnDisconnect?.Invoke(CurrentIpAddress, disconnectEvent, errorMessage);
    }

    #endregion

    /// <summary>
    /// Builds one status item; any failure is rethrown with its configuration class and item id for
    /// context.
    /// </summary>
    private StatusItem CreateStatusItem(XmlNode settingsNode, XmlNode configNode, XElement r, ulong sensorTime)
    {
        StatusItem s = new StatusItem();

        try
        {
            s.SensorTime = sensorTime;
            // Without attributes on the configuration node, the class, id, time and versions stay
            // unset.
            if (configNode.Attributes != null)
            {
                var attrConfId = configNode.Attributes?[Vsx.Attributes.ConfigClass.ToString()]?.Value;
                if (attrConfId == null)
                {
                    throw new Exception("ConfigId is null");
                }

                s.ConfigurationClass = attrConfId;

                var attrParamId = (string)r.Attribute(Vsx.Attributes.Id.ToString());
                if (attrParamId == null)
                {
                    throw new Exception("StatusItemId is null");
                }

                s.StatusItemId = attrParamId;

                var attrTime = (string)r.Attribute(Vsx.Attributes.TimeStamp.ToString());
                // A missing or unparsable time stamp becomes 0.
                s.Time = ulong.TryParse(attrTime, out var pddTimestamp) ? pddTimestamp : 0;

                ushort settVer;
                // A missing or unparsable settings version becomes 1; the configuration version
                // below follows the same rule.
                s.SettingsVersion =
                    settingsNode.Attributes?[Vsx.Attributes.SettingsVersion.ToString()] == null
                    || !ushort.TryParse(settingsNode.Attributes?[Vsx.Attributes.SettingsVersion.ToString()]?.Value,
                        out settVer)
                        ? (ushort)1
                        : settVer;

                ushort confVer;
                s.ConfigVersion =
                    configNode.Attributes?[Vsx.Attributes.SettingsVersion.ToString()] == null
                    || !ushort.TryParse(configNode.Attributes?[Vsx.Attributes.SettingsVersion.ToString()]?.Value,
                        out confVer)
                        ? (ushort)1
                        : confVer;
            }

            var attrName = (string)r.Attribute(Vsx.Attributes.Name.ToString());
            if (attrName != null)
            {
                s.Name = attrName;
            }

            s.ValueType =
                Vsx.GetEnumFromStringWithException<Vsx.ValueTypes>(
                    (string)r.Attribute(Vsx.Attributes.ValueType.ToString()));
            s.Value = SetValueType(s.ValueType, (string)r.Attribute(Vsx.Attributes.VectorValue.ToString()));

            //special feature items (like combobox contents)
            s.Items = new List<IItemTuple>();
            // List entries are read only for string-typed items; an entry without an id or name
            // throws.
            if (s.ValueType.ToString().ToUpper(CultureInfo.InvariantCulture) ==
                Vsx.ValueTypes.String.ToString().ToUpper(CultureInfo.InvariantCulture))
            {
                s.Items.AddRange((from x in r.Descendants(Vsx.Elements.ListEntry.ToString())
                                  select new ItemTuple
                                  {
                                      Id =
                                          x.Attribute(Vsx.Attributes.Id.ToString())?.Value ??
                                          throw new Exception("Null is not allowed as combobox item id."),
                                      Name =
                                          x.Attribute(Vsx.Attributes.Name.ToString())?.Value ??
                                          throw new Exception("Null is not allowed as combobox item name.")
                                  }).ToList());
            }
        }
        catch (Exception ex)
        {
            throw new Exception(
                $"Error parsing status item with configuration class {s.ConfigurationClass} and status item id {s.StatusItemId}: {ex.Message}",
                ex);
        }

        return s;
    }

    /// <summary>
    /// Builds one parameter; id, name, type and value type are required and throw when missing;
    /// other fields fall back to defaults.
    /// </summary>
    private Parameter CreateParameter(XmlNode settingsNode, XmlNode configNode, XElement r)
    {
        Parameter p = new Parameter();

        try
        {

            var attrConfId = configNode.Attributes?[Vsx.Attributes.Id.ToString()]?.Value;
            if (attrConfId == null)
            {
                throw new Exception("ConfigId is null");
            }

            p.ConfigId = attrConfId;
            p.ConfigType = configNode.Attributes?[Vsx.Attributes.Type.ToString()]?.Value ?? string.Empty;

            var attrParamId = (string)r.Attribute(Vsx.Attributes.Id.ToString());
            if (attrParamId == null)
            {
                throw new Exception("ParameterId is null");
            }

            p.ParameterId = attrParamId;

            ushort settVer;
            // A missing or unparsable version becomes 1, for both settings and configuration
            // versions.
            p.SettingsVersion =
                settingsNode.Attributes?[Vsx.Attributes.SettingsVersion.ToString()]?.Value == null
                || !ushort.TryParse(settingsNode.Attributes?[Vsx.Attributes.SettingsVersion.ToString()]?.Value,
                    out settVer)
                    ? (ushort)1
                    : settVer;

            ushort confVer;
            p.ConfigVersion =
                configNode.Attributes?[Vsx.Attributes.SettingsVersion.ToString()]?.Value == null
                || !ushort.TryParse(configNode.Attributes?[Vsx.Attributes.SettingsVersion.ToString()]?.Value,
                    out confVer)
                    ? (ushort)1
                    : confVer;

            var attrName = (string)r.Attribute(Vsx.Attributes.Name.ToString());
            if (attrName == null)
            {
                throw new Exception("Parameter name is null");
            }

            p.Name = attrName;
            // The device name "RadioButtons" is mapped to RadioButtonsList; other types must match
            // an enum name.
            p.Type = (string)r.Attribute(Vsx.Attributes.Type.ToString()) == "RadioButtons"
                ? Vsx.ParameterTypes.RadioButtonsList
                : Vsx.GetEnumFromStringWithException<Vsx.ParameterTypes>(
                    (string)r.Attribute(Vsx.Attributes.Type.ToString()));
            p.ValueType = Vsx.GetEnumFromStringWithException<Vsx.ValueTypes>(
                (string)r.Attribute(Vsx.Attributes.ValueType.ToString()));

            // Only "1" counts as true; a missing attribute gives false.
            p.Enable = (string)r.Attribute(Vsx.Attributes.Enable.ToString()) == "1";
            p.Visible = (string)r.Attribute(Vsx.Attributes.Visible.ToString()) == "1";

            p.Min = SetValueType(p.ValueType, (string)r.Attribute(Vsx.Attributes.VectorMin.ToString()));
            p.Max = SetValueType(p.ValueType, (string)r.Attribute(Vsx.Attributes.VectorMax.ToString()));
            p.Step = SetValueType(p.ValueType, (string)r.Attribute(Vsx.Attributes.VectorStep.ToString()));
            p.Value = SetValueType(p.ValueType, (string)r.Attribute(Vsx.Attributes.VectorValue.ToString()));
            p.DefaultValue = SetValueType(p.ValueType, (string)r.Attribute(Vsx.Attributes.VectorDefault.ToString()));

            p.UserLevel = (string)r.Attribute(Vsx.Attributes.UserLevelMask.ToString()) ?? string.Empty;
            p.Unit = (string)r.Attribute(Vsx.Attributes.Unit.ToString()) ?? string.Empty;

            //special feature items (like combobox contents)
            p.Items = new List<IItemTuple>();
            // Only list-based types get items; an entry without id or name throws.
            if (p.Type is Vsx.ParameterTypes.ComboBox or Vsx.ParameterTypes.FileSelectionRead
                or Vsx.ParameterTypes.RadioButtonsList)
            {
                p.Items.AddRange((from x in r.Descendants(Vsx.Elements.ListEntry.ToString())
                                  select new ItemTuple
                                  {
                                      Id =
                                          x.Attribute(Vsx.Attributes.Id.ToString())?.Value ??
                                          throw new Exception("Null is not allowed as combobox item id."),
                                      Name =
                                          x.Attribute(Vsx.Attributes.Name.ToString())?.Value ??
                                          throw new Exception("Null is not allowed as combobox item name.")
                                  }).ToList());
            }

            // Int and Float parameters without a step get one: 0.1 for floating value types,
            // otherwise 1.
            if (p.Type is Vsx.ParameterTypes.Int or Vsx.ParameterTypes.Float && p.Step == null)
            {
                if (p.ValueType is Vsx.ValueTypes.F or Vsx.ValueTypes.D)
                {
                    p.Step = 0.1f;
                }
                else
                {
                    p.Step = 1;
                }
            }
        }
        catch (Exception ex)
        {
            throw new Exception(
                $"Error parsing parameter with configID {p.ConfigId} and paramID {p.ParameterId}: {ex.Message}", ex);
        }

        return p;
    }

    /// <summary>
    /// Turns a wire string into a typed value; null and empty strings are returned unchanged, so a
    /// missing attribute stays null.
    /// </summary>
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
                case Vsx.ValueTypes.B:
                    // "1" and any casing of "true" give true; everything else gives false.
                    return valueString == "1" || valueString.ToUpper(CultureInfo.InvariantCulture) == "TRUE";
                case Vsx.ValueTypes.X:
                case Vsx.ValueTypes.L:
                case Vsx.ValueTypes.I:
                case Vsx.ValueTypes.W:
                    // Integer types are parsed with the current culture; a value outside the long
                    // range throws.
                    return long.Parse(valueString);
                case Vsx.ValueTypes.F:
                case Vsx.ValueTypes.D:
                    // "NaN" in any casing is accepted; other values are parsed with the invariant
                    // culture, so "1.5" always uses a dot.
                    return valueString.ToUpper(CultureInfo.InvariantCulture) == "NAN"
                        ? double.NaN
                        : double.Parse(valueString, CultureInfo.InvariantCulture);
                default:
                    return valueString;
            }
        }
        catch (Exception ex)
        {
            // Wrapped so callers see the offending value and its type.
            throw new Exception($"Cannot convert value {valueString} to value type {valueType}", ex);
        }
    }

    /// <summary>
    /// Not thread-safe: concurrent requests may get the same id, and AddOrUpdate would then replace
    /// the first pending object.
    /// </summary>
    private ushort NextPackageId
    {
        get
        {
            _nextPackageId++;
            // After 65535 the counter wraps to 0; 0 is reserved for replies without an id, so it
            // jumps to 16.
            if (_nextPackageId == 0)
            {
                _nextPackageId = 16;
            }

            return _nextPackageId;
        }
    }

    private async Task<(bool Success, List<IParameter> ParametersList, Error Error)> GetParameterSet(
        Vsx.Modifiers command)
    {
        XmlNode settingsNode;
        List<IParameter> allParameterList = new List<IParameter>(0);

        TcsParameterDataReceived getAllDataTcs = new TcsParameterDataReceived();
        var nextPackageId = NextPackageId;
        _taskCompletionList.AddOrUpdate(nextPackageId, getAllDataTcs,
            (_, _) => getAllDataTcs);

        DataModifier expectedModifier;
        switch (command)
        {
            case Vsx.Modifiers.GetAll:
                expectedModifier = DataModifier.GetAll;
                _vsxFactory.GetAllParametersFromSensor(nextPackageId, DefaultConnId);
                break;
            case Vsx.Modifiers.LoadSettings:
                expectedModifier = DataModifier.GetConfig;
                _vsxFactory.LoadSensorSettings(nextPackageId, DefaultConnId);
                break;
            case Vsx.Modifiers.ResetSensor:
                expectedModifier = DataModifier.ResetSensor;
                _vsxFactory.ResetSensor(nextPackageId, DefaultConnId);
                break;
            default:
                return (false, allParameterList, new Error { Id = ErrorId.InvalidCommandSent, Message = "Invalid command sent" });
        }

        var tupleAwait = await AwaitAndCheckTcsPackage(getAllDataTcs, nextPackageId, "get parameter set");
        if (!tupleAwait.Success)
        {
            return (false, allParameterList, tupleAwait.Error);
        }

        // The reply must carry the modifier of the sent command; a reply of another kind counts as
        // no data.
        if (getAllDataTcs.TaskCompletionSource.Task.Result && getAllDataTcs.Modifier == expectedModifier)
        {
            settingsNode = getAllDataTcs.ParameterNode;
            try
            {
                // A null settings node gives an empty list that still counts as success.
                if (settingsNode != null)
                {
                    foreach (XmlNode configNode in settingsNode.ChildNodes)
                    {
                        using (var reader = new XmlNodeReader(configNode))
                        {
                            var options = XDocument.Load(reader);

                            var resParameterList =
                                (from r in options.Descendants(Vsx.Elements.Vector.ToString())
                                 select CreateParameter(settingsNode, configNode, r)).ToList();

                            allParameterList.AddRange(resParameterList);
                        }
                    }
                }
            }
            catch (Exception errorAnalysis)
            {
                return (false, allParameterList, new Error { Id = ErrorId.ErrorParsingXmlData, Message = errorAnalysis.Message });
            }
        }
        else
        {
            return (false, allParameterList, new Error { Id = ErrorId.NoValidDataReceivedFromDevice, Message = "No device data received" });
        }

        return (true, allParameterList, new Error());
    }

    private async Task<(bool Success, List<IStatusItem> StatusItemsList, Error Error)> GetDeviceStatusItemSet(
        Vsx.Modifiers command)
    {
        TcsDeviceStatusData deviceStatusDataTcs = new TcsDeviceStatusData();
        var nextPackageId = NextPackageId;
        _taskCompletionList.AddOrUpdate(nextPackageId, deviceStatusDataTcs, (_, _) => deviceStatusDataTcs);

        switch (command)
        {
            case Vsx.Modifiers.GetStatus:
                _vsxFactory.GetSensorStatus(nextPackageId, DefaultConnId);
                break;
            case Vsx.Modifiers.SubscribeStatus:
                _vsxFactory.SubscribeSensorStatus(nextPackageId, DefaultConnId);
                break;
            default:
                return (false, new List<IStatusItem>(0), new Error { Id = ErrorId.InvalidCommandSent, Message = "Invalid command sent" });
        }

        var tupleAwait = await AwaitAndCheckTcsPackage(deviceStatusDataTcs, nextPackageId, "get device status");

        return (tupleAwait.Success, deviceStatusDataTcs.AllStatusItems ??= new List<IStatusItem>(0),
            tupleAwait.Error);
    }

    /// <summary>
    /// Wraps the parameter values into a complete SetData request, grouped by ConfigId as in
    /// UploadParameterSet; parameterList must not be empty because the first element gives the
    /// settings version.
    /// </summary>
    private (bool Success, XElement ParameterXmlDataNode, Error Error) CreateXmlFromParameterList(
            List<Parameter> parameterList)
    {
        XElement parameterXmlNodes;
        try
        {
            XElement xmlNodes =
                new XElement(Vsx.Elements.Settings
                    .ToString());

            foreach (var param in parameterList)
            {
                var configElements = from item in xmlNodes.Elements(Vsx.Elements.Configuration.ToString())
                                     where item.Attribute(Vsx.Attributes.Id.ToString())?.Value == param.ConfigId
                                     select item;
                var configElementArray = configElements as XElement[] ?? configElements.ToArray();

                XElement xmlConfigNode;
                if (configElementArray.Any())
                {
                    xmlConfigNode = configElementArray.First();
                }
                else
                {
                    xmlConfigNode = new XElement(Vsx.Elements.Configuration.ToString(),
                        new XAttribute(Vsx.Attributes.Id.ToString(), param.ConfigId),
                        new XAttribute(Vsx.Attributes.SettingsVersion.ToString(), param.ConfigVersion));
                    xmlNodes.Add(xmlConfigNode);
                }

                xmlConfigNode.Add(new XElement(Vsx.Elements.Vector.ToString(),
                    new XAttribute(Vsx.Attributes.Id.ToString(), param.ParameterId),
                    new XAttribute(Vsx.Attributes.VectorValue.ToString(), param.Value ?? string.Empty)));
            }

            //wrapping into xml command
            parameterXmlNodes = new XElement(Vsx.Elements.ContainerRequest.ToString(),
                new XAttribute(Vsx.FunctionAttributes.Function.ToString(), Vsx.Modifiers.SetData.ToString()),
                new XAttribute(Vsx.FunctionAttributes.FunctionConstant.ToString(),
                    Vsx.ConstantValues.Const1.ToString()),
                new XAttribute(Vsx.FunctionAttributes.FunctionVersion.ToString(),
                    Vsx.ConstantValues.Const2.ToString()),
                new XElement(Vsx.Elements.Sensor.ToString(),
                    new XAttribute(Vsx.Attributes.Type.ToString(), _vsxFactory.CurrentDeviceInformation.SensorType),
                    new XAttribute(Vsx.Attributes.Name.ToString(), _vsxFactory.CurrentDeviceInformation.SensorName),
                    xmlNodes,
                    new XAttribute(Vsx.Attributes.SettingsVersion.ToString(), parameterList[0].SettingsVersion)));
        }
        catch (Exception ex)
        {
            return (false, null, new Error { Id = ErrorId.ErrorParsingXmlData, Message = "Error parsing parameter list: " + ex.Message });
        }

        return (true, parameterXmlNodes, new Error());
    }

    /// <summary>
    /// Parses every Vector element of every configuration; a null node gives an empty list with
    /// success, and the first bad parameter stops parsing and returns what was parsed so far.
    /// </summary>
    private (bool Success, List<IParameter> ParamList, Error Error) CreateParameterList(XmlNode settingsNode)
    {
        var resComplete = new List<IParameter>();

        if (settingsNode != null)
        {
            try
            {
                foreach (XmlNode configNode in settingsNode.ChildNodes)
                {
                    using (var reader = new XmlNodeReader(configNode))
                    {
                        var options = XDocument.Load(reader);

                        List<Parameter> resParameterList =
                            (from r in options.Descendants(Vsx.Elements.Vector.ToString())
                             select CreateParameter(settingsNode, configNode, r)).ToList();

                        resComplete.AddRange(resParameterList);
                    }
                }
            }
            catch (Exception errorAnalysis)
            {
                return (false, resComplete, new Error { Id = ErrorId.ErrorParsingXmlData, Message = errorAnalysis.Message });
            }
        }

        return (true, resComplete, new Error());
    }

    /// <summary>
    /// Waits up to WaitTimeout ms; on timeout the pending entry is removed so a late reply finds
    /// nothing.
    /// </summary>
    private async Task<(bool Success, Error Error)> AwaitAndCheckTcsPackage(IVsxSensorEvent tcsSensorEvent,
        ushort packageId, string functionName)
    {
        await Task.WhenAny(tcsSensorEvent.TaskCompletionSource.Task, Task.Delay(WaitTimeout)).ConfigureAwait(false);

        if (!tcsSensorEvent.TaskCompletionSource.Task.IsCompleted)
        {
            _taskCompletionList.TryRemove(packageId, out _);
            return (false,
                new Error { Id = ErrorId.NoValidDataReceivedFromDevice, Message = $"Asking for {functionName} but no answer from device received" });
        }

        // False means a reply of the wrong kind reached this request.
        if (!tcsSensorEvent.TaskCompletionSource.Task.Result)
        {
            return (false, new Error { Id = ErrorId.UnexpectedAnswerFromDevice, Message = "Invalid answer from device received" });
        }

        // The handler filled Error when Succ is false.
        if (!tcsSensorEvent.Succ)
        {
            return (false, tcsSensorEvent.Error);
        }

        return (true, new Error());
    }

    private bool CheckUserName(string username)
    {
        return _userNameRegex.IsMatch(username);
    }

    private (bool Success, string PasswordBase64) CheckAndCodeBase64Password(string passwordToEncode)
    {
        //if no password available after this feature, do not encode
        if (passwordToEncode == string.Empty)
        {
            return (true, passwordToEncode);
        }

        // check if printable ASCII chars are really in password (see here https://de.wikipedia.org/wiki/American_Standard_Code_for_Information_Interchange#Druckbare_Zeichen)
        if (!_passwordRegex.IsMatch(passwordToEncode))
        {
            return (false, string.Empty);
        }

        // Example: "abc" becomes "YWJj".
        var base64String = Convert.ToBase64String(Encoding.ASCII.GetBytes(passwordToEncode));
        return (true, base64String);
    }


    private string CreateXmlString(string inputString)
    {
        // Escapes the five XML special characters; null gives an empty string.
        return SecurityElement.Escape(inputString) ?? string.Empty;
    }

    #endregion
}
