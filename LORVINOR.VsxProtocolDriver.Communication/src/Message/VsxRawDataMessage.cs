using System.Text.Json.Serialization;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxRawDataMessage : VsxMessageBase
    {
        public byte[] RawData { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// Creates a new <see cref="VsxRawDataMessage"/> instance.
        /// </summary>
        /// <param name="id">id for this message.</param>
        /// <param name="hasHeader">true if this message has a vsx header, false otherwise.</param>
        public VsxRawDataMessage(ushort id, bool hasHeader) : base(id, hasHeader) { }

        /// <summary>
        /// A message created with this constructor has no id.
        /// </summary>
        public VsxRawDataMessage()
        {
        }

        /// <summary>
        /// Initializes the internal message structure for this instance.
        /// </summary>
        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            // Everything after the header is payload. A frame without a header is copied whole.
            RawData = new byte[frame.Length - HeaderOffset];
            Array.Copy(frame, HeaderOffset, RawData, 0, RawData.Length);
        }

        /// <summary>
        /// Generates binary data for this message to be sent.
        /// </summary>
        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            // Returns a copy, so the caller cannot change RawData through data.
            data = new byte[RawData.Length];
            Array.Copy(RawData, data, RawData.Length);

            typeCode = VsxTypeCode.RawData;
        }

        /// <summary>
        /// Releases the raw data.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            // Set to an empty array rather than null so that Clone and GenerateData still work
            // after Dispose.
            RawData = Array.Empty<byte>();
        }

        /// <summary>
        /// Clones this message.
        /// </summary>
        /// <returns>The cloned message.</returns>
        public override object Clone()
        {
            _cloneMessage = new VsxRawDataMessage(Status, (HeaderOffset > 0))
            {
                RawData = new byte[RawData.Length]
            };
            // The clone owns a separate copy of the bytes.
            Array.Copy(RawData, ((VsxRawDataMessage)_cloneMessage).RawData, ((VsxRawDataMessage)_cloneMessage).RawData.Length);
            CloneHeader();
            return _cloneMessage;
        }

        /// <summary>
        /// The type of the message.
        /// </summary>
        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.RAW_DATA;

        /// <summary>
        /// The name of the message.
        /// </summary>
        [JsonIgnore]
        public override string MessageName => "RawData";
    }
}
