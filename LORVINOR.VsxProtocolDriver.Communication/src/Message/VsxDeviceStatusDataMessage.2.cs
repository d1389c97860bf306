/*
 * Carries device status as XML text under type code 23. The text is decoded from the received
 * frame and encoded back with Encoding.Default, whose code page depends on the runtime and
 * platform.
 */
using LORVINOR.VsxProtocolDriver.Types;
using Newtonsoft.Json;
using System.Text;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxDeviceStatusDataMessage : VsxMessageBase
    {
        public VsxDeviceStatusDataMessage(ushort id, bool hasHeader = true) : base(id, hasHeader)
        {
        }


        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);
            // Reads Size bytes starting at byte 12, with Size taken from the base class, so the
            // frame must hold at least 12 + Size bytes.
            Xml = Encoding.Default.GetString(frame, 12, Size);
        }


        public string Xml { get; set; }


        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            // A null Xml makes GetBytes throw ArgumentNullException.
            data = Encoding.Default.GetBytes(Xml);
            typeCode = 23;
        }


        public override object Clone()
        {
            _cloneMessage = new VsxDeviceStatusDataMessage(Status, (HeaderOffset > 0))
            {
                Xml = Xml
            };

            CloneHeader();

            return _cloneMessage;
        }


        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.DEVICE_STATUS_DATA;

        [JsonIgnore]
        public override string MessageName => "DeviceStatusData";
    } // VsxDeviceStatusDataMessage
} // LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
