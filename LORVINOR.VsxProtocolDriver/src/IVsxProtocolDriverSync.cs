/*
 * Declares the blocking counterpart of IVsxProtocolDriver: the same properties and events, with
 * each method returning its tuple directly instead of a Task. It is a subset of that interface. It
 * has no member for the firmware state channel, the grabber strategies, the feature and parameter
 * list queries, multi-value and list uploads, device reset, or reading log messages.
 * VsxProtocolDriverSyncImpl implements it by forwarding to one wrapped asynchronous driver, so
 * both objects share a single connection and a single state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LORVINOR.VsxProtocolDriver.Types;
using Vsx = LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver
{
    /// <summary>
    ///     Communication with a VSX device (blocking). Created by <see cref="VsxProtocolDriverSync.InitTcpDevice" />
    ///     or <see cref="VsxProtocolDriverSync.InitSerialDevice" />. Each method runs the member of the same name
    ///     of <see cref="IVsxProtocolDriver" /> and waits for its result.
    /// </summary>
    public interface IVsxProtocolDriverSync : IDisposable
    {
        /// <summary>
        /// The value is shared with the wrapped asynchronous driver, so setting it here sets it
        /// there too.
        /// </summary>
        int WaitTimeout { get; set; }
        /// <summary>
        /// Each of these properties is read from the wrapped driver on every access; the wrapper
        /// caches nothing.
        /// </summary>
        bool Connected { get; }
        int MissingContainerFramesCounter { get; }
        int MissingLogMessagesCounter { get; }
        int DynamicContainerQueueSize { get; }
        int NumberOfCachedContainers { get; }
        int LogMessageQueueSize { get; }

        /// <summary>
        /// Subscribing to any of these events attaches the handler to the wrapped asynchronous
        /// driver's event of the same name.
        /// </summary>
        event Action<string, DisconnectEvent, string> OnDisconnect;
        event Action<DeviceStatusScope, List<IStatusItem>> OnDeviceStatusReceived;
        event Action<IVsxSessionData> OnSessionMessageReceived;

        (bool connected, IError error) Connect(int timeout_ms = 1000);
        (bool connected, IError error) ConnectAndLogin(string username, string password, int timeout_ms = 1000);
        (bool result, IError error) Disconnect();
        (bool result, IError error) ReConnectTcpDevice(string ipAddress, int port = 50005);
        (bool result, IError error) ReConnectAndLoginTcpDevice(string ipAddress, string username, string password, int port = 50005);
        (bool connected, IError error) ReConnectSerialDevice(string serialPort, int baudrate, SerialConnectionType connectionType);

        (bool success, IVsxDeviceInformation deviceInfo, IError error) GetDeviceInformation();
        (bool check, object value, IError error) GetSingleParameterValue(IParameter parameter);
        (bool check, object value, IError error) GetSingleParameterValue(ushort settingsVersion, ushort configVersion, string configId, string parameterId);
        (bool check, List<IParameter> parameterList, IError error) SetSingleParameterValue(IParameter parameter, object value);
        (bool check, List<IParameter> parameterList, IError error) SetSingleParameterValue(ushort settingsVersion, ushort configVersion, string configId, string parameterId, object value);
        (bool success, IError error) SetNetworkSettings(string ipAddress, string networkMask, string gateway);
        (bool check, string responseCommand, string responseValue, string state, IError sendCommandError) SendTestSystemCommand(string command, string inputValue, int timeout = 5000);
        (bool result, IError error) DownloadParameterSet(string destinationFileName);
        (bool result, IError error) UploadParameterSet(string sourceFileName);
        (bool result, IError error) SaveParameterSetOnDevice();
        (bool result, List<IParameter> parameterList, IError error) LoadParameterSetOnDevice();
        (bool result, List<IParameter> parameterList, IError error) LoadDefaultParameterSetOnDevice();
        (bool result, IError error) InitializeDevice(string password, Vsx.DeviceAuthenticationMode authenticationMode);
        (bool success, IError error) Logout();
        (bool result, IError error) SendSessionKeepAlive();
        (bool result, IError error) Login(string username, string password);
        (bool success, IError error) SetPassword(string authorizationUsername, string authorizationPassword, string username, string newPassword);

        (bool result, List<IStatusItem> deviceStatusList, IError error) GetAllDeviceStatusData();
        (bool result, IError error) SubscribeToDeviceStatusData();
        (bool result, IError error) UnsubscribeToDeviceStatusData();

        (bool result, IError error) UploadData(string filename);
        (bool result, IError error) SendXmlDataMessage(string xml);
        /// <summary>
        /// The grabber resets and GetCachedContainer involve no task. They return as soon as the
        /// wrapped driver's method returns.
        /// </summary>
        void ResetDynamicContainerGrabber(int bufferSize, Strategy strategy = 0);
        (bool result, IVsxDynamicContainer vsxDataContainer, int missingContainerFramesCounter, IError error) GetDynamicContainer(int timeoutMs = -1, CancellationTokenSource cts = null);
        IVsxDynamicContainer GetCachedContainer(int pos);
        /// <summary>
        /// This interface offers no GetLogMessage. The only log grabber state it shows is
        /// LogMessageQueueSize and MissingLogMessagesCounter.
        /// </summary>
        void ResetLogMessageGrabber(int bufferSize, int typeMask, Strategy strategy = 0);

        (bool check, IError error) SendFirmware(string filename, bool quitAfterFileSent = false);
    }
}
