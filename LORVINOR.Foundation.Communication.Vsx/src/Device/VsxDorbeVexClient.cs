/*
 * DorbeVex client that adds a background listener to VsxDevice. The listener reads frames from the
 * transport, turns each one into a message with VsxMessageFactory and passes it to ProcessMessage.
 * Disconnect cancels the listener before the base class stops sending and closes the transport.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LORVINOR.Foundation.Communication.Vsx.Message;
using LORVINOR.Foundation.Communication.Vsx.Transport;

namespace LORVINOR.Foundation.Communication.Vsx.Device
{
    /// <summary>
    /// Vsx Client for the DorbeVex
    /// </summary>
    public class VsxDorbeVexClient : VsxDevice
    {
        #region Constructor + Destructor

        internal VsxDorbeVexClient(StreamTransport transport) : base(transport)
        {
            _cancellationToken = new CancellationTokenSource();
            _listenTask = Task.Run(() => Listen());
        }

        #endregion Constructor + Destructor

        #region Disconnection

        public override void Disconnect()
        {
            _cancellationToken?.Cancel();
            // Unless called from the listener task itself, waits at most 15 seconds for the listener, then disposes the task.
            if (_listenTask != null && Task.CurrentId != _listenTask.Id)
            {
                _listenTask.Wait(15000);
                _listenTask.Dispose();
            }

            base.Disconnect();
        }

        #endregion Disconnection

        #region KeepAlive

        private CancellationTokenSource _cancellationToken;
        private Task _listenTask;
        #endregion KeepAlive

        private async void Listen()
        {
            while (!_cancellationToken.Token.IsCancellationRequested)
            {
                try
                {
                    // A null frame means nothing was read, and the loop simply tries again.
                    var frame = Transport.ReadRequest();
                    if (frame == null) continue;

                    var message = VsxMessageFactory.CreateVsxRequest(frame);
                    if (message != null)
                    {
                        // Awaiting each ProcessMessage call keeps incoming messages handled one at
                        // a time and in arrival order.
                        await Task.Run(() => ProcessMessage(message, _cancellationToken.Token));
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (InvalidOperationException)
                {
                }
                catch (Exception e)
                {
                    // Timeouts and InvalidOperationException keep the loop running. Any other
                    // error disconnects, which cancels the token, so the loop ends after the event
                    // is raised.
                    Disconnect();
                    SendDisconnectedEvent(e.Message);
                }
            }
        }
    }
}
