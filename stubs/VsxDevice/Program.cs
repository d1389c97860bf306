// VSX device stand-in: a small console program that stands in for a VSX sensor device on 127.0.0.1 (or another address)
// for the driver's end-to-end runs. It is NOT the device: it is the peer, written from what the driver sends and reads
// back (the 12-byte frames and the XML requests and replies).
// It answers the UDP lookup (50004) and broadcasts (50005) with its connections list (command port, TLS port, firmware
// port) and MAC, serves the TCP command connection (12-byte "PF" frames) and TLS on the listed port (self-signed
// certificate made at start), holds a small parameter set loaded from device.xml and changes it on request, and pushes
// images, results, logs, status and dynamic containers on a test's request or at an interval.
// Every answer is computed from what it received and what it holds. Arguments: see StandInOptions.Usage.
using System.Text;

namespace VsxDeviceStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Contains("--help") || args.Contains("-h"))
            {
                Console.WriteLine(StandInOptions.Usage);
                return 0;
            }
            StandInOptions options;
            try
            {
                options = StandInOptions.Parse(args);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(StandInOptions.Usage);
                return 2;
            }
            Console.OutputEncoding = new UTF8Encoding(false);
            using var device = new StandInDevice(options);
            var gate = new object();
            device.Report += line =>
            {
                lock (gate)
                {
                    Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} {line}");
                }
            };
            try
            {
                device.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("VsxDevice: cannot start: " + e.Message);
                return 1;
            }
            Console.WriteLine(device.ReadyLine());
            using var stop = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
            stop.Wait();
            return 0;
        }
    }
}
