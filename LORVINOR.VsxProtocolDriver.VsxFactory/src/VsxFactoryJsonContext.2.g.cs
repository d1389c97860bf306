#nullable disable annotations

namespace LORVINOR.VsxProtocolDriver.VsxFactory
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "9.0.12.21509")]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxDisparityDescriptorMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxDisparityDescriptor2Message))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxTransformationMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxCaptureInformationMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxOlr2CaptureInformationMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxOlr2ModbusDataMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::LORVINOR.VsxProtocolDriver.VsxFactory.MessageSerializer))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::LORVINOR.VsxProtocolDriver.VsxFactory.MessageSerializer>))]
    public partial class VsxFactoryJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static readonly global::System.Text.Json.JsonSerializerOptions s_defaultOptions = new global::System.Text.Json.JsonSerializerOptions();

        /// <summary>
        /// The default <see cref="global::LORVINOR.VsxProtocolDriver.VsxFactory.VsxFactoryJsonContext" /> instance.
        /// </summary>
        public static global::LORVINOR.VsxProtocolDriver.VsxFactory.VsxFactoryJsonContext Default { get; } = new global::LORVINOR.VsxProtocolDriver.VsxFactory.VsxFactoryJsonContext(new global::System.Text.Json.JsonSerializerOptions(s_defaultOptions));
        private static readonly global::System.Text.Json.JsonEncodedText PropName_TriggerCtr = global::System.Text.Json.JsonEncodedText.Encode("TriggerCtr");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ParameterId = global::System.Text.Json.JsonEncodedText.Encode("ParameterId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_JobId = global::System.Text.Json.JsonEncodedText.Encode("JobId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_RotaryEncoder = global::System.Text.Json.JsonEncodedText.Encode("RotaryEncoder");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_FrameCounter = global::System.Text.Json.JsonEncodedText.Encode("FrameCounter");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Timestamp = global::System.Text.Json.JsonEncodedText.Encode("Timestamp");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ExposureTime = global::System.Text.Json.JsonEncodedText.Encode("ExposureTime");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Gain = global::System.Text.Json.JsonEncodedText.Encode("Gain");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Illumination = global::System.Text.Json.JsonEncodedText.Encode("Illumination");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_TriggerSource = global::System.Text.Json.JsonEncodedText.Encode("TriggerSource");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_VsxDataType = global::System.Text.Json.JsonEncodedText.Encode("VsxDataType");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_VersionMajor = global::System.Text.Json.JsonEncodedText.Encode("VersionMajor");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_VersionMinor = global::System.Text.Json.JsonEncodedText.Encode("VersionMinor");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Type = global::System.Text.Json.JsonEncodedText.Encode("Type");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Status = global::System.Text.Json.JsonEncodedText.Encode("Status");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Size = global::System.Text.Json.JsonEncodedText.Encode("Size");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_FocalLength = global::System.Text.Json.JsonEncodedText.Encode("FocalLength");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_PrincipalPointU = global::System.Text.Json.JsonEncodedText.Encode("PrincipalPointU");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_PrincipalPointV = global::System.Text.Json.JsonEncodedText.Encode("PrincipalPointV");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Baseline = global::System.Text.Json.JsonEncodedText.Encode("Baseline");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_OffsetLeftRectifiedToDisparityU = global::System.Text.Json.JsonEncodedText.Encode("OffsetLeftRectifiedToDisparityU");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_OffsetLeftRectifiedToDisparityV = global::System.Text.Json.JsonEncodedText.Encode("OffsetLeftRectifiedToDisparityV");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LeftRectifiedToDisparityA11 = global::System.Text.Json.JsonEncodedText.Encode("LeftRectifiedToDisparityA11");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LeftRectifiedToDisparityA12 = global::System.Text.Json.JsonEncodedText.Encode("LeftRectifiedToDisparityA12");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LeftRectifiedToDisparityA21 = global::System.Text.Json.JsonEncodedText.Encode("LeftRectifiedToDisparityA21");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LeftRectifiedToDisparityA22 = global::System.Text.Json.JsonEncodedText.Encode("LeftRectifiedToDisparityA22");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Format = global::System.Text.Json.JsonEncodedText.Encode("Format");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Scale = global::System.Text.Json.JsonEncodedText.Encode("Scale");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ScaleXYZ = global::System.Text.Json.JsonEncodedText.Encode("ScaleXYZ");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MinX = global::System.Text.Json.JsonEncodedText.Encode("MinX");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MaxX = global::System.Text.Json.JsonEncodedText.Encode("MaxX");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MinZ = global::System.Text.Json.JsonEncodedText.Encode("MinZ");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MaxZ = global::System.Text.Json.JsonEncodedText.Encode("MaxZ");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_TriggerCounter = global::System.Text.Json.JsonEncodedText.Encode("TriggerCounter");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_CurrentPosition = global::System.Text.Json.JsonEncodedText.Encode("CurrentPosition");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_IoState = global::System.Text.Json.JsonEncodedText.Encode("IoState");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LmaExposureTime1 = global::System.Text.Json.JsonEncodedText.Encode("LmaExposureTime1");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LmaExposureTime2 = global::System.Text.Json.JsonEncodedText.Encode("LmaExposureTime2");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LmbExposureTime1 = global::System.Text.Json.JsonEncodedText.Encode("LmbExposureTime1");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LmbExposureTime2 = global::System.Text.Json.JsonEncodedText.Encode("LmbExposureTime2");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LmaRoiOffsetX = global::System.Text.Json.JsonEncodedText.Encode("LmaRoiOffsetX");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LmaRoiLengthX = global::System.Text.Json.JsonEncodedText.Encode("LmaRoiLengthX");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LmaRoiOffsetZ = global::System.Text.Json.JsonEncodedText.Encode("LmaRoiOffsetZ");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LmaRoiLengthZ = global::System.Text.Json.JsonEncodedText.Encode("LmaRoiLengthZ");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LmbRoiOffsetX = global::System.Text.Json.JsonEncodedText.Encode("LmbRoiOffsetX");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LmbRoiLengthX = global::System.Text.Json.JsonEncodedText.Encode("LmbRoiLengthX");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LmbRoiOffsetZ = global::System.Text.Json.JsonEncodedText.Encode("LmbRoiOffsetZ");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LmbRoiLengthZ = global::System.Text.Json.JsonEncodedText.Encode("LmbRoiLengthZ");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_AutoTriggerFrameRate = global::System.Text.Json.JsonEncodedText.Encode("AutoTriggerFrameRate");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ActivationTimer = global::System.Text.Json.JsonEncodedText.Encode("ActivationTimer");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_CompareBuffer = global::System.Text.Json.JsonEncodedText.Encode("CompareBuffer");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_TargetPosition = global::System.Text.Json.JsonEncodedText.Encode("TargetPosition");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_RobotData = global::System.Text.Json.JsonEncodedText.Encode("RobotData");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_TranslationTX = global::System.Text.Json.JsonEncodedText.Encode("TranslationTX");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_TranslationTY = global::System.Text.Json.JsonEncodedText.Encode("TranslationTY");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_TranslationTZ = global::System.Text.Json.JsonEncodedText.Encode("TranslationTZ");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_QuaternionQ0 = global::System.Text.Json.JsonEncodedText.Encode("QuaternionQ0");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_QuaternionQ1 = global::System.Text.Json.JsonEncodedText.Encode("QuaternionQ1");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_QuaternionQ2 = global::System.Text.Json.JsonEncodedText.Encode("QuaternionQ2");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_QuaternionQ3 = global::System.Text.Json.JsonEncodedText.Encode("QuaternionQ3");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_FileName = global::System.Text.Json.JsonEncodedText.Encode("FileName");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MessageType = global::System.Text.Json.JsonEncodedText.Encode("MessageType");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Generic = global::System.Text.Json.JsonEncodedText.Encode("Generic");

        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }

            if (type == typeof(byte))
            {
                return Create_Byte(options);
            }

            if (type == typeof(double))
            {
                return Create_Double(options);
            }

            if (type == typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxCaptureInformationMessage))
            {
                return Create_VsxCaptureInformationMessage(options);
            }

            if (type == typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxDisparityDescriptor2Message))
            {
                return Create_VsxDisparityDescriptor2Message(options);
            }

            if (type == typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxDisparityDescriptorMessage))
            {
                return Create_VsxDisparityDescriptorMessage(options);
            }

            if (type == typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxLineMessage))
            {
                return Create_VsxLineMessage(options);
            }

            if (type == typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxMessageType))
            {
                return Create_VsxMessageType(options);
            }

            if (type == typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxOlr2CaptureInformationMessage))
            {
                return Create_VsxOlr2CaptureInformationMessage(options);
            }

            if (type == typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxOlr2ModbusDataMessage))
            {
                return Create_VsxOlr2ModbusDataMessage(options);
            }

            if (type == typeof(global::LORVINOR.VsxProtocolDriver.Communication.Vsx.Message.VsxTransformationMessage))
            {
                return Create_VsxTransformationMessage(options);
            }

            if (type == typeof(global::LORVINOR.VsxProtocolDriver.Types.VsxType))
            {
                return Create_VsxType(options);
            }

            if (type == typeof(global::LORVINOR.VsxProtocolDriver.VsxFactory.MessageSerializer))
            {
                return Create_MessageSerializer(options);
            }

            if (type == typeof(global::System.Collections.Generic.List<global::LORVINOR.VsxProtocolDriver.VsxFactory.MessageSerializer>))
            {
                return Create_ListMessageSerializer(options);
            }

            if (type == typeof(int))
            {
                return Create_Int32(options);
            }

            if (type == typeof(long))
            {
                return Create_Int64(options);
            }

            if (type == typeof(short))
            {
                return Create_Int16(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            if (type == typeof(uint))
            {
                return Create_UInt32(options);
            }

            if (type == typeof(ulong))
            {
                return Create_UInt64(options);
            }

            if (type == typeof(ushort))
            {
                return Create_UInt16(options);
            }

            if (type == typeof(ushort[]))
            {
                return Create_UInt16Array(options);
            }

            return null;
        }
    }
}
