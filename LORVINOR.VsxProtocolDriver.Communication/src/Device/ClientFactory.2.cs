using System.Net.Sockets;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.IO;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Device
{
    /// <summary>
    /// Each factory method wraps one IO adapter in a VsxTransport and hands it to the matching
    /// device type.
    /// </summary>
    public static class ClientFactory
    {
        /// <summary>
        ///     Creates an Ethernet client
        /// </summary>
        /// <param name="tcpClient">Valid TCP client</param>
        /// <returns>VsxDevice object</returns>
        public static VsxDevice CreateEthernetClient(TcpClient tcpClient)
        {
            // The TcpClient is expected to be connected already.
            return new VsxEthernetClient(new VsxTransport(new TcpClientAdapter(tcpClient)));
        }

        /// <summary>
        ///     Creates an Encrypted Ethernet client
        /// </summary>
        /// <param name="tcpClient">Valid TCP client</param>
        /// <returns>VsxDevice object</returns>
        public static VsxDevice CreateEncryptedEthernetClient(TcpClient tcpClient)
        {
            return new VsxEthernetClient(new VsxTransport(new TcpClientEncAdapter(tcpClient)));
        }

        /// <summary>
        ///     Creates an Vsx PluginAdapter Client
        /// </summary>
        /// <param name="connectionType">Connection type</param>
        /// <param name="sensorType">Sensor type</param>
        /// <param name="portName">COM port of PxV</param>
        /// <param name="baudrate">Baudrate of com port connection (115200, 256000, 512000 or 1.000.000)</param>
        /// <param name="headAddress">Head address of sensor being connected</param>
        /// <returns>VsxDevice object</returns>
        public static VsxDevice CreateDorbeVexClient(Types.DeviceConnection.Type connectionType, string sensorType,
            string portName, int baudrate, string headAddress)
        {
            return new VsxDorbeVexClient(new VsxTransport(new DorbeVexAdapter(connectionType, sensorType, portName,
                baudrate, headAddress)));
        }

        /// <summary>
        ///     Creates an Vsx PluginAdapter Client
        /// </summary>
        /// <param name="connectionType">Connection type</param>
        /// <param name="sensorType">Sensor type</param>
        /// <param name="tcpClient">TcpClient from serialsocket</param>
        /// <returns>VsxDevice object</returns>
        public static VsxDevice CreateDorbeVexClient(Types.DeviceConnection.Type connectionType, string sensorType,
            TcpClient tcpClient)
        {
            return new VsxDorbeVexClient(
                new VsxTransport(new DorbeVexAdapter(connectionType, sensorType, tcpClient)));
        }


        /// <summary>
        ///     Creates an Udp client
        /// </summary>
        /// <returns>VsxUdpClient object</returns>
        public static VsxUdpClient CreateUdpClient()
        {
            return new VsxUdpClient(new VsxTransport(new UdpClientAdapter()));
        }

        /// <summary>
        ///     Creates an Http client
        /// </summary>
        /// <returns>VsxDevice object</returns>
        public static VsxDevice CreateHttpClient()
        {
            return new VsxHttpClient(new VsxTransport(new HttpClientAdapter()));
        }
    }
}
