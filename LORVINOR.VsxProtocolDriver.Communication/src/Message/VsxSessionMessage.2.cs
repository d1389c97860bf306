/*
 * Carries a session payload as a string. Initialize decodes Size bytes after the header with
 * Encoding.Default into Xml, and GenerateData encodes it back with the same encoding. The text is
 * not parsed or checked as XML here.
 */
using System.Text;
using Newtonsoft.Json;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxSessionMessage: VsxMessageBase
    {
        public VsxSessionMessage(ushort id, bool hasHeader = true) : base(id, hasHeader)
        {
        }

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            Xml = Encoding.Default.GetString(frame, HeaderOffset, Size);
        }

        public string Xml { get; set; }

        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            // Throws on a null Xml, so set it or call Initialize first.
            data = Encoding.Default.GetBytes(Xml);
            typeCode = (ushort)VsxMessageType.SESSION_DATA;
        }

        public override object Clone()
        {
            _cloneMessage = new VsxSessionMessage(Status, HeaderOffset > 0)
            {
                Xml = Xml
            };
            CloneHeader();

            return _cloneMessage;
        }

        [JsonIgnore] public override VsxMessageType MessageType => VsxMessageType.SESSION_DATA;

        [JsonIgnore] public override string MessageName => "SessionData";
    }
}
