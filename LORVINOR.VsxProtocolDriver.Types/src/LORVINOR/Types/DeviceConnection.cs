namespace LORVINOR.Types
{
    /// <summary>
    /// One connection of a device: port, security, authentication, protocol, transport and the
    /// kind of client that talks over it.
    /// </summary>
    public class DeviceConnection
    {
        /// <summary>
        /// Key of a connection in Device.DeviceConnectionsList.
        /// </summary>
        public enum Id
        {
            Ethernet_First,
            PpV_Transmit,
            Command,
            Answer,
            Firmware
        }

        /// <summary>
        /// Every type between PxV_Serial_First and PxV_Serial_Last is served by the PxV (DorbeVex)
        /// client, so new PxV connection types go between them.
        /// </summary>
        public enum Type
        {
            Communication_Tablet,
            Recipe_Editor,
            Parameter_Transmission_Protocol,
            Communication_Debug,
            PxV_Serial_First,
            Serial,
            SerialProtocollSdrSonic,
            SerialProtocollAfs,
            SerialProtocollGps,
            SerialProtocollN1,
            SerialProtocollRc,
            SerialProtocollZTown,
            USB,
            Commph,
            RS485,
            RS485RTU,
            Modbus,
            ModbusRTU,
            USBMultihead,
            PxV_Serial_Last
        }

        public enum TransportSecurityType
        {
            Unencrypted,
            Complete
        }

        public enum AuthenticationType
        {
            Anonymous
        }

        public enum ProtocolType
        {
            Xml,
            Binary
        }

        public enum TransportType
        {
            Ethernet,
            Serial
        }

        public int PortNumber { get; set; }

        public TransportSecurityType[] TransportSecurityTypes { get; set; }

        public AuthenticationType[] AuthenticationTypes { get; set; }

        public ProtocolType ConnectionProtocolType { get; set; }

        public TransportType ConnectionTransportType { get; set; }

        public Type ConnectionType { get; set; }

        public DeviceConnection(int portNumber, TransportSecurityType[] transportSecurityTypes, AuthenticationType[] authenticationTypes,
            ProtocolType protocolType, TransportType transportType, Type connectionType)
        {
            PortNumber = portNumber;
            TransportSecurityTypes = transportSecurityTypes;
            AuthenticationTypes = authenticationTypes;
            ConnectionProtocolType = protocolType;
            ConnectionTransportType = transportType;
            ConnectionType = connectionType;
        }
    }
}
