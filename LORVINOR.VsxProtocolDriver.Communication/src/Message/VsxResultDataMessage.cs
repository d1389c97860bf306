using System.Text.Json.Serialization;

using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    /// <summary>
    /// Result judgement.
    /// </summary>
    public class VsxResultDataMessage : VsxMessageBase, IVsxResultData, IVsxData
    {
        /// <summary>
        /// Result judgement.
        /// </summary>
        public string ResultString { get; set; } = string.Empty;

        public VsxResultDataMessage(ushort id, bool hasHeader = true) : base(id, hasHeader)
        {
        }

        public VsxResultDataMessage()
        {
        }

        /// <summary>
        /// Initializes the internal message structure for this instance.
        /// </summary>
        /// <param name="frame">contents of this message. バイナリデータ格納場所</param>
        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);
            // With a header, Size bytes are read. Without one, HeaderOffset is 0 and the whole
            // frame is decoded, as UTF-8 on .NET 8.
            ResultString = System.Text.Encoding.Default.GetString(frame, HeaderOffset, HeaderOffset > 0 ? Size : frame.Length);
        }

        /// <summary>
        /// Generates binary data for this message to be sent.
        /// </summary>
        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            // The body is only the string bytes, with no terminator.
            data = System.Text.Encoding.Default.GetBytes(ResultString);
            typeCode = VsxTypeCode.ResultData;
        }

        /// <summary>
        /// Clones this message.
        /// </summary>
        /// <returns>The cloned message.</returns>
        public override object Clone()
        {
            _cloneMessage = new VsxResultDataMessage(Status, HeaderOffset > 0)
            {
                ResultString = ResultString
            };
            CloneHeader();
            return _cloneMessage;
        }

        /// <summary>
        /// The type of the message.
        /// </summary>
        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.RESULT_DATA;

        /// <summary>
        /// The name of the message.
        /// </summary>
        [JsonIgnore]
        public override string MessageName => "ResultData";

        [JsonIgnore]
        public VsxType VsxDataType => VsxType.ResultData;
    }
}
