// Part of the VSX device stand-in (stubs/VsxDevice): the listeners (TCP command, TLS, firmware, UDP lookup and broadcast,
// HTTP getstatus.json during a rescue update) and the handling of every request.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace VsxDeviceStandIn
{
    /// <summary>One open TCP or TLS connection of a driver.</summary>
    public sealed class Connection
    {
        public int Number;
        /// <summary>"command" (plain command port), "tls" (TLS port) or "firmware".</summary>
        public string Kind;
        public TcpClient Client;
        public Stream Stream;
        public bool LoggedIn;
        public string User;
        public bool Subscribed;
        public bool Closed;
        private readonly SemaphoreSlim _write = new SemaphoreSlim(1, 1);

        public async Task SendAsync(byte[] frame)
        {
            await _write.WaitAsync();
            try
            {
                await Stream.WriteAsync(frame);
                await Stream.FlushAsync();
            }
            finally
            {
                _write.Release();
            }
        }

        public void Close()
        {
            Closed = true;
            try
            {
                Client.Client.Shutdown(SocketShutdown.Both);
            }
            catch
            {
                // already closed
            }
            Client.Close();
        }
    }

    public sealed class StandInDevice : IDisposable
    {
        public readonly StandInOptions Options;
        public readonly DeviceState State;

        public int CommandPort { get; private set; }
        public int TlsPort { get; private set; }
        public int FirmwarePort { get; private set; }
        public int LookupPort { get; private set; }
        public int BroadcastPort { get; private set; }
        public int HttpPort { get; private set; }

        /// <summary>Every line the stand-in reports (stdout in the console program).</summary>
        public event Action<string> Report;

        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly List<Connection> _connections = new List<Connection>();
        private readonly List<IDisposable> _resources = new List<IDisposable>();
        private IPAddress _address;
        private TcpListener _command, _tls, _firmware;
        private UdpClient _lookup, _broadcast, _broadcastSender;
        private X509Certificate2 _certificate;
        private int _connectionNumber;
        private int _logLine;
        private volatile bool _silent;
        private volatile bool _dropNext;
        private volatile string _refuse;
        private int _rescueStep;
        private TcpListener _http;
        private Timer _intervalTimer;

        public StandInDevice(StandInOptions options)
        {
            Options = options;
            State = DeviceState.Load(options.DataFile);
            if (options.RescueFirmware)
            {
                State.Features.Elements("FEATURE").Single(e => (string)e.Attribute("Id") == "SecureFirmwareUpdate").SetAttributeValue("ParameterAccess", "WWWWW");
            }
        }

        private void Say(string line) => Report?.Invoke(line);

        public void Start()
        {
            _address = IPAddress.Parse(Options.Address);
            _certificate = MakeCertificate(_address);
            var ct = _cts.Token;

            _command = Listen(Options.CommandPort);
            CommandPort = ((IPEndPoint)_command.LocalEndpoint).Port;
            _ = AcceptLoop(_command, "command", ct);
            if (Options.TlsPort >= 0)
            {
                _tls = Listen(Options.TlsPort);
                TlsPort = ((IPEndPoint)_tls.LocalEndpoint).Port;
                _ = AcceptLoop(_tls, "tls", ct);
            }
            if (Options.FirmwarePort >= 0)
            {
                _firmware = Listen(Options.FirmwarePort);
                FirmwarePort = ((IPEndPoint)_firmware.LocalEndpoint).Port;
                _ = AcceptLoop(_firmware, "firmware", ct);
            }
            if (Options.LookupPort >= 0)
            {
                _lookup = new UdpClient(new IPEndPoint(_address, Options.LookupPort));
                LookupPort = ((IPEndPoint)_lookup.Client.LocalEndPoint).Port;
                _resources.Add(_lookup);
                _ = UdpLoop(_lookup, false, ct);
            }
            if (Options.BroadcastPort >= 0)
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.EnableBroadcast = true;
                socket.Bind(new IPEndPoint(IPAddress.Any, Options.BroadcastPort));
                _broadcast = new UdpClient { Client = socket };
                BroadcastPort = ((IPEndPoint)socket.LocalEndPoint).Port;
                _broadcastSender = new UdpClient(new IPEndPoint(_address, 0)) { EnableBroadcast = true };
                _resources.Add(_broadcast);
                _resources.Add(_broadcastSender);
                _ = UdpLoop(_broadcast, true, ct);
            }
            if (Options.LookupPort >= 0 || Options.BroadcastPort >= 0)
            {
                // The driver collects lookup answers for 200 ms only: build one answer now, so the first is not late.
                lock (State.Sync)
                {
                    Frame.Build(TypeCode.Xml, 0, Replies.Bytes(Replies.SensorInformation(State, "SensorInformation",
                        Options, CommandPort, TlsPort, FirmwarePort)), State.VsxMajor, State.VsxMinor);
                }
            }
            HttpPort = Options.HttpPort;
            if (Options.IntervalMs > 0)
            {
                _intervalTimer = new Timer(_ => IntervalPush(), null, Options.IntervalMs, Options.IntervalMs);
            }
        }

        public string ReadyLine()
        {
            static string P(int option, int port) => option < 0 ? "off" : port.ToString(CultureInfo.InvariantCulture);
            return $"READY address={Options.Address} command={CommandPort} lookup={P(Options.LookupPort, LookupPort)} " +
                   $"broadcast={P(Options.BroadcastPort, BroadcastPort)} tls={P(Options.TlsPort, TlsPort)} firmware={P(Options.FirmwarePort, FirmwarePort)} " +
                   $"http={P(Options.HttpPort, HttpPort)} mac={State.MacAddress}";
        }

        private TcpListener Listen(int port)
        {
            var l = new TcpListener(_address, port);
            l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            l.Start();
            return l;
        }

        private static X509Certificate2 MakeCertificate(IPAddress address)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=VSX device stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
            var san = new SubjectAlternativeNameBuilder();
            san.AddIpAddress(address);
            request.CertificateExtensions.Add(san.Build());
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }

        // ------------------------------------------------------------------ TCP / TLS connections

        private async Task AcceptLoop(TcpListener listener, string kind, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(ct);
                }
                catch
                {
                    return;
                }
                _ = Task.Run(() => Serve(client, kind, ct));
            }
        }

        private async Task Serve(TcpClient client, string kind, CancellationToken ct)
        {
            client.NoDelay = true;
            var conn = new Connection { Number = Interlocked.Increment(ref _connectionNumber), Kind = kind, Client = client };
            try
            {
                Stream stream = client.GetStream();
                if (kind == "tls")
                {
                    var ssl = new SslStream(stream, false);
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificate = _certificate,
                        ClientCertificateRequired = false,
                        CertificateRevocationCheckMode = X509RevocationMode.NoCheck
                    }, ct);
                    Say($"connection {conn.Number} ({kind}) TLS {ssl.SslProtocol} established");
                    stream = ssl;
                }
                conn.Stream = stream;
                lock (_connections)
                {
                    _connections.Add(conn);
                    State.Connections = _connections.Count;
                }
                Say($"connection {conn.Number} ({kind}) from {client.Client.RemoteEndPoint}");
                while (!ct.IsCancellationRequested)
                {
                    var frame = await Frame.ReadAsync(stream, ct);
                    if (frame == null)
                    {
                        break;
                    }
                    await HandleFrame(conn, frame);
                    if (conn.Closed)
                    {
                        break;
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is OperationCanceledException || e is SocketException)
            {
                // connection ended
            }
            catch (Exception e)
            {
                Say($"connection {conn.Number} ({kind}) error: {e.Message}");
            }
            finally
            {
                lock (_connections)
                {
                    _connections.Remove(conn);
                    State.Connections = _connections.Count;
                }
                if (conn.LoggedIn)
                {
                    Interlocked.Decrement(ref State.LoggedInSessions);
                }
                conn.Close();
                Say($"connection {conn.Number} ({kind}) closed");
            }
        }

        private async Task SendAsync(Connection conn, ushort type, ushort id, byte[] payload)
        {
            await conn.SendAsync(Frame.Build(type, id, payload, State.VsxMajor, State.VsxMinor));
        }

        private async Task HandleFrame(Connection conn, Frame frame)
        {
            Interlocked.Increment(ref State.Requests);
            if (_dropNext)
            {
                _dropNext = false;
                Say($"connection {conn.Number}: dropped on request type {frame.Type} id {frame.Id}");
                conn.Close();
                return;
            }
            if (_silent)
            {
                Say($"connection {conn.Number}: silent, type {frame.Type} id {frame.Id} not answered");
                return;
            }
            switch (frame.Type)
            {
                case TypeCode.Xml:
                case TypeCode.DeviceStatus:
                    await HandleXml(conn, frame);
                    break;
                case TypeCode.Session:
                    await HandleSession(conn, frame);
                    break;
                case TypeCode.Image:
                    await RecordUpload(Pushes.DescribeImage(frame.Payload));
                    break;
                case TypeCode.Container:
                    await RecordUpload(Pushes.DescribeContainer(frame.Payload));
                    break;
                case TypeCode.Firmware:
                    await HandleFirmware(conn, frame.Payload);
                    break;
            }
        }

        private async Task RecordUpload(string description)
        {
            lock (State.Sync)
            {
                State.Uploads.Add(description);
            }
            Say("upload: " + description);
            await PushAsync("log", "INFO", "Upload received: " + description);
        }

        // ------------------------------------------------------------------ XML requests (types 1 and 23)

        private async Task HandleXml(Connection conn, Frame frame)
        {
            string xml = Encoding.UTF8.GetString(frame.Payload).TrimEnd('\0');
            var req = Request.Parse(xml);
            if (frame.Id == 0 && frame.Type == TypeCode.Xml)
            {
                // Package id 0 on TCP: SendXmlDataMessage (fire and forget), recorded.
                Record(xml);
                return;
            }
            XElement reply;
            lock (State.Sync)
            {
                reply = Dispatch(conn, req);
            }
            Say($"connection {conn.Number}: {req.Modifier} (type {frame.Type}, id {frame.Id}) -> {(string)reply.Attribute("Function")}");
            await SendAsync(conn, frame.Type, frame.Id, Replies.Bytes(reply));
        }

        private void Record(string xml)
        {
            lock (State.Sync)
            {
                State.RecordedXml.Add(xml);
            }
            Say("recorded xml: " + xml);
        }

        private XElement Dispatch(Connection conn, Request req)
        {
            string m = req.Modifier;
            var s = State;
            if (_refuse != null && m.Equals(_refuse, StringComparison.OrdinalIgnoreCase))
            {
                return Replies.Error(s, m, "Refused", $"The device refuses '{m}'");
            }
            if (req.Is("GetAllData"))
            {
                return Replies.AllData(s, "GetAllData");
            }
            if (req.Is("LoadSensorSettingsState"))
            {
                s.Settings = new XElement(s.SavedSettings);
                return Replies.AllData(s, "LoadSensorSettingsState");
            }
            if (req.Is("LoadDefaultState"))
            {
                s.Settings = s.DefaultSettings();
                return Replies.AllData(s, "LoadDefaultState");
            }
            if (req.Is("SaveSensorSettingsState"))
            {
                s.SavedSettings = new XElement(s.Settings);
                return Replies.Vsx(s, "SaveSensorSettingsState", m);
            }
            if (req.Is("TaughtInOriginal"))
            {
                s.FactoryReset();
                return Replies.Vsx(s, "TaughtInOriginal", m);
            }
            if (req.Is("NetworkSetting"))
            {
                return Replies.Network(s, m);
            }
            if (req.Is("SetNetworkSetting"))
            {
                ApplyNetwork(req);
                return Replies.Vsx(s, "Accept", m);
            }
            if (req.Is("Version"))
            {
                return Replies.Version(s, m);
            }
            if (req.Is("Echo"))
            {
                return Replies.Vsx(s, "Echo", m);
            }
            if (req.Is("GetSensorStatus"))
            {
                return Replies.Status(s, "GetSensorStatus", m);
            }
            if (req.Is("SubscribeSensorStatus"))
            {
                conn.Subscribed = true;
                return Replies.Status(s, "DeviceStatus", m);
            }
            if (req.Is("UnsubscribeSensorStatus"))
            {
                conn.Subscribed = false;
                return Replies.Vsx(s, "UnsubscribeSensorStatus", m);
            }
            if (req.Is("TestSystem"))
            {
                // Test-system command: Reverse gives the input reversed, status 0; other commands status 2 (unknown).
                string command = req.Get("Command"), input = req.Get("InputValue") ?? string.Empty;
                bool reverse = command.Equals("Reverse", StringComparison.OrdinalIgnoreCase);
                return Replies.TestSystem(s, m, command, input, reverse ? new string(input.Reverse().ToArray()) : string.Empty, reverse ? "0" : "2");
            }
            if (req.Is("GetData"))
            {
                return GetParameters(req);
            }
            if (req.Is("SetData"))
            {
                return SetParameters(req);
            }
            return Replies.Error(s, m, "UnknownModifier", $"Modifier '{m}' is not supported by this device");
        }

        private XElement GetParameters(Request req)
        {
            var found = new List<(XElement, XElement)>();
            foreach (var (configId, parameterId, _) in req.Parameters)
            {
                var (config, parameter, errorId, errorText) = State.FindParameter(configId, parameterId);
                if (parameter == null)
                {
                    return Replies.Error(State, req.Modifier, errorId, errorText);
                }
                found.Add((config, parameter));
            }
            return Replies.SingleData(State, "GetData", req.Modifier, found);
        }

        /// <summary>Stores the values as received; an unknown parameter gives the error.</summary>
        private XElement SetParameters(Request req)
        {
            foreach (var (configId, parameterId, value) in req.Parameters.Where(p => p.Value != null))
            {
                var (_, parameter, errorId, errorText) = State.FindParameter(configId, parameterId);
                if (parameter == null)
                {
                    return Replies.Error(State, req.Modifier, errorId, errorText);
                }
                parameter.SetAttributeValue("Value", value);
            }
            // SetData is answered with the whole set, Reply SetData.
            return Replies.AllData(State, "SetData");
        }

        private void ApplyNetwork(Request req)
        {
            string ip = req.Get("IPAddress");
            string mask = req.Get("Mask");
            string gw = req.Get("Gateway");
            State.IpAddress = ip;
            State.NetworkMask = mask;
            State.Gateway = gw;
            Say($"network settings now {ip} {mask} {gw}");
        }

        // ------------------------------------------------------------------ sessions (type 25)

        private async Task HandleSession(Connection conn, Frame frame)
        {
            var req = Request.Parse(Encoding.UTF8.GetString(frame.Payload).TrimEnd('\0'));
            string type = req.Get("Type");
            XElement reply;
            lock (State.Sync)
            {
                reply = Session(conn, req, type);
            }
            Say($"connection {conn.Number}: session {type} (id {frame.Id}) -> {(string)reply.Attribute("Type")} {(string)reply.Attribute("Status")} {(string)reply.Attribute("Text")}");
            await SendAsync(conn, TypeCode.Session, frame.Id, Replies.Bytes(reply));
        }

        private static string DecodePassword(string base64) => Encoding.ASCII.GetString(Convert.FromBase64String(base64));

        private XElement Session(Connection conn, Request req, string type)
        {
            var s = State;
            int life = Options.SessionLifetimeS;
            switch (type)
            {
                case "Login":
                    {
                        string user = req.Get("User");
                        string password = DecodePassword(req.Get("Password"));
                        if (!s.Users.TryGetValue(user, out var stored) || stored != password)
                        {
                            return Replies.Session("Login", false, "Wrong user name or password", 0);
                        }
                        if (!conn.LoggedIn)
                        {
                            Interlocked.Increment(ref s.LoggedInSessions);
                        }
                        conn.LoggedIn = true;
                        conn.User = user;
                        return Replies.Session("Login", true, $"User {user} logged in", life);
                    }
                case "Logout":
                    conn.LoggedIn = false;
                    Interlocked.Decrement(ref s.LoggedInSessions);
                    return Replies.Session("Logout", true, $"User {conn.User} logged out", 0);
                case "Initialize":
                    {
                        s.Users["admin"] = DecodePassword(req.Get("Password"));
                        s.AuthenticationMode = req.Get("Mode") ?? s.AuthenticationMode;
                        return Replies.Session("Initialize", true, $"Initialized, authentication mode {s.AuthenticationMode}", life);
                    }
                default: // SetPassword
                    {
                        string authUser = req.Get("User");
                        string forUser = req.Get("ForUser");
                        string authPassword = DecodePassword(req.Get("Password"));
                        if (!s.Users.TryGetValue(authUser, out var stored) || stored != authPassword)
                        {
                            return Replies.Session("NoCredential", false, "Authorization failed", 0);
                        }
                        s.Users[forUser] = DecodePassword(req.Get("NewPassword"));
                        return Replies.Session("SetPassword", true, $"Password of {forUser} set", life);
                    }
            }
        }

        // ------------------------------------------------------------------ firmware (type 11) and HTTP status

        /// <summary>Accepts a file that holds four int32 version fields (offsets 18, 22, 26, 30) in 0..9999.</summary>
        public static (bool ok, string reason, string version) CheckFirmware(byte[] file)
        {
            if (file.Length < 34)
            {
                return (false, $"File too short for the version fields ({file.Length} bytes)", null);
            }
            var v = new int[4];
            for (int i = 0; i < 4; i++)
            {
                v[i] = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(18 + 4 * i));
                if (v[i] < 0 || v[i] > 9999)
                {
                    return (false, $"Version field {i} out of range ({v[i]})", null);
                }
            }
            return (true, null, string.Join(".", v));
        }

        private byte[] StatusFrame(string type, string version, string state, string text) =>
            Frame.Build(TypeCode.Status, 0, Replies.Bytes(Replies.StatusData(type, State.SensorName, State.SensorType, version, "Firmware", state, text)), State.VsxMajor, State.VsxMinor);

        private async Task HandleFirmware(Connection conn, byte[] file)
        {
            var (ok, reason, version) = CheckFirmware(file);
            Say($"connection {conn.Number}: firmware file {file.Length} bytes -> {(ok ? "version " + version : "rejected: " + reason)}");
            await conn.SendAsync(StatusFrame("UPDATE", version ?? State.Firmware, "BUSY", $"Received {file.Length} bytes"));
            if (!ok)
            {
                await conn.SendAsync(StatusFrame("UPDATE_ALL", State.Firmware, "ERROR", "File rejected: " + reason));
                return;
            }
            if (Options.RescueFirmware)
            {
                await conn.SendAsync(StatusFrame("UPDATE", version, "BUSY", "Restarting into the rescue system"));
                _ = Task.Run(() => RescueAsync(version));
                return;
            }
            int sum = 0;
            foreach (byte b in file)
            {
                sum = (sum + b) & 0xFFFF;
            }
            await conn.SendAsync(StatusFrame("UPDATE", version, "BUSY", $"Checksum 0x{sum:X4}"));
            await conn.SendAsync(StatusFrame("UPDATE", version, "OK", "Written"));
            lock (State.Sync)
            {
                State.Firmware = version;
            }
            await conn.SendAsync(StatusFrame("UPDATE_ALL", version, "OK", $"Firmware {version} installed"));
        }

        /// <summary>Rescue path: drop every connection, serve getstatus.json (2 answers), stop serving, keep the MAC.</summary>
        private async Task RescueAsync(string version)
        {
            await Task.Delay(300);
            _rescueStep = 0;
            DropAll();
            if (Options.HttpPort >= 0)
            {
                _http = Listen(Options.HttpPort);
                HttpPort = ((IPEndPoint)_http.LocalEndpoint).Port;
                Say($"rescue: serving getstatus.json on port {HttpPort}");
                await HttpLoop(_http, version);
            }
            lock (State.Sync)
            {
                State.Firmware = version;
            }
            Say($"rescue: firmware {version} installed, device back");
        }

        private async Task HttpLoop(TcpListener listener, string version)
        {
            const int answers = 2;
            while (_rescueStep < answers && !_cts.IsCancellationRequested)
            {
                using var client = await listener.AcceptTcpClientAsync(_cts.Token);
                var stream = client.GetStream();
                var buffer = new byte[4096];
                int n = 0;
                using (var timeout = new CancellationTokenSource(2000))
                {
                    while (n < buffer.Length)
                    {
                        int r = await stream.ReadAsync(buffer.AsMemory(n), timeout.Token);
                        if (r == 0)
                        {
                            break;
                        }
                        n += r;
                        if (Encoding.ASCII.GetString(buffer, 0, n).Contains("\r\n\r\n"))
                        {
                            break;
                        }
                    }
                }
                string requestLine = Encoding.ASCII.GetString(buffer, 0, n).Split("\r\n")[0];
                int step = ++_rescueStep;
                // Status 1 installing, 2 finished; LastResult counts the answers.
                string body = step < answers
                    ? $"{{\"Status\":1,\"Msg\":\"Installing firmware {version}: {step * 100 / answers}%\",\"Error\":0,\"LastResult\":{step}}}"
                    : $"{{\"Status\":2,\"Msg\":\"Firmware {version} installed, restarting\",\"Error\":0,\"LastResult\":{step}}}";
                byte[] bodyBytes = Encoding.ASCII.GetBytes(body);
                string head = $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {bodyBytes.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                await stream.WriteAsync(bodyBytes);
                Say($"rescue: {requestLine} -> {body}");
            }
            listener.Stop();
        }

        // ------------------------------------------------------------------ UDP lookup and broadcast

        private async Task UdpLoop(UdpClient udp, bool broadcast, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult r;
                try
                {
                    r = await udp.ReceiveAsync(ct);
                }
                catch (Exception e) when (e is OperationCanceledException || e is ObjectDisposedException)
                {
                    return;
                }
                await HandleDatagram(udp, broadcast, r);
            }
        }

        private async Task HandleDatagram(UdpClient udp, bool broadcast, UdpReceiveResult r)
        {
            var frame = Frame.Parse(r.Buffer);
            if (_silent)
            {
                return;
            }
            var req = Request.Parse(Encoding.UTF8.GetString(frame.Payload).TrimEnd('\0'));
            if (req.Is("SetNetworkSetting"))
            {
                lock (State.Sync)
                {
                    // A broadcast setting is meant for the device whose MAC address it names.
                    if (string.Equals(req.Get("MacAddress"), State.MacAddress, StringComparison.OrdinalIgnoreCase))
                    {
                        ApplyNetwork(req);
                    }
                }
                return;
            }
            XElement reply;
            lock (State.Sync)
            {
                reply = Replies.SensorInformation(State, req.Modifier, Options, CommandPort, TlsPort, FirmwarePort);
            }
            byte[] answer = Frame.Build(TypeCode.Xml, frame.Id, Replies.Bytes(reply), State.VsxMajor, State.VsxMinor);
            await udp.SendAsync(answer, answer.Length, r.RemoteEndPoint);
            if (broadcast)
            {
                // The driver's broadcast receiver (bound to Any:<its sender port>) only sees broadcasts.
                await _broadcastSender.SendAsync(answer, answer.Length, new IPEndPoint(IPAddress.Broadcast, r.RemoteEndPoint.Port));
            }
            Say($"udp: {(broadcast ? "broadcast" : "lookup")} {req.Modifier} from {r.RemoteEndPoint} answered");
        }

        // ------------------------------------------------------------------ pushes

        private Connection PushTarget()
        {
            lock (_connections)
            {
                var open = _connections.Where(c => !c.Closed && c.Kind != "firmware").ToList();
                if (Options.ListAnswer && !Options.SecureCommand)
                {
                    var answer = open.LastOrDefault(c => c.Kind == "tls");
                    if (answer != null)
                    {
                        return answer;
                    }
                }
                return open.LastOrDefault();
            }
        }

        private void IntervalPush()
        {
            foreach (var kind in Options.IntervalKinds.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                _ = PushAsync(kind, null, null);
            }
        }

        /// <summary>Pushes one frame computed from the state; returns what was sent.</summary>
        public async Task<string> PushAsync(string kind, string arg, string text)
        {
            if (kind.Equals("status", StringComparison.OrdinalIgnoreCase))
            {
                int n = await PushStatusAsync("Status");
                return $"status pushed to {n} subscribed connection(s)";
            }
            var target = PushTarget();
            if (target == null)
            {
                return "no connection";
            }
            ushort type;
            byte[] payload;
            string description;
            lock (State.Sync)
            {
                int w = State.IntValue("Camera", "ImageWidth", 64), h = State.IntValue("Camera", "ImageHeight", 48);
                long fc = kind.Equals("log", StringComparison.OrdinalIgnoreCase) ? State.FrameCounter : ++State.FrameCounter;
                switch (kind.ToLowerInvariant())
                {
                    case "image":
                        {
                            string name = arg ?? "mono8";
                            int format = Pushes.Image2Formats[name];
                            type = TypeCode.Image2;
                            payload = Pushes.Image2(format, w, h, fc);
                            description = $"image {name} ({format}) {w}x{h} frame {fc}";
                            break;
                        }
                    case "region":
                        type = TypeCode.ImageRegion;
                        payload = Pushes.Region(w, h, fc);
                        description = $"region {w}x{h} frame {fc}";
                        break;
                    case "result":
                        type = TypeCode.Result;
                        payload = Encoding.UTF8.GetBytes(Pushes.Result(State, fc));
                        description = $"result frame {fc}";
                        break;
                    case "log":
                        {
                            string level = arg ?? "INFO";
                            int line = Interlocked.Increment(ref _logLine);
                            string message = text ?? $"Log message {line} at frame {fc}";
                            type = TypeCode.Log;
                            payload = Encoding.UTF8.GetBytes(Replies.Text(Replies.LogData(level, "0", line, message, State.UpTimeMs)));
                            description = $"log {level} {line}: {message}";
                            break;
                        }
                    case "container":
                        {
                            bool olr2 = string.Equals(arg, "olr2", StringComparison.OrdinalIgnoreCase);
                            type = TypeCode.Container;
                            payload = olr2 ? Pushes.Olr2Container(State, fc) : Pushes.Container(State, fc);
                            description = $"container{(olr2 ? " olr2" : "")} frame {fc} {w}x{h} ({payload.Length} bytes)";
                            break;
                        }
                    default:
                        return $"unknown push kind {kind}";
                }
            }
            try
            {
                await SendAsync(target, type, 0, payload);
            }
            catch (Exception e)
            {
                return $"push failed: {e.Message}";
            }
            Say($"pushed {description} on connection {target.Number}");
            return description;
        }

        private async Task<int> PushStatusAsync(string reply)
        {
            List<Connection> subscribed;
            lock (_connections)
            {
                subscribed = _connections.Where(c => c.Subscribed && !c.Closed).ToList();
            }
            if (subscribed.Count == 0)
            {
                return 0;
            }
            byte[] payload;
            lock (State.Sync)
            {
                payload = Replies.Bytes(Replies.Status(State, "DeviceStatus", reply));
            }
            foreach (var c in subscribed)
            {
                try
                {
                    await SendAsync(c, TypeCode.DeviceStatus, 0, payload);
                }
                catch
                {
                    // connection is going away
                }
            }
            return subscribed.Count;
        }

        public int DropAll()
        {
            List<Connection> all;
            lock (_connections)
            {
                all = _connections.ToList();
            }
            foreach (var c in all)
            {
                c.Close();
            }
            Say($"dropped {all.Count} connection(s)");
            return all.Count;
        }

        /// <summary>One control command of a test hosting the stand-in; the answer starts with OK or ERR.</summary>
        public async Task<string> ControlAsync(string line)
        {
            var words = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0].ToLowerInvariant())
            {
                case "push":
                    {
                        string result = await PushAsync(words[1], words.Length > 2 ? words[2] : null, words.Length > 3 ? words[3] : null);
                        return (result.StartsWith("unknown") || result.StartsWith("no ") || result.StartsWith("push failed") ? "ERR " : "OK ") + result;
                    }
                case "recorded":
                    lock (State.Sync)
                    {
                        return $"OK {State.RecordedXml.Count} {State.RecordedXml.LastOrDefault()?.Replace('\n', ' ').Replace('\r', ' ')}";
                    }
                case "uploads":
                    lock (State.Sync)
                    {
                        return $"OK {State.Uploads.Count} {State.Uploads.LastOrDefault()}";
                    }
                case "state":
                    lock (State.Sync)
                    {
                        return $"OK frame={State.FrameCounter} firmware={State.Firmware} ip={State.IpAddress} mask={State.NetworkMask} gw={State.Gateway} " +
                               $"mac={State.MacAddress} connections={State.Connections} loggedin={State.LoggedInSessions} requests={State.Requests}";
                    }
                case "param":
                    lock (State.Sync)
                    {
                        var (_, p, errorId, errorText) = State.FindParameter(words[1], words[2]);
                        return p == null ? $"ERR {errorId} {errorText}" : $"OK {(string)p.Attribute("Value")}";
                    }
                case "drop-next":
                    _dropNext = true;
                    return "OK next request drops its connection";
                case "silent":
                    _silent = words.Length > 1 && words[1].Equals("on", StringComparison.OrdinalIgnoreCase);
                    return $"OK silent {(_silent ? "on" : "off")}";
                case "refuse":
                    _refuse = words[1];
                    return $"OK refuse {_refuse}";
                default:
                    return $"ERR unknown command {words[0]}";
            }
        }

        public void Dispose()
        {
            _cts.Cancel();
            _intervalTimer?.Dispose();
            foreach (var l in new[] { _command, _tls, _firmware, _http })
            {
                l?.Stop();
            }
            foreach (var r in _resources)
            {
                r.Dispose();
            }
            DropAll();
            _certificate?.Dispose();
        }
    }
}
