/*
 * Decodes the frame's payload as text with Encoding.Default into ResultString and encodes it back
 * in GenerateData. The text is also exposed through IVsxResultData, with data type DATA_RESULT.
 */
using System.Text;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxResultDataMessage : VsxMessageBase, IVsxResultData, IVsxData
    {
        public VsxResultDataMessage(ushort id, bool hasHeader = true) : base(id,hasHeader)
        {
        }

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);
            // With a header, the Size bytes after it are decoded. With HeaderOffset 0 the whole
            // frame is decoded, so a headerless 20-byte frame decodes all 20 bytes.
            ResultString = Encoding.Default.GetString(frame, HeaderOffset, HeaderOffset > 0 ? Size : frame.Length);
        }

        public string ResultString { get; private set; }

        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            data = Encoding.Default.GetBytes(ResultString);
            typeCode = (ushort)(VsxMessageType.RESULT_DATA);
        }

        public override object Clone()
        {
            _cloneMessage = new VsxResultDataMessage(Status, HeaderOffset>0)
            {
                ResultString = ResultString,
            };
            CloneHeader();

            return _cloneMessage;
        }
        [Newtonsoft.Json.JsonIgnore] public override VsxMessageType MessageType => VsxMessageType.RESULT_DATA;
        [Newtonsoft.Json.JsonIgnore] public override string MessageName => "ResultData";
        [Newtonsoft.Json.JsonIgnore] public VsxType VsxDataType => VsxType.DATA_RESULT;
    }
}
