namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// Message serializer with the possiblity to specify a format.
    /// </summary>
    /// <seealso cref="LORVINOR.Foundation.VsxFactory.MessageSerializer" />
    internal class MessageSerializerFormat : MessageSerializer
    {
        /// <summary>
        /// Gets or sets the format of the image data.
        /// </summary>
        /// <value>
        /// The image data format.
        /// </value>
        public Communication.Vsx.Message.VsxImageData2Message.ImageData2Format ImageDataFormat { get; set; }
    }
}
