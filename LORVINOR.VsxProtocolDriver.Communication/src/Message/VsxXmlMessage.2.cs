using Newtonsoft.Json;
using System.Text;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    /// <summary>
    /// Represents a VSX XML message for transmitting XML content over the VSX protocol.
    /// </summary>
    /// <remarks>VsxXmlMessage is typically used to send XML-formatted data between VSX devices and the
    /// VsxProtocolDriver framework.</remarks>
    /// <seealso cref="VsxMessageBase"/>
    public class VsxXmlMessage : VsxMessageBase
    {
        /// <summary>
        /// Initializes a new instance of the VsxXmlMessage class with the specified identifier and optional header.
        /// </summary>
        /// <param name="id">The unique identifier for the XML message.</param>
        /// <param name="hasHeader">Indicates whether the message includes a header. The default is <see langword="true"/>.</param>
        public VsxXmlMessage(ushort id, bool hasHeader = true)
            : base(id, hasHeader)
        {
        }

        /// <summary>
        /// Initializes the message properties from the specified byte array.
        /// </summary>
        /// <param name="frame">The byte array containing the encoded message data. Must begin at the specified header offset and contain at
        /// least Size bytes.</param>
        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);
            // ISO-8859-1 maps each byte to exactly one character, so any byte sequence decodes
            // without error, and Size bytes become Size characters.
            Encoding encoding = Encoding.GetEncoding("ISO-8859-1");
            // The frame must hold at least HeaderOffset + Size bytes, or GetString throws
            // ArgumentOutOfRangeException. A Size of 0 yields an empty Xml string.
            Xml = encoding.GetString(frame, HeaderOffset, Size);
        }

        /// <summary>
        /// Gets or sets the XML content as a string.
        /// </summary>
        public string Xml { get; set; }

        /// <summary>
        /// Generates the message data and its associated type code for transmission.
        /// </summary>
        /// <param name="data">When this method returns, contains the byte array that represents the message content, encoded for transmission.</param>
        /// <param name="typeCode">When this method returns, contains the type code that identifies the format and type of the message data.</param>
        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            // A null Xml throws ArgumentNullException. Encoding here is Encoding.Default, while
            // Initialize decodes as ISO-8859-1, so the two agree byte for byte only for characters
            // both encodings represent identically.
            data = Encoding.Default.GetBytes(Xml);
            // Type code 1 accompanies the raw XML bytes, which carry no length prefix or
            // terminator.
            typeCode = 1;
        }

        /// <summary>
        /// Creates a copy of the current VSX XML message, including its identifier, content, and associated header
        /// information.
        /// </summary>
        /// <remarks>The cloned message contains the same identifier, XML content, and header as the
        /// original. The returned object is independent of the original and can be modified without affecting it.
        /// </remarks>
        /// <returns>A new instance of <see cref="VsxXmlMessage"/> that is a deep copy of the current message.</returns>
        public override object Clone()
        {
            // The constructor's hasHeader default of true is not relied on here. The flag is
            // passed explicitly from HeaderOffset > 0, so a headerless message clones as
            // headerless. The string reference is shared, which is harmless because strings are
            // immutable.
            _cloneMessage = new VsxXmlMessage(Status, HeaderOffset > 0) { Xml = Xml };
            CloneHeader();
            return _cloneMessage;
        }

        /// <summary>
        /// Gets the type of the VSX message associated with this instance.
        /// </summary>
        /// <remarks>This property is ignored during JSON serialization and deserialization. Use this
        /// property to identify the message type when handling communication with VSX devices via the driver.</remarks>
        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.XML_DATA;

        /// <summary>
        /// Gets the name of the message.
        /// </summary>
        /// <remarks>This property is ignored during JSON serialization and deserialization,
        /// ensuring that only relevant message data is included when converting to or from JSON.</remarks>
        [JsonIgnore]
        public override string MessageName => "XmlData";
    }
}
