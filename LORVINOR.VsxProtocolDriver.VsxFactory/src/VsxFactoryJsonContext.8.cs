using System.Collections.Generic;
using System.Text.Json.Serialization;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.VsxFactory;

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
