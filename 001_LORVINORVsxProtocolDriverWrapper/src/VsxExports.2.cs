using DNNE;
using System.Runtime.InteropServices;
using System;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Wrapper
{
    /// <summary>
    /// Exports the device methods.
    /// </summary>
    public partial class VsxExportsDevice
    {
        /// <summary>
        /// Gets the device informations of the system
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="deviceData">Device informations</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetDeviceInformation")]
        [C99DeclCode("\n" +
            "/// Declare device informations\ntypedef struct _VsxDevice" +
               "{\n" +
                    "    const char* ipAddress;\n" +
                    "    const char* networkMask;\n" +
                    "    const char* gateway;\n" +
                    "    const char* macAddress;\n" +
                    "    const char* firmwareVersion;\n" +
                    "    const char* sensorType;\n" +
                    "    const char* sensorName;\n" +
                    "    int busy;\n" +
                    "    int deviceVsxVersionMajor;\n" +
                    "    int deviceVsxVersionMinor;\n" +
            "    const char* comPort;\n" +
            "    int baudrate;\n" +
            "    const char* headAddress;\n" +
            "    int isLoginNeeded;\n" +
               "} VsxDevice;\n\n" +
            "/// List of devices\ntypedef struct _VsxDeviceList{\n" +
                    "    int length;\n" +
                    "    const VsxDevice* devices;\n" +
                "} VsxDeviceList;\n")]
        [return: C99Type("VsxStatusCode")]
        public static int GetDeviceInformation(
            [C99Type("VsxSystemHandle*")] nint vsx,
            [C99Type("VsxDevice**")] nint deviceData)
        {
            // Every export checks the handle first, so a bad handle returns its own status before
            // any argument is looked at.
            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            // deviceData is a pointer to the caller's pointer slot and must not itself be null.
            if (deviceData == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_DEVICE;
            }

            var (result, device, error) = vsxProtocol!.GetDeviceInformation();

            if (result)
            {
                // The strings are copied to unmanaged UTF-8 memory before the empty-slot check.
                // They have to exist before the struct can be written to the caller's slot.
                var outDevice = AllocateDevice(device!);
                // The caller must pass a pointer to a pointer set to null. A non-null target means
                // an earlier device was not released, so the call refuses to overwrite it and
                // returns DEVICE_ALREADY_ALLOCATED.
                if (Marshal.ReadIntPtr(deviceData) == nint.Zero)
                {
                    // The struct is copied into a separate unmanaged block, so the caller gets a
                    // stable address that does not depend on the garbage collector. This block and
                    // the strings inside it are freed only by vsx_ReleaseDevice.
                    var size = Marshal.SizeOf(outDevice);
                    var result1 = Marshal.AllocHGlobal(size);
                    // false means nothing is freed at the target first. The block is newly
                    // allocated and holds no earlier struct.
                    Marshal.StructureToPtr(outDevice, result1, false);
                    // The slot is filled only after the struct is fully written, so the caller
                    // never sees a half-built device.
                    Marshal.WriteIntPtr(deviceData, result1);
                }
                else
                {
                    return (int)VsxStatusCode.DEVICE_ALREADY_ALLOCATED;
                }
                return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
            }
            else
            {
                // The message is kept for later lookup, and the numeric id becomes the status code
                // returned to native code.
                ErrorMessage.last = error!.Message;
                return (int)error.Id;
            }
        }

        /// <summary>
        /// Releases the device
        /// </summary>
        /// <param name="pDevice">Pointer to an internal allocated device object</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_ReleaseDevice")]
        [return: C99Type("VsxStatusCode")]
        public static int ReleaseDevice(
            [C99Type("VsxDevice**")] nint pDevice)
        {
            // A null outer pointer and a null inner pointer return different codes, so the caller
            // can tell which one was wrong.
            if (pDevice == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_DEVICE;
            }

            nint vsxDevice = Marshal.ReadIntPtr(pDevice);
            if (vsxDevice == nint.Zero)
            {
                return (int)VsxStatusCode.PTR_POINTER_DEVICE;
            }

            // The struct is read back first to reach the string pointers it holds. Freeing the
            // outer block first would lose them.
            var device = (VsxDevice)Marshal.PtrToStructure(vsxDevice, typeof(VsxDevice))!;
            FreeDevice(ref device);

            // The outer block is freed after its strings, reversing the order of
            // GetDeviceInformation.
            Marshal.FreeHGlobal(vsxDevice);
            // The caller's slot is reset to null. A second release then returns
            // PTR_POINTER_DEVICE, and vsx_GetDeviceInformation can fill the slot again.
            Marshal.WriteIntPtr(pDevice, nint.Zero);
            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// Frees the strings AllocateDevice copied into the struct; the struct's own block is freed
        /// by the caller.
        /// </summary>
        private static void FreeDevice(ref VsxDevice device)
        {
            Marshal.FreeHGlobal(device.ipAddress);
            Marshal.FreeHGlobal(device.networkMask);
            Marshal.FreeHGlobal(device.gateway);
            Marshal.FreeHGlobal(device.macAddress);
            Marshal.FreeHGlobal(device.firmwareVersion);
            Marshal.FreeHGlobal(device.sensorType);
            Marshal.FreeHGlobal(device.sensorName);
            Marshal.FreeHGlobal(device.comPort);
            Marshal.FreeHGlobal(device.headAddress);
            device = default;
        }


        #region private_helpers
        /// <summary>
        /// Each string field gets its own unmanaged UTF-8 copy that the returned struct owns.
        /// Booleans become 0 or 1 to match the int fields in the C declaration.
        /// </summary>
        private static VsxDevice AllocateDevice(IVsxDeviceInformation? currentDevice)
        {
            return new VsxDevice
            {
                ipAddress = MarshalHelper.StringToHGlobalUTF8(currentDevice!.IpAddress),
                networkMask = MarshalHelper.StringToHGlobalUTF8(currentDevice.NetworkMask),
                gateway = MarshalHelper.StringToHGlobalUTF8(currentDevice.Gateway),
                macAddress = MarshalHelper.StringToHGlobalUTF8(currentDevice.MacAddress),
                firmwareVersion = MarshalHelper.StringToHGlobalUTF8(currentDevice.FirmwareVersion),
                sensorType = MarshalHelper.StringToHGlobalUTF8(currentDevice.SensorType),
                sensorName = MarshalHelper.StringToHGlobalUTF8(currentDevice.SensorName),
                busy = currentDevice.Busy ? 1 : 0,
                deviceVsxVersionMajor = currentDevice.DeviceVsxVersionMajor,
                deviceVsxVersionMinor = currentDevice.DeviceVsxVersionMinor,
                comPort = MarshalHelper.StringToHGlobalUTF8(currentDevice.ComPort),
                baudrate = currentDevice.Baudrate,
                headAddress = MarshalHelper.StringToHGlobalUTF8(currentDevice.Headaddress),
                isLoginNeeded = currentDevice.IsLoginNeeded ? 1 : 0
            };
        }
        #endregion
    }


    /// <summary>
    /// Exports the log methods.
    /// </summary>
    public class VsxExportsLog
    {
        /// <summary>
        /// Reset the log message grabber
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="bufferSize">The number of log messages the queue holds</param>
        /// <param name="typeMask">Filter for message types</param>
        /// <param name="strategy">Behavior when buffer is full</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_ResetLogMessageGrabber")]
        [return: C99Type("VsxStatusCode")]
        public static int ResetLogMessageGrabber(
            [C99Type("VsxSystemHandle*")] nint vsx,
            int bufferSize,
            int typeMask,
            [C99Type("VsxStrategy")] int strategy)
        {
            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            // The raw int from C is checked before the cast, because a C# enum cast accepts any
            // int. For example, passing 99 would otherwise reach the protocol as an undefined
            // Strategy.
            if (!Enum.IsDefined(typeof(Strategy), strategy))
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_BAD_STRATEGY;
            }

            // No result is checked here. The call always reports OK once the handle and strategy
            // are valid.
            vsxProtocol!.ResetLogMessageGrabber(bufferSize, typeMask, (Strategy)strategy);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// Gets the queue size for the log messages
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="result">Queue size for the log messages</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetLogMessageQueueSize")]
        [return: C99Type("VsxStatusCode")]
        public static int GetLogMessageQueueSize(
            [C99Type("VsxSystemHandle*")] nint vsx,
            [C99Type("int32_t*")] nint result)
        {
            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            if (result == nint.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_RESULT;
            }
            // The value is written as a 32-bit int to match the int32_t* declared for C.
            Marshal.WriteInt32(result, vsxProtocol!.LogMessageQueueSize);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// Gets the amount of missing log messages counter
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="result">Amount of missing log messages counter</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetMissingLogMessagesCounter")]
        [return: C99Type("VsxStatusCode")]
        public static int GetMissingLogMessagesCounter(
            [C99Type("VsxSystemHandle*")] nint vsx,
            [C99Type("int32_t*")] nint result)
        {
            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            if (result == nint.Zero)
            {
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_RESULT;
            }
            // The count is copied out once per call, so it is a snapshot taken when the call runs.
            Marshal.WriteInt32(result, vsxProtocol!.MissingLogMessagesCounter);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }
    }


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
            return (int)SetSingleParameterValueData(vsx, settingsVersion,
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
            return (int)SetSingleParameterValueData(vsx, settingsVersion,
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
            return (int)SetSingleParameterValueData(vsx, settingsVersion,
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
            // NumberStyles.Number allows a sign, a decimal point and thousands separators, but not
            // exponents. For example, "1,234.5" parses, while "1e3" returns
            // VSX_WARNING_UNABLE_TO_CONVERT_DATA.
            if (!double.TryParse(valueData, 
                System.Globalization.NumberStyles.Number,  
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


    /// <summary>
    /// Export the parameter methods.
    /// </summary>
    public partial class VsxExportsParameterList
    {
        /// <summary>
        /// Sets a single parameter value while running a capture as string
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="parameter">Parameter set to update</param>
        /// <param name="value">The value to set</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_SetSingleParameterString")]
        [return: C99Type("VsxStatusCode")]
        public static int SetSingleParameterString(
            [C99Type("VsxSystemHandle*")] nint vsx,
            [C99Type("const VsxParameter*")] nint parameter,
            [C99Type("const char*")] nint value)
        {
            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            if (parameter == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_PARAMETER_SET;
            }

            if (value == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_VALUE;
            }

            string valueData = Marshal.PtrToStringUTF8(value)!;
            // The C struct is copied into managed memory. Its string pointers stay owned by the
            // caller and are only read as UTF-8 text.
            VsxParameter parameterStruct = (VsxParameter)Marshal.PtrToStructure(parameter, typeof(VsxParameter))!;

            // set parameter
            var parameterInstance = AllocateParameter(parameterStruct);

            // The string overload hands over the raw text, and the protocol does the conversion to
            // the parameter's type.
            var (result, _, error) = vsxProtocol!.SetSingleParameterValue(parameterInstance, valueData);
            return Helper.ValidateErrorCode(result, error!);
        }

        /// <summary>
        /// Sets a single parameter value while running a capture as double
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="parameter">Parameter set to update</param>
        /// <param name="value">The value to set</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_SetSingleParameterDouble")]
        [return: C99Type("VsxStatusCode")]
        public static int SetSingleParameterDouble(
            [C99Type("VsxSystemHandle*")] nint vsx,
            [C99Type("const VsxParameter*")] nint parameter,
            [C99Type("double")] double value)
        {
            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            if (parameter == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_PARAMETER_SET;
            }

            VsxParameter parameterStruct = (VsxParameter)Marshal.PtrToStructure(parameter, typeof(VsxParameter))!;

            // set parameter
            var parameterInstance = AllocateParameter(parameterStruct);

            // The double is passed to the protocol as it is, with no conversion to text in this
            // layer.
            var (result, _, error) = vsxProtocol!.SetSingleParameterValue(parameterInstance, value);
            return Helper.ValidateErrorCode(result, error!);
        }

        /// <summary>
        /// Sets a single parameter value while running a capture as an int32
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="parameter">Parameter set to update</param>
        /// <param name="value">The value to set</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_SetSingleParameterInt32")]
        [return: C99Type("VsxStatusCode")]
        public static int SetSingleParameterInt32(
            [C99Type("VsxSystemHandle*")] nint vsx,
            [C99Type("const VsxParameter*")] nint parameter,
            [C99Type("int32_t")] int value)
        {
            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            if (parameter == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_PARAMETER_SET;
            }

            VsxParameter parameterStruct = (VsxParameter)Marshal.PtrToStructure(parameter, typeof(VsxParameter))!;

            // set parameter
            var parameterInstance = AllocateParameter(parameterStruct);

            // The int overload keeps its numeric type on the way to the protocol.
            var (result, _, error) = vsxProtocol!.SetSingleParameterValue(parameterInstance, value);
            return Helper.ValidateErrorCode(result, error!);
        }

        /// <summary>
        /// Gets a single parameter value while running a capture
        /// </summary>
        /// <param name="vsx">Handle to the object that connects the sensor</param>
        /// <param name="parameterIn">Input parameter</param>
        /// <param name="parameterOut">Output return parameter</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetSingleParameter")]
        [return: C99Type("VsxStatusCode")]
        public static int GetSingleParameter(
            [C99Type("VsxSystemHandle*")] nint vsx,
            [C99Type("const VsxParameter*")] nint parameterIn,
            [C99Type("const VsxParameter**")] nint parameterOut)
        {
            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            if (parameterIn == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_PARAMETER_IN;
            }

            if (parameterOut == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_PARAMETER_OUT;
            }

            VsxParameter parameterStruct = (VsxParameter)Marshal.PtrToStructure(parameterIn, typeof(VsxParameter))!;

            // set parameter
            var parameterInstance = AllocateParameter(parameterStruct);
            var (result, value, error) = vsxProtocol!.GetSingleParameterValue(parameterInstance);
            // The output slot is checked only after a successful read. A failed read leaves it
            // untouched and returns the error id.
            if (result)
            {
                // As with devices, the output slot must start as null. A filled slot returns
                // PARAMETER_ALREADY_ALLOCATED so the earlier struct is not overwritten.
                if (Marshal.ReadIntPtr(parameterOut) == nint.Zero)
                {
                    // The value read from the sensor is stored on the parameter before it is
                    // converted back. This way the output struct carries the current value, not
                    // the input one.
                    parameterInstance.Value = value;
                    var outParameter = AllocateParameter(parameterInstance);
                    var size = Marshal.SizeOf(outParameter);
                    // The block and its strings are released only by vsx_ReleaseParameter.
                    var newOut = Marshal.AllocHGlobal(size);
                    Marshal.StructureToPtr(outParameter, newOut, false);
                    Marshal.WriteIntPtr(parameterOut, newOut);
                }
                else
                {
                    return (int)VsxStatusCode.PARAMETER_ALREADY_ALLOCATED;
                }
                return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
            }
            else
            {
                ErrorMessage.last = error!.Message;
                return (int)error.Id;
            }
        }


        #region private_helpers
        /// <summary>
        /// This maps the C struct to a managed parameter by value type. Integer kinds take valueInt
        /// widened to Int64, floats take valueDouble, and strings and enums take valueString. Any
        /// other type gets a null value.
        /// </summary>
        private static IParameter AllocateParameter(VsxParameter currentParameter)
        {
            ushort settingsVersion = (ushort)currentParameter.settingsVersion;
            ushort configVersion = (ushort)currentParameter.configVersion;
            string configId = Marshal.PtrToStringUTF8(currentParameter.configId)!;
            string parameterId = Marshal.PtrToStringUTF8(currentParameter.parameterId)!;
            ValueTypes valueType = (ValueTypes)currentParameter.valueType;
            object? myValue;
            switch (valueType)
            {
                case ValueTypes.Boolean:
                    // Any nonzero valueInt counts as true. For example, 5 and -1 both become true.
                    myValue = (currentParameter.valueInt == 0 ? false : true);
                    break;
                case ValueTypes.Int8:
                case ValueTypes.Int:
                case ValueTypes.Long:
                case ValueTypes.Uint:
                case ValueTypes.Ulong:
                    myValue = (Int64)currentParameter.valueInt;
                    break;
                case ValueTypes.Uint8:
                    myValue = (Int64)currentParameter.valueInt;
                    break;
                case ValueTypes.Int16:
                    myValue = (Int64)currentParameter.valueInt;
                    break;
                case ValueTypes.Uint16:
                    myValue = (Int64)currentParameter.valueInt;
                    break;
                case ValueTypes.Float32:
                    myValue = (double)currentParameter.valueDouble;
                    break;
                case ValueTypes.Float64:
                    myValue = (double)currentParameter.valueDouble;
                    break;
                case ValueTypes.String:
                    myValue = (string)Marshal.PtrToStringUTF8(currentParameter.valueString)!;
                    break;
                case ValueTypes.Enum:
                    myValue = (string)Marshal.PtrToStringUTF8(currentParameter.valueString)!;
                    break;
                default:
                    myValue = null;
                    break;
            }

            // Null is never checked here. The result is trusted to be non-null.
            return Parameter.CreateLimitedParameter(settingsVersion, configVersion, configId, parameterId, valueType, myValue)!;
        }

        private static VsxParameter AllocateParameter(IParameter? currentParameter)
        {
            // Fields that do not apply to the type keep these defaults. For example, an Int16
            // parameter has valueDouble as NaN and valueString as null, so C code can tell which
            // field is unused.
            VsxParameter parameter = new()
            {
                valueInt = 0,
                valueString = nint.Zero,
                valueDouble = double.NaN,
                enumItemList = nint.Zero,
                enumItemListLength = 0
            };
            switch (currentParameter!.ValueType)
            {
                case ValueTypes.Boolean:
                    // Booleans become 0 or 1 in valueInt, matching how the reverse mapping reads
                    // any nonzero value as true.
                    parameter.valueInt = Convert.ToBoolean(currentParameter.Value) ? 1 : 0;
                    break;
                case ValueTypes.Int8:
                case ValueTypes.Int16:
                case ValueTypes.Uint8:
                case ValueTypes.Uint16:
                case ValueTypes.Int:
                case ValueTypes.Long:
                case ValueTypes.Uint:
                case ValueTypes.Ulong:
                    // Every integer width up to 16 bits fits in the 32-bit valueInt field; the
                    // driver's Int, Long, Uint and Ulong go there as well.
                    parameter.valueInt = Convert.ToInt32(currentParameter.Value);
                    break;
                case ValueTypes.Float32:
                case ValueTypes.Float64:
                    parameter.valueDouble = Convert.ToDouble(currentParameter.Value);
                    break;
                case ValueTypes.String:
                    parameter.valueString = MarshalHelper.StringToHGlobalUTF8((string)currentParameter.Value);
                    break;
                case ValueTypes.Enum:
                    parameter.valueString = MarshalHelper.StringToHGlobalUTF8((string)currentParameter.Value);
                    (parameter.enumItemList, parameter.enumItemListLength) = AllocateParameterEnumItemList(currentParameter);
                    break;
                default:
                    break;
            }

            parameter.valueType = (int)currentParameter.ValueType;
            // Name and ids are always copied, whatever the value type. The release code therefore
            // has these strings to free in every case.
            parameter.name = MarshalHelper.StringToHGlobalUTF8(currentParameter.Name);
            parameter.parameterId = MarshalHelper.StringToHGlobalUTF8(currentParameter.ParameterId);
            parameter.configId = MarshalHelper.StringToHGlobalUTF8(currentParameter.ConfigId);
            parameter.configVersion = currentParameter.ConfigVersion;
            // The versions are copied back unchanged from the managed parameter.
            parameter.settingsVersion = currentParameter.SettingsVersion;

            return parameter;
        }

        /// <summary>
        /// Copies the parameter's items (id and name) into one unmanaged block of consecutive
        /// VsxParameterEnumItem entries. No items give (IntPtr.Zero, 0).
        /// </summary>
        private static (nint, int) AllocateParameterEnumItemList(IParameter currentParameter)
        {
            var items = currentParameter.Items;
            if (items == null || items.Count == 0)
                return (IntPtr.Zero, 0);

            int itemSize = Marshal.SizeOf<VsxParameterEnumItem>();
            nint enumItemList = Marshal.AllocHGlobal(itemSize * items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                var enumItem = new VsxParameterEnumItem
                {
                    id = MarshalHelper.StringToHGlobalUTF8(items[i].Id),
                    name = MarshalHelper.StringToHGlobalUTF8(items[i].Name)
                };
                Marshal.StructureToPtr(enumItem, enumItemList + i * itemSize, false);
            }
            return (enumItemList, items.Count);
        }
        #endregion


        /// <summary>
        /// Releases the parameter
        /// </summary>
        /// <param name="pParameter">Pointer to an internal allocated parameter object</param>
        [UnmanagedCallersOnly(EntryPoint = "vsx_ReleaseParameter")]
        [return: C99Type("VsxStatusCode")]
        public static int ReleaseParameter(
            [C99Type("const VsxParameter**")] nint pParameter)
        {
            // pParameter is the address of the caller's pointer slot, not the struct itself.
            if (pParameter == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_PARAMETER_SET;
            }

            // An empty slot means there is nothing to free, and it gets its own status code.
            nint vsxParameter = Marshal.ReadIntPtr(pParameter);
            if (vsxParameter == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_PARAMETER;
            }

            // The struct is read back so its owned strings and enum list can be freed before the
            // outer block.
            var parameter = (VsxParameter)Marshal.PtrToStructure(vsxParameter, typeof(VsxParameter))!;
            FreeParameter(ref parameter);

            Marshal.FreeHGlobal(vsxParameter);
            // Resetting the slot to null lets the same pointer be passed to vsx_GetSingleParameter
            // again. A repeat release then returns NULL_POINTER_PARAMETER.
            Marshal.WriteIntPtr(pParameter, nint.Zero);
            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// Frees what AllocateParameter(IParameter) copied into the struct: its strings and the enum
        /// item list with the strings of every item. The struct's own block is freed by the caller.
        /// </summary>
        private static void FreeParameter(ref VsxParameter parameter)
        {
            Marshal.FreeHGlobal(parameter.valueString);
            Marshal.FreeHGlobal(parameter.name);
            Marshal.FreeHGlobal(parameter.parameterId);
            Marshal.FreeHGlobal(parameter.configId);

            if (parameter.enumItemList != IntPtr.Zero)
            {
                int itemSize = Marshal.SizeOf<VsxParameterEnumItem>();
                for (int i = 0; i < parameter.enumItemListLength; i++)
                {
                    var enumItem = Marshal.PtrToStructure<VsxParameterEnumItem>(parameter.enumItemList + i * itemSize);
                    Marshal.FreeHGlobal(enumItem.id);
                    Marshal.FreeHGlobal(enumItem.name);
                }
                Marshal.FreeHGlobal(parameter.enumItemList);
            }
            parameter = default;
        }
    }
}
