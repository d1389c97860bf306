#pragma warning disable CS8765
#pragma warning disable CA1062
#pragma warning disable CA1308
#pragma warning disable CA1833

#nullable disable annotations // Disable nullability annotations for all generated members

namespace LORVINOR.VsxProtocolDriver.VsxFactory
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Reflection;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;
    using JsonNumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling;

    /// <summary>
    /// Provides a <see cref="JsonSerializerContext" /> instance that's configurable at run time via the <see cref="JsonSourceGenerationOptionsAttribute" />.
    /// </summary>
    public partial class VsxFactoryJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] VsxLineMessagePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[20];

            var info0 = new JsonPropertyInfoValues<List<global::LORVINOR.VsxProtocolDriver.Types.ICoordinate>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Line",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage).GetProperty("Line", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::LORVINOR.VsxProtocolDriver.Types.ICoordinate>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<List<global::LORVINOR.VsxProtocolDriver.Types.ICoordinate>>(options, info0);
            properties[0].IsGetNullable = false;

            var info1 = new JsonPropertyInfoValues<global::LORVINOR.VsxProtocolDriver.Types.ILineMulti>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Lines",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage).GetProperty("Lines", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::LORVINOR.VsxProtocolDriver.Types.ILineMulti), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::LORVINOR.VsxProtocolDriver.Types.ILineMulti>(options, info1);
            properties[1].IsGetNullable = false;

            var info2 = new JsonPropertyInfoValues<ushort>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage),
                Converter = null,
                Getter = static (obj) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage)obj).Format,
                Setter = static (obj, value) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage)obj).Format = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Format",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage).GetProperty("Format", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(ushort), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info2);

            var info3 = new JsonPropertyInfoValues<ushort>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Width",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage).GetProperty("Width", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(ushort), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info3);

            var info4 = new JsonPropertyInfoValues<ushort>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CountLines",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage).GetProperty("CountLines", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(ushort), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info4);

            var info5 = new JsonPropertyInfoValues<ushort>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage),
                Converter = null,
                Getter = static (obj) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage)obj).Scale,
                Setter = static (obj, value) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage)obj).Scale = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Scale",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage).GetProperty("Scale", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(ushort), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info5);

            var info6 = new JsonPropertyInfoValues<ushort>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage),
                Converter = null,
                Getter = static (obj) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage)obj).ScaleXYZ,
                Setter = static (obj, value) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage)obj).ScaleXYZ = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ScaleXYZ",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage).GetProperty("ScaleXYZ", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(ushort), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info6);

            var info7 = new JsonPropertyInfoValues<short>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage),
                Converter = null,
                Getter = static (obj) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage)obj).MinX,
                Setter = static (obj, value) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage)obj).MinX = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MinX",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage).GetProperty("MinX", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(short), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<short>(options, info7);

            var info8 = new JsonPropertyInfoValues<short>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage),
                Converter = null,
                Getter = static (obj) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage)obj).MaxX,
                Setter = static (obj, value) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage)obj).MaxX = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxX",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage).GetProperty("MaxX", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(short), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo<short>(options, info8);

            var info9 = new JsonPropertyInfoValues<short>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage),
                Converter = null,
                Getter = static (obj) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage)obj).MinZ,
                Setter = static (obj, value) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage)obj).MinZ = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MinZ",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage).GetProperty("MinZ", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(short), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo<short>(options, info9);

            var info10 = new JsonPropertyInfoValues<short>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage),
                Converter = null,
                Getter = static (obj) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage)obj).MaxZ,
                Setter = static (obj, value) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage)obj).MaxZ = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MaxZ",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage).GetProperty("MaxZ", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(short), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[10] = JsonMetadataServices.CreatePropertyInfo<short>(options, info10);

            var info11 = new JsonPropertyInfoValues<ushort>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage),
                Converter = null,
                Getter = static (obj) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage)obj).FrameCounter,
                Setter = static (obj, value) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage)obj).FrameCounter = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FrameCounter",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage).GetProperty("FrameCounter", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(ushort), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[11] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info11);

            var info12 = new JsonPropertyInfoValues<global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageType>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MessageType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage).GetProperty("MessageType", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageType), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[12] = JsonMetadataServices.CreatePropertyInfo<global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageType>(options, info12);

            var info13 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MessageName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage).GetProperty("MessageName", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[13] = JsonMetadataServices.CreatePropertyInfo<string>(options, info13);
            properties[13].IsGetNullable = false;

            var info14 = new JsonPropertyInfoValues<global::LORVINOR.VsxProtocolDriver.Types.VsxType>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "VsxDataType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage).GetProperty("VsxDataType", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::LORVINOR.VsxProtocolDriver.Types.VsxType), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[14] = JsonMetadataServices.CreatePropertyInfo<global::LORVINOR.VsxProtocolDriver.Types.VsxType>(options, info14);

            var info15 = new JsonPropertyInfoValues<ushort>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase),
                Converter = null,
                Getter = static (obj) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase)obj).VersionMajor,
                Setter = static (obj, value) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase)obj).VersionMajor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "VersionMajor",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase).GetProperty("VersionMajor", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(ushort), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[15] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info15);

            var info16 = new JsonPropertyInfoValues<ushort>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase),
                Converter = null,
                Getter = static (obj) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase)obj).VersionMinor,
                Setter = static (obj, value) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase)obj).VersionMinor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "VersionMinor",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase).GetProperty("VersionMinor", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(ushort), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[16] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info16);

            var info17 = new JsonPropertyInfoValues<ushort>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase),
                Converter = null,
                Getter = static (obj) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase)obj).Type,
                Setter = static (obj, value) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase)obj).Type = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Type",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase).GetProperty("Type", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(ushort), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[17] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info17);

            var info18 = new JsonPropertyInfoValues<ushort>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase),
                Converter = null,
                Getter = static (obj) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase)obj).Status,
                Setter = static (obj, value) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase)obj).Status = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase).GetProperty("Status", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(ushort), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[18] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info18);

            var info19 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase),
                Converter = null,
                Getter = static (obj) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase)obj).Size,
                Setter = static (obj, value) => ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase)obj).Size = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Size",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase).GetProperty("Size", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[19] = JsonMetadataServices.CreatePropertyInfo<int>(options, info19);

            return properties;
        }
    }
}
