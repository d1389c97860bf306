/*
 * Reply holder adding a command, its output value and a status, all as strings.
 */
namespace LORVINOR.VsxProtocolDriver
{
    internal class TcsTestSystemData : TcsDataReceived
    {
        public string Command { get; set; }
        public string OutputValue { get; set; }
        public string Status { get; set; }
    }
}
