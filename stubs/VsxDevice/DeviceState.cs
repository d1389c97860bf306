// Part of the VSX device stand-in (stubs/VsxDevice): what the device holds. Loaded from the data file (device.xml), changed
// only by requests; every answer is computed from this state.
using System.Diagnostics;
using System.Globalization;
using System.Xml.Linq;

namespace VsxDeviceStandIn
{
    public sealed class DeviceState
    {
        public readonly object Sync = new object();
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        public string SensorType;
        public string SensorName;
        public string Firmware;
        public string MacAddress;
        public string IpAddress;
        public string NetworkMask;
        public string Gateway;
        public byte VsxMajor;
        public byte VsxMinor;
        public string XmlVersion;
        public string LinkSpeed;

        /// <summary>Current parameter set (SETTINGS element), the set saved on the device, and the structure.</summary>
        public XElement Settings;
        public XElement SavedSettings;
        public XElement Structure;
        public XElement Features;
        public XElement StatusTemplate;

        public readonly Dictionary<string, string> Users = new Dictionary<string, string>(StringComparer.Ordinal);
        private Dictionary<string, string> _factoryUsers;
        private (string ip, string mask, string gw) _factoryNetwork;
        public string AuthenticationMode = "None";

        public long FrameCounter;
        public long Requests;
        public int Connections;
        public int LoggedInSessions;

        /// <summary>XML texts received with package id 0 (SendXmlDataMessage) and uploads, newest last.</summary>
        public readonly List<string> RecordedXml = new List<string>();
        public readonly List<string> Uploads = new List<string>();

        public static DeviceState Load(string path)
        {
            var doc = XDocument.Load(path);
            var root = doc.Root ?? throw new InvalidDataException("empty data file");
            var dev = root.Element("DEVICE") ?? throw new InvalidDataException("DEVICE missing");
            var s = new DeviceState
            {
                SensorType = (string)dev.Attribute("Type") ?? "VSX",
                SensorName = (string)dev.Attribute("Name") ?? "VSX",
                Firmware = (string)dev.Attribute("Firmware") ?? "1.0.0",
                MacAddress = (string)dev.Attribute("MacAddress") ?? "02:00:00:00:00:01",
                IpAddress = (string)dev.Attribute("IPAddress") ?? "127.0.0.1",
                NetworkMask = (string)dev.Attribute("Mask") ?? "255.0.0.0",
                Gateway = (string)dev.Attribute("Gateway") ?? "0.0.0.0",
                VsxMajor = byte.Parse((string)dev.Attribute("VsxMajor") ?? "4", CultureInfo.InvariantCulture),
                VsxMinor = byte.Parse((string)dev.Attribute("VsxMinor") ?? "0", CultureInfo.InvariantCulture),
                XmlVersion = (string)dev.Attribute("XmlVersion") ?? "2.0",
                LinkSpeed = (string)dev.Attribute("LinkSpeed") ?? "1000",
                Settings = new XElement(root.Element("SETTINGS") ?? throw new InvalidDataException("SETTINGS missing")),
                Structure = new XElement(root.Element("STRUCTURE") ?? new XElement("STRUCTURE")),
                Features = new XElement(root.Element("FEATURES") ?? new XElement("FEATURES")),
                StatusTemplate = new XElement(root.Element("STATUS") ?? new XElement("STATUS", new XAttribute("Version", "1")))
            };
            s.SavedSettings = new XElement(s.Settings);
            foreach (var u in root.Element("USERS")?.Elements("User") ?? Enumerable.Empty<XElement>())
            {
                s.Users[(string)u.Attribute("Name")] = (string)u.Attribute("Password") ?? string.Empty;
            }
            s._factoryUsers = new Dictionary<string, string>(s.Users);
            s._factoryNetwork = (s.IpAddress, s.NetworkMask, s.Gateway);
            return s;
        }

        public ulong UpTimeMs => (ulong)_clock.ElapsedMilliseconds;

        /// <summary>Finds a parameter by config id and id. Error text when not found.</summary>
        public (XElement config, XElement parameter, string errorId, string errorText) FindParameter(string configId, string parameterId)
        {
            var config = Settings.Elements("Config").FirstOrDefault(c => (string)c.Attribute("Id") == configId);
            var p = config?.Elements("Parameter").FirstOrDefault(e => (string)e.Attribute("Id") == parameterId);
            return p != null ? (config, p, null, null) : (null, null, "UnknownParameter", $"Parameter '{parameterId}' is unknown in configuration '{configId}'");
        }

        public string Value(string configId, string parameterId, string fallback)
        {
            var (_, p, _, _) = FindParameter(configId, parameterId);
            return (string)p?.Attribute("Value") ?? fallback;
        }

        public int IntValue(string configId, string parameterId, int fallback) =>
            int.TryParse(Value(configId, parameterId, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback;

        /// <summary>A copy of the settings where every Value is the Default.</summary>
        public XElement DefaultSettings()
        {
            var copy = new XElement(Settings);
            foreach (var p in copy.Descendants("Parameter"))
            {
                var def = p.Attribute("Default");
                if (def != null)
                {
                    p.SetAttributeValue("Value", def.Value);
                }
            }
            return copy;
        }

        public void FactoryReset()
        {
            Settings = DefaultSettings();
            SavedSettings = new XElement(Settings);
            (IpAddress, NetworkMask, Gateway) = _factoryNetwork;
            Users.Clear();
            foreach (var kv in _factoryUsers)
            {
                Users[kv.Key] = kv.Value;
            }
        }

        /// <summary>Firmware version as one number (major*10000 + minor*100 + patch).</summary>
        public uint FirmwareNumber()
        {
            var parts = Firmware.Split('.');
            uint n = 0;
            for (int i = 0; i < 3; i++)
            {
                n = n * 100 + (i < parts.Length && uint.TryParse(parts[i], out uint v) ? v % 100 : 0);
            }
            return n;
        }

        /// <summary>The status items with their values computed from the state now.</summary>
        public XElement StatusNow()
        {
            var status = new XElement(StatusTemplate);
            ulong now = UpTimeMs;
            foreach (var item in status.Descendants("StatusItem"))
            {
                string source = (string)item.Attribute("Source") ?? string.Empty;
                item.Attribute("Source")?.Remove();
                string value = source switch
                {
                    "UpTimeMs" => now.ToString(CultureInfo.InvariantCulture),
                    "FrameCounter" => FrameCounter.ToString(CultureInfo.InvariantCulture),
                    "Requests" => Requests.ToString(CultureInfo.InvariantCulture),
                    // Warms up from 30 degrees with the frames produced, by 0.01 each, up to 70.
                    "Temperature" => Math.Min(70.0, 30.0 + FrameCounter * 0.01).ToString("0.00", CultureInfo.InvariantCulture),
                    "Connections" => Connections.ToString(CultureInfo.InvariantCulture),
                    "SessionState" => LoggedInSessions > 0 ? "1" : "0",
                    _ => (string)item.Attribute("Value") ?? string.Empty
                };
                item.SetAttributeValue("Value", value);
                item.SetAttributeValue("Timestamp", now.ToString(CultureInfo.InvariantCulture));
            }
            return status;
        }
    }
}
