using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using LORVINOR.VsxProtocolDriver.Types;
using LORVINOR.VsxProtocolDriver.Wrapper;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E.Administration
{
    /// <summary>Device status (type 23): the stand-in computes its status items from its state and pushes them to subscribers.</summary>
    public unsafe class StatusTests : DeviceTestBase
    {
        /// <summary>
        /// Static because an UnmanagedCallersOnly method must be static and cannot capture a test
        /// instance; each entry is one callback's scope and its item ids.
        /// </summary>
        private static readonly ConcurrentQueue<(int scope, string[] ids)> Callbacks = new ConcurrentQueue<(int, string[])>();

        [UnmanagedCallersOnly]
        private static int OnDeviceStatus(int handle, int scope, nint statusItems)
        {
            // The ids become managed strings inside the callback, so the queue holds copies rather
            // than pointers into the native list.
            Callbacks.Enqueue((scope, Items(statusItems).Select(i => Marshal.PtrToStringUTF8(i.statusItemId)).ToArray()));
            return 0;
        }

        /// <summary>
        /// Counts calls to the handler that is registered first and then replaced; the subscribe
        /// test requires it to stay 0.
        /// </summary>
        private static int replacedCalls;

        [UnmanagedCallersOnly]
        private static int OnReplacedDeviceStatus(int handle, int scope, nint statusItems)
        {
            Interlocked.Increment(ref replacedCalls);
            return 0;
        }

        /// <summary>
        /// Reads the list header (length and a pointer to the first item), then each struct at base
        /// plus i times the struct size; with length 6, item 3 is read at statusItems + 3 * size,
        /// and length 0 gives an empty array.
        /// </summary>
        private static VsxStatusItem[] Items(nint list)
        {
            var l = Marshal.PtrToStructure<VsxStatusItemList>(list);
            return Enumerable.Range(0, l.length).Select(i => Marshal.PtrToStructure<VsxStatusItem>(l.statusItems + i * Marshal.SizeOf<VsxStatusItem>())).ToArray();
        }

        [Fact]
        public void GetAllDeviceStatusData_CExportListsTheItemsTheDeviceComputes()
        {
            StartDevice();
            nint vsx = CSensor();
            Assert.Equal(0, Native.Connect(vsx));
            // Three frames warm the stand-in up from 30 degrees by 0.01 each.
            for (int i = 0; i < 3; i++)
            {
                Assert.StartsWith("OK ", Control("push result"));
            }
            nint pList = Mem.Slot();

            Assert.Equal(0, Native.GetAllDeviceStatusData(vsx, pList));

            // ToDictionary throws on a repeated id, so this also checks that each id appears once.
            var items = Items(Marshal.ReadIntPtr(pList)).ToDictionary(i => Marshal.PtrToStringUTF8(i.statusItemId));
            Assert.Equal(new[] { "UpTime", "FrameCounter", "Requests", "Temperature", "ActiveConnections", "SessionState" }, items.Keys);
            Assert.Equal("Device", Marshal.PtrToStringUTF8(items["ActiveConnections"].configurationClass));
            Assert.Equal("Active connections", Marshal.PtrToStringUTF8(items["ActiveConnections"].name));
            // Command and answer (TLS) connection of the driver.
            Assert.Equal(2, items["ActiveConnections"].valueInt);
            Assert.Equal(6, items["Temperature"].valueType);
            // 30 plus three pushes of 0.01 gives 30.03.
            Assert.Equal(30.03, items["Temperature"].valueDouble);
            Assert.Equal(0, Native.ReleaseStatusItemList(pList));
            // The release export zeroes the caller's slot as well as freeing the list.
            Assert.Equal(0, Marshal.ReadIntPtr(pList));
        }

        [Fact]
        public void GetAllDeviceStatusData_ComboItemCarriesTheDeviceItems()
        {
            var driver = ConnectDriver();

            var (ok, items, error) = Run(driver.GetAllDeviceStatusData());

            Assert.True(ok, error?.Message);
            // Single fails unless exactly one item has this id.
            var combo = items.Single(i => i.StatusItemId == "SessionState");
            Assert.Equal(new[] { ("0", "No session"), ("1", "Logged in") }, combo.Items.Select(i => (i.Id, i.Name)).ToArray());
        }

        [Fact]
        public void Subscribe_PushedStatusReachesTheCallbackUntilUnsubscribed()
        {
            StartDevice();
            nint vsx = CSensor();
            Assert.Equal(0, Native.Connect(vsx));
            // Callbacks is static, so entries left over from an earlier test are dropped first.
            while (Callbacks.TryDequeue(out _))
            {
            }
            // A second registration for the handle replaces the first one.
            Assert.Equal(0, Native.RegisterOnDeviceStatusReceived(vsx, (nint)(delegate* unmanaged<int, int, nint, int>)&OnReplacedDeviceStatus));
            Assert.Equal(0, Native.RegisterOnDeviceStatusReceived(vsx, (nint)(delegate* unmanaged<int, int, nint, int>)&OnDeviceStatus));

            // The subscribe answer raises the callback, then every push.
            Assert.Equal(0, Native.SubscribeToDeviceStatusData(vsx));
            // The first callback comes from the subscribe answer alone, before any push.
            Assert.True(WaitFor(() => Callbacks.Count >= 1));
            // The count is taken here so that the next wait proves the push added a callback.
            int subscribed = Callbacks.Count;
            Assert.StartsWith("OK status pushed to 1", Control("push status"));
            Assert.True(WaitFor(() => Callbacks.Count > subscribed));
            Assert.Equal(0, Native.UnsubscribeToDeviceStatusData(vsx));
            // The stand-in counts the subscribers it pushes to: none after the unsubscribe.
            Assert.StartsWith("OK status pushed to 0", Control("push status"));
            Assert.Equal(0, replacedCalls);
            Assert.All(Callbacks, c => Assert.Equal(new[] { "UpTime", "FrameCounter", "Requests", "Temperature", "ActiveConnections", "SessionState" }, c.ids));
        }

        [Fact]
        public void Subscribe_RefusedByTheDevice_FailsWithItsErrorAndRaisesNoEvent()
        {
            var driver = ConnectDriver();
            int events = 0;
            driver.OnDeviceStatusReceived += (_, _) => Interlocked.Increment(ref events);
            // Set before subscribing, so the device answers the subscribe request with an error.
            Control("refuse SubscribeSensorStatus");

            var (ok, error) = Run(driver.SubscribeToDeviceStatusData());

            Assert.False(ok);
            Assert.Equal(ErrorId.DeviceHasFailed, error.Id);
            Assert.Equal("A device error occurred: Refused, The device refuses 'SubscribeSensorStatus'", error.Message);
            // The refused subscribe left the device with no subscriber.
            Assert.StartsWith("OK status pushed to 0", Control("push status"));
            Assert.Equal(0, events);
        }
    }
}
