// Part of the VSX device stand-in (stubs/VsxDevice): reading requests and writing the XML replies.
// The modifier of a request is its first "Modifier" attribute (<Vsx><FUNCTION Modifier="..."/></Vsx>), else the root
// element's name (<SESSION Type=...>). Parameters are Parameter/PARAMETER elements with Id and Value; their configuration
// is the Id of the nearest Config/CONFIGURATION ancestor. Names are compared without case.
// Replies: root <Vsx Function="<reply>" Reply="<request or set name>"> with a <SENSOR Type Name Firmware MacAddress/>
// child, no XML declaration, ISO-8859-1 (ASCII in practice):
//   lookup            Function=SensorInformation  <NetworkData IPAddress Mask Gateway MacAddress Firmware Type Name Version>
//                                                 <CONNECTION Id Port TransportSecurity Authentication Protocol Transport Type/>
//   all data / set    Function=AllDataReply Reply=GetAllData|LoadSensorSettingsState|LoadDefaultState|SetData
//                                                 <SETTINGS Version><Config Id Type Version><Parameter .../></Config></SETTINGS><STRUCTURE/>
//   single get        Function=GetData Version=<settings version>  <Config Id Type Version><Parameter .../></Config>
//   network           Function=NetworkSetting <NetworkData IPAddress Mask Gateway MacAddress/>;  set: Function=Accept
//   version           Function=VersionData <VERSION Version LinkSpeed FirmwareNumber><FEATURE Id ParameterAccess/></VERSION>
//   save / reset      Function=SaveSensorSettingsState / TaughtInOriginal;   echo (keep-alive): Function=Echo
//   status (type 23)  Function=GetSensorStatus | DeviceStatus (Reply=SubscribeSensorStatus, pushes Reply=Status)
//                                                 <STATUS Version Time><Config Class Version><StatusItem Id Timestamp Name ValueType Value/>
//   unsubscribe       Function=UnsubscribeSensorStatus
//   test system       Function=TestSystem <TEST Command InputValue OutputValue Status/>
//   error             Function=Error Reply=<request> <Error Id Text/>   (Id UnknownParameter, UnknownModifier, Refused)
// Session replies (type 25) are one <SESSION Type Status="Ok|Refused" Text Time/>, firmware status (type 10) one
// <StatusData Type Device Product Version Category State>text</StatusData>, logs (type 7) one <LogData ...>text</LogData>.
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace VsxDeviceStandIn
{
    /// <summary>A request as the stand-in understood it.</summary>
    public sealed class Request
    {
        public string Modifier = string.Empty;
        public readonly List<(string ConfigId, string ParameterId, string Value)> Parameters = new List<(string, string, string)>();

        /// <summary>Every attribute, by name (no case); the first occurrence wins.</summary>
        public readonly Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static Request Parse(string xml)
        {
            var r = new Request();
            var root = XDocument.Parse(xml).Root;
            foreach (var e in root.DescendantsAndSelf())
            {
                foreach (var a in e.Attributes())
                {
                    r.Fields.TryAdd(a.Name.LocalName, a.Value);
                }
            }
            var modifier = root.DescendantsAndSelf().SelectMany(e => e.Attributes())
                .FirstOrDefault(a => a.Name.LocalName.Equals("Modifier", StringComparison.OrdinalIgnoreCase));
            r.Modifier = modifier?.Value ?? root.Name.LocalName;
            foreach (var p in root.Descendants().Where(IsParameter))
            {
                string id = Attr(p, "Id");
                if (id == null)
                {
                    continue;
                }
                r.Parameters.Add((Attr(p.Ancestors().First(IsConfig), "Id"), id, Attr(p, "Value")));
            }
            return r;
        }

        private static bool IsParameter(XElement e) => e.Name.LocalName.Equals("Parameter", StringComparison.OrdinalIgnoreCase);

        private static bool IsConfig(XElement e) =>
            e.Name.LocalName.Equals("Config", StringComparison.OrdinalIgnoreCase) || e.Name.LocalName.Equals("Configuration", StringComparison.OrdinalIgnoreCase);

        public static string Attr(XElement e, string name) =>
            e.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;

        /// <summary>The first field of that name, or null.</summary>
        public string Get(string name) => Fields.TryGetValue(name, out var v) ? v : null;

        public bool Is(string name) => Modifier.Equals(name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Writers of the reply XML.</summary>
    public static class Replies
    {
        public static readonly Encoding Latin1 = Encoding.Latin1;

        public static byte[] Bytes(XElement e) => Latin1.GetBytes(e.ToString(SaveOptions.DisableFormatting));

        public static string Text(XElement e) => e.ToString(SaveOptions.DisableFormatting);

        private static XElement With(XElement e, params XAttribute[] attributes)
        {
            foreach (var a in attributes)
            {
                e.SetAttributeValue(a.Name, a.Value);
            }
            return e;
        }

        public static XElement Device(DeviceState s) =>
            new XElement("SENSOR",
                new XAttribute("Type", s.SensorType),
                new XAttribute("Name", s.SensorName),
                new XAttribute("Firmware", s.Firmware),
                new XAttribute("MacAddress", s.MacAddress));

        /// <summary>&lt;Vsx Function="function" Reply="reply"&gt;&lt;SENSOR .../&gt;content&lt;/Vsx&gt;</summary>
        public static XElement Vsx(DeviceState s, string function, string reply, params object[] content)
        {
            var root = new XElement("Vsx", new XAttribute("Function", function), new XAttribute("Reply", string.IsNullOrEmpty(reply) ? function : reply), Device(s));
            root.Add(content);
            return root;
        }

        /// <summary>&lt;Vsx Function="Error" Reply="request"&gt;&lt;SENSOR/&gt;&lt;Error Id Text/&gt;&lt;/Vsx&gt;</summary>
        public static XElement Error(DeviceState s, string requestModifier, string id, string text) =>
            Vsx(s, "Error", requestModifier, new XElement("Error", new XAttribute("Id", id), new XAttribute("Text", text)));

        /// <summary>
        /// Answer of the UDP lookup: &lt;Vsx Function="SensorInformation"&gt;&lt;NetworkData IPAddress Mask Gateway MacAddress Firmware Type
        /// Name Version&gt;&lt;CONNECTION Id Port TransportSecurity Authentication Protocol Transport Type/&gt;...&lt;/NetworkData&gt;&lt;/Vsx&gt;.
        /// </summary>
        public static XElement SensorInformation(DeviceState s, string requestModifier, StandInOptions o, int commandPort, int tlsPort, int firmwarePort)
        {
            var network = new XElement("NetworkData",
                new XAttribute("IPAddress", s.IpAddress), new XAttribute("Mask", s.NetworkMask), new XAttribute("Gateway", s.Gateway),
                new XAttribute("MacAddress", s.MacAddress), new XAttribute("Firmware", s.Firmware), new XAttribute("Type", s.SensorType),
                new XAttribute("Name", s.SensorName), new XAttribute("Version", $"{s.VsxMajor}.{s.VsxMinor}"));
            if (o.SecureCommand)
            {
                network.Add(Connection("Command", tlsPort, "Complete"));
            }
            else
            {
                network.Add(Connection("Command", commandPort, "Unencrypted"));
                if (o.ListAnswer && tlsPort > 0)
                {
                    network.Add(Connection("Answer", tlsPort, "Complete"));
                }
            }
            if (firmwarePort > 0)
            {
                network.Add(Connection("Firmware", firmwarePort, "Unencrypted"));
            }
            return Vsx(s, "SensorInformation", requestModifier, network);
        }

        private static XElement Connection(string id, int port, string security) =>
            new XElement("CONNECTION",
                new XAttribute("Id", id),
                new XAttribute("Port", port.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("TransportSecurity", security),
                new XAttribute("Authentication", "Anonymous"),
                new XAttribute("Protocol", "Xml"),
                new XAttribute("Transport", "Ethernet"),
                new XAttribute("Type", "Recipe_Editor"));

        public static XElement Network(DeviceState s, string requestModifier) =>
            Vsx(s, "NetworkSetting", requestModifier,
                new XElement("NetworkData",
                    new XAttribute("IPAddress", s.IpAddress),
                    new XAttribute("Mask", s.NetworkMask),
                    new XAttribute("Gateway", s.Gateway),
                    new XAttribute("MacAddress", s.MacAddress)));

        /// <summary>
        /// All data (AllDataReply): SETTINGS (current values) and STRUCTURE. Reply names the set: GetAllData
        /// (displayed), LoadSensorSettingsState (stored), LoadDefaultState (factory), SetData (just written).
        /// </summary>
        public static XElement AllData(DeviceState s, string setName) =>
            Vsx(s, "AllDataReply", setName, new XElement(s.Settings), new XElement(s.Structure));

        /// <summary>
        /// Parameters (full attributes) for single get, configuration get and sets: the Config elements are children of the
        /// root (Version = settings version), so the driver can read them as configurations of the reply.
        /// </summary>
        public static XElement SingleData(DeviceState s, string function, string requestModifier, IEnumerable<(XElement config, XElement parameter)> parameters)
        {
            var root = Vsx(s, function, requestModifier);
            root.SetAttributeValue("Version", (string)s.Settings.Attribute("Version") ?? "1");
            foreach (var group in parameters.GroupBy(p => p.config))
            {
                var config = new XElement("Config", group.Key.Attributes());
                foreach (var (_, p) in group)
                {
                    config.Add(new XElement(p));
                }
                root.Add(config);
            }
            return root;
        }

        /// <summary>&lt;VERSION Version="xml version" LinkSpeed FirmwareNumber&gt;&lt;FEATURE Id ParameterAccess/&gt;...&lt;/VERSION&gt;</summary>
        public static XElement Version(DeviceState s, string requestModifier) =>
            Vsx(s, "VersionData", requestModifier,
                new XElement("VERSION",
                    new XAttribute("Version", s.XmlVersion), new XAttribute("LinkSpeed", s.LinkSpeed),
                    new XAttribute("FirmwareNumber", s.FirmwareNumber().ToString(CultureInfo.InvariantCulture)),
                    s.Features.Elements("FEATURE").Select(f => new XElement(f))));

        /// <summary>Status items: STATUS Version Time(sensor time, ms) &gt; Config Class/Version &gt; StatusItem Id/Timestamp/Name/ValueType/Value.</summary>
        public static XElement Status(DeviceState s, string function, string requestModifier) =>
            Vsx(s, function, requestModifier, With(s.StatusNow(), new XAttribute("Time", s.UpTimeMs.ToString(CultureInfo.InvariantCulture))));

        /// <summary>Session answer (type 25): &lt;SESSION Type Status="Ok|Refused" Text Time="lifetime s"/&gt;.</summary>
        public static XElement Session(string type, bool ok, string text, int lifetimeS) =>
            new XElement("SESSION",
                new XAttribute("Type", type),
                new XAttribute("Status", ok ? "Ok" : "Refused"),
                new XAttribute("Text", text ?? string.Empty),
                new XAttribute("Time", lifetimeS.ToString(CultureInfo.InvariantCulture)));

        public static XElement TestSystem(DeviceState s, string requestModifier, string command, string input, string output, string status) =>
            Vsx(s, "TestSystem", requestModifier,
                new XElement("TEST",
                    new XAttribute("Command", command ?? string.Empty),
                    new XAttribute("InputValue", input ?? string.Empty),
                    new XAttribute("OutputValue", output),
                    new XAttribute("Status", status)));

        /// <summary>Firmware status (type 10), root first, no declaration.</summary>
        public static XElement StatusData(string type, string device, string product, string version, string category, string state, string text) =>
            new XElement("StatusData",
                new XAttribute("Type", type), new XAttribute("Device", device), new XAttribute("Product", product),
                new XAttribute("Version", version), new XAttribute("Category", category), new XAttribute("State", state), text);

        /// <summary>Log message (type 7).</summary>
        public static XElement LogData(string type, string category, int line, string text, ulong timeMs) =>
            new XElement("LogData",
                new XAttribute("Type", type), new XAttribute("Category", category), new XAttribute("File", "VsxDevice"),
                new XAttribute("Line", line.ToString(CultureInfo.InvariantCulture)), new XAttribute("UserLevel", "WWWWW"),
                new XAttribute("Time", timeMs.ToString(CultureInfo.InvariantCulture)), text);
    }
}
