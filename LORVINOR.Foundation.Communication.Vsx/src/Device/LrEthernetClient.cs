using System;
using System.Threading;
using System.Runtime.CompilerServices;
using LORVINOR.Foundation.Communication.Vsx.IO;
using LORVINOR.Foundation.Communication.Vsx.Transport;
using LORVINOR.Foundation.Communication.Vsx.Message;
using System.Net.Sockets;

namespace LORVINOR.Foundation.Communication.Vsx.Device
{
    /// <summary>
    /// Reads frames on its own thread, started in the constructor; both events are raised on that
    /// thread, so Windows Forms handlers must marshal to the UI thread before touching controls.
    /// </summary>
    public class LrEthernetClient : LrClient
    {
        /// 
        /// Client thread to listen for device messages.
        /// 
        private Thread t;

        /// 
        /// Indicates if the server thread should continue to run.
        /// 
        private bool doThreadRun;

        public bool RunKeepAlive
        {
            set { 
                // Set-only; the value goes straight to the transport and cannot be read back here.
                this.Transport.RunKeepAlive = value;
            }
        }

        /// 
        /// This event is executed if new data receive.
        /// 
        private LrDataReceivedEventHandler _lrDataReceived;

        /// 
        /// This event is executed if client disconnect.
        /// 
        private LrClientDisconnectEventHandler _lrClientDisconnected;

        /// 
        /// Initializes a new LR Client
        /// 
        /// An endpoint for communication.
        internal LrEthernetClient(StreamTransport transport) : base(transport)
        {
            // Listening starts before a caller can attach handlers; frames read while no data
            // handler is attached are parsed and dropped.
            this.t = new Thread(this.Listen);
            this.t.Name = "LrClient";
            this.doThreadRun = true;
            // A foreground thread, so the process cannot exit while Listen is still looping.
            this.t.Start();
        }

        /// 
        /// Creates a new LR client.
        /// 
        /// A TCP client. The client gets diposed if the method fails.
        /// A new LR client.
        public static LrEthernetClient CreateDevice(TcpClient tcpClient)
        {
            if (tcpClient == null)
            {
                throw new ArgumentNullException("tcpClient");
            }
            else
                return CreateDevice(new TcpClientAdapter(tcpClient));
        }
    
        /// 
        /// Creates a new LR client.
        /// 
        /// Stream resource. The stream gets disposed if the method fails.
        /// A new LR client.
        public static LrEthernetClient CreateDevice(IVsxStreamResource streamResource)
        {
            if (streamResource == null)
            {
                throw new ArgumentNullException("streamResource");
            }

            return new LrEthernetClient(new LrTransport(streamResource));
        }

        /// 
        /// Disconnects from the device.
        /// 
        public override void Disconnect()
        {
            // Cleared before the transport closes, so the loop stops after its current read
            // returns or fails.
            this.doThreadRun = false;
            base.Disconnect();
        }

        /// 
        /// Listening for device messages and raises events.
        /// 
        private void Listen()
        {
            while (this.doThreadRun)
            {
                try
                {
                    try
                    {
                        // Wait for message frame
                        byte[] frame = this.Transport.ReadRequest();

                        // Null means nothing was read; the loop polls again.
                        if (frame != null)
                        {
                            // Generate message object form binary frame
                            IMessage request = LrMessageFactory.CreateLrRequest(frame);

                            // Fire receive event
                            if (request != null && this._lrDataReceived != null)
                            {
                                // Runs on the listener thread; no further frame is read until the
                                // handler returns.
                                this._lrDataReceived(new LrDataReceived(request));
                            }
                        }
                    }
                    catch (TimeoutException)
                    {
                        /* Ignore the timeout */
                    }
                    catch (Exception exception)
                    {
                        // Disconnect and fire disconnect event
                        this.Disconnect();

                        // Disconnect has already cleared the run flag, so this event is the loop's
                        // last action; handlers get only the exception message.
                        if (_lrClientDisconnected != null)
                            _lrClientDisconnected(exception.Message);
                    }
                }
                catch (InvalidOperationException)
                {
                    /* Thread has been interrupted */
                    break;
                }
            }
        }

        /// 
        /// This event is executed if new data receive.
        /// 
        public override event LrDataReceivedEventHandler lrDataReceived
        {
            // Synchronized locks this instance, serializing add and remove with each other.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this._lrDataReceived += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this._lrDataReceived -= value;
            }
        }

        /// 
        /// This event is executed if client disconnect.
        /// 
        public override event LrClientDisconnectEventHandler lrClientDisconnected
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _lrClientDisconnected += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _lrClientDisconnected -= value;
            }
        }
    }
}
