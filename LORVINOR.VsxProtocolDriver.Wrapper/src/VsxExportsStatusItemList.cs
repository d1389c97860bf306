/*
 * C-callable exports that read device status items from the sensor behind a system handle and copy
 * them into unmanaged VsxStatusItemList memory with UTF-8 strings. vsx_GetAllDeviceStatusData
 * hands its list to the caller, who returns it through vsx_ReleaseStatusItemList. Both paths share
 * AllocateFromStatusItemList and FreeStatusItemList. For pushed updates,
 * RegisterOnDeviceStatusReceived wraps a native function pointer in a per-handle helper kept in a
 * static table. On each event the helper builds a list, calls the native function and frees the
 * list after that function returns. Subscribe and Unsubscribe only forward to the driver and map
 * its error to a status code.
 */
#pragma warning disable SYSLIB1054
#pragma warning disable IDE1006 // Wrong capitalization for external functions/structs

using DNNE;
using System.Runtime.InteropServices;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.Wrapper
{
    public partial class VsxExportsStatusItemList
    {
        /// <summary>
        /// The C declarations below go into the generated header, so their field order must match
        /// the VsxStatusItem and VsxStatusItemList structs. *statusItemListData must be null on
        /// entry; on success it receives a new list owned by the caller until it is released.
        /// </summary>
        [UnmanagedCallersOnly(EntryPoint = "vsx_GetAllDeviceStatusData")]
        [C99DeclCode(@"
/// Value types of status item
typedef enum _vsxStatusItemValueType {
    VSX_STATUS_ITEM_VALUE_TYPE_BOOL = 0,       ///< Result in 'valueInt'
    VSX_STATUS_ITEM_VALUE_TYPE_INT = 1,        ///< Result in 'valueInt'
    VSX_STATUS_ITEM_VALUE_TYPE_LONG = 2,       ///< Result in 'valueInt'
    VSX_STATUS_ITEM_VALUE_TYPE_UINT = 3,       ///< Result in 'valueInt'
    VSX_STATUS_ITEM_VALUE_TYPE_INT16 = 4,      ///< Result in 'valueInt'
    VSX_STATUS_ITEM_VALUE_TYPE_FLOAT = 5,      ///< Result in 'valueDouble'
    VSX_STATUS_ITEM_VALUE_TYPE_DOUBLE = 6,     ///< Result in 'valueDouble'
    VSX_STATUS_ITEM_VALUE_TYPE_STRING = 7,     ///< Result in 'valueString'
    VSX_STATUS_ITEM_VALUE_TYPE_HEXSTRING = 8,  ///< Result in 'valueString'
    VSX_STATUS_ITEM_VALUE_TYPE_BASE64 = 9,     ///< Result in 'valueString'
    VSX_STATUS_ITEM_VALUE_TYPE_ENUM = 10,      ///< Result in 'valueString'
    VSX_STATUS_ITEM_VALUE_TYPE_IP = 11,        ///< Result in 'valueString'
    VSX_STATUS_ITEM_VALUE_TYPE_RECTANGLE = 12, ///< Result in 'valueString'
    VSX_STATUS_ITEM_VALUE_TYPE_QUAD = 13,      ///< Result in 'valueString'
    VSX_STATUS_ITEM_VALUE_TYPE_POINT = 14,     ///< Result in 'valueString'
    VSX_STATUS_ITEM_VALUE_TYPE_UNKNOWN = 15
} VsxStatusItemValueType;

/// Scope of device status
typedef enum _vsxDeviceStatusScope {
    VSX_DEVICE_STATUS_SCOPE_FULL = 0,
    VSX_DEVICE_STATUS_SCOPE_MULTI = 1
} VsxDeviceStatusScope;

/// Declaration of status item
typedef struct _VsxStatusItem{
    const char* valueString;
    int valueInt;
    double valueDouble;
    VsxStatusItemValueType valueType;
    const char* name;
    const char* statusItemId;
    const char* configurationClass;
    int configVersion;
    int settingsVersion;
    LOCAL_UINT64_T time;
    LOCAL_UINT64_T sensorTime;
} VsxStatusItem;

/// List of status items
typedef struct _VsxStatusItemList{
    int length;
    const VsxStatusItem* statusItems;
} VsxStatusItemList;
")]
        [return: C99Type("VsxStatusCode")]
        public static int GetAllDeviceStatusData([C99Type("VsxSystemHandle*")] IntPtr vsx, [C99Type("VsxStatusItemList**")] IntPtr statusItemListData)
        {
            bool success;
            VsxStatusCode validateResult;
            IVsxProtocolDriverSync sensor;
            (validateResult, sensor) = Helper.GetVsxProtocol(vsx);
            // Handle problems are reported before the output pointer is looked at.
            if (validateResult != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)validateResult;
            }

            // A null address for the output slot gets its own code before the driver is queried.
            if (statusItemListData == IntPtr.Zero)
            {
                return -32842;
            }

            System.Collections.Generic.List<Types.IStatusItem> statusItems;
            Types.IError error;
            (success, statusItems, error) = sensor.GetAllDeviceStatusData();


            // The driver is queried before the slot is checked, so a non-empty slot still costs a
            // device round trip.
            if (success)
            {
                var _statudItemListData = Marshal.ReadIntPtr(statusItemListData);
                // Refusing a non-null slot keeps an unreleased list from an earlier call from
                // being overwritten.
                if (_statudItemListData == IntPtr.Zero)
                {
                    var allocatedPtr = AllocateFromStatusItemList(statusItems);
                    Marshal.WriteIntPtr(statusItemListData, allocatedPtr);
                    return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
                }
                else
                {
                    return (int)VsxStatusCode.VSX_ERROR_NOT_EMPTY;
                }
            }
            else
            {
                // On failure, the driver's message is kept in ErrorMessage.last and its error id
                // becomes the returned status code.
                ErrorMessage.last = error.Message;
                return (int)error.Id;
            }
        }

        /// <summary>
        /// Builds a native VsxStatusItemList: one block for the list struct and one for the
        /// consecutive VsxStatusItem entries, each filled by AllocateStatusItem. FreeStatusItemList
        /// releases all of it.
        /// </summary>
        private static IntPtr AllocateFromStatusItemList(List<Types.IStatusItem> statusItems)
        {
            // The size comes from the marshalled layout, padding included, so item i sits at base
            // + i * itemSize; with 3 items, the block spans 3 * itemSize bytes.
            int itemSize = Marshal.SizeOf<VsxStatusItem>();
            var statusItemList = new VsxStatusItemList { length = statusItems.Count, statusItems = IntPtr.Zero };
            // For an empty list, no item block is allocated and statusItems stays IntPtr.Zero,
            // which FreeStatusItemList passes to FreeHGlobal harmlessly.
            if (statusItems.Count > 0)
            {
                statusItemList.statusItems = Marshal.AllocHGlobal(itemSize * statusItems.Count);
                for (int i = 0; i < statusItems.Count; i++)
                {
                    // fDeleteOld is false because the block comes straight from AllocHGlobal and
                    // holds no earlier structure to release.
                    Marshal.StructureToPtr(AllocateStatusItem(statusItems[i]), statusItemList.statusItems + i * itemSize, false);
                }
            }

            // The list struct gets its own block; callers see only this pointer.
            IntPtr listPtr = Marshal.AllocHGlobal(Marshal.SizeOf<VsxStatusItemList>());
            Marshal.StructureToPtr(statusItemList, listPtr, false);
            return listPtr;
        }

        /// <summary>
        /// Returns the struct by value, but its string fields point to new HGlobal memory that the
        /// enclosing list owns from then on.
        /// </summary>
        private static VsxStatusItem AllocateStatusItem(Types.IStatusItem currentStatusItem)
        {
            var csVsxStatusItem = new VsxStatusItem();
            // Fields that don't apply to the item's type keep these defaults: valueInt 0,
            // valueString null and valueDouble NaN. Types without a case below, such as HEXSTRING
            // or IP, keep all three defaults.
            csVsxStatusItem.valueInt = 0;                       
            csVsxStatusItem.valueString = IntPtr.Zero;          
            csVsxStatusItem.valueDouble = double.NaN;

            // Each cast first unboxes Value as the type the driver stores: long for every integer
            // kind, double for FLOAT and DOUBLE.
            switch (currentStatusItem.ValueType) {                                 
                case ValueTypes.BOOL:
                    {
                        // true becomes 1 and false becomes 0.
                        csVsxStatusItem.valueInt = (bool)currentStatusItem.Value ? 1 : 0;
                        break;
                    }
                case ValueTypes.INT:
                    {
                        csVsxStatusItem.valueInt = (int)(long)currentStatusItem.Value;
                        break;
                    }
                case ValueTypes.INT16:
                    {
                        // Narrowing to short and widening back to int keeps the sign, so a stored
                        // -1 arrives as -1.
                        csVsxStatusItem.valueInt = (short)(long)currentStatusItem.Value;
                        break;
                    }
                case ValueTypes.LONG:
                    {
                        // valueInt is 32-bit, so LONG values are narrowed the same way as INT.
                        csVsxStatusItem.valueInt = (int)(long)currentStatusItem.Value;
                        break;
                    }
                case ValueTypes.UINT:
                    {
                        // Going through uint keeps the bit pattern. In an unchecked context,
                        // 4294967295 is stored as -1 and a reader casting back to uint gets
                        // 4294967295.
                        csVsxStatusItem.valueInt = (int)(uint)(long)currentStatusItem.Value;
                        break;
                    }
                case ValueTypes.DOUBLE:
                    {
                        csVsxStatusItem.valueDouble = (double)currentStatusItem.Value;
                        break;
                    }
                case ValueTypes.FLOAT:
                    {
                        csVsxStatusItem.valueDouble = (double)currentStatusItem.Value;
                        break;
                    }
                case ValueTypes.STRING:
                case ValueTypes.ENUM:
                    {
                        // Only STRING and ENUM copy their value into native UTF-8; that copy is
                        // freed per item in FreeStatusItemList.
                        csVsxStatusItem.valueString = MarshalHelper.StringToHGlobalUTF8((string)currentStatusItem.Value);
                        break;
                    }
            }                                                                 
            // The enum is passed through as its number, so the C VsxStatusItemValueType values
            // must equal those of ValueTypes.
            csVsxStatusItem.valueType = (int)currentStatusItem.ValueType;       
            // Each of these three strings is a separate allocation, freed one by one in
            // FreeStatusItemList.
            csVsxStatusItem.name = MarshalHelper.StringToHGlobalUTF8(currentStatusItem.Name);
            csVsxStatusItem.configurationClass = MarshalHelper.StringToHGlobalUTF8(currentStatusItem.ConfigurationClass);
            csVsxStatusItem.statusItemId = MarshalHelper.StringToHGlobalUTF8(currentStatusItem.StatusItemId);
            csVsxStatusItem.configVersion = currentStatusItem.ConfigVersion;
            csVsxStatusItem.settingsVersion = currentStatusItem.SettingsVersion;
            csVsxStatusItem.sensorTime = currentStatusItem.SensorTime;
            csVsxStatusItem.time = currentStatusItem.Time;

            return csVsxStatusItem;
        }

        /// <summary>
        /// Takes the address of the caller's list pointer so it can clear it after freeing. A
        /// second release then finds null and returns VSX_ERROR_INVALID_ARGUMENT instead of freeing
        /// the list twice.
        /// </summary>
        [UnmanagedCallersOnly(EntryPoint = "vsx_ReleaseStatusItemList")]
        [return: C99Type("VsxStatusCode")]
        public static int ReleaseStatusItemList([C99Type("VsxStatusItemList**")] IntPtr pStatusItemList)
        {
            // Uses the same code as a null output slot in vsx_GetAllDeviceStatusData.
            if (pStatusItemList == IntPtr.Zero)
            {
                return -32842;
            }

            var pStatusItemListData = Marshal.ReadIntPtr(pStatusItemList);

            if (pStatusItemListData == IntPtr.Zero)
            {
                return (int)VsxStatusCode.VSX_ERROR_INVALID_ARGUMENT;
            }


            // Only lists from vsx_GetAllDeviceStatusData belong here. Lists handed to the callback
            // are freed by the helper once the callback returns.
            FreeStatusItemList(pStatusItemListData);

            Marshal.WriteIntPtr(pStatusItemList, IntPtr.Zero);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        /// <summary>
        /// Frees a list built by AllocateFromStatusItemList: the strings of every item, the item
        /// block and the list struct.
        /// </summary>
        private static void FreeStatusItemList(IntPtr pStatusItemList)
        {
            // The struct is copied into managed memory first, so the list block can be freed last
            // without losing length or statusItems.
            var statusItemList = Marshal.PtrToStructure<VsxStatusItemList>(pStatusItemList);
            int itemSize = Marshal.SizeOf<VsxStatusItem>();
            for (int i = 0; i < statusItemList.length; i++)
            {
                var statusItem = Marshal.PtrToStructure<VsxStatusItem>(statusItemList.statusItems + i * itemSize);
                // valueString is IntPtr.Zero for non-string types, and FreeHGlobal ignores a zero
                // pointer.
                Marshal.FreeHGlobal(statusItem.valueString);
                Marshal.FreeHGlobal(statusItem.name);
                Marshal.FreeHGlobal(statusItem.statusItemId);
                Marshal.FreeHGlobal(statusItem.configurationClass);
            }
            // The item block is freed after its entries' strings; it is IntPtr.Zero for an empty
            // list.
            Marshal.FreeHGlobal(statusItemList.statusItems);
            Marshal.FreeHGlobal(pStatusItemList);
        }

        /// <summary>
        /// The function pointer must stay callable until it is deregistered, because the wrapper
        /// keeps calling it for every status event on this handle.
        /// </summary>
        [C99DeclCode("\n/// Definition of callback function\ntypedef void (*vsx_OnDeviceStatusReceived) (int handle, VsxDeviceStatusScope deviceStatusScope, const VsxStatusItemList* statusItemListData);\n")]
        [UnmanagedCallersOnly(EntryPoint = "vsx_RegisterOnDeviceStatusReceived")]
        [return: C99Type("VsxStatusCode")]
        public static int RegisterOnDeviceStatusReceived([C99Type("VsxSystemHandle*")] IntPtr vsx, [C99Type("vsx_OnDeviceStatusReceived")] IntPtr fptr)
        {
            VsxStatusCode validateResult;
            IVsxProtocolDriverSync sensor;
            (validateResult, sensor) = Helper.GetVsxProtocol(vsx);
            if (validateResult != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)validateResult;
            }

            // A null function pointer is rejected after the handle check, so a bad handle wins
            // over a missing callback.
            if (fptr == IntPtr.Zero)
            {
                return -32847;
            }

            // The int handle inside VsxSystemHandle keys the callback table, so one callback is
            // held per system handle.
            var handle = Marshal.PtrToStructure<VsxSystemHandle>(vsx);

            // Registering again for the same handle first takes the earlier delegate off the event,
            // then replaces the table entry.
            sensor.OnDeviceStatusReceived -= CallbackHelperDeviceStatus.Deregister(handle.handle);
            // Register stores a new helper under the handle, overwriting any entry, and returns
            // the delegate that is added to the event.
            sensor.OnDeviceStatusReceived += CallbackHelperDeviceStatus.Register(handle.handle,fptr);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        [UnmanagedCallersOnly(EntryPoint = "vsx_DeregisterOnDeviceStatusReceived")]
        [return: C99Type("VsxStatusCode")]
        public static int DeregisterOnDeviceStatusReceived([C99Type("VsxSystemHandle*")] IntPtr vsx)
        {
            VsxStatusCode validateResult;
            IVsxProtocolDriverSync sensor;
            (validateResult, sensor) = Helper.GetVsxProtocol(vsx);
            if (validateResult != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)validateResult;
            }

            // Uses the same key as registration, so the helper found here is the one added by
            // RegisterOnDeviceStatusReceived.
            var handle = Marshal.PtrToStructure<VsxSystemHandle>(vsx);

            // Deregister returns null when nothing was registered for this handle.
            sensor.OnDeviceStatusReceived -= CallbackHelperDeviceStatus.Deregister(handle.handle);

            return (int)VsxStatusCode.VSX_STATUS_SUCCESS;
        }

        [UnmanagedCallersOnly(EntryPoint = "vsx_SubscribeToDeviceStatusData")]
        [return: C99Type("VsxStatusCode")]
        public static int SubscribeToDeviceStatusData([C99Type("VsxSystemHandle*")] IntPtr vsx)
        {
            bool success;
            VsxStatusCode validateResult;
            IVsxProtocolDriverSync sensor;
            (validateResult, sensor) = Helper.GetVsxProtocol(vsx);
            if (validateResult != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)validateResult;
            }

            Types.IError error;
            (success, error) = sensor.SubscribeToDeviceStatusData();

            // ValidateErrorCode turns the driver's success flag and error into the returned status
            // code.
            return Helper.ValidateErrorCode(success, error);
        }

        [UnmanagedCallersOnly(EntryPoint = "vsx_UnsubscribeToDeviceStatusData")]
        [return: C99Type("VsxStatusCode")]
        public static int UnsubscribeToDeviceStatusData([C99Type("VsxSystemHandle*")] IntPtr vsx)
        {
            bool success;
            VsxStatusCode validateResult;
            IVsxProtocolDriverSync sensor;
            (validateResult, sensor) = Helper.GetVsxProtocol(vsx);
            if (validateResult != VsxStatusCode.VSX_STATUS_SUCCESS)
            {
                return (int)validateResult;
            }

            Types.IError error;
            (success, error) = sensor.UnsubscribeToDeviceStatusData();

            return Helper.ValidateErrorCode(success, error);
        }

        /// <summary>
        /// Binds one native callback to one system handle and turns driver events into native calls
        /// with a marshalled list.
        /// </summary>
        private class CallbackHelperDeviceStatus
        {
            private delegate int OnDeviceStatusReceived(int handle, int deviceStatusScope, IntPtr statusItems);
            /// <summary>
            /// The static table keeps each helper, and so its delegate, reachable while registered;
            /// entries are keyed by the system handle.
            /// </summary>
            private static IDictionary<int, CallbackHelperDeviceStatus> callbackHelpers = new Dictionary<int, CallbackHelperDeviceStatus>();

            private OnDeviceStatusReceived mFptrOnDeviceStatusReceived;
            private int mHandle;

            /// <summary>
            /// The marshalled list is freed as soon as the native function returns, so that
            /// function must copy anything it wants to keep.
            /// </summary>
            private void OnDeviceStatusReceivedImplentation(Types.DeviceStatusScope deviceStatusScope, List<Types.IStatusItem> statusItems)
            {
                var statusItemsMarshaled = AllocateFromStatusItemList(statusItems);
                mFptrOnDeviceStatusReceived(mHandle, (int)deviceStatusScope, statusItemsMarshaled);
                FreeStatusItemList(statusItemsMarshaled);
            }

            /// <summary>
            /// A new helper replaces any earlier entry for the handle, so only the latest function
            /// pointer stays in the table.
            /// </summary>
            public static Action<Types.DeviceStatusScope, List<Types.IStatusItem>> Register(int vsx_handle, IntPtr fptr)
            {
                var helper = new CallbackHelperDeviceStatus();
                helper.mFptrOnDeviceStatusReceived = Marshal.GetDelegateForFunctionPointer<OnDeviceStatusReceived>(fptr);
                helper.mHandle = vsx_handle;
                callbackHelpers[vsx_handle] = helper;
                return helper.OnDeviceStatusReceivedImplentation;
            }

            public static Action<Types.DeviceStatusScope, List<Types.IStatusItem>> Deregister (int vsx_handle)
            {
                if(callbackHelpers.TryGetValue(vsx_handle, out var helper))
                {
                    callbackHelpers.Remove(vsx_handle);
                    // This builds a new delegate over the same helper and method. Delegate
                    // equality compares target and method, so removing it from the event takes off
                    // the one added at registration.
                    return helper.OnDeviceStatusReceivedImplentation;
                }

                // Null means no helper was registered for this handle, so removing it from the
                // event changes nothing.
                return null;
            }
        }
    }
}
