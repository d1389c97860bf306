/*
 * Ethernet device client: besides the base send loop, Connect starts a dedicated highest-priority
 * thread that reads requests from the transport. Each request becomes a message that is passed to
 * ProcessMessage. A read timeout only moves on to the next read, while any other failure
 * disconnects and reports the error through the disconnected event. Disconnect cancels the
 * reader's token before the base shutdown.
 */
using System;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport;
using System.Threading;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Device
{
    /// <summary>
    /// This class is used to handle the Ethernet communication to an VSX device.
    /// 
    /// </summary>
    public class VsxEthernetClient : VsxDevice
    {
        private System.Threading.Thread _listenThread;
        private CancellationTokenSource _cancellationToken;

        public int BufferQueueSize { get; set; }
        public int HeaderPositionTolerance { get => Transport.HeaderPositionTolerance; set => Transport.HeaderPositionTolerance = value; }

        internal VsxEthernetClient(ITransport transport) : base(transport)
        {
            // Defaults: HeaderPositionTolerance is forwarded to the transport as 400000, and
            // BufferQueueSize is kept on this object as 10010.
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
                // A dedicated thread at highest priority. Each read blocks it until the result arrives.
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
            while (!_cancellationToken.Token.IsCancellationRequested)
            {
                try
                {
                    try
                    {
                        // GetAwaiter().GetResult() rethrows the task's own exception rather than
                        // an AggregateException, so a TimeoutException from the read reaches the
                        // catch below unchanged.
                        var requestData = Transport.ReadRequestAsync(_cancellationToken.Token).GetAwaiter().GetResult();

                        if (requestData != null)
                        {
                            // The byte at index 4 of the request is passed to the factory along
                            // with the whole array, so a non-null request must hold at least five
                            // bytes.
                            IVsxMessageBase messageCommand = VsxMessageFactory.CreateVsxRequest(requestData[4], requestData, true);
                            ProcessMessage(messageCommand, _cancellationToken.Token);
                        }
                    }
                    catch (TimeoutException) { }
                    catch (System.Exception ex)
                    {
                        // The inner catch-all also takes an InvalidOperationException from the
                        // read, so the outer handler only sees one raised while disconnecting or
                        // reporting.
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
