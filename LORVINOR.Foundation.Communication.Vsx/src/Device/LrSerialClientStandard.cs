using System;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using LORVINOR.Foundation.Communication.Vsx.IO;
using LORVINOR.Foundation.Communication.Vsx.Message;
using LORVINOR.Foundation.Communication.Vsx.Transport;
using System.Threading;
using System.Xml;

namespace LORVINOR.Foundation.Communication.Vsx.Device
{
    /// <summary>
    /// Has no thread of its own; it reacts to the transport's data and error events, so handlers
    /// run on whichever thread the transport raises them from.
    /// </summary>
    public class LrSerialClientStandard : LrClient
    {
        /// <summary>
        /// Set per instance when the client is created over a 3964 adapter; only then does
        /// Disconnect take the Disconnected-command path.
        /// </summary>
        private bool _is3964Connection;
        /// 
        /// This event is executed if new data receive.
        /// 
        private LrDataReceivedEventHandler _lrDataReceived;

        /// 
        /// This event is executed if client disconnect.
        /// 
        private LrClientDisconnectEventHandler _lrClientDisconnected;

        /// 
        /// Initializes a new LR serial client.
        /// 
        /// An endpoint for communication.
        internal LrSerialClientStandard(StreamTransport transport)
            : base(transport)
        {
            // The transport now holds references to this client, so the client lives as long as
            // the transport does.
            transport.lrDataReceived += new LrRawDataReceivedEventHandler(transport_lrDataReceived);
            transport.lrConnectionError += new LrConnectionError(transport_lrConnectionError);
        }

        /// 
        /// Creates a new Lr serial device.
        /// 
        /// A serial port. The serial port gets disposed if the method fails.
        /// A new LR client.
        public static LrSerialClientStandard CreateDevice(SerialPort serialPort)
        {
            if (serialPort == null)
            {
                throw new System.ArgumentNullException("serialClient");
            }
            else
                return CreateDevice(new SerialPortAdapterStandard(serialPort));
        }

        /// 
        /// Creates a new LR client.
        /// 
        /// A stream resource. The stream gets disposed if the method fails.
        /// A new LR client.
        public static LrSerialClientStandard CreateDevice(IVsxStreamResource streamResource)
        {
            if (streamResource == null)
            {
                throw new ArgumentNullException("streamResource");
            };
            //3964 prozedur beihaltet Stop-Wort
            LrSerialClientStandard client = new LrSerialClientStandard(new LrTransport(streamResource));
            client._is3964Connection = streamResource is SerialPortAdapter3964;

            return client;
        }

        /// 
        /// Disconnect from device.
        /// 
        public override void Disconnect()
        {
            
            //3964 prozedur beihalt Stop-Wort
            if (_is3964Connection)
            {

                // The command is sent only while connected; the one-second wait below happens
                // either way.
                if (Connected)
                {
                    // Produces <FUNCTION Modifier="Disconnected" /> as the command text.
                    XmlDocument doc = new XmlDocument();
                    XmlElement refNode = doc.CreateElement("FUNCTION");

                    refNode.SetAttribute("Modifier", "Disconnected");
                    doc.AppendChild(refNode);

                    SendXmlCommand(doc.InnerXml);
                }

                // Blocks the calling thread for one second before the transport closes.
                Thread.Sleep(1000);
            }
            base.Disconnect();
        }

        /// 
        /// Raise the connection error event.
        /// 
        /// Detailed message text.
        private void transport_lrConnectionError(string errorString)
        {
            // Disconnect runs first, so handlers see an already closed client.
            this.Disconnect();
            if (this._lrClientDisconnected != null)
                _lrClientDisconnected(errorString);
        }
        
        /// 
        /// Handling raw data received events from the transport component.
        /// 
        /// Events success.
        /// Raw data.
        private void transport_lrDataReceived(bool succ, byte[] data)
        {
            // A failed read becomes a plain exception so it takes the same disconnect path as a
            // parse error; handlers then get the default exception message.
            try
            {
                // Handling errors
                if (!succ)
                    throw new Exception();

                // Generate message object form binary frame
                IMessage request = LrMessageFactory.CreateLrRequest(data);

                // Fire receive event  
                 if (data != null && this._lrDataReceived != null)
                       this._lrDataReceived(new LrDataReceived(request));    
            }
            catch (TimeoutException)
            {    /* Ignore the timeout */
            }
            catch (Exception exception)
            {                
                // Disconnect and fire disconnect event
                this.Disconnect();

                // As with connection errors, the client is closed before handlers run.
                if (this._lrClientDisconnected != null)
                    this._lrClientDisconnected(exception.Message);
            }         
        }

        /// 
        /// This event is executed if new data receive.
        /// 
        public override event LrDataReceivedEventHandler lrDataReceived
        {
            // Synchronized locks this instance for add and remove only.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _lrDataReceived += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _lrDataReceived -= value;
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
