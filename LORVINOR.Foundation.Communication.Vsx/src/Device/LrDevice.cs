using LORVINOR.Foundation.Communication.Vsx.Transport;

namespace LORVINOR.Foundation.Communication.Vsx.Device
{
    /// 
    /// Base class for LR devices.
    /// 
    public abstract class LrDevice
    {
        /// 
        /// An endpoint for communication with an LR device.
        /// 
        private StreamTransport _transport;

        // To prevent instantiation, the constructor is internal
        internal LrDevice(StreamTransport transport)
        {
            // Stored as given; every call a derived client makes goes through this transport.
            this._transport = transport;
        }

        /// 
        /// An endpoint for communication with an LR device.
        /// 
        public StreamTransport Transport
        {
            get { return this._transport; }
            // Internal, so only this assembly can swap the endpoint after construction.
            internal set { this._transport = value; }
        }
    }
}
