using System.Runtime.InteropServices;
using LORVINOR.VsxProtocolDriver.Wrapper;
using Xunit;
using Vsx = LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E.Parameters
{
    /// <summary>
    /// Device information and parameters through the plug-in's exports, as a native host calls them: the structs and
    /// values the plug-in allocates, and their release.
    /// </summary>
    public class CExportTests : DeviceTestBase
    {
        private nint ConnectSensor()
        {
            StartDevice();
            nint vsx = CSensor();
            Assert.Equal(0, Native.Connect(vsx));
            return vsx;
        }

        [Fact]
        public void DeviceInformationComesBackAsStructOfStrings()
        {
            // The slot receives a pointer to a VsxDevice struct that the plug-in allocates.
            nint vsx = ConnectSensor(), pDevice = Mem.Slot();

            Assert.Equal(0, Native.GetDeviceInformation(vsx, pDevice));

            var info = Marshal.PtrToStructure<VsxDevice>(Marshal.ReadIntPtr(pDevice));
            Assert.Equal(("127.0.0.1", "255.0.0.0", "0.0.0.0", "02:00:5E:10:20:30"), (Marshal.PtrToStringUTF8(info.ipAddress),
                Marshal.PtrToStringUTF8(info.networkMask), Marshal.PtrToStringUTF8(info.gateway), Marshal.PtrToStringUTF8(info.macAddress)));
            Assert.Equal(("VSX-STANDIN", "StandIn-1", "1.4.2", 4), (Marshal.PtrToStringUTF8(info.sensorType), Marshal.PtrToStringUTF8(info.sensorName),
                Marshal.PtrToStringUTF8(info.firmwareVersion), info.deviceVsxVersionMajor));
            // The slot still holds the first struct, so a second call is refused rather than
            // overwriting it.
            Assert.Equal((int)VsxStatusCode.DEVICE_ALREADY_ALLOCATED, Native.GetDeviceInformation(vsx, pDevice));
            Assert.Equal(0, Native.ReleaseDevice(pDevice));
            Assert.Equal(0, Marshal.ReadIntPtr(pDevice));
            // Releasing an empty slot is refused with PTR_POINTER_DEVICE.
            Assert.Equal((int)VsxStatusCode.PTR_POINTER_DEVICE, Native.ReleaseDevice(pDevice));
        }

        [Fact]
        public void ParameterSetByIdIsReadBack()
        {
            nint vsx = ConnectSensor();
            // One 8-byte buffer serves both the int32 reads and the double reads.
            nint cid = Mem.Utf8("Camera"), pid = Mem.Utf8("ExposureTime"), value = Mem.Bytes(8);

            // Arguments: settings version 3, config id, config version 2, parameter id, value.
            Assert.Equal(0, Native.SetSingleParameterValueInt32(vsx, 3, cid, 2, pid, 700));

            Assert.Equal("700", DeviceValue("Camera", "ExposureTime"));
            Assert.Equal(0, Native.GetSingleParameterValueInt32(vsx, 3, cid, 2, pid, value));
            Assert.Equal(700, Marshal.ReadInt32(value));
            Assert.Equal(0, Native.GetSingleParameterValueDouble(vsx, 3, cid, 2, Mem.Utf8("Gain"), value));
            // The double is read as raw 64-bit bits and then reinterpreted as a double.
            Assert.Equal(1.5, BitConverter.Int64BitsToDouble(Marshal.ReadInt64(value)));
            // A small value is written in exponent form and still read back.
            Assert.Equal(0, Native.SetSingleParameterValueDouble(vsx, 3, cid, 2, Mem.Utf8("Gain"), 1e-5));
            Assert.Equal(0, Native.GetSingleParameterValueDouble(vsx, 3, cid, 2, Mem.Utf8("Gain"), value));
            Assert.Equal(1e-5, BitConverter.Int64BitsToDouble(Marshal.ReadInt64(value)));
        }

        /// <summary>The driver's integer types (Int here) are carried in valueInt both ways.</summary>
        [Fact]
        public void ParameterStructCarriesTheCurrentValue()
        {
            nint vsx = ConnectSensor(), pOut = Mem.Slot();
            // valueType Int selects valueInt as the field that carries the value; valueDouble is
            // set to NaN and is not checked.
            var request = new VsxParameter
            {
                settingsVersion = 3, configVersion = 2, configId = Mem.Utf8("Camera"), parameterId = Mem.Utf8("ImageWidth"),
                valueType = (int)Vsx.ValueTypes.Int, valueDouble = double.NaN
            };

            Assert.Equal(0, Native.GetSingleParameter(vsx, Mem.Struct(request), pOut));

            var parameter = Marshal.PtrToStructure<VsxParameter>(Marshal.ReadIntPtr(pOut));
            Assert.Equal(("Camera", "ImageWidth", int.Parse(DeviceValue("Camera", "ImageWidth"))),
                (Marshal.PtrToStringUTF8(parameter.configId), Marshal.PtrToStringUTF8(parameter.parameterId), parameter.valueInt));
            Assert.Equal(0, Native.ReleaseParameter(pOut));
            Assert.Equal(0, Marshal.ReadIntPtr(pOut));
        }

        /// <summary>Releasing a sensor also closes its connection.</summary>
        [Fact]
        public void ReleaseSensorClosesTheConnection()
        {
            StartDevice();
            int handle = DictionaryDriver.AddTcpSensor(Address, Device.CommandPort, "");
            var sensor = Track(DictionaryDriver.Find(handle));
            // vsx_ReleaseSensor frees the handle block, so it is allocated as vsx_InitTcpSensor allocates it.
            nint pHandle = Marshal.AllocHGlobal(Marshal.SizeOf<VsxSystemHandle>());
            Marshal.StructureToPtr(new VsxSystemHandle { handle = handle }, pHandle, false);
            // ReleaseSensor takes a pointer to the handle pointer, so the slot holds pHandle.
            nint pVsx = Mem.Slot(pHandle);
            Assert.Equal(0, Native.Connect(pHandle));

            Assert.Equal(0, Native.ReleaseSensor(pVsx));

            Assert.False(sensor.Connected);
            Assert.True(WaitFor(() => Control("state").Contains("connections=0")));
        }
    }
}
