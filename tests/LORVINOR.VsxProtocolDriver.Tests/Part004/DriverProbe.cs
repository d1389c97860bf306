using System.Collections;
using System.Reflection;

namespace LORVINOR.VsxProtocolDriver.Tests.Part004
{
    /// <summary>
    /// Reaches the driver's private parts: the package id counter, the table of pending requests, and
    /// the handlers the factory calls when a reply has been parsed.
    /// </summary>
    internal static class DriverProbe
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        public static VsxProtocolDriverImpl NewDriver(int waitTimeoutMs = 5000)
        {
            var driver = VsxProtocolDriverImpl.InitTcpDevice("127.0.0.1", 0);
            driver.WaitTimeout = waitTimeoutMs;
            return driver;
        }

        /// <summary>Calls the driver's handler as the factory does for a parsed reply.</summary>
        public static void Reply(VsxProtocolDriverImpl driver, string handler, params object[] args)
        {
            typeof(VsxProtocolDriverImpl).GetMethod(handler, Private)!.Invoke(driver, args);
        }

        public static int PendingRequests(VsxProtocolDriverImpl driver)
        {
            return ((ICollection)typeof(VsxProtocolDriverImpl).GetField("_taskCompletionList", Private)!.GetValue(driver)!).Count;
        }

        public static ushort NextPackageId(VsxProtocolDriverImpl driver, ushort current)
        {
            typeof(VsxProtocolDriverImpl).GetField("_nextPackageId", Private)!.SetValue(driver, current);
            return (ushort)typeof(VsxProtocolDriverImpl).GetProperty("NextPackageId", Private)!.GetValue(driver)!;
        }
    }
}
