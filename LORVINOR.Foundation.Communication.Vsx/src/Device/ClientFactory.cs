/*
 * Builds VSX device clients, each as a stack of three objects: an I/O adapter for the link, a
 * VsxTransport wrapping that adapter, and a device class wrapping the transport. Every method
 * returns the stack through the VsxDevice base type, so callers can treat Ethernet, USB VCP,
 * serial/TCP, UDP and HTTP devices alike.
 */
using System.IO.Ports;
using System.Net.Sockets;
using LORVINOR.Foundation.Communication.Vsx.IO;
using LORVINOR.Foundation.Communication.Vsx.Message;
using LORVINOR.Foundation.Communication.Vsx.Transport;
using LORVINOR.Types.TheSensor;
using VC.PxV.Plugin;

namespace LORVINOR.Foundation.Communication.Vsx.Device
{
    public class ClientFactory
    {
        public static VsxDevice CreateEthernetClient(TcpClient tcpClient)
        {
            return new VsxEthernetClient(new VsxTransport(new TcpClientAdapter(tcpClient)));
        }

        public static VsxDevice CreateUsbVcpClient(SerialPort serialPort)
        {
            return new VsxUsbVcpClient(new VsxTransport(new UsbVcpAdapter(serialPort)));
        }

        /// <summary>
        /// There are two overloads that build the same client type: this one gives the adapter
        /// serial settings and a head address, and the next one gives it a TCP client instead.
        /// </summary>
        public static VsxDevice CreateDorbeVexClient(ConnectionType connectionType, string portName, int baudrate, string headAddress)
        {
            return new VsxDorbeVexClient(new VsxTransport(new DorbeVexAdapter(connectionType, portName, baudrate, headAddress)));
        }

        public static VsxDevice CreateDorbeVexClient(ConnectionType connectionType, TcpClient tcpClient)
        {
            return new VsxDorbeVexClient(new VsxTransport(new DorbeVexAdapter(connectionType, tcpClient)));
        }

        public static VsxDevice CreateUdpClient()
        {
            return new VsxUdpClient(new VsxTransport(new UdpClientAdapter()));
        }

        public static VsxDevice CreateHttpClient()
        {
            return new VsxHttpClient(new VsxTransport(new HttpClientAdapter()));
        }

    }
}
