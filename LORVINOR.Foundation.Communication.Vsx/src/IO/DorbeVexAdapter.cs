/*
 * Exposes a byte stream to a sensor head over a serial port or a TCP client, routing reads and
 * writes through a parser built on that port. A constructor only opens the port; Connect creates
 * the parser, sets its head address, sensor model and connection interface, then has it load
 * parameter data. Disconnect destroys the parser, after which Read throws until Connect runs
 * again. Timeouts, buffer discard and connection state go straight to the port, and serial
 * transfer progress is forwarded to the inherited vsxDataProgress delegate.
 */
using System;
using LORVINOR.Types;
using LORVINOR.VC_DorbeVex;
using LORVINOR.VC_DorbeVex.Communication;
using System.Net.Sockets;

namespace LORVINOR.Foundation.Communication.Vsx.IO
{
    internal class DorbeVexAdapter : StreamAdapter, IVsxStreamResource
    {
        #region Members

        /// <summary>
        /// The transport chosen by the constructor; it outlives any parser, so Connect can build a
        /// new parser on it after Disconnect.
        /// </summary>
        readonly IComDevice _mConnectionPort;
        /// <summary>
        /// Null before Connect, after Disconnect, and when Parser.create returns null; Read checks
        /// this and throws.
        /// </summary>
        private IParser _mParser;
        /// <summary>
        /// Snapshot of the global sensor type, refreshed in Connect so the parser matches the type
        /// current at connect time rather than at construction.
        /// </summary>
        private string _sensorType;
        /// <summary>
        /// Guards creation and destruction of _mParser in Connect and Disconnect; Read and Write do
        /// not take it.
        /// </summary>
        private readonly Object _mLock = new Object();
        private readonly LORVINOR.Types.TheSensor.ConnectionType _connectionType;
        /// <summary>
        /// Stays empty for the TCP constructor, which makes Connect fall through to Address0.
        /// </summary>
        private readonly string _headAddress = String.Empty;

        #endregion

        #region Constructor, Destructor

        /// <summary>
        /// PxV Socket Adapter
        /// </summary>
        /// <param name="connectionType">Connection Type</param>
        /// <param name="portName">Serial or Socket, PCV-LS221(Parity : 3(Mark), LORVINOR Parity Enum:Mark)</param>
        /// <param name="baudrate">default: 230400</param>
        /// <param name="headAddress">Head Address</param>
        public DorbeVexAdapter(LORVINOR.Types.TheSensor.ConnectionType connectionType, string portName, int baudrate, string headAddress)
        {
            // Parity depends on the global sensor type at construction: "PCV LS221" gets Mark,
            // every other type gets Even.
            var parity = LORVINOR.Types.TheSensor.Instance.Sensortype == "PCV LS221" ? System.IO.Ports.Parity.Mark : System.IO.Ports.Parity.Even;
            // A baud rate of 0 means default, so 0 becomes 230400 while for example 115200 is
            // passed unchanged; framing is always 8 data bits and one stop bit.
            _mConnectionPort = ComPortManager.create(portName, (baudrate == 0) ? 230400 : baudrate, parity, 8, System.IO.Ports.StopBits.One);
            _connectionType = connectionType;
            _headAddress = headAddress;
            _sensorType = LORVINOR.Types.TheSensor.Instance.Sensortype;
            (_mConnectionPort as ComPortManager).vsxDataProgress += VsxTransport_vsxProgressDataReceived;
        }

        /// <summary>
        /// PxV Socket Adapter
        /// </summary>
        /// <param name="connectionType">Connection Type</param>
        /// <param name="client">The TCP socket connected to a remote host</param>
        public DorbeVexAdapter(LORVINOR.Types.TheSensor.ConnectionType connectionType, TcpClient client)
        {
            // No progress subscription here, so a TCP adapter never forwards transfer progress
            // through this class.
            _mConnectionPort = TcpManager.Create(client);
            _connectionType = connectionType;
            _sensorType = LORVINOR.Types.TheSensor.Instance.Sensortype;
        }

        /// <summary>
        /// Undoes the serial constructor's event subscription, checked by type since a TCP port
        /// never subscribed, and destroys any parser still held.
        /// </summary>
        ~DorbeVexAdapter()
        {
            if (_mConnectionPort is ComPortManager)
            {
                (_mConnectionPort as ComPortManager).vsxDataProgress -= VsxTransport_vsxProgressDataReceived;
            }

            _mParser?.Destroy();
        }
        #endregion

        #region Events
        /// <summary>
        /// Relays the port's current and complete sizes to whatever is attached to the inherited
        /// delegate; nothing happens if none is attached.
        /// </summary>
        private void VsxTransport_vsxProgressDataReceived(int currentSize, int completeSize)
        {
            vsxDataProgress?.Invoke(currentSize, completeSize);
        }
        #endregion

        #region IStreamResource Members

        /// <summary>
        /// Read
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public int Read(byte[] buffer, int offset, int count)
        {
           if (_mParser == null)
            {
                throw new InvalidOperationException("Connection is closed");
            }
            return _mParser.Read(buffer, offset, count);
        }

        /// <summary>
        /// Write
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        public void Write(byte[] buffer, int offset, int count)
        {
            // Unlike Read, there is no null check here, so this needs a successful Connect first.
            _mParser.Write(buffer, offset, count);
        }

        /// <summary>
        /// InfiniteTimeout
        /// </summary>
        public int InfiniteTimeout => _mConnectionPort.InfiniteTimeout;

        /// <summary>
        /// ReadTimeout
        /// </summary>
        public int ReadTimeout
        {
            get => _mConnectionPort.ReadTimeout;
            set => _mConnectionPort.ReadTimeout = value;
        }

        /// <summary>
        /// WriteTimeout
        /// </summary>
        public int WriteTimeout
        {
            get => _mConnectionPort.WriteTimeout;
            set => _mConnectionPort.WriteTimeout = value;
        }

        /// <summary>
        /// Connect
        /// </summary>
        public void Connect()
        {
            // Re-read so the mapping below uses the global sensor type as it is now, which can
            // differ from the value captured in the constructor.
            _sensorType = LORVINOR.Types.TheSensor.Instance.Sensortype;

            lock (_mLock)
            {
                // Builds the parser over the existing port; a null result leaves _mParser null and
                // skips all configuration and parameter loading.
                _mParser = LORVINOR.VC_DorbeVex.Parser.create(_mConnectionPort);
                if (_mParser is null)
                    return;

                // Exact, case-sensitive match: "Address 2" selects Address2, while anything else,
                // including an empty string or "address 2", falls back to Address0.
                if (_headAddress == "Address 1")
                {
                    _mParser.HeadAddress = HeadAddressEnum.Address1;
                }
                else if(_headAddress == "Address 2")
                {
                    _mParser.HeadAddress = HeadAddressEnum.Address2;
                }
                else if(_headAddress == "Address 3")
                {
                    _mParser.HeadAddress = HeadAddressEnum.Address3;
                }
                else
                {
                    _mParser.HeadAddress = HeadAddressEnum.Address0;
                }

                // Order matters: "PXV SIL3 ready" is tested before the broader "PXV SIL" prefix,
                // which would otherwise catch it, and any type not matched defaults to PXV.
                if (_sensorType == "PGV")
                {
                    _mParser.Sensor = SensorEnum.PGV;
                }
                else if (_sensorType == "PGV SNOX")
                {
                    _mParser.Sensor = SensorEnum.PGV_SNOX;
                }
                else if (_sensorType == "PCV LS221")
                {
                    _mParser.Sensor = SensorEnum.PCV;
                }
                else if (_sensorType.StartsWith("PXV SIL3 ready"))
                {
                    _mParser.Sensor = SensorEnum.Sil3PXV;
                }
                else if (_sensorType.StartsWith("PXV SIL"))
                {
                    _mParser.Sensor = SensorEnum.SilPXV;
                }
                else if (_sensorType.StartsWith("PGV SIL"))
                {
                    _mParser.Sensor = SensorEnum.SilPGV;
                }
                else if (string.Equals(_sensorType, "SMARTRUNNER", StringComparison.OrdinalIgnoreCase))
                {
                    _mParser.Sensor = SensorEnum.SmartRunner;
                    // Writes the enum name back to the global setting, so a value like
                    // "smartrunner", matched case-insensitively above, is stored as "SmartRunner".
                    LORVINOR.Types.TheSensor.Instance.Sensortype = _mParser.Sensor.ToString();
                }
                else if (_sensorType == "SMARTRUNNER_DETECTOR")
                {
                    _mParser.Sensor = SensorEnum.SmartRunner_Detector;
                }
                else if (_sensorType == "SMARTRUNNER_MATCHER")
                {
                    _mParser.Sensor = SensorEnum.SmartRunner_Matcher;
                }
                else if (_sensorType == "SMARTRUNNER_MATCHER_PLUS")
                {
                    _mParser.Sensor = SensorEnum.SmartRunner_Matcher_Plus;
                }
                else if (_sensorType == "SMARTRUNNER_MATCHER_MULTI")
                {
                    _mParser.Sensor = SensorEnum.SmartRunner_Matcher_MultiFilter;
                }
                else
                {
                    _mParser.Sensor = SensorEnum.PXV;
                }

                // Maps each connection type to its interface value; a type with no branch leaves
                // ConnectionInterface unassigned here.
                if (_connectionType == LORVINOR.Types.TheSensor.ConnectionType.usb)
                {
                    _mParser.ConnectionInterface = InterfaceEnum.usb;
                }
                else if (_connectionType == LORVINOR.Types.TheSensor.ConnectionType.ethernet)
                {
                    _mParser.ConnectionInterface = InterfaceEnum.ethernet;
                }
                else if(_connectionType == LORVINOR.Types.TheSensor.ConnectionType.serial)
                {
                    _mParser.ConnectionInterface = InterfaceEnum.serial;
                }
                else if(_connectionType == LORVINOR.Types.TheSensor.ConnectionType.usbHid)
                {
                    _mParser.ConnectionInterface = InterfaceEnum.usbHid;
                }
                else if(_connectionType == LORVINOR.Types.TheSensor.ConnectionType.aoip)
                {
                    _mParser.ConnectionInterface = InterfaceEnum.Aoip;
                }
                else if (_connectionType == LORVINOR.Types.TheSensor.ConnectionType.can)
                {
                    _mParser.ConnectionInterface = InterfaceEnum.can;
                }
                else if (_connectionType == LORVINOR.Types.TheSensor.ConnectionType.mqtt)
                {
                    _mParser.ConnectionInterface = InterfaceEnum.Mqtt;
                }
                // Runs last, after head address, sensor and interface are assigned, and still
                // inside the lock.
                _mParser.LoadParameterData();
            }
        }

        /// <summary>
        /// Disconnect
        /// </summary>
        /// <returns></returns>
        public bool Disconnect()
        {
            // Same lock as Connect, so a parser cannot be destroyed while Connect is still
            // configuring it.
            lock (_mLock)
            {
                _mParser?.Destroy();
                // Clearing the field makes later Read calls throw "Connection is closed" and keeps
                // the finalizer from destroying the parser a second time.
                _mParser = null;
            }

            // Always reports success, even when no parser existed.
            return true;
        }

        /// <summary>
        /// DiscardInBuffer
        /// </summary>
        public void DiscardInBuffer()
        {
            _mConnectionPort.DiscardInBuffer();
        }

        /// <summary>
        /// Connected
        /// </summary>
        public bool Connected => _mConnectionPort.Connected;

        /// <summary>
        /// DataAvailable
        /// </summary>
        public bool DataAvailable => _mConnectionPort.DataAvailable;
        #endregion
    }
}
