/*
 * Sends XML requests through the shared stream transport and turns raw UDP replies into parsed
 * messages tagged with the sender's address and port. GetDeviceList gets the raw replies from the
 * transport, parses each payload and keeps only those that yield a message.
 */
using System;
using System.Collections.Generic;

using System.Net;
using System.IO;
using LORVINOR.VC_DorbeVex;
using LORVINOR.Foundation.Communication.Vsx.Message;
using LORVINOR.Foundation.Communication.Vsx.Transport;


namespace LORVINOR.Foundation.Communication.Vsx.Device
{
    /// <summary>Representation of a UdpClient</summary>
    public class VsxUdpClient : VsxDevice
    {

        /// <summary>
        ///  Only VsxDeviceFactory should create new VsxDevices
        /// </summary>
        /// <param name="transport">the transport</param>
        internal VsxUdpClient(StreamTransport transport)
            : base(transport)
        {
        }

        /// <summary>
        /// Send a Vsx udp request message
        /// </summary>
        public void SendUdpCommand(string xml,int numberOfChallenges)
        {
            // The challenge count is set on the transport before the message is sent, so that send
            // uses it.
            Transport.NumberOfUDPChallenges = numberOfChallenges;
            Transport.SendMessage(new VsxXmlMessage(xml));
        }

        /// <summary>
        /// Get a list of VSX Devices
        /// </summary>
        public List<Tuple<IPAddress, int, IVsxMessage>> GetDeviceList()
        {
            List<Tuple<IPAddress, int, byte[]>> rawMessages = Transport.UdpDeviceRequest();
            List<Tuple<IPAddress, int, IVsxMessage>> messages = new List<Tuple<IPAddress, int, IVsxMessage>>();

            for (int i = 0; i < rawMessages.Count; i++)
            {
                // Item3 holds the raw payload; Item1 and Item2 (address and port) are carried over
                // unchanged.
                IVsxMessage message = VsxMessageFactory.CreateVsxRequest(rawMessages[i].Item3);

                // Payloads the factory returns null for are dropped, so the result may be shorter
                // than the raw list, or empty.
                if (message != null)
                {
                    messages.Add(Tuple.Create(rawMessages[i].Item1, rawMessages[i].Item2, message));
                }
            }

            return messages;
        }
    }
}
