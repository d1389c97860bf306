using System.Runtime.InteropServices;
using LORVINOR.VsxProtocolDriver.Wrapper;

namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E.Issue10
{
    /// <summary>
    /// The container, result and log exports of the plug-in, called as a native host calls them: through unmanaged
    /// function pointers to the [UnmanagedCallersOnly] methods, with UTF-8 strings and pointer slots in unmanaged memory.
    /// </summary>
    internal static unsafe class Exports
    {
        public static int Connect(nint vsx) => ((delegate* unmanaged<nint, int>)&VsxExports.Connect)(vsx);
        public static int UploadData(nint vsx, nint file) => ((delegate* unmanaged<nint, nint, int>)&VsxExports.UploadData)(vsx, file);
        public static int ResetLogMessageGrabber(nint vsx, int size, int mask, int strategy) => ((delegate* unmanaged<nint, int, int, int, int>)&VsxExportsLog.ResetLogMessageGrabber)(vsx, size, mask, strategy);
        public static int GetLogMessageQueueSize(nint vsx, nint result) => ((delegate* unmanaged<nint, nint, int>)&VsxExportsLog.GetLogMessageQueueSize)(vsx, result);
        public static int GetMissingLogMessagesCounter(nint vsx, nint result) => ((delegate* unmanaged<nint, nint, int>)&VsxExportsLog.GetMissingLogMessagesCounter)(vsx, result);
        public static int ResetDynamicContainerGrabber(nint vsx, int size, int strategy) => ((delegate* unmanaged<nint, int, int, int>)&VsxExportsDataContainer.ResetDynamicContainerGrabber)(vsx, size, strategy);
        public static int GetDataContainer(nint vsx, nint pDch, int timeout) => ((delegate* unmanaged<nint, nint, int, int>)&VsxExportsDataContainer.GetDataContainer)(vsx, pDch, timeout);
        public static int GetCachedContainer(nint vsx, nint pDch, int position) => ((delegate* unmanaged<nint, nint, int, int>)&VsxExportsDataContainer.GetCachedContainer)(vsx, pDch, position);
        public static int ReleaseDataContainer(nint pDch) => ((delegate* unmanaged<nint, int>)&VsxExportsDataContainer.ReleaseDataContainer)(pDch);
        public static int GetMissingContainerFramesCounter(nint vsx, nint result) => ((delegate* unmanaged<nint, nint, int>)&VsxExportsDataContainer.GetMissingContainerFramesCounter)(vsx, result);
        public static int GetDynamicContainerQueueSize(nint vsx, nint result) => ((delegate* unmanaged<nint, nint, int>)&VsxExportsDataContainer.GetDynamicContainerQueueSize)(vsx, result);
        public static int GetNumberOfCachedContainers(nint vsx, nint result) => ((delegate* unmanaged<nint, nint, int>)&VsxExportsDataContainer.GetNumberOfCachedContainers)(vsx, result);
        public static int GetTagList(nint dch, nint pList) => ((delegate* unmanaged<nint, nint, int>)&VsxExportsDataContainer.GetTagList)(dch, pList);
        public static int GetImage(nint dch, nint tag, nint pImage) => ((delegate* unmanaged<nint, nint, nint, int>)&VsxExportsDataContainer.GetImage)(dch, tag, pImage);
        public static int GetDisparityDescriptor2(nint dch, nint tag, nint pData) => ((delegate* unmanaged<nint, nint, nint, int>)&VsxExportsDataContainer.GetDisparityDescriptor2)(dch, tag, pData);
        public static int ReleaseDisparityDescriptor2(nint pData) => ((delegate* unmanaged<nint, int>)&VsxExportsDataContainer.ReleaseDisparityDescriptor2)(pData);
        public static int GetTransformation(nint dch, nint tag, nint pData) => ((delegate* unmanaged<nint, nint, nint, int>)&VsxExportsDataContainer.GetTransformation)(dch, tag, pData);
        public static int ReleaseTransformation(nint pData) => ((delegate* unmanaged<nint, int>)&VsxExportsDataContainer.ReleaseTransformation)(pData);
        public static int GetCaptureInformation(nint dch, nint tag, nint pData) => ((delegate* unmanaged<nint, nint, nint, int>)&VsxExportsDataContainer.GetCaptureInformation)(dch, tag, pData);
        public static int ReleaseCaptureInformation(nint pData) => ((delegate* unmanaged<nint, int>)&VsxExportsDataContainer.ReleaseCaptureInformation)(pData);
        public static int GetOlr2CaptureInformation(nint dch, nint tag, nint pData) => ((delegate* unmanaged<nint, nint, nint, int>)&VsxExportsDataContainer.GetOlr2CaptureInformation)(dch, tag, pData);
        public static int ReleaseOlr2CaptureInformation(nint pData) => ((delegate* unmanaged<nint, int>)&VsxExportsDataContainer.ReleaseOlr2CaptureInformation)(pData);
        public static int GetOlr2ModbusData(nint dch, nint tag, nint pData) => ((delegate* unmanaged<nint, nint, nint, int>)&VsxExportsDataContainer.GetOlr2ModbusData)(dch, tag, pData);
        public static int ReleaseOlr2ModbusData(nint pData) => ((delegate* unmanaged<nint, int>)&VsxExportsDataContainer.ReleaseOlr2ModbusData)(pData);
        public static int SaveData(nint dch, nint tag, nint file) => ((delegate* unmanaged<nint, nint, nint, int>)&VsxExportsDataContainer.SaveData)(dch, tag, file);
        public static int Save3DPointCloudData(nint dch, nint x, nint y, nint z, nint file) => ((delegate* unmanaged<nint, nint, nint, nint, nint, int>)&VsxExportsDataContainer.Save3DPointCloudData)(dch, x, y, z, file);
        public static int GetResultElementInt32(nint dch, nint id, nint xPath, nint result) => ((delegate* unmanaged<nint, nint, nint, nint, int>)&VsxExportsResult.GetResultElementInt32)(dch, id, xPath, result);
        public static int GetResultElementInt64(nint dch, nint id, nint xPath, nint result) => ((delegate* unmanaged<nint, nint, nint, nint, int>)&VsxExportsResult.GetResultElementInt64)(dch, id, xPath, result);
        public static int GetResultElementDouble(nint dch, nint id, nint xPath, nint result) => ((delegate* unmanaged<nint, nint, nint, nint, int>)&VsxExportsResult.GetResultElementDouble)(dch, id, xPath, result);

        /// <summary>Unmanaged memory a test owns (strings, pointer slots, values); freed on Dispose.</summary>
        public sealed class Memory : IDisposable
        {
            private readonly List<nint> blocks = new List<nint>();

            public nint Utf8(string s) => Keep(Marshal.StringToCoTaskMemUTF8(s));

            /// <summary>A pointer-sized slot holding null, as a C host's "T* p = NULL; f(&amp;p)".</summary>
            public nint Slot() => Bytes(IntPtr.Size);

            /// <summary>Zeroed room for a value the export writes (int32_t*, double*, ...).</summary>
            public nint Bytes(int count)
            {
                nint p = Keep(Marshal.AllocCoTaskMem(count));
                for (int i = 0; i < count; i++)
                    Marshal.WriteByte(p, i, 0);
                return p;
            }

            private nint Keep(nint p)
            {
                blocks.Add(p);
                return p;
            }

            public void Dispose()
            {
                foreach (var p in blocks)
                    Marshal.FreeCoTaskMem(p);
                blocks.Clear();
            }
        }
    }
}
