/*
 * Checks incoming protocol XML and parses firmware version strings. The constructor fills the
 * reader settings with every XML schema embedded as a manifest resource and attaches a validation
 * handler. ValidateXmlData only inspects the modifier attribute of banner messages and accepts
 * every other element type. GetLastFirmwareDigits does not use that state.
 */
using System.Xml;
using System.Xml.Schema;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.VsxFactory;

internal class HelperFunctions
{
    private readonly XmlReaderSettings _settings = new XmlReaderSettings();

    internal HelperFunctions()
    {
        // Each manifest resource is loaded as a schema. The first one that fails ends the loop and
        // its exception is swallowed, so later resources are not added, but construction still
        // succeeds.
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resources = assembly.GetManifestResourceNames();
            foreach (var value in resources)
            {
                using (var stream = assembly.GetManifestResourceStream(value))
                {
                    if (stream != null)
                    {
                        using (var reader = XmlReader.Create(stream))
                        {
                            _settings.Schemas.Add(null, reader);
                        }
                    }
                }
            }
        }
        catch
        {
            //ignore
        }

        _settings.ValidationType = ValidationType.Schema;
        //remove first to prevent multiple subscriptions
        _settings.ValidationEventHandler -= settings_ValidationEventHandler;
        _settings.ValidationEventHandler += settings_ValidationEventHandler;
    }

    internal (bool, string) ValidateXmlData(Elements elementType, XmlDocument doc)
    {
        switch (elementType)
        {
            case Elements.banner:
                //check modifier for errors
                var modifier = Modifiers.error;
                try
                {
                    var root = doc.DocumentElement;
                    // The modifier is only read when the root element is named banner. Any other
                    // root, or a null one, leaves it at error, so the message is rejected as
                    // having an unknown modifier.
                    if ((root?.Name) == Elements.banner.ToString())
                        modifier = GetEnumFromString<Modifiers>(root.GetAttribute(FunctionAttributes.framework.ToString()));
                }
                catch (Exception ex)
                {
                    // Failures while reading the root or parsing the framework attribute become a
                    // failed result carrying the exception text instead of propagating.
                    return (false, "Invalid xml data received: " + ex.Message);
                }


                switch (modifier)
                {
                    //errors
                    case Modifiers.error:
                        return (false, "Data with unknown modifier received");
                    // These cases and the default all reach success; only Modifiers.error produces
                    // a failure.
                    case Modifiers.busyInformationSoftwareUpdate:
                    case Modifiers.fileSucessfulWritten:
                    case Modifiers.starting:
                    case Modifiers.updateCompleted:
                    case Modifiers.jwtToken:
                    case Modifiers.tryPingMessage:
                    case Modifiers.pingMessage:
                    case Modifiers.pingAnswerMessage:
                    case Modifiers.pingSuccessMessage:
                        break;
                    //we don't need to check the other Modifier types in this way, they are fine. Return true.
                    default:
                        break;
                }

                break;
            case Elements.param:
                //should always be OK
                break;
            case Elements.command:
                //command names do not need to be validated, the received message is constructed internally
                break;
            
            case Elements.cmd:
                //should always be OK
                break;
            case Elements.content:
                //should always be OK
                break;

            case Elements.app:
                //should always be OK
                break;
        }

        // Reached for every element type except a rejected banner, so param, command, cmd, content
        // and app always pass.
        return (true, string.Empty);
    }

    /// <summary>
    /// Runs for schema validation problems on readers built with these settings. When the failing
    /// source is an XmlNode, it copies the owning document's XML into a local, and ignores any
    /// exception while doing so.
    /// </summary>
    private void settings_ValidationEventHandler(object sender, ValidationEventArgs e)
    {
        var info = string.Empty;
        try
        {
            if (e.Exception is XmlSchemaValidationException vexception)
            {
                if (vexception.SourceObject is XmlNode node) info = node.OwnerDocument?.InnerXml;
            }
        }
        catch
        {
        }

        var status = e.Severity;
    }

    internal uint GetLastFirmwareDigits(string firmwareVersion)
    {
        uint returnValue = 0;
        string firmwareNameClean;
        // Trims whitespace and removes NUL characters, then parses the text after the last dot:
        // "2.1.37\0" gives 37. With no dot, LastIndexOf returns -1 and the whole string is parsed,
        // so "42" gives 42. Non-numeric text such as "2.1.beta" leaves 0.
        firmwareNameClean = firmwareVersion.Trim().Replace("\0", "");
        var strindex = firmwareNameClean.LastIndexOf(".", StringComparison.Ordinal);
        uint.TryParse(firmwareNameClean.Substring(strindex + 1), out returnValue);
        return returnValue;
    }
}
