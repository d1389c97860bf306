using System;
using System.IO.Ports;
using LORVINOR.Foundation.Communication.Vsx.IO;
using LORVINOR.Foundation.Communication.Vsx.Message;
using LORVINOR.Foundation.Communication.Vsx.Transport;
using System.Net.Sockets;
using System.Drawing;
using LORVINOR.Foundation.Communication.Vsx;

namespace LORVINOR.Foundation.Communication.Vsx.Device
{
    /// 
    /// Base class for LR clients, which can communicate with an LR device.
    /// 
    public abstract class LrClient : LrDevice, IVsxClient
    {
        /// 
        /// Initializes a new LR client.
        /// 
        /// An endpoint for communication with the device.
        internal LrClient(StreamTransport transport)
            : base(transport)
        {
            
        }

        /// 
        /// Connect to the device.
        /// 
        public void Connect()
        {
            this.Transport.Connect();
        }

        /// <summary>
        /// Read live from the transport on every access; this class keeps no connection state of
        /// its own.
        /// </summary>
        public bool Connected
        {
            get { return this.Transport.Connected; }
        }

        /// <summary>
        /// Each send method wraps its argument in a message object and passes it to the transport;
        /// nothing is validated here.
        /// </summary>
        public void SendXmlCommand(string xml)
        {
            this.Transport.SendMessage(new LrXmlMessage(xml));
        }

        public void SendRawData(string data)
        {
            this.Transport.SendRawData(data);
        }

        public void SendImage(Bitmap image)
        {
            this.Transport.SendMessage(new LrImageMessage(image));
        }

        public void SendFirmwareDsp(string filename)
        {
            // Only the file name goes into the message; the file is opened when the message builds
            // its data, so a missing file fails there.
            this.Transport.SendMessage(new LrFirmwareDspMessage(filename));
        }

        /// <summary>
        /// The message multiplies each limit by 160 and stores it in 16 bits, so each must lie
        /// within about ±204.8; 125 becomes 20000.
        /// </summary>
        public void SendCalibration(LORVINOR.Types.LookUpTableCalibration lut, double minX, double maxX, double minZ, double maxZ)
        {
            this.Transport.SendMessage(new LrCalibrationMessage(lut,minX,maxX,minZ,maxZ));
        }

        public void SendFirmwareCommon(string fileName)
        {
            this.Transport.SendMessage(new LrFirmwareCommonMessage(fileName));
        }

        public void SendFirmwareupdate(string fileName)
        {
            this.Transport.SendMessage(new LrFirmwareUpdateMessage(fileName));
        }

        /// <summary>
        /// The command bytes become the payload of a message with type code 11; a null array is
        /// sent as an empty payload.
        /// </summary>
        public void GetSensorState(byte[] command)
        {
            this.Transport.SendMessage(new LrFirmwareUpdateMessage(command));
        }

        /// 
        /// Define the event which is raised when a client is disconnected.
        /// 
        public abstract event LrClientDisconnectEventHandler lrClientDisconnected;

        public void SendCommandData(char commandType, string dataString)
        {
            throw new NotImplementedException();
        }

        /// 
        /// Define the event which is raised when data is received from a client.
        /// 
        public abstract event LrDataReceivedEventHandler lrDataReceived;

        /// 
        /// Disconnect from the device.
        /// 
        public virtual void Disconnect()
        {
            // Derived clients override this to stop their own receive handling before the
            // transport closes.
            this.Transport.Disconnect();
        }
    }

    /// 
    /// Defines an event for response from LR Data.
    /// 
    public class LrDataReceived : EventArgs
    {
        /// 
        /// The response message.
        /// 
        private IMessage _message;

        /// 
        /// Initializes a new LR Data response event.
        /// 
        /// A response message.
        public LrDataReceived(IMessage message)
        {
            // Rejecting null here lets handlers read Message without checking it.
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            this._message = message;
        }

        /// 
        /// Gets a response message.
        /// 
        public IMessage Message
        {
            get { return this._message; }
        }
    }
}
