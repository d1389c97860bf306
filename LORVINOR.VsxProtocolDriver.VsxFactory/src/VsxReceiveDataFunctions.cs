using System.Collections;
using System.Globalization;
using System.Net;
using System.Xml;
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Types;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.VsxFactory;

/// <summary>
/// Reads the replies of the device. A reply is a Vsx element whose Function attribute names the
/// reply and whose Reply attribute names the request it answers; errors carry an Error child
/// (Id, Text). Session replies are one SESSION element. A reply that is no XML gives false and the
/// parser's message.
/// </summary>
internal static class VsxReceiveDataFunctions
{
    /// <summary>
    /// Saves a parameter reply to a file. The user level is written to the root element and the
    /// sensor type to a SENSOR element that has none, so the file can be loaded again as a reply.
    /// </summary>
    internal static (bool, string error) SaveFileData(XmlDocument doc, string sensorType, string filename, bool appendToFile, int userLevel)
    {
        try
        {
            doc.DocumentElement!.SetAttribute(Attributes.UserLevel.ToString(), userLevel.ToString());
            if (doc.SelectSingleNode("//" + Elements.SENSOR) is XmlElement sensor && sensor.GetAttribute(Attributes.Type.ToString()) == string.Empty)
            {
                sensor.SetAttribute(Attributes.Type.ToString(), sensorType);
            }

            string directory = Path.GetDirectoryName(filename);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            if (appendToFile)
            {
                File.AppendAllText(filename, doc.OuterXml);
            }
            else
            {
                File.WriteAllText(filename, doc.OuterXml);
            }
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }

        return (true, string.Empty);
    }

    internal static (bool, string error) SaveFileData(string xmlData, string sensorType, string filename, bool appendToFile, int userLevel)
    {
        (bool ok, XmlDocument doc, string error) = Load(xmlData);
        return ok ? SaveFileData(doc, sensorType, filename, appendToFile, userLevel) : (false, error);
    }

    /// <summary>
    /// Turns the answers to a lookup into devices. Each answer holds a NETWORK element (part 003 names it NetworkData; IPAddress,
    /// Mask, Gateway, MacAddress, Firmware, Type, Name) with one CONNECTION element per connection
    /// (Id, Port, TransportSecurity and Authentication as comma separated lists, Protocol, Transport,
    /// Type). A device answering more than once (every request is sent twice) is listed once, by
    /// MacAddress; answers that are no XML, have no NETWORK or a connection that does not parse are passed over.
    /// </summary>
    internal static (bool, List<IVsxDeviceInformation> deviceList, string error) ParseUdpDeviceList(List<Tuple<IPAddress, int, IVsxMessageBase>> data)
    {
        List<IVsxDeviceInformation> devices = new List<IVsxDeviceInformation>();
        if (data == null)
        {
            return (false, devices, "No device list.");
        }

        foreach (Tuple<IPAddress, int, IVsxMessageBase> answer in data)
        {
            if (answer.Item3 is not VsxXmlMessage xmlMessage)
            {
                continue;
            }

            (bool ok, XmlDocument doc, string _) = Load(xmlMessage.Xml);
            if (!ok || doc.SelectSingleNode("//" + Elements.NETWORK + " | //" + Elements.NetworkData) is not XmlElement network)
            {
                continue;
            }

            Device device = new Device()
            {
                IpAddress = GetAttribute(network, Attributes.IPAddress, answer.Item1.ToString()),
                NetworkMask = network.GetAttribute(Attributes.Mask.ToString()),
                Gateway = network.GetAttribute(Attributes.Gateway.ToString()),
                MacAddress = network.GetAttribute(Attributes.MacAddress.ToString()).ToUpperInvariant(),
                FirmwareVersion = network.GetAttribute(Attributes.Firmware.ToString()),
                SensorType = network.GetAttribute(Attributes.Type.ToString()),
                SensorName = network.GetAttribute(Attributes.Name.ToString())
            };

            try
            {
                foreach (XmlElement connection in network.GetElementsByTagName(Elements.CONNECTION.ToString()))
                {
                    device.DeviceConnectionsList[Enum.Parse<DeviceConnection.Id>(connection.GetAttribute(Attributes.Id.ToString()))] = new DeviceConnection(
                        int.Parse(connection.GetAttribute(Attributes.Port.ToString()), CultureInfo.InvariantCulture),
                        [.. ParseList<DeviceConnection.TransportSecurityType>(connection.GetAttribute(Attributes.TransportSecurity.ToString()))],
                        [.. ParseList<DeviceConnection.AuthenticationType>(connection.GetAttribute(Attributes.Authentication.ToString()))],
                        Enum.Parse<DeviceConnection.ProtocolType>(connection.GetAttribute(Attributes.Protocol.ToString())),
                        Enum.Parse<DeviceConnection.TransportType>(connection.GetAttribute(Attributes.Transport.ToString())),
                        Enum.Parse<DeviceConnection.Type>(connection.GetAttribute(Attributes.Type.ToString())));
                }
            }
            catch (Exception)
            {
                // An answer with a connection that does not parse is passed over like one that is no XML.
                continue;
            }

            if (!devices.Any(d => d.MacAddress == device.MacAddress))
            {
                devices.Add(device);
            }
        }

        return (true, devices, string.Empty);
    }

    /// <summary>
    /// Reads a session reply: SESSION with Type, Status, Time (the session lifetime in seconds) and
    /// Text. A status other than Ok reads as Error. On failure the message item holds the error.
    /// </summary>
    internal static (bool, SessionTypes type, SessionStatus status, string message, uint lifetimeSec) LoadSessionMessageSettings(string xmlData)
    {
        try
        {
            XmlElement session = LoadElement(xmlData, Elements.SESSION);
            SessionTypes type = GetEnumFromStringWithException<SessionTypes>(session.GetAttribute(Attributes.Type.ToString()));
            SessionStatus status = session.GetAttribute(Attributes.Status.ToString()) == SessionStatus.Ok.ToString() ? SessionStatus.Ok : SessionStatus.Error;
            uint.TryParse(session.GetAttribute(Attributes.Time.ToString()), out uint lifetime);

            return (true, type, status, session.GetAttribute(Attributes.Text.ToString()), lifetime);
        }
        catch (Exception ex)
        {
            return (false, SessionTypes.Login, SessionStatus.Error, ex.Message, 0);
        }
    }

    /// <summary>
    /// A result is passed on as its root element with the first FrameCounter attribute found in it
    /// (0 without one).
    /// </summary>
    internal static (bool, XmlNode? result, uint frameCounter, string error) LoadResultSettings(string resultString)
    {
        (bool ok, XmlDocument doc, string error) = Load(resultString);
        if (!ok)
        {
            return (false, null, 0, error);
        }

        uint.TryParse(doc.SelectSingleNode("//@" + Attributes.FrameCounter)?.Value, out uint frameCounter);
        return (true, doc.DocumentElement, frameCounter, string.Empty);
    }

    /// <summary>
    /// Checks that draw data is XML; returns the name of its root element.
    /// </summary>
    internal static (bool, string rootName, string error) LoadDrawSettings(string drawString)
    {
        (bool ok, XmlDocument doc, string error) = Load(drawString);
        return ok ? (true, doc.DocumentElement!.Name, string.Empty) : (false, string.Empty, error);
    }

    /// <summary>
    /// Checks that status data is XML; returns the name of its root element.
    /// </summary>
    internal static (bool, string rootName, string error) LoadStatusSettings(string statusString)
    {
        (bool ok, XmlDocument doc, string error) = Load(statusString);
        return ok ? (true, doc.DocumentElement!.Name, string.Empty) : (false, string.Empty, error);
    }

    /// <summary>
    /// Position data is the first child of the root element.
    /// </summary>
    internal static (bool, XmlNode? position, string error) LoadPositionData(string positionData)
    {
        (bool ok, XmlDocument doc, string error) = Load(positionData);
        if (!ok)
        {
            return (false, null, error);
        }

        XmlNode? position = doc.DocumentElement!.FirstChild;
        return position == null ? (false, null, "No position data found.") : (true, position, string.Empty);
    }

    /// <summary>
    /// Stores a parameter set sent as raw data under the name given by SaveParametersetToFile:
    /// a name ending in "_pfa" is an archive that gets the set as entry Set01.pfs, Set02.pfs ...
    /// (set 1 starts a new archive), any other name gets the bytes as they are. Without a name
    /// nothing is stored.
    /// </summary>
    internal static (bool, string error) LoadRawData(VsxRawDataMessage raw, int paramSetIndex, string paramSetName)
    {
        if (paramSetName == string.Empty)
        {
            return (true, string.Empty);
        }

        try
        {
            string directory = Path.GetDirectoryName(paramSetName);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            if (paramSetName.EndsWith("_pfa"))
            {
                if (paramSetIndex == 1)
                {
                    ZipHelper.CreateZip(paramSetName);
                }

                ZipHelper.AddBytesToZip(paramSetName, $"Set{paramSetIndex:00}.pfs", raw.RawData);
            }
            else
            {
                File.WriteAllBytes(paramSetName, raw.RawData);
            }
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }

        return (true, string.Empty);
    }

    /// <summary>
    /// Reads the Function (modifier) and Reply (last modifier) attributes of the root and the Type,
    /// Name, Firmware and MacAddress of the first SENSOR element; missing texts are empty, a missing
    /// or unknown modifier is Unknown.
    /// </summary>
    internal static (bool, Modifiers modifier, Modifiers lastModifier, string sensorType, string sensorName, string firmwareVersion,
        string macAddress, string error) LoadDeviceInfosAndModifier(string xmlData)
    {
        (bool ok, XmlDocument doc, string error) = Load(xmlData);
        if (!ok)
        {
            return (false, Modifiers.Unknown, Modifiers.Unknown, string.Empty, string.Empty, string.Empty, string.Empty, error);
        }

        XmlElement root = doc.DocumentElement!;
        XmlElement sensor = doc.SelectSingleNode("//" + Elements.SENSOR) as XmlElement;

        return (true,
            GetEnumFromString<Modifiers>(root.GetAttribute(FunctionAttributes.Function.ToString())),
            GetEnumFromString<Modifiers>(root.GetAttribute(FunctionAttributes.Reply.ToString())),
            sensor?.GetAttribute(Attributes.Type.ToString()) ?? string.Empty,
            sensor?.GetAttribute(Attributes.Name.ToString()) ?? string.Empty,
            sensor?.GetAttribute(Attributes.Firmware.ToString()) ?? string.Empty,
            sensor?.GetAttribute(Attributes.MacAddress.ToString()) ?? string.Empty,
            string.Empty);
    }

    /// <summary>
    /// Reads the SETTINGS and STRUCTURE nodes of a parameter reply. The request it answers (Reply)
    /// tells which parameter set it is: GetAllData the displayed one, LoadSensorSettingsState the
    /// stored settings, LoadDefaultState the factory settings, SetData the set just written.
    /// </summary>
    internal static (bool, XmlNode? settings, XmlNode? structure, DataModifier modifier, string error) LoadGetAllDataNode(string xmlData)
    {
        (bool ok, XmlDocument doc, string error) = Load(xmlData);
        if (!ok)
        {
            return (false, null, null, DataModifier.Undefined, error);
        }

        DataModifier modifier = GetEnumFromString<Modifiers>(doc.DocumentElement!.GetAttribute(FunctionAttributes.Reply.ToString())) switch
        {
            Modifiers.GetAllData => DataModifier.DisplayParameterFile,
            Modifiers.LoadSensorSettingsState => DataModifier.Settings,
            Modifiers.LoadDefaultState => DataModifier.FactorySettingsFile,
            Modifiers.SetData => DataModifier.SET_ALL_DATA,
            _ => DataModifier.Undefined
        };

        XmlNode? settings = doc.SelectSingleNode("//" + Elements.SETTINGS);
        XmlNode? structure = doc.SelectSingleNode("//" + Elements.STRUCTURE);
        if (settings == null || structure == null)
        {
            return (false, settings, structure, modifier, $"No {Elements.SETTINGS} or {Elements.STRUCTURE} node found.");
        }

        return (true, settings, structure, modifier, string.Empty);
    }

    /// <summary>
    /// A single parameter or configuration reply is passed on as its root element, which holds the
    /// PARAMETER (or CONFIGURATION content) the device sent.
    /// </summary>
    internal static (bool, XmlNode? node, string error) LoadGetSingleOrConfigDataNode(string xmlData)
    {
        (bool ok, XmlDocument doc, string error) = Load(xmlData);
        return ok ? (true, doc.DocumentElement, string.Empty) : (false, null, error);
    }

    /// <summary>
    /// Reads the STATUS node of a status reply (its children are the configurations holding the
    /// StatusItem elements) and its Time attribute, the sensor time.
    /// </summary>
    internal static (bool, XmlNode? status, ulong sensorTime, string error) LoadGetSensorStatus(string xmlData)
    {
        (bool ok, XmlDocument doc, string error) = Load(xmlData);
        if (!ok)
        {
            return (false, null, 0, error);
        }

        if (doc.SelectSingleNode("//" + Elements.STATUS) is not XmlElement status)
        {
            return (false, null, 0, "No " + Elements.STATUS + " node found.");
        }

        ulong.TryParse(status.GetAttribute(Attributes.Time.ToString()), out ulong sensorTime);
        return (true, status, sensorTime, string.Empty);
    }

    /// <summary>
    /// Reads the VERSION node: Version (the XML version, 1.0 when missing), LinkSpeed (100000 when
    /// missing) and one feature per FEATURE child, keyed by its Id as <see cref="Features"/> with its
    /// ParameterAccess as value. Features with an unknown Id or without access are passed over.
    /// </summary>
    internal static (bool, Hashtable? features, float xmlVersion, uint linkSpeed, string error) LoadVersionSettings(string xmlData)
    {
        (bool ok, XmlDocument doc, string error) = Load(xmlData);
        if (!ok)
        {
            return (false, null, 0, 0, error);
        }

        if (doc.SelectSingleNode("//" + Elements.VERSION) is not XmlElement version)
        {
            return (false, null, 0, 0, "No " + Elements.VERSION + " node found.");
        }

        if (!float.TryParse(version.GetAttribute(Attributes.Version.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out float xmlVersion))
        {
            xmlVersion = 1.0f;
        }

        if (!uint.TryParse(version.GetAttribute(Attributes.LinkSpeed.ToString()), out uint linkSpeed))
        {
            linkSpeed = 100000;
        }

        Hashtable features = new Hashtable();
        foreach (XmlElement feature in version.GetElementsByTagName(Elements.FEATURE.ToString()))
        {
            string access = feature.GetAttribute(Attributes.ParameterAccess.ToString());
            if (Enum.TryParse(feature.GetAttribute(Attributes.Id.ToString()), out Features id) && Enum.IsDefined(id) && access != string.Empty)
            {
                features[id] = access;
            }
        }

        return (true, features, xmlVersion, linkSpeed, string.Empty);
    }

    /// <summary>
    /// Reads IPAddress, Mask and Gateway of the NETWORK node (part 003 names it NetworkData); missing
    /// values are empty.
    /// </summary>
    internal static (bool, string ipAddress, string networkMask, string gateway, string error) LoadNetworkSettings(string xmlData)
    {
        (bool ok, XmlDocument doc, string error) = Load(xmlData);
        if (!ok)
        {
            return (false, string.Empty, string.Empty, string.Empty, error);
        }

        if (doc.SelectSingleNode("//" + Elements.NETWORK + " | //" + Elements.NetworkData) is not XmlElement network)
        {
            return (false, string.Empty, string.Empty, string.Empty, "No " + Elements.NETWORK + " node found.");
        }

        return (true, network.GetAttribute(Attributes.IPAddress.ToString()), network.GetAttribute(Attributes.Mask.ToString()),
            network.GetAttribute(Attributes.Gateway.ToString()), string.Empty);
    }

    /// <summary>
    /// Reads the log type mask, the Value of the LogData node, written in decimal or as 0x hex.
    /// </summary>
    internal static (bool, int messageValue, string error) LoadGetLog(string xmlData)
    {
        (bool ok, XmlDocument doc, string error) = Load(xmlData);
        if (!ok)
        {
            return (false, 0, error);
        }

        string value = (doc.SelectSingleNode("//" + Elements.LogData) as XmlElement)?.GetAttribute(Attributes.Value.ToString()) ?? string.Empty;
        bool parsed = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? int.TryParse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int messageValue)
            : int.TryParse(value, out messageValue);

        return parsed ? (true, messageValue, string.Empty) : (false, 0, "No log value found.");
    }

    /// <summary>
    /// Reads Id and Text of the Error child of an error reply.
    /// </summary>
    internal static (bool, string code, string name, string error) LoadError(string xmlData)
    {
        (bool ok, XmlDocument doc, string error) = Load(xmlData);
        if (!ok)
        {
            return (false, string.Empty, string.Empty, error);
        }

        if (doc.SelectSingleNode("//" + Elements.Error) is not XmlElement errorNode)
        {
            return (false, string.Empty, string.Empty, "No " + Elements.Error + " node found.");
        }

        return (true, errorNode.GetAttribute(Attributes.Id.ToString()), errorNode.GetAttribute(Attributes.Text.ToString()), string.Empty);
    }

    /// <summary>
    /// Reads Command, OutputValue and Status of the TEST node of a test system reply.
    /// </summary>
    internal static (bool, string command, string outputValue, string status, string error) LoadTestSystem(string xmlData)
    {
        (bool ok, XmlDocument doc, string error) = Load(xmlData);
        if (!ok)
        {
            return (false, string.Empty, string.Empty, string.Empty, error);
        }

        if (doc.SelectSingleNode("//" + Elements.TEST) is not XmlElement test)
        {
            return (false, string.Empty, string.Empty, string.Empty, "No " + Elements.TEST + " node found.");
        }

        return (true, test.GetAttribute(Attributes.Command.ToString()), test.GetAttribute(Attributes.OutputValue.ToString()),
            test.GetAttribute(Attributes.Status.ToString()), string.Empty);
    }

    private static (bool, XmlDocument doc, string error) Load(string xmlData)
    {
        XmlDocument doc = new XmlDocument();
        try
        {
            doc.LoadXml(xmlData);
        }
        catch (Exception ex)
        {
            return (false, doc, ex.Message);
        }

        return (true, doc, string.Empty);
    }

    private static XmlElement LoadElement(string xmlData, Elements name)
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(xmlData);
        return doc.SelectSingleNode("//" + name) as XmlElement ?? throw new XmlException("No " + name + " node found.");
    }

    private static string GetAttribute(XmlElement element, Attributes name, string defaultValue)
    {
        string value = element.GetAttribute(name.ToString());
        return value == string.Empty ? defaultValue : value;
    }

    private static IEnumerable<T> ParseList<T>(string list) where T : struct, Enum
    {
        return list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Enum.Parse<T>);
    }
}
