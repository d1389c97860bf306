using System;
using System.Text;
using System.Xml.Serialization;
using System.Text.Json.Serialization;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    /// <summary>
    /// Carries the device status as an XML string.
    /// </summary>
    public class VsxDeviceStatusDataMessage : VsxMessageBase
    {
        public String Xml { get; set; } = string.Empty;

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="id">Id to identify this VsxDeviceStatusDataMessage</param>
        /// <param name="hasHeader">default option is to include the header when cloned, set to false to exclude header when saving to a file</param>
        public VsxDeviceStatusDataMessage(UInt16 id, bool hasHeader = true)
            : base(id, hasHeader)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// Default hasHeader is set to true
        public VsxDeviceStatusDataMessage()
            : base()
        {
        }

        #region Implementation of IVsxUserMessage

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            // Decodes Size bytes starting at HeaderOffset. Encoding.Default is UTF-8 on .NET 8. A
            // frame shorter than HeaderOffset plus Size throws.
            Xml = Encoding.Default.GetString(frame, HeaderOffset, Size);
        }

        public override void GenerateData(out Byte[] data, out UInt16 typeCode)
        {
            // Uses the same encoding as Initialize, so the text round-trips. An empty Xml gives an
            // empty payload.
            data = Encoding.Default.GetBytes(Xml);
            typeCode = (UInt16)VsxMessageType.DEVICE_STATUS_DATA;
        }

        public override object Clone()
        {
            _cloneMessage = new VsxDeviceStatusDataMessage(Status, HeaderOffset > 0)
            {
                Xml = Xml
            };

            CloneHeader();
            return _cloneMessage;
        }

        [JsonIgnore]
        public override VsxMessageType MessageType
        {
            get
            { return VsxMessageType.DEVICE_STATUS_DATA; }
        }

        [JsonIgnore]
        public override string MessageName
        {
            get
            { return "DeviceStatusData"; }
        }
        #endregion
    }
}
