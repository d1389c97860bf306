using System.Text;
using Newtonsoft.Json;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    /// <summary>
    /// Provides functionality for creating, cloning, and manipulating VSX status messages within the VsxProtocolDriver framework.
    /// </summary>
    /// <remarks>VsxStatusMessage is typically used to send status information to VSX 2D/3D devices using the VsxProtocolDriver. This message type supports cloning and header manipulation, enabling flexible message construction and transmission.</remarks>
    /// <seealso cref="VsxMessageBase"/>
    public class VsxStatusMessage : VsxMessageBase
    {
        /// <summary>
        /// Initializes a new instance of the VsxStatusMessage class with the specified message identifier and header option.
        /// </summary>
        /// <param name="id">The unique identifier for the VSX message. Must fit within the range of an unsigned 16-bit integer.</param>
        /// <param name="hasHeader">A value indicating whether the message includes a header. Pass <see langword="true"/> to include the header; otherwise, <see langword="false"/>.</param>
        public VsxStatusMessage(ushort id, bool hasHeader)
            : base(id, hasHeader)
        {
        }

        /// <summary>
        /// Initializes the message properties from the specified byte array.
        /// </summary>
        /// <remarks>The provided frame must be at least as long as the header offset and the expected message size. Ensure the frame is properly formatted before calling this method to avoid unexpected behavior.</remarks>
        /// <param name="frame">The byte array containing the encoded message data to be processed. Cannot be null and must contain sufficient
        /// bytes to match the expected message header and size.</param>
        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);
            // The text starts at HeaderOffset and spans Size bytes. The frame must hold at least
            // HeaderOffset + Size bytes, or GetString throws ArgumentOutOfRangeException. A Size
            // of 0 yields an empty string.
            StatusText = Encoding.Default.GetString(frame, HeaderOffset, Size);
        }

        /// <summary>
        /// Gets or sets the status text associated with the current operation.
        /// </summary>
        public string StatusText { get; set; }

        /// <summary>
        /// Generates the status data and its type code for transmission.
        /// </summary>
        /// <param name="data">When this method returns, contains the encoded byte array representing the current status text.</param>
        /// <param name="typeCode">When this method returns, contains the type code that indicates the data format of the generated status
        /// message.</param>
        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            // A null StatusText throws ArgumentNullException. Encoding.Default is used here and in
            // Initialize, so text round-trips only when both ends share the same default encoding.
            data = Encoding.Default.GetBytes(StatusText);
            // Type code 10 accompanies the raw text bytes, which carry no length prefix or
            // terminator.
            typeCode = 10;
        }

        /// <summary>
        /// Creates a deep copy of the current VSX status message, including header information.
        /// </summary>
        /// <returns>A new instance of <see cref="VsxStatusMessage"/> that is a deep copy of the current message, including all relevant header and text data.</returns>
        public override object Clone()
        {
            // The header flag is recovered from HeaderOffset > 0, so a message built with a header
            // must keep a positive offset to clone as one. _cloneMessage is assigned before
            // CloneHeader, which takes no argument and so completes the instance stored here.
            _cloneMessage = new VsxStatusMessage(Status, HeaderOffset > 0) { StatusText = StatusText };
            CloneHeader();
            return _cloneMessage;
        }

        /// <summary>
        /// Gets the type of the message as defined by the VsxProtocolDriver namespace.
        /// </summary>
        /// <remarks>This property is ignored during JSON serialization and deserialization. Use this
        /// property to identify the message type when handling communication over the protocol.</remarks>
        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.STATUS_DATA;

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <remarks>This property is ignored during JSON serialization and deserialization.</remarks>
        [JsonIgnore]
        public override string MessageName => "StatusData";
    }
}
