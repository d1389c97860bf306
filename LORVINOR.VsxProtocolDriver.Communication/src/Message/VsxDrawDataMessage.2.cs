/*
 * Carries drawing instructions as text under type code 14. The text is decoded from the frame and
 * encoded back with Encoding.Default, so the result depends on the platform's default code page.
 */
using LORVINOR.VsxProtocolDriver.Types;
using Newtonsoft.Json;
using System.Text;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxDrawDataMessage : VsxMessageBase
    {
        public VsxDrawDataMessage(ushort id, bool hasHeader) : base(id, hasHeader)
        {
        }


        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            // Starts at HeaderOffset and reads Size bytes, with Size taken from the base class;
            // the frame must hold at least HeaderOffset + Size bytes.
            DrawString = Encoding.Default.GetString(frame, HeaderOffset, Size);
        }


        // String containing the drawing instructions
        public string DrawString { get; set; }


        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            // A null DrawString makes GetBytes throw ArgumentNullException, and an empty one gives
            // an empty payload.
            data = Encoding.Default.GetBytes(DrawString);
            typeCode = 14;
        }


        public override object Clone()
        {
            _cloneMessage = new VsxDrawDataMessage(Status, (HeaderOffset > 0))
            {
                DrawString = DrawString
            };

            CloneHeader();

            return _cloneMessage;
        }


        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.DRAW_DATA;

        [JsonIgnore]
        public override string MessageName => "DrawData";
    } // VsxDrawDataMessage
} // LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
