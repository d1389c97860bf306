/*
 * Wraps a serial port manager and a protocol parser so a sensor can be read and written as a
 * stream resource. The constructor opens the port with parity and baud settings and subscribes to
 * its data progress event, which is passed on to this adapter's own subscribers. Connect must run
 * before Read: under a lock it creates the parser over the port, sets head address, sensor and
 * interface from the stored strings and enum, then loads parameter data. Disconnect destroys and
 * clears the parser under the same lock, while timeouts, buffer discard and status come straight
 * from the port.
 */
using System;
using System.IO.Ports;
using LORVINOR.VC_DorbeVex;
using LORVINOR.VC_DorbeVex.Communication;
using LORVINOR.Types;

namespace LORVINOR.Foundation.Communication.Vsx.IO
{
    internal class SerialPluginAdapter : StreamAdapter, IVsxStreamResource
    {
        /// <summary>
        /// Created once in the constructor and kept for the adapter's lifetime; each Connect builds
        /// a new parser over this same port.
        /// </summary>
        private ComPortManager mComPort;

        /// <summary>
        /// Null until Connect succeeds and again after Disconnect, which is how Read tells that the
        /// connection is closed.
        /// </summary>
        private IParser mParser;

        /// <summary>
        /// Serializes creating and destroying the parser in Connect and Disconnect.
        /// </summary>
        private object mLock = new object();

        private string _sensorType = string.Empty;

        private TheSensor.ConnectionType _connectionType = TheSensor.ConnectionType.BinarySerial;

        private string _headAddress = string.Empty;

        public SerialPluginAdapter(string sensorType, TheSensor.ConnectionType connectionType, string portName, int baudrate, string headAddress)
        {
            if (mComPort == null)
            {
                // Parity follows the global sensor type, not the sensorType argument: Mark for
                // "PCV LS221", Even for every other type.
                var parityCheck = TheSensor.Instance.Sensortype == "PCV LS221" ? Parity.Mark : Parity.Even;

                // A baud rate of 0 means unset and falls back to 230400; the port always uses 8
                // data bits and one stop bit.
                mComPort = ComPortManager.create(portName, baudrate == 0 ? 230400 : baudrate, parityCheck, 8, StopBits.One);
            }
            else
            {
                throw new Exception("SerialPluginAdapter: Failed to create SerialPort");
            }

            this._connectionType = connectionType;
            this._headAddress = headAddress;

            // Taken from the global sensor instance rather than the sensorType argument; Connect
            // reads it again, so later changes to the global value take effect there.
            this._sensorType = TheSensor.Instance.Sensortype;

            this.mComPort.vsxDataProgress += new ComPortManager.VsxDataProgressEventHandler(VsxTransport_vsxProgressDataReceived);
        }

        ~SerialPluginAdapter()
        {
            if (mParser != null)
            {
                mParser.Destroy();
            }
        }

        private void VsxTransport_vsxProgressDataReceived(int currentSize, int completeSize)
        {
            // Progress reports arriving with no subscribers are dropped.
            if (this.vsxDataProgress != null)
            {
                this.vsxDataProgress(currentSize, completeSize);
            }
        }

        public void Destroy()
        {
            mParser.Destroy();
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            // Also true when Parser.create returned null, so a failed Connect surfaces here as a
            // closed connection.
            if (mParser == null)
            {
                throw new InvalidOperationException("Connection is closed");
            }
            return mParser.Read(buffer, offset, count);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            mParser.Write(buffer, offset, count);
        }

        public int InfiniteTimeout
        {
            get
            {
                return mComPort.InfiniteTimeout;
            }
        }

        public int ReadTimeout
        {
            get
            {
                return mComPort.ReadTimeout;
            }
            set
            {
                mComPort.ReadTimeout = value;
            }
        }

        public int WriteTimeout
        {
            get
            {
                return mComPort.WriteTimeout;
            }
            set
            {
                mComPort.WriteTimeout = value;
            }
        }

        public void Connect()
        {
            this._sensorType = TheSensor.Instance.Sensortype;

            lock (this.mLock)
            {
                this.mParser = Parser.create(this.mComPort);

                if (this.mParser == null)
                {
                    // With no parser, none of the settings below are applied and LoadParameterData
                    // is not called.
                    return;
                }

                // Head address strings must match exactly; any other value, including an empty
                // string, selects Auto.
                if (_headAddress == "Address 1")
                {
                    this.mParser.HeadAddress = HeadAddressEnum.Address1;
                }
                else if (_headAddress == "Address 2")
                {
                    this.mParser.HeadAddress = HeadAddressEnum.Address2;
                }
                else if (_headAddress == "Address 3")
                {
                    this.mParser.HeadAddress = HeadAddressEnum.Address3;
                }
                else
                {
                    this.mParser.HeadAddress = HeadAddressEnum.Auto;
                }

                if (_sensorType == "PGV")
                {
                    this.mParser.Sensor = SensorEnum.PGV;
                }
                else if (_sensorType == "PGV SNOX")
                {
                    this.mParser.Sensor = SensorEnum.SNOX;
                }
                else if (_sensorType == "PCV LS221")
                {
                    this.mParser.Sensor = SensorEnum.LS221;
                }
                else if (_sensorType.StartsWith("PXV SIL3 ready"))
                {
                    this.mParser.Sensor = SensorEnum.PXVSIL3Ready;
                }
                else if (_sensorType.StartsWith("PXV SIL"))
                {
                    this.mParser.Sensor = SensorEnum.PXVSIL;
                }
                else if (_sensorType.StartsWith("PGV SIL"))
                {
                    this.mParser.Sensor = SensorEnum.PGVSIL;
                }
                else if (_sensorType == "SMARTRUNNER")
                {
                    this.mParser.Sensor = SensorEnum.SMARTRUNNER;
                    // Writes the enum name back to the global sensor type, which for this branch
                    // is the same text "SMARTRUNNER".
                    TheSensor.Instance.Sensortype = this.mParser.Sensor.ToString();
                }
                else if (_sensorType == "SMARTRUNNER_DETECTOR")
                {
                    this.mParser.Sensor = SensorEnum.SMARTRUNNER_DETECTOR;
                }
                else if (_sensorType == "SMARTRUNNER_MATCHER")
                {
                    this.mParser.Sensor = SensorEnum.SMARTRUNNER_MATCHER;
                }
                else if (_sensorType == "SMARTRUNNER_MATCHER_PLUS")
                {
                    this.mParser.Sensor = SensorEnum.SMARTRUNNER_MATCHER_PLUS;
                }
                else if (_sensorType == "SMARTRUNNER_MATCHER_MULTI")
                {
                    this.mParser.Sensor = SensorEnum.SMARTRUNNER_MATCHER_MULTI;
                }
                else
                {
                    // Unknown types, and the empty string, let the parser detect the sensor
                    // itself.
                    this.mParser.Sensor = SensorEnum.Auto;
                }

                // Connection types not listed here leave the interface at whatever value
                // Parser.create gave it.
                if (this._connectionType == TheSensor.ConnectionType.XyrateSerial)
                {
                    this.mParser.ConnectionInterface = InterfaceEnum.xyrate;
                }
                else if (this._connectionType == TheSensor.ConnectionType.BinarySerial)
                {
                    this.mParser.ConnectionInterface = InterfaceEnum.binary;
                }
                else if (this._connectionType == TheSensor.ConnectionType.BIT485Serial)
                {
                    this.mParser.ConnectionInterface = InterfaceEnum.BIT485;
                }
                else if (this._connectionType == TheSensor.ConnectionType.MBTCPClientSerial)
                {
                    this.mParser.ConnectionInterface = InterfaceEnum.MBTCPClient;
                }
                else if (this._connectionType == TheSensor.ConnectionType.MBRTUSerial)
                {
                    this.mParser.ConnectionInterface = InterfaceEnum.MBRTU;
                }
                else if (this._connectionType == TheSensor.ConnectionType.TCPIPBinarySerial)
                {
                    this.mParser.ConnectionInterface = InterfaceEnum.TCPIPBinary;
                }

                // Runs last, so parameter data is loaded with head address, sensor and interface
                // already set.
                this.mParser.LoadParameterData();
            }
        }


        public bool Disconnect()
        {
            lock (mLock)
            {
                // After the first call clears the parser, further calls do nothing; the method
                // reports true in every case.
                if (this.mParser != null)
                {
                    mParser.Destroy();
                    mParser = null;
                }
            }
            return true;
        }

        public void DiscardInBuffer()
        {
            this.mComPort.DiscardInBuffer();
        }

        public bool Connected
        {
            get
            {
                return mComPort.Connected;
            }
        }

        public bool DataAvailable
        {
            get
            {
                return this.mComPort.DataAvailable;
            }
        }
    }
}
