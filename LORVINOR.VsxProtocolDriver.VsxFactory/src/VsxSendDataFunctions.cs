using System.Xml;
using LORVINOR.Types;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.VsxFactory;

/// <summary>
/// Builds the XML requests that the factory sends. A request is a Vsx element holding one FUNCTION
/// element; the device reads the Modifier (and Reply) attribute of FUNCTION and the SETTINGS,
/// CONFIGURATION, PARAMETER, NETWORK, LOG and TEST elements below it. No XML declaration is written.
/// </summary>
internal static class VsxSendDataFunctions
{
    /// <summary>
    /// A request that carries nothing but its modifier.
    /// </summary>
    internal static string CreateGetMessage(Modifiers modifier)
    {
        return CreateRequest(modifier, out _).OuterXml;
    }

    /// <summary>
    /// A SetNetworkSetting request with a NETWORK element holding the new address, mask and gateway.
    /// </summary>
    internal static string CreateSetNetworkSettingsMessage(string ipAddress, string networkMask, string gateway)
    {
        XmlDocument doc = CreateRequest(Modifiers.SetNetworkSetting, out XmlElement function);
        AddNetwork(function, ipAddress, networkMask, gateway);
        return doc.OuterXml;
    }

    /// <summary>
    /// The broadcast form of <see cref="CreateSetNetworkSettingsMessage"/>: the MacAddress names the
    /// one device that is to take the settings.
    /// </summary>
    internal static string CreateSetNetworkSettingsUdpMessage(string ipAddress, string networkMask, string gateway, string macAddress)
    {
        XmlDocument doc = CreateRequest(Modifiers.SetNetworkSetting, out XmlElement function);
        AddNetwork(function, ipAddress, networkMask, gateway).SetAttribute(Attributes.MacAddress.ToString(), macAddress);
        return doc.OuterXml;
    }

    /// <summary>
    /// A RestartNetwork broadcast for the device with the given MacAddress.
    /// </summary>
    internal static string CreateRestartNetworkUdpMessage(string macAddress)
    {
        XmlDocument doc = CreateRequest(Modifiers.RestartNetwork, out XmlElement function);
        AddElement(function, Elements.NETWORK).SetAttribute(Attributes.MacAddress.ToString(), macAddress);
        return doc.OuterXml;
    }

    /// <summary>
    /// Session requests are one SESSION element whose Type is the session type. The caller passes
    /// user names and passwords already XML-escaped, so they are put into the text as they are.
    /// </summary>
    internal static string CreateSendSessionLoginMessage(string username, string password)
    {
        return CreateSessionMessage(SessionTypes.Login, $" {Attributes.User}=\"{username}\" {Attributes.Password}=\"{password}\"");
    }

    internal static string CreateSendSessionInitializeDeviceMessage(string password, DeviceAuthenticationMode mode)
    {
        return CreateSessionMessage(SessionTypes.Initialize, $" {Attributes.Password}=\"{password}\" {Attributes.Mode}=\"{mode}\"");
    }

    internal static string CreateSendSessionSetPasswordMessage(string username, string password, string forUsername, string newPassword)
    {
        return CreateSessionMessage(SessionTypes.SetPassword, $" {Attributes.User}=\"{username}\" {Attributes.Password}=\"{password}\""
            + $" {Attributes.ForUser}=\"{forUsername}\" {Attributes.NewPassword}=\"{newPassword}\"");
    }

    internal static string CreateSendSessionLogoutMessage()
    {
        return CreateSessionMessage(SessionTypes.Logout, string.Empty);
    }

    /// <summary>
    /// The keep-alive goes out as a plain XML message, so it is the Echo request, which the device
    /// answers with Echo.
    /// </summary>
    internal static string CreateSendSessionKeepAliveMessage()
    {
        return CreateGetMessage(Modifiers.Echo);
    }

    /// <summary>
    /// Loads the SETTINGS of a parameter file and builds the SetData request for all its parameters.
    /// </summary>
    internal static (bool, string message, string error) CreateSetAllParametersMessage(string filename, DeviceConnection.ProtocolType protocolType, bool activeParameterset)
    {
        (bool ok, XmlNode settings, XmlNode _, string error) = GetSettingsAndStructureFromFile(filename, protocolType);
        if (!ok)
        {
            return (false, string.Empty, error);
        }

        return CreateSetAllParametersMessage(settings, protocolType, activeParameterset);
    }

    /// <summary>
    /// Builds the SetData request for every PARAMETER of the given SETTINGS node (or of the SETTINGS
    /// node below it). The active parameterset flag is sent as IncompleteParameterset: a set that is
    /// not the active one holds only some parameters. The binary protocol can write values only, so
    /// there a PARAMETER without a value is left out.
    /// </summary>
    internal static (bool, string message, string error) CreateSetAllParametersMessage(XmlNode parameterXml, DeviceConnection.ProtocolType protocolType, bool activeParameterset)
    {
        try
        {
            XmlNode settings = parameterXml?.Name == Elements.SETTINGS.ToString() ? parameterXml : parameterXml?.SelectSingleNode("//" + Elements.SETTINGS);
            if (settings == null)
            {
                return (false, string.Empty, "No " + Elements.SETTINGS + " node found.");
            }

            XmlDocument doc = CreateRequest(Modifiers.SetData, out XmlElement function);
            function.SetAttribute(FunctionAttributes.Reply.ToString(), ConstantValues.None.ToString());
            function.SetAttribute(Attributes.IncompleteParameterset.ToString(), activeParameterset ? "0" : "1");
            XmlNode copy = function.AppendChild(doc.ImportNode(settings, true))!;

            if (protocolType == DeviceConnection.ProtocolType.Binary)
            {
                foreach (XmlElement parameter in copy.SelectNodes(".//" + Elements.PARAMETER)!)
                {
                    if (parameter.GetAttribute(Attributes.Value.ToString()) == string.Empty)
                    {
                        parameter.ParentNode!.RemoveChild(parameter);
                    }
                }
            }

            return (true, doc.OuterXml, string.Empty);
        }
        catch (Exception ex)
        {
            return (false, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// Builds the SetData request from a parameter list document: its root holds one element per
    /// configuration (Id, Version), each holding one element per parameter (Id, Value). The
    /// elements are read by position and written as SETTINGS/CONFIGURATION/PARAMETER with their
    /// attributes.
    /// </summary>
    internal static (bool, string message, string error) CreateSetParameterListMessage(XmlNode xml, string sensorType)
    {
        try
        {
            XmlElement root = xml is XmlDocument listDoc ? listDoc.DocumentElement! : (XmlElement)xml;

            XmlDocument doc = CreateRequest(Modifiers.SetData, out XmlElement function);
            function.SetAttribute(FunctionAttributes.Reply.ToString(), ConstantValues.None.ToString());
            XmlElement settings = AddElement(AddSensor(function, sensorType), Elements.SETTINGS);
            CopyAttributes(root, settings);

            foreach (XmlElement config in root.ChildNodes.OfType<XmlElement>())
            {
                XmlElement configuration = AddElement(settings, Elements.CONFIGURATION);
                CopyAttributes(config, configuration);
                foreach (XmlElement param in config.ChildNodes.OfType<XmlElement>())
                {
                    CopyAttributes(param, AddElement(configuration, Elements.PARAMETER));
                }
            }

            return (true, doc.OuterXml, string.Empty);
        }
        catch (Exception ex)
        {
            return (false, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// A LogConfigSet request; the value is the log type mask.
    /// </summary>
    internal static string CreateSetLogMessageValueMessage(int value)
    {
        XmlDocument doc = CreateRequest(Modifiers.LogConfigSet, out XmlElement function);
        AddElement(function, Elements.LOG).SetAttribute(Attributes.TypeMask.ToString(), value.ToString());
        return doc.OuterXml;
    }

    /// <summary>
    /// A SetData request for one parameter value.
    /// </summary>
    internal static string CreateSetSingleDataMessage(string settingsVersion, string configurationVersion, string configurationId,
        string parameterId, string value, string sensorType)
    {
        XmlDocument doc = CreateRequest(Modifiers.SetData, out XmlElement function);
        function.SetAttribute(FunctionAttributes.Reply.ToString(), ConstantValues.None.ToString());
        XmlElement parameter = AddElement(AddConfiguration(function, sensorType, settingsVersion, configurationVersion, configurationId), Elements.PARAMETER);
        parameter.SetAttribute(Attributes.Id.ToString(), parameterId);
        parameter.SetAttribute(Attributes.Value.ToString(), value);
        return doc.OuterXml;
    }

    /// <summary>
    /// Asks for a whole configuration: a CONFIGURATION without PARAMETER. The device answers the
    /// GetDataNoReply modifier with the configuration named by the single CONFIGURATION Id.
    /// </summary>
    internal static string CreateGetConfigDataMessage(string settingsVersion, string configVersion, string configId, string sensorType)
    {
        XmlDocument doc = CreateRequest(Modifiers.GetDataNoReply, out XmlElement function);
        AddConfiguration(function, sensorType, settingsVersion, configVersion, configId);
        return doc.OuterXml;
    }

    /// <summary>
    /// Reads the parameter set of the given index (Set00.pfs, Set01.pfs ... in an archive, or the
    /// whole file) and returns it as Base64 text, preceded by the bytes 0 and the index.
    /// </summary>
    internal static (bool, string message, string error) CreateSetMultiprofileSetMessage(string fileName, int index, bool unzip)
    {
        try
        {
            byte[] data = unzip ? ZipHelper.ReadFileFromZipAsBytes(fileName, $"Set{index:00}.pfs") : File.ReadAllBytes(fileName);

            byte[] setData = new byte[data.Length + 2];
            setData[0] = 0;
            setData[1] = (byte)index;
            Array.Copy(data, 0, setData, 2, data.Length);

            return (true, Convert.ToBase64String(setData), string.Empty);
        }
        catch (Exception ex)
        {
            return (false, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// A GetData request for one parameter, with its SubId when one is given.
    /// </summary>
    internal static string CreateGetSpecificSingleParameterMessage(ushort settingsVersion, ushort configVersion, string configId,
        string parameterId, string subParameterId, string sensorType)
    {
        XmlDocument doc = CreateRequest(Modifiers.GetData, out XmlElement function);
        XmlElement parameter = AddElement(AddConfiguration(function, sensorType, settingsVersion.ToString(), configVersion.ToString(), configId), Elements.PARAMETER);
        parameter.SetAttribute(Attributes.Id.ToString(), parameterId);
        if (!string.IsNullOrEmpty(subParameterId))
        {
            parameter.SetAttribute(Attributes.SubId.ToString(), subParameterId);
        }

        return doc.OuterXml;
    }

    /// <summary>
    /// Sends the XML of a file as it is (without its declaration).
    /// </summary>
    internal static (bool, string message, string error) CreateSendVsxFileMessage(string xmlFilePath)
    {
        try
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(xmlFilePath);
            return (true, doc.DocumentElement!.OuterXml, string.Empty);
        }
        catch (Exception ex)
        {
            return (false, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// A TestSystem request with a TEST element holding the command and its input value.
    /// </summary>
    internal static string CreateSetTestSystemMessage(string command, string inputValue)
    {
        XmlDocument doc = CreateRequest(Modifiers.TestSystem, out XmlElement function);
        XmlElement test = AddElement(function, Elements.TEST);
        test.SetAttribute(Attributes.Command.ToString(), command);
        test.SetAttribute(Attributes.InputValue.ToString(), inputValue);
        return doc.OuterXml;
    }

    /// <summary>
    /// Loads the SETTINGS and STRUCTURE nodes of a parameter file, a saved reply. From a zip file only
    /// the .xml entries are read; the first SETTINGS and the first STRUCTURE found are taken.
    /// </summary>
    internal static (bool, XmlNode? settings, XmlNode? structure, string error) GetSettingsAndStructureFromFile(string filename, DeviceConnection.ProtocolType protocolType)
    {
        XmlNode? settings = null;
        XmlNode? structure = null;
        try
        {
            List<XmlDocument> documents = new List<XmlDocument>();
            if (filename.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string entry in ZipHelper.ListEntries(filename).Where(e => e.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
                {
                    documents.Add(LoadDocument(new MemoryStream(ZipHelper.ReadFileFromZipAsBytes(filename, entry))));
                }
            }
            else
            {
                using FileStream stream = File.OpenRead(filename);
                documents.Add(LoadDocument(stream));
            }

            foreach (XmlDocument doc in documents)
            {
                settings ??= doc.SelectSingleNode("//" + Elements.SETTINGS);
                structure ??= doc.SelectSingleNode("//" + Elements.STRUCTURE);
            }
        }
        catch (Exception ex)
        {
            return (false, settings, structure, ex.Message);
        }

        if (settings == null)
        {
            return (false, settings, structure, "No " + Elements.SETTINGS + " node found in " + filename);
        }

        return (true, settings, structure, string.Empty);
    }

    private static XmlDocument LoadDocument(Stream stream)
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(stream);
        return doc;
    }

    private static XmlDocument CreateRequest(Modifiers modifier, out XmlElement function)
    {
        XmlDocument doc = new XmlDocument();
        XmlElement root = doc.CreateElement(Elements.Vsx.ToString());
        doc.AppendChild(root);
        function = AddElement(root, Elements.FUNCTION);
        function.SetAttribute(FunctionAttributes.Modifier.ToString(), modifier.ToString());
        return doc;
    }

    private static string CreateSessionMessage(SessionTypes type, string attributes)
    {
        return $"<{Elements.SESSION} {Attributes.Type}=\"{type}\"{attributes} />";
    }

    private static XmlElement AddElement(XmlNode parent, Elements name)
    {
        XmlElement element = (parent.OwnerDocument ?? (XmlDocument)parent).CreateElement(name.ToString());
        parent.AppendChild(element);
        return element;
    }

    private static XmlElement AddNetwork(XmlElement function, string ipAddress, string networkMask, string gateway)
    {
        XmlElement network = AddElement(function, Elements.NETWORK);
        network.SetAttribute(Attributes.IPAddress.ToString(), ipAddress);
        network.SetAttribute(Attributes.Mask.ToString(), networkMask);
        network.SetAttribute(Attributes.Gateway.ToString(), gateway);
        return network;
    }

    private static XmlElement AddSensor(XmlElement function, string sensorType)
    {
        XmlElement sensor = AddElement(function, Elements.SENSOR);
        sensor.SetAttribute(Attributes.Type.ToString(), sensorType);
        return sensor;
    }

    private static XmlElement AddConfiguration(XmlElement function, string sensorType, string settingsVersion, string configVersion, string configId)
    {
        XmlElement settings = AddElement(AddSensor(function, sensorType), Elements.SETTINGS);
        settings.SetAttribute(Attributes.Version.ToString(), settingsVersion);
        XmlElement configuration = AddElement(settings, Elements.CONFIGURATION);
        configuration.SetAttribute(Attributes.Id.ToString(), configId);
        configuration.SetAttribute(Attributes.Version.ToString(), configVersion);
        return configuration;
    }

    private static void CopyAttributes(XmlElement from, XmlElement to)
    {
        foreach (XmlAttribute attribute in from.Attributes)
        {
            to.SetAttribute(attribute.Name, attribute.Value);
        }
    }
}
