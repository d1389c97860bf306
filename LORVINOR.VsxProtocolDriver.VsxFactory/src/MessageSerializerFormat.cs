using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Types;


namespace LORVINOR.VsxProtocolDriver.VsxFactory
{
    /// <summary>
    /// Class for transfer the XMLMessageSerializer settings with the format of the ImageData2 type.
    /// </summary>
    public record MessageSerializerFormat(ImageData2Format ImageDataFormat, string FileName, VsxMessageType MessageType, bool Generic)
        : MessageSerializer(FileName, MessageType, Generic)
    {
        #region Properties

        /// <summary>
        /// Record equality also compares this property, so two instances that differ only in format
        /// are not equal.
        /// </summary>
        public ImageData2Format ImageDataFormat { get; init; } = ImageDataFormat;

        #endregion
    }
}
