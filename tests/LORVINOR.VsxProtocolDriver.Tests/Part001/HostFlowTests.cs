using System.Runtime.InteropServices;
using LORVINOR.VsxProtocolDriver.Wrapper;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part001
{
    /// <summary>
    /// The jobs a native host runs through the exports against a device (the stand-in): device
    /// information, login, parameters by id and as struct, status items (fetched and by callback),
    /// streamed images, release. Checks what comes back in the structs, strings and lists the
    /// plug-in allocates.
    /// </summary>
    [Collection("VsxDevice")]
    public class HostFlowTests : IClassFixture<VsxDeviceStandIn>, IDisposable
    {
        private readonly VsxDeviceStandIn device;
        private readonly Native.Memory mem = new Native.Memory();

        public HostFlowTests(VsxDeviceStandIn device)
        {
            this.device = device;
            Assert.Equal(0, device.ConnectStatus);
        }

        public void Dispose() => mem.Dispose();

        [Fact]
        public void DeviceInformationComesBackAsStructOfStrings()
        {
            nint pDevice = mem.Slot();

            Assert.Equal(0, Native.GetDeviceInformation(device.Vsx, pDevice));

            var info = Marshal.PtrToStructure<VsxDevice>(Marshal.ReadIntPtr(pDevice));
            Assert.Equal(("StandIn-1", "02:00:5E:10:20:30", "1.4.2", 4), (Marshal.PtrToStringUTF8(info.sensorName), Marshal.PtrToStringUTF8(info.macAddress),
                Marshal.PtrToStringUTF8(info.firmwareVersion), info.deviceVsxVersionMajor));
            Assert.Equal((int)VsxStatusCode.DEVICE_ALREADY_ALLOCATED, Native.GetDeviceInformation(device.Vsx, pDevice));
            Assert.Equal(0, Native.ReleaseDevice(pDevice));
            Assert.Equal(0, Marshal.ReadIntPtr(pDevice));
            Assert.Equal((int)VsxStatusCode.PTR_POINTER_DEVICE, Native.ReleaseDevice(pDevice));
        }

        [Fact]
        public void ParameterSetByIdIsReadBack()
        {
            nint cid = mem.Utf8("Camera"), pid = mem.Utf8("ExposureTime"), value = mem.Slot();
            Assert.Equal(0, Native.GetSingleParameterValueInt32(device.Vsx, 3, cid, 2, pid, value));
            int before = Marshal.ReadInt32(value);

            Assert.Equal(0, Native.SetSingleParameterValueInt32(device.Vsx, 3, cid, 2, pid, before + 10));

            Assert.Equal(0, Native.GetSingleParameterValueInt32(device.Vsx, 3, cid, 2, pid, value));
            Assert.Equal(before + 10, Marshal.ReadInt32(value));
            var gain = new double[1];
            Assert.Equal(0, Native.GetSingleParameterValueDouble(device.Vsx, 3, cid, 2, mem.Utf8("Gain"), value));
            Marshal.Copy(value, gain, 0, 1);
            Assert.Equal(1.5, gain[0]);
        }

        [Fact]
        public void LoginTakesTheUsersCredentials()
        {
            Assert.NotEqual(0, Native.Login(device.Vsx, mem.Utf8("admin"), mem.Utf8("wrong")));

            Assert.Equal(0, Native.Login(device.Vsx, mem.Utf8("admin"), mem.Utf8("admin")));
            Assert.Equal(0, Native.Logout(device.Vsx));
        }

        /// <summary>The driver's integer types (Int here) are carried in valueInt both ways.</summary>
        [Fact]
        public void ParameterStructCarriesTheCurrentValue()
        {
            nint pOut = mem.Slot();
            var request = new VsxParameter
            {
                settingsVersion = 3, configVersion = 2, configId = mem.Utf8("Camera"), parameterId = mem.Utf8("ImageWidth"),
                valueType = (int)Foundation.Protocol.Xml.Vsx.ValueTypes.Int, valueDouble = double.NaN
            };

            Assert.Equal(0, Native.GetSingleParameter(device.Vsx, mem.Struct(request), pOut));

            var parameter = Marshal.PtrToStructure<VsxParameter>(Marshal.ReadIntPtr(pOut));
            Assert.Equal(("Camera", "ImageWidth", 64), (Marshal.PtrToStringUTF8(parameter.configId), Marshal.PtrToStringUTF8(parameter.parameterId), parameter.valueInt));
            Assert.Equal(0, Native.ReleaseParameter(pOut));
            Assert.Equal(0, Marshal.ReadIntPtr(pOut));
        }

        /// <summary>
        /// Items arrive with the driver's value (long for integers, double for floating point) and
        /// the C numbering of VsxStatusItemValueType.
        /// </summary>
        [Fact]
        public void StatusItemListCarriesTheDriversValues()
        {
            nint pList = mem.Slot();

            Assert.Equal(0, Native.GetAllDeviceStatusData(device.Vsx, pList));

            var list = Marshal.PtrToStructure<VsxStatusItemList>(Marshal.ReadIntPtr(pList));
            var items = Enumerable.Range(0, list.length)
                .Select(i => Marshal.PtrToStructure<VsxStatusItem>(list.statusItems + i * Marshal.SizeOf<VsxStatusItem>()))
                .ToDictionary(item => Marshal.PtrToStringUTF8(item.statusItemId));
            Assert.Equal(1, items["ActiveConnections"].valueType);
            Assert.True(items["ActiveConnections"].valueInt >= 1);
            Assert.Equal(6, items["Temperature"].valueType);
            Assert.False(double.IsNaN(items["Temperature"].valueDouble));
            Assert.Equal("Device", Marshal.PtrToStringUTF8(items["Temperature"].configurationClass));
            Assert.Equal(0, Native.ReleaseStatusItemList(pList));
            Assert.Equal(0, Marshal.ReadIntPtr(pList));
        }

        private static readonly System.Collections.Concurrent.BlockingCollection<(int handle, int scope, string[] ids)> statusCallbacks =
            new System.Collections.Concurrent.BlockingCollection<(int, int, string[])>();

        /// <summary>A host's vsx_OnDeviceStatusReceived: copies what it needs, the list is freed on return.</summary>
        [UnmanagedCallersOnly]
        private static int OnDeviceStatusReceived(int handle, int scope, nint statusItemList)
        {
            var list = Marshal.PtrToStructure<VsxStatusItemList>(statusItemList);
            var ids = Enumerable.Range(0, list.length)
                .Select(i => Marshal.PtrToStringUTF8(Marshal.PtrToStructure<VsxStatusItem>(list.statusItems + i * Marshal.SizeOf<VsxStatusItem>()).statusItemId))
                .ToArray();
            statusCallbacks.Add((handle, scope, ids));
            return 0;
        }

        [Fact]
        public unsafe void SubscribedStatusReachesTheRegisteredCallback()
        {
            nint callback = (nint)(delegate* unmanaged<int, int, nint, int>)&OnDeviceStatusReceived;
            Assert.Equal(0, Native.RegisterOnDeviceStatusReceived(device.Vsx, callback));
            try
            {
                Assert.Equal(0, Native.SubscribeToDeviceStatusData(device.Vsx));

                Assert.True(statusCallbacks.TryTake(out var received, 5000), "no status callback");
                Assert.Equal(Marshal.PtrToStructure<VsxSystemHandle>(device.Vsx).handle, received.handle);
                Assert.Contains("Temperature", received.ids);
            }
            finally
            {
                Native.UnsubscribeToDeviceStatusData(device.Vsx);
                Native.DeregisterOnDeviceStatusReceived(device.Vsx);
            }
        }

        [Fact]
        public void StreamedImageIsHandedOutAndSaved()
        {
            nint pDch = mem.Slot(), pImage = mem.Slot(), tag = mem.Utf8("Image");
            string file = Path.Combine(Path.GetTempPath(), "part001-" + Guid.NewGuid().ToString("N"));

            Assert.Equal(0, Native.GetDataContainer(device.Vsx, pDch, 5000));
            try
            {
                Assert.Equal(0, Native.GetImage(Marshal.ReadIntPtr(pDch), tag, pImage));
                var image = Marshal.PtrToStructure<VsxImage>(Marshal.ReadIntPtr(pImage));
                Assert.Equal((64, 48), (image.width, image.height));

                Assert.Equal(0, Native.SaveData(Marshal.ReadIntPtr(pDch), tag, mem.Utf8(file)));
                Assert.True(File.Exists(file + ".png"));
            }
            finally
            {
                Assert.Equal(0, Native.ReleaseDataContainer(pDch));
                File.Delete(file + ".png");
            }
        }

        /// <summary>Releasing a sensor also closes its connection (slip 001-5).</summary>
        [Fact]
        public void ReleaseSensorClosesTheConnection()
        {
            nint pVsx = mem.Slot();
            var handle = new VsxSystemHandle { handle = DictionaryDriver.AddTcpSensor("127.0.0.1", device.Port, "") };
            nint pHandle = Marshal.AllocHGlobal(Marshal.SizeOf<VsxSystemHandle>());
            Marshal.StructureToPtr(handle, pHandle, false);
            Marshal.WriteIntPtr(pVsx, pHandle);
            Assert.Equal(0, Native.Connect(pHandle));
            var sensor = DictionaryDriver.Find(handle.handle);

            Assert.Equal(0, Native.ReleaseSensor(pVsx));

            Assert.False(sensor.Connected);
        }
    }
}
