/*
 * Adds a receive loop for the DorbeVex link on top of the shared sending core. Connect starts the
 * base send loop and, if the transport is connected, a task that repeatedly awaits
 * Transport.ReadRequestAsync. Each non-null request is turned into a message by VsxMessageFactory
 * and passed to ProcessMessage. The loop has its own cancellation source, which Disconnect cancels
 * after the base shutdown.
 */
using System.Threading;
using System.Threading.Tasks;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport;
using System;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Device
{
    /// <summary>
    /// This class is used to handle the communication to an VSX device via DorbeVex
    /// 
    /// </summary>
    public class VsxDorbeVexClient : VsxDevice
    {
        /// <summary>
        /// Separate from the base class's source; once cancelled, it is replaced on the next
        /// Connect.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        private Task _listenTask;

        internal VsxDorbeVexClient(VsxTransport transport) : base(transport)
        {
            _cancellationToken = new CancellationTokenSource();
        }

        public override void Connect(bool sendOnePackage)
        {
            base.Connect(sendOnePackage);

            if (Transport.Connected)
            {
                if (_cancellationToken.IsCancellationRequested)
                    _cancellationToken = new CancellationTokenSource();
                _listenTask = Task.Run(Listen);
            }
        }

        public override void Disconnect()
        {
            base.Disconnect();
            _cancellationToken.Cancel();
            _listenTask?.Wait();
            _listenTask?.Dispose();
        }

        private async void Listen()
        {
            while (!_cancellationToken.Token.IsCancellationRequested)
            {
                try
                {
                    var requestData = await Transport.ReadRequestAsync(_cancellationToken.Token);
                    if (requestData != null)
                    {
                        var messageCommand = VsxMessageFactory.CreateVsxRequest(requestData);
                        // Requests the factory cannot turn into a message are dropped.
                        if (messageCommand != null)
                            ProcessMessage(messageCommand, _cancellationToken.Token);
                    }

                }
                catch (TimeoutException) { }
                catch (InvalidOperationException) { }
                catch (System.Exception ex)
                {
                    // Timeouts and InvalidOperationException only move on to the next read. Any
                    // other error disconnects, which cancels the token and ends the loop without
                    // an explicit return.
                    Disconnect();
                    SendDisconnectedEvent(ex.Message);
                }
            }
        }
    }
}
