/*
 * Turns the vision sensor's XML messages into parameter traffic. The static CreateSensor picks
 * embedded description, device and measurement XML resources from the sensor type and interface,
 * and builds one shared data-access object and VsxDocument over the sensor's parameter lists. For
 * SMARTRUNNER and RS485 PCV devices it first reads an identifying parameter and then calls itself
 * again with the refined type. GetInstance runs that setup on first use, then routes each incoming
 * buffer to a singleton processor by message type and, for XML data, by the single PARAMETER Id it
 * carries. Subclasses share the static sensor, document and cache, use the helpers here to extract
 * controls from XML and turn them into parameter ids, and report outgoing messages and write
 * failures through the static WriteToLayer event.
 */
using LORVINOR.Foundation.Protocol.Xml;
using LORVINOR.Foundation.Protocol.Xml.Vsx;
using LORVINOR.VC_DorbeVex.Communication;
using LORVINOR.VC_DorbeVex.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.XPath;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    /// <summary>
    /// Base class for the processors handling the XML messages of the vision sensor.
    /// </summary>
    abstract internal class XmlProcessor : IVsxProcessor
    {
        #region fields
        /// <summary>
        /// Static lock object, so every subclass that locks on it shares one lock across all
        /// processor instances.
        /// </summary>
        protected static object _mutex = new Object();
        /// <summary>
        /// Set by CreateSensor from the embedded XML resources and shared by every subclass; null
        /// until CreateSensor has run.
        /// </summary>
        protected static IParameterDAO mDAO = null;
        /// <summary>
        /// The sensor passed to CreateSensor; GetInstance treats null here as not yet initialised,
        /// and CreateSensor rewrites its SensorType while detecting the device variant.
        /// </summary>
        protected static PxV_Sensor mSensor = null;
        /// <summary>
        /// Holds the list returned by the sensor's ParameterList, which is also the list handed to
        /// the VsxDocument below.
        /// </summary>
        protected static SortedList<uint, byte[]> mParameterCache = null;
        /// <summary>
        /// Built by CreateSensor over mDAO and the parameter lists; the helpers below read controls
        /// from it and write parameters through it.
        /// </summary>
        protected static VsxDocument mVsxDoc = null;
        #endregion

        #region events
        /// <summary>
        /// Subscribers receive each VsxMessage the processors send outward; the event is static, so
        /// one subscription covers all processor types.
        /// </summary>
        internal delegate void WriteToLayerEventHandler(VsxMessage vsxMessage);
        public static event WriteToLayerEventHandler WriteToLayer;
        #endregion

        #region properties
        /// <summary>
        /// Set by GetControlsFromXml whenever it meets a SMARTRUNNER_MATCHER_PLUS job list control,
        /// so it holds the last one parsed.
        /// </summary>
        protected JobListControlAdapter JobListAdapter { get; set; }
        #endregion

        #region methods
        /// <summary>
        /// Collects the PARAMETER elements of the whole document into a list keyed by Id followed
        /// by SubId, since the XPath starts at the root and not at navi's position; e.g. Id
        /// "0x5400" with SubId "01" gives the key "0x540001". With withValues set, each element
        /// must carry a Value attribute; without it, a missing Value is stored as null. Ids
        /// starting with "0xE0" are dropped unless withImageParameters is set, and a repeated key
        /// makes SortedList.Add throw ArgumentException.
        /// </summary>
        protected SortedList<string, string> GetControlsFromXml(XPathNavigator navi, Boolean withValues, Boolean withImageParameters)
        {
            SortedList<string, string> result = new SortedList<string, string>();
            String id = null;
            String subId = string.Empty;
            String value = null;
            Boolean doesHaveAttributes = false;

            //get parameter(control) id & possible default values
            XPathNodeIterator parameters = navi.Select("//PARAMETER");

            while (parameters.MoveNext())
            {
                // Locals are reset for each element, so an attribute missing on this element never
                // inherits the previous element's value.
                id = null;
                subId = string.Empty;
                value = null;
                // Moves the navigator onto the first attribute. If the element has none, it stays
                // on the element, whose name matches no case below, and the check after the loop
                // rejects it.
                doesHaveAttributes = parameters.Current.MoveToFirstAttribute();
                do
                {
                    switch (parameters.Current.Name)
                    {
                        case "Id":
                            id = parameters.Current.Value;
                            break;
                        case "Value":
                            value = parameters.Current.Value;
                            break;
                        case "SubId":
                            subId = parameters.Current.Value;
                            break;
                    }

                }
                while (parameters.Current.MoveToNextAttribute());

                // An element is rejected when it has no Id, no attributes at all, or no Value
                // while values are required; the whole call then fails with FormatException
                // instead of skipping that element.
                if ((id == null) || ((value == null) && (withValues == true)) || (doesHaveAttributes == false))
                {
                    throw new FormatException("Parameter(Control) not parseable!");
                }

                // The prefix test is case-sensitive, so an id written as "0xe0..." is not filtered
                // here.
                if (id.StartsWith("0xE0") && (withImageParameters == false))
                {
                    //do nothing
                }
                else
                {
                    // For SMARTRUNNER_MATCHER_PLUS, a job list control with a value (Id beginning
                    // "0xE800" or "0x5500") is not stored as itself. The adapter adds the command
                    // controls it maps to, and continue skips the plain Add below. Two such
                    // controls in one message would both add "0xF30001", and the second Add
                    // throws.
                    if (mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS && value != null)
                    {
                        if (id.StartsWith("0xE800") || id.StartsWith("0x5500"))
                        {
                            JobListAdapter = new JobListControlAdapter(id, value);
                            JobListAdapter.ExtendControlList(result);
                            continue;
                        }
                    }

                    // SubId defaults to the empty string, so an element without one is keyed by
                    // its Id alone.
                    result.Add((id + subId), value);
                }
            }

            return result;
        }

        /// <summary>
        /// Works like GetControlsFromXml but reads CONFIGURATION elements whose Type attribute is
        /// "Fieldbus", again searching the whole document, and keys each one by Id plus SubId. The
        /// same FormatException rules apply; there is no image-parameter filter and no job list
        /// mapping.
        /// </summary>
        protected SortedList<string, string> GetFieldbusControlsFromXml(XPathNavigator navi, Boolean withValues)
        {
            SortedList<string, string> result = new SortedList<string, string>();
            String id = null;
            String subId = string.Empty;
            String configType = string.Empty;
            String value = null;
            Boolean doesHaveAttributes = false;

            //get parameter(control) id & possible default values
            XPathNodeIterator parameters = navi.Select("//CONFIGURATION[@Type='Fieldbus']");

            while (parameters.MoveNext())
            {
                id = null;
                subId = string.Empty;
                configType = string.Empty;
                value = null;
                doesHaveAttributes = parameters.Current.MoveToFirstAttribute();
                do
                {
                    switch (parameters.Current.Name)
                    {
                        case "Id":
                            id = parameters.Current.Value;
                            break;
                        case "Value":
                            value = parameters.Current.Value;
                            break;
                        case "SubId":
                            subId = parameters.Current.Value;
                            break;
                        case "Type":
                            configType = parameters.Current.Value;
                            break;
                    }

                }
                while (parameters.Current.MoveToNextAttribute());

                if ((id == null) || ((value == null) && (withValues == true)) || (doesHaveAttributes == false))
                {
                    throw new FormatException("Parameter(Control) not parseable!");
                }

                if (configType == "FunctionCall")
                {
                    //do nothing
                }
                else
                {
                    // A repeated Id plus SubId key makes SortedList.Add throw ArgumentException.
                    result.Add((id + subId), value);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the Id attribute of the first CONFIGURATION element in document order. It
        /// returns String.Empty when there is no such element or that element has no Id attribute;
        /// later CONFIGURATION elements are never consulted.
        /// </summary>
        protected String GetConfigIdFromXml(XPathNavigator navi)
        {
            XPathNodeIterator idCollection = navi.Select("//CONFIGURATION");
            // MoveToFirstAttribute fails on an element with no attributes, which skips straight to
            // the empty result.
            if (idCollection.MoveNext() && idCollection.Current.MoveToFirstAttribute())
            {
                do
                {
                    if (idCollection.Current.Name == "Id")
                    {
                        return idCollection.Current.Value;
                    }
                } while (idCollection.Current.MoveToNextAttribute());
            }

            return String.Empty;
        }

        /// <summary>
        /// Loads all required objects for XML-message processing from files.
        /// </summary>
        public static void CreateSensor(PxV_Sensor sensor)
        {
            // Stored first because the SMARTRUNNER and PCV blocks below rewrite
            // mSensor.SensorType. mSensor and sensor refer to the same object, so the recursive
            // calls see the refined type.
            mSensor = sensor;

            // Collects ResourceManager.LastErrorMessage for each resource whose GetFileContent
            // call returns false; the text itself arrives through the out parameter.
            List<String> errors = new List<String>();
            //descriptionMaster
            String descriptionMaster;
            // Every SMARTRUNNER variant, including a not-yet-refined plain SMARTRUNNER, shares one
            // description master; every other type uses the PxV master.
            if (mSensor.SensorType == SensorEnum.SMARTRUNNER_DETECTOR || mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER || mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS || mSensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI || mSensor.SensorType == SensorEnum.SMARTRUNNER)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.SmartRunner_Description_Master.xml", out descriptionMaster))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PxV_Description_Master.xml", out descriptionMaster))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }

            //sharpnes
            String sensorSharpness;
            // The sharpness and results resources do not depend on type or interface and are
            // loaded on every call.
            if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.Sensor_Sharpness.xml", out sensorSharpness))
            {
                errors.Add(ResourceManager.LastErrorMessage);
            }
            //sensor results
            String sensorResults;
            if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.Sensor_Results.xml", out sensorResults))
            {
                errors.Add(ResourceManager.LastErrorMessage);
            }

            //device_configuration
            String deviceConfig;
            //measurement_configuration
            String measurementConfig;
            // The chain below starts with a separate if, so with TCP_IP it still runs. Whichever
            // of its branches matches loads deviceConfig and measurementConfig again, and those
            // later texts are the ones XmlDAO receives.
            if (sensor.Interface == InterfaceEnum.TCP_IP)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PGV_RS485_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }

                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PGV_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            // Exactly one branch of this chain runs, chosen by sensor type and, for most types, by
            // interface. A plain SMARTRUNNER matches regardless of interface. A combination listed
            // nowhere, including a plain PCV over RS485, falls to the final else and gets the PGV
            // RS485 resources.
            if (sensor.SensorType == SensorEnum.PCV_STANDARD && sensor.Interface == InterfaceEnum.RS485)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PCV_RS485_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }

                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PCV_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.PCV_VEKOMA && sensor.Interface == InterfaceEnum.RS485)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PCV_RS485_Vekoma_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }

                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PCV_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.PCV_SIL_READY && sensor.Interface == InterfaceEnum.RS485)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PCV_SILReady_RS485_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }

                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PXV_SILReady_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.PCV_SIL && sensor.Interface == InterfaceEnum.PROFINET)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PCVSIL_PROFINET_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }

                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PXV_SILReady_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.PGV_SIL && sensor.Interface == InterfaceEnum.PROFINET)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PGVSIL_PROFINET_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }

                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PXV_SILReady_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.SMARTRUNNER)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.SR_Master_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }

                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.SR_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.SMARTRUNNER_DETECTOR && sensor.Interface == InterfaceEnum.RS485)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.SR_Detector_RS485_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }

                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.SR_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER && sensor.Interface == InterfaceEnum.RS485)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.SR_Matcher_RS485_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }

                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.SR_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER_PLUS && sensor.Interface == InterfaceEnum.RS485)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.SR_MatcherPlus_RS485_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }

                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.SR_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.SMARTRUNNER_MATCHER_MULTI && sensor.Interface == InterfaceEnum.RS485)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.SR_MatcherMulti_RS485_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }

                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.SR_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.PCV && sensor.Interface == InterfaceEnum.USB)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PCV_USBSSI_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PCV_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.PCV && sensor.Interface == InterfaceEnum.PROFIBUS)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PCV_PROFIBUS_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PCV_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.PCV && sensor.Interface == InterfaceEnum.PROFINET)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PCV_PROFINET_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PCV_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.PCV && sensor.Interface == InterfaceEnum.ETHERNET_IP)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PCV_ETHERNET_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PCV_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.PCV && sensor.Interface == InterfaceEnum.CANOPEN)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PCV_CANOPEN_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PCV_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.PCV_LS_221 && sensor.Interface == InterfaceEnum.RS485)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PCV_LS221_RS485_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PCV_LS221_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.PGV && sensor.Interface == InterfaceEnum.PROFIBUS)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PGV_PROFIBUS_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }

                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PGV_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.PGV && sensor.Interface == InterfaceEnum.PROFINET)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PGV_PROFINET_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }

                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PGV_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.PGV && sensor.Interface == InterfaceEnum.ETHERNET_IP)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PGV_ETHERNET_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }

                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PGV_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.PGV && sensor.Interface == InterfaceEnum.CANOPEN)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PGV_CANOPEN_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }

                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PGV_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else if (sensor.SensorType == SensorEnum.PGV_SNOX && sensor.Interface == InterfaceEnum.CANOPEN)
            {
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PGV_CANOPEN_SNOX_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }

                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PGV_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }
            else
            {
                // Fallback resources. On the first pass for a PCV over RS485, the document is
                // built from these while the identifying parameter is read further down.
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PGV_RS485_Vsx.xml", out deviceConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
                if (!ResourceManager.GetFileContent("LORVINOR.VC_DorbeVex.Resources.PGV_Measurement_Vsx.xml", out measurementConfig))
                {
                    errors.Add(ResourceManager.LastErrorMessage);
                }
            }

            // A fresh DAO and VsxDocument replace the previous ones on every call, including the
            // recursive calls below, so the last pass decides which resources stay active.
            mDAO = new XmlDAO(descriptionMaster, deviceConfig, measurementConfig, sensorSharpness, sensorResults);

            //get cache
            mParameterCache = sensor.ParameterList;

            // The document is built over the cached default parameter list and the sensor's
            // fieldbus list, so it reflects whatever values those lists hold.
            mVsxDoc = new VsxDocument(mDAO, mParameterCache, sensor.FieldbusParameterList);

            // A plain SMARTRUNNER has to be identified before its variant resources can be loaded.
            // Every parameter id the DAO knows is read from the device and copied into the
            // document, and the General section's 0x520001 Value then picks the variant.
            if (mSensor.SensorType == SensorEnum.SMARTRUNNER)
            {
                uint[] defaultParameters;
                uint[] fieldbusParameters;
                mDAO.GetAllParameterIds(out defaultParameters, out fieldbusParameters);

                List<KeyValuePair<UInt32, Byte>> failedParameters;
                // Failures from both reads are not reported here; the second call overwrites
                // failedParameters.
                sensor.GetParameters(defaultParameters, ParameterType.Default, out failedParameters);
                sensor.GetParameters(fieldbusParameters, ParameterType.Fieldbus, out failedParameters);

                // Copies the freshly read parameter values into the document so that the attribute
                // lookup below sees device data.
                mVsxDoc.UpdateDocumentFromParameter(defaultParameters, fieldbusParameters);

                string value = mVsxDoc.GetParameterAttributeValue("General", "0x520001", "Value");

                // Values "1" to "4" map to DETECTOR, MATCHER, MATCHER_PLUS and MATCHER_MULTI. The
                // recursive call then reloads the resources for that variant and stops there,
                // because the type is no longer SMARTRUNNER.
                if (value == "1")
                {
                    mSensor.SensorType = SensorEnum.SMARTRUNNER_DETECTOR;
                    CreateSensor(sensor);
                }
                else if (value == "2")
                {
                    mSensor.SensorType = SensorEnum.SMARTRUNNER_MATCHER;
                    CreateSensor(sensor);
                }
                else if (value == "3")
                {
                    mSensor.SensorType = SensorEnum.SMARTRUNNER_MATCHER_PLUS;
                    CreateSensor(sensor);
                }
                else if (value == "4")
                {
                    mSensor.SensorType = SensorEnum.SMARTRUNNER_MATCHER_MULTI;
                    CreateSensor(sensor);
                }
                else
                {
                    // An empty value is taken as no answer from the device and aborts with
                    // SENSOR_NOT_CONNECTED. Any other unlisted value keeps the plain SMARTRUNNER
                    // resources and only logs a user message.
                    if (value == string.Empty)
                    {
                        throw new SensorException(SensorErrors.SENSOR_NOT_CONNECTED, "Connecting with device failed.");
                    }
                    else
                    {
                        XmlProcessor.WriteToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.tlUser, "Error", String.Empty, 0, "Unknown SMARTRUNNER type detected. Please update your device."));
                    }
                }
            }
            // A plain PCV over RS485 is refined the same way from one parameter, 0x2700, read
            // through the fallback resources built above.
            if ((mSensor.SensorType == SensorEnum.PCV) && (mSensor.Interface == InterfaceEnum.RS485))
            {
                // Only default parameter 0x2700 is read, and the fieldbus array is empty, so
                // UpdateDocumentFromParameter copies nothing else.
                uint[] defaultParameters = { 0x2700 };
                uint[] fieldbusParameters = new uint[0];

                List<KeyValuePair<UInt32, Byte>> failedParameters;
                sensor.GetParameters(defaultParameters, ParameterType.Default, out failedParameters);
                mVsxDoc.UpdateDocumentFromParameter(defaultParameters, fieldbusParameters);

                string value = mVsxDoc.GetParameterAttributeValue("General", "0x270001", "Value");

                // "7" selects PCV_VEKOMA, and any other value, including an empty one, selects
                // PCV_STANDARD; unlike the SMARTRUNNER case, no error is raised.
                if (value == "7")
                {
                    mSensor.SensorType = SensorEnum.PCV_VEKOMA;
                }
                else
                {
                    mSensor.SensorType = SensorEnum.PCV_STANDARD;
                }

                // Runs once more with the refined type so that the RS485 branch for PCV_STANDARD
                // or PCV_VEKOMA loads its resources. That pass does not re-enter this block,
                // because the type is no longer PCV.
                CreateSensor(sensor);
            }
        }

        /// <summary>
        /// Destroys the XML message processor.
        /// </summary>
        public static void DestroySensor()
        {
            XmlMessage.Instance.Destroy();
        }

        /// <summary>
        /// Returns a concrete Processor.
        /// </summary>
        public static IVsxProcessor GetInstance(PxV_Sensor sensor, VsxMessage.VSX_MSG_TYPE messageType, byte[] buffer)
        {
            // One-time lazy setup: the first call loads resources for this sensor, and later calls
            // reuse the static state even when a different sensor object is passed.
            if (mSensor == null)
            {
                CreateSensor(sensor);

            }
            // Message types other than ImageData, XmlData and FirmwareUpdate, and XML whose id
            // matches nothing below, all end at the XmlMessage singleton.
            switch (messageType)
            {
                case VsxMessage.VSX_MSG_TYPE.ImageData:
                    {
                        return ImageProcessor.Instance;
                    }
                case VsxMessage.VSX_MSG_TYPE.XmlData:
                    {
                        XmlDocument xml = new XmlDocument();
                        // External resolution is switched off, so DTDs or external entities
                        // referenced in the message are not fetched during Load.
                        xml.XmlResolver = null;
                        using (Stream stream = new MemoryStream(buffer))
                        {
                            // ISO-8859-1 maps each byte of the buffer to exactly one character, so
                            // no byte sequence fails to decode.
                            using (var reader = new StreamReader(stream, Encoding.GetEncoding("ISO-8859-1")))
                            {
                                xml.Load(reader);
                            }
                        }


                        XPathNavigator navi = xml.CreateNavigator();
                        // Routing uses the Id attribute of PARAMETER elements. The id is taken
                        // only when exactly one exists, so a message with none or several keeps an
                        // empty id and ends at XmlMessage.Instance.
                        XPathNodeIterator idCollection = navi.Select("//PARAMETER/@Id");
                        String id = String.Empty;
                        if (idCollection.Count == 1)
                        {
                            idCollection.MoveNext();
                            // The prefix checks that follow upper-case the id with the invariant
                            // culture, so "0xe0..." and "0XE0..." route alike. They run in order:
                            // an id is tested against 0XE0 first, then the command, adjust and
                            // multiprofile prefixes.
                            id = idCollection.Current.Value;
                        }

                        //id changed in gv2xml
                        if (id.ToUpper(System.Globalization.CultureInfo.InvariantCulture).StartsWith("0XE0"))
                        {
                            return ImageProcessor.Instance;
                        }
                        else if (id.ToUpper(System.Globalization.CultureInfo.InvariantCulture).StartsWith("0XF30001") || id.ToUpper(System.Globalization.CultureInfo.InvariantCulture).StartsWith("0XF60001"))
                        {
                            return CommandProcessor.Instance;
                        }
                        else if (id.ToUpper(System.Globalization.CultureInfo.InvariantCulture).StartsWith("0XF80001"))
                        {
                            return AdjustProcessor.Instance;
                        }
                        else if (id.ToUpper(System.Globalization.CultureInfo.InvariantCulture).StartsWith("0XFB"))
                        {
                            return MultiprofileProcessor.Instance;
                        }

                        // Named requests are matched by exact, case-sensitive string. For example,
                        // "GetLines" goes to LineProcessor, while "getlines" reaches the default
                        // and ends at XmlMessage.Instance.
                        switch (id)
                        {
                            case "GetImage":
                            case "OverlayColor":
                            case "LoadImage":
                            case "RefreshOverlay":
                                {
                                    return ImageProcessor.Instance;
                                }
                            case "GetLines":
                                {
                                    return LineProcessor.Instance;
                                }
                            case "PgvStartRequest":
                            case "PgvStopRequest":
                            case "PgvColorSelection":
                            case "PgvLaneSelection":
                            case "PcvStartRequest":
                            case "PcvStopRequest":
                            case "PcvResetCounter":
                            case "SrStartRequest":
                            case "SrStopRequest":
                            case "StartSharpness":
                            case "StopSharpness":
                            case "ResetMaximum":
                            case "StartGetCounter":
                            case "StopGetCounter":
                                {
                                    return MeasurementWorker.Instance;
                                }

                            case "Whitebalance":
                                {
                                    return WhitebalanceProcessor.Instance;
                                }
                            case "DacValueDebug":
                            case "DacValueDpmDebug":
                            case "DeltaNearValueDebug":
                            case "RefreshExposure":
                                {
                                    return DebugProcessor.Instance;
                                }
                            default: break;
                        }

                        break;
                    }
                case VsxMessage.VSX_MSG_TYPE.FirmwareUpdate:
                    {
                        return FirmwareProcessor.Instance;
                    }
            }
            return XmlMessage.Instance;
        }

        /// <summary>
        /// Turns control keys into parameter ids. The first 8 characters of a "0x" key (6
        /// otherwise) are parsed, shifted right by 8 to drop the last byte, and must land in
        /// 0x100..0xFFFF. For example, "0x270001" parses to 0x270001 and shifts to 0x2700, which is
        /// kept, while "0x000501" shifts to 0x05 and throws FormatException. Control values are not
        /// read, and each id appears once, in the order the sorted keys first yield it.
        /// </summary>
        protected void ControlsToParameters(SortedList<String, String> controls, out uint[] defaultParameters, out uint[] fieldbusParameters)
        {
            List<UInt32> list0 = new List<UInt32>();
            List<UInt32> list1 = new List<UInt32>();
            foreach (KeyValuePair<String, String> control in controls)
            {
                String id = control.Key;

                //hex id
                int minLength = (id.StartsWith("0x")) ? 8 : 6;
                if (id.Length < minLength)
                {
                    throw new FormatException("Control with Id: " + id + "does not match the parameter Id-pattern!");
                }
                // StrToUInt32 throws if the prefix is not a valid number, e.g. for a key such as
                // "0xZZ0001".
                UInt32 parameterId = this.StrToUInt32(id.Substring(0, minLength));
                parameterId >>= 8;
                if ((parameterId < 0x100) || (parameterId > 0xFFFF)) //no id with index or wrong id-input
                {
                    throw new FormatException("Control with Id: " + id + "does not match the parameter Id-pattern!");
                }
                Byte tempId;
                // Characters past the prefix that parse as a byte are ORed into the low byte, e.g.
                // "0x2700011" gives 0x2700 | 1 = 0x2701. A suffix that does not parse as a byte,
                // such as "300", leaves the id unchanged.
                if ((id.Length > minLength) &&
                    (Byte.TryParse(id.Substring(minLength), out tempId)))
                {
                    parameterId |= tempId;
                }
                // Several controls of one parameter, such as "0x270001" and "0x270002", collapse
                // to the single id 0x2700.
                if (!list0.Contains(parameterId))
                {
                    list0.Add(parameterId);
                }
            }

            defaultParameters = list0.ToArray();
            fieldbusParameters = list1.ToArray();
        }

        /// <summary>
        /// Parses as hex when the text starts with lower-case "0x", and as decimal otherwise.
        /// UInt32.Parse throws FormatException or OverflowException on bad input instead of
        /// returning a default.
        /// </summary>
        private UInt32 StrToUInt32(String number)
        {
            if (number.StartsWith("0x"))
            {
                return UInt32.Parse(number.Remove(0, 2), NumberStyles.AllowHexSpecifier);
            }
            return UInt32.Parse(number);
        }

        /// <summary>
        /// Reports each failed write, given as a pair of parameter id and error code, as a user log
        /// message through SendMessageToLayer, except for the cases filtered first.
        /// </summary>
        protected void SendFailedParameters(List<KeyValuePair<UInt32, Byte>> failedParameters)
        {
            foreach (KeyValuePair<UInt32, Byte> failedParameter in failedParameters)
            {
                // Id 0xD0 is never reported, whatever its error code.
                if (failedParameter.Key == 0xD0)
                { } //OK
                else if (mSensor.SensorType == SensorEnum.SMARTRUNNER && failedParameter.Key == 0x52)
                {
                    // On a SMARTRUNNER, a failure on parameter 0x52 is reported as an unknown
                    // device variant instead of as a generic error.
                    SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.tlUser, "Error", String.Empty, 0, "Unknown SMARTRUNNER type detected. Please update your device."));
                }
                else if (failedParameter.Value == 6) //parameter unknown do nothing (host asks for more params than device can provide)
                { }
                else
                {
                    String error = "unknown error";
                    try
                    {
                        // Looks up the code's member name in ParameterErrors, e.g. 0x09 gives
                        // "Parameter_Out_Of_Range"; the catch keeps "unknown error" if the lookup
                        // throws.
                        error = Enum.GetName(typeof(XmlProcessor.ParameterErrors), failedParameter.Value);
                    }
                    catch
                    {
                        error = "unknown error";
                    }
                    String errorResponse = "WWWWW";
                    if (failedParameter.Value == 3) //in the case of timeout, param may or may not be set. An extra write and read has to be performed from host to know if params are written.
                    {
                        errorResponse = "NNNWW";
                    }
                    // The id is written as hex with at least two digits, so key 0x2700 yields
                    // "Parameter 0x2700" and 0x5 yields "Parameter 0x05"; errorResponse travels
                    // with the log message.
                    SendMessageToLayer(XmlMessageFactory.GetLogDataMsg(LogMessageTypes.tlUser, "Error", string.Empty, 0, "Bad Acknowledge after sending parameter: " + "Parameter 0x" + failedParameter.Key.ToString("X2") + " with " + error, errorResponse));
                }
            }
        }

        /// <summary>
        /// Sends the save commands to the sensor, waiting after each one.
        /// </summary>
        protected void SaveData()
        {
            // Starts from the document's current control strings for parameter 0xF300, so any
            // other controls of that parameter are written with their document values.
            uint[] commandParameters = { 0xF300 };
            SortedList<String, String> controls = mVsxDoc.ParameterDataToControlStrings(commandParameters, ParameterType.Default);

            // Each command replaces the 0xF30001 entry and goes out as its own write followed by a
            // 1.5 s pause. The three writes block the calling thread for at least 4.5 s, and the
            // 0xF60001 write adds another 1.5 s.
            foreach (String command in new String[] { "16", "17", "18" })
            {
                controls["0xF30001"] = command;
                WriteControlsAndWait(controls);
            }

            // Cleared so the final write carries only 0xF60001 and none of the 0xF300 controls.
            controls.Clear();
            controls.Add("0xF60001", "16");
            WriteControlsAndWait(controls);
        }

        /// <summary>
        /// Shared step of SaveData. The document converts the controls into parameter ids, only the
        /// default ones are sent, failures are logged, and the thread then sleeps 1500 ms before
        /// the next command.
        /// </summary>
        private void WriteControlsAndWait(SortedList<String, String> controls)
        {
            uint[] defaultParameters;
            uint[] fieldbusParameters;
            Byte[] response;
            List<KeyValuePair<UInt32, Byte>> failedParameters;

            mVsxDoc.UpdateParameterFromDocument(controls, out defaultParameters, out fieldbusParameters);
            mSensor.SetParameters(defaultParameters, ParameterType.Default, out failedParameters, out response);
            SendFailedParameters(failedParameters);
            Thread.Sleep(1500);
        }

        /// <summary>
        /// Messages are dropped without error while nothing subscribes to WriteToLayer.
        /// </summary>
        public void SendMessageToLayer(VsxMessage vsxMessage)
        {
            if (XmlProcessor.WriteToLayer != null)
            {
                XmlProcessor.WriteToLayer(vsxMessage);
            }
        }

        /// <summary>
        /// Asks each processor singleton to release its resources through DestroyProcessor; the
        /// static sensor, DAO, document and cache fields are left as they are.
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
        /// Each concrete processor releases its own resources here when Destroy runs.
        /// </summary>
        public abstract void DestroyProcessor();

        /// <summary>
        /// Each concrete processor handles the raw message bytes that GetInstance routed to it.
        /// </summary>
        public abstract void Parse(Byte[] buffer);

        /// <summary>
        /// Maps job list controls to the command controls of the sensor.
        /// </summary>
        protected class JobListControlAdapter
        {
            private String _value;
            private String _id;

            /// <summary>
            /// Keeps the raw job list control; the mapping methods parse the id's digits after
            /// position 4 and the value later.
            /// </summary>
            public JobListControlAdapter(String id, String value)
            {
                _value = value;
                _id = id;
            }

            /// <summary>
            /// Flag "3" in the first field of a row means the job is cleared instead of saved.
            /// </summary>
            private Boolean isClearFlagSet(String flags)
            {
                return flags == "3";
            }

            /// <summary>
            /// Parses the id from its fifth character on as a decimal and scales it by 256. For
            /// example, "0xE80002" gives "0002" = 2 and so 512. A non-decimal remainder makes
            /// int.Parse throw.
            /// </summary>
            private int jobIndex()
            {
                return int.Parse(_id.Substring(4)) * 256;
            }

            /// <summary>
            /// A row is flags, first value, second value. Clearing adds one command control and
            /// nothing else. Otherwise the two values go to 0x540001 and 0x560001, followed by a
            /// save command: job 2 gives 512 + 19 = 531, or 512 + 35 = 547 when cleared. Keys
            /// already present in controlList make Add throw.
            /// </summary>
            private void MapMultiprofileRowControls(SortedList<String, String> controlList, String[] valueArr)
            {
                String flags = valueArr[0];
                if (isClearFlagSet(flags))
                {
                    int clearCommand = jobIndex() + (int)ChangeParameters.CLEAR_JOB;
                    controlList.Add("0xF30001", clearCommand.ToString());
                    return;
                }

                String firstValue = valueArr[1];
                String secondValue = valueArr[2];
                controlList.Add("0x540001", firstValue);
                controlList.Add("0x560001", secondValue);
                int saveCommand = jobIndex() + (int)ChangeParameters.SAVE_JOB;
                controlList.Add("0xF30001", saveCommand.ToString());
            }

            private void MapSlectIndexChangeControls(SortedList<String, String> controlList)
            {
                // The value is the job index to load, e.g. "4" gives 4 * 256 + 3 = 1027; a
                // non-numeric value makes int.Parse throw.
                int loadCommand = int.Parse(_value) * 256 + (int)ChangeParameters.LOAD_JOB;
                controlList.Add("0xF30001", loadCommand.ToString());
            }

            public void ExtendControlList(SortedList<String, String> controlList)
            {
                // Fields are split on U+001E, the ASCII record separator. Three or more fields
                // form a row edit, and fields past the third are ignored; fewer fields are treated
                // as a plain index selection.
                String[] values = _value.Split(new char[] { '\u001E' });
                if (values.Length >= 3)
                {
                    MapMultiprofileRowControls(controlList, values);
                    return;
                }
                MapSlectIndexChangeControls(controlList);
            }

            /// <summary>
            /// Writes the original, unmapped control into the given document and returns
            /// UpdateControls' result.
            /// </summary>
            public Boolean UpdateVsxDocument(VsxDocument doc)
            {
                SortedList<String, String> controls = new SortedList<String, String>();
                controls.Add(_id, _value);
                return doc.UpdateControls(controls);
            }

            /// <summary>
            /// Command codes added to jobIndex() to form the value of control 0xF30001.
            /// </summary>
            private enum ChangeParameters : byte
            {
                LOAD_JOB = 3,
                SAVE_JOB = 19,
                RENAME = 20,
                CLEAR_JOB = 35
            }
        }

        /// <summary>
        /// Names for the device's acknowledge error codes, looked up by value in
        /// SendFailedParameters; a code outside this list has no name.
        /// </summary>
        private enum ParameterErrors : byte
        {
            Parity_Error = 0x01,                           // Parity-Fehler
            Checksum = 0x02,                               // Checksummenfehler
            Timeout_Error = 0x03,                      // Timeout-Fehler
            Bad_Parameter_Length = 0x04,               // Falsche Anzahl Parameter
            Rec_Buffer_Overflow = 0x05,                    // Empfangspuffer-Überlauf
            Unknown_Index = 0x06,                  // Illegaler Index
            Index_Access_Error = 0x07,                 // Fehler beim Indexzugriff
            Error_Changing_Mode = 0x08,                    // Fehler beim Wechsel der Betriebsart
            Parameter_Out_Of_Range = 0x09,                 // Parameter außerhalb des gültigen Wertebereichs
            Bad_Parameter_Value = 0x0A,                    // Fehlerhafter Parameter
            Internal_Program_Error = 0x0B,             // Interner Programmfehler
            Bad_IO_Direction_Parameter = 0x0C,             // Fehlerhafter I/O-Richtungsparameter
            Bad_Nr_Of_Numeric_values = 0x0D,               // Fehlerhafte Anzahl Nutzzdaten
            Bad_Extended_Length_Error = 0x0E,          // Falsche Länge der erweiterten Daten
            Error_Writing_EEprom_Data = 0x0F,          // Schreiben von EEPROM-Daten nicht möglich
            Boot_Error_Reading_File = 0x10,            // Flash - LZP Datei kann nicht gelesen werden
            Boot_Error_Timeout_Flash_Activation = 0x11,  // Flash - Timeout beim Flashvorgang
            No_Connection = 0x12

        }
        #endregion
    }
}
