using System.Diagnostics;
using LORVINOR.VsxProtocolDriver.Types;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E.Parameters
{
    /// <summary>The error paths the jobs rest on: a request timing out, the connection dropping (the device's error: ParameterTests).</summary>
    public class ErrorPathTests : DeviceTestBase
    {
        [Fact]
        public void RequestNotAnswered_FailsAfterWaitTimeout_AndTheNextRequestIsAnswered()
        {
            var driver = ConnectDriver();
            driver.WaitTimeout = 300;
            Control("silent on");
            var watch = Stopwatch.StartNew();

            var (check, _, error) = Run(driver.GetSingleParameterValue(3, 2, "Camera", "Gain"));

            watch.Stop();
            Assert.False(check);
            // The driver reports a request left unanswered as NotConnectedWithDevice.
            Assert.Equal(ErrorId.NotConnectedWithDevice, error.Id);
            Assert.Contains("no answer from device", error.Message);
            // The lower bound of 250 ms sits a little under the 300 ms timeout to allow for timer
            // slack. The upper bound of 3000 ms catches a driver that kept its earlier timeout.
            Assert.InRange(watch.ElapsedMilliseconds, 250, 3000);
            Control("silent off");
            Assert.True(Run(driver.GetSingleParameterValue(3, 2, "Camera", "Gain")).check);
        }

        [Fact]
        public void ConnectionDroppedMidRequest_RaisesOnDisconnect_FailsTheRequest_AndTheNextOneAtOnce()
        {
            var driver = ConnectDriver();
            driver.WaitTimeout = 500;
            var events = new List<DisconnectEvent>();
            driver.OnDisconnect += (_, kind, _) =>
            {
                lock (events)
                {
                    events.Add(kind);
                }
            };
            Control("drop-next");

            var (check, _, error) = Run(driver.GetSingleParameterValue(3, 2, "Camera", "Gain"));

            Assert.False(check);
            Assert.Equal(ErrorId.NotConnectedWithDevice, error.Id);
            Assert.True(WaitFor(() =>
            {
                lock (events)
                {
                    return events.Count > 0;
                }
            }));
            Assert.Equal(DisconnectEvent.ClientDisconnect, events[0]);
            Assert.False(driver.Connected);
            var watch = Stopwatch.StartNew();
            var (nextCheck, _, nextError) = Run(driver.GetSingleParameterValue(3, 2, "Camera", "Gain"));
            Assert.False(nextCheck);
            Assert.NotEqual(ErrorId.NoError, nextError.Id);
            // Once the driver has disconnected, a new request must fail at once, in under the 500
            // ms WaitTimeout, instead of waiting for an answer that cannot come.
            Assert.True(watch.ElapsedMilliseconds < driver.WaitTimeout, $"the next request failed only after {watch.ElapsedMilliseconds} ms");
        }
    }
}
