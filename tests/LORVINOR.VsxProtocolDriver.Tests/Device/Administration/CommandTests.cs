using System.Runtime.InteropServices;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E.Issue11
{
    /// <summary>Raw XML (recorded by the stand-in) and test-system commands (computed by it) through the C exports.</summary>
    public class MiscTests : Issue11Base
    {
        [Fact]
        public void SendXmlDataMessage_TheDeviceRecordsTheXml()
        {
            StartDevice();
            nint vsx = CSensor();
            Assert.Equal(0, Native.Connect(vsx));
            const string xml = "<Vsx><FUNCTION Modifier=\"Custom\"><NOTE Text=\"\u00e4 42\"/></FUNCTION></Vsx>";

            Assert.Equal(0, Native.SendXmlDataMessage(vsx, Utf8(xml)));

            Assert.True(WaitFor(() => Control("recorded") == "OK 1 " + xml));
        }

        /// <summary>vsx_TestSystem hands back the output and the numeric status the device computed from command and input.</summary>
        [Theory]
        [InlineData("2", "abc", "cba", 0)]
        [InlineData("Sum", "1,2;3.5", "6.5", 0)]
        [InlineData("5", "1,x", "", 1)]
        [InlineData("9", "abc", "", 2)]
        [InlineData("6", "Camera/ExposureTime", "5000", 0)]
        public void TestSystem_ReturnsTheDevicesOutputAndStatus(string command, string input, string output, int status)
        {
            StartDevice();
            nint vsx = CSensor();
            Assert.Equal(0, Native.Connect(vsx));
            nint pOutput = Slot(), pStatus = Slot();

            Assert.Equal(0, Native.TestSystem(vsx, Utf8(command), Utf8(input), pOutput, pStatus));

            Assert.Equal(output, Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(pOutput)));
            Assert.Equal(status, Marshal.ReadInt32(pStatus));
            Assert.Equal(0, Native.ReleaseString(pOutput));
        }
    }
}
