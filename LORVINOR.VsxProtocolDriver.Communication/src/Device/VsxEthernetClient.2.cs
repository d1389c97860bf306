/*
 * Adds a receive thread on top of the base device for plain or encrypted TCP transports. Connect
 * runs the base connect, and if the transport is connected it starts a dedicated highest-priority
 * thread. That thread blocks on each read, builds a message from the returned frame and passes it
 * to ProcessMessage. Disconnect cancels the receive token before the base class closes the
 * transport and clears the send queue. Every successful connect creates a fresh token for the new
 * thread.
 */
using System;
using System.Threading;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Device
{
    public class VsxEthernetClient : VsxDevice
    {
        private Thread _listenThread;
        private CancellationTokenSource _cancellationToken;
        public int BufferQueueSize { get; set; }

        /// <summary>
        /// Reads and writes go straight through to the transport; nothing is stored in this class.
        /// </summary>
        public int HeaderPositionTolerance
        {
            get => Transport.HeaderPositionTolerance;
            set => Transport.HeaderPositionTolerance = value;
        }

        internal VsxEthernetClient(ITransport transport) : base(transport)
        {
            BufferQueueSize = 10010;
            // This writes into the transport through the property, which works because the base
            // constructor has already assigned Transport.
            HeaderPositionTolerance = 400000;
            _cancellationToken = new CancellationTokenSource();
        }

        /// <summary>
        ///     Function to start the VsxEthernetClient.
        /// </summary>
        public override void Connect(bool sendOnePackage)
        {
            base.Connect(sendOnePackage);

            if (!Transport.Connected)
            {
                return;
            }

            // start the listener
            _cancellationToken = new CancellationTokenSource();
            // Listen blocks synchronously on every read for the life of the connection, so it runs
            // on its own named thread rather than a thread-pool worker.
            _listenThread = new Thread(Listen)
            {
                Name = "Listen",
                Priority = ThreadPriority.Highest
            };
            _listenThread.Start();
        }

        /// <summary>
        ///     Function to stop the VsxEthernetClient.
        /// </summary>
        public override void Disconnect()
        {
            // Cancelled before the base disconnect closes the transport, so the receive loop sees
            // cancellation at its next check.
            _cancellationToken.Cancel();
            base.Disconnect();
        }

        #region receive

        /// <summary>
        ///     Function to listen the server messages.
        /// </summary>
        private void Listen()
        {
            // The token is captured once, so a new token created by a later Connect does not
            // revive this loop.
            var token = _cancellationToken.Token;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // A TimeoutException just retries the read. Any other exception disconnects,
                    // raises vsxClientDisconnected with its message and ends the loop.
                    try
                    {
                        // Blocks this thread until the asynchronous read completes.
                        var rcvBytes =
                            Transport.ReadRequestAsync(token)
                                .GetAwaiter().GetResult();
                        // Byte 4 is the first byte of the message-type field, which sits at
                        // offsets 04-05 of the frame header.
                        var message = VsxMessageFactory.CreateVsxRequest(rcvBytes[4], rcvBytes, true);
                        ProcessMessage(message, token);
                    }
                    catch (TimeoutException)
                    {
                    }
                    catch (Exception ex)
                    {
                        Disconnect();
                        SendDisconnectedEvent(ex.Message);
                        break;
                    }
                }
                catch (InvalidOperationException)
                {
                    // Reached only when Disconnect or a disconnect handler inside the inner catch
                    // throws InvalidOperationException; the loop then ends without notice.
                    break;
                }
            }
        }

        #endregion
    }
}
