/*
 * Supplies System.Text.Json metadata and a direct writer for VsxTransformationMessage as part of a
 * partial JsonSerializerContext. VsxTransformationMessagePropInit builds fifteen property
 * descriptors that the library uses when it handles the type through metadata: seven doubles
 * declared on the message, three members marked as always ignored, and five values declared on
 * VsxMessageBase. VsxTransformationMessageSerializeHandler writes the twelve non-ignored values
 * straight to a Utf8JsonWriter in a fixed order, taking names from the class's PropName_ fields.
 * The VsxType property resolves the metadata for VsxType through the context's Options on first
 * use and caches it.
 */
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Types;
using LORVINOR.VsxProtocolDriver.VsxFactory;

namespace LORVINOR.VsxProtocolDriver.VsxFactory
{
    public partial class VsxFactoryJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Returns the property list for VsxTransformationMessage, and the position of each entry
        /// in the array sets the order the library sees. Every entry is built by
        /// JsonMetadataServices.CreatePropertyInfo with the options passed in, so converters and
        /// naming policy come from those options and not from the descriptors.
        /// </summary>
        private static JsonPropertyInfo[] VsxTransformationMessagePropInit(JsonSerializerOptions options)
        {
            // The length must equal the number of slots filled below. Adding a serialized member
            // means growing this and filling the new slot; otherwise an index is out of range or a
            // null entry is left in the list.
            var properties = new JsonPropertyInfo[15];

            // Each descriptor follows the same shape. The static getter and setter cast the
            // untyped object to the message type, and a wrong runtime type fails with
            // InvalidCastException. A null Converter lets the options supply the default one for
            // double. With JsonPropertyName null, the JSON name comes from PropertyName, adjusted
            // by any naming policy in the options. The attribute factory finds the non-indexed
            // property by name and type through reflection, and it runs only when attributes are
            // asked for.
            var info0 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(VsxTransformationMessage),
                Converter = null,
                Getter = static obj => ((VsxTransformationMessage)obj).TranslationTX,
                Setter = static (obj, value) => ((VsxTransformationMessage)obj).TranslationTX = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TranslationTX",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(VsxTransformationMessage).GetProperty("TranslationTX", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(double), new Type[]
                {
}, null),
            };
            // Slot 0 makes TranslationTX the first property; the direct writer below uses the same
            // order.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<double>(options, info0);

            // Same shape as TranslationTX; only the member accessed and the names differ.
            var info1 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(VsxTransformationMessage),
                Converter = null,
                Getter = static obj => ((VsxTransformationMessage)obj).TranslationTY,
                Setter = static (obj, value) => ((VsxTransformationMessage)obj).TranslationTY = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TranslationTY",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(VsxTransformationMessage).GetProperty("TranslationTY", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(double), new Type[]
                {
}, null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<double>(options, info1);

            var info2 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(VsxTransformationMessage),
                Converter = null,
                Getter = static obj => ((VsxTransformationMessage)obj).TranslationTZ,
                Setter = static (obj, value) => ((VsxTransformationMessage)obj).TranslationTZ = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TranslationTZ",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(VsxTransformationMessage).GetProperty("TranslationTZ", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(double), new Type[]
                {
}, null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<double>(options, info2);

            // The four quaternion components fill slots 3 to 6. NumberHandling null leaves reading
            // and writing of numbers, for example whether numbers in strings are accepted, to the
            // options.
            var info3 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(VsxTransformationMessage),
                Converter = null,
                Getter = static obj => ((VsxTransformationMessage)obj).QuaternionQ0,
                Setter = static (obj, value) => ((VsxTransformationMessage)obj).QuaternionQ0 = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "QuaternionQ0",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(VsxTransformationMessage).GetProperty("QuaternionQ0", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(double), new Type[]
                {
}, null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<double>(options, info3);

            var info4 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(VsxTransformationMessage),
                Converter = null,
                Getter = static obj => ((VsxTransformationMessage)obj).QuaternionQ1,
                Setter = static (obj, value) => ((VsxTransformationMessage)obj).QuaternionQ1 = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "QuaternionQ1",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(VsxTransformationMessage).GetProperty("QuaternionQ1", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(double), new Type[]
                {
}, null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<double>(options, info4);

            var info5 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(VsxTransformationMessage),
                Converter = null,
                Getter = static obj => ((VsxTransformationMessage)obj).QuaternionQ2,
                Setter = static (obj, value) => ((VsxTransformationMessage)obj).QuaternionQ2 = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "QuaternionQ2",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(VsxTransformationMessage).GetProperty("QuaternionQ2", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(double), new Type[]
                {
}, null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<double>(options, info5);

            var info6 = new JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(VsxTransformationMessage),
                Converter = null,
                Getter = static obj => ((VsxTransformationMessage)obj).QuaternionQ3,
                Setter = static (obj, value) => ((VsxTransformationMessage)obj).QuaternionQ3 = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "QuaternionQ3",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(VsxTransformationMessage).GetProperty("QuaternionQ3", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(double), new Type[]
                {
}, null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<double>(options, info6);

            // JsonIgnoreCondition.Always with no getter or setter means MessageType is never
            // written and never set from JSON. The descriptor still holds slot 7, so the property
            // is known to the metadata but takes part in neither direction.
            var info7 = new JsonPropertyInfoValues<VsxMessageType>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(VsxTransformationMessage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MessageType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(VsxTransformationMessage).GetProperty("MessageType", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(VsxMessageType), new Type[]
                {
}, null),
            };
            // IsVirtual true on this entry records that the property can be overridden. It has no
            // effect on output while the property is ignored.
            properties[7] = JsonMetadataServices.CreatePropertyInfo<VsxMessageType>(options, info7);

            // MessageName is handled like MessageType: it is always ignored and has no accessors.
            var info8 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(VsxTransformationMessage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MessageName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(VsxTransformationMessage).GetProperty("MessageName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), new Type[]
                {
}, null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo<string>(options, info8);
            // Records that the string is declared non-nullable when read. For an ignored property
            // with no getter this only changes metadata, not the JSON produced.
            properties[8].IsGetNullable = false;

            // VsxDataType is the third always-ignored member. Unlike the two before it, it is not
            // virtual.
            var info9 = new JsonPropertyInfoValues<VsxType>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(VsxTransformationMessage),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "VsxDataType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(VsxTransformationMessage).GetProperty("VsxDataType", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(VsxType), new Type[]
                {
}, null),
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo<VsxType>(options, info9);

            // From this slot on, DeclaringType is VsxMessageBase and the accessors cast to the
            // base. Because of that, the same lambdas work on any derived message instance,
            // including this one.
            var info10 = new JsonPropertyInfoValues<ushort>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(VsxMessageBase),
                Converter = null,
                Getter = static obj => ((VsxMessageBase)obj).VersionMajor,
                Setter = static (obj, value) => ((VsxMessageBase)obj).VersionMajor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "VersionMajor",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(VsxMessageBase).GetProperty("VersionMajor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(ushort), new Type[]
                {
}, null),
            };
            properties[10] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info10);

            var info11 = new JsonPropertyInfoValues<ushort>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(VsxMessageBase),
                Converter = null,
                Getter = static obj => ((VsxMessageBase)obj).VersionMinor,
                Setter = static (obj, value) => ((VsxMessageBase)obj).VersionMinor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "VersionMinor",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(VsxMessageBase).GetProperty("VersionMinor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(ushort), new Type[]
                {
}, null),
            };
            properties[11] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info11);

            // Type is a ushort on the base class and is unrelated to the ignored MessageType and
            // VsxDataType members. All three can coexist because only this one is serialized.
            var info12 = new JsonPropertyInfoValues<ushort>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(VsxMessageBase),
                Converter = null,
                Getter = static obj => ((VsxMessageBase)obj).Type,
                Setter = static (obj, value) => ((VsxMessageBase)obj).Type = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Type",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(VsxMessageBase).GetProperty("Type", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(ushort), new Type[]
                {
}, null),
            };
            properties[12] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info12);

            var info13 = new JsonPropertyInfoValues<ushort>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(VsxMessageBase),
                Converter = null,
                Getter = static obj => ((VsxMessageBase)obj).Status,
                Setter = static (obj, value) => ((VsxMessageBase)obj).Status = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(VsxMessageBase).GetProperty("Status", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(ushort), new Type[]
                {
}, null),
            };
            properties[13] = JsonMetadataServices.CreatePropertyInfo<ushort>(options, info13);

            // Size is the only int among the base members. The others are ushort, so their JSON
            // range is 0 to 65535, and a larger number fails on read.
            var info14 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(VsxMessageBase),
                Converter = null,
                Getter = static obj => ((VsxMessageBase)obj).Size,
                Setter = static (obj, value) => ((VsxMessageBase)obj).Size = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Size",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(VsxMessageBase).GetProperty("Size", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(int), new Type[]
                {
}, null),
            };
            properties[14] = JsonMetadataServices.CreatePropertyInfo<int>(options, info14);

            // The filled array, with no gaps, becomes the type's property list.
            return properties;
        }

        /// <summary>
        /// Writes the object without going through the descriptors, so the two must stay in step.
        /// The names come from the PropName_ fields, and any rename or new member has to be made in
        /// both places. The ignored members are left out here just as in the metadata.
        /// </summary>
        private void VsxTransformationMessageSerializeHandler(Utf8JsonWriter writer, VsxTransformationMessage value)
        {
            // A null message becomes the JSON literal null instead of an empty object, which keeps
            // the output readable as null on the other side.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Opens the object; the matching WriteEndObject at the end is required, or the writer
            // is left inside an unfinished object.
            writer.WriteStartObject();
            // Utf8JsonWriter.WriteNumber throws ArgumentException for NaN or infinity, so a
            // message holding such a translation or quaternion value cannot be written through
            // this path.
            writer.WriteNumber(PropName_TranslationTX, value.TranslationTX);
            writer.WriteNumber(PropName_TranslationTY, value.TranslationTY);
            writer.WriteNumber(PropName_TranslationTZ, value.TranslationTZ);
            // The quaternion follows the translation in the same order as slots 3 to 6 of the
            // metadata, so both paths emit the properties in one sequence.
            writer.WriteNumber(PropName_QuaternionQ0, value.QuaternionQ0);
            writer.WriteNumber(PropName_QuaternionQ1, value.QuaternionQ1);
            writer.WriteNumber(PropName_QuaternionQ2, value.QuaternionQ2);
            writer.WriteNumber(PropName_QuaternionQ3, value.QuaternionQ3);
            // The ushort values are widened to int to pick the int overload. The cast loses
            // nothing: 65535 is written as 65535.
            writer.WriteNumber(PropName_VersionMajor, (int)value.VersionMajor);
            writer.WriteNumber(PropName_VersionMinor, (int)value.VersionMinor);
            writer.WriteNumber(PropName_Type, (int)value.Type);
            writer.WriteNumber(PropName_Status, (int)value.Status);
            // Size is already an int and is written as is, negative values included.
            writer.WriteNumber(PropName_Size, value.Size);
            // Closes the object opened at the start, keeping start and end calls balanced for the
            // writer.
            writer.WriteEndObject();
        }

        /// <summary>
        /// The ??= stores the first result in _VsxType, so later reads return the cached metadata
        /// without asking Options again. The cast to the generic form expects GetTypeInfo to return
        /// metadata for exactly VsxType; anything else throws InvalidCastException.
        /// </summary>
        public JsonTypeInfo<VsxType> VsxType =>
            _VsxType ??= (JsonTypeInfo<VsxType>)Options.GetTypeInfo(typeof(VsxType));
    }
}
