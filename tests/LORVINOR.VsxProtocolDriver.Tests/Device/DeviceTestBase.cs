using System.Collections.Concurrent;
using System.Diagnostics;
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
    /// broadcast, HTTP and control port off (the control commands run in-process through <see cref="Control"/>).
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
            ControlPort = -1,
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

        /// <summary>One control command of the stand-in (push, recorded, uploads, state, param, drop, drop-next, silent, refuse).</summary>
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
        }
    }
}
