using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.DorbeVex;
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using Parity = System.IO.Ports.Parity;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.IO
{
    /// <summary>
    /// Provides an adapter for accessing DorbeVex devices as a stream resource, supporting both serial and TCP
    /// connections.
    /// </summary>
    /// <remarks>DorbeVexAdapter enables communication with PxV devices over various interfaces,
    /// including serial and TCP, depending on the device's sensor type. It implements the IVsxStreamResource interface
    /// for integration with VSX streaming infrastructure. This class is not thread-safe; external synchronization is
    /// required if used across multiple threads. After connecting, always disconnect to release unmanaged
    /// resources.</remarks>
    internal class DorbeVexAdapter : StreamAdapter, IVsxStreamResource
    {
        private readonly IComDevice _mConnectionPort;
        private IParser _mParser;
        private string _sensorType;
        private readonly DeviceConnection.Type _connectionType;

        private readonly object _mLock = new();

        private readonly string _headAddress = string.Empty;

        /// <summary>
        /// Initializes a new instance of the DorbeVexAdapter class using the specified connection parameters for serial
        /// communication with a PxV device.
        /// </summary>
        /// <remarks>This constructor configures the adapter for serial communication with PxV devices,
        /// selecting the appropriate parity based on the sensor type. The specified baudrate
        /// and head address are used to establish communication with the target device. Use this constructor when
        /// connecting to PxV devices over a serial port.</remarks>
        /// <param name="connectionType">The type of device connection to use, such as serial port, for communication with the PxV device.</param>
        /// <param name="sensorType">The type of PxV sensor for which the adapter is being configured. Determines parity and interface settings
        /// used in communication.</param>
        /// <param name="portName">The name of the serial port to which the PxV device is connected (for example, "COM3" on Windows or
        /// "/dev/ttyUSB0" on Linux).</param>
        /// <param name="baudrate">The baud rate, in bits per second, to use for serial communication with the device. Zero selects 230400.</param>
        /// <param name="headAddress">The logical or physical address of the sensor head, used to identify the target device on the communication
        /// bus. If not specified, the default address is used.</param>
        public DorbeVexAdapter(DeviceConnection.Type connectionType, string sensorType, string portName, int baudrate, string headAddress)
        {
            Parity parity = sensorType == "PCV LS221" ? Parity.Mark : Parity.Even;

            _mConnectionPort = ComPortManager.create(portName, baudrate == 0 ? 230400 : baudrate, parity, 8, StopBits.One);
            _connectionType = connectionType;
            _headAddress = headAddress;
            _sensorType = sensorType;
            ((ComPortManager)_mConnectionPort).vsxDataProgress += VsxTransport_vsxProgressDataReceived;
        }

        /// <summary>
        /// Initializes a new instance of the DorbeVexAdapter class using the specified connection parameters for network communication.
        /// </summary>
        /// <param name="connectionType">The type of device connection to establish with the PxV device.</param>
        /// <param name="sensorType">The type of sensor associated with the PxV device.</param>
        /// <param name="client">The TCP client used for network communication with the PxV device.</param>
        /// <remarks>Use this constructor to configure the adapter for devices connected over TCP/IP networks.</remarks>
        public DorbeVexAdapter(DeviceConnection.Type connectionType, string sensorType, TcpClient client)
        {
            _mConnectionPort = TcpManager.Create(client);
            _connectionType = connectionType;
            _sensorType = sensorType;
        }

        /// <summary>
        /// Finalizes an instance of the DorbeVexAdapter class and releases associated resources.
        /// </summary>
        /// <remarks>This destructor detaches event handlers if applicable and destroys the parser.
        /// Callers should not explicitly invoke the finalizer; resource cleanup is handled
        /// automatically by the garbage collector.</remarks>
        ~DorbeVexAdapter()
        {
            if (_mConnectionPort is ComPortManager comPort)
                comPort.vsxDataProgress -= VsxTransport_vsxProgressDataReceived;
            _mParser?.Destroy();
        }

        /// <summary>
        /// Handles progress updates from the VSX transport and raises the VSX data progress event.
        /// </summary>
        /// <param name="currentSize">The number of data units processed so far in the current operation.</param>
        /// <param name="completeSize">The total number of data units to be processed for the current operation.</param>
        private void VsxTransport_vsxProgressDataReceived(int currentSize, int completeSize)
        {
            // forward event to application
            vsxDataProgress?.Invoke(currentSize, completeSize);
        }

        /// <summary>
        /// Asynchronously reads a sequence of bytes from the PxV device.
        /// </summary>
        /// <param name="buffer">The byte array to which the data will be written. Must be large enough to hold the requested number of bytes.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data read.</param>
        /// <param name="count">The maximum number of bytes to read. Must be non-negative and no greater than the size of buffer.</param>
        /// <param name="cts">A cancellation token that can be used to cancel the asynchronous read operation.</param>
        /// <returns>A task that represents the asynchronous read operation. The result contains the total number of bytes read
        /// into the buffer.</returns>
        public async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cts)
        {
            if (null == _mParser)
            {
                throw new InvalidOperationException("Connection is closed");
            }
            return await Task.Run(() => _mParser.Read(buffer, offset, count), cts);
        }

        /// <summary>
        /// Writes a sequence of bytes to the underlying communication channel at the specified offset.
        /// </summary>
        /// <param name="buffer">An array of bytes containing the data to write to the communication channel.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin writing.</param>
        /// <param name="count">The number of bytes to write from buffer.</param>
        public void Write(byte[] buffer, int offset, int count) => _mParser.Write(buffer, offset, count);

        /// <summary>
        /// Gets the infinite timeout duration used for operations that should not time out.
        /// </summary>
        public int InfiniteTimeout => _mConnectionPort.InfiniteTimeout;

        /// <summary>
        /// Gets or sets the number of milliseconds to wait before a read operation times out.
        /// </summary>
        public int ReadTimeout
        {
            get => _mConnectionPort.ReadTimeout;
            set => _mConnectionPort.ReadTimeout = value;
        }

        /// <summary>
        /// Gets or sets the number of milliseconds to wait before a write operation times out.
        /// </summary>
        public int WriteTimeout
        {
            get => _mConnectionPort.WriteTimeout;
            set => _mConnectionPort.WriteTimeout = value;
        }

        /// <summary>
        /// Establishes a connection to the camera using the configured interface and sensor settings.
        /// </summary>
        /// <remarks>Call this method before attempting any communication with the camera. The connection
        /// type and sensor type are determined by the current configuration. After a successful connection,
        /// parameter data is loaded automatically.</remarks>
        public void Connect()
        {
            lock (_mLock)
            {
                _mParser = Parser.create(_mConnectionPort);
                if (null == _mParser)
                {
                    return;
                }

                if (_headAddress == "Address 1")
                {
                    _mParser.HeadAddress = HeadAddressEnum.HEAD_ADDR_01;
                }
                else if (_headAddress == "Address 2")
                {
                    _mParser.HeadAddress = HeadAddressEnum.HEAD_ADDR_02;
                }
                else if (_headAddress == "Address 3")
                {
                    _mParser.HeadAddress = HeadAddressEnum.HEAD_ADDR_03;
                }
                else
                {
                    _mParser.HeadAddress = HeadAddressEnum.HEAD_ADDR_00;
                }

                if (_sensorType == "PGV SNOX" || _sensorType == "PGV_SNOX")
                {
                    _mParser.Sensor = SensorEnum.SENSOR_PGV_SNOX;
                }
                else if (_sensorType == "PCV LS221" || _sensorType.StartsWith("PCV_LS221"))
                {
                    _mParser.Sensor = SensorEnum.SENSOR_PCV_LS221;
                }
                else if (_sensorType.StartsWith("PXV SIL3 ready") || _sensorType.StartsWith("PCV_SilReady"))
                {
                    _mParser.Sensor = SensorEnum.SENSOR_PCV_SIL3_READY;
                }
                else if (_sensorType.StartsWith("PXV SIL") || _sensorType.StartsWith("PCV_SIL"))
                {
                    _mParser.Sensor = SensorEnum.SENSOR_PCV_SIL;
                }
                else if (_sensorType.StartsWith("PGV SIL") || _sensorType.StartsWith("PGV_SIL"))
                {
                    _mParser.Sensor = SensorEnum.SENSOR_PGV_SIL;
                }
                else if (_sensorType.StartsWith("PGV"))
                {
                    _mParser.Sensor = SensorEnum.SENSOR_PGV;
                }
                else if (_sensorType == "SMARTRUNNER" || _sensorType == SensorEnum.SENSOR_SMART_RUNNER.ToString())
                {
                    _mParser.Sensor = SensorEnum.SENSOR_SMART_RUNNER;
                    _sensorType = _mParser.Sensor.ToString();
                }
                else if (_sensorType == "SMARTRUNNER_DETECTOR")
                {
                    _mParser.Sensor = SensorEnum.SENSOR_SMART_RUNNER_DETECTOR;
                }
                else if (_sensorType == "SMARTRUNNER_MATCHER")
                {
                    _mParser.Sensor = SensorEnum.SENSOR_SMART_RUNNER_MATCHER;
                }
                else if (_sensorType == "SMARTRUNNER_MATCHER_PLUS")
                {
                    _mParser.Sensor = SensorEnum.SENSOR_SMART_RUNNER_MATCHER_PLUS;
                }

                else if (_sensorType == "SMARTRUNNER_MATCHER_MULTI")
                {
                    _mParser.Sensor = SensorEnum.SENSOR_SMART_RUNNER_MATCHER_MULTI;
                }
                else
                {
                    _mParser.Sensor = SensorEnum.SENSOR_PXV_SIL;
                }

                if (_connectionType == DeviceConnection.Type.serial_port)
                {
                    _mParser.ConnectionInterface = InterfaceEnum.INTERFACE_SERIAL_PORT;
                }
                else if (_connectionType == DeviceConnection.Type.tcp_client_ip)
                {
                    _mParser.ConnectionInterface = InterfaceEnum.INTERFACE_TCP_CLIENT;
                }
                else if (_connectionType == DeviceConnection.Type.tcp_client_encrypted)
                {
                    _mParser.ConnectionInterface = InterfaceEnum.INTERFACE_TCP_CLIENT_ENCRYPTED;
                }
                else if (_connectionType == DeviceConnection.Type.tcp_host)
                {
                    _mParser.ConnectionInterface = InterfaceEnum.INTERFACE_TCP_SERVER;
                }
                else if (_connectionType == DeviceConnection.Type.udp_client_ip)
                {
                    _mParser.ConnectionInterface = InterfaceEnum.INTERFACE_UDP_CLIENT;
                }
                else if (_connectionType == DeviceConnection.Type.udp_host)
                {
                    _mParser.ConnectionInterface = InterfaceEnum.INTERFACE_UDP_HOST;
                }
                else if (_connectionType == DeviceConnection.Type.vis_3_0)
                {
                    _mParser.ConnectionInterface = InterfaceEnum.INTERFACE_USB;
                }

                try
                {
                    _mParser.LoadParameterData();
                }
                catch 
                {
                }
            }
        }

        /// <summary>
        /// Disconnects from the currently connected device and releases associated resources.
        /// </summary>
        /// <remarks>Call this method to terminate communication with the device and clean up any
        /// allocated resources. This method is safe to call multiple times, but subsequent calls have no effect if
        /// the device is already disconnected.</remarks>
        /// <returns>true if the disconnect operation completes successfully; otherwise, false.</returns>
        public bool Disconnect()
        {
            lock (_mLock)
            {
                _mParser?.Destroy();
                _mParser = null;
            }
            return true;
        }

        /// <summary>
        /// Discards any data currently in the input buffer.
        /// </summary>
        /// <remarks>Call this method to clear all unread data from the input buffer, typically before
        /// performing a new read operation to ensure that no stale data is processed.
        /// </remarks>
        public void DiscardInBuffer() => _mConnectionPort.DiscardInBuffer();

        /// <summary>
        /// Gets a value indicating whether the device is currently connected.
        /// </summary>
        public bool Connected => _mConnectionPort.Connected;

        /// <summary>
        /// Gets a value indicating whether data is available to be read from the object.
        /// </summary>
        public bool DataAvailable => _mConnectionPort.DataAvailable;
    }
}
