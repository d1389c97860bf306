/*
 * Shared core of the device clients: outgoing messages go through a locked queue that a background
 * send loop drains, and incoming traffic is raised as events. The constructor attaches to the
 * transport's begin, progress and end events and re-raises them, and subclasses read requests and
 * hand each one to ProcessMessage. Sending only queues work for ListenSendQueue, and SendMessage
 * refuses to queue while the transport is disconnected, so Connect must succeed first. Disconnect
 * cancels the loop, closes the transport, drops unsent messages and wakes the loop so it can exit.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport;
using System.Collections.Generic;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Device
{
    public abstract class VsxDevice : IVsxClient
    {
        /// <summary>
        /// Guarded by locking the queue itself; both the sending callers and the send loop touch
        /// it.
        /// </summary>
        private Queue<IVsxMessageBase> _sendMessagesQueue;
        /// <summary>
        /// Signalled on each enqueue and by Disconnect; the send loop blocks on it between
        /// messages.
        /// </summary>
        private AutoResetEvent _autoResetEventSend;
        private Task _sendTask;
        private CancellationTokenSource _cancellationToken;

        public event VsxClientDisconnectEventHandler vsxClientDisconnected;
        public event VsxDataReceivedEventHandler vsxDataReceived;
        public event VsxDataBeginReceivedEventHandler vsxBeginDataReceived;
        public event VsxDataProgressReceivedEventHandler vsxProgressDataReceived;
        public event VsxDataEndReceivedEventHandler vsxEndDataReceived;

        internal VsxDevice(ITransport transport)
        {
            Transport = transport;

            // Removing before adding keeps each handler attached once; removing a handler that is
            // not attached does nothing.
            Transport.VsxDataBeginReceived -= _transport_vsxDataBeginReceived;
            Transport.VsxDataProgressReceived -= transport_vsxDataProgressReceived;
            Transport.VsxDataEndReceived -= _transport_vsxDataEndReceived;
            Transport.VsxDataBeginReceived += _transport_vsxDataBeginReceived;
            Transport.VsxDataProgressReceived += transport_vsxDataProgressReceived;
            Transport.VsxDataEndReceived += _transport_vsxDataEndReceived;

            _sendMessagesQueue = new Queue<IVsxMessageBase>();
            _autoResetEventSend = new AutoResetEvent(false);
            _cancellationToken = new CancellationTokenSource();
        }

        protected ITransport Transport { get; }

        public virtual void Connect(bool sendOnePackage)
        {
            Transport.Connect();
            if (Transport.Connected)
            {
                // A cancelled source cannot be reset, so after a Disconnect a new one is made
                // before the loop restarts.
                if (_cancellationToken.IsCancellationRequested)
                {
                    _cancellationToken = new CancellationTokenSource();
                }
                // sendOnePackage is fixed for the life of this loop and passed to every
                // non-firmware Transport.SendMessage call.
                _sendTask = Task.Run(() => { this.ListenSendQueue(sendOnePackage); });
            }
        }

        public bool Connected
        {
            get { return Transport.Connected; }
        }

        public virtual void Disconnect()
        {
            this._cancellationToken?.Cancel();
            Transport.Disconnect();
            lock (_sendMessagesQueue)
                _sendMessagesQueue.Clear();
            // Wakes the send loop out of WaitOne so it rechecks the cancelled token and leaves;
            // the queue is already empty, so it dequeues nothing.
            this._autoResetEventSend.Set();
            this._sendTask?.Wait();
            this._sendTask?.Dispose();
        }

        protected void ProcessMessage(IVsxMessageBase message, CancellationToken cancelToken)
        {
            // A cancelled token disconnects the device, but the message is still raised to
            // subscribers afterwards.
            if (cancelToken.IsCancellationRequested)
            {
                Disconnect();
            }

            SendDataReceivedEvent(new VsxDataReceivedEvent(message));
        }

        public bool SendXmlCommand(string xml, ushort packageId)
        {
            return SendMessage(new VsxXmlMessage(packageId, true) { Xml = xml });
        }

        /// <summary>
        /// Sends device status xml command.
        /// </summary>
        public bool SendDeviceStatusCommand(string xml, ushort packageId)
        {
            return SendMessage(new VsxDeviceStatusDataMessage(packageId, true) { Xml = xml });
        }

        /// <summary>
        /// Sends session commands.
        /// </summary>
        public bool SendSessionCommand(string xml, ushort packageId)
        {
            return SendMessage(new VsxSessionMessage(packageId, true) { Xml = xml });
        }

        public bool SendFirmwareDsp(string filename)
        {
            // This and the other firmware senders pass package id 0 rather than a caller value.
            return SendMessage(new VsxFirmwareDspMessage(0, filename));
        }

        public bool SendData(IVsxMessageBase vsxMessage)
        {
            return (SendMessage(vsxMessage));
        }

        public bool SendCalibration(LookUpTableCalibration lut, double minX, double maxX, double minZ, double maxZ, ushort packageId)
        {
            return SendCalibration(lut, minX, maxX, minZ, maxZ, true, true, true, packageId);
        }
        public bool SendCalibration(LookUpTableCalibration lut, double minX, double maxX, double minZ, double maxZ, bool xCoords, bool yCoords, bool zCoords, ushort packageId)
        {
            return SendMessage(new VsxCalibrationMessage(packageId, true)
            {
                Lut = lut,
                MinX = minX,
                MaxX = maxX,
                MinZ = minZ,
                MaxZ = maxZ,
                XCoords = xCoords,
                YCoords = yCoords,
                ZCoords = zCoords
            });
        }

        public bool SendFirmwareCommon(string fileName)
        {
            return SendMessage(new VsxFirmwareCommonMessage(0, fileName));
        }

        public bool SendFirmwareupdate(string fileName)
        {
            return SendMessage(new VsxFirmwareUpdateMessage(0, true) { FileName = fileName });
        }

        public bool SendFirmwareupdate(FileStream fileStream)
        {
            return SendMessage(new VsxFirmwareUpdateMessage(0, true) { FileStream = fileStream });
        }

        /// <summary>
        /// Builds a firmware update message without queueing it and runs its Initialize.
        /// Initialize's flag and text are returned next to the message, so a caller can inspect
        /// them and later queue the message through SendData.
        /// </summary>
        public static (bool, VsxFirmwareUpdateMessage, string) GetFirmwareInformations(string fileName)
        {
            var message = new VsxFirmwareUpdateMessage(0, true) { FileName = fileName };
            var informations = message.Initialize();
            return (informations.Item1, message, informations.Item2);
        }

        public void GetSensorFirmwareState()
        {
        }

        public bool GetSensorState(byte[] command, ushort packageId)
        {
            // The command bytes travel as the Data of a VsxFirmwareUpdateMessage, so the send loop
            // routes them through Transport.SendFirmwareFile instead of Transport.SendMessage.
            return SendMessage(new VsxFirmwareUpdateMessage(packageId, true) { Data = command });
        }

        /// <summary>
        /// True only means the message was queued; the write happens later on the send loop, and
        /// failures there surface through vsxClientDisconnected. Returns false without queueing
        /// when the transport reports not connected.
        /// </summary>
        private bool SendMessage(IVsxMessageBase message)
        {
            if (Connected)
            {
                lock (_sendMessagesQueue)
                {
                    _sendMessagesQueue.Enqueue(message);
                    _autoResetEventSend.Set();
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        public bool RunKeepAlive
        {
            set => Transport.RunKeepAlive = value;
        }

        public int KeepAliveTime
        {
            get => Transport.KeepAliveTime;
            set => Transport.KeepAliveTime = value;
        }

        private void SendDataReceivedEvent(VsxDataReceivedEvent data)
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

        private void transport_vsxDataProgressReceived(short dataType, int currentSize, int completeSize)
        {
            vsxProgressDataReceived?.Invoke(dataType, currentSize, completeSize);
        }

        private void _transport_vsxDataEndReceived()
        {
            vsxEndDataReceived?.Invoke();
        }

        public uint LinkSpeed
        {
            get => this.Transport.LinkSpeed;
            set => this.Transport.LinkSpeed = value;
        }

        /// <summary>
        /// Handles one message per wake-up of the auto-reset event.
        /// </summary>
        private async void ListenSendQueue(bool sendOnePackage)
        {
            while (!_cancellationToken.Token.IsCancellationRequested)
            {
                if (_autoResetEventSend.WaitOne())
                {
                    IVsxMessageBase message = null;
                    lock (_sendMessagesQueue)
                    {
                        // The queue can be empty when the wake came from Disconnect after it
                        // cleared the queue.
                        if (_sendMessagesQueue.Count > 0)
                        {
                            message = _sendMessagesQueue.Dequeue();
                        }
                        // An AutoResetEvent holds at most one signal, so several enqueues before
                        // the loop wakes collapse into one. For example, three queued messages
                        // leave one signal, and re-signalling here while items remain lets each
                        // later pass take the next message.
                        if (_sendMessagesQueue.Count > 0)
                        {
                            _autoResetEventSend.Set();
                        }
                    }
                    try
                    {
                        if (message != null)
                        {
                            if (message is VsxFirmwareUpdateMessage vsxFirmwareUpdateMessage)
                            {
                                // Firmware update messages are awaited with the loop's token, so
                                // Disconnect's cancel is handed to the file transfer; all other
                                // messages are written synchronously.
                                await Transport.SendFirmwareFile(vsxFirmwareUpdateMessage, _cancellationToken.Token);
                            }
                            else
                            {
                                Transport.SendMessage(message, sendOnePackage);
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        // Cleared first so that the Disconnect below, running on this loop, does
                        // not wait on or dispose the send task.
                        _sendTask = null;
                        Disconnect();
                        // Subscribers get the exception text after the device is already
                        // disconnected, and the loop then ends.
                        SendDisconnectedEvent(e.Message);
                        return;
                    }
                }
            }
        }
    }
}
