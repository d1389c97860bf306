/*
 * Carries status text in a frame: Initialize decodes it after the base Initialize call,
 * GenerateData encodes it with the STATUS_DATA type code, and Clone copies the text and the
 * header.
 */
namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    using LORVINOR.VsxProtocolDriver.Communication.Vsx.IO;
    using System.Text.Json.Serialization;

    public class VsxStatusMessage : VsxMessageBase
    {
        public string StatusText { get; set; } = string.Empty;

        public VsxStatusMessage(ushort id, bool hasHeader) : base(id, hasHeader)
        {
        }

        public VsxStatusMessage()
        {

        }

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            // Takes Size bytes starting at HeaderOffset, decoded with Encoding.Default like the
            // bytes GenerateData produces.
            StatusText = System.Text.Encoding.Default.GetString(frame, HeaderOffset, Size);
        }

        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            data = System.Text.Encoding.Default.GetBytes(StatusText);
            typeCode = (ushort)VsxMessageType.STATUS_DATA;
        }

        public override object Clone()
        {
            // Status is passed in the id position, and a header is kept only when this message had
            // a nonzero HeaderOffset.
            _cloneMessage = new VsxStatusMessage(Status, HeaderOffset > 0)
            {
                StatusText = this.StatusText
            };

            CloneHeader();

            return _cloneMessage;
        }

        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.STATUS_DATA;

        [JsonIgnore]
        public override string MessageName => "StatusData";
    }
}
