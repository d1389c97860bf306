namespace LORVINOR.Foundation.Protocol.Xml
{
    /// <summary>
    /// The class containing all device information
    /// </summary>
    public class ElementDevice
    {
        /// <summary>
        /// Contstructor
        /// </summary>
        public ElementDevice()
        { }

        private string _ipAddress = string.Empty;
        /// <summary>
        /// IP Address of device
        /// </summary>
        public string IpAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; }
        }

        private string _networkMask = string.Empty;
        /// <summary>
        /// Network mask of the device
        /// </summary>
        public string NetworkMask
        {
            get { return _networkMask; }
            set { _networkMask = value; }
        }

        private string _gateway = string.Empty;
        /// <summary>
        /// Gateway of the device
        /// </summary>
        public string Gateway
        {
            get { return _gateway; }
            set { _gateway = value; }
        }

        private string _macAddress = string.Empty;
        /// <summary>
        /// Mac ID of the device
        /// </summary>
        public string MacAddress
        {
            get { return _macAddress; }
            set { _macAddress = value; }
        }

        private string _identifier = string.Empty;
        /// <summary>
        /// Unique Identifier of the device
        /// </summary>
        public string Identifier
        {
            get { return _identifier; }
            set { _identifier = value; }
        }

        private string _firmwareVersion = string.Empty;
        /// <summary>
        /// Firmware version number
        /// </summary>
        public string FirmwareVersion
        {
            get { return _firmwareVersion; }
            set { _firmwareVersion = value; }
        }

        /// <summary>
        /// Defaults to "unknown" rather than empty, so an unset type is distinguishable from an
        /// empty one.
        /// </summary>
        private string _sensorType = "unknown";
        /// <summary>
        /// The sensor type of the sensor
        /// </summary>
        public string SensorType
        {
            get { return _sensorType; }
            set { _sensorType = value; }
        }
    }


}
