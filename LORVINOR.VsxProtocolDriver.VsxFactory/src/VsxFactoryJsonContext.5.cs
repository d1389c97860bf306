#pragma warning disable CS1591

namespace LORVINOR.VsxProtocolDriver.VsxFactory
{
    public partial class VsxFactoryJsonContext
    {
        /// <summary>
        /// Writes a line message as one flat JSON object. Its own fields come first, then the five
        /// header fields it inherits, each under the name held in the matching PropName_ field.
        /// </summary>
        private void VsxLineMessageSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage value)
        {
            // A null message becomes the JSON literal null, not an empty object, and no property
            // is read.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Each value goes out through an int cast, so the JSON holds a plain number even where
            // the property's type is an enum or a narrower integer.
            writer.WriteNumber(PropName_Format, (int)value.Format);
            writer.WriteNumber(PropName_Scale, (int)value.Scale);
            writer.WriteNumber(PropName_ScaleXYZ, (int)value.ScaleXYZ);
            writer.WriteNumber(PropName_MinX, (int)value.MinX);
            writer.WriteNumber(PropName_MaxX, (int)value.MaxX);
            writer.WriteNumber(PropName_MinZ, (int)value.MinZ);
            writer.WriteNumber(PropName_MaxZ, (int)value.MaxZ);
            writer.WriteNumber(PropName_FrameCounter, (int)value.FrameCounter);
            // The header fields are read through a cast to VsxMessageBase, so the base class
            // members are written even if the derived type declares members with the same names.
            writer.WriteNumber(PropName_VersionMajor, (int)((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase)value).VersionMajor);
            writer.WriteNumber(PropName_VersionMinor, (int)((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase)value).VersionMinor);
            writer.WriteNumber(PropName_Type, (int)((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase)value).Type);
            writer.WriteNumber(PropName_Status, (int)((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase)value).Status);
            // Size is passed without a cast, so WriteNumber picks the overload that matches its
            // declared type.
            writer.WriteNumber(PropName_Size, ((global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageBase)value).Size);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageType> VsxMessageType
        {
            // Caches the info on first read. The ?? assignment takes no lock, so two threads may
            // both call GetTypeInfo, and the later assignment wins.
            get => _VsxMessageType ?? (_VsxMessageType = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageType>)base.Options.GetTypeInfo(typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageType)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageType> Create_VsxMessageType(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter for this enum that is registered on the options at run time takes
            // precedence. The metadata is built here only when there is none.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageType>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageType> jsonTypeInfo))
            {
                // The enum is treated as a scalar value and is handled by the library's enum
                // converter, which by default writes the underlying number.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageType>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageType>(options));
            }

            // Records this context as the resolver that produced the info.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }


        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxOlr2CaptureInformationMessage> VsxOlr2CaptureInformationMessage
        {
            get => _VsxOlr2CaptureInformationMessage ?? (_VsxOlr2CaptureInformationMessage = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxOlr2CaptureInformationMessage>)base.Options.GetTypeInfo(typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxOlr2CaptureInformationMessage)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxOlr2CaptureInformationMessage> Create_VsxOlr2CaptureInformationMessage(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxOlr2CaptureInformationMessage>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxOlr2CaptureInformationMessage> jsonTypeInfo))
            {
                // Describes the object to the serializer. A parameterless constructor serves
                // deserialization, the properties come lazily from
                // VsxOlr2CaptureInformationMessagePropInit, and a dedicated handler serves
                // serialization.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxOlr2CaptureInformationMessage> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxOlr2CaptureInformationMessage>
                {
                    ObjectCreator = static () => new global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxOlr2CaptureInformationMessage(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => VsxOlr2CaptureInformationMessagePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxOlr2CaptureInformationMessage).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = VsxOlr2CaptureInformationMessageSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null sets no number handling for this type, so the setting from the options
                // applies.
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS1591
