/*
 * Adapts a serial or TCP device connection to the VSX stream interface, routing reads and writes
 * through a parser that sits on top of the port. The port is created in a constructor and lives as
 * long as the adapter, while the parser is created by Connect and destroyed by Disconnect, both
 * under one lock. Connect must run first: before it, or after Disconnect, ReadAsync throws and
 * Write does nothing. Timeouts, buffer discard and status go straight to the port. Progress from a
 * serial port is re-raised through vsxDataProgress.
 */
namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.IO
{
    using System;
    using System.IO.Ports;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using LORVINOR.Types;
    using LORVINOR.VsxProtocolDriver.DorbeVex;
    using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;

    internal class DorbeVexAdapter : StreamAdapter, IVsxStreamResource
    {
        private readonly IComDevice _mConnectionPort;
        private readonly DeviceConnection.Type _connectionType;
        private readonly object _mLock = new object();

        /// <summary>
        /// Null until Connect creates it and null again after Disconnect; ReadAsync and Write both
        /// check it.
        /// </summary>
        private IParser? _mParser = null;
        private string _sensorType;
        /// <summary>
        /// Only the serial constructor sets this, so a TCP adapter keeps it empty and Connect picks
        /// HeadAddressEnum.Default.
        /// </summary>
        private readonly string _headAddress = string.Empty;

        public DorbeVexAdapter(DeviceConnection.Type connectionType, string sensorType, string portName, int baudrate, string headAddress)
        {
            // get parity from sensortype
            Parity parity = sensorType == "PCV LS221" ? Parity.Mark : Parity.Even;

            // A baudrate of zero opens the port at 230400; any other value passes unchanged, so
            // 115200 stays 115200. Only the exact name "PCV LS221" gets Mark parity; every other
            // name gets Even.
            _mConnectionPort = ComPortManager.create(portName, (baudrate == 0) ? 230400 : baudrate,
                                                                  parity, 8, StopBits.One);
            _connectionType = connectionType;
            _headAddress = headAddress;
            _sensorType = sensorType;
            ((ComPortManager)_mConnectionPort).vsxDataProgress += VsxTransport_vsxProgressDataReceived;
        }

        /// <summary>
        /// No head address and no progress subscription here; the finalizer's type check skips the
        /// unsubscribe for this case.
        /// </summary>
        public DorbeVexAdapter(DeviceConnection.Type connectionType, string sensorType, TcpClient client)
        {
            _mConnectionPort = TcpManager.Create(client);
            _connectionType = connectionType;
            _sensorType = sensorType;
        }

        /// <summary>
        /// Detaches the progress handler only for a serial port, then destroys a parser that
        /// Disconnect did not already release.
        /// </summary>
        ~DorbeVexAdapter()
        {
            if (_mConnectionPort is ComPortManager)
                ((ComPortManager)_mConnectionPort).vsxDataProgress -= VsxTransport_vsxProgressDataReceived;

            _mParser?.Destroy();
        }

        private void VsxTransport_vsxProgressDataReceived(int currentSize, int completeSize)
        {
            vsxDataProgress?.Invoke(currentSize, completeSize);
        }

        public async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cts)
        {
            if (_mParser == null)
            {
                throw new InvalidOperationException("Connection is closed");
            }

            // The token only stops the task if it is cancelled before the task starts; once
            // running, the parser's Read blocks until it returns.
            return await Task.Run(() => _mParser!.Read(buffer, offset, count), cts);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            // Unlike ReadAsync, a write without a parser is silently dropped.
            _mParser?.Write(buffer, offset, count);
        }

        public int InfiniteTimeout => _mConnectionPort.InfiniteTimeout;

        public int ReadTimeout
        {
            get => _mConnectionPort.ReadTimeout;
            set => _mConnectionPort.ReadTimeout = value;
        }

        public int WriteTimeout
        {
            get => _mConnectionPort.WriteTimeout;
            set => _mConnectionPort.WriteTimeout = value;
        }

        public void Connect()
        {
            lock (this._mLock)
            {
                // Each call creates a new parser. If creation yields null, the method returns with
                // no parser, so later reads throw.
                _mParser = Parser.create(_mConnectionPort);

                if (_mParser == null)
                    return;

                // set head address first
                if (_headAddress == "Address 1")
                    _mParser.HeadAddress = HeadAddressEnum.AddressOne;
                else if (_headAddress == "Address 2")
                    _mParser.HeadAddress = HeadAddressEnum.AddressTwo;
                else if (_headAddress == "Address 3")
                    _mParser.HeadAddress = HeadAddressEnum.AddressThree;
                else
                    _mParser.HeadAddress = HeadAddressEnum.Default;

                // Order matters because most tests are prefix matches: "PXV SIL3 ready" is tested
                // before "PXV SIL", and "PGV SIL" before "PGV". For example, "PGV SIL 100" becomes
                // PGV_SIL, not PGV. Names that match nothing fall through to PXV.
                if (_sensorType == "PGV SNOX" || _sensorType == "PGV_SNOX")
                    _mParser.Sensor = SensorEnum.PGVSnox;
                else if (_sensorType == "PCV LS221" || _sensorType.StartsWith("PCV_LS221"))
                    _mParser.Sensor = SensorEnum.PCV_LS221;
                else if (_sensorType.StartsWith("PXV SIL3 ready") || _sensorType.StartsWith("PCV_SilReady"))
                    _mParser.Sensor = SensorEnum.PCV_SIL_SilReady;
                else if (_sensorType.StartsWith("PXV SIL") || _sensorType.StartsWith("PCV_SIL"))
                    _mParser.Sensor = SensorEnum.PCV_SIL;
                else if (_sensorType.StartsWith("PGV SIL") || _sensorType.StartsWith("PGV_SIL"))
                    _mParser.Sensor = SensorEnum.PGV_SIL;
                else if (_sensorType.StartsWith("PGV"))
                    _mParser.Sensor = SensorEnum.PGV;
                else if (string.Equals(_sensorType, "SMARTRUNNER", StringComparison.OrdinalIgnoreCase))
                {
                    _mParser.Sensor = SensorEnum.SmartRunner;
                    // The name is matched without regard to case and then replaced by the enum's
                    // name. For example, "smartrunner" becomes "SmartRunner", which still matches
                    // on a later Connect.
                    _sensorType = _mParser.Sensor.ToString();
                }
                else if (_sensorType == "SMARTRUNNER_DETECTOR")
                    _mParser.Sensor = SensorEnum.SmartRunnerDetector;
                else if (_sensorType == "SMARTRUNNER_MATCHER")
                    _mParser.Sensor = SensorEnum.SmartRunnerMatcher;
                else if (_sensorType == "SMARTRUNNER_MATCHER_PLUS")
                    _mParser.Sensor = SensorEnum.SmartRunnerMatcherPlus;
                else if (_sensorType == "SMARTRUNNER_MATCHER_MULTI")
                    _mParser.Sensor = SensorEnum.SmartRunnerMatcherMulti;
                else    // default
                    _mParser.Sensor = SensorEnum.PXV;

                // Connection types not listed here leave the parser's interface unchanged.
                if (_connectionType == DeviceConnection.Type.USB)
                    _mParser.ConnectionInterface = InterfaceEnum.USB;
                else if (_connectionType == DeviceConnection.Type.Commph)
                    _mParser.ConnectionInterface = InterfaceEnum.COM;
                else if (_connectionType == DeviceConnection.Type.RS485)
                    _mParser.ConnectionInterface = InterfaceEnum.RS485;
                else if (_connectionType == DeviceConnection.Type.RS485RTU)
                    _mParser.ConnectionInterface = InterfaceEnum.RS485RTU;
                else if (_connectionType == DeviceConnection.Type.Modbus)
                    _mParser.ConnectionInterface = InterfaceEnum.ModbusTCP;
                else if (_connectionType == DeviceConnection.Type.ModbusRTU)
                    _mParser.ConnectionInterface = InterfaceEnum.ModbusRTU;
                else if (_connectionType == DeviceConnection.Type.USBMultihead)
                    _mParser.ConnectionInterface = InterfaceEnum.USBMULTI;

                // Any exception from loading parameter data is swallowed, so Connect returns with
                // the parser in place even when loading fails.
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
        /// Takes the same lock as Connect, so a parser cannot be destroyed while Connect is still
        /// configuring it. A repeated call finds null and still returns true.
        /// </summary>
        public bool Disconnect()
        {
            lock (_mLock)
            {
                if (_mParser != null)
                {
                    _mParser.Destroy();
                }

                _mParser = null;
            }

            return true;
        }

        public void DiscardInBuffer()
        {
            _mConnectionPort.DiscardInBuffer();
        }

        /// <summary>
        /// Reports the port's state, not whether a parser exists. Disconnect never touches the
        /// port, so this can be true before Connect or after Disconnect.
        /// </summary>
        public bool Connected => _mConnectionPort.Connected;

        public bool DataAvailable => _mConnectionPort.DataAvailable;
    }
}
