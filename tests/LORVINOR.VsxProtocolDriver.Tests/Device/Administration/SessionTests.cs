using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using LORVINOR.VsxProtocolDriver.Types;
using Xunit;
using Vsx = LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E.Administration
{
    /// <summary>Sessions (type 25): the stand-in keeps users and Base64 passwords and answers with the session's lifetime.</summary>
    public unsafe class SessionTests : DeviceTestBase
    {
        /// <summary>Session types and lifetimes (ms) the C callback received.</summary>
        private static readonly ConcurrentQueue<(int, int)> CallbackCalls = new ConcurrentQueue<(int, int)>();

        /// <summary>
        /// UnmanagedCallersOnly lets native code call this static method through its address, but
        /// managed code cannot call it directly. It ignores the handle, records the session type
        /// and lifetime, and returns 0 to the native caller.
        /// </summary>
        [UnmanagedCallersOnly]
        private static int OnSessionMessage(int handle, int sessionType, int timeoutMs)
        {
            CallbackCalls.Enqueue((sessionType, timeoutMs));
            return 0;
        }

        [Fact]
        public void ConnectAndLogin_KeepAlive_Logout_RaiseSessionMessagesWithTheDeviceLifetime()
        {
            // A lifetime of 123 s differs from the default of 300, so the Login message below has
            // to carry the device's value.
            StartDevice(o => o.SessionLifetimeS = 123);
            var sensor = Track(VsxProtocolDriverSync.InitTcpDevice(Address, Device.CommandPort));
            var messages = new ConcurrentQueue<IVsxSessionData>();
            // The handler may run off the test thread, so the messages go into a concurrent queue.
            sensor.OnSessionMessageReceived += m => messages.Enqueue(m);

            AssertOk(sensor.ConnectAndLogin("operator", "operator", 3000));
            Assert.Contains("loggedin=1", Control("state"));
            AssertOk(sensor.SendSessionKeepAlive());
            AssertOk(sensor.Logout());

            Assert.Contains("loggedin=0", Control("state"));
            // The expected array has exactly two entries, so the keep-alive must raise no message.
            // Logout reports a zero timeout.
            Assert.Equal(new[] { (Vsx.SessionTypes.Login, TimeSpan.FromSeconds(123)), (Vsx.SessionTypes.Logout, TimeSpan.Zero) },
                messages.Select(m => (m.SessionType, m.Timeout)).ToArray());
        }

        [Fact]
        public void InitializeDevice_SetPassword_Login_ThroughTheCExports()
        {
            StartDevice(o => o.SessionLifetimeS = 60);
            nint vsx = CSensor();
            // Drops any callback entries left in the static queue by an earlier run.
            while (CallbackCalls.TryDequeue(out _))
            {
            }
            Assert.Equal(0, Native.Connect(vsx));
            // The pointer type must match OnSessionMessage exactly: three int parameters and an
            // int return.
            Assert.Equal(0, Native.RegisterOnSessionMessageReceived(vsx, (nint)(delegate* unmanaged<int, int, int, int>)&OnSessionMessage));

            // The admin password the device takes from the initialization authorizes the new operator password.
            Assert.Equal(0, Native.InitializeDevice(vsx, Mem.Utf8("Init-42"), 2));
            // The new password contains & and <, which are special in XML. The login that follows
            // succeeds only if the password reached the device unchanged.
            Assert.Equal(0, Native.SetPassword(vsx, Mem.Utf8("admin"), Mem.Utf8("Init-42"), Mem.Utf8("operator"), Mem.Utf8("Op&7<")));
            Assert.Equal(0, Native.Login(vsx, Mem.Utf8("operator"), Mem.Utf8("Op&7<")));

            // The 60 s lifetime arrives in the callback as 60000 ms for each of the three requests
            // checked below.
            Assert.Contains("loggedin=1", Control("state"));
            // C's VsxSessionTypes: SET_PASSWORD 4, LOGIN 2; the initialization has no C name.
            Assert.Equal(new[] { ((int)Vsx.SessionTypes.Initialize, 60000), (4, 60000), (2, 60000) }, CallbackCalls.ToArray());
        }

        /// <summary>A session request the device refuses fails with VsxSessionError and the device's own answer (a refused login: below).</summary>
        [Fact]
        public void RefusedSessionRequest_FailsWithTheDevicesAnswer()
        {
            StartDevice();
            var sensor = Track(VsxProtocolDriverSync.InitTcpDevice(Address, Device.CommandPort));
            AssertOk(sensor.Connect(3000));

            // "wrong" is not the admin password, so the device refuses to authorize the change.
            var (ok, error) = sensor.SetPassword("admin", "wrong", "operator", "new");

            Assert.False(ok);
            Assert.Equal(ErrorId.VsxSessionError, error.Id);
            Assert.Equal("NoCredential: Authorization failed", error.Message);
        }

        [Fact]
        public void ConnectAndLogin_WrongPassword_FailsWithTheDevicesAnswerAndDisconnects()
        {
            StartDevice();
            var sensor = Track(VsxProtocolDriverSync.InitTcpDevice(Address, Device.CommandPort));

            // "operator" is not the admin password, so the device refuses this login.
            var (connected, error) = sensor.ConnectAndLogin("admin", "operator", 3000);

            Assert.False(connected);
            Assert.Equal("Login: Wrong user name or password", error.Message);
            Assert.False(sensor.Connected);
            Assert.True(WaitFor(() => Control("state").Contains("connections=0")));
        }
    }
}
