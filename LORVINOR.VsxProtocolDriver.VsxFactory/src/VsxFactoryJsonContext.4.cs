/*
 * Serializes and describes two VSX message types for System.Text.Json through this
 * JsonSerializerContext. VsxDisparityDescriptorMessageSerializeHandler writes a disparity
 * descriptor straight to a Utf8JsonWriter as one flat object. The VsxLineMessage property lazily
 * resolves its JsonTypeInfo through Options. Create_VsxLineMessage builds that metadata, wiring
 * VsxLineMessageSerializeHandler as the direct write path and VsxLineMessagePropInit as the
 * property list. Key names come from the PropName_ fields.
 */
using System;
using System.Buffers;
using System.Text.Json.Serialization;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using System.Runtime.CompilerServices;

namespace LORVINOR.VsxProtocolDriver.VsxFactory
{
    public partial class VsxFactoryJsonContext : JsonSerializerContext
    {
        private void VsxDisparityDescriptorMessageSerializeHandler(System.Text.Json.Utf8JsonWriter writer, LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxDisparityDescriptorMessage value)
        {
            // A null message is written as a JSON null literal instead of an object, so
            // serializing null succeeds rather than throwing.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
                // The message's own fields come first, then the VsxMessageBase header fields, and
                // this order is the key order in the output. Header fields follow the body even
                // though they belong to the base type.
                writer.WriteNumber(PropName_FocalLength, value.FocalLength);
                writer.WriteNumber(PropName_PrincipalPointU, value.PrincipalPointU);
                writer.WriteNumber(PropName_PrincipalPointV, value.PrincipalPointV);
                writer.WriteNumber(PropName_Baseline, value.Baseline);
                writer.WriteNumber(PropName_OffsetLeftRectifiedToDisparityU, value.OffsetLeftRectifiedToDisparityU);
                writer.WriteNumber(PropName_OffsetLeftRectifiedToDisparityV, value.OffsetLeftRectifiedToDisparityV);
                writer.WriteNumber(PropName_LeftRectifiedToDisparityA11, value.LeftRectifiedToDisparityA11);
                writer.WriteNumber(PropName_LeftRectifiedToDisparityA12, value.LeftRectifiedToDisparityA12);
                writer.WriteNumber(PropName_LeftRectifiedToDisparityA21, value.LeftRectifiedToDisparityA21);
                writer.WriteNumber(PropName_LeftRectifiedToDisparityA22, value.LeftRectifiedToDisparityA22);
                // Each header value except Size is cast to int, so it is always written as a JSON
                // number whatever its declared type.
                writer.WriteNumber(PropName_VersionMajor, (int)((VsxMessageBase)value).VersionMajor);
                writer.WriteNumber(PropName_VersionMinor, (int)((VsxMessageBase)value).VersionMinor);
                writer.WriteNumber(PropName_Type, (int)((VsxMessageBase)value).Type);
                writer.WriteNumber(PropName_Status, (int)((VsxMessageBase)value).Status);
                writer.WriteNumber(PropName_Size, ((VsxMessageBase)value).Size);
            writer.WriteEndObject();
        }

        #region Individual overridable serializer properties
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage> VsxLineMessage
        {
            // The first read resolves through Options.GetTypeInfo and caches the result, and later
            // reads reuse it. There is no lock, so concurrent first reads may each resolve, and
            // the last assignment is kept.
            get => _VsxLineMessage ?? (_VsxLineMessage = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage>)Options.GetTypeInfo(typeof(LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage)));
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage> Create_VsxLineMessage(System.Text.Json.JsonSerializerOptions options)
        {
            // When the options carry a runtime converter for VsxLineMessage, that converter's type
            // info is returned and the object metadata below is never built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage>(options, out System.Text.Json.Serialization.Metadata.JsonTypeInfo<LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage> jsonTypeInfo))
            {
                // Deserialization uses the public parameterless constructor. No constructor
                // parameters are described, so all values arrive through property setters.
                System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage> objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage>
                {
                    ObjectCreator = () => new LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => VsxLineMessagePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, Array.Empty<Type>(), modifiers: null),
                    SerializeHandler = VsxLineMessageSerializeHandler
                };

                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage>(options, objectInfo);
                // A null NumberHandling leaves number handling to the options rather than fixing
                // it for this type.
                jsonTypeInfo.NumberHandling = null;
            }

            // This runs on both paths, so either kind of type info records this context as its
            // resolver.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        #endregion
    }
}
