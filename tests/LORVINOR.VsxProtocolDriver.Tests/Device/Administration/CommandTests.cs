using System.Runtime.InteropServices;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E.Administration
{
    /// <summary>Raw XML (recorded by the stand-in) and test-system commands (computed by it) through the C exports.</summary>
    public class CommandTests : DeviceTestBase
    {
        [Fact]
        public void SendXmlDataMessage_TheDeviceRecordsTheXml()
        {
            StartDevice();
            nint vsx = CSensor();
            Assert.Equal(0, Native.Connect(vsx));
            const string xml = "<Vsx><FUNCTION Modifier=\"Custom\"><NOTE Text=\"\u00e4 42\"/></FUNCTION></Vsx>";

            Assert.Equal(0, Native.SendXmlDataMessage(vsx, Mem.Utf8(xml)));

            Assert.True(WaitFor(() => Control("recorded") == "OK 1 " + xml));
        }

        /// <summary>vsx_TestSystem hands back the output and the numeric status the device computed from command and input.</summary>
        [Fact]
        public void TestSystem_ReturnsTheDevicesOutputAndStatus()
        {
            StartDevice();
            nint vsx = CSensor();
            Assert.Equal(0, Native.Connect(vsx));
            nint pOutput = Mem.Slot(), pStatus = Mem.Slot(-1);

            Assert.Equal(0, Native.TestSystem(vsx, Mem.Utf8("Reverse"), Mem.Utf8("abc"), pOutput, pStatus));

            Assert.Equal("cba", Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(pOutput)));
            Assert.Equal(0, Marshal.ReadInt32(pStatus));
            Assert.Equal(0, Native.ReleaseString(pOutput));
        }
    }
}
