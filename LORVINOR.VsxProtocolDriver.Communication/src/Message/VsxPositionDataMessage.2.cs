/*
 * Carries a text payload. Initialize decodes Size bytes after the header with Encoding.Default
 * into PositionData, and GenerateData encodes it back with the same encoding. Encoding.Default
 * depends on runtime and system, so both ends must agree on it for non-ASCII text.
 */
using System.Text;

using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxPositionDataMessage : VsxMessageBase
    {
        public VsxPositionDataMessage(ushort id, bool hasHeader = true) : base(id, hasHeader)
        {
        }

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            PositionData = System.Text.Encoding.Default.GetString(frame, HeaderOffset, Size);
        }

        public string PositionData { get; set; }

        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            // Throws if PositionData is null, for example on a message that was never initialized
            // or assigned.
            data = System.Text.Encoding.Default.GetBytes(PositionData);
            typeCode = (ushort)(VsxMessageType.POSITION_DATA);
        }

        public override object Clone()
        {
            _cloneMessage = new VsxPositionDataMessage(Status, HeaderOffset > 0)
            {
                PositionData = PositionData
            };
            CloneHeader();

            return _cloneMessage;
        }


        [Newtonsoft.Json.JsonIgnore] public override VsxMessageType MessageType => VsxMessageType.POSITION_DATA;

        [Newtonsoft.Json.JsonIgnore] public override string MessageName => "PositionData";
    }
}
