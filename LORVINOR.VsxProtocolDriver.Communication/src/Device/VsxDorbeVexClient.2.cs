/*
 * Adds a receive loop on top of the base device for the DorbeVex adapter transport. Connect first
 * runs the base connect, which opens the transport and starts the send queue. If the transport is
 * then connected, it runs Listen on a task: Listen reads raw requests, turns them into messages
 * through VsxMessageFactory and hands them to ProcessMessage, which raises vsxDataReceived.
 * Disconnect tears down the base send side first, then cancels this class's own token and waits on
 * the listen task. That token is separate from the base class token, so cancelling one does not
 * stop the other loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Device
{
    public class VsxDorbeVexClient : VsxDevice
    {
        /// <summary>
        /// The receive loop's own token. Connect replaces it once it has been cancelled, so a
        /// reconnect can run Listen again.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        private Task _listenTask;

        internal VsxDorbeVexClient(VsxTransport transport) : base(transport)
        {
            _cancellationToken = new CancellationTokenSource();
        }

        /// <summary>
        ///     Function to start the VsxPxvTcpClient.
        /// </summary>
        public override void Connect(bool sendOnePackage)
        {
            // The base connect opens the transport and starts the send-queue listener; the receive
            // loop below starts only if that left the transport connected.
            base.Connect(sendOnePackage);

            if (Transport.Connected)
            {
                // start the listener
                if (_cancellationToken.IsCancellationRequested)
                    _cancellationToken = new CancellationTokenSource();
                _listenTask = Task.Run(Listen);
            }
        }

        /// <summary>
        ///     Function to stop the VsxPxvTcpClient.
        /// </summary>
        public override void Disconnect()
        {
            // The base disconnect cancels the send side, closes the transport and clears queued
            // messages before this class cancels its receive token.
            base.Disconnect();

            // kill the tasks
            _cancellationToken.Cancel();
            _listenTask?.Wait();
            _listenTask?.Dispose();
        }

        #region receive

        /// <summary>
        ///     Function to listen the server messages.
        /// </summary>
        private async void Listen()
        {
            // Reads until the token is cancelled. A null read, or a request the factory cannot
            // turn into a message, is skipped and the loop reads again.
            while (!_cancellationToken.Token.IsCancellationRequested)
            {
                try
                {
                    var retObj = await Transport.ReadRequestAsync(_cancellationToken.Token);
                    if (retObj != null)
                    {
                        // This overload takes only the raw bytes, whereas the Ethernet client
                        // passes the type byte explicitly.
                        var retVal = VsxMessageFactory.CreateVsxRequest(retObj);
                        if (retVal != null)
                        {
                            ProcessMessage(retVal, _cancellationToken.Token);
                        }
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (InvalidOperationException)
                {
                }
                catch (Exception ex)
                {
                    // Any error other than a timeout or InvalidOperationException disconnects and
                    // passes its message to vsxClientDisconnected. The loop then ends, because
                    // Disconnect has cancelled the token it checks.
                    Disconnect();
                    SendDisconnectedEvent(ex.Message);
                }
            }
        }

        #endregion
    }
}
