/*
 * Declares the asynchronous contract for talking to one VSX device over TCP or a serial line. It
 * covers connecting and reconnecting, login and passwords, reading and writing parameters, status
 * subscription, buffered grabbing of dynamic containers and log messages, and firmware upload.
 * Nearly every operation returns a Task of a tuple whose first element is a bool and whose last is
 * an IError. IVsxProtocolDriverSync offers a blocking subset of these members, and its
 * implementation forwards each one to a driver of this type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using LORVINOR.VsxProtocolDriver.Types;
using Vsx = LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver
{
    /// <summary>
    ///     Communication with a VSX device (asynchronous). Created by <see cref="VsxProtocolDriver.InitTcpDevice" />
    ///     or <see cref="VsxProtocolDriver.InitSerialDevice" />; implemented by VsxProtocolDriverImpl.
    ///     The tuple element names are those of the implementation.
    /// </summary>
    public interface IVsxProtocolDriver : IDisposable
    {
        /// <summary>
        /// This property can be read and set at runtime. The blocking wrapper forwards both
        /// accessors here, so a value set through either object is the one both objects see.
        /// </summary>
        int WaitTimeout { get; set; }
        bool Connected { get; }
        /// <summary>
        /// This is a System.Threading.Channels reader, so consumers take firmware states with
        /// ReadAsync, TryRead or ReadAllAsync. IVsxProtocolDriverSync has no counterpart to it.
        /// </summary>
        ChannelReader<IFirmwareState> FirmwareStateChannelReader { get; }
        int MissingContainerFramesCounter { get; }
        int MissingLogMessagesCounter { get; }
        int DynamicContainerQueueSize { get; }
        int NumberOfCachedContainers { get; }
        int LogMessageQueueSize { get; }
        /// <summary>
        /// Both strategies are get-only here. The only members that take a Strategy are the two
        /// Reset...Grabber methods.
        /// </summary>
        Strategy ContainerGrabberStrategy { get; }
        Strategy LogGrabberStrategy { get; }

        event Action<string, DisconnectEvent, string> OnDisconnect;
        event Action<DeviceStatusScope, List<IStatusItem>> OnDeviceStatusReceived;
        event Action<IVsxSessionData> OnSessionMessageReceived;

        /// <summary>
        /// The timeout defaults to 1000. The blocking wrapper passes its timeout_ms argument
        /// through unchanged.
        /// </summary>
        Task<(bool connected, IError error)> Connect(int timeout = 1000);
        Task<(bool connected, IError error)> ConnectAndLogin(string username, string password, int timeout = 1000);
        Task<(bool result, IError error)> Disconnect();
        /// <summary>
        /// Both TCP reconnect methods take an IP address again and default the port to 50005, the
        /// same default as InitTcpDevice.
        /// </summary>
        Task<(bool result, IError error)> ReConnectTcpDevice(string ipAddress, int port = 50005);
        Task<(bool result, IError error)> ReConnectAndLoginTcpDevice(string ipAddress, string username, string password, int port = 50005);
        Task<(bool connected, IError error)> ReConnectSerialDevice(string serialPort, int baudrate, SerialConnectionType connectionType);

        Task<(bool success, IVsxDeviceInformation deviceInfo, IError error)> GetDeviceInformation();
        Task<(bool success, float xmlVersion, Hashtable deviceFeatures, IError error)> GetFeatureList();
        Task<(bool check, List<IParameter> parameterList, IError error)> GetParameterList();
        Task<(bool check, object value, IError error)> GetSingleParameterValue(IParameter parameter);
        Task<(bool check, object value, IError error)> GetSingleParameterValue(ushort settingsVersion, ushort configVersion, string configId, string parameterId);
        Task<(bool check, List<IParameter> parameterList, IError error)> SetSingleParameterValue(IParameter parameter, object value);
        /// <summary>
        /// The middle tuple element has no name, so through this interface it is read as Item2. The
        /// blocking wrapper returns the same tuple with that element named parameterList, which is
        /// allowed because tuple names are not part of the type.
        /// </summary>
        Task<(bool check, List<IParameter>, IError error)> SetSingleParameterValue(ushort settingsVersion, ushort configVersion, string configId, string parameterId, object value);
        Task<(bool check, List<IParameter> parameterList, IError error)> SetMultipleParameterValues(string sourceFileName);
        Task<(bool success, IError error)> SetNetworkSettings(string ipAddress, string networkMask, string gateway);
        Task<(bool check, string responseCommand, string responseValue, string state, IError sendCommandError)> SendTestSystemCommand(string command, string inputValue, int timeout = 5000);
        Task<(bool result, IError error)> DownloadParameterSet(string destinationFileName);
        Task<(bool result, IError error)> UploadParameterSet(string sourceFileName);
        Task<(bool result, List<IParameter> parameterList, IError error)> UploadParameterSet(IList<IParameter> parameterSet);
        Task<(bool result, IError error)> SaveParameterSetOnDevice();
        Task<(bool result, List<IParameter> parameterList, IError error)> LoadParameterSetOnDevice();
        Task<(bool result, List<IParameter> parameterList, IError error)> LoadDefaultParameterSetOnDevice();
        Task<(bool result, IError error)> InitializeDevice(string password, Vsx.DeviceAuthenticationMode authenticationMode);
        Task<(bool result, IError error)> ResetDevice();
        Task<(bool success, IError error)> Logout();
        Task<(bool result, IError error)> SendSessionKeepAlive();
        Task<(bool result, IError error)> Login(string username, string password);
        Task<(bool success, IError error)> SetPassword(string authorizationUsername, string authorizationPassword, string username, string newPassword);

        Task<(bool result, List<IStatusItem> deviceStatusList, IError error)> GetAllDeviceStatusData();
        Task<(bool result, IError error)> SubscribeToDeviceStatusData();
        Task<(bool result, IError error)> UnsubscribeToDeviceStatusData();

        Task<(bool result, IError error)> UploadData(string filename);
        Task<(bool result, IError error)> SendXmlDataMessage(string xml);
        /// <summary>
        /// A strategy of 0 selects the Strategy value whose underlying number is zero.
        /// </summary>
        void ResetDynamicContainerGrabber(int bufferSize, Strategy strategy = 0);
        /// <summary>
        /// The timeout defaults to -1, and a CancellationTokenSource is passed rather than a token.
        /// The result tuple also carries a missingContainerFramesCounter value alongside the
        /// MissingContainerFramesCounter property.
        /// </summary>
        Task<(bool result, IVsxDynamicContainer vsxDataContainer, int missingContainerFramesCounter, IError error)> GetDynamicContainer(int timeoutMs = -1, CancellationTokenSource cts = null);
        IVsxDynamicContainer GetCachedContainer(int pos);
        void ResetLogMessageGrabber(int bufferSize, int typeMask, Strategy strategy = 0);
        /// <summary>
        /// This has the same shape as GetDynamicContainer, but for log messages.
        /// IVsxProtocolDriverSync declares no counterpart to it.
        /// </summary>
        Task<(bool result, IVsxLogData vsxLogMessage, int missingLogMessagesCounter, IError error)> GetLogMessage(int timeoutMs = -1, CancellationTokenSource cts = null);

        Task<(bool check, IError error)> SendFirmware(string filename, bool quitAfterFileSent = false);
    }
}
