/*
 * Base class for VSX device clients, sitting on a StreamTransport and handling the two directions
 * separately. Outgoing messages from the Send methods go into a locked queue, and a background
 * send loop writes them one at a time; firmware update messages go through
 * VsxTransport.SendFirmwareFile. Subclass listeners hand incoming messages to ProcessMessage,
 * which puts images and containers into ContainerMessageList, puts logs into LogMessageList and
 * raises vsxDataReceived for everything else. Connect rebuilds the receive lists and restarts the
 * send loop if Disconnect cancelled it; Disconnect stops the loop, disposes the lists and closes
 * the transport.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using LORVINOR.Foundation.Communication.Vsx.Message;
using LORVINOR.Types;
using System.Collections.Generic;
using LORVINOR.Foundation.Communication.Vsx.Transport;
using System.IO;

namespace LORVINOR.Foundation.Communication.Vsx.Device
{
    public abstract class VsxDevice : IVsxClient
    {
        #region Constructor

        /// <summary>
        /// Transport progress events are relayed through this client's own events. The send loop
        /// starts right away, so no separate start call is needed before messages can be queued.
        /// </summary>
        internal VsxDevice(StreamTransport transport)
        {
            this._transport = transport;
            this._transport.vsxDataBeginReceived -= _transport_vsxDataBeginReceived;
            this._transport.vsxDataProgressReceived -= transport_vsxDataProgressReceived;
            this._transport.vsxDataEndReceived -= _transport_vsxDataEndReceived;
            this._transport.vsxDataBeginReceived += _transport_vsxDataBeginReceived;
            this._transport.vsxDataProgressReceived += transport_vsxDataProgressReceived;
            this._transport.vsxDataEndReceived += _transport_vsxDataEndReceived;
            _sendMessagesQueue = new Queue<IVsxMessage>();
            _autoResetEventSend = new AutoResetEvent(false);
            _cancellationToken = new CancellationTokenSource();
            _sendTask = Task.Run(() => ListenSendQueue());
        }

        public StreamTransport Transport
        {
            get => _transport;
            internal set => _transport = value;
        }

        #endregion Constructor

        #region Device Control

        /// <summary>
        /// Connects to the Device
        /// </summary>
        public void Connect()
        {
            // Each list holds one element and drops the older one, so readers only ever get the
            // most recent container and log message. Replacing the lists also discards anything
            // left over from an earlier session.
            ContainerMessageList = new BlockingList<IVsxDynamicContainer>(1, Strategy.DROP_OLDEST);
            LogMessageList = new BlockingList<VsxLogMessage>(1, Strategy.DROP_OLDEST);
            // This is true only after Disconnect cancelled the previous token. In that case the
            // old send loop has ended, and a new loop with a fresh token is needed.
            if (_cancellationToken.IsCancellationRequested)
            {
                _cancellationToken = new CancellationTokenSource();
                _sendTask = Task.Run(() => ListenSendQueue());
            }
            Transport.Connect();
        }

        public bool Connected => Transport.Connected;

        /// <summary>
        /// Disconnects from the Device
        /// </summary>
        public virtual void Disconnect()
        {
            // Cancelling first lets the send loop leave its while condition. Clearing the queue
            // drops messages that were never sent.
            _cancellationToken?.Cancel();
            lock (_sendMessagesQueue)
            {
                _sendMessagesQueue.Clear();
            }
            // Wakes the send loop from its untimed WaitOne so it can see the cancellation; without
            // this Set the Wait below would block.
            _autoResetEventSend.Set();
            // Wait returns when the send loop has fully finished; it is skipped when called from
            // the send loop itself.
            if (Task.CurrentId != _sendTask?.Id)
            {
                _sendTask?.Wait();
                _sendTask?.Dispose();
            }
            // Disposing the lists wakes any reader blocked in BlockingList.Dequeue, which then
            // returns default. After this, elements passed to Enqueue on these lists are ignored.
            ContainerMessageList?.Dispose();
            LogMessageList?.Dispose();
            Transport.Disconnect();
        }

        /// <summary>
        /// Subclass listeners call this for each decoded incoming message. A cancelled token
        /// triggers Disconnect, and the message is still dispatched afterwards. Image messages are
        /// wrapped under the tag "Image" in a new container of SpecificType UNDEFINED, so consumers
        /// of ContainerMessageList receive images and containers the same way. The default branch
        /// raises vsxDataReceived synchronously on the caller's thread.
        /// </summary>
        public void ProcessMessage(IVsxMessage message, CancellationToken cancelToken)
        {
            if (cancelToken.IsCancellationRequested == true)
                Disconnect();

            switch (message)
            {
                case IVsxImageMessage _:
                    var containerImage = new VsxDynamicContainerMessage();
                    containerImage.Initialize(VsxDynamicContainerMessage.SpecificType.UNDEFINED);
                    containerImage.AddMessage("Image", message);
                    ContainerMessageList?.Enqueue(containerImage);
                    break;
                case VsxLogMessage log:
                    LogMessageList?.Enqueue(log);
                    break;
                case VsxDynamicContainerMessage container:
                    ContainerMessageList?.Enqueue(container);
                    break;
                default:
                    SendDataReceivedEvent(new VsxDataReceivedEvent(message));
                    break;
            }
        }

        #endregion Device Control

        #region Event

        /// <summary>
        /// Raised with the exception message when the send loop or a subclass listener fails and
        /// disconnects.
        /// </summary>
        public event VsxClientDisconnectEventHandler vsxClientDisconnected;
        public event VsxDataReceivedEventHandler vsxDataReceived;
        //Relay events of StreamTransport
        public event StreamTransport.VsxDataBeginReceivedEventHandler vsxBeginDataReceived;

        public event StreamTransport.VsxDataProgressReceivedEventHandler vsxProgressDataReceived;

        public event StreamTransport.VsxDataEndReceivedEventHandler vsxEndDataReceived;

        #endregion Event

        #region SendData

        public void SendXmlCommand(string xml)
        {
            var xmlMessage = new VsxXmlMessage(xml);
            SendMessage(xmlMessage);
        }

        public void SendDeviceStatusCommand(string xml)
        {
            var deviceStatus = new VsxDeviceStatusDataMessage(xml);
            SendMessage(deviceStatus);
        }

        public void SendImage(Bitmap image)
        {
            var imageMessage = new VsxImageMessage(image);
            SendMessage(imageMessage);
        }

        public void SendFirmwareDsp(string filename)
        {
            var firmwareMessage = new VsxFirmwareDspMessage(filename);
            SendMessage(firmwareMessage);
        }

        /// <summary>
        /// Sends any prepared message. Like every Send method here, it is queued only while
        /// Connected and silently dropped otherwise.
        /// </summary>
        public void SendData(IVsxMessage vsxMessage)
        {
            SendMessage(vsxMessage);
        }

        public void SendCalibration(LookUpTableCalibration lut, double minX, double maxX, double minZ, double maxZ)
        {
            SendCalibration(lut, minX, maxX, minZ, maxZ, true, true, true);
        }

        public void SendCalibration(LookUpTableCalibration lut, double minX, double maxX, double minZ, double maxZ, bool xCoords,
            bool yCoords, bool zCoords)
        {
            var calibrationMessage = new VsxCalibrationMessage(lut, minX, maxX, minZ, maxZ, xCoords, yCoords, zCoords);
            SendMessage(calibrationMessage);
        }

        public void SendFirmwareCommon(string fileName)
        {
            var message = new VsxFirmwareCommonMessage(fileName);
            SendMessage(message);
        }

        public void SendFirmwareupdate(string fileName)
        {
            var message = new VsxFirmwareUpdateMessage(fileName);
            SendMessage(message);
        }

        public void SendFirmwareupdate(FileStream fileStream)
        {
            var message = new VsxFirmwareUpdateMessage(fileStream);
            SendMessage(message);
        }
        
        /// <summary>
        /// Sends the file through the transport at once, the way the send loop sends an update,
        /// and only then disconnects; the firmware state call in between has an empty body.
        /// </summary>
        public void SendFirmwareupdateSmart(string fileName)
        {
            var message = new VsxFirmwareUpdateMessage(fileName);
            (Transport as VsxTransport).SendFirmwareFile(message, _cancellationToken.Token).GetAwaiter().GetResult();
            Disconnect();
            GetSensorFirmwareState();
            Connect();
        }

        /// <summary>
        /// Builds and initializes an update message from the file without a connection. It returns
        /// Initialize's success flag and text together with the message, so the caller can inspect
        /// the message before sending it.
        /// </summary>
        public static (bool init, VsxFirmwareUpdateMessage message, string msg) GetFirmwareInformations(string fileName)
        {
            var message = new VsxFirmwareUpdateMessage(fileName);
            var result = message.Initialize();
            return (result.init, message, result.msg);
        }

        public void GetSensorFirmwareState()
        {
        }

        /// <summary>
        /// The command bytes are wrapped in a VsxFirmwareUpdateMessage, so the send loop routes
        /// this through SendFirmwareFile rather than Transport.SendMessage.
        /// </summary>
        public void GetSensorState(Byte[] command)
        {
            var message = new VsxFirmwareUpdateMessage(command);
            SendMessage(message);
        }

        /// <summary>
        /// Shared between SendMessage callers and the send loop; every access happens under a lock
        /// on the queue itself.
        /// </summary>
        private readonly Queue<IVsxMessage> _sendMessagesQueue;
        /// <summary>
        /// Set on every enqueue, and set again by the send loop while messages remain.
        /// </summary>
        private readonly AutoResetEvent _autoResetEventSend;
        private Task _sendTask;
        /// <summary>
        /// Cancelled by Disconnect and replaced with a new source by Connect; the send loop reads
        /// the field on every pass.
        /// </summary>
        private CancellationTokenSource _cancellationToken;

        #endregion SendData

        #region KeepAlive

        /// <summary>
        /// Write-only pass-through to the transport's keep-alive switch.
        /// </summary>
        public bool RunKeepAlive
        {
            set => Transport.RunKeepAlive = value;
        }

        #endregion KeepAlive

        #region Event Handling

        /// <summary>
        /// Invokes the handlers synchronously on the calling thread; with no subscribers nothing
        /// happens.
        /// </summary>
        public void SendDataReceivedEvent(VsxDataReceivedEvent data)
        {
            vsxDataReceived?.Invoke(data);
        }

        protected void SendDisconnectedEvent(string errorString)
        {
            vsxClientDisconnected?.Invoke(errorString);
        }

        private void _transport_vsxDataBeginReceived(string dataType)
        {
            vsxBeginDataReceived?.Invoke(dataType);
        }

        protected void transport_vsxDataProgressReceived(short dataType, int currentSize, int completeSize)
        {
            vsxProgressDataReceived?.Invoke(dataType, currentSize, completeSize);
        }

        private void _transport_vsxDataEndReceived()
        {
            vsxEndDataReceived?.Invoke();
        }

        #endregion Event Handling

        #region LinkSpeed

        public uint LinkSpeed
        {
            get => Transport.LinkSpeed;
            set => Transport.LinkSpeed = value;
        }

        #endregion LinkSpeed

        /// <summary>
        /// Process the send queue.
        /// </summary>
        private async void ListenSendQueue()
        {
            // This runs on _sendTask. It contains no await, so the whole loop executes
            // synchronously inside that task, and Disconnect's Wait returns only once the loop has
            // exited.
            while (!_cancellationToken.Token.IsCancellationRequested)
            {
                if (_autoResetEventSend.WaitOne())
                {
                    IVsxMessage messageToSend = null;
                    lock (_sendMessagesQueue)
                    {
                        if (_sendMessagesQueue.Count > 0)
                        {
                            messageToSend = _sendMessagesQueue.Dequeue();
                        }
                        // An AutoResetEvent clears after releasing one wait, so the loop signals
                        // itself while messages remain. Example: three messages queued behind one
                        // pending signal are sent over three passes, with the signal set again
                        // after the first and second passes.
                        if (_sendMessagesQueue.Count > 0)
                        {
                            _autoResetEventSend.Set();
                        }
                    }
                    try
                    {
                        // A wake-up with an empty queue, as from Disconnect, sends nothing and
                        // goes back to the loop condition.
                        if (messageToSend != null)
                        {
                            // Firmware update messages block this loop until the task from
                            // SendFirmwareFile completes; all other messages go through
                            // Transport.SendMessage.
                            switch (messageToSend)
                            {
                                //Process FirmwareUpdateMessages
                                case VsxFirmwareUpdateMessage _:
                                    (Transport as VsxTransport).SendFirmwareFile(messageToSend as VsxFirmwareUpdateMessage, _cancellationToken.Token).GetAwaiter().GetResult();
                                    break;
                                default:
                                    Transport.SendMessage(messageToSend);
                                    break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Disconnect skips waiting on _sendTask because this code runs on that
                        // task. The disconnect event then carries the error text, and the loop
                        // ends.
                        Disconnect();
                        SendDisconnectedEvent(e.Message);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The message is queued only when the transport reports Connected; otherwise it is dropped
        /// without error.
        /// </summary>
        private void SendMessage(IVsxMessage message)
        {
            if (Connected)
            {
                lock (_sendMessagesQueue)
                {
                    _sendMessagesQueue.Enqueue(message);
                    _autoResetEventSend.Set();
                }
            }
        }

        #region Members

        /// <summary>
        /// Consumers read these through Dequeue. They are null until Connect or a subclass
        /// constructor creates them, which is why ProcessMessage and Disconnect use
        /// null-conditional calls.
        /// </summary>
        public BlockingList<VsxLogMessage> LogMessageList;
        public BlockingList<IVsxDynamicContainer> ContainerMessageList;

        #endregion

        StreamTransport _transport;
    }
}
