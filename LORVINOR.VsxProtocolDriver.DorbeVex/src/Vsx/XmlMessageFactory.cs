using static LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
  /// <summary>
  /// XmlMessageFactory class allows the creation of a VsxMessage using an XML Document itself.
  /// This allows more complicated XML data to be built.
  /// The Vsx XML messaging style guide should be referenced to fully understand the data structure
  /// </summary>
  internal class XmlMessageFactory
  {
        /// <summary>
        /// This method allows the creation of a VsxMessage that is of type Reply to an allGetData modifier this includes
        /// the all data tag Xml; 
        /// This is used to bulk starting parameters back to the client during the connection stage. 
        /// 
        /// Sample input 
        /// 
        /// string amData = "<IntegrationTime Value='2264' Minimum='0' Maximum='10000' Modifiable='True' />" +
        ///         "<SystemGain Value='90' Minimum='0' Maximum='100' Step = '1' Modifiable='True'/>" +
        ///         "<LedGreen Value='100.0' Minimum='0.0' Maximum='100.0' Step = '1.0' Modifiable='True'/>" +
        ///         "<LedRed Value='100.0' Minimum='0.0' Maximum='100.0' Step = '1.0' Modifiable='True'/>" +
        ///         "<LedBlue Value='100.0' Minimum='0.0' Maximum='100.0' Step = '1.0' Modifiable='True'/>" +
        ///         "<LedIr Value='100.0' Minimum='0.0' Maximum='100.0' Step = '1.0' Modifiable='True'/>" +
        ///         "<PulsedLeds Value='False' Modifiable='True'/>" +
        ///         "<LedTemperature Value='0.0' Minimum='-20' Maximum='70' Step='1' Unit='C' Modifiable= 'False'/>" +
        ///         "<ExposureTime Value='2264' Minimum='0' Maximum='10000' Modifiable= 'True'/>" +
        ///         "<ChipTemperature Value='0.0' Minimum='-20.0' Maximum='70.0' Step='0.0' Unit='C' Modifiable= 'False'/>";
        ///         
        /// VsxMessage message = XmlMessageFactory.GetAllDataReply("Success", amData);
        /// </summary>
        /// <param name="replyValue">This can be Success or Failure</param>
        /// <param name="vsxXml">XmlElement XML as a string of XML of all the parameters see input example above.</param>
        /// <returns>Returns a complete VsxMessage with a header and PayloadType of Clear &lt;Vsx&gt;&lt; AllDataReply, Success&gt;....&lt;&#x000F;Vsx&gt; </returns>
  public static VsxMessage GetAllDataReply(string replyValue, string vsxXml)
        {
          // A fresh document is created on every call because an XmlDocument holds only one root
          // element. Appending a second Vsx element to a shared document would throw.
          System.Xml.XmlDocument vsxDoc = new System.Xml.XmlDocument();
          System.Xml.XmlElement vsxElement = vsxDoc.CreateElement(Elements.Vsx.ToString());
          vsxElement.SetAttribute(FunctionAttributes.Function.ToString(), Modifiers.AllDataReply.ToString());
          vsxElement.SetAttribute(FunctionAttributes.Reply.ToString(), replyValue);
          // The InnerXml setter parses the string as a fragment, so several sibling elements are
          // allowed, as in the sample above. Malformed XML throws XmlException before any message
          // is built. An empty string leaves the Vsx element with no children.
          vsxElement.InnerXml = vsxXml;
          // The Vsx element is attached as the root only after its attributes and content are set.
          // Any parse failure above therefore leaves no partly built document behind.
          vsxDoc.AppendChild(vsxElement);           
          return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VsxClear, XmlDocToBytes(vsxDoc));
        }

      public static VsxMessage GetConfigDataReply(string configurationXml)
      {
          System.Xml.XmlDocument vsxDoc = new System.Xml.XmlDocument();
          System.Xml.XmlElement vsxElement = vsxDoc.CreateElement(Elements.Vsx.ToString());
          vsxElement.SetAttribute(FunctionAttributes.Function.ToString(), Modifiers.ConfigDataReply.ToString());
          // The configuration string is parsed as an XML fragment, not escaped. It must be
          // well-formed, or XmlException is thrown.
          vsxElement.InnerXml = configurationXml;
          vsxDoc.AppendChild(vsxElement);
          return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VsxClear, XmlDocToBytes(vsxDoc));
      }

        /// <summary>
        ///  This method allows the creation of a VsxMessage for GetData and SetData this only contains the parameter elements
        ///  with any parameter attributes
        /// </summary>
        /// <param name="parameterXml">Xml element string of all parameters which corresponds to the GetData Reply Message</param>
        /// <returns>Returns a complete VsxMessage with a header and PayloadType of Clear. &lt;Vsx&gt;&lt;Param name="" value=""&gt;....&lt;&#x000F;Vsx&gt;</returns>
        public static VsxMessage GetSingleDataReply(string parameterXml)
        {
            // This overload defaults the Function attribute to GetData.
            return GetSingleDataReply(parameterXml, Modifiers.GetData);
        }

    /// <summary>
    /// This method allows the creation of a VsxMessage for GetData and SetData this only contains the parameter elements
    /// with any parameter attributes
    /// </summary>
    /// <param name="parameterXml">Xml element string of all parameters which corresponds to the GetData Reply Message</param>
    /// <param name="modifier">Modifier GetData or SetData or Clear</param>
    /// <returns>Returns a complete VsxMessage with a header and PayloadType of Clear. &lt;Vsx&gt;&lt;Param name="" value=""&gt;....&lt;&#x000F;Vsx&gt;</returns>
    public static VsxMessage GetSingleDataReply(string parameterXml, Modifiers modifier)
    {
      System.Xml.XmlDocument vsxDoc = new System.Xml.XmlDocument();
      System.Xml.XmlElement vsxElement = vsxDoc.CreateElement(Elements.Vsx.ToString());
      vsxElement.SetAttribute(FunctionAttributes.Function.ToString(), modifier.ToString());
      // The parameter string is parsed as markup. Unlike the log and status messages, which use
      // InnerText, characters such as < and & here must already form valid XML.
      vsxElement.InnerXml = parameterXml;
      vsxDoc.AppendChild(vsxElement);
      return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VsxClear, XmlDocToBytes(vsxDoc));
    }

        /// <summary>
        /// This method allows the creation of a basic VsxMessage with a simple modifier and a Reply
        /// an example would be the PlayReply or StreamReply messages, which contain a VsxMessage out of the box 
        /// with a Failure or Success reply
        /// </summary>
        /// <param name="modifierValue">Example PlayReply or StreamReply etc</param>
        /// <param name="replyValue">Failure or Success</param>
        /// <returns>Returns a complete VsxMessage with a header and PayloadType of Clear of the type &lt;Vsx&gt;&lt;PlayReply Success/&gt;&lt;&#x000F;Vsx&gt;</returns>        
        public static VsxMessage GetGenericReply(string modifierValue, string replyValue)
        {
          System.Xml.XmlDocument vsxDoc = new System.Xml.XmlDocument();
          System.Xml.XmlElement vsxElement = vsxDoc.CreateElement(Elements.Vsx.ToString());
          vsxElement.SetAttribute(FunctionAttributes.Function.ToString(), modifierValue);
          // A null reply omits the Reply attribute entirely, whereas an empty string still writes
          // Reply="".
          if(replyValue != null)
            vsxElement.SetAttribute(FunctionAttributes.Reply.ToString(), replyValue);
          vsxDoc.AppendChild(vsxElement);
          return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VsxClear, XmlDocToBytes(vsxDoc));
        }

        /// <summary>
        /// This method allows the creation of a VsxMessage for the version data. It sets the proper modifier for the payload.
        /// </summary>
        /// <param name="versionXml">XML string of version parameters should use a VersionData type parameter see documentation here VsxAbstractPhysicalDriver</param>
        /// <returns>Returns a complete VsxMessage with a header and PayloadType of Clear </returns>
        public static VsxMessage GetVersionMsg(string versionXml)
        {
          System.Xml.XmlDocument vsxDoc = new System.Xml.XmlDocument();
          System.Xml.XmlElement vsxElement = vsxDoc.CreateElement(Elements.Vsx.ToString());
          vsxElement.SetAttribute(FunctionAttributes.Function.ToString(), Modifiers.VersionData.ToString());
          // The version string is parsed as an XML fragment and must be well-formed.
          vsxElement.InnerXml = versionXml;
          vsxDoc.AppendChild(vsxElement);
          return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VsxClear, XmlDocToBytes(vsxDoc));
        }

        /// <summary>
        /// This method allows the creation of a VsxMessage for the LogReplyMsg.
        /// It contains the modifier LogReply = 'typeMask' from the client.
        /// This indicates which type of log messages will be sent for now.        
        /// </summary>
        /// <param name="typeMask">The string of type masks sent from the client passed back to the client via a Logreply modifier.</param>
        /// <returns>Returns a complete VsxMessage with a header and PayloadType of Clear <VSX LogReply="111101"/> </returns>
        public static VsxMessage GetLogReplyMsg(string typeMask, bool reply)
        {
          System.Xml.XmlDocument vsxDoc = new System.Xml.XmlDocument();
          System.Xml.XmlElement vsxElement = vsxDoc.CreateElement(Elements.Vsx.ToString());
          // The Function attribute is always LogRequest, whatever the value of reply. The reply
          // flag only controls whether a Reply attribute is added.
          vsxElement.SetAttribute(FunctionAttributes.Function.ToString(), Modifiers.LogRequest.ToString());

          // When reply is true, the Reply attribute's value is the modifier name LogReply, not a
          // success or failure value.
          if (reply)
              vsxElement.SetAttribute(FunctionAttributes.Reply.ToString(), Modifiers.LogReply.ToString());         

          //VsxLog
          System.Xml.XmlElement vsxLog = vsxDoc.CreateElement(Elements.LogData.ToString());
          // The client's type mask is echoed back unchanged in the LogData element's Value
          // attribute.
          vsxLog.SetAttribute(Attributes.Value.ToString(), typeMask);

          vsxElement.AppendChild(vsxLog);
          // LogData is appended under Vsx first, then Vsx becomes the document root.
          vsxDoc.AppendChild(vsxElement);
          return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VsxClear, XmlDocToBytes(vsxDoc));
        }

        /// <summary>
        /// This method is used to create an ECHO VSX Message
        /// </summary>
        /// <returns>Returns a complete VsxMessage with a header and PayloadType of Clear of xml &lt;VSX Echo/&gt; </returns>
        public static VsxMessage GetEchoMsg()
      {
          System.Xml.XmlDocument vsxDoc = new System.Xml.XmlDocument();
          System.Xml.XmlElement vsxElement = vsxDoc.CreateElement(Elements.Vsx.ToString());
          vsxElement.SetAttribute(FunctionAttributes.Function.ToString(), Modifiers.Echo.ToString());
          vsxDoc.AppendChild(vsxElement);
          return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VsxClear, XmlDocToBytes(vsxDoc));
      }

        /// <summary>
        /// This method is used to create a LogDataMsg VsxMessage using the type, category, file, line and message and sets the userLevel used to an 
        /// All Access "WWWWW" default value
        /// </summary>
        /// <param name="type">The type of log message this is an enum of VERBOSE, DIAGNOSTIC, INFO, WARNING, ERROR and CRITICAL each value is OR to create a string mask</param>
        /// <param name="category">The category of the log message is a number in string form that represents the Vsx Category the message belongs to</param>
        /// <param name="file">The file building the message</param>
        /// <param name="line">The line in the file building the log message</param>
        /// <param name="message">The actual message that is to be logged</param>
        /// <returns>Returns a LogDataMessage VsxMessage with Payload Type Clear containing &lt;LogData Type="" Category="" File="" Line="" UserLevel="" Time=""&gt;ACTUAL MESSAGE&lt;/LogData&gt;</returns>
        public static VsxMessage GetLogDataMsg(LogMessageTypes type, string category, string file, int line, string message)
        {
          // This overload fixes userLevel to "WWWWW". Use the six-argument overload to restrict
          // which permission levels see the entry.
          return GetLogDataMsg(type, category, file, line, message, "WWWWW");          
        }

        /// <summary>
        /// This method is used to create a LogDataMsg VsxMessage using a type, category, file, line and message and sets the userLevel    
        /// </summary>
        /// <param name="type">The type of log message this is an enum of VERBOSE, DIAGNOSTIC, INFO, WARNING, ERROR and CRITICAL each value is OR to create a string mask</param>
        /// <param name="category">The category of the log message is a number in string form that represents the Vsx Category the message belongs to</param>
        /// <param name="file">The file building the message</param>
        /// <param name="line">The line in the file building the log message</param>
        /// <param name="message">The actual message that is to be logged</param>
        /// <param name="userLevel">The user level of the log message to be logged This is a string and is a combination of masks stating which permission levels can see this message</param>
        /// <returns>Returns a LogDataMessage VsxMessage with Payload Type Clear containing &lt;LogData Type="" Category="" File="" Line="" UserLevel="" Time=""&gt;ACTUAL MESSAGE&lt;/LogData&gt;</returns>
        public static VsxMessage GetLogDataMsg(LogMessageTypes type, string category, string file, int line, string message, string userLevel)
    {
      System.Xml.XmlDocument vsxDoc = new System.Xml.XmlDocument();
      System.Xml.XmlElement logData = vsxDoc.CreateElement(Elements.LogData.ToString());
      // The enum is written by its member name, not its numeric value.
      logData.SetAttribute(LogDataStatusAttributeEnum.Type.ToString(), type.ToString());
      logData.SetAttribute(LogDataStatusAttributeEnum.Category.ToString(), category);
      logData.SetAttribute(LogDataStatusAttributeEnum.File.ToString(), file);
      // The line number is written with int.ToString(), so a line value of 42 becomes Line="42".
      logData.SetAttribute(LogDataStatusAttributeEnum.Line.ToString(), line.ToString());
      logData.SetAttribute(LogDataStatusAttributeEnum.UserLevel.ToString(), userLevel);
      // DateTime.Now.ToString() uses local time in the current culture's general format, without a
      // zone offset. The same instant therefore reads differently on machines with different
      // regional settings.
      logData.SetAttribute(LogDataStatusAttributeEnum.Time.ToString(), System.DateTime.Now.ToString());
      // InnerText escapes the message, so text containing < or & is sent as literal text rather
      // than parsed as markup.
      logData.InnerText = message;
      vsxDoc.AppendChild(logData);
      // Log messages use the VsxLog message type. Their root is the LogData element itself, not
      // wrapped in a Vsx element.
      return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VsxLog, XmlDocToBytes(vsxDoc));
    }

        /// <summary>
        /// This method is used to create a NetworkDataMsg which is used to set the basic network loader defaults that are passed back to Heads up display when a device connects. 
        /// </summary>
        /// <param name="port">Sets the port the driver will attempt to connect on as string default is not to use a port which is string.Empty or normally this can be set to COM6 for instance for USB driver</param>
        /// <param name="baudrate">Sets the baudrate the driver will attempt to connect with default is not to use a baudrate which is string.Empty or normally this can be set to 115200 for instance for USB driver</param>
        /// <param name="headAddress">Sets the head address the driver will attempt to connect with current default is not to use a head address which is string.Empty</param>
        /// <returns>Returns a NetworkDataMessage VsxMessage with Payload Type Clear containing &lt;VSX NetworkData&gt;&lt;Port Value=&quot;COM6&quot;/&gt;&lt;BaudRate Value=&quot;115200&quot;/&gt;&lt;HeadAddress Value=&quot;1&quot;/&gt;&lt;/VSX&gt;</returns>
        public static VsxMessage GetNetworkDataMessage(string port, string baudrate, string headAddress)
        {
          System.Xml.XmlDocument vsxDoc = new System.Xml.XmlDocument();
          System.Xml.XmlElement vsxElement = vsxDoc.CreateElement(Elements.Vsx.ToString());
          vsxElement.SetAttribute(FunctionAttributes.Function.ToString(), Modifiers.NetworkData.ToString());

          System.Xml.XmlElement networkData = vsxDoc.CreateElement(Elements.NetworkData.ToString());
          // Only string.Empty suppresses an attribute. A null argument passes this check and is
          // still handed to SetAttribute. The same applies to the two checks below.
          if(port != string.Empty)
            networkData.SetAttribute(Attributes.Port.ToString(), port);

          if (baudrate != string.Empty)
            networkData.SetAttribute(Attributes.BaudRate.ToString(), baudrate);

          if (headAddress != string.Empty)
            networkData.SetAttribute(Attributes.HeadAddress.ToString(), headAddress);

          // The NetworkData element is always appended, even when all three values are empty,
          // giving an attribute-less <NetworkData/>.
          vsxElement.AppendChild(networkData);
          vsxDoc.AppendChild(vsxElement);
          return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VsxClear, XmlDocToBytes(vsxDoc));
        }

        /// <summary>
        /// This method is used to create the StatusDataMsg which is the set loading messages that are passed back to Heads up display when a device connects. 
        /// mainly a series of STATUS_DATA messages describes the stages
        /// This is usually a list of messages with a UPDATE_WARN/UPDATE/UPDATE_OK describing which category is loading and what percentage of the process is complete
        /// </summary>
        /// <param name="type">The type of status data message the driver is sending this allows HUD to display information on a state such as UPDATE_WARN, UPDATE, UPDATE_OK and UPDATE_ALL</param>
        /// <param name="device">The device or head address the message is being sent from</param>
        /// <param name="product">The product the status message is associated with</param>
        /// <param name="version">The version of the device the status message is related to</param>        
        /// <param name="category">The Vsx Category the information about the status message is related to.</param>
        /// <param name="state">The VSX state enum IDLE, EMPTY, STOPPED, READY, PLAYING, PAUSED, MOVING, ERROR is the command the driver is currently in.</param>
        /// <param name="progress">The progress of the operation if working on the current command set between 0-1 for % progress or the text to display in HUD if the type is UPDATE_WARN or UPDATE_OK for example "New updates available" "OK"</param>
        /// <returns>Returns a StatusDataMessage VsxMessage with Payload Type Clear containing a Xml message string of 
        /// &lt;VSX Type="" Device="" Product="" Version="" Category="" State="" &gt;0.5&lt;/VSX&gt;</returns>
        public static VsxMessage GetStatusDataMsg(string type, string device, string product, string version, string category, VSXStateEnum state, string progress)
        {
          System.Xml.XmlDocument vsxDoc = new System.Xml.XmlDocument();
          System.Xml.XmlElement statusElement = vsxDoc.CreateElement(Elements.StatusData.ToString());
          statusElement.SetAttribute(StatusDataStatusAttributeEnum.Type.ToString(), type);
          statusElement.SetAttribute(StatusDataStatusAttributeEnum.Device.ToString(), device);
          statusElement.SetAttribute(StatusDataStatusAttributeEnum.Product.ToString(), product);
          statusElement.SetAttribute(StatusDataStatusAttributeEnum.Version.ToString(), version);
          statusElement.SetAttribute(StatusDataStatusAttributeEnum.Category.ToString(), category);
          statusElement.SetAttribute(StatusDataStatusAttributeEnum.State.ToString(), state.ToString());
          // Progress is escaped as text, so a value like "0.5" or "New updates available" is
          // carried verbatim as element content.
          statusElement.InnerText = progress;
          vsxDoc.AppendChild(statusElement);
          // Status messages use the VsxStatus type, with StatusData as the document root and no
          // Vsx wrapper.
          return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VsxStatus, XmlDocToBytes(vsxDoc));
        }

        /// <summary>
        /// This method is used to create the StatusDataMsg which is the set loading messages that are passed back to Heads up display when a device connects. 
        /// This version just takes the state and progress values as they are all that matter here.
        /// Mainly a series of STATUS_DATA messages describes the stages
        /// This is usually a list of messages with a UPDATE_WARN/UPDATE/UPDATE_OK describing which category is loading and what percentage of the process is complete
        /// </summary>       
        /// <param name="state">The VSX state enum IDLE, EMPTY, STOPPED, READY, PLAYING, PAUSED, MOVING, ERROR is the command the driver is currently in.</param>
        /// <param name="progress">The progress of the operation if working on the current command set between 0-1 for % progress or the text to display in HUD if the type is UPDATE_WARN or UPDATE_OK for example "New updates available" "OK"</param>
        /// <returns>Returns a StatusDataMessage VsxMessage with Payload Type Clear containing a Xml message string of 
        /// &lt;VSX Type="UPDATE_ALL" State="" &gt;0.5&lt;/VSX&gt;</returns>
        public static VsxMessage GetStatusDataMsg(VSXStateEnum state, string progress)
    {
      System.Xml.XmlDocument vsxDoc = new System.Xml.XmlDocument();
      System.Xml.XmlElement statusElement = vsxDoc.CreateElement(Elements.StatusData.ToString());
      // This overload writes only Type and State. Device, Product, Version and Category are left
      // out altogether rather than written empty.
      statusElement.SetAttribute(StatusDataStatusAttributeEnum.Type.ToString(), "UPDATE_ALL");      
      statusElement.SetAttribute(StatusDataStatusAttributeEnum.State.ToString(), state.ToString());
      statusElement.InnerText = progress;
      vsxDoc.AppendChild(statusElement);
        // This uses the same VsxStatus type and unwrapped StatusData root as the full overload.
        return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VsxStatus, XmlDocToBytes(vsxDoc));
    }

        /// <summary>
        /// This method allows the creation of a VsxMessage that outlines an error on the driver    
        /// </summary>
        /// <param name="reply">This can be the message that is an ERROR such as GetData or SetData</param>
        /// <param name="errorId">The id or number of the Error message described below</param>
        /// <param name="errorText">Text description of the error message described below</param>
        /// <returns>Returns a complete VsxMessage with a header and PayloadType of Clear &lt;Vsx Error=""&gt;&lt;Error Id="" Text=""&gt;...&lt;&#x000F;Vsx&gt;</returns>       
        public static VsxMessage GetErrorMsg(Modifiers reply, string errorId, string errorText)
    { 
      System.Xml.XmlDocument vsxDoc = new System.Xml.XmlDocument();
      System.Xml.XmlElement vsxElement = vsxDoc.CreateElement(Elements.Vsx.ToString());
      // Function is the literal "Error" rather than a Modifiers member. The modifier that failed
      // goes into Reply instead.
      vsxElement.SetAttribute(FunctionAttributes.Function.ToString(), "Error");
      vsxElement.SetAttribute(FunctionAttributes.Reply.ToString(), reply.ToString());

      System.Xml.XmlElement error = vsxDoc.CreateElement(Elements.Error.ToString());
      // Id and Text are attributes of the Error child element. SetAttribute escapes quotes and
      // ampersands in errorText.
      error.SetAttribute(Attributes.Id.ToString(), errorId);
      error.SetAttribute(Attributes.Text.ToString(), errorText);       
      
      vsxElement.AppendChild(error);
      vsxDoc.AppendChild(vsxElement);
      return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VsxClear, XmlDocToBytes(vsxDoc));
    }

        /// <summary>
        /// This method allows the creation of a VsxMessage that contains measurement information the driver sends when reading a measurement
        /// </summary>
        /// <param name="sensorNode">A System.Xml.XmlNode of the sensor info being sent as a Measurement</param>
        /// <param name="measurementNode">A System.Xml.XmlNode of what is being measured usually along with this node is a system info node for example : </param>
        /// <returns>Returns a VsxMessage with type MEASUREMENT and an xml root element of &lt;Vsx&gt;...&lt;/Vsx&gt;</returns>
        public static VsxMessage GetMeasurementMsg(System.Xml.XmlNode sensorNode, System.Xml.XmlNode measurementNode)
    {
      System.Xml.XmlDocument vsxDoc = new System.Xml.XmlDocument();
      // ImportNode is needed because a node from another document cannot be appended to vsxDoc
      // directly. The shallow import copies the sensor element with its attributes but none of its
      // children.
      System.Xml.XmlNode localSensorNode = vsxDoc.ImportNode(sensorNode, false);
      // Only the first child of sensorNode is kept, and only as a shallow copy. Any further
      // children and the first child's own subtree are dropped. sensorNode must therefore have a
      // child, and that child must be an element, or the measurement cannot be appended under it.
      System.Xml.XmlNode localSystemNode = vsxDoc.ImportNode(sensorNode.FirstChild, false);
      // The measurement subtree is imported deep, so it arrives complete. The caller's documents
      // are not modified.
      System.Xml.XmlNode localMeasurementNode = vsxDoc.ImportNode(measurementNode, true);

      //Build the appropriate xml. Ignore the other info in the 
      //measurer as we don't need to send it.
      localSensorNode.AppendChild(localSystemNode);
      // The result is sensor > first child > measurement. The root element is the copied sensor
      // element, not a Vsx element.
      localSystemNode.AppendChild(localMeasurementNode);
      
      // The copied sensor node is appended last as the single root of the new document.
      vsxDoc.AppendChild(localSensorNode);

      // Measurement messages use the VsxMeasurement type, unlike the settings and reply messages,
      // which all use VsxClear.
      return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VsxMeasurement, XmlDocToBytes(vsxDoc));
    }

        /// <summary>
        /// This method allows the creation of a VsxMessage that contains result information the driver sends when it reads a measurement
        /// </summary>
        /// <param name="sensorNode">A System.Xml.XmlNode of the sensor info being sent as a Measurement</param>
        /// <param name="resultNode">A System.Xml.XmlNode of the results back from the driver usually along with this node is a system info node for example : </param>
        /// <returns>Returns a VsxMessage with type RESULT and an xml root element of &lt;Vsx&gt;...&lt;/Vsx&gt;</returns>
        public static VsxMessage GetResultMsg(System.Xml.XmlNode sensorNode, System.Xml.XmlNode resultNode)
    {
      System.Xml.XmlDocument vsxDoc = new System.Xml.XmlDocument();
      System.Xml.XmlNode localSensorNode = vsxDoc.ImportNode(sensorNode, false);
      // This follows the same rule as the measurement message. sensorNode needs an element as its
      // first child, and everything after that child is discarded.
      System.Xml.XmlNode localSystemNode = vsxDoc.ImportNode(sensorNode.FirstChild, false);
      System.Xml.XmlNode localResultNode = vsxDoc.ImportNode(resultNode, true);

      //Build the appropriate xml. Ignore the other info in the 
      //measurer as we don't need to send it.
      localSensorNode.AppendChild(localSystemNode);
      // The result is sensor > first child > result, with the sensor copy as the document root.
      localSystemNode.AppendChild(localResultNode);
      
      vsxDoc.AppendChild(localSensorNode);

      // Result messages use the VsxResult type. Their structure otherwise matches the measurement
      // message.
      return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VsxResult, XmlDocToBytes(vsxDoc));
    }

        /// <summary>
        /// This method allows the creation of a VsxMessage that contains graph data the driver can sent when reading a measurement
        /// </summary>
        /// <param name="drawNode">A System.Xml.XmlNode represeting what is to be drawn these nodes vary from vector, to points, to histograms for example the CMOS Imager driver uses an array of vectors to
        /// draw the reflectance of values sent as an array the node would be <code>Xml.XmlElement vectorNode = yourXmlDocToImportInto.CreateElement("Vector");
        /// Xml.XmlAttribute vectorAcceptableAttribute = yourXmlDocToImportInto.CreateAttribute("Unit");
        /// vectorAcceptableAttribute.Value = "nm";
        /// vectorNode.SetAttributeNode(vectorAcceptableAttribute);
        /// Xml.XmlAttribute vectorStepAttribute = yourXmlDocToImportInto.CreateAttribute("Step");
        /// vectorStepAttribute.Value = "0.0"; //The x value
        /// vectorNode.SetAttributeNode(vectorStepAttribute);
        /// Xml.XmlNode pointData = yourXmlDocToImportInto.CreateNode(Xml.XmlNodeType.CDATA, "Point", "yourGraphData");
        /// dataNode.AppendChild(pointData);                       
        /// vectorNode.AppendChild(dataNode);</code></param>
        /// <returns>Returns a VsxMessage with type of DRAW and an xml root element of &lt;Vsx&gt;...&lt;/Vsx&gt;</returns>
        public static VsxMessage GetDrawMsg(System.Xml.XmlNode drawNode)
    {
      System.Xml.XmlDocument vsxDoc = new System.Xml.XmlDocument();
      // The deep import copies the whole drawing subtree. drawNode becomes the document's only
      // child, so it must be a node a document can hold as its root, normally an element.
      System.Xml.XmlNode localDrawNode = vsxDoc.ImportNode(drawNode, true);
              
      vsxDoc.AppendChild(localDrawNode);

      // Draw messages use the VsxDraw type, with the imported node as the root.
      return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VsxDraw, XmlDocToBytes(vsxDoc));
    }
       
    /// <summary>
    /// This is used to convert the Xml documents into an array of bytes this is required as the VsxMessage class requires a byte[]
    /// </summary>
    /// <param name="doc">XmlDocument of valid Vsx Xml</param>
    /// <returns>Returns a byte[] of the Vsx Doc</returns>
    private static byte[] XmlDocToBytes(System.Xml.XmlDocument doc)
    {
      // Each document is serialised without an XML declaration, because none is ever added. The
      // markup is then encoded as ISO-8859-1, one byte per character. Characters outside Latin-1
      // cannot be represented and are replaced by the encoding's fallback character, so non-Latin
      // text in log messages, error text or parameter values does not arrive intact.
      return System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(doc.InnerXml);
    }
  }
}
