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
// Frames answered (h = head address, parameter 0x2000; chk = XOR of the preceding bytes):
//   00 FE FE probe, 00 FD FD, 00 FF FF, A8+h ~, A9+h ~            -> 4 bytes (81 AC 00 2D or 81 53 01 chk)
//   80 PP chk / 82 3F SS 00 chk / 84 PP SS 00 00 00 chk (read)     -> [80|n] PP data chk, or FF PP len32 data chk
//   n PP [SS] data chk / 7F PP len32 data chk (write)              -> 81 AC 00 2D or reject 81 53 code chk
//   08 E0 p0..p7 chk (image)  00 E5 E5 (lines)
//   writes of F3 (factory/save/load), F6, F8 (adjust), FB (profile) are commands
//   C4/88/90+h colour (2 B), E8/E4/EC/E0+h lane (3 B)
// Reject codes of the stand-in: 1 not in parameter mode, 4 wrong length, 6 unknown index, 30 refused.
// Undecodable input (bad checksum, unknown frame) is dropped without an answer.
using System.Net;
using System.Net.Sockets;

namespace PxvSensor
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: PxvSensor <port> [--exit-on-stdin-close]");
                return 2;
            }

            string dataFile = Path.Combine(AppContext.BaseDirectory, "parameters.txt");
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--exit-on-stdin-close":
                        new Thread(() =>
                        {
                            while (Console.In.Read() >= 0)
                            {
                            }
                            Environment.Exit(0);
                        }) { IsBackground = true }.Start();
                        break;
                    default:
                        Console.Error.WriteLine("unknown argument " + args[i]);
                        return 2;
                }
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
