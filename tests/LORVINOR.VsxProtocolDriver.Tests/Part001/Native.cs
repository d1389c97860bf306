/*
 * Wraps each plug-in export in a static method that calls it through an unmanaged function pointer
 * and returns the export's int result unchanged, so a test sees the same status codes a native
 * caller would. Every argument is a raw handle, a pointer to a UTF-8 string, a pointer to room the
 * export writes into, or a plain number passed by value. The nested Memory class makes those
 * pointers: it allocates CoTaskMem blocks for strings, pointer slots, structs and zeroed output
 * room, and frees all of them together on Dispose. Values the exports write into that memory are
 * read back by the caller with Marshal after the call.
 */
using System.Runtime.InteropServices;
using LORVINOR.VsxProtocolDriver.Wrapper;

namespace LORVINOR.VsxProtocolDriver.Tests
{
    /// <summary>
    /// Calls the plug-in's exports as a native host does: through unmanaged function pointers, with
    /// null-terminated UTF-8 strings and pointer slots in unmanaged memory. Shared by Part001 and the
    /// end-to-end tests in Device/.
    /// </summary>
    public static unsafe class Native
    {
        /// <summary>
        /// Taking the address of an export as a delegate* unmanaged only compiles if the export is
        /// a static method marked UnmanagedCallersOnly and its parameter and return types match the
        /// list in the cast exactly. A changed export signature therefore breaks the build here
        /// instead of corrupting the stack at run time. The call itself goes through the unmanaged
        /// calling convention, not a managed call.
        /// </summary>
        public static int InitTcpSensor(nint pVsx, nint ip, nint plugin) => ((delegate* unmanaged<nint, nint, nint, int>)&VsxExports.InitTcpSensor)(pVsx, ip, plugin);
        /// <summary>
        /// The baud rate and connection type are passed by value as int; only the port, type and
        /// plug-in arguments are pointers to strings.
        /// </summary>
        public static int InitSerialSensor(nint pVsx, nint port, int baud, nint type, int connectionType, nint plugin) => ((delegate* unmanaged<nint, nint, int, nint, int, nint, int>)&VsxExports.InitSerialSensor)(pVsx, port, baud, type, connectionType, plugin);
        public static int ReleaseSensor(nint pVsx) => ((delegate* unmanaged<nint, int>)&VsxExports.ReleaseSensor)(pVsx);
        public static int ReleaseString(nint pString) => ((delegate* unmanaged<nint, int>)&VsxExports.ReleaseString)(pString);
        public static int Connect(nint vsx) => ((delegate* unmanaged<nint, int>)&VsxExports.Connect)(vsx);
        public static int Disconnect(nint vsx) => ((delegate* unmanaged<nint, int>)&VsxExports.Disconnect)(vsx);
        public static int Login(nint vsx, nint user, nint pw) => ((delegate* unmanaged<nint, nint, nint, int>)&VsxExports.Login)(vsx, user, pw);
        /// <summary>
        /// The second argument is the address the export writes its value into, for example a block
        /// from Memory.Bytes sized for that value; the return value only carries the status.
        /// </summary>
        public static int GetWaitTimeout(nint vsx, nint result) => ((delegate* unmanaged<nint, nint, int>)&VsxExports.GetWaitTimeout)(vsx, result);
        public static int SetNetworkSettings(nint vsx, nint ip, nint mask, nint gw) => ((delegate* unmanaged<nint, nint, nint, nint, int>)&VsxExports.SetNetworkSettings)(vsx, ip, mask, gw);
        public static int TestSystem(nint vsx, nint cmd, nint input, nint output, nint status) => ((delegate* unmanaged<nint, nint, nint, nint, nint, int>)&VsxExports.TestSystem)(vsx, cmd, input, output, status);
        public static int GetDeviceInformation(nint vsx, nint pDevice) => ((delegate* unmanaged<nint, nint, int>)&VsxExportsDevice.GetDeviceInformation)(vsx, pDevice);
        public static int ReleaseDevice(nint pDevice) => ((delegate* unmanaged<nint, int>)&VsxExportsDevice.ReleaseDevice)(pDevice);
        public static int ResetLogMessageGrabber(nint vsx, int size, int mask, int strategy) => ((delegate* unmanaged<nint, int, int, int, int>)&VsxExportsLog.ResetLogMessageGrabber)(vsx, size, mask, strategy);
        public static int GetLogMessageQueueSize(nint vsx, nint result) => ((delegate* unmanaged<nint, nint, int>)&VsxExportsLog.GetLogMessageQueueSize)(vsx, result);
        /// <summary>
        /// The uint arguments are passed by value, while cid and pid are pointers the caller
        /// supplies, such as UTF-8 strings from Memory.Utf8.
        /// </summary>
        public static int SetSingleParameterValueInt32(nint vsx, uint sv, nint cid, uint cv, nint pid, int value) => ((delegate* unmanaged<nint, uint, nint, uint, nint, int, int>)&VsxExportsParameter.SetSingleParameterValueInt32)(vsx, sv, cid, cv, pid, value);
        public static int GetSingleParameterValueInt32(nint vsx, uint sv, nint cid, uint cv, nint pid, nint value) => ((delegate* unmanaged<nint, uint, nint, uint, nint, nint, int>)&VsxExportsParameter.GetSingleParameterValueInt32)(vsx, sv, cid, cv, pid, value);
        /// <summary>
        /// The double is passed by value, so no memory is needed for it; the getter below instead
        /// takes a pointer to eight or more bytes the export fills.
        /// </summary>
        public static int SetSingleParameterValueDouble(nint vsx, uint sv, nint cid, uint cv, nint pid, double value) => ((delegate* unmanaged<nint, uint, nint, uint, nint, double, int>)&VsxExportsParameter.SetSingleParameterValueDouble)(vsx, sv, cid, cv, pid, value);
        public static int GetSingleParameterValueDouble(nint vsx, uint sv, nint cid, uint cv, nint pid, nint value) => ((delegate* unmanaged<nint, uint, nint, uint, nint, nint, int>)&VsxExportsParameter.GetSingleParameterValueDouble)(vsx, sv, cid, cv, pid, value);
        public static int UploadParameterSet(nint vsx, nint file) => ((delegate* unmanaged<nint, nint, int>)&VsxExportsParameter.UploadParameterSet)(vsx, file);
        public static int GetSingleParameter(nint vsx, nint pIn, nint pOut) => ((delegate* unmanaged<nint, nint, nint, int>)&VsxExportsParameterList.GetSingleParameter)(vsx, pIn, pOut);
        public static int ReleaseParameter(nint pParameter) => ((delegate* unmanaged<nint, int>)&VsxExportsParameterList.ReleaseParameter)(pParameter);
        public static int GetAllDeviceStatusData(nint vsx, nint pList) => ((delegate* unmanaged<nint, nint, int>)&VsxExportsStatusItemList.GetAllDeviceStatusData)(vsx, pList);
        public static int ReleaseStatusItemList(nint pList) => ((delegate* unmanaged<nint, int>)&VsxExportsStatusItemList.ReleaseStatusItemList)(pList);
        public static int RegisterOnDeviceStatusReceived(nint vsx, nint fptr) => ((delegate* unmanaged<nint, nint, int>)&VsxExportsStatusItemList.RegisterOnDeviceStatusReceived)(vsx, fptr);
        public static int SubscribeToDeviceStatusData(nint vsx) => ((delegate* unmanaged<nint, int>)&VsxExportsStatusItemList.SubscribeToDeviceStatusData)(vsx);
        public static int UnsubscribeToDeviceStatusData(nint vsx) => ((delegate* unmanaged<nint, int>)&VsxExportsStatusItemList.UnsubscribeToDeviceStatusData)(vsx);
        public static int ResetDynamicContainerGrabber(nint vsx, int size, int strategy) => ((delegate* unmanaged<nint, int, int, int>)&VsxExportsDataContainer.ResetDynamicContainerGrabber)(vsx, size, strategy);
        /// <summary>
        /// pDch is a pointer slot that receives the container handle, and timeout is passed by
        /// value. The handle read back from the slot is the dch argument of the container calls
        /// that follow.
        /// </summary>
        public static int GetDataContainer(nint vsx, nint pDch, int timeout) => ((delegate* unmanaged<nint, nint, int, int>)&VsxExportsDataContainer.GetDataContainer)(vsx, pDch, timeout);
        public static int ReleaseDataContainer(nint pDch) => ((delegate* unmanaged<nint, int>)&VsxExportsDataContainer.ReleaseDataContainer)(pDch);
        public static int GetTagList(nint dch, nint pList) => ((delegate* unmanaged<nint, nint, int>)&VsxExportsDataContainer.GetTagList)(dch, pList);
        public static int GetImage(nint dch, nint tag, nint pImage) => ((delegate* unmanaged<nint, nint, nint, int>)&VsxExportsDataContainer.GetImage)(dch, tag, pImage);
        public static int GetTransformation(nint dch, nint tag, nint pData) => ((delegate* unmanaged<nint, nint, nint, int>)&VsxExportsDataContainer.GetTransformation)(dch, tag, pData);
        public static int ReleaseTransformation(nint pData) => ((delegate* unmanaged<nint, int>)&VsxExportsDataContainer.ReleaseTransformation)(pData);
        public static int SaveData(nint dch, nint tag, nint file) => ((delegate* unmanaged<nint, nint, nint, int>)&VsxExportsDataContainer.SaveData)(dch, tag, file);
        public static int GetResultElementInt32(nint dch, nint id, nint xPath, nint result) => ((delegate* unmanaged<nint, nint, nint, nint, int>)&VsxExportsResult.GetResultElementInt32)(dch, id, xPath, result);
        public static int GetResultElementDouble(nint dch, nint id, nint xPath, nint result) => ((delegate* unmanaged<nint, nint, nint, nint, int>)&VsxExportsResult.GetResultElementDouble)(dch, id, xPath, result);
        public static int UploadData(nint vsx, nint file) => ((delegate* unmanaged<nint, nint, int>)&VsxExports.UploadData)(vsx, file);
        /// <summary>
        /// position is passed by value; as with GetDataContainer, the handle comes back through the
        /// pDch slot.
        /// </summary>
        public static int GetCachedContainer(nint vsx, nint pDch, int position) => ((delegate* unmanaged<nint, nint, int, int>)&VsxExportsDataContainer.GetCachedContainer)(vsx, pDch, position);
        public static int GetMissingContainerFramesCounter(nint vsx, nint result) => ((delegate* unmanaged<nint, nint, int>)&VsxExportsDataContainer.GetMissingContainerFramesCounter)(vsx, result);
        public static int GetDynamicContainerQueueSize(nint vsx, nint result) => ((delegate* unmanaged<nint, nint, int>)&VsxExportsDataContainer.GetDynamicContainerQueueSize)(vsx, result);
        public static int GetNumberOfCachedContainers(nint vsx, nint result) => ((delegate* unmanaged<nint, nint, int>)&VsxExportsDataContainer.GetNumberOfCachedContainers)(vsx, result);
        public static int GetDisparityDescriptor2(nint dch, nint tag, nint pData) => ((delegate* unmanaged<nint, nint, nint, int>)&VsxExportsDataContainer.GetDisparityDescriptor2)(dch, tag, pData);
        public static int ReleaseDisparityDescriptor2(nint pData) => ((delegate* unmanaged<nint, int>)&VsxExportsDataContainer.ReleaseDisparityDescriptor2)(pData);
        public static int GetCaptureInformation(nint dch, nint tag, nint pData) => ((delegate* unmanaged<nint, nint, nint, int>)&VsxExportsDataContainer.GetCaptureInformation)(dch, tag, pData);
        public static int ReleaseCaptureInformation(nint pData) => ((delegate* unmanaged<nint, int>)&VsxExportsDataContainer.ReleaseCaptureInformation)(pData);
        public static int GetOlr2CaptureInformation(nint dch, nint tag, nint pData) => ((delegate* unmanaged<nint, nint, nint, int>)&VsxExportsDataContainer.GetOlr2CaptureInformation)(dch, tag, pData);
        public static int ReleaseOlr2CaptureInformation(nint pData) => ((delegate* unmanaged<nint, int>)&VsxExportsDataContainer.ReleaseOlr2CaptureInformation)(pData);
        public static int GetOlr2ModbusData(nint dch, nint tag, nint pData) => ((delegate* unmanaged<nint, nint, nint, int>)&VsxExportsDataContainer.GetOlr2ModbusData)(dch, tag, pData);
        public static int ReleaseOlr2ModbusData(nint pData) => ((delegate* unmanaged<nint, int>)&VsxExportsDataContainer.ReleaseOlr2ModbusData)(pData);
        public static int Save3DPointCloudData(nint dch, nint x, nint y, nint z, nint file) => ((delegate* unmanaged<nint, nint, nint, nint, nint, int>)&VsxExportsDataContainer.Save3DPointCloudData)(dch, x, y, z, file);
        public static int GetResultElementInt64(nint dch, nint id, nint xPath, nint result) => ((delegate* unmanaged<nint, nint, nint, nint, int>)&VsxExportsResult.GetResultElementInt64)(dch, id, xPath, result);
        public static int InitializeDevice(nint vsx, nint pw, int mode) => ((delegate* unmanaged<nint, nint, int, int>)&VsxExports.InitializeDevice)(vsx, pw, mode);
        public static int SetPassword(nint vsx, nint authUser, nint authPw, nint user, nint pw) => ((delegate* unmanaged<nint, nint, nint, nint, nint, int>)&VsxExports.SetPassword)(vsx, authUser, authPw, user, pw);
        public static int RegisterOnSessionMessageReceived(nint vsx, nint fptr) => ((delegate* unmanaged<nint, nint, int>)&VsxExports.RegisterOnSessionMessageReceived)(vsx, fptr);
        public static int SendXmlDataMessage(nint vsx, nint xml) => ((delegate* unmanaged<nint, nint, int>)&VsxExports.SendXmlDataMessage)(vsx, xml);
        /// <summary>
        /// Unlike SetNetworkSettings, this call takes no sensor handle; the first argument is a
        /// string pointer rather than vsx.
        /// </summary>
        public static int SetNetworkSettingsViaUdp(nint mac, nint ip, nint mask, nint gw) => ((delegate* unmanaged<nint, nint, nint, nint, int>)&VsxExports.SetNetworkSettingsViaUdp)(mac, ip, mask, gw);

        /// <summary>Unmanaged memory the test owns: UTF-8 strings, pointer slots and structs; freed on Dispose.</summary>
        public sealed class Memory : IDisposable
        {
            /// <summary>
            /// Records every block that Utf8, Slot, Struct and Bytes hand out, so one Dispose frees
            /// them all. A pointer from this class stays valid until Dispose. Freeing one elsewhere
            /// as well would make Dispose free it a second time.
            /// </summary>
            private readonly List<nint> blocks = new List<nint>();

            public nint Utf8(string s)
            {
                // The copy ends in a null terminator, as the exports' C-style string arguments
                // need. A null string yields a zero pointer; it is still recorded, and freeing
                // zero does nothing.
                nint p = Marshal.StringToCoTaskMemUTF8(s);
                blocks.Add(p);
                return p;
            }

            /// <summary>A pointer-sized slot holding <paramref name="value"/>, as a C host's "T* p = NULL; f(&amp;p)".</summary>
            public nint Slot(nint value = 0)
            {
                // IntPtr.Size is the size of one pointer for the running process, for example 8
                // bytes in a 64-bit process, so the export can store a full handle or struct
                // pointer here.
                nint p = Marshal.AllocCoTaskMem(IntPtr.Size);
                // The initial value is written because AllocCoTaskMem does not clear memory. With
                // the default of 0 the export sees a NULL pointer, and a call that fails without
                // writing leaves 0 to read back.
                Marshal.WriteIntPtr(p, value);
                blocks.Add(p);
                return p;
            }

            public nint Struct<T>(T value) where T : struct
            {
                // Marshal.SizeOf gives the marshalled size of T, which can differ from the managed
                // size when T has fields that need conversion. The unmanaged side reads the
                // marshalled layout, so that is the size to allocate.
                nint p = Marshal.AllocCoTaskMem(Marshal.SizeOf<T>());
                // fDeleteOld is false because the block is fresh and holds no earlier marshalled
                // data whose references would need freeing.
                Marshal.StructureToPtr(value, p, false);
                blocks.Add(p);
                return p;
            }

            /// <summary>Zeroed room for a value the export writes (int32_t*, double*, ...).</summary>
            public nint Bytes(int count)
            {
                // AllocCoTaskMem returns memory with undefined contents. Without the loop below,
                // an export that fails without writing its output would leave garbage for the test
                // to read instead of zero.
                nint p = Marshal.AllocCoTaskMem(count);
                for (int i = 0; i < count; i++)
                    Marshal.WriteByte(p, i, 0);
                blocks.Add(p);
                return p;
            }

            public void Dispose()
            {
                // Frees in the order the blocks were allocated. Every kind of block came from
                // AllocCoTaskMem or StringToCoTaskMemUTF8, so all of them are released with
                // FreeCoTaskMem.
                foreach (var p in blocks)
                    Marshal.FreeCoTaskMem(p);
                // Clearing the list after freeing makes a second Dispose a no-op instead of
                // freeing the same blocks again.
                blocks.Clear();
            }
        }
    }
}
