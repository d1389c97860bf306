using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using LORVINOR.VsxProtocolDriver.Types;
using LORVINOR.VsxProtocolDriver.Wrapper;
using VsxDeviceStandIn;
using Xunit;

// Namespace DeviceE2E, not Device: a namespace named Device would hide the type Device the Part002 tests use.
namespace LORVINOR.VsxProtocolDriver.Tests.DeviceE2E
{
    /// <summary>
    /// Every test that talks to the device stand-in joins this collection: the UDP lookup and broadcast ports
    /// (50004/50005) are fixed by the driver's code, so these tests never run in parallel.
    /// </summary>
    [CollectionDefinition("VsxDevice", DisableParallelization = true)]
    public sealed class VsxDeviceCollection
    {
    }

    /// <summary>
    /// Base of the end-to-end tests: starts the device stand-in (stubs/VsxDevice) in-process on 127.0.0.1 and
    /// disposes it, and every driver the test hands to <see cref="Track{T}"/>, at the end of the test.
    /// Defaults: command, TLS and firmware ports chosen by the system, the UDP lookup on 50004 (the driver asks there),
    /// broadcast and HTTP off (the control commands run in-process through <see cref="Control"/>).
    /// </summary>
    [Collection("VsxDevice")]
    public abstract class DeviceTestBase : IDisposable
    {
        protected const string Address = "127.0.0.1";
        /// <summary>Fixed by the driver's code.</summary>
        protected const int LookupPort = 50004;
        protected const int BroadcastPort = 50005;

        private readonly List<IDisposable> _tracked = new List<IDisposable>();

        static DeviceTestBase()
        {
            // The stand-in answers on the thread pool, in the same process as the driver, whose synchronous members
            // block pool threads: enough threads at once, so a lookup answer is not later than the driver's 200 ms.
            ThreadPool.GetMinThreads(out int workers, out int ports);
            ThreadPool.SetMinThreads(Math.Max(workers, 64), Math.Max(ports, 64));
        }

        /// <summary>The stand-in started by <see cref="StartDevice"/> (null before).</summary>
        protected StandInDevice Device { get; private set; }

        /// <summary>Every line the stand-in reported, in order.</summary>
        protected readonly ConcurrentQueue<string> Reports = new ConcurrentQueue<string>();

        /// <summary>The options the tests start from; <paramref name="configure"/> in <see cref="StartDevice"/> changes them.</summary>
        protected static StandInOptions DefaultOptions() => new StandInOptions
        {
            Address = Address,
            CommandPort = 0,
            TlsPort = 0,
            FirmwarePort = 0,
            LookupPort = LookupPort,
            BroadcastPort = -1,
            HttpPort = -1,
            DataFile = Path.Combine(AppContext.BaseDirectory, "device.xml"),
        };

        /// <summary>Starts the stand-in (one per test) with the default options, changed by <paramref name="configure"/>.</summary>
        protected StandInDevice StartDevice(Action<StandInOptions> configure = null)
        {
            Assert.Null(Device);
            var options = DefaultOptions();
            configure?.Invoke(options);
            var device = new StandInDevice(options);
            device.Report += line => Reports.Enqueue(line);
            device.Start();
            Device = device;
            return device;
        }

        /// <summary>One control command of the stand-in (push, recorded, uploads, state, param, drop-next, silent, refuse).</summary>
        protected string Control(string line)
        {
            var answer = Device.ControlAsync(line);
            Assert.True(answer.Wait(5000), $"control '{line}' did not answer");
            return answer.Result;
        }

        /// <summary>Disposed at the end of the test, before the stand-in (last tracked first).</summary>
        protected T Track<T>(T disposable) where T : IDisposable
        {
            lock (_tracked)
            {
                _tracked.Add(disposable);
            }
            return disposable;
        }

        /// <summary>The driver's result, waited for at most 15 s (a hung request fails the test instead of the suite).</summary>
        protected static T Run<T>(Task<T> task)
        {
            Assert.True(task.Wait(15000), "the driver did not answer within 15 s");
            return task.Result;
        }

        protected static void AssertOk((bool ok, IError error) result)
        {
            Assert.True(result.ok, result.error?.Message);
        }

        /// <summary>Starts the stand-in and connects a driver to it (UDP lookup, then the listed connections).</summary>
        protected IVsxProtocolDriver ConnectDriver(Action<StandInOptions> configure = null)
        {
            StartDevice(configure);
            var driver = VsxProtocolDriver.InitTcpDevice(Address, Device.CommandPort);
            Track((IDisposable)driver);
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

        /// <summary>Unmanaged memory for the exports (strings, pointer slots, structs); freed at the end of the test.</summary>
        protected readonly Native.Memory Mem = new Native.Memory();

        /// <summary>
        /// A sensor handle (VsxSystemHandle*) as vsx_InitTcpSensor makes it, only with the stand-in's port (the export
        /// fixes 50005); its driver is disposed and removed from the plug-in's list at the end of the test.
        /// </summary>
        protected nint CSensor()
        {
            int handle = DictionaryDriver.AddTcpSensor(Address, Device.CommandPort, "");
            Track(new Release(() => DictionaryDriver.Remove(handle)));
            Track(DictionaryDriver.Find(handle));
            return Mem.Struct(new VsxSystemHandle { handle = handle });
        }

        /// <summary>An action run when disposed, for <see cref="Track{T}"/>.</summary>
        protected sealed class Release : IDisposable
        {
            private readonly Action _action;
            public Release(Action action) => _action = action;
            public void Dispose() => _action();
        }

        /// <summary>Waits until <paramref name="condition"/> holds, at most <paramref name="timeoutMs"/>.</summary>
        protected static bool WaitFor(Func<bool> condition, int timeoutMs = 3000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        public virtual void Dispose()
        {
            List<IDisposable> tracked;
            lock (_tracked)
            {
                tracked = new List<IDisposable>(_tracked);
                _tracked.Clear();
            }
            tracked.Reverse();
            foreach (var d in tracked)
            {
                try
                {
                    d.Dispose();
                }
                catch
                {
                    // ends anyway
                }
            }
            Device?.Dispose();
            Device = null;
            Mem.Dispose();
        }
    }
}
