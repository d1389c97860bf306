// PxvSensor: a stand-in for a PxV-family sensor (PGV-like, a code band in its image), NOT the sensor.
// It listens on a TCP port of 127.0.0.1 and answers the PxV frames a driver sends over TCP,
// computing each answer from the parameters it holds (parameters.txt, description.xml beside
// the program) and from what it receives.
//
// Usage: PxvSensor <port> [--exit-on-stdin-close]
//   <port>   TCP port on 127.0.0.1; 0 picks a free one. The first stdout line is
//            "PxvSensor listening on 127.0.0.1:<port>".
//   --exit-on-stdin-close  ends the stand-in when its standard input closes (for a parent that starts it)
//
// Frames answered (chk = XOR of the preceding bytes; the stand-in reads it without checking it):
//   00 FE FE probe, 00 FD FD, 00 FF FF, A8 57 (parameter mode)     -> 4 bytes (81 AC 00 2D or 81 53 01 chk)
//   80 PP chk (read)                                                -> [80|n] PP data chk, FF PP len32 data chk or reject
//   n PP data chk / 7F PP len32 data chk (write)                    -> 81 AC 00 2D or reject 81 53 code chk
//   08 E0 p0..p7 chk (image)  00 E5 E5 (lines)
//   writes of F3 (factory/save/load), F6, F8 (adjust), FB (profile) are commands
// Reject codes of the stand-in: 1 not in parameter mode (probe), 30 refused (a parameter it does not hold, read-only
// parameter, unknown command value).
using System.Net;
using System.Net.Sockets;

namespace PxvSensor
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string dataFile = Path.Combine(AppContext.BaseDirectory, "parameters.txt");
            if (args.Contains("--exit-on-stdin-close"))
            {
                new Thread(() =>
                {
                    while (Console.In.Read() >= 0)
                    {
                    }
                    Environment.Exit(0);
                }) { IsBackground = true }.Start();
            }

            var sensor = new SensorModel(dataFile);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("PxvSensor listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            Console.Out.Flush();

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                var thread = new Thread(() => new FrameHandler(client, sensor).Run()) { IsBackground = true };
                thread.Start();
            }
        }
    }
}
