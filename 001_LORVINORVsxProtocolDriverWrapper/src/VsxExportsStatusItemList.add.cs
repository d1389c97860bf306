#pragma warning disable IDE1006 // Wrong capitalization for external functions/structs

using System.Runtime.InteropServices;

namespace LORVINOR.VsxProtocolDriver.Wrapper
{
    public partial class VsxExportsStatusItemList
    {
        /// <summary>
        /// Builds a native VsxStatusItemList: one block for the list struct and one for the
        /// consecutive VsxStatusItem entries, each filled by AllocateStatusItem. FreeStatusItemList
        /// releases all of it.
        /// </summary>
        private static IntPtr AllocateFromStatusItemList(List<Types.IStatusItem> statusItems)
        {
            int itemSize = Marshal.SizeOf<VsxStatusItem>();
            var statusItemList = new VsxStatusItemList { length = statusItems.Count, statusItems = IntPtr.Zero };
            if (statusItems.Count > 0)
            {
                statusItemList.statusItems = Marshal.AllocHGlobal(itemSize * statusItems.Count);
                for (int i = 0; i < statusItems.Count; i++)
                {
                    Marshal.StructureToPtr(AllocateStatusItem(statusItems[i]), statusItemList.statusItems + i * itemSize, false);
                }
            }

            IntPtr listPtr = Marshal.AllocHGlobal(Marshal.SizeOf<VsxStatusItemList>());
            Marshal.StructureToPtr(statusItemList, listPtr, false);
            return listPtr;
        }

        /// <summary>
        /// Frees a list built by AllocateFromStatusItemList: the strings of every item, the item
        /// block and the list struct.
        /// </summary>
        private static void FreeStatusItemList(IntPtr pStatusItemList)
        {
            var statusItemList = Marshal.PtrToStructure<VsxStatusItemList>(pStatusItemList);
            int itemSize = Marshal.SizeOf<VsxStatusItem>();
            for (int i = 0; i < statusItemList.length; i++)
            {
                var statusItem = Marshal.PtrToStructure<VsxStatusItem>(statusItemList.statusItems + i * itemSize);
                Marshal.FreeHGlobal(statusItem.valueString);
                Marshal.FreeHGlobal(statusItem.name);
                Marshal.FreeHGlobal(statusItem.statusItemId);
                Marshal.FreeHGlobal(statusItem.configurationClass);
            }
            Marshal.FreeHGlobal(statusItemList.statusItems);
            Marshal.FreeHGlobal(pStatusItemList);
        }
    }
}
