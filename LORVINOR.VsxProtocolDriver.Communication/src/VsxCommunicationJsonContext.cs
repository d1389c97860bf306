using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using System.Text.Json.Serialization;

[JsonSourceGenerationOptions(WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(FirmwareState))]
public partial class VsxCommunicationJsonContext : JsonSerializerContext
{
}
