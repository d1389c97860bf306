/*
 * Serial-port adapter for the 3964 procedure that meets IVsxStreamResource with fixed results:
 * Connect and Write do nothing, Read returns 0 bytes, Disconnect reports true and Connected
 * reports false. LrSerialClientStandard.CreateDevice checks for this type to pick its Disconnect
 * path, which sends a Disconnected FUNCTION command before closing.
 */
using System;
using System.IO.Ports;

namespace LORVINOR.Foundation.Communication.Vsx.IO
{
    public class SerialPortAdapter3964 : IVsxStreamResource
    {
        
        private SerialPort _serialPort;

        public SerialPortAdapter3964(SerialPort serialPort)
        {
            this._serialPort = serialPort;
        }

        /// <summary>
        /// Byte offsets inside a 12-byte frame header: four 2-byte fields at 0, 2, 4 and 6, then a
        /// 4-byte size field spanning bytes 8 to 11.
        /// </summary>
        internal static class HeaderPosition
        {
            public const int Constant = 0;
            public const int Version = 2;
            public const int Type = 4;
            public const int Status = 6;
            public const int Size = 8;
            public const int HeaderLength = 12;
        }

        #region IVsxStreamResource Members

        public int InfiniteTimeout{get{throw new NotImplementedException();}}

        public int ReadTimeout{get{throw new NotImplementedException();}set{throw new NotImplementedException();}}

        public int WriteTimeout{get{throw new NotImplementedException();}set{throw new NotImplementedException();}}

        public void Connect()
        {
        }

        public int UserEventProc(byte Com, int SComEvent)
        {
            return 0;
        }

        public bool Disconnect()
        {
            return true;
        }

        public void DiscardInBuffer(){throw new NotImplementedException();}

        void RX3964(bool bOneTime)
        { 
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return 0;
        }

        public void Write(byte[] buffer, int offset, int count)
        { 
        }

        /// <summary>
        /// Always false, whatever the state of the wrapped port.
        /// </summary>
        public bool Connected
        {
            get { return false; }
        }

        public bool DataAvailable { get {throw new NotImplementedException();}}

        private byte GetComPortByte(string comPort)
        {
            return 0x11;
        }

        void TX3964() 
        {
           RX3964(false);
        }

        #endregion
    }
}
