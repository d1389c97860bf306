/*
 * Runs device discovery over UDP. SendUdpCommand stores a target address and a repeat count on the
 * transport and sends one XML message. GetDeviceList then turns the replies the transport has
 * gathered into entries of address, port and parsed message.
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
            // Both values are stored on the transport before sending, so they stay in effect for
            // later sends until changed.
            Transport.UdpIp = ipAddress;
            Transport.NumberOfUdpChallenges = numberOfChallenges;

            return await Transport.SendMessageAsync(new VsxXmlMessage(0, true) {Xml = xml}, true);
        }

        public List<Tuple<IPAddress, int, IVsxMessageBase>> GetDeviceList()
        {
            var bytes = Transport.UdpReadRequest();
            var devices = new List<Tuple<IPAddress, int, IVsxMessageBase>>();
            foreach (var (address, port, data) in bytes)
            {
                // Replies the factory cannot parse come back null and are dropped, so the list can
                // be shorter than the number of replies received.
                var msg = VsxMessageFactory.CreateVsxRequest(data);
                if (msg == null)
                {
                    continue;
                }

                devices.Add(Tuple.Create(address, port, msg));
            }

            return devices;
        }
    }
}
