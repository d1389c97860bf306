/*
 * Ethernet client that starts an asynchronous TCP listener in its constructor. The listener turns
 * each frame from VsxTransport.ReadRequestTcpAsync into a message, using the frame's byte at index
 * 4 as the type, and passes it to ProcessMessage. The receive lists are created here as well, so
 * they exist before Connect. An AsyncLocal flag marks code running on the listener so that
 * Disconnect does not wait on its own task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LORVINOR.Foundation.Communication.Vsx.Message;
using LORVINOR.Foundation.Communication.Vsx.Transport;

namespace LORVINOR.Foundation.Communication.Vsx.Device
{
    /// <summary>
    /// Base class for Vsx Ethernet clients
    /// </summary>
    public class VsxEthernetClient : VsxDevice
    {
        #region Constructor + Destructor

        internal VsxEthernetClient(StreamTransport transport) : base(transport)
        {
            BufferQueueSize = 10010;
            HeaderPositionTolerance = 400000;

            ContainerMessageList = new BlockingList<IVsxDynamicContainer>(1, Strategy.DROP_OLDEST);
            LogMessageList = new BlockingList<VsxLogMessage>(1, Strategy.DROP_OLDEST);
            _cancellationToken = new CancellationTokenSource();
            // Task.Run given an async method returns a task that completes only when Listen
            // finishes, and this is the task Disconnect waits on.
            _listenTask = Task.Run(Listen);
        }

        #endregion

        #region Disposable Pattern

        public override void Disconnect()
        {
            _cancellationToken?.Cancel();
            // Called from the listener itself (ProcessMessage, a disconnect handler), it would
            // wait for itself, so the wait is skipped there.
            if (!_onListener.Value)
            {
                _listenTask?.Wait();
                _listenTask?.Dispose();
            }

            base.Disconnect();
        }

        #endregion Disposable Pattern

        #region UDP

        /// <summary>
        /// Maximum size of the UDP Datagram queue
        /// </summary>
        public int BufferQueueSize { get; set; }

        public int HeaderPositionTolerance
        {
            get => Transport.HeaderPositionTolerance;
            set => Transport.HeaderPositionTolerance = value;
        }

        #endregion UDP

        private readonly Task _listenTask;
        private readonly CancellationTokenSource _cancellationToken;
        /// <summary>
        /// Set at the start of Listen. The value flows into everything Listen calls, so it is true
        /// there and false on other callers' threads.
        /// </summary>
        private readonly AsyncLocal<bool> _onListener = new AsyncLocal<bool>();

        private async Task Listen()
        {
            _onListener.Value = true;
            var transport = (Transport as VsxTransport);
            while (!_cancellationToken.Token.IsCancellationRequested)
            {
                try
                {
                    try
                    {
                        var frame = await transport.ReadRequestTcpAsync(_cancellationToken.Token);
                        var message = VsxMessageFactory.CreateVsxRequest(frame[4], frame, true);
                        ProcessMessage(message, _cancellationToken.Token);
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
                    catch (Exception e)
                    {
                        // This is skipped when Disconnect already cancelled the token. Otherwise
                        // it cancels and calls base.Disconnect directly, bypassing the override's
                        // wait on this task. The disconnect event is raised in both cases.
                        if (!_cancellationToken.IsCancellationRequested)
                        {
                            _cancellationToken.Cancel();
                            base.Disconnect();
                        }
                        SendDisconnectedEvent(e.Message);
                        break;
                    }
                }
                catch (InvalidOperationException)
                {
                    // Only an InvalidOperationException thrown by the inner handlers reaches here,
                    // because the inner catch takes every exception from reading and processing.
                    // The listener then ends without raising the event.
                    return;
                }
            }
        }
    }
}
