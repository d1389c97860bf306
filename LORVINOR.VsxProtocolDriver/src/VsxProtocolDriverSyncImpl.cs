/*
 * Adapts an asynchronous IVsxProtocolDriver into the blocking IVsxProtocolDriverSync by holding
 * one driver and forwarding every member to it. Properties, events and the three void or
 * plain-value methods pass straight through. Every Task-returning call goes through
 * AsyncUtil.RunSync, which starts the call on the thread pool and blocks the caller until its
 * tuple is ready. Beyond the driver reference the wrapper keeps no state, so the timeout,
 * counters, handlers and connection all live in the driver, and Dispose hands disposal to it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LORVINOR.VsxProtocolDriver.Types;
using Vsx = LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver
{
    /// <summary>
    ///     The implementation of IVsxProtocolDriverSync: each member runs the asynchronous member of the same
    ///     name of the wrapped driver and blocks until it has finished.
    /// </summary>
    internal class VsxProtocolDriverSyncImpl : IVsxProtocolDriverSync
    {
        /// <summary>
        /// This is the only field. It is set once in the private constructor and never replaced, so
        /// every member acts on the same driver.
        /// </summary>
        private readonly IVsxProtocolDriver _driver;

        /// <summary>
        /// The constructor is private, so instances come only from InitTcpDevice and
        /// InitSerialDevice below.
        /// </summary>
        private VsxProtocolDriverSyncImpl(IVsxProtocolDriver driver)
        {
            _driver = driver;
        }

        /// <summary>
        /// Builds the asynchronous driver through the public VsxProtocolDriver facade and wraps it.
        /// Nothing is connected yet; Connect must be called first.
        /// </summary>
        internal static IVsxProtocolDriverSync InitTcpDevice(string ipAddress, int port)
        {
            return new VsxProtocolDriverSyncImpl(VsxProtocolDriver.InitTcpDevice(ipAddress, port));
        }

        /// <summary>
        /// The sensor type is given only here, because ReConnectSerialDevice has no such parameter.
        /// </summary>
        internal static IVsxProtocolDriverSync InitSerialDevice(string serialPort, int baudrate, string sensorType, SerialConnectionType connectionType)
        {
            return new VsxProtocolDriverSyncImpl(VsxProtocolDriver.InitSerialDevice(serialPort, baudrate, sensorType, connectionType));
        }

        /// <summary>
        ///     Runs an asynchronous method to its end from synchronous code.
        /// </summary>
        internal static class AsyncUtil
        {
            /// <summary>
            /// TaskScheduler.Default is named explicitly because Task.Factory would use
            /// TaskScheduler.Current. A call made from inside a task on a custom scheduler would
            /// then queue work on that scheduler; with this factory the work always goes to the
            /// thread pool.
            /// </summary>
            private static readonly TaskFactory TaskFactory = new TaskFactory(CancellationToken.None, TaskCreationOptions.None, TaskContinuationOptions.None, TaskScheduler.Default);

            /// <summary>
            ///     Starts the task on the thread pool, so that no synchronization context of the caller is captured,
            ///     and waits for its result. An exception of the task is thrown as it is, not wrapped.
            /// </summary>
            public static T RunSync<T>(Func<Task<T>> func)
            {
                // StartNew yields a Task<Task<T>>, and Unwrap turns it into one Task<T> that
                // completes when the inner task does. GetResult then blocks and rethrows the
                // task's first exception itself rather than an AggregateException. Because func
                // starts on a pool thread, the caller's SynchronizationContext is not current
                // there, so the driver's awaits do not try to resume on a thread this call is
                // blocking.
                return TaskFactory.StartNew(func).Unwrap().GetAwaiter().GetResult();
            }
        }

        public int WaitTimeout
        {
            get => _driver.WaitTimeout;
            set => _driver.WaitTimeout = value;
        }

        /// <summary>
        /// Each read asks the driver, so counters and queue sizes are current at the moment of the
        /// call.
        /// </summary>
        public bool Connected => _driver.Connected;
        public int MissingContainerFramesCounter => _driver.MissingContainerFramesCounter;
        public int MissingLogMessagesCounter => _driver.MissingLogMessagesCounter;
        public int DynamicContainerQueueSize => _driver.DynamicContainerQueueSize;
        public int NumberOfCachedContainers => _driver.NumberOfCachedContainers;
        public int LogMessageQueueSize => _driver.LogMessageQueueSize;

        /// <summary>
        /// These accessors have no backing field and put the handler onto the driver's event.
        /// Removal therefore works through either object, provided the same delegate instance is
        /// used.
        /// </summary>
        public event Action<string, DisconnectEvent, string> OnDisconnect
        {
            add => _driver.OnDisconnect += value;
            remove => _driver.OnDisconnect -= value;
        }

        public event Action<DeviceStatusScope, List<IStatusItem>> OnDeviceStatusReceived
        {
            add => _driver.OnDeviceStatusReceived += value;
            remove => _driver.OnDeviceStatusReceived -= value;
        }

        public event Action<IVsxSessionData> OnSessionMessageReceived
        {
            add => _driver.OnSessionMessageReceived += value;
            remove => _driver.OnSessionMessageReceived -= value;
        }

        /// <summary>
        /// The lambda delays the driver call until it runs on the pool thread, so the part of
        /// Connect before its first await also runs there. timeout_ms is passed unchanged.
        /// </summary>
        public (bool connected, IError error) Connect(int timeout_ms = 1000) => AsyncUtil.RunSync(() => _driver.Connect(timeout_ms));

        public (bool connected, IError error) ConnectAndLogin(string username, string password, int timeout_ms = 1000) => AsyncUtil.RunSync(() => _driver.ConnectAndLogin(username, password, timeout_ms));

        /// <summary>
        /// A method group works here because Disconnect takes no arguments. The delegate is bound
        /// to _driver when this line runs.
        /// </summary>
        public (bool result, IError error) Disconnect() => AsyncUtil.RunSync(_driver.Disconnect);

        public (bool result, IError error) ReConnectTcpDevice(string ipAddress, int port = 50005) => AsyncUtil.RunSync(() => _driver.ReConnectTcpDevice(ipAddress, port));

        public (bool result, IError error) ReConnectAndLoginTcpDevice(string ipAddress, string username, string password, int port = 50005) => AsyncUtil.RunSync(() => _driver.ReConnectAndLoginTcpDevice(ipAddress, username, password, port));

        public (bool connected, IError error) ReConnectSerialDevice(string serialPort, int baudrate, SerialConnectionType connectionType) => AsyncUtil.RunSync(() => _driver.ReConnectSerialDevice(serialPort, baudrate, connectionType));

        public (bool success, IVsxDeviceInformation deviceInfo, IError error) GetDeviceInformation() => AsyncUtil.RunSync(_driver.GetDeviceInformation);

        public (bool check, object value, IError error) GetSingleParameterValue(IParameter parameter) => AsyncUtil.RunSync(() => _driver.GetSingleParameterValue(parameter));

        public (bool check, object value, IError error) GetSingleParameterValue(ushort settingsVersion, ushort configVersion, string configId, string parameterId) => AsyncUtil.RunSync(() => _driver.GetSingleParameterValue(settingsVersion, configVersion, configId, parameterId));

        public (bool check, List<IParameter> parameterList, IError error) SetSingleParameterValue(IParameter parameter, object value) => AsyncUtil.RunSync(() => _driver.SetSingleParameterValue(parameter, value));

        /// <summary>
        /// The driver's tuple leaves the list element unnamed. Returning it with parameterList
        /// named is an identity conversion.
        /// </summary>
        public (bool check, List<IParameter> parameterList, IError error) SetSingleParameterValue(ushort settingsVersion, ushort configVersion, string configId, string parameterId, object value) => AsyncUtil.RunSync(() => _driver.SetSingleParameterValue(settingsVersion, configVersion, configId, parameterId, value));

        public (bool success, IError error) SetNetworkSettings(string ipAddress, string networkMask, string gateway) => AsyncUtil.RunSync(() => _driver.SetNetworkSettings(ipAddress, networkMask, gateway));

        public (bool check, string responseCommand, string responseValue, string state, IError sendCommandError) SendTestSystemCommand(string command, string inputValue, int timeout = 5000) => AsyncUtil.RunSync(() => _driver.SendTestSystemCommand(command, inputValue, timeout));

        public (bool result, IError error) DownloadParameterSet(string destinationFileName) => AsyncUtil.RunSync(() => _driver.DownloadParameterSet(destinationFileName));

        public (bool result, IError error) UploadParameterSet(string sourceFileName) => AsyncUtil.RunSync(() => _driver.UploadParameterSet(sourceFileName));

        public (bool result, IError error) SaveParameterSetOnDevice() => AsyncUtil.RunSync(_driver.SaveParameterSetOnDevice);

        public (bool result, List<IParameter> parameterList, IError error) LoadParameterSetOnDevice() => AsyncUtil.RunSync(_driver.LoadParameterSetOnDevice);

        public (bool result, List<IParameter> parameterList, IError error) LoadDefaultParameterSetOnDevice() => AsyncUtil.RunSync(_driver.LoadDefaultParameterSetOnDevice);

        public (bool result, IError error) InitializeDevice(string password, Vsx.DeviceAuthenticationMode authenticationMode) => AsyncUtil.RunSync(() => _driver.InitializeDevice(password, authenticationMode));

        public (bool success, IError error) Logout() => AsyncUtil.RunSync(_driver.Logout);

        public (bool result, IError error) SendSessionKeepAlive() => AsyncUtil.RunSync(_driver.SendSessionKeepAlive);

        public (bool result, IError error) Login(string username, string password) => AsyncUtil.RunSync(() => _driver.Login(username, password));

        public (bool success, IError error) SetPassword(string authorizationUsername, string authorizationPassword, string username, string newPassword) => AsyncUtil.RunSync(() => _driver.SetPassword(authorizationUsername, authorizationPassword, username, newPassword));

        public (bool result, List<IStatusItem> deviceStatusList, IError error) GetAllDeviceStatusData() => AsyncUtil.RunSync(_driver.GetAllDeviceStatusData);

        public (bool result, IError error) SubscribeToDeviceStatusData() => AsyncUtil.RunSync(_driver.SubscribeToDeviceStatusData);

        public (bool result, IError error) UnsubscribeToDeviceStatusData() => AsyncUtil.RunSync(_driver.UnsubscribeToDeviceStatusData);

        public (bool result, IError error) UploadData(string filename) => AsyncUtil.RunSync(() => _driver.UploadData(filename));

        public (bool result, IError error) SendXmlDataMessage(string xml) => AsyncUtil.RunSync(() => _driver.SendXmlDataMessage(xml));

        /// <summary>
        /// This does not go through RunSync: the driver's method returns void, so it runs directly
        /// on the caller's thread.
        /// </summary>
        public void ResetDynamicContainerGrabber(int bufferSize, Strategy strategy = 0) => _driver.ResetDynamicContainerGrabber(bufferSize, strategy);

        /// <summary>
        /// Blocks the calling thread until the driver's task finishes, so with the default
        /// timeoutMs of -1 the length of the wait is up to the driver. While this thread waits,
        /// only another thread can cancel cts.
        /// </summary>
        public (bool result, IVsxDynamicContainer vsxDataContainer, int missingContainerFramesCounter, IError error) GetDynamicContainer(int timeoutMs = -1, CancellationTokenSource cts = null) => AsyncUtil.RunSync(() => _driver.GetDynamicContainer(timeoutMs, cts));

        public IVsxDynamicContainer GetCachedContainer(int pos) => _driver.GetCachedContainer(pos);

        public void ResetLogMessageGrabber(int bufferSize, int typeMask, Strategy strategy = 0) => _driver.ResetLogMessageGrabber(bufferSize, typeMask, strategy);

        /// <summary>
        /// Blocks until the driver's SendFirmware task completes.
        /// </summary>
        public (bool check, IError error) SendFirmware(string filename, bool quitAfterFileSent = false) => AsyncUtil.RunSync(() => _driver.SendFirmware(filename, quitAfterFileSent));

        /// <summary>
        /// The wrapper owns no other resource. Disposing it disposes the driver created in
        /// InitTcpDevice or InitSerialDevice.
        /// </summary>
        public void Dispose() => _driver.Dispose();
    }
}
