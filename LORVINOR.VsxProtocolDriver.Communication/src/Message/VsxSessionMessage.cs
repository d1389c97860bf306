/*
 * Carries session data as text: Initialize decodes the payload from a received frame, GenerateData
 * encodes it back with the SESSION_DATA type code, and Clone copies it together with the inherited
 * header.
 */
namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    using LORVINOR.VsxProtocolDriver.Communication.Vsx.IO;
    using System.Text.Json.Serialization;

    /// <summary>
    ///  A string in XML format carrying session data.
    /// </summary>
    public class VsxSessionMessage : VsxMessageBase
    {
        public string Xml { get; set; } = string.Empty;

        public VsxSessionMessage(ushort id, bool hasHeader = true) : base(id, hasHeader)
        {
        }

        public VsxSessionMessage()
        {
        }

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            // Decodes Size bytes starting at HeaderOffset with the same Encoding.Default that
            // GenerateData uses for the outgoing bytes.
            Xml = System.Text.Encoding.Default.GetString(frame, HeaderOffset, Size);
        }

        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            data = System.Text.Encoding.Default.GetBytes(Xml);
            typeCode = (ushort)VsxMessageType.SESSION_DATA;
        }

        public override object Clone()
        {
            _cloneMessage = new VsxSessionMessage(Status, HeaderOffset > 0)
            {
                Xml = this.Xml
            };

            // The copy is stored in the inherited _cloneMessage field before CloneHeader runs, and
            // that same object is returned.
            CloneHeader();

            return _cloneMessage;
        }

        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.SESSION_DATA;

        [JsonIgnore]
        public override string MessageName => "SessionData";
    }
}
