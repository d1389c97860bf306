using LORVINOR.VsxProtocolDriver.Types;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E.Parameters
{
    /// <summary>Connection jobs through VsxProtocolDriverSync against the stand-in.</summary>
    public class ConnectionTests : DeviceTestBase
    {
        /// <summary>
        /// Tracking the driver means it is disposed even when an assertion fails. The 3000 ms
        /// WaitTimeout limits each request made after Connect.
        /// </summary>
        private IVsxProtocolDriverSync Sync(int port)
        {
            var driver = Track(VsxProtocolDriverSync.InitTcpDevice(Address, port));
            driver.WaitTimeout = 3000;
            return driver;
        }

        [Fact]
        public void Connect_FindsTheDeviceByUdpLookup_AndOpensItsListedConnections()
        {
            StartDevice();
            // A port nobody listens on: only the lookup's connections list can lead to the device.
            var driver = Sync(1);

            var (connected, error) = driver.Connect(3000);

            Assert.True(connected, error?.Message);
            Assert.True(driver.GetDeviceInformation().success);
            Assert.Contains(Reports, l => l.StartsWith("udp: lookup"));
            Assert.Contains(Reports, l => l.Contains("(command) from"));
            // The answer connection is listed with TLS: it is opened over TLS (the stand-in reports it when its side is done).
            Assert.True(WaitFor(() => Reports.Any(l => l.Contains("(tls) TLS") && l.EndsWith("established"))));
        }

        [Fact]
        public void Connect_WhenNothingAnswersTheLookup_ConnectsDirectlyToThePort()
        {
            StartDevice(o => o.LookupPort = -1);
            var driver = Sync(Device.CommandPort);

            var (connected, error) = driver.Connect(3000);

            Assert.True(connected, error?.Message);
            Assert.DoesNotContain(Reports, l => l.Contains("(tls)"));
            // The direct path fetches the parameter list itself.
            Assert.Contains(Reports, l => l.Contains(": GetAllData"));
        }

        [Fact]
        public void Connect_WhenNothingAnswersAndNothingListens_FailsWithTheFactorysConnectError()
        {
            StartDevice(o => o.LookupPort = -1);
            // Binding to port 0 and stopping at once gives a loopback port that was free a moment
            // ago, so nothing is expected to listen on it when the driver tries to connect.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var driver = Sync(closedPort);

            // Connect gets 1000 ms here instead of 3000, because this call is expected to fail.
            var (connected, error) = driver.Connect(1000);

            Assert.False(connected);
            Assert.False(driver.Connected);
            // The factory reports every failed connect as ClientTypeNotSupported, naming address and port.
            Assert.Equal(ErrorId.ClientTypeNotSupported, error.Id);
            Assert.Contains($"{Address}:{closedPort}", error.Message);
        }

        [Fact]
        public void Connect_CommandConnectionListedWithTls_RequestsGoOverTls()
        {
            // With these options the test expects requests to travel over an established TLS
            // connection, and no plain command connection to be accepted at all (last assertion).
            StartDevice(o =>
            {
                o.SecureCommand = true;
                o.ListAnswer = false;
            });
            var driver = Sync(1);

            var (connected, error) = driver.Connect(3000);
            var info = driver.GetDeviceInformation();

            Assert.True(connected, error?.Message);
            Assert.True(info.success, info.error?.Message);
            Assert.Contains(Reports, l => l.Contains("(tls) TLS") && l.EndsWith("established"));
            Assert.Contains(Reports, l => l.Contains(": NetworkSetting"));
            Assert.DoesNotContain(Reports, l => l.Contains("(command) from"));
        }

        [Fact]
        public void Disconnect_RaisesOnDisconnect_AndReconnectConnectsAgain()
        {
            StartDevice();
            var driver = Sync(Device.CommandPort);
            Assert.True(driver.Connect(3000).connected);
            var events = new List<(string ip, DisconnectEvent kind, string text)>();
            driver.OnDisconnect += (ip, kind, text) =>
            {
                lock (events)
                {
                    events.Add((ip, kind, text));
                }
            };

            var (disconnected, error) = driver.Disconnect();

            Assert.True(disconnected, error?.Message);
            Assert.False(driver.Connected);
            Assert.True(WaitFor(() => Reports.Count(l => l.EndsWith(" closed")) == 2));
            lock (events)
            {
                // Assert.Single fails unless exactly one disconnect event was raised. Its ip and
                // kind are compared as a pair; the text is not checked.
                Assert.Equal((Address, DisconnectEvent.DeviceDisconnect), (Assert.Single(events).ip, events[0].kind));
            }

            var (reconnected, reconnectError) = driver.ReConnectTcpDevice(Address, Device.CommandPort);

            Assert.True(reconnected, reconnectError?.Message);
            Assert.True(driver.Connected);
            Assert.True(driver.GetDeviceInformation().success);
        }
    }
}
