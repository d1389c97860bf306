namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// A default message serializer.
    /// </summary>
    internal class MessageSerializer
    {

        /// <summary>
        /// Gets or sets the filename of the VSXML file for serializing the message.
        /// </summary>
        /// <value>
        /// The filename of the VSXML file.
        /// </value>
        public string FileName { get; set; }

        /// <summary>
        /// Gets or sets the type of the message.
        /// </summary>
        /// <value>
        /// The type of the message.
        /// </value>
        public Communication.Vsx.Message.VsxMessageType MessageType { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is generic.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is generic; otherwise, <c>false</c>.
        /// </value>
        public bool Generic { get; set; }

    }
}
