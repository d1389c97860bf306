using LORVINOR.VsxProtocolDriver.Types;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E.Issue09
{
    /// <summary>Issue 9: a driver connected to the stand-in, and bounded waits for its asynchronous members.</summary>
    public abstract class Issue09Base : DeviceTestBase
    {
        /// <summary>The driver's result, waited for at most 10 s (a hung request fails the test instead of the suite).</summary>
        protected static T Run<T>(Task<T> task)
        {
            Assert.True(task.Wait(10000), "the driver did not answer within 10 s");
            return task.Result;
        }

        /// <summary>Starts the stand-in and connects an IVsxProtocolDriver to it (UDP lookup, then the listed connections).</summary>
        protected IVsxProtocolDriver Connected(Action<VsxDeviceStandIn.StandInOptions> configure = null)
        {
            StartDevice(configure);
            var driver = Track(VsxProtocolDriver.InitTcpDevice(Address, Device.CommandPort));
            driver.WaitTimeout = 3000;
            var (connected, error) = Run(driver.Connect(3000));
            Assert.True(connected, error?.Message);
            return driver;
        }

        /// <summary>The value the stand-in holds for a parameter.</summary>
        protected string DeviceValue(string configId, string parameterId)
        {
            string answer = Control($"param {configId} {parameterId}");
            Assert.StartsWith("OK ", answer);
            return answer.Substring(3);
        }

        protected static string TempFile(string extension = ".xml") => Path.Combine(Path.GetTempPath(), "vsx-i9-" + Guid.NewGuid().ToString("N") + extension);

        protected static void AssertOk((bool ok, IError error) result)
        {
            Assert.True(result.ok, result.error?.Message);
        }
    }
}
