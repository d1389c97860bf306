#pragma warning disable IDE1006 // Wrong capitalization for external functions/structs

using LORVINOR.VsxProtocolDriver.Types;
using System.Runtime.InteropServices;

namespace LORVINOR.VsxProtocolDriver.Wrapper
{
    public partial class VsxExports
    {
        /// <summary>
        /// Shared body of vsx_TestSystem and vsx_TestSystemEx. On success *outputValue receives the
        /// device's output value as a string the caller releases with vsx_ReleaseString, and
        /// *status the device's status.
        /// </summary>
        private static int TestSystemCommon(nint vsx, nint command, nint inputValue, nint outputValue, nint status, int timeout_ms)
        {
            (var vsxStatus, var sensor) = Helper.GetVsxProtocol(vsx);
            if (vsxStatus != VsxStatusCode.VSX_STATUS_SUCCESS)
                return (int)vsxStatus;

            // check input
            if (command == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_COMMAND;
            if (outputValue == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_STRING_DOUBLE_POINTER;
            if (status == IntPtr.Zero)
                return (int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_RESULT;

            // to string, the input value is optional
            string commandString = Marshal.PtrToStringUTF8(command);
            string inputValueString = inputValue == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(inputValue);

            // call method
            (var ok, _, var responseValue, var state, var result) = sensor.SendTestSystemCommand(commandString, inputValueString, timeout_ms);
            if (!ok)
                return Helper.ValidateErrorCode(ok, result);

            // The status is parsed before anything is allocated, so a failure leaves nothing to free.
            if (!int.TryParse(state, out var stateValue))
                return (int)VsxStatusCode.VSX_WARNING_UNABLE_TO_CONVERT_DATA;

            Marshal.WriteIntPtr(outputValue, MarshalHelper.StringToHGlobalUTF8(responseValue));
            Marshal.WriteInt32(status, stateValue);
            return Helper.ValidateErrorCode(ok, result);
        }
    }

    public partial class VsxExportsDevice
    {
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
    }

    public partial class VsxExportsParameterList
    {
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
