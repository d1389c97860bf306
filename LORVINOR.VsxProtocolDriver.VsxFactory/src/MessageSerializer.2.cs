using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;

#pragma warning disable CS1591, CS0108

namespace LORVINOR.VsxProtocolDriver.VsxFactory
{
    /// <summary>
    /// Class for transfer the XMLMessageSerializer settings.
    /// </summary>
    public record MessageSerializer(string FileName, VsxMessageType MessageType, bool Generic)
    {
        #region Properties

        /// <summary>
        /// Serialization of the filename. (Eg SensorSettings.xml)
        /// </summary>
        public string FileName { get; init; } = FileName;

        /// <summary>
        /// Message type
        /// </summary>
        public VsxMessageType MessageType { get; init; } = MessageType;

        /// <summary>
        /// Data type
        /// </summary>
        public bool Generic { get; init; } = Generic;

        #endregion
    }
}
