/*
 * Supplies System.Text.Json metadata for two VSX message types. One part is a writer that emits a
 * capture-information message as a single JSON object with a fixed property order. The other is a
 * lazily cached type-info property and its factory for the disparity-descriptor message. The
 * factory builds object metadata only when no runtime custom converter covers the type, and on
 * either path marks this context as the resolver.
 */
namespace LORVINOR.VsxProtocolDriver.VsxFactory;

using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Types;
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

public partial class VsxFactoryJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
	#region Metadata

	private void VsxCaptureInformationMessageSerializeHandler(Utf8JsonWriter writer, VsxCaptureInformationMessage value)
	{
		// A null message is written as JSON null, not as an empty object.
		if (value is null)
		{
			writer.WriteNullValue();
			return;
		}

		writer.WriteStartObject();
		writer.WriteNumber(PropName_TriggerCtr, value.TriggerCtr);
		writer.WriteNumber(PropName_ParameterId, value.ParameterId);
		writer.WriteNumber(PropName_JobId, value.JobId);
		writer.WriteNumber(PropName_RotaryEncoder, value.RotaryEncoder);
		writer.WriteNumber(PropName_FrameCounter, value.FrameCounter);
		writer.WriteNumber(PropName_Timestamp, value.Timestamp);
		writer.WriteNumber(PropName_ExposureTime, value.ExposureTime);
		writer.WriteNumber(PropName_Gain, value.Gain);
		// Illumination, TriggerSource and the header fields below are cast to int, so they are
		// written as plain numbers.
		writer.WriteNumber(PropName_Illumination, (int)value.Illumination);
		writer.WriteNumber(PropName_TriggerSource, (int)value.TriggerSource);
		// VsxDataType is the only nested value. Its property name is written first, then the
		// VsxType metadata writes the value in place.
		writer.WritePropertyName(PropName_VsxDataType);
		JsonSerializer.Serialize(writer, value.VsxDataType, this.VsxType);
		writer.WriteNumber(PropName_VersionMajor, (int)value.VersionMajor);
		writer.WriteNumber(PropName_VersionMinor, (int)value.VersionMinor);
		writer.WriteNumber(PropName_Type, (int)value.Type);
		writer.WriteNumber(PropName_Status, (int)value.Status);
		writer.WriteNumber(PropName_Size, value.Size);
		writer.WriteEndObject();
	}

	#endregion

	/// <inheritdoc />
	public JsonTypeInfo<VsxDisparityDescriptor2Message> VsxDisparityDescriptor2Message => this._VsxDisparityDescriptor2Message ??= (JsonTypeInfo<VsxDisparityDescriptor2Message>)this.Options.GetTypeInfo(typeof(VsxDisparityDescriptor2Message));

	private JsonTypeInfo<VsxDisparityDescriptor2Message> Create_VsxDisparityDescriptor2Message(JsonSerializerOptions options)
	{
		// A converter registered at runtime in the options takes precedence. Object metadata is
		// built only when none applies.
		if (!this.TryGetTypeInfoForRuntimeCustomConverter<VsxDisparityDescriptor2Message>(options, out JsonTypeInfo<VsxDisparityDescriptor2Message> jsonTypeInfo))
		{
			JsonObjectInfoValues<VsxDisparityDescriptor2Message> objectInfo = new()
			{
				ObjectCreator = static () => new VsxDisparityDescriptor2Message(),
				ObjectWithParameterizedConstructorCreator = null,
				PropertyMetadataInitializer = (JsonSerializerContext _) => VsxDisparityDescriptor2MessagePropInit(options),
				ConstructorParameterMetadataInitializer = null,
				ConstructorAttributeProviderFactory = static () => typeof(VsxDisparityDescriptor2Message).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, new Type[] { }, modifiers: null),
				SerializeHandler = VsxDisparityDescriptor2MessageSerializeHandler
			};

			jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<VsxDisparityDescriptor2Message>(options, objectInfo);
			// A null setting here means the options-level number handling is used.
			jsonTypeInfo.NumberHandling = null;
		}

		// This is set on both paths, so converter-based and built metadata alike report this
		// context as their origin.
		jsonTypeInfo.OriginatingResolver = this;
		return jsonTypeInfo;
	}
}
