using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.IO;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Device
{
    /// <summary>
    /// Base device: outgoing messages go into a queue drained by one background task, and transport
    /// events are passed on as client events.
    /// </summary>
    public abstract class VsxDevice : IVsxClient
    {
        public event VsxClientDisconnectEventHandler vsxClientDisconnected;
        public event VsxDataReceivedEventHandler vsxDataReceived;

        public event VsxDataBeginReceivedEventHandler vsxBeginDataReceived;
        public event VsxDataProgressReceivedEventHandler vsxProgressDataReceived;
        public event VsxDataEndReceivedEventHandler vsxEndDataReceived;


        private readonly Queue<IVsxMessageBase> _sendMessagesQueue;
        private readonly AutoResetEvent _autoResetEventSend;
        private Task _sendTask;
        private CancellationTokenSource _cancellationToken;


        /// <summary>
        /// Handlers are removed before being added so each one is attached only once to this
        /// transport.
        /// </summary>
        internal VsxDevice(ITransport transport)
        {
            Transport = transport;

            // subscribe the events
            Transport.VsxDataBeginReceived -=
                _transport_vsxDataBeginReceived;
            Transport.VsxDataProgressReceived -=
                transport_vsxDataProgressReceived;
            Transport.VsxDataEndReceived -=
                _transport_vsxDataEndReceived;

            Transport.VsxDataBeginReceived +=
                _transport_vsxDataBeginReceived;
            Transport.VsxDataProgressReceived +=
                transport_vsxDataProgressReceived;
            Transport.VsxDataEndReceived +=
                _transport_vsxDataEndReceived;

            _sendMessagesQueue = new Queue<IVsxMessageBase>();
            _autoResetEventSend = new AutoResetEvent(false);
            _cancellationToken = new CancellationTokenSource();
        }

        protected ITransport Transport { get; }

        /// <summary>
        ///     Connect the client and start listening
        /// </summary>
        public virtual void Connect(bool sendOnePackage)
        {
            Transport.Connect();

            if (Transport.Connected)
            {
                // start the listener
                if (_cancellationToken.IsCancellationRequested)
                {
                    _cancellationToken = new CancellationTokenSource();
                }

                _sendTask = Task.Run(() => { ListenSendQueue(sendOnePackage); });
            }
        }

        /// <summary>
        ///     Checks connection state
        /// </summary>
        public bool Connected => Transport.Connected;

        /// <summary>
        ///     Disconnect the client and stop listening
        /// </summary>
        public virtual void Disconnect()
        {
            // kill the task
            _cancellationToken?.Cancel();
            Transport.Disconnect();
            lock (_sendMessagesQueue)
            {
                _sendMessagesQueue.Clear();
            }

            _autoResetEventSend.Set();
            if (_sendTask != null && Task.CurrentId != _sendTask.Id)
            {
                _sendTask.Wait();
                _sendTask.Dispose();
            }
        }

        protected void ProcessMessage(IVsxMessageBase message, CancellationToken cancelToken)
        {
            if (cancelToken.IsCancellationRequested)
            {
                // A cancelled token triggers Disconnect, but the message is still raised as an
                // event afterwards.
                Disconnect();
            }

            SendDataReceivedEvent(new VsxDataReceivedEvent(message));
        }

        /// <summary>
        ///     Function to send xml data packages to the sensor.
        /// </summary>
        /// <param name="xml">Xml filled with desired parameters</param>
        /// <param name="packageId">Id of the package.</param>
        /// <returns>true if the package was sent to the sensor</returns>
        public bool SendXmlCommand(string xml, ushort packageId)
        {
            return SendMessage(new VsxXmlMessage(packageId, true) {Xml = xml});
        }


        public bool SendDeviceStatusCommand(string xml, ushort packageId)
        {
            return SendMessage(new VsxDeviceStatusDataMessage(packageId, true) {Xml = xml});
        }

        public bool SendSessionCommand(string xml, ushort packageId)
        {
            return SendMessage(new VsxSessionMessage(packageId, true) {Xml = xml});
        }

        /// <summary>
        ///     Fuction to send screen capture data packages to the sensor.
        /// </summary>
        /// <param name="image">Bitmap image</param>
        /// <param name="packageId">Id of the package.</param>
        /// <returns>true if the package was sent to the sensor</returns>
        public bool SendImage(Bitmap image, ushort packageId)
        {
            return SendMessage(new VsxImageMessage(packageId, true) {Image = image});
        }

        /// <summary>
        ///     Function to send UDSP firmware file to the sensor.
        /// </summary>
        /// <param name="filename">Complete path of the UDSP firmware file</param>
        /// <returns>true if the file was sent to the sensor</returns>
        public bool SendFirmwareDsp(string filename)
        {
            return SendMessage(new VsxFirmwareDspMessage(0, filename));
        }

        public bool SendData(IVsxMessageBase vsxMessage)
        {
            return SendMessage(vsxMessage);
        }

        /// <summary>
        ///     Function to send calibration LUT file to the sensor.
        /// </summary>
        /// <param name="lut">The LUT file</param>
        /// <param name="packageId"></param>
        /// <returns>true if the file was sent to the sensor</returns>
        public bool SendCalibration(LookUpTableCalibration lut, double minX, double maxX, double minZ, double maxZ,
            ushort packageId)
        {
            return SendCalibration(lut,  minX,  maxX,  minZ,  maxZ, true, true, true, packageId);
        }

        /// <summary>
        ///     Function to send calibration LUT file to the sensor.
        /// </summary>
        /// <param name="lut">The LUT file object</param>
        /// <param name="minX">Min mm X value range</param>
        /// <param name="maxX">Max mm X value range</param>
        /// <param name="minZ">Min mm Z value range</param>
        /// <param name="maxZ">Max mm Z value range</param>
        /// <param name="packageId">Id of the package</param>
        /// <param name="xCoords">True to calibrate X coordinates; False to not</param>
        /// <param name="yCoords">True to calibrate X coordinates; False to not</param>
        /// <param name="zCoords">True to calibrate X coordinates; False to not</param>
        /// <returns>true if the file was sent to the sensor</returns>
        public bool SendCalibration(LookUpTableCalibration lut, double minX, double maxX, double minZ, double maxZ,
            bool xCoords, bool yCoords, bool zCoords, ushort packageId)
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
            return SendMessage(new VsxFirmwareUpdateMessage(0, true) {FileName = fileName});
        }

        public bool SendFirmwareupdate(FileStream fileStream)
        {
            return SendMessage(new VsxFirmwareUpdateMessage(0, true) {FileStream = fileStream});
        }

        public static (bool flashComplete, VsxFirmwareUpdateMessage message, string errorString)
            GetFirmwareInformations(string fileName)
        {
            var fwMessage = new VsxFirmwareUpdateMessage(0, true) {FileName = fileName};
            var fwInitializedInformation = fwMessage.Initialize();
            return (fwInitializedInformation.Item1, fwMessage, fwInitializedInformation.Item2);
        }

        public void GetSensorFirmwareState()
        {
        }

        public bool GetSensorState(byte[] command, ushort packageId)
        {
            return SendMessage(new VsxFirmwareUpdateMessage(packageId, true) {Data = command});
        }

        /// <summary>
        /// Queues only while connected; true means the message was queued, not that it reached the
        /// sensor.
        /// </summary>
        private bool SendMessage(IVsxMessageBase message)
        {
            if (Connected)
            {
                lock (_sendMessagesQueue)
                {
                    _sendMessagesQueue.Enqueue(message);
                    // Set is inside the lock so it cannot race with the send loop's check for
                    // leftover items.
                    _autoResetEventSend.Set();
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        ///     New generic implementation of KeepAliveEnabled. Starts the keepalive service from the Transport level.
        ///     This value should only be changed at initialization of the client.
        /// </summary>
        public bool RunKeepAlive
        {
            // Write-only; the value is handed straight to the transport.
            set => Transport.RunKeepAlive = value;
        }

        /// <summary>
        ///     New generic implementation of KeepAliveTime. Value in seconds
        /// </summary>
        public int KeepAliveTime
        {
            get => Transport.KeepAliveTime;
            set => Transport.KeepAliveTime = value;
        }

        private void SendDataReceivedEvent(VsxDataReceivedEvent data)
        {
            vsxDataReceived?.Invoke(data);
        }

        /// <summary>
        ///     Function to handle the network stream disconnection
        /// </summary>
        /// <param name="errorString">Error from disconnection</param>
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
            get => Transport.LinkSpeed;
            set => Transport.LinkSpeed = value;
        }
        
        #region send

        /// <summary>
        ///     Function to listen the send queue.
        /// </summary>
        private async void ListenSendQueue(bool sendOnePackage)
        {
            while (!_cancellationToken.Token.IsCancellationRequested)
            {
                if (_autoResetEventSend.WaitOne())
                {
                    IVsxMessageBase msg = null;
                    lock (_sendMessagesQueue)
                    {
                        if (_sendMessagesQueue.Count > 0)
                        {
                            msg = _sendMessagesQueue.Dequeue();
                        }

                        // The event only remembers a single signal, so it is set again while items
                        // remain, otherwise queued messages would wait for the next enqueue.
                        if (_sendMessagesQueue.Count > 0)
                        {
                            _autoResetEventSend.Set();
                        }
                    }

                    try
                    {
                        if (msg != null)
                        {
                            if (msg is VsxFirmwareUpdateMessage fwMessage)
                            {
                                await Transport.SendFirmwareFile(fwMessage, _cancellationToken.Token);
                                continue;
                            }

                            Transport.SendMessage(msg, sendOnePackage);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any send failure ends the loop, disconnects and passes the exception
                        // text to the disconnect event.
                        Disconnect();
                        SendDisconnectedEvent(ex.Message);
                        break;
                    }
                }
            }
        }

        #endregion
    }
}
