/*
 * Prepares XML reader settings with the schemas embedded as manifest resources of the executing
 * assembly, checks received VSX XML documents by element type, and reads the last numeric part of
 * a firmware version string. The constructor fills the schema set and attaches the validation
 * handler. ValidateXmlData does not use these settings. For STATUS documents it looks only at the
 * root element name and its NAME attribute, and it accepts every other element type without
 * checks.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using LORVINOR.VsxProtocolDriver.Types;
using static LORVINOR.VsxProtocolDriver.Types.Vsx;
using Elements = LORVINOR.VsxProtocolDriver.Types.Vsx.Elements;
using Modifiers = LORVINOR.VsxProtocolDriver.Types.Vsx.Modifiers;

namespace LORVINOR.VsxProtocolDriver.VsxFactory
{
    internal class HelperFunctions
    {
        private readonly XmlReaderSettings _settings = new XmlReaderSettings();

        internal HelperFunctions()
        {
            // An exception from any resource ends the loop and is swallowed. The schemas added so
            // far are kept, and the validation settings below are applied either way.
            try
            {
                Assembly vsxData = Assembly.GetExecutingAssembly();
                foreach (var item in vsxData.GetManifestResourceNames())
                {
                    using Stream schemaStream = vsxData.GetManifestResourceStream(item);
                    using XmlReader reader = XmlReader.Create(schemaStream);
                    // A null target namespace makes the set use the namespace declared in the
                    // schema itself.
                    _settings.Schemas.Add(null, reader);
                }
            }
            catch
            {
                // Intentionally empty
            }

            _settings.ValidationType = ValidationType.Schema;
            // Removing the handler before adding it keeps it subscribed only once.
            _settings.ValidationEventHandler -= settings_ValidationEventHandler;
            _settings.ValidationEventHandler += settings_ValidationEventHandler;
        }

        internal (bool Valid, string Error) ValidateXmlData(Elements elementType, XmlDocument doc) {
            switch (elementType)
            {
                case Elements.STATUS:
                    Modifiers mod = Modifiers.UNKNOWN;
                    XmlElement element = null;
                    try
                    {
                        element = doc.DocumentElement;
                        string attr = FunctionAttributes.NAME.ToString();
                        // A root element other than STATUS leaves mod at UNKNOWN, so the document
                        // is rejected below. A document without a root element throws here and is
                        // reported as invalid data.
                        if (element.Name == Elements.STATUS.ToString())
                        {
                            mod = Vsx.GetEnumFromString<Modifiers>(element.GetAttribute(attr));
                        }
                    }
                    catch (Exception ex)
                    {
                        return (false, "Invalid xml data received: " + ex.Message);
                    }
                    // Only UNKNOWN is rejected; the listed modifiers and any unlisted one pass.
                    switch (mod)
                    {
                        case Modifiers.POWER_UP:
                        case Modifiers.POWER_UP_FACTORY_RESET:
                        case Modifiers.POWER_UP_BIST_OK:
                        case Modifiers.POWER_UP_BIST_FAIL:
                        case Modifiers.PHASE_CONFIRMATION:
                        case Modifiers.POWER_UP_CORPORATE_RESET:
                        case Modifiers.PHASE_CONFIRMATION_CORPORATE_RESET:
                        case Modifiers.PHASE_CONFIRMATION_FACTORY_RESET:
                        case Modifiers.PRODUCT_STATUS:
                            break;
                        case Modifiers.IMAGE_FIFO_EMPTY:
                        case Modifiers.IMAGE_FIFO_NOT_EMPTY:
                            break;
                        case Modifiers.UNKNOWN:
                            return (false, "Data with unknown modifier received");
                    }
                    break;
                case Elements.STATUS_INFO:
                    break;
                case Elements.PRODUCT_INFO:
                    break;
                case Elements.IMAGE_PROCESSING_RESULT:
                case Elements.IMAGE_PROCESSING_RESULT_V2:
                    break;
                case Elements.KEY_GENERATE_RESULT:
                    break;
            }
            return (true, string.Empty);
        }


        private void settings_ValidationEventHandler(object sender, ValidationEventArgs e)
        {
        
            string xml = string.Empty;
            try
            {
                // The XML text is only reached when the exception is a schema validation exception
                // whose source is an XmlNode; otherwise xml ends up null.
                xml = ((e.Exception as XmlSchemaValidationException)?.SourceObject as XmlNode)?.OwnerDocument?.InnerXml;
            }
            catch
            {
                // intentionally left empty
                // we can't do anything if XmlText cannot displayed
            }

            XmlSeverityType severity = e.Severity;
        }

        /// <summary>
        /// Returns the number after the last dot: " 1.2.34" followed by a NUL character becomes
        /// "1.2.34" and yields 34. Without a dot, LastIndexOf gives -1 and the whole string is
        /// parsed. Text that is not an unsigned number yields 0, because a failed TryParse sets
        /// code to 0.
        /// </summary>
        internal uint GetLastFirmwareDigits(string firmwareVersion)
        {
            string firmwareVersionTrimmed = firmwareVersion.Trim().Replace("\0", "");
            int indexDelimiter = firmwareVersionTrimmed.LastIndexOf(".", StringComparison.Ordinal);
            uint.TryParse(
                firmwareVersionTrimmed.Substring(indexDelimiter + 1),
                out uint code);
            
            return code;
        }
    }
}
