/*
 * UDP discovery client. SendUdpCommand sets the target address and repeat count on the transport
 * and sends an XML message with package id 0. GetDeviceList turns the responses the transport
 * returns into (address, port, message) entries.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Device
{
    public class VsxUdpClient : VsxDevice
    {
        internal VsxUdpClient(VsxTransport transport) : base(transport)
        {
        }

        public async Task<bool> SendUdpCommand(string xml, int numberOfChallenges, IPAddress ipAddress)
        {
            Transport.UdpIp = ipAddress;
            Transport.NumberOfUdpChallenges = numberOfChallenges;
            return await Transport.SendMessageAsync(new VsxXmlMessage(0, true) { Xml = xml }, true);
        }

        public List<Tuple<IPAddress, int, IVsxMessageBase>> GetDeviceList()
        {
            var requestData = Transport.UdpReadRequest();
            var ret = new List<Tuple<IPAddress, int, IVsxMessageBase>>();
            foreach (var response in requestData)
            {
                var messageCommand = VsxMessageFactory.CreateVsxRequest(response.Item3);
                // Responses the factory cannot parse are skipped, so the list can be shorter than
                // the number of replies.
                if (messageCommand != null)
                    ret.Add(Tuple.Create(response.Item1, response.Item2, messageCommand));
            }
            return ret;
        }
    }
}
