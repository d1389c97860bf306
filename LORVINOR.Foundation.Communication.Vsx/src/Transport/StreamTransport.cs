using System;
using System.Net;
using LORVINOR.Foundation.Communication.Vsx.IO;
using LORVINOR.Foundation.Communication.Vsx.Message;

namespace LORVINOR.Foundation.Communication.Vsx.Transport
{
    /// <summary>
    /// Base class for all underlying stream specific transport providers (ie. TCP or UDP V-Data Transports).
    /// </summary>
    public abstract class StreamTransport
    {
        /// <summary>
        /// Owns the link; every member that goes through StreamResource assumes it is non-null,
        /// while LinkSpeed tolerates null.
        /// </summary>
        private IVsxStreamResource _streamResource;

        /// <summary>
        /// The delegate signature used for handling VsxDataBeginEvents.
        /// </summary>
        /// <param name="dataType">Determines the string data type of the data beginning to be received -ie. "image" or "keepalive" </param>
        public delegate void VsxDataBeginReceivedEventHandler(string dataType);
        /// <summary>
        /// The delegate signature used for handling VsxDataEndEvents.
        /// </summary>
        public delegate void VsxDataEndReceivedEventHandler();
        /// <summary>
        /// The delegate signature used for handling VSxDataProgressEvents.
        /// </summary>
        /// <param name="dataType">Determines the data type  -see <see cref="LORVINOR.Foundation.Communication.Vsx.Message.VsxMessageType"/></param>
        /// <param name="currentSize">The bytes already received -use this in computing the progress.</param>
        /// <param name="completeSize">The total bytes in the acquisition data.</param>
        public delegate void VsxDataProgressReceivedEventHandler(short dataType, int currentSize, int completeSize);

        /// <summary>
        /// The event fired when the Vsx frame receiving begins. Use this when implementing showing a progress monitor
        /// during frame receiving.
        /// </summary>
        public event VsxDataBeginReceivedEventHandler vsxDataBeginReceived;
        /// <summary>
        /// The event fired when the Vsx frame is receiving, to be fired at the minimum of once per second.
        /// </summary>
        public event VsxDataProgressReceivedEventHandler vsxDataProgressReceived;
        /// <summary>
        /// The event fired when the Vsx frame receiving has completed.
        /// </summary>
        public event VsxDataEndReceivedEventHandler vsxDataEndReceived;

        /// <summary>
        /// The tolerance for allowable bytes when Vsx Frame is out of sync, and must be recovered. You only need
        /// to touch this value if you experience out of sync errors when opening long running connections.
        /// You can avoid the SearchForVsxHeader penalty by setting this to zero.
        /// </summary>
        public int HeaderPositionTolerance { get; set; } = 0;

        /// <summary>
        /// The available bandwidth of the connected link in kilobits/sec.
        /// </summary>
        public uint LinkSpeed
        {
            get
            {
                // Falls back to 100000 kbit/s when no resource exists; the transport compares
                // frame size against this to decide whether to raise progress events.
                return _streamResource?.LinkSpeed ?? 100000;
            }
            set
            {
                if (_streamResource != null)
                {
                    _streamResource.LinkSpeed = value;
                }
            }
        }

        /// <summary>
        /// The IVsxStream of the derived transport. Use this to perform any specific manipulations to the stream that
        /// might be necessary ie. setting stream parameters before connecting.
        /// </summary>
        protected IVsxStreamResource StreamResource { get { return _streamResource; } }

        //Default Constructor disabled
        internal StreamTransport(IVsxStreamResource streamResource)
        {
            _streamResource = streamResource;
        }

        /// <summary>
        /// Provides an interface for sending messages of Vsx type <see cref="IVsxMessage"/> over the underlying stream
        /// resource.
        /// </summary>
        /// <param name="message">the message to be sent which implements the IVsxMessage interface</param>
        internal abstract void SendMessage(IVsxMessage message);

        /// <summary>
        /// Provides an interface for sending messages of Vsx type <see cref="IVsxMessage"/> over the underlying stream
        /// resource and waiting for a response
        /// </summary>
        /// <param name="message">the message to be sent which implements the IVsxMessage interface</param>
        /// <param name="ip">The IP address to send the message</param>
        /// <param name="method">The request method, ie. "GET" or "POST"</param>
        /// <returns>The response</returns>
        internal abstract string SendMessageWaitForResult(IVsxMessage message, string ip, string method);

        /// <summary>
        /// Provides an interface for reading network response over the underlying stream resource.
        /// </summary>
        /// <returns>Byte array of the read network response</returns>
        internal abstract byte[] ReadRequest();

        /// <summary>
        /// Provides an interface for reading the most recent number of UDP echos. Useful during a device discovery process.
        /// </summary>
        /// <returns>Byte array of the read network response</returns>
        internal abstract System.Collections.Generic.List<Tuple<IPAddress, int, byte[]>> UdpDeviceRequest();

        /// <summary>
        /// Provides a way to get (or set) the number of challenges to make during a UDP device discovery. Set higher if
        /// you suspect there are networking issues across the local subnet, or if the local node has many UDP responders
        /// running on it.
        /// </summary>
        internal abstract int NumberOfUDPChallenges { get; set; }

        /// <summary>
        /// Enable or Disable the Keep Alive.
        /// </summary>
        internal abstract bool RunKeepAlive { set; }

        /// <summary>
        /// Disconnect the transport
        /// </summary>
        internal void Disconnect()
        {
            // Throws NullReferenceException if the transport was built without a stream resource.
            StreamResource.Disconnect();
        }

        /// <summary>
        /// Flag to know whether the transport is connected to any device
        /// </summary>
        internal bool Connected { get { return StreamResource.Connected; } }

        /// <summary>
        /// Connect with underlying stream resource
        /// </summary>
        internal void Connect()
        {
            StreamResource.Connect();
        }

        /// <summary>
        /// Used internally to send a begin data event. With current version of V-Data this is sent by default.
        /// </summary>
        /// <param name="dataType">The type of acquisition about to be receieved -ie. "Image", "KeepAlive" strings.</param>
        protected void SendBeginDataReceivedEvent(string dataType)
        {
            // Raised on the reading thread, so handlers that touch UI must marshal to it
            // themselves.
            vsxDataBeginReceived?.Invoke(dataType);
        }

        /// <summary>
        /// Used internally to send a progress data event.
        /// Use this information to update a progress indicator, call your progress update method from within a Control.Invoke. 
        /// </summary>
        /// <param name="dataType">The Vsx data type -ie. "Image KeepAlive" from <see cref="LORVINOR.Foundation.Communication.Vsx.Message.VsxMessageType"/></param>
        /// <param name="currentSize">the current bytes received</param>
        /// <param name="completeSize">The total size of the frame</param>
        protected void SendProgressDataReceivedEvent(short dataType, int currentSize, int completeSize)
        {
            // dataType is a short message-type code, unlike the string passed to the begin event.
            vsxDataProgressReceived?.Invoke(dataType, currentSize, completeSize);
        }

        /// <summary>
        /// Used internally to send an end data event. Best to use this to close any progress indicator, using
        /// the Control.Invoke method. 
        /// </summary>
        protected void SendEndDataReceivedEvent()
        {
            // The transport raises this from a finally block, so handlers also run when the read
            // failed.
            vsxDataEndReceived?.Invoke();
        }
    }
}
