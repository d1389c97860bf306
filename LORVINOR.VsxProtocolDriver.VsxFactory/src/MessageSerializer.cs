/*
 * Describes a message entry (message kind, name, data type and JSON options) and declares a
 * source-generated System.Text.Json context for the Vsx message types, this entry and lists of
 * entries, so their serialization code is generated at compile time.
 */
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Types;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LORVINOR.VsxProtocolDriver.VsxFactory
{
    public class MessageSerializer
    {
        public VsxMessageType VsxMessageType { get; set; }
        public string MessageName { get; set; }
        /// <summary>
        /// A deserialized entry that lacks this property keeps VSX_TYPE_NONE.
        /// </summary>
        public VsxType VsxDataType { get; set; } = VsxType.VSX_TYPE_NONE;
        public JsonSerializerOptions JsonSerializerOptions { get; set; }
    }

    [JsonSerializable(typeof(VsxDisparityDescriptorMessage))]
    [JsonSerializable(typeof(VsxDisparityDescriptor2Message))]
    [JsonSerializable(typeof(VsxTransformationMessage))]
    [JsonSerializable(typeof(VsxCaptureInformationMessage))]
    [JsonSerializable(typeof(VsxOlr2CaptureInformationMessage))]
    [JsonSerializable(typeof(VsxOlr2ModbusDataMessage))]
    [JsonSerializable(typeof(VsxLineMessage))]
    [JsonSerializable(typeof(MessageSerializer))]
    [JsonSerializable(typeof(List<MessageSerializer>))]
    public partial class VsxFactoryJsonContext : JsonSerializerContext
    {
    }
}
