using System.Text.Json.Serialization;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    /// <summary>
    /// Encoder data
    /// </summary>
    public class VsxPositionDataMessage : VsxMessageBase
    {
        /// <summary>
        /// Encoder value
        /// </summary>
        public string PositionData { get; set; } = string.Empty;

        public VsxPositionDataMessage(UInt16 id, bool hasHeader = true) : base(id, hasHeader)
        {
        }

        public VsxPositionDataMessage()
        {
        }

        /// <summary>
        /// Initializes the internal message structure for this instance.
        /// </summary>
        /// <param name="frame">contents of this message. バイナリデータ格納場所</param>
        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);
            // Decodes Size bytes after the header. On .NET 8, Encoding.Default is UTF-8.
            PositionData = System.Text.Encoding.Default.GetString(frame, HeaderOffset, Size);
        }

        /// <summary>
        /// Generates binary data for this message to be sent.
        /// </summary>
        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            // No terminator or length prefix is added. The string bytes are the whole body.
            data = System.Text.Encoding.Default.GetBytes(PositionData);
            typeCode = VsxTypeCode.PositionData;
        }

        /// <summary>
        /// Clones this message.
        /// </summary>
        /// <returns>The cloned message.</returns>
        public override object Clone()
        {
            _cloneMessage = new VsxPositionDataMessage(Status, HeaderOffset > 0)
            {
                PositionData = PositionData
            };
            CloneHeader();
            return _cloneMessage;
        }

        /// <summary>
        /// The type of the message.
        /// </summary>
        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.POSITION_DATA;

        /// <summary>
        /// The name of the message.
        /// </summary>
        [JsonIgnore]
        public override string MessageName => "PositionData";
    }
}
