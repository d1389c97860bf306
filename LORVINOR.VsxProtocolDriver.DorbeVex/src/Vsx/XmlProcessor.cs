/*
 * Builds the shared description state for one connected sensor and routes each incoming VSX
 * message to the processor singleton that handles it. CreateSensor must run first, and GetInstance
 * calls it while mSensor is still null. It tries to read a compressed XML description from the
 * device, falls back to embedded resource XML chosen by sensor type and interface, and stores the
 * result in the static mDAO, mParameterCache and mVsxDoc that every derived processor shares.
 * Derived processors then use the protected helpers to turn XML controls into parameter ids,
 * report failed acknowledgements through the static WriteToLayer event and run the SaveData
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using LORVINOR.VsxProtocolDriver.DorbeVex.Data;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;
using ZstdSharp;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    /// <summary>
    /// Base class for the message processors. Its fields are static, so there is one copy for the
    /// whole process, shared by every subclass singleton. Calling CreateSensor again replaces that
    /// state for all of them at once.
    /// </summary>
    internal abstract class XmlProcessor : IVsxProcessor
    {
        /// <summary>
        /// A single lock object shared by all subclasses because it is static; nothing in this
        /// class takes it.
        /// </summary>
        protected static object _mutex = new object();
        /// <summary>
        /// Holds the XmlDAO built from the selected master, communication, measurement, sharpness
        /// and result XML. CreateSensor replaces it whenever it swaps in a different measurement
        /// XML.
        /// </summary>
        protected static IParameterDAO mDAO = null;
        /// <summary>
        /// Set at the start of CreateSensor. While it is null, GetInstance rebuilds everything.
        /// CreateSensor rewrites its SensorType, Interface and feature flags while it detects the
        /// device.
        /// </summary>
        protected static PxV_Sensor mSensor = null;
        /// <summary>
        /// Taken from the sensor's ParameterList, keyed by parameter number, and handed to each new
        /// VsxDocument together with the sensor's fieldbus list.
        /// </summary>
        protected static SortedList<uint, byte[]> mParameterCache = null;
        //Vsx-Document-Management
        protected static VsxDocument mVsxDoc = null;

        /// <summary>
        /// Each subclass releases its own singleton state here; Destroy calls it on the processor
        /// singletons it lists.
        /// </summary>
        public abstract void DestroyProcessor();

        /// <summary>
        /// Receives the raw message buffer for whichever processor GetInstance selected.
        /// </summary>
        public abstract void Parse(byte[] buffer);

        /// <summary>
        /// Works the same no matter which processor instance it is called on, because it reaches
        /// the singletons through their static Instance properties rather than through this object.
        /// </summary>
        public void Destroy()
        {
            MeasurementWorker.Instance.DestroyProcessor();
            XmlMessage.Instance.DestroyProcessor();
            ImageProcessor.Instance.DestroyProcessor();
            FirmwareProcessor.Instance.DestroyProcessor();
            CommandProcessor.Instance.DestroyProcessor();
            DebugProcessor.Instance.DestroyProcessor();
            LineProcessor.Instance.DestroyProcessor();
            WhitebalanceProcessor.Instance.DestroyProcessor();
            XmlMessage.Instance.DestroyProcessor();
            AdjustProcessor.Instance.DestroyProcessor();
        }

        /// <summary>
        /// Forwards the message to the static WriteToLayer event. If nothing has subscribed, the
        /// message is dropped without error.
        /// </summary>
        public void SendMessageToLayer(VsxMessage vsxMessage)
        {
            if (WriteToLayer != null)
                WriteToLayer(vsxMessage);
        }

        /// <summary>
        /// Overwritten for every job-list PARAMETER that GetControlsFromXml maps, so after a read
        /// it holds only the last such element.
        /// </summary>
        protected JobListControlAdapter JobListAdapter { get; set; }

        //Reads Controls of the given Xml-Structure and saves them
        //with their Value in the given SortedList
        protected SortedList<string, string>
            GetControlsFromXml(XPathNavigator navi, bool withValues, bool withImageParameters)
        {
            // Reads every PARAMETER element and builds keys by joining the Id and SubId
            // attributes. For example, Id="0x1000" SubId="01" Value="5" gives the entry "0x100001"
            // -> "5". Value may be null when withValues is false.
            SortedList<string, string> controls = new SortedList<string, string>();
            string id = null;
            string subId = string.Empty;
            string value = null;
            bool hasAttributes = false;
            //Select all Parameternodes and its childnodes
            XPathNodeIterator iter = navi.Select("//PARAMETER");
            while (iter.MoveNext())
            {
                // Reset on every element so that an attribute missing on this PARAMETER cannot
                // inherit the previous element's value.
                id = null;
                subId = string.Empty;
                value = null;
                //Get first attribute
                hasAttributes = iter.Current.MoveToFirstAttribute();
                //Does the node hat attributes ?
                do
                {
                    // The do/while runs once even when the element has no attributes. In that case
                    // the navigator is still on the element itself, its name matches no case, and
                    // hasAttributes triggers the exception below.
                    switch (iter.Current.Name)
                    {
                        case "Id":
                            id = iter.Current.Value;
                            break;
                        case "Value":
                            value = iter.Current.Value;
                            break;
                        case "SubId":
                            subId = iter.Current.Value;
                            break;
                    }
                } while (iter.Current.MoveToNextAttribute());

                // One malformed element aborts the whole read, and no partial list is returned. A
                // PARAMETER without Id always fails; one without Value fails only when values are
                // required.
                if (id == null || ((value == null) && withValues) || !hasAttributes) throw new FormatException(@"Parameter(Control) not parseable!");
                if (withImageParameters == false)
                {
                    // When image parameters are excluded, any Id with the "0xE0" prefix is
                    // skipped. The comparison is case-sensitive, so an Id written "0XE0..." is
                    // still kept.
                    if (id.StartsWith("0xE0")) continue;
                }
                // Requires CreateSensor to have set mSensor. For SMARTRUNNER_MATCHER_PLUS, an Id
                // with a value and the prefix 0xE800 or 0x5500 is not stored under its own key.
                // The adapter expands it into the command controls that stand in for it.
                if (mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS && value != null && (id.StartsWith("0xE800") || id.StartsWith("0x5500")))
                {
                    JobListAdapter = new JobListControlAdapter(id, value);
                    JobListAdapter.ExtendControlList(controls);
                    continue;
                }
                // SortedList.Add throws ArgumentException on a duplicate key. Two elements with
                // the same Id+SubId, or one that collides with a key the adapter already added,
                // therefore abort the read.
                controls.Add(id + subId, value);
            }
            return controls;
        }

        protected SortedList<string, string>
            GetFieldbusControlsFromXml(XPathNavigator navi, bool withValues)
        {
            // Same attribute scheme as GetControlsFromXml, but it collects CONFIGURATION elements
            // with Type='Fieldbus' instead of PARAMETER elements, and it has no image or job-list
            // filtering.
            SortedList<string, string> controls = new SortedList<string, string>();
            string id = null;
            string subId = string.Empty;
            // Not reset inside the loop; it takes its value from the Type attribute of each
            // matched element.
            string fieldbusType = string.Empty;
            string value = null;
            bool hasAttributes = false;
            //Select all Configuration->Fieldbusnodes and its childnodes
            XPathNodeIterator iter = navi.Select("//CONFIGURATION[@Type='Fieldbus']");
            while (iter.MoveNext())
            {
                id = null;
                subId = string.Empty;
                value = null;
                //Get first attribute
                hasAttributes = iter.Current.MoveToFirstAttribute();
                //Does the node hat attributes ?
                do
                {
                    switch (iter.Current.Name)
                    {
                        case "Id":
                            id = iter.Current.Value;
                            break;
                        case "Value":
                            value = iter.Current.Value;
                            break;
                        case "SubId":
                            subId = iter.Current.Value;
                            break;
                        case "Type":
                            fieldbusType = iter.Current.Value;
                            break;
                    }
                } while (iter.Current.MoveToNextAttribute());

                // As in GetControlsFromXml, any element lacking Id, lacking a required Value, or
                // lacking attributes throws and discards the whole result.
                if (id == null || ((value == null) && withValues) || !hasAttributes) throw new FormatException(@"Parameter(Control) not parseable!");

                // Elements whose Type attribute reads FunctionCall are left out of the returned
                // list.
                if (fieldbusType == @"FunctionCall") continue;

                // The key is Id followed by SubId, the same format ControlsToParameters later
                // splits. A duplicate key throws.
                controls.Add(id + subId, value);
            }
            return controls;
        }

        //Gets zhe Ide of the Configurationnode
        protected string GetConfigIdFromXml(XPathNavigator navi)
        {
            // Uses only the first CONFIGURATION element in document order. It returns that
            // element's Id attribute, or an empty string when there is no such element, it has no
            // attributes, or none of them is named Id.
            XPathNodeIterator iter = navi.Select("//CONFIGURATION");
            if (iter.MoveNext() && iter.Current.MoveToFirstAttribute())
            {
                do
                {
                    if (iter.Current.Name == "Id")
                        return iter.Current.Value;
                } while (iter.Current.MoveToNextAttribute());
            }
            return string.Empty;

        }


        /// <summary>
        /// Detects the sensor in stages. It reads the device's own description, loads resource XML
        /// by type and interface, builds the DAO and document, and refines the type from device
        /// parameters. For SmartRunner and VELNEVIA it calls itself again so the refined type
        /// selects its own resources. Every pass overwrites the static state.
        /// </summary>
        public static void CreateSensor(PxV_Sensor sensor)
        {
            mSensor = sensor;
            // masterXml and commXml start empty, while measurementXml starts null. A pass where no
            // branch loads measurement XML hands that null to XmlDAO.
            string masterXml = string.Empty;
            string commXml = string.Empty;
            string measurementXml = null;
            // Collects the resource loader's last error message for each failed load.
            var errorList = new List<string>();
            // Becomes true only when the device description loads and its root Type attribute is
            // PXV or PGV. It decides whether the device's XML or the resource XML supplies the
            // communication part.
            var featuresAvailable = false;


            // try load master XML from version parameter
            XmlElement? root = null;
            // Any failure in this block is swallowed: reading the parameter, decompressing, or
            // parsing the XML. featuresAvailable then stays false and the resource path takes
            // over. Strings already assigned before the failure keep their values.
            try
            {
                // The raw bytes of parameter 0xE200 are expected to hold a Zstandard-compressed
                // XML description.
                byte[] compressedDescription = mSensor.GetParameterValue(0xE200, ParameterType.Default);
                using (var decomp = new Decompressor())
                {
                    // Unwrap decompresses the whole frame into one array, with int.MaxValue as the
                    // largest output size it will accept.
                    var result = decomp.Unwrap(compressedDescription, int.MaxValue);
                    var descriptionXml = Encoding.Default.GetString(result);
                    var descriptionDoc = new XmlDocument();
                    descriptionDoc.LoadXml(descriptionXml);
                    root = descriptionDoc.DocumentElement;
                    // Clone is a deep copy. commNode copies the full root, and masterNode is
                    // copied from commNode before MAPPINGS is removed. The master XML therefore
                    // keeps MAPPINGS but loses SETTINGS, STRUCTURE and VERSION. The communication
                    // XML loses only MAPPINGS.
                    var commNode = root?.Clone();
                    var masterNode = commNode?.Clone();
                    if (masterNode != null)
                    {
                        // SelectSingleNode with a bare name looks only at direct children and
                        // returns the first match, so only one SETTINGS child is removed.
                        var n = masterNode.SelectSingleNode("SETTINGS");
                        if (n != null)
                        {
                            masterNode.RemoveChild(n);
                        }
                        n = masterNode.SelectSingleNode("STRUCTURE");
                        if (n != null)
                        {
                            masterNode.RemoveChild(n);
                        }
                        n = masterNode.SelectSingleNode("VERSION");
                        if (n != null)
                        {
                            masterNode.RemoveChild(n);
                        }
                        // Serialised back to a string, because XmlDAO is built from XML text.
                        masterXml = masterNode.OuterXml;
                    }
                    if (commNode != null)
                    {
                        var n = commNode.SelectSingleNode("MAPPINGS");
                        if (n != null)
                        {
                            commNode.RemoveChild(n);
                        }

                        commXml = commNode.OuterXml;


                        // Only the two Type values checked here count as a description with
                        // features; they also set the base type, PCV or PGV. With any other Type,
                        // masterXml and commXml stay set from the device, but the resource
                        // switches below may overwrite them.
                        if (root?.GetAttribute("Type") is "PXV")
                        {
                            featuresAvailable = true;
                            mSensor.SensorType = SensorEnum.PCV;
                        }
                        else if (root?.GetAttribute("Type") is "PGV")
                        {
                            featuresAvailable = true;
                            mSensor.SensorType = SensorEnum.PGV;
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }

            // Stored on the sensor so that later code, including the SIL_READY check in this
            // method, can branch on it.
            mSensor.FeaturesAvailable = featuresAvailable;

            // The SmartRunner family always replaces masterXml with the SmartRunner resource.
            // Other types load the PxV master resource only when the device description was not
            // usable.
            switch (mSensor.SensorType)
            {
                case SensorEnum.SMARTRUNNER_DETECTOR:
                case SensorEnum.SMARTRUNNER_MATCHER:
                case SensorEnum.SMARTRUNNER_MATCHER_PLUS:
                case SensorEnum.SMARTRUNNER_MATCHER_MULTI:
                case SensorEnum.SMARTRUNNER:
                    if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.SmartRunner_Description_Master.xml", out masterXml))
                        errorList.Add(ResourceManager.LastErrorMessage);
                    break;
                default:
                    if (!featuresAvailable)
                    {
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PxV_Description_Master.xml", out masterXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    break;
            }

            // Sharpness and result XML always come from resources, whatever the sensor type.
            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.Sensor_Sharpness.xml", out var sharpnessXml))
                errorList.Add(
                    ResourceManager.LastErrorMessage);
            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.Sensor_Results.xml", out var resultXml))
                errorList.Add(
                    ResourceManager.LastErrorMessage);

            // Set for any type/interface pair the switch does not list, and for any unlisted type.
            // The block after the switch then loads the PGV RS485 and PGV measurement resources.
            var useFallback = false;
            // In every arm, the communication XML is loaded from resources only when the device
            // description was unusable, while the measurement XML is always loaded. When features
            // are available, SensorType is PCV or PGV at this point, so only those two arms run.
            // The Interface used is the one the sensor had on entry.
            switch (mSensor.SensorType)
            {
                case SensorEnum.PCV:
                    if (mSensor.Interface == InterfaceEnum.RS485)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_RS485_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else if (mSensor.Interface == InterfaceEnum.USB)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_USBSSI_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else if (mSensor.Interface == InterfaceEnum.PROFIBUS)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_PROFIBUS_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else if (mSensor.Interface == InterfaceEnum.PROFINET)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_PROFINET_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else if (mSensor.Interface == InterfaceEnum.ETHERNET_IP)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_ETHERNET_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else if (mSensor.Interface == InterfaceEnum.CANOPEN)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_CANOPEN_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else if (mSensor.Interface == InterfaceEnum.TCP_IP)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_TCP_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else
                        useFallback = true;
                    break;
                case SensorEnum.PCV_VELNEVIA:
                    if (mSensor.Interface == InterfaceEnum.RS485)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_RS485_Velnevia_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else
                        useFallback = true;
                    break;
                case SensorEnum.PGV:
                    if (mSensor.Interface == InterfaceEnum.RS485)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PGV_RS485_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PGV_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else if (mSensor.Interface == InterfaceEnum.PROFIBUS)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PGV_PROFIBUS_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PGV_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else if (mSensor.Interface == InterfaceEnum.PROFINET)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PGV_PROFINET_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PGV_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else if (mSensor.Interface == InterfaceEnum.ETHERNET_IP)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PGV_ETHERNET_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PGV_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else if (mSensor.Interface == InterfaceEnum.CANOPEN)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PGV_CANOPEN_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PGV_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else if (mSensor.Interface == InterfaceEnum.TCP_IP)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PGV_TCP_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PGV_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else
                        useFallback = true;
                    break;
                case SensorEnum.PGV_DALREREN:
                    if (mSensor.Interface == InterfaceEnum.CANOPEN)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PGV_CANOPEN_DALREREN_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PGV_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else
                        useFallback = true;
                    break;
                case SensorEnum.PCV_SIL:
                    if (mSensor.Interface == InterfaceEnum.PROFINET)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent(
                                    "LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCVSIL_PROFINET_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PXV_SILReady_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else
                        useFallback = true;
                    break;
                case SensorEnum.PGV_SIL:
                    if (mSensor.Interface == InterfaceEnum.PROFINET)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent(
                                    "LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PGVSIL_PROFINET_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PXV_SILReady_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else
                        useFallback = true;
                    break;
                case SensorEnum.PCV_SIL_READY:
                    if (mSensor.Interface == InterfaceEnum.RS485)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_SILReady_RS485_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PXV_SILReady_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else if (mSensor.Interface == InterfaceEnum.RS485SSI)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_SILReady_RS485SSI_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PXV_SILReady_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else
                        useFallback = true;
                    break;
                // Unlike the other arms, the generic SMARTRUNNER case does not look at the
                // interface. It always loads the SmartRunner master and measurement resources,
                // ahead of the subtype detection further down.
                case SensorEnum.SMARTRUNNER:
                    if (!featuresAvailable)
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.SR_Master_Vsx.xml",
                                out commXml))
                            errorList.Add(ResourceManager.LastErrorMessage);

                    if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.SR_Measurement_Vsx.xml",
                            out measurementXml))
                        errorList.Add(ResourceManager.LastErrorMessage);
                    break;
                case SensorEnum.SMARTRUNNER_DETECTOR:
                    if (mSensor.Interface == InterfaceEnum.RS485)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.SR_Detector_RS485_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.SR_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else
                        useFallback = true;

                    break;
                case SensorEnum.SMARTRUNNER_MATCHER:
                    if (mSensor.Interface == InterfaceEnum.RS485)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.SR_Matcher_RS485_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.SR_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else
                        useFallback = true;

                    break;
                case SensorEnum.SMARTRUNNER_MATCHER_PLUS:
                    if (mSensor.Interface == InterfaceEnum.RS485)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.SR_MatcherPlus_RS485_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.SR_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else
                        useFallback = true;

                    break;
                case SensorEnum.SMARTRUNNER_MATCHER_MULTI:
                    if (mSensor.Interface == InterfaceEnum.RS485)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.SR_MatcherMulti_RS485_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.SR_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else
                        useFallback = true;

                    break;
                case SensorEnum.PCV_LS_221:
                    if (mSensor.Interface == InterfaceEnum.RS485)
                    {
                        if (!featuresAvailable)
                            if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_LS221_RS485_Vsx.xml",
                                    out commXml))
                                errorList.Add(ResourceManager.LastErrorMessage);
                        if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PCV_LS221_Measurement_Vsx.xml",
                                out measurementXml))
                            errorList.Add(ResourceManager.LastErrorMessage);
                    }
                    else
                        useFallback = true;
                    break;
                default:
                    useFallback = true;
                    break;
            }

            // For example, a PCV whose interface is not one of the seven listed ends up with
            // PGV_Measurement_Vsx.xml, as does any unknown type.
            if (useFallback)
            {
                if (!featuresAvailable)
                    if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PGV_RS485_Vsx.xml",
                            out commXml))
                        errorList.Add(ResourceManager.LastErrorMessage);
                if (!ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PGV_Measurement_Vsx.xml",
                        out measurementXml))
                    errorList.Add(ResourceManager.LastErrorMessage);
            }

            //Save ressourcecontent to Database-object
            mDAO = new XmlDAO(masterXml, commXml, measurementXml, sharpnessXml, resultXml);

            // Try to find out whats the connected sensortype
            mParameterCache = sensor.ParameterList;
            // Combines the DAO with the sensor's live parameter lists. Later lookups, such as
            // GetParameterAttributeValue, read their values through this document.
            mVsxDoc = new VsxDocument(mDAO, mParameterCache, sensor.FieldbusParameterList);

            // Runs only when the device description was parsed and its Type matched PXV or PGV.
            if (featuresAvailable && root != null)
            {
                // Only parameter 0x9800 is read from the device, so the lookup of "0x980001" below
                // reflects the device's current value.
                var parameters = new uint[] { 0x9800 };

                var fieldbusParameters = Array.Empty<uint>();
                // Must come before the attribute lookup; otherwise the document would answer from
                // whatever the cache held before.
                InitCertainParameters(parameters, fieldbusParameters);
                //Try get special sensortype
                if (uint.TryParse(mVsxDoc.GetParameterAttributeValue("General", "0x980001", "Value"), out var uContainerType))
                {
                    // For PCV, value 2 selects PCV_SIL and 4 selects PCV_SIL_READY. For PGV, only
                    // 2 matters and selects PGV_SIL. Each match rebuilds mDAO with the SILReady
                    // measurement XML. Any other number, or a value that does not parse as uint,
                    // leaves the type unchanged.
                    if (mSensor.SensorType == SensorEnum.PCV)
                    {
                        switch (uContainerType)
                        {
                            case 2:
                                mSensor.SensorType = SensorEnum.PCV_SIL;
                                ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PXV_SILReady_Measurement_Vsx.xml",
                                    out measurementXml);
                                mDAO = new XmlDAO(masterXml, commXml, measurementXml, sharpnessXml, resultXml);
                                break;
                            case 4:
                                mSensor.SensorType = SensorEnum.PCV_SIL_READY;
                                ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PXV_SILReady_Measurement_Vsx.xml",
                                    out measurementXml);
                                mDAO = new XmlDAO(masterXml, commXml, measurementXml, sharpnessXml, resultXml);
                                break;
                        }
                    }
                    else if (mSensor.SensorType == SensorEnum.PGV && uContainerType == 2)
                    {
                        mSensor.SensorType = SensorEnum.PGV_SIL;
                        ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PXV_SILReady_Measurement_Vsx.xml",
                            out measurementXml);
                        mDAO = new XmlDAO(masterXml, commXml, measurementXml, sharpnessXml, resultXml);
                    }
                }

                // The interface detected here replaces the one used to pick resources above. It
                // becomes FIELDBUS only when the exact string "0xF000F1" is among the fieldbus Vsx
                // ids of 0xF000; otherwise it becomes RS485.
                var visFeaturesElementList = mDAO.GetVsxIdsfromParameter("0xF000", ParameterType.Fieldbus);
                if (visFeaturesElementList != null && Array.IndexOf(visFeaturesElementList, "0xF000F1") >= 0)
                    mSensor.Interface = InterfaceEnum.FIELDBUS;
                else
                    mSensor.Interface = InterfaceEnum.RS485;

                // LoadXml sits outside any try block, so version XML that fails to parse
                // propagates an XmlException out of CreateSensor.
                var versionDoc = new XmlDocument();
                versionDoc.LoadXml(mDAO.GetVersionXml());

                // Looks for a FEATURE element whose Id equals the name of Features value 33. Value
                // 34 is checked the same way below. The presence of the element alone sets the
                // flag.
                var DataMatrixVersion = versionDoc.SelectSingleNode("//FEATURE[@Id='" + ((Features)33).ToString() + "']");
                mSensor.HasDataMatrixQualityValues = DataMatrixVersion != null;

                var lineFinderVersion = versionDoc.SelectSingleNode("//FEATURE[@Id='" + ((Features)34).ToString() + "']");
                mSensor.HasLineFinderQualityValues = lineFinderVersion != null;
            }

            // Smartrunner special handling
            if (mSensor.SensorType == SensorEnum.SMARTRUNNER)
            {
                // Reads every parameter id the SmartRunner DAO knows, in two groups. Read failures
                // are ignored, so the document is updated from whatever the device did return.
                mDAO.GetAllParameterIds(out var vsxParameter, out var smartRunnerParameter);

                try
                {
                    mSensor.GetParameters(vsxParameter, ParameterType.Default, out var _);
                    mSensor.GetParameters(smartRunnerParameter, ParameterType.Fieldbus, out var _);
                }
                catch
                {

                }

                mVsxDoc.UpdateDocumentFromParameter(vsxParameter, smartRunnerParameter);

                // get smartrunner type
                var sRunnerType = mVsxDoc.GetParameterAttributeValue("General", "0x520001", "Value");
                // Each recognised value from "1" to "4" sets a subtype and reruns CreateSensor,
                // which replaces mDAO and mVsxDoc with subtype resources. The nested pass starts
                // again from the device description, so the subtype survives only if that read
                // does not set PCV or PGV.
                if (sRunnerType == "1")
                {
                    mSensor.SensorType = SensorEnum.SMARTRUNNER_DETECTOR;
                    CreateSensor(sensor);
                }
                else if (sRunnerType == "2")
                {
                    mSensor.SensorType = SensorEnum.SMARTRUNNER_MATCHER;
                    CreateSensor(sensor);
                }
                else if (sRunnerType == "3")
                {
                    mSensor.SensorType = SensorEnum.SMARTRUNNER_MATCHER_PLUS;
                    CreateSensor(sensor);
                }
                else if (sRunnerType == "4")
                {
                    mSensor.SensorType = SensorEnum.SMARTRUNNER_MATCHER_MULTI;
                    CreateSensor(sensor);
                }
                else
                {
                    // Any other value, including null when the attribute is missing, only logs an
                    // error; the generic SMARTRUNNER resources stay loaded.
                    WriteToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Error, "Error", string.Empty, 0, "Unknown SMARTRUNNER type detected. Please update your device."));
                }
            }

            // special handling for PCV_VELNEVIA
            if (mSensor.SensorType == SensorEnum.PCV)
            {
                // Fetches 0x2700 and 0x300 from the device so that the "0x270001" and "0x030001"
                // lookups below use current values.
                var parameters = new[] { (uint)0x2700, (uint)0x300 };

                var fieldbusParameters = Array.Empty<uint>();
                InitCertainParameters(parameters, fieldbusParameters);
                //Get Dumodule
                if (mVsxDoc.GetParameterAttributeValue("General", "0x270001", "Value") == "7")
                {
                    mSensor.SensorType = SensorEnum.PCV_VELNEVIA;
                    // This is the same nested pass as for SmartRunner, now with the PCV_VELNEVIA
                    // resources. Afterwards the SIL_READY check below still runs in this frame.
                    CreateSensor(sensor);
                }
                // special handling for PCV_SIL_READY
                bool checkType;
                // With features, the decision copies HasDataMatrixQualityValues. Without features,
                // it parses the version string: "P1Q" passes, while "PG1Q" (starts with PG) and
                // "P1" (no Q) do not. A missing attribute yields false.
                if (mSensor.FeaturesAvailable)
                {
                    checkType = mSensor.HasDataMatrixQualityValues;
                }
                else
                {
                    var devVersion = mVsxDoc.GetParameterAttributeValue("General", "0x030001", "Value");
                    checkType = devVersion != null && devVersion.StartsWith("P") &&
                                !devVersion.StartsWith("PG") && devVersion.Contains("Q");
                }

                // Uses this frame's masterXml and commXml. After a nested VELNEVIA pass, it
                // therefore replaces the DAO and document that pass built, keeping only the
                // SensorType it set.
                if (checkType)
                {
                    ResourceManager.GetFileContent("LORVINOR.VsxProtocolDriver.DorbeVex.Resources.PXV_SILReady_Measurement_Vsx.xml",
                        out measurementXml);
                    mDAO = new XmlDAO(masterXml, commXml, measurementXml, sharpnessXml, resultXml);

                    mParameterCache = sensor.ParameterList;
                    mVsxDoc = new VsxDocument(mDAO, mParameterCache, sensor.FieldbusParameterList);
                }
            }

            foreach (var error in errorList) { }
        }

        /// <summary>
        /// A failed device read is only written to the console. The document is still updated for
        /// the requested ids, so it then reflects whatever the cache already held.
        /// </summary>
        private static void InitCertainParameters(uint[] parameters, uint[] fieldbusParameters)
        {
            try
            {
                mSensor.GetParameters(parameters, ParameterType.Default, out var _);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            mVsxDoc.UpdateDocumentFromParameter(parameters, fieldbusParameters);
        }
      

        //Do some cleanup
        public static void DestroySensor()
        {
            // Only the generic XML message processor is torn down here. mSensor keeps its value,
            // so a later GetInstance call does not rerun CreateSensor.
            XmlMessage.Instance.Destroy();
        }

        /// <summary>
        /// The sensor argument is used only on the first call, or after mSensor becomes null. Later
        /// calls route messages against the state built then, whatever sensor is passed.
        /// </summary>
        public static IVsxProcessor GetInstance(PxV_Sensor sensor, VsxMessage.VSX_MSG_TYPE messageType, byte[] buffer)
        {
            if (mSensor == null)
                CreateSensor(sensor);
            switch (messageType)
            {
                case VsxMessage.VSX_MSG_TYPE.ImageData:

                    return ImageProcessor.Instance;
                case VsxMessage.VSX_MSG_TYPE.XmlData:

                    //Lazy loading
                    //Find out what factory we need
                    //Parse Xml into document

                    XmlDocument doc = new XmlDocument();
                    // The buffer is always decoded as ISO-8859-1. Because the document is loaded
                    // from already-decoded text, an encoding named in the XML declaration does not
                    // change that. Malformed XML throws out of GetInstance.
                    using (System.IO.Stream stream = new MemoryStream(buffer))
                    using (System.IO.StreamReader sr = new StreamReader(stream, Encoding.GetEncoding("ISO-8859-1")))
                    {
                        doc.Load(sr);
                    }

                    //Select all Attributes "Id" of the document
                    XPathNavigator docNavi = doc.CreateNavigator();
                    // Routing by Id happens only when the message holds exactly one PARAMETER Id.
                    // With zero or several, id stays empty, nothing below matches, and the message
                    // goes to the XML fallback.
                    XPathNodeIterator iter = docNavi.Select("//PARAMETER/@Id");
                    string id = string.Empty;
                    if (iter.Count == 1)
                    {
                        iter.MoveNext();
                        id = iter.Current.Value;
                    }

                    // Upper-casing with the invariant culture lets "0xe0..." and "0XE0..." reach
                    // the same prefix checks. The named-command switch below still compares the
                    // original string case-sensitively.
                    var upperId = id.ToUpper(CultureInfo.InvariantCulture);
                    if (upperId.StartsWith("0XE0"))
                        return ImageProcessor.Instance;
                    // Commands & Co...
                    if (upperId.StartsWith("0XF30001") || upperId.StartsWith("0XF60001"))
                        return CommandProcessor.Instance;
                    // The prefix checks run in order, so an Id beginning with 0xF3 or 0xF6
                    // followed by 0001 goes to commands before the adjust and multiprofile tests
                    // are reached.
                    if (upperId.StartsWith("0XF80001"))
                        return AdjustProcessor.Instance;
                    // Multiprofiles
                    if (upperId.StartsWith("0XFB"))
                        return MultiprofileProcessor.Instance;

                    // Matches non-numeric Ids exactly as sent; for example "getimage" in lower
                    // case falls through to the fallback.
                    switch (id)
                    {
                        //Backed by Image-Processor
                        case "GetImage":
                        case "OverlayColor":
                        case "LoadImage":
                        case "RefreshOverlay":
                        case "ShowCenterCross":
                            return ImageProcessor.Instance;
                        //Backed by Line-Processor
                        case "GetLines":
                            return LineProcessor.Instance;
                        //Backed by Measurement-Processor
                        case "ResetMaximum":
                        case "PgvStopRequest":
                        case "PcvStopRequest":
                        case "SrStartRequest":
                        case "StartSharpness":
                        case "StopGetCounter":
                        case "PgvStartRequest":
                        case "PcvStartRequest":
                        case "PcvResetCounter":
                        case "StartGetCounter":
                        case "PgvColorSelection":
                        case "PgvLaneSelection":
                        case "SrStopRequest":
                        case "StopSharpness":
                            return MeasurementWorker.Instance;
                        //Backed by Whitebalance-Processor
                        case "Whitebalance":
                            return WhitebalanceProcessor.Instance;
                        case "RefreshExposure":
                        case "DacValueDpmDebug":
                        case "DacValueDebug":
                        case "DeltaNearValueDebug":
                            return DebugProcessor.Instance;
                        default:
                            break;
                    }
                    // A single-Id XML message that matched nothing leaves the switch here and is
                    // handled by XmlMessage.
                    break;
                default:
                    // Of the remaining message types, only FirmwareUpdate has a dedicated
                    // processor; every other type falls through to XmlMessage.
                    if (messageType == VsxMessage.VSX_MSG_TYPE.FirmwareUpdate)
                        return FirmwareProcessor.Instance;
                    break;
            }

            //Fallback XmlMessageProcessor
            return XmlMessage.Instance;
        }

        /// <summary>
        /// Signature of the handlers that receive outgoing messages from every processor.
        /// </summary>
        internal delegate void WriteToLayerEventHandler(VsxMessage vsxMessage);

        /// <summary>
        /// Static, so one subscription receives messages from all processors, including those
        /// raised during CreateSensor.
        /// </summary>
        public static event WriteToLayerEventHandler WriteToLayer;

        /// <summary>
        /// Turns control keys back into parameter numbers. For the key "0x100001", the first eight
        /// characters parse as hex 0x100001, and shifting right by 8 gives parameter 0x1000. Digits
        /// after the eighth character are parsed as a decimal byte and ORed in, so "0x10000105"
        /// gives 0x1005. Duplicates are kept once, in sorted key order.
        /// </summary>
        protected void ControlsToParameters(SortedList<string, string> controls, out uint[] defaultParameters, out uint[] fieldbusParameters)
        {
            string sKey;
            uint iPos;
            var vec = new List<uint>();
            var fieldbusVec = new List<uint>();
            var enumerator = controls.GetEnumerator();

            while (enumerator.MoveNext())
            {
                var (key, value) = enumerator.Current;
                sKey = key;
                // The length of the Id part: 8 characters with a "0x" prefix, 6 for a plain
                // decimal key.
                iPos = sKey.StartsWith("0x", StringComparison.Ordinal) ? (uint)8 : 6;
                // A key shorter than the Id part cannot hold a parameter number, so it throws
                // instead of being skipped.
                if (sKey.Length < iPos)
                    throw new FormatException(@"Control with Id: " + sKey + "does not match the parameter Id-pattern!");

                // StrToUInt32 throws FormatException for characters that are not valid digits, so
                // a malformed key aborts the whole conversion.
                iPos = StrToUInt32(sKey.Substring(0, (int)iPos));
                iPos >>= 8;

                // After the shift, the number must fall between 0x0100 and 0xFFFF. For example,
                // "0x00FF01" becomes 0x00FF and is rejected.
                if (iPos < 0x0100 || iPos > 0xFFFF) throw new FormatException(@"Control with Id: " + sKey + "does not match the parameter Id-pattern!");
                if (sKey.Length > ((sKey.StartsWith("0x", StringComparison.Ordinal) ? 8 : 6)) && byte.TryParse(sKey.Substring((sKey.StartsWith("0x", StringComparison.Ordinal)) ? 8 : 6), out var subId))
                {
                    iPos |= subId;
                }

                // The Contains check keeps a parameter named by several keys from being sent
                // twice.
                if (!vec.Contains(iPos))
                    vec.Add(iPos);
            }

            defaultParameters = vec.ToArray();
            fieldbusParameters = fieldbusVec.ToArray();
        }

        /// <summary>
        /// Translates one SMARTRUNNER_MATCHER_PLUS job-list control into writes of row index, row
        /// name and a 0xF30001 trigger. The trigger value packs a job index times 256 with one of
        /// the action codes below.
        /// </summary>
        protected class JobListControlAdapter
        {
            /// <summary>
            /// Low-byte action codes that are added to jobIndex() or to the selected index
            /// multiplied by 256.
            /// </summary>
            private enum ChangeParameters : byte
            {
                LOAD_JOB = 0x03,
                SAVE_JOB = 0x13,
                RENAME = 0x14,
                CLEAR_JOB = 0x23
            }

            private string _value;
            private string _id;

            public JobListControlAdapter(string id, string value)
            {
                _value = value;
                _id = id;
            }

            private bool isClearFlagSet(string flags)
            {
                return flags == "3";
            }

            /// <summary>
            /// Reads everything after the fourth character as a decimal number. For example,
            /// "0x550012" gives "0012", which is 12, times 256 = 3072. Hex letters in that part
            /// make int.Parse throw.
            /// </summary>
            private int jobIndex()
            {
                return int.Parse(_id.Substring(4)) * 256;
            }

            /// <summary>
            /// The fields are: 0 the changed mask, 1 the row index, 2 the row name. Continuing the
            /// example above, saving row data adds 0x13, so 3072 + 19 = 3091 goes to 0xF30001.
            /// </summary>
            private void MapMultiprofileRowControls(SortedList<string, string> controlList, string[] valueArr)
            {
                var changedMask = valueArr[0];

                // Only the exact string "3" counts as the clear flag. In that case only the clear
                // trigger is written, and the row index and name are ignored.
                if (isClearFlagSet(changedMask))
                {
                    var index = jobIndex() + (int)ChangeParameters.CLEAR_JOB;
                    controlList.Add("0xF30001", (index).ToString());
                    return;
                }

                var rowIndex = valueArr[1];
                var rowName = valueArr[2];

                // Each Add throws if the list already holds that key, for example when two
                // job-list controls arrive in one message.
                controlList.Add("0x540001", rowIndex);
                controlList.Add("0x560001", rowName);

                var clickIndex = jobIndex() + (int)ChangeParameters.SAVE_JOB;
                controlList.Add("0xF30001", (clickIndex).ToString());
            }

            //MATCHER PLUS does not have a confirm button so we map them to the trigger action
            private void MapSlectIndexChangeControls(SortedList<string, string> controlList)
            {
                // The value is the selected index in decimal. For example, "2" gives 2 * 256 + 3 =
                // 515 as the load trigger.
                var triggerValue = (int.Parse(_value) * 256) + (int)ChangeParameters.LOAD_JOB;
                controlList.Add("0xF30001", (triggerValue).ToString());
            }

            /// <summary>
            /// The value is split on the U+001E separator character. Three or more fields mean a
            /// row edit; fewer mean a selection change. GetControlsFromXml only creates the adapter
            /// when the value is not null.
            /// </summary>
            public void ExtendControlList(SortedList<string, string> controlList)
            {
                var valueArr = _value.Split('\u001E', StringSplitOptions.None);

                if (valueArr.Length >= 3) // set joblist value
                {
                    MapMultiprofileRowControls(controlList, valueArr);
                    return;
                }

                MapSlectIndexChangeControls(controlList);
            }

            /// <summary>
            /// Writes the untranslated Id and value into the document and returns UpdateControls'
            /// result.
            /// </summary>
            public bool UpdateVsxDocument(VsxDocument doc)
            {

                var vecMap = new SortedList<string, string>();
                vecMap.Add(_id, _value);
                return doc.UpdateControls(vecMap);
            }
        }

        /// <summary>
        /// Codes are numbered from 1 upward in declaration order. For example, Timeout_Error is 3
        /// and Unknown_Index is 6, which are the two codes SendFailedParameters treats specially.
        /// </summary>
        private enum ParameterErrors : byte
        {
            Parity_Error = 0x01,
            Checksum,
            Timeout_Error,
            Bad_Parameter_Length,
            Rec_Buffer_Overflow,
            Unknown_Index,
            Index_Access_Error,
            Error_Changing_Mode,
            Parameter_Out_Of_Range,
            Bad_Parameter_Value,
            Internal_Program_Error,
            Bad_IO_Direction_Parameter,
            Bad_Nr_Of_Numeric_values,
            Bad_Extended_Length_Error,
            Error_Writing_EEprom_Data,
            Boot_Error_Reading_File,
            Boot_Error_Timeout_Flash_Activation,
            No_Connection
        };

        /// <summary>
        /// Only a lowercase "0x" prefix selects hex parsing. Anything else, including "0X...", goes
        /// to decimal uint.Parse.
        /// </summary>
        private uint StrToUInt32(string number)
        {
            if (number.StartsWith(@"0x"))
            {
                return uint.Parse(number.Remove(0, 2), NumberStyles.AllowHexSpecifier);
            }

            return uint.Parse(number);
        }

        /// <summary>
        /// Reports each failed parameter as one error log message. Key 0xD0 and code 6 are never
        /// reported. On a generic SMARTRUNNER, key 0x52 produces the unknown-type message instead
        /// of an acknowledge error.
        /// </summary>
        protected void SendFailedParameters(List<KeyValuePair<uint, byte>> failedParameters)
        {
            foreach (var FailedParameter in failedParameters)
            {
                if (FailedParameter.Key == 0xD0) continue;
                if (mSensor.SensorType == SensorEnum.SMARTRUNNER && FailedParameter.Key == 0x52) // SRUN type
                {
                    SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Error, "Error", string.Empty, 0, "Unknown SMARTRUNNER type detected. Please update your device."));
                    continue;
                }
                if (FailedParameter.Value == 6) continue;

                var errName = "unknown error";
                try
                {
                    errName = Enum.GetName(typeof(ParameterErrors), FailedParameter.Value);
                }
                catch
                {
                    errName = "unknown error";
                }

                // Code 6 never reaches this line, so in practice only code 3 selects the first
                // string and every other code selects the second.
                var error = FailedParameter.Value is (6) or (3) ? "NNNWW" : "WWWWW";

                // The key is formatted as uppercase hex with at least two digits, so 0x52 prints
                // as "0x52" and 0x1000 as "0x1000".
                SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.Error, "Error", string.Empty, 0, "Bad Acknowledge after sending parameter: " +
                                                                                                "Parameter 0x" + FailedParameter.Key.ToString("X2") +
                                                                                                " with " + errName, error));
            }
        }

        /// <summary>
        /// Writes 16, 17 and 18 to "0xF30001" in turn, then 16 to "0xF60001". Each step is sent and
        /// reported on its own, followed by a 1.5 s pause, so the calling thread is blocked for
        /// about six seconds.
        /// </summary>
        protected void SaveData()
        {
            uint[] defaultParameters;
            uint[] fieldbusParameters = new uint[0];
            byte[] parameterByteResult;
            List<KeyValuePair<uint, byte>> parameterByteFailed;
            // Starts from the document's current strings for 0xF300, so the other sub-ids of that
            // parameter are sent with their present values.
            var valueMap = mVsxDoc.ParameterDataToControlStrings(new uint[] { 0xF300 }, ParameterType.Default);

            // The indexer adds the key if the map lacks it, so the write does not depend on the
            // document already holding "0xF30001".
            valueMap["0xF30001"] = "16";
            mVsxDoc.UpdateParameterFromDocument(valueMap, out defaultParameters, out fieldbusParameters);
            mSensor.SetParameters(defaultParameters, ParameterType.Default, out parameterByteFailed, out parameterByteResult);
            SendFailedParameters(parameterByteFailed);
            // The blocking pause runs after each step, whether or not the device reported failures
            // for it.
            Thread.Sleep(1500);

            valueMap["0xF30001"] = "17";
            mVsxDoc.UpdateParameterFromDocument(valueMap, out defaultParameters, out fieldbusParameters);
            mSensor.SetParameters(defaultParameters, ParameterType.Default, out parameterByteFailed, out parameterByteResult);
            SendFailedParameters(parameterByteFailed);
            Thread.Sleep(1500);

            valueMap["0xF30001"] = "18";
            mVsxDoc.UpdateParameterFromDocument(valueMap, out defaultParameters, out fieldbusParameters);
            mSensor.SetParameters(defaultParameters, ParameterType.Default, out parameterByteFailed, out parameterByteResult);
            SendFailedParameters(parameterByteFailed);
            Thread.Sleep(1500);

            // Cleared so that the last step writes only "0xF60001", without resending the 0xF300
            // values.
            valueMap.Clear();
            valueMap.Add("0xF60001", "16");
            mVsxDoc.UpdateParameterFromDocument(valueMap, out defaultParameters, out fieldbusParameters);
            mSensor.SetParameters(defaultParameters, ParameterType.Default, out parameterByteFailed, out parameterByteResult);
            SendFailedParameters(parameterByteFailed);
            Thread.Sleep(1500);
        }
    }
}
