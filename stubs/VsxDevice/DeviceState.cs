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
        public bool Initialized;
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

        public XElement FindConfig(XElement settings, string configId) =>
            settings.Elements("Config").FirstOrDefault(c => (string)c.Attribute("Id") == configId);

        /// <summary>Finds a parameter by id; with a config id only inside that config. Error text when not found.</summary>
        public (XElement config, XElement parameter, string errorId, string errorText) FindParameter(string configId, string parameterId)
        {
            IEnumerable<XElement> configs = Settings.Elements("Config");
            if (!string.IsNullOrEmpty(configId))
            {
                var config = FindConfig(Settings, configId);
                if (config == null)
                {
                    return (null, null, "UnknownConfiguration", $"Configuration '{configId}' is unknown");
                }
                configs = new[] { config };
            }
            foreach (var c in configs)
            {
                var p = c.Elements("Parameter").FirstOrDefault(e => (string)e.Attribute("Id") == parameterId);
                if (p != null)
                {
                    return (c, p, null, null);
                }
            }
            return (null, null, "UnknownParameter", $"Parameter '{parameterId}' is unknown" + (string.IsNullOrEmpty(configId) ? string.Empty : $" in configuration '{configId}'"));
        }

        /// <summary>Checks a value against the parameter's value type, range and items; stores it in canonical form.</summary>
        public (bool ok, string errorText) TrySetValue(XElement parameter, string value)
        {
            string id = (string)parameter.Attribute("Id");
            string valueType = (string)parameter.Attribute("ValueType") ?? "String";
            string canonical;
            value ??= string.Empty;
            switch (valueType.ToUpperInvariant())
            {
                case "BOOLEAN":
                case "BOOL":
                    if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)) canonical = "1";
                    else if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase)) canonical = "0";
                    else return (false, $"'{value}' is not a Boolean value for {id}");
                    break;
                case "INT":
                case "LONG":
                case "UINT":
                case "ULONG":
                case "INT16":
                    if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l) &&
                        !(double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double dl) && dl == Math.Floor(dl) && (l = (long)dl) == dl))
                    {
                        return (false, $"'{value}' is not an integer value for {id}");
                    }
                    if (valueType.StartsWith("U", StringComparison.OrdinalIgnoreCase) && l < 0)
                    {
                        return (false, $"{l} is negative for unsigned {id}");
                    }
                    if (TryBound(parameter, "Min", out double min) && l < min) return (false, $"{l} is below the minimum {min.ToString(CultureInfo.InvariantCulture)} of {id}");
                    if (TryBound(parameter, "Max", out double max) && l > max) return (false, $"{l} is above the maximum {max.ToString(CultureInfo.InvariantCulture)} of {id}");
                    canonical = l.ToString(CultureInfo.InvariantCulture);
                    break;
                case "FLOAT":
                case "DOUBLE":
                    if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                    {
                        return (false, $"'{value}' is not a floating point value for {id}");
                    }
                    if (TryBound(parameter, "Min", out double dmin) && d < dmin) return (false, $"{value} is below the minimum of {id}");
                    if (TryBound(parameter, "Max", out double dmax) && d > dmax) return (false, $"{value} is above the maximum of {id}");
                    canonical = d.ToString("R", CultureInfo.InvariantCulture);
                    break;
                default:
                    canonical = value;
                    break;
            }
            string type = (string)parameter.Attribute("Type") ?? string.Empty;
            var items = parameter.Elements("Item").Select(i => (string)i.Attribute("Id")).ToList();
            if (items.Count > 0 && (type == "ComboBox" || type == "RadioButton" || type == "RadioButtons") && !items.Contains(canonical))
            {
                return (false, $"'{value}' is not an item of {id} ({string.Join(",", items)})");
            }
            parameter.SetAttributeValue("Value", canonical);
            return (true, null);
        }

        private static bool TryBound(XElement p, string name, out double bound) =>
            double.TryParse((string)p.Attribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out bound);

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
            Initialized = false;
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
