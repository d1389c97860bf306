// Part of the VSX device stand-in (stubs/VsxDevice): command-line settings.
using System.Globalization;

namespace VsxDeviceStandIn
{
    public sealed class StandInOptions
    {
        public string Address = "127.0.0.1";
        public int CommandPort = 50005;
        public int LookupPort = 50004;
        public int BroadcastPort = 50005;
        public int TlsPort = 50006;
        public int FirmwarePort = 50010;
        public int HttpPort = 80;
        public string DataFile = Path.Combine(AppContext.BaseDirectory, "device.xml");
        /// <summary>List the command connection as TLS (on the TLS port) instead of plain.</summary>
        public bool SecureCommand;
        /// <summary>List the TLS port as the Answer connection (default on).</summary>
        public bool ListAnswer = true;
        /// <summary>Interval of pushed frames in ms (0 = only on request) and the kinds pushed each time.</summary>
        public int IntervalMs;
        public string IntervalKinds = "container";
        /// <summary>Firmware update takes the rescue path (feature SecureFirmwareUpdate = WWWWW).</summary>
        public bool RescueFirmware;
        /// <summary>Session lifetime reported in seconds.</summary>
        public int SessionLifetimeS = 300;

        public static string Usage =>
            "VsxDevice [--address 127.0.0.1] [--port 50005] [--lookup-port 50004] [--broadcast-port 50005] [--tls-port 50006]\n" +
            "          [--firmware-port 50010] [--http-port 80]\n" +
            "          [--secure-command] [--no-answer] [--interval-ms 0] [--interval-kinds container,image,result,log,region]\n" +
            "          [--rescue-firmware] [--session-lifetime 300]\n" +
            "Ports given as 0 are chosen by the system; the line 'READY ...' on stdout lists the ports in use.\n" +
            "A port of -1 switches that service off (TLS, firmware, HTTP, lookup, broadcast).";

        public static StandInOptions Parse(string[] args)
        {
            var o = new StandInOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{a} needs a value");
                int NextInt() => int.Parse(Next(), CultureInfo.InvariantCulture);
                switch (a)
                {
                    case "--address": o.Address = Next(); break;
                    case "--port": o.CommandPort = NextInt(); break;
                    case "--lookup-port": o.LookupPort = NextInt(); break;
                    case "--broadcast-port": o.BroadcastPort = NextInt(); break;
                    case "--tls-port": o.TlsPort = NextInt(); break;
                    case "--firmware-port": o.FirmwarePort = NextInt(); break;
                    case "--http-port": o.HttpPort = NextInt(); break;
                    case "--secure-command": o.SecureCommand = true; break;
                    case "--no-answer": o.ListAnswer = false; break;
                    case "--interval-ms": o.IntervalMs = NextInt(); break;
                    case "--interval-kinds": o.IntervalKinds = Next(); break;
                    case "--rescue-firmware": o.RescueFirmware = true; break;
                    case "--session-lifetime": o.SessionLifetimeS = NextInt(); break;
                    default: throw new ArgumentException($"unknown argument {a}");
                }
            }
            return o;
        }
    }
}
