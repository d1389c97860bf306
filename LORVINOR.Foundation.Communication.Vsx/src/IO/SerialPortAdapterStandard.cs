/*
 * Wraps a System.IO.Ports.SerialPort as an IVsxStreamResource, passing timeouts, open and close,
 * reads and writes through to the port. Reads are short-timeout polls that report 0 instead of
 * throwing, while write failures other than timeouts reach the caller. The line-setting properties
 * reconfigure the port by closing it, changing the setting and reopening it, so each change
 * briefly drops the connection.
 */
using System;
using System.IO.Ports;

namespace LORVINOR.Foundation.Communication.Vsx.IO
{
    internal class SerialPortAdapterStandard : IVsxStreamResource
    {        
        private readonly SerialPort _serialPort;

        public SerialPortAdapterStandard(SerialPort serialPort)
        {
            // The 10 ms read and 200 ms write timeouts are set on the caller's port object itself,
            // replacing any values it had before.
            this._serialPort = serialPort;
            //set average read time
            this._serialPort.ReadTimeout = 10; 
            //set average write time   
            this._serialPort.WriteTimeout = 200;
            this._serialPort.DataReceived += new SerialDataReceivedEventHandler(_serialPort_DataReceived);
        }

        void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {

        }
        #region IVsxStreamResource Members

        public int InfiniteTimeout
        {
            get
            {
                // Timeout.Infinite is -1, the value SerialPort accepts for no timeout.
                return System.Threading.Timeout.Infinite;
            }
        }

        public int ReadTimeout
        {
            get
            {
                return _serialPort.ReadTimeout;
            }

            set
            {
                _serialPort.ReadTimeout = value;
            }
        }

        public int WriteTimeout
        {
            get
            {
                return _serialPort.WriteTimeout;
            }

            set
            {
                _serialPort.WriteTimeout = value;
            }
        }

        /// <summary>
        /// Any exception from the port is swallowed, so a failed string write leaves no trace for
        /// the caller.
        /// </summary>
        public void Write(string data)
        {
            try
            {
                this._serialPort.Write(data);
            }
            catch (Exception)
            {
            }
        }

        public void Connect()
        {
            // Open is only tried on a closed port, so repeated Connect calls do nothing;
            // exceptions from Open propagate.
            if (!this._serialPort.IsOpen)
                this._serialPort.Open();
        }

        /// <summary>
        /// Returns false only when Close throws; a port that is already closed counts as success.
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                if (this._serialPort.IsOpen)
                    this._serialPort.Close();
            }
            catch
            {
                return false;
            }

            return true;
        }

        public void DiscardInBuffer()
        {
            this._serialPort.DiscardInBuffer();
        }

        /// <summary>
        /// Returns the number of bytes read, or 0 when the 10 ms timeout expires or the port
        /// throws, so 0 means nothing arrived in this poll rather than end of stream.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int bytesRead = 0;

            try
            {                

                bytesRead = this._serialPort.Read(buffer, offset, count);                

                return bytesRead;
            }
            catch (TimeoutException)
            { 
                /* Time out is allowed (average read time) */                
            }
            catch (Exception)
            {                
                return 0;
            }

            return bytesRead;
        }

        /// <summary>
        /// A timed-out write is ignored; any other exception is rethrown to the transport.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                this._serialPort.Write(buffer, offset, count);
            }
            catch (TimeoutException)
            { 
                /* Time out is allowed (average read time) */ 
            }
            catch (Exception)
            {
                /* other exceptions will be catch in transport layer */ 
                throw;
            }
        }

        public bool Connected
        {
            get { return _serialPort.IsOpen; }
        }

        public int Baudrate
        {
            get
            {
                return _serialPort.BaudRate;
            }

            set
            {
                // Close, set and reopen run under the adapter's own lock so concurrent setters do
                // not interleave; a port that was closed beforehand is open afterwards.
                lock (this)
                {
                    this.Disconnect();
                    _serialPort.BaudRate = value;
                    this.Connect();
                }
            }
        }

        public Parity Paritaet
        {
            get
            {
                return _serialPort.Parity;
            }

            set
            {
                lock (this)
                {
                    this.Disconnect();
                    _serialPort.Parity = value;
                    this.Connect();
                }
            }
        }

        public Int32 Datenbit
        {
            get
            {
                return _serialPort.DataBits;
            }

            set
            {
                lock (this)
                {
                    this.Disconnect();
                    _serialPort.DataBits = value;
                    this.Connect();
                }
            }
        }

        public StopBits Stopbit
        {
            get
            {
                return _serialPort.StopBits;
            }

            set
            {
                lock (this)
                {
                    this.Disconnect();
                    _serialPort.StopBits = value;
                    this.Connect();
                }
            }
        }

        public bool DataAvailable
        {
            // True when the driver's receive buffer holds at least one byte.
            get { return _serialPort.BytesToRead > 0; }
        }

        #endregion
    }
}
