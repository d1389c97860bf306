/*
 * USB virtual COM port client that runs two dedicated threads. One reads frames from the
 * transport, builds messages and queues them; the other drains that queue and raises
 * vsxDataReceived for each message. The threads share a locked queue, an AutoResetEvent and the
 * volatile doThreadRun flag. This client does not call ProcessMessage, so every message type,
 * images and logs included, arrives through vsxDataReceived. Disconnect clears the flag and wakes
 * the processing thread before the base class shuts down sending and the transport.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LORVINOR.Foundation.Communication.Vsx.Message;
using LORVINOR.Foundation.Communication.Vsx.Transport;

namespace LORVINOR.Foundation.Communication.Vsx.Device
{
    /// <summary>
    /// Vsx Client for ST-Link based Devices
    /// </summary>
    public class VsxUsbVcpClient : VsxDevice
    {
        #region Constructor ++ Destructor

        internal VsxUsbVcpClient(StreamTransport transport) : base(transport)
        {
            messageQueue = new Queue<IVsxMessage>();
            messageQueueEvent = new AutoResetEvent(false);

            processingThread = new Thread(ProcessMessages);
            processingThread.Name = "VsxUsbVcpClient.ProcessMessages";
            listeningThread = new Thread(Listen);
            listeningThread.Name = "VsxUsbVcpClient.Listen";

            // Set before the threads start, since both loops exit at once if they see false.
            doThreadRun = true;

            // Both are foreground threads, so they keep the process alive until doThreadRun
            // becomes false.
            processingThread.Start();
            listeningThread.Start();
        }

        #endregion

        #region Disposable Pattern

        public override void Disconnect()
        {
            doThreadRun = false;
            // Wakes the processing thread from its untimed WaitOne so it can see the cleared flag
            // and exit.
            messageQueueEvent.Set();

            base.Disconnect();
        }

        #endregion Disposable Pattern

        #region Methodes

        private void ProcessMessages()
        {
            while (doThreadRun)
            {
                messageQueueEvent.WaitOne();
                lock (messageQueue)
                {
                    // Handlers run while the lock is held, so the listener's Enqueue waits until
                    // the current batch of events has been raised.
                    while (messageQueue.Count != 0)
                    {
                        var message = messageQueue.Dequeue();
                        if (message != null)
                        {
                            SendDataReceivedEvent(new VsxDataReceivedEvent(message));
                        }
                    }
                }
            }
        }
        #region Members

        private readonly Queue<IVsxMessage> messageQueue;
        private readonly AutoResetEvent messageQueueEvent;
        private volatile bool doThreadRun;
        private readonly Thread processingThread;
        private readonly Thread listeningThread;
        #endregion

        private void Listen()
        {
            while (doThreadRun)
            {
                try
                {
                    try
                    {
                        var frame = Transport.ReadRequest();
                        if (frame == null) continue;

                        var message = VsxMessageFactory.CreateVsxRequest(frame);
                        if (message != null)
                        {
                            try
                            {
                                lock (messageQueue)
                                {
                                    messageQueue.Enqueue(message);
                                }
                            }
                            finally
                            {
                                // Signals even if the enqueue throws, so the processing thread is
                                // not left waiting while messages may be queued.
                                messageQueueEvent.Set();
                            }
                        }
                    }
                    catch (TimeoutException)
                    {
                    }
                    catch (Exception e)
                    {
                        // Disconnect clears doThreadRun, so the loop ends after the event is
                        // raised; timeouts just retry.
                        Disconnect();
                        SendDisconnectedEvent(e.Message);
                    }
                }
                catch (InvalidOperationException)
                {
                    // Reached only for an InvalidOperationException thrown from the inner
                    // handlers, because the inner catch takes every exception from the read first.
                    break;
                }
            }
        }

        #endregion Methodes
    }
}
