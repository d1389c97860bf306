/*
 * Reply holder adding the IP address, network mask and gateway, each as a string.
 */
namespace LORVINOR.VsxProtocolDriver
{
    internal class TcsGetNetworkData : TcsDataReceived
    {
        public string Ip { get; set; }
        public string NetworkMask { get; set; }
        public string Gateway { get; set; }
    }
}
