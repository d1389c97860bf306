namespace LORVINOR.VsxProtocolDriver.VsxFactory
{
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;

    [JsonSourceGenerationOptions(WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(VsxImageData2Message))]
    public partial class VsxFactoryImageData2JsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
    }
}
