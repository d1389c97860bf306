/*
 * Exports C entry points that let native callers set and read single parameters described by a
 * VsxParameter struct, converting between that struct and the driver's IParameter. Every export
 * except ReleaseParameter first resolves the handle with Helper.GetVsxProtocol, then checks its
 * pointer arguments, copies the caller's struct with Marshal.PtrToStructure and builds a limited
 * parameter from it. GetSingleParameter hands a newly allocated struct, with its own unmanaged
 * strings and enum item list, back through a double pointer. The caller must later pass that same
 * double pointer to vsx_ReleaseParameter, which frees the inner blocks, then the struct, and
 * clears the caller's pointer.
 */
using DNNE;
using System.Runtime.InteropServices;
using System;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Wrapper
{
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
            // The handle is resolved before the pointer checks, so a bad handle is what gets
            // reported even when parameter or value is also null.
            var (vsxError, vsxProtocol) = Helper.GetVsxProtocol(vsx);

            if (vsxError != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)vsxError;
            }

            if (parameter == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_PARAMETER_SET;
            }

            // Only the string variant takes a value pointer; the double and int32 variants receive
            // the value directly and need no check.
            if (value == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_VALUE;
            }

            string valueData = Marshal.PtrToStringUTF8(value)!;
            // The struct is copied out of caller memory; its string pointers stay owned by the
            // caller and are only read into managed strings by AllocateParameter, so nothing here
            // is freed.
            VsxParameter parameterStruct = (VsxParameter)Marshal.PtrToStructure(parameter, typeof(VsxParameter))!;

            // set parameter
            var parameterInstance = AllocateParameter(parameterStruct);

            // The middle element of the driver's tuple is discarded; result and error go to
            // Helper.ValidateErrorCode, which yields the status code returned to the caller.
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

            // The double reaches the driver's double overload as is, without being formatted as
            // text as in the string variant.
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

            // The int reaches the driver's int overload directly.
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

            // Both pointers are checked before anything is read, so a null output slot is rejected
            // without contacting the device.
            if (parameterOut == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_PARAMETER_OUT;
            }

            // Only the identifying fields and type of parameterIn matter for the read; its value
            // fields are still converted by AllocateParameter.
            VsxParameter parameterStruct = (VsxParameter)Marshal.PtrToStructure(parameterIn, typeof(VsxParameter))!;

            // set parameter
            var parameterInstance = AllocateParameter(parameterStruct);
            var (result, value, error) = vsxProtocol!.GetSingleParameterValue(parameterInstance);
            if (result)
            {
                // The caller's slot must hold null. A non-null pointer is taken as a
                // still-allocated result and rejected with PARAMETER_ALREADY_ALLOCATED, so it is
                // not overwritten; the device read has already happened by then.
                if (Marshal.ReadIntPtr(parameterOut) == nint.Zero)
                {
                    // The value read from the device is stored in the instance so the outgoing
                    // struct carries it, not the caller's input value.
                    parameterInstance.Value = value;
                    // Passing an IParameter selects the overload that builds a VsxParameter with
                    // freshly allocated unmanaged strings.
                    var outParameter = AllocateParameter(parameterInstance);
                    var size = Marshal.SizeOf(outParameter);
                    var newOut = Marshal.AllocHGlobal(size);
                    // fDeleteOld is false because newOut is fresh memory from AllocHGlobal with no
                    // old contents to release.
                    Marshal.StructureToPtr(outParameter, newOut, false);
                    // The new block is published through the caller's pointer; from here the
                    // caller owns it and must release it with vsx_ReleaseParameter.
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
                // The message is kept in ErrorMessage.last and the driver's error Id is returned
                // as the status code.
                ErrorMessage.last = error!.Message;
                return (int)error.Id;
            }
        }


        #region private_helpers
        /// <summary>
        /// Builds a driver parameter from the caller's struct; the declared valueType decides which
        /// value field is read. Every integer type is widened to Int64, Float32 and Float64 take
        /// valueDouble, String and Enum take valueString, and an unlisted type gives a null value.
        /// </summary>
        private static IParameter AllocateParameter(VsxParameter currentParameter)
        {
            // The versions are narrowed to ushort; in an unchecked context a value such as 65537
            // keeps only its low 16 bits and becomes 1.
            ushort settingsVersion = (ushort)currentParameter.settingsVersion;
            ushort configVersion = (ushort)currentParameter.configVersion;
            string configId = Marshal.PtrToStringUTF8(currentParameter.configId)!;
            string parameterId = Marshal.PtrToStringUTF8(currentParameter.parameterId)!;
            // The int is cast without a range check; a value outside the listed cases falls to
            // default and gives a null value.
            ValueTypes valueType = (ValueTypes)currentParameter.valueType;
            object? myValue;
            switch (valueType)
            {
                case ValueTypes.Boolean:
                    // Any nonzero valueInt counts as true, so -1 and 5 both give true.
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
                    myValue = currentParameter.valueDouble;
                    break;
                case ValueTypes.Float64:
                    myValue = currentParameter.valueDouble;
                    break;
                case ValueTypes.String:
                    myValue = Marshal.PtrToStringUTF8(currentParameter.valueString)!;
                    break;
                case ValueTypes.Enum:
                    myValue = Marshal.PtrToStringUTF8(currentParameter.valueString)!;
                    break;
                default:
                    myValue = null;
                    break;
            }

            // The result of CreateLimitedParameter is returned with the null-forgiving operator,
            // so a null result is not caught here.
            return Parameter.CreateLimitedParameter(settingsVersion, configVersion, configId, parameterId, valueType, myValue)!;
        }

        /// <summary>
        /// Converts a driver parameter into a struct for native callers. Every string it sets, and
        /// the enum item list, is a new unmanaged allocation that FreeParameter must later release.
        /// Fields not used by the value type keep their defaults: valueInt 0, valueDouble NaN, null
        /// pointers.
        /// </summary>
        private static VsxParameter AllocateParameter(IParameter? currentParameter)
        {
            VsxParameter parameter = new()
            {
                valueInt = 0,
                valueString = nint.Zero,
                valueDouble = double.NaN,
                enumItemList = nint.Zero,
                enumItemListLength = 0
            };
            // The value type picks which single value field gets filled; the others keep the
            // defaults set above.
            switch (currentParameter!.ValueType)
            {
                case ValueTypes.Boolean:
                    // Convert.ToBoolean maps the stored value, so true gives 1 and false gives 0.
                    parameter.valueInt = Convert.ToBoolean(currentParameter.Value) ? 1 : 0;
                    break;
                // Convert.ToInt32 throws OverflowException for a value outside the int range, for
                // example a Ulong of 3000000000.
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
                    // A new unmanaged UTF-8 copy is made, owned by the returned struct.
                    parameter.valueString = MarshalHelper.StringToHGlobalUTF8((string)currentParameter.Value);
                    break;
                case ValueTypes.Enum:
                    // An enum carries both its current value as a string and the full list of its
                    // items.
                    parameter.valueString = MarshalHelper.StringToHGlobalUTF8((string)currentParameter.Value);
                    (parameter.enumItemList, parameter.enumItemListLength) = AllocateParameterEnumItemList(currentParameter);
                    break;
                default:
                    break;
            }

            parameter.valueType = (int)currentParameter.ValueType;
            // The name is set only in this direction; AllocateParameter(VsxParameter) never reads
            // it.
            parameter.name = MarshalHelper.StringToHGlobalUTF8(currentParameter.Name);
            parameter.parameterId = MarshalHelper.StringToHGlobalUTF8(currentParameter.ParameterId);
            parameter.configId = MarshalHelper.StringToHGlobalUTF8(currentParameter.ConfigId);
            parameter.configVersion = currentParameter.ConfigVersion;
            parameter.settingsVersion = currentParameter.SettingsVersion;

            return parameter;
        }

        /// <summary>
        /// Copies the parameter's items (id and name) into one unmanaged block of consecutive
        /// VsxParameterEnumItem entries. No items give (IntPtr.Zero, 0).
        /// </summary>
        private static (nint, int) AllocateParameterEnumItemList(IParameter currentParameter)
        {
            // A null or empty item list allocates nothing and reports length 0.
            var items = currentParameter.Items;
            if (items == null || items.Count == 0)
                return (IntPtr.Zero, 0);

            int itemSize = Marshal.SizeOf<VsxParameterEnumItem>();
            // One contiguous block holds every item; with a 16-byte item, 3 items take 48 bytes
            // and item 2 starts at offset 32.
            nint enumItemList = Marshal.AllocHGlobal(itemSize * items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                var enumItem = new VsxParameterEnumItem
                {
                    id = MarshalHelper.StringToHGlobalUTF8(items[i].Id),
                    name = MarshalHelper.StringToHGlobalUTF8(items[i].Name)
                };
                // fDeleteOld is false because the block is newly allocated and holds no previous
                // strings to free.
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
            // Release takes no handle, so it works without a live connection.
            if (pParameter == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_PARAMETER_SET;
            }

            // The caller's slot holds the pointer that GetSingleParameter wrote there.
            nint vsxParameter = Marshal.ReadIntPtr(pParameter);
            if (vsxParameter == nint.Zero)
            {
                return (int)VsxStatusCode.NULL_POINTER_PARAMETER;
            }

            // The struct is copied out first so its inner pointers can be freed before the
            // struct's own block.
            var parameter = (VsxParameter)Marshal.PtrToStructure(vsxParameter, typeof(VsxParameter))!;
            FreeParameter(ref parameter);

            // The struct block is freed only after FreeParameter has used the pointers read from
            // it.
            Marshal.FreeHGlobal(vsxParameter);
            // Clearing the caller's pointer makes a second release return NULL_POINTER_PARAMETER
            // and lets the slot be passed to GetSingleParameter again.
            Marshal.WriteIntPtr(pParameter, nint.Zero);
            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// Frees what AllocateParameter(IParameter) copied into the struct: its strings and the enum
        /// item list with the strings of every item. The struct's own block is freed by the caller.
        /// </summary>
        private static void FreeParameter(ref VsxParameter parameter)
        {
            // FreeHGlobal does nothing for a zero pointer, so fields left at zero for non-string
            // types need no check.
            Marshal.FreeHGlobal(parameter.valueString);
            Marshal.FreeHGlobal(parameter.name);
            Marshal.FreeHGlobal(parameter.parameterId);
            Marshal.FreeHGlobal(parameter.configId);

            // The stored length drives the loop, so it must match the count written by
            // AllocateParameterEnumItemList.
            if (parameter.enumItemList != IntPtr.Zero)
            {
                int itemSize = Marshal.SizeOf<VsxParameterEnumItem>();
                for (int i = 0; i < parameter.enumItemListLength; i++)
                {
                    // Each item is read back to reach its two string pointers before the list
                    // block itself is freed.
                    var enumItem = Marshal.PtrToStructure<VsxParameterEnumItem>(parameter.enumItemList + i * itemSize);
                    Marshal.FreeHGlobal(enumItem.id);
                    Marshal.FreeHGlobal(enumItem.name);
                }
                Marshal.FreeHGlobal(parameter.enumItemList);
            }
            // This resets only the copy passed by reference; the unmanaged memory is already
            // released.
            parameter = default;
        }
    }
}
