/*
 * Exports two native entry points that pass device information to unmanaged callers and take it
 * back. vsx_GetDeviceInformation resolves the handle to a protocol object and asks it for the
 * device. It converts each string with MarshalHelper.StringToHGlobalUTF8, then writes a newly
 * allocated VsxDevice block into the caller's pointer slot. vsx_ReleaseDevice reads that slot,
 * frees the strings and then the block, and sets the slot to null. The slot must be null before
 * the first call, and the second call resets it, so the two work as a pair. Errors return as
 * VsxStatusCode values, and protocol failures also store their message in ErrorMessage.last.
 */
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
            // The handle is resolved first; any status other than success is returned unchanged
            // before deviceData is examined.
            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            // deviceData is the address of the caller's VsxDevice* variable, not the struct
            // itself, so it has to be non-null.
            if (deviceData == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_DEVICE;
            }

            var (result, device, error) = vsxProtocol!.GetDeviceInformation();

            if (result)
            {
                var outDevice = AllocateDevice(device!);
                // The slot must hold null; a non-null value counts as a device the caller still
                // owns, and the call returns DEVICE_ALREADY_ALLOCATED instead of writing over it.
                if (Marshal.ReadIntPtr(deviceData) == nint.Zero)
                {
                    // The block is sized from the managed VsxDevice layout. StructureToPtr with
                    // false copies the fields without first freeing anything at the target,
                    // because new memory holds no earlier struct.
                    var size = Marshal.SizeOf(outDevice);
                    var result1 = Marshal.AllocHGlobal(size);
                    Marshal.StructureToPtr(outDevice, result1, false);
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
                // The message is kept for a later error query, and the error Id becomes the
                // returned status.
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
            // Two levels are checked. A null slot address gives NULL_POINTER_DEVICE, and a slot
            // that holds null gives PTR_POINTER_DEVICE, so a second release of the same slot
            // returns the latter.
            if (pDevice == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_DEVICE;
            }

            nint vsxDevice = Marshal.ReadIntPtr(pDevice);
            if (vsxDevice == nint.Zero)
            {
                return (int)VsxStatusCode.PTR_POINTER_DEVICE;
            }

            // The struct is read back so its string pointers can be freed before the block that
            // contains them.
            var device = (VsxDevice)Marshal.PtrToStructure(vsxDevice, typeof(VsxDevice))!;
            FreeDevice(ref device);

            Marshal.FreeHGlobal(vsxDevice);
            // Clearing the slot lets the same variable be passed to vsx_GetDeviceInformation
            // again.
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
            // This resets only the managed copy; the unmanaged block keeps the old pointers until
            // the caller frees it.
            device = default;
        }


        #region private_helpers
        private static VsxDevice AllocateDevice(IVsxDeviceInformation? currentDevice)
        {
            // Booleans become 1 or 0 to match the int fields of the C struct. The nine string
            // fields set here are the same nine that FreeDevice passes to Marshal.FreeHGlobal.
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
}
