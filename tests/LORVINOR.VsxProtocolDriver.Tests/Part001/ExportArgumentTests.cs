/*
 * Calls the plug-in's exported functions directly through Native with arguments that are missing,
 * null or out of range, and checks the status code each one returns. The constructor creates one
 * TCP sensor whose handle lives in a slot in test memory. Each test reads that handle through Vsx.
 * Dispose releases the sensor only if the slot still holds one, then frees all test memory.
 * Because the class shares a Collection name, xUnit runs it one test at a time with the other
 * classes of that collection.
 */
using System.Runtime.InteropServices;
using LORVINOR.VsxProtocolDriver.Wrapper;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part001
{
    /// <summary>
    /// The checks the exports make on what a native host passes: the sensor handle first (none, one
    /// the plug-in does not know), then null pointers and out-of-range values, each with its own
    /// status code. No connection is opened: creating a TCP sensor does not connect.
    /// </summary>
    [Collection("VsxDevice")]
    public class ExportArgumentTests : IDisposable
    {
        /// <summary>
        /// Owns every native buffer the tests hand to the exports (strings, slots, structs). It is
        /// disposed last in Dispose, after the sensor is released, because pVsx itself lives in it.
        /// </summary>
        private readonly Native.Memory mem = new Native.Memory();
        /// <summary>
        /// Address of the pointer-sized slot that InitTcpSensor fills with the sensor handle. The
        /// handle is read from it each time rather than kept, so a release that zeroes the slot is
        /// seen at once.
        /// </summary>
        private readonly nint pVsx;

        public ExportArgumentTests()
        {
            pVsx = mem.Slot();
            // A zero status is success. The tests below need this live handle to get past the
            // handle check and reach the argument checks.
            Assert.Equal(0, Native.InitTcpSensor(pVsx, mem.Utf8("127.0.0.1"), mem.Utf8("")));
        }

        public void Dispose()
        {
            // ReleaseSensorFreesTheHandleOnce has already released the sensor and zeroed the slot.
            // Releasing again would only return an error status, so the call is skipped in that
            // case.
            if (Marshal.ReadIntPtr(pVsx) != 0)
                Native.ReleaseSensor(pVsx);
            mem.Dispose();
        }

        private nint Vsx => Marshal.ReadIntPtr(pVsx);

        /// <summary>Every sensor export checks the handle through Helper.GetVsxProtocol.</summary>
        [Fact]
        public void SensorExportRefusesAMissingOrUnknownHandle()
        {
            // Handle zero is refused before any lookup is made.
            Assert.Equal((int)VsxStatusCode.VSX_STATUS_ERROR_VSX_SYSTEM_HANDLE_ZERO, Native.Connect(0));
            // A non-null handle struct whose number no sensor was created with passes the zero
            // check but fails the lookup, so the two refusals get different codes.
            Assert.Equal((int)VsxStatusCode.VSX_STATUS_ERROR_UNABLE_TO_FIND_VSX_SYSTEM, Native.Connect(mem.Struct(new VsxSystemHandle { handle = 0x7EADBEEF })));
        }

        [Theory]
        [InlineData("vsx_GetWaitTimeout result", VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_RESULT)]
        [InlineData("vsx_Login username", VsxStatusCode.VSX_STATUS_ERROR_MISSING_LOGIN_USERNAME)]
        [InlineData("vsx_SetNetworkSettings gateway", VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_GATEWAY)]
        [InlineData("vsx_TestSystem command", VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_COMMAND)]
        [InlineData("vsx_TestSystem outputValue", VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_STRING_DOUBLE_POINTER)]
        [InlineData("vsx_TestSystem status", VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_RESULT)]
        [InlineData("vsx_GetDeviceInformation deviceData", VsxStatusCode.NULL_POINTER_DEVICE)]
        [InlineData("vsx_GetLogMessageQueueSize result", VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_RESULT)]
        [InlineData("vsx_ResetLogMessageGrabber strategy 99", VsxStatusCode.VSX_STATUS_ERROR_BAD_STRATEGY)]
        [InlineData("vsx_SetSingleParameterValueInt32 configurationId", VsxStatusCode.NULL_POINTER_CONFIGURATION_ID)]
        [InlineData("vsx_SetSingleParameterValueInt32 parameterId", VsxStatusCode.NULL_POINTER_PARAMETER_ID)]
        [InlineData("vsx_GetSingleParameterValueDouble value", VsxStatusCode.NULL_POINTER_DOUBLE_VALUE)]
        [InlineData("vsx_UploadParameterSet fileName", VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_FILENAME)]
        [InlineData("vsx_GetSingleParameter parameterIn", VsxStatusCode.NULL_POINTER_PARAMETER_IN)]
        [InlineData("vsx_GetSingleParameter parameterOut", VsxStatusCode.NULL_POINTER_PARAMETER_OUT)]
        [InlineData("vsx_ResetDynamicContainerGrabber strategy 99", VsxStatusCode.VSX_STATUS_ERROR_BAD_STRATEGY)]
        [InlineData("vsx_GetDataContainer pDch", VsxStatusCode.VSX_STATUS_ERROR_HANDLE_ADDRESS_ZERO)]
        public void AMissingArgumentIsNamedByItsStatus(string call, VsxStatusCode expected)
        {
            // Valid strings for the arguments each case leaves filled. The only missing value in a
            // call is then the one its label names, so the status can come only from that check.
            nint ip = mem.Utf8("127.0.0.2"), cid = mem.Utf8("Camera"), pid = mem.Utf8("ExposureTime");
            // Each label picks one call with 0 in the named pointer, or 99 for a strategy outside
            // the accepted range. An unknown label throws, so a mistyped InlineData fails instead
            // of passing silently.
            int status = call switch
            {
                "vsx_GetWaitTimeout result" => Native.GetWaitTimeout(Vsx, 0),
                "vsx_Login username" => Native.Login(Vsx, 0, mem.Utf8("admin")),
                "vsx_SetNetworkSettings gateway" => Native.SetNetworkSettings(Vsx, ip, mem.Utf8("255.0.0.0"), 0),
                "vsx_TestSystem command" => Native.TestSystem(Vsx, 0, 0, mem.Slot(), mem.Slot()),
                "vsx_TestSystem outputValue" => Native.TestSystem(Vsx, mem.Utf8("1"), 0, 0, mem.Slot()),
                "vsx_TestSystem status" => Native.TestSystem(Vsx, mem.Utf8("1"), 0, mem.Slot(), 0),
                "vsx_GetDeviceInformation deviceData" => Native.GetDeviceInformation(Vsx, 0),
                "vsx_GetLogMessageQueueSize result" => Native.GetLogMessageQueueSize(Vsx, 0),
                "vsx_ResetLogMessageGrabber strategy 99" => Native.ResetLogMessageGrabber(Vsx, 10, 0, 99),
                "vsx_SetSingleParameterValueInt32 configurationId" => Native.SetSingleParameterValueInt32(Vsx, 3, 0, 2, pid, 1),
                "vsx_SetSingleParameterValueInt32 parameterId" => Native.SetSingleParameterValueInt32(Vsx, 3, cid, 2, 0, 1),
                "vsx_GetSingleParameterValueDouble value" => Native.GetSingleParameterValueDouble(Vsx, 3, cid, 2, pid, 0),
                "vsx_UploadParameterSet fileName" => Native.UploadParameterSet(Vsx, 0),
                "vsx_GetSingleParameter parameterIn" => Native.GetSingleParameter(Vsx, 0, mem.Slot()),
                "vsx_GetSingleParameter parameterOut" => Native.GetSingleParameter(Vsx, mem.Struct(new VsxParameter()), 0),
                "vsx_ResetDynamicContainerGrabber strategy 99" => Native.ResetDynamicContainerGrabber(Vsx, 10, 99),
                "vsx_GetDataContainer pDch" => Native.GetDataContainer(Vsx, 0, 0),
                _ => throw new ArgumentException(call)
            };

            Assert.Equal((int)expected, status);
        }

        /// <summary>The status-item exports return plain literals for a missing list pointer and callback.</summary>
        [Fact]
        public void StatusItemExportsKeepTheirLiteralCodes()
        {
            // These expect raw numbers rather than enum members, pinning the exact values the
            // status-item exports return.
            Assert.Equal(-32842, Native.GetAllDeviceStatusData(Vsx, 0));
            Assert.Equal(-32842, Native.ReleaseStatusItemList(0));
            // A valid slot whose content is null gives a different error from no slot at all.
            Assert.Equal((int)VsxStatusCode.VSX_ERROR_INVALID_ARGUMENT, Native.ReleaseStatusItemList(mem.Slot()));
            Assert.Equal(-32847, Native.RegisterOnDeviceStatusReceived(Vsx, 0));
        }

        [Fact]
        public void InitTcpSensorChecksItsSlotAndAddress()
        {
            Assert.Equal((int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_SENSOR_DOUBLE_POINTER, Native.InitTcpSensor(0, mem.Utf8("127.0.0.1"), 0));
            Assert.Equal((int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_IP_ADDRESS, Native.InitTcpSensor(mem.Slot(), 0, 0));

            // A slot that still holds a sensor is refused and cleared, not overwritten.
            nint used = mem.Slot(Vsx);
            // The slot is seeded with the live handle, so InitTcpSensor finds it not null.
            Assert.Equal((int)VsxStatusCode.VSX_STATUS_ERROR_SENSOR_POINTER_NOT_NULL, Native.InitTcpSensor(used, mem.Utf8("127.0.0.1"), 0));
            // The slot is zeroed on refusal. The sensor itself is still held through pVsx, so
            // Dispose releases it normally.
            Assert.Equal(0, Marshal.ReadIntPtr(used));

            // An unrecognised value among the serial arguments makes the export return the
            // unknown-connection-type status.
            Assert.Equal((int)VsxStatusCode.VSX_STATUS_ERROR_UNKNOWN_CONNECTION_TYPE, Native.InitSerialSensor(mem.Slot(), mem.Utf8("/dev/null"), 9600, 0, 99, 0));
        }

        [Fact]
        public void ReleaseSensorFreesTheHandleOnce()
        {
            // Copies the handle struct into separate memory before the release. The same handle
            // value can then be offered to the exports after the plug-in no longer knows it.
            nint copy = mem.Struct(Marshal.PtrToStructure<VsxSystemHandle>(Vsx));

            Assert.Equal(0, Native.ReleaseSensor(pVsx));

            // A successful release zeroes the caller's slot.
            Assert.Equal(0, Marshal.ReadIntPtr(pVsx));
            // Releasing through the now-empty slot and releasing through no slot give two distinct
            // codes.
            Assert.Equal((int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_SENSOR_POINTER, Native.ReleaseSensor(pVsx));
            Assert.Equal((int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_SENSOR_DOUBLE_POINTER, Native.ReleaseSensor(0));
            // The stale copy is no longer found, so a handle cannot be used after its release.
            Assert.Equal((int)VsxStatusCode.VSX_STATUS_ERROR_UNABLE_TO_FIND_VSX_SYSTEM, Native.Connect(copy));
            // Releasing the stale handle through a fresh slot reports a failed release rather than
            // succeeding a second time.
            Assert.Equal((int)VsxStatusCode.VSX_STATUS_ERROR_FAILED_TO_RELASE_SENSOR, Native.ReleaseSensor(mem.Slot(copy)));
        }

        [Fact]
        public void ReleaseStringChecksBothPointers()
        {
            // A zero argument is the missing double pointer; a slot holding null is the missing
            // string.
            Assert.Equal((int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_PARAM_STRING_DOUBLE_POINTER, Native.ReleaseString(0));
            Assert.Equal((int)VsxStatusCode.VSX_STATUS_ERROR_MISSING_POINTER_TO_STRING, Native.ReleaseString(mem.Slot()));
        }
    }
}
