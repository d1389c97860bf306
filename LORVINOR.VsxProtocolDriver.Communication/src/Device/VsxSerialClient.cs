/*
 * Serial device client with the same structure as the Ethernet one: a highest-priority listen
 * thread reads requests, builds messages and hands them to ProcessMessage while the base loop
 * sends. Disconnect cancels the reader before the base shutdown.
 */
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport;
using System;
using System.Threading;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Device
{
    /// <summary>
    /// This class is used to handle the serial communication to an VSX device.
    /// 
    /// </summary>
    public class VsxSerialClient : VsxDevice
    {
        private System.Threading.Thread _listenThread;
        private CancellationTokenSource _cancellationToken;

        public int BufferQueueSize { get; set; }
        public int HeaderPositionTolerance { get => Transport.HeaderPositionTolerance; set => Transport.HeaderPositionTolerance = value; }

        internal VsxSerialClient(ITransport transport) : base(transport)
        {
            BufferQueueSize = 10010;
            HeaderPositionTolerance = 400000;

            _cancellationToken = new CancellationTokenSource();
        }

        public override void Connect(bool sendOnePackage)
        {
            base.Connect(sendOnePackage);

            if (Transport.Connected)
            {
                if (_cancellationToken.IsCancellationRequested)
                    _cancellationToken = new CancellationTokenSource();
                _listenThread = new System.Threading.Thread(Listen)
                {
                    Name = "Listen",
                    Priority = System.Threading.ThreadPriority.Highest
                };
                _listenThread.Start();
            }
        }

        public override void Disconnect()
        {
            _cancellationToken.Cancel();
            base.Disconnect();
        }

        private void Listen()
        {
            // Captured once, so this thread keeps watching the source that was current when it
            // started, even if a later Connect replaces that source.
            CancellationToken token = _cancellationToken.Token;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    try
                    {
                        // .Result wraps failures in an AggregateException, so the timeout filter
                        // below checks the inner exception. Any other wrapped error, including an
                        // InvalidOperationException, falls into the catch-all and disconnects.
                        byte[] requestData = Transport.ReadRequestAsync(token).Result;
                        if (requestData != null)
                        {
                            // Index 4 of the request is passed as the factory's first argument, so
                            // a non-null request must hold at least five bytes.
                            IVsxMessageBase messageCommand = VsxMessageFactory.CreateVsxRequest(requestData[4], requestData, true);
                            ProcessMessage(messageCommand, token);
                        }

                    }
                    catch (TimeoutException) { }
                    catch (AggregateException ae) when (ae.InnerException is TimeoutException) { }
                    catch (System.Exception ex)
                    {
                        // After disconnecting and reporting, the thread returns at once instead of
                        // looping.
                        Disconnect();
                        SendDisconnectedEvent(ex.Message);
                        return;
                    }
                }
                catch (System.InvalidOperationException) { return; }
            }
        }
    }
}
