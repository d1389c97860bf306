using DNNE;
using System.Runtime.InteropServices;
using System;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Wrapper
{
    /// <summary>
    /// Exports the parameter methods.
    /// </summary>
    public class VsxExportsParameter
    {
        /// <summary>
        /// Sets a single parameter value as string
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="settingsVersion">Version of .xml file</param>
        /// <param name="configurationId">Id of the configuration</param>
        /// <param name="configurationVersion">Version of the config</param>
        /// <param name="parameterId">Id of the parameter</param>
        /// <param name="value">Value to set</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_SetSingleParameterValue")]
        [return: C99Type("VsxStatusCode")]
        public static int SetSingleParameterValue(
            [C99Type("VsxSystemHandle*")] nint vsx,
            uint settingsVersion,
            [C99Type("const char*")] nint configurationId,
            uint configurationVersion,
            [C99Type("const char*")] nint parameterId,
            [C99Type("const char*")] nint value)
        {
            // Only the string variant takes a pointer value, so it is the only one that needs this
            // null check before the shared path.
            if (value == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_PARAMETER_VALUE;
            }

            string valueData = Marshal.PtrToStringUTF8(value)!;
            return SetSingleParameterValueData(vsx, settingsVersion,
                configurationId, configurationVersion, parameterId, valueData);
        }

        /// <summary>
        /// Sets a single parameter value as a double
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="settingsVersion">Version of .xml file</param>
        /// <param name="configurationId">Id of the configuration</param>
        /// <param name="configurationVersion">Version of the config</param>
        /// <param name="parameterId">Id of the parameter</param>
        /// <param name="value">Value to set</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_SetSingleParameterValueDouble")]
        [return: C99Type("VsxStatusCode")]
        public static int SetSingleParameterValueDouble(
            [C99Type("VsxSystemHandle*")] nint vsx,
            uint settingsVersion,
            [C99Type("const char*")] nint configurationId,
            uint configurationVersion,
            [C99Type("const char*")] nint parameterId,
            double value)
        {
            // The invariant culture always uses '.' as the decimal separator. For example, 2.5
            // becomes "2.5" on every machine and never "2,5".
            string valueData = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return SetSingleParameterValueData(vsx, settingsVersion,
                configurationId, configurationVersion, parameterId, valueData);
        }

        /// <summary>
        /// Sets a single parameter value as an int32
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="settingsVersion">Version of .xml file</param>
        /// <param name="configurationId">Id of the configuration</param>
        /// <param name="configurationVersion">Version of the config</param>
        /// <param name="parameterId">Id of the parameter</param>
        /// <param name="value">Value to set</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_SetSingleParameterValueInt32")]
        [return: C99Type("VsxStatusCode")]
        public static int SetSingleParameterValueInt32(
            [C99Type("VsxSystemHandle*")] nint vsx,
            uint settingsVersion,
            [C99Type("const char*")] nint configurationId,
            uint configurationVersion,
            [C99Type("const char*")] nint parameterId,
            int value)
        {
            // Integers are sent as invariant text, so the shared setter takes one string form for
            // every type.
            string valueData = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return SetSingleParameterValueData(vsx, settingsVersion,
                configurationId, configurationVersion, parameterId, valueData);
        }

        /// <summary>
        /// Internal function to set the single parameter values
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="settingsVersion">Version of .xml file</param>
        /// <param name="configurationId">Id of the configuration</param>
        /// <param name="configurationVersion">Version of the config</param>
        /// <param name="parameterId">Id of the parameter</param>
        /// <param name="value">Value to set</param>
        private static int SetSingleParameterValueData(
            nint vsx,
            uint settingsVersion,
            nint configurationId,
            uint configurationVersion,
            nint parameterId,
            string value)
        {
            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            if (configurationId == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_CONFIGURATION_ID;
            }

            if (parameterId == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_PARAMETER_ID;
            }

            string configurationIdData = Marshal.PtrToStringUTF8(configurationId)!;
            string parameterIdData = Marshal.PtrToStringUTF8(parameterId)!;

            // Both versions are cast to ushort here. Callers should keep them within 0 to 65535.
            var (result, _, error) = vsxProtocol!.SetSingleParameterValue((ushort)settingsVersion,
                (ushort)configurationVersion, configurationIdData, parameterIdData, value);

            // This turns the protocol result into a status code in the same way for every setter.
            return Helper.ValidateErrorCode(result, error!);
        }


        /// <summary>
        /// Gets a single parameter value as a double
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="settingsVersion">Version of .xml file</param>
        /// <param name="configurationId">Id of the configuration</param>
        /// <param name="configurationVersion">Version of the config</param>
        /// <param name="parameterId">Id of the parameter</param>
        /// <param name="value">Value to get</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetSingleParameterValueDouble")]
        [return: C99Type("VsxStatusCode")]
        public static int GetSingleParameterValueDouble(
            [C99Type("VsxSystemHandle*")] nint vsx,
            uint settingsVersion,
            [C99Type("const char*")] nint configurationId,
            uint configurationVersion,
            [C99Type("const char*")] nint parameterId,
            [C99Type("double*")] nint value)
        {
            if (value == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_DOUBLE_VALUE;
            }

            var vsxError = GetSingleParameterValueData(vsx, settingsVersion,
                configurationId, configurationVersion, parameterId,
                out var valueData);
            if(vsxError != 0)
			{
                return vsxError;
			}


            // A one-element array is used because Marshal.Copy writes doubles only from an array.
            // This puts exactly 8 bytes into the caller's double.
            double[] doubleArray = new double[] { 0 };
            // NumberStyles.Number allows a sign, a decimal point and thousands separators; with
            // AllowExponent, "1E-05" as the invariant culture writes small values parses too.
            if (!double.TryParse(valueData, 
                System.Globalization.NumberStyles.Number | System.Globalization.NumberStyles.AllowExponent,  
                System.Globalization.CultureInfo.InvariantCulture, 
                out doubleArray[0]))
            {
                return (int)VsxStatusCode.VSX_WARNING_UNABLE_TO_CONVERT_DATA;
            }

            // The caller's memory is written only after parsing succeeds. On any failure the
            // target keeps its earlier content.
            Marshal.Copy(doubleArray, 0, value, 1);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// Gets a single parameter value as an int32
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="settingsVersion">Version of .xml file</param>
        /// <param name="configurationId">Id of the configuration</param>
        /// <param name="configurationVersion">Version of the config</param>
        /// <param name="parameterId">Id of the parameter</param>
        /// <param name="value">Value to get</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetSingleParameterValueInt32")]
        [return: C99Type("VsxStatusCode")]
        public static int GetSingleParameterValueInt32(
            [C99Type("VsxSystemHandle*")] nint vsx,
            uint settingsVersion,
            [C99Type("const char*")] nint configurationId,
            uint configurationVersion,
            [C99Type("const char*")] nint parameterId,
            [C99Type("int32_t*")] nint value)
        {
            if (value == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_DOUBLE_VALUE;
            }

            var vsxError = GetSingleParameterValueData(vsx, settingsVersion,
                configurationId, configurationVersion, parameterId,
                out var valueData);
            if (vsxError != 0)
            {
                return vsxError;
            }


            // The text is tried as an integer first, then as a boolean. For example, "True" is
            // written as 1 and "false" as 0.
            if (!int.TryParse(valueData, out var intValue))
            {
                if (!bool.TryParse(valueData, out var boolValue))
                {
                    return (int)VsxStatusCode.VSX_WARNING_UNABLE_TO_CONVERT_DATA;
                }
                intValue = boolValue ? 1 : 0;
            }

            Marshal.WriteInt32(value, intValue);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// Internal function to get the single parameter values
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="settingsVersion">Version of .xml file</param>
        /// <param name="configurationId">Id of the configuration</param>
        /// <param name="configurationVersion">Version of the config</param>
        /// <param name="parameterId">Id of the parameter</param>
        /// <param name="valueString">Value read as string</param>
        private static int GetSingleParameterValueData(
            nint vsx,
            uint settingsVersion,
            nint configurationId,
            uint configurationVersion,
            nint parameterId,
            out string? valueString)
        {
            // The out value is null on every error path, so callers should read it only when OK is
            // returned.
            valueString = null;

            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            if (configurationId == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_CONFIGURATION_ID;
            }

            if (parameterId == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_PARAMETER_ID;
            }

            string configurationIdData = Marshal.PtrToStringUTF8(configurationId)!;
            string parameterIdData = Marshal.PtrToStringUTF8(parameterId)!;

            var (result, value, error) = vsxProtocol!.GetSingleParameterValue((ushort)settingsVersion,
                (ushort)configurationVersion, configurationIdData, parameterIdData);

            if (result)
            {
                // The invariant culture makes the string form match the parsing in the typed
                // getters. For example, a double 0.5 becomes "0.5".
                valueString = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
            }
            else
            {
                // The error text is saved before its id is returned, in the same way as the other
                // exports.
                ErrorMessage.last = error!.Message;
                return (int)error.Id;
            }
        }


        /// <summary>
        /// Loads the default parameter set on device
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_LoadDefaultParameterSetOnDevice")]
        [return: C99Type("VsxStatusCode")]
        public static int LoadDefaultParameterSetOnDevice(
            [C99Type("VsxSystemHandle*")] nint vsx)
        {
            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            var (result, _, error) = vsxProtocol!.LoadDefaultParameterSetOnDevice();
            return Helper.ValidateErrorCode(result, error!);
        }

        /// <summary>
        /// Loads the parameter set on device
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_LoadParameterSetOnDevice")]
        [return: C99Type("VsxStatusCode")]
        public static int LoadParameterSetOnDevice(
            [C99Type("VsxSystemHandle*")] nint vsx)
        {
            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            var (result, _, error) = vsxProtocol!.LoadParameterSetOnDevice();
            return Helper.ValidateErrorCode(result, error!);
        }

        /// <summary>
        /// Saves the parameter set on the sensors internal memory
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_SaveParameterSetOnDevice")]
        [return: C99Type("VsxStatusCode")]
        public static int SaveParameterSetOnDevice(
            [C99Type("VsxSystemHandle*")] nint vsx)
        {
            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            var (result, error) = vsxProtocol!.SaveParameterSetOnDevice();
            return Helper.ValidateErrorCode(result, error!);
        }


        /// <summary>
        /// Uploads a parameter set to the device
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="fileName">Path to the file</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_UploadParameterSet")]
        [return: C99Type("VsxStatusCode")]
        public static int UploadParameterSet(
            [C99Type("VsxSystemHandle*")] nint vsx,
            [C99Type("const char*")] nint fileName)
        {
            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            if (fileName == nint.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_FILENAME;
            }

            // The path is read as UTF-8 and passed on without any check on the file itself.
            string fileNameData = Marshal.PtrToStringUTF8(fileName)!;

            var (result, error) = vsxProtocol!.UploadParameterSet(fileNameData);
            return Helper.ValidateErrorCode(result, error!);
        }

        /// <summary>
        /// Downloads a parameter set from the device
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="fileName">Path to the file</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_DownloadParameterSet")]
        [return: C99Type("VsxStatusCode")]
        public static int DownloadParameterSet(
            [C99Type("VsxSystemHandle*")] nint vsx,
            [C99Type("const char*")] nint fileName)
        {
            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            if (fileName == nint.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_FILENAME;
            }

            // The path is decoded the same way as for uploads before it is passed on.
            string fileNameData = Marshal.PtrToStringUTF8(fileName)!;

            var (result, error) = vsxProtocol!.DownloadParameterSet(fileNameData);
            return Helper.ValidateErrorCode(result, error!);
        }
    }
}
