using System.Runtime.InteropServices;
using LORVINOR.VsxProtocolDriver.Types;
using LORVINOR.VsxProtocolDriver.Wrapper;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E.Issue11
{
    /// <summary>
    /// Issue 11: sessions, device status, firmware, discovery and the remaining device jobs against the stand-in,
    /// through the managed API and through the C exports (called through function pointers, as a native host does).
    /// </summary>
    public abstract unsafe class Issue11Base : DeviceTestBase
    {
        private readonly List<nint> _memory = new List<nint>();
        private readonly List<int> _handles = new List<int>();

        /// <summary>The driver's result, waited for at most 15 s (a hung request fails the test instead of the suite).</summary>
        protected static T Run<T>(Task<T> task)
        {
            Assert.True(task.Wait(15000), "the driver did not answer within 15 s");
            return task.Result;
        }

        /// <summary>Starts the stand-in and connects a driver (UDP lookup, then the listed connections).</summary>
        protected IVsxProtocolDriver ConnectDriver(Action<VsxDeviceStandIn.StandInOptions> configure = null)
        {
            StartDevice(configure);
            var driver = VsxProtocolDriver.InitTcpDevice(Address, Device.CommandPort);
            Track((IDisposable)driver);
            driver.WaitTimeout = 3000;
            var (connected, error) = Run(driver.Connect(3000));
            Assert.True(connected, error?.Message);
            return driver;
        }

        /// <summary>A sensor handle as vsx_InitTcpSensor makes it, only with the stand-in's port (the export fixes 50005).</summary>
        protected nint CSensor()
        {
            int handle = DictionaryDriver.AddTcpSensor(Address, Device.CommandPort, "");
            _handles.Add(handle);
            Track(DictionaryDriver.Find(handle));
            nint pHandle = Marshal.AllocHGlobal(Marshal.SizeOf<VsxSystemHandle>());
            _memory.Add(pHandle);
            Marshal.StructureToPtr(new VsxSystemHandle { handle = handle }, pHandle, false);
            return pHandle;
        }

        /// <summary>A firmware file made for the test: 64 bytes, the four version int32s at offsets 18, 22, 26 and 30.</summary>
        protected static string FirmwareFile(int major, int minor, int build, int revision)
        {
            var bytes = new byte[64];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)(i * 7);
            }
            int[] version = { major, minor, build, revision };
            for (int i = 0; i < 4; i++)
            {
                BitConverter.GetBytes(version[i]).CopyTo(bytes, 18 + 4 * i);
            }
            string file = Path.Combine(Path.GetTempPath(), "vsx-i11-" + Guid.NewGuid().ToString("N") + ".up3");
            File.WriteAllBytes(file, bytes);
            return file;
        }

        protected nint Utf8(string s)
        {
            nint p = Marshal.StringToCoTaskMemUTF8(s);
            _memory.Add(p);
            return p;
        }

        /// <summary>A pointer-sized slot, as a C host's "T* p = NULL; f(&amp;p)".</summary>
        protected nint Slot()
        {
            nint p = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(p, 0);
            _memory.Add(p);
            return p;
        }

        public override void Dispose()
        {
            base.Dispose();
            foreach (int handle in _handles)
            {
                DictionaryDriver.Remove(handle);
            }
            foreach (var p in _memory)
            {
                Marshal.FreeHGlobal(p);
            }
        }

        // The exports, called as a native host calls them.
        protected static int CConnect(nint vsx) => ((delegate* unmanaged<nint, int>)&VsxExports.Connect)(vsx);
        protected static int CLogin(nint vsx, nint user, nint pw) => ((delegate* unmanaged<nint, nint, nint, int>)&VsxExports.Login)(vsx, user, pw);
        protected static int CInitializeDevice(nint vsx, nint pw, int mode) => ((delegate* unmanaged<nint, nint, int, int>)&VsxExports.InitializeDevice)(vsx, pw, mode);
        protected static int CSetPassword(nint vsx, nint authUser, nint authPw, nint user, nint pw) => ((delegate* unmanaged<nint, nint, nint, nint, nint, int>)&VsxExports.SetPassword)(vsx, authUser, authPw, user, pw);
        protected static int CRegisterOnSessionMessageReceived(nint vsx, nint fptr) => ((delegate* unmanaged<nint, nint, int>)&VsxExports.RegisterOnSessionMessageReceived)(vsx, fptr);
        protected static int CTestSystem(nint vsx, nint cmd, nint input, nint output, nint status) => ((delegate* unmanaged<nint, nint, nint, nint, nint, int>)&VsxExports.TestSystem)(vsx, cmd, input, output, status);
        protected static int CReleaseString(nint pString) => ((delegate* unmanaged<nint, int>)&VsxExports.ReleaseString)(pString);
        protected static int CSendXmlDataMessage(nint vsx, nint xml) => ((delegate* unmanaged<nint, nint, int>)&VsxExports.SendXmlDataMessage)(vsx, xml);
        protected static int CSetNetworkSettingsViaUdp(nint mac, nint ip, nint mask, nint gw) => ((delegate* unmanaged<nint, nint, nint, nint, int>)&VsxExports.SetNetworkSettingsViaUdp)(mac, ip, mask, gw);
        protected static int CGetAllDeviceStatusData(nint vsx, nint pList) => ((delegate* unmanaged<nint, nint, int>)&VsxExportsStatusItemList.GetAllDeviceStatusData)(vsx, pList);
        protected static int CReleaseStatusItemList(nint pList) => ((delegate* unmanaged<nint, int>)&VsxExportsStatusItemList.ReleaseStatusItemList)(pList);
        protected static int CRegisterOnDeviceStatusReceived(nint vsx, nint fptr) => ((delegate* unmanaged<nint, nint, int>)&VsxExportsStatusItemList.RegisterOnDeviceStatusReceived)(vsx, fptr);
        protected static int CSubscribeToDeviceStatusData(nint vsx) => ((delegate* unmanaged<nint, int>)&VsxExportsStatusItemList.SubscribeToDeviceStatusData)(vsx);
        protected static int CUnsubscribeToDeviceStatusData(nint vsx) => ((delegate* unmanaged<nint, int>)&VsxExportsStatusItemList.UnsubscribeToDeviceStatusData)(vsx);

        protected static void AssertOk((bool ok, IError error) result)
        {
            Assert.True(result.ok, result.error?.Message);
        }
    }
}
