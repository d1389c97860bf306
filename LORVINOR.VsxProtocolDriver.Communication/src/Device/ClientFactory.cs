/*
 * Builds each client by wrapping a link-specific adapter in a VsxTransport and passing that
 * transport to the matching VsxDevice subclass. The links are plain or encrypted TCP, DorbeVex
 * over a serial port or TCP, UDP, HTTP and a serial port. A caller-supplied TcpClient or
 * SerialPort goes straight into the adapter, and nothing here connects, so Connect must be called
 * on the returned client.
 */
using System.IO.Ports;
using System.Net.Sockets;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.IO;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Device
{
    public static class ClientFactory
    {
        public static VsxDevice CreateEthernetClient(TcpClient tcpClient)
        {
            var transport = new VsxTransport(new TcpClientAdapter(tcpClient));
            return new VsxEthernetClient(transport);
        }

        public static VsxDevice CreateEncryptedEthernetClient(TcpClient tcpClient)
        {
            var transport = new VsxTransport(new TcpClientEncAdapter(tcpClient));
            return new VsxEthernetClient(transport);
        }

        /// <summary>
        /// headAddress defaults to the empty string and reaches the adapter unchanged; this
        /// overload and the TcpClient one differ only in the adapter constructor they use.
        /// </summary>
        public static VsxDevice CreateDorbeVexClient(LORVINOR.Types.DeviceConnection.Type connectionType, string sensorType, string portName, int baudrate, string headAddress = "")
        {
            var transport = new VsxTransport(new DorbeVexAdapter(connectionType, sensorType, portName, baudrate, headAddress));
            return new VsxDorbeVexClient(transport);
        }

        public static VsxDevice CreateDorbeVexClient(LORVINOR.Types.DeviceConnection.Type connectionType, string sensorType, TcpClient tcpClient)
        {
            var transport = new VsxTransport(new DorbeVexAdapter(connectionType, sensorType, tcpClient));
            return new VsxDorbeVexClient(transport);
        }

        /// <summary>
        /// Returns the concrete VsxUdpClient type so callers can reach SendUdpCommand and
        /// GetDeviceList without a cast.
        /// </summary>
        public static VsxUdpClient CreateUdpClient()
        {
            var transport = new VsxTransport(new UdpClientAdapter());
            return new VsxUdpClient(transport);
        }

        public static VsxDevice CreateHttpClient()
        {
            var transport = new VsxTransport(new HttpClientAdapter());
            return new VsxHttpClient(transport);
        }

        public static VsxDevice CreateSerialClient(SerialPort port)
        {
            VsxTransport transport = new VsxTransport(new SerialAdapter(port));
            return new VsxSerialClient(transport);
        }
    }
}
