/*
 * Carries an application result as plain text, decoding it from a received frame and encoding it
 * again with the same Encoding.Default when sent.
 */
using System.Text;
using System.Text.Json.Serialization;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxApplicationResultDataMessage : VsxMessageBase, IVsxApplicationResultData
    {
        public VsxApplicationResultDataMessage(ushort id, bool hasHeader = true)
            : base(id, hasHeader) { }
        public VsxApplicationResultDataMessage(){}

        public string ApplicationResultString { get; set; } = string.Empty;

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);
            // Text starts at HeaderOffset; with a header, only Size bytes are read, and without
            // one HeaderOffset is 0 and the whole frame is decoded.
            ApplicationResultString = Encoding.Default.GetString(frame, HeaderOffset, HeaderOffset > 0 ? Size : frame.Length);
        }

        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            data = Encoding.Default.GetBytes(ApplicationResultString);
            typeCode = 8;  // text
        }

        public override object Clone()
        {
            // The copy is stored in _cloneMessage before CloneHeader runs, and it has a header
            // only when this message has a nonzero header offset.
            _cloneMessage = new VsxApplicationResultDataMessage(Status, (HeaderOffset > 0))
            {
                ApplicationResultString = ApplicationResultString
            };

            CloneHeader();

            return _cloneMessage;
        }

        [JsonIgnore] public override VsxMessageType MessageType => VsxMessageType.APPLICATION_RESULT_DATA;

        [JsonIgnore] public override string MessageName => "ApplicationResultData";

        [JsonIgnore] public VsxType VsxDataType => VsxType.ApplicationResult;
    }
}
