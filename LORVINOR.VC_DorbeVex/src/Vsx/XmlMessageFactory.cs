using System.Xml;
using System.Text;
using LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VC_DorbeVex.Vsx
{
	/// <summary>
	/// Builds VSX XML messages.
	/// </summary>
	class XmlMessageFactory
	{
		#region public static methods

		/// <summary>
		/// Returns an AllData reply whose Reply attribute is replyValue and whose body is vsxXml.
		/// </summary>
		public static VsxMessage GetAllDataReply(string replyValue, string vsxXml)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement top = doc.CreateElement(Elements.All.ToString());
			top.SetAttribute(FunctionAttributes.Function.ToString(), Modifiers.AllData.ToString());
			top.SetAttribute(FunctionAttributes.Reply.ToString(), replyValue);
			// Setting InnerXml parses the string as a fragment and replaces any children. Text
			// that is not well-formed XML throws XmlException before any bytes are built.
			top.InnerXml = vsxXml;
			
			// An XmlDocument can hold only one root element, so the top element is appended once,
			// after it is complete.
			doc.AppendChild(top);
			
			return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VSX_MSG_XML, XmlDocToBytes(doc));
		}
		
		/// <summary>
		/// Returns a reply for a request for configuration data.
		/// </summary>
		/// <param name="configurationXml">The body of the reply, which should contain the requested config data.</param>
		/// <returns></returns>
		public static VsxMessage GetConfigDataReply(string configurationXml)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement top = doc.CreateElement(Elements.All.ToString());
			top.SetAttribute(FunctionAttributes.Function.ToString(), Modifiers.ConfigData.ToString());
			top.InnerXml = configurationXml;
			
			doc.AppendChild(top);
			
			return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VSX_MSG_XML, XmlDocToBytes(doc));
		}
		
		/// <summary>
		/// Returns a data reply message for a single parameter reply message.
		/// </summary>
		/// <param name="parameterXml">The parameter XML, which should contain a single parameter node (named by the name of the parameter)
		/// containing a single param node (containing attributes name, typ, and val).</param>
		/// <returns></returns>
		public static VsxMessage GetSingleDataReply(string parameterXml)
		{
			// Uses Reply as the modifier; pass another modifier, such as Error, to the overload.
			return GetSingleDataReply(parameterXml, Modifiers.Reply);
		}
		
		/// <summary>
		/// Returns a reply (which may represent an error reply) defined by the provided modifier.
		/// </summary>
		/// <param name="parameterXml">The body of the reply.</param>
		/// <param name="modifier">The modifier (most likely Error or Reply).</param>
		/// <returns></returns>
		public static VsxMessage GetSingleDataReply(string parameterXml, Modifiers modifier)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement top = doc.CreateElement(Elements.All.ToString());
			top.SetAttribute(FunctionAttributes.Function.ToString(), modifier.ToString());
			top.InnerXml = parameterXml;
			
			doc.AppendChild(top);
			
			return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VSX_MSG_XML, XmlDocToBytes(doc));				
		}
		
		/// <summary>
		/// Returns a reply, which may have no reply modifier.
		/// </summary>
		/// <param name="modifierValue">The modifier. Expected values Set Connect, and Connected; but left open to any string.</param>
		/// <param name="replyValue">The reply modifier, or null.</param>
		/// <returns>An xml message.</returns>
		public static VsxMessage GetGenericReply(string modifierValue, string replyValue)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement top = doc.CreateElement(Elements.All.ToString());
			top.SetAttribute(FunctionAttributes.Function.ToString(), modifierValue);
			// A null reply leaves out the Reply attribute entirely; an empty string still writes
			// it.
			if(replyValue!=null)
				top.SetAttribute(FunctionAttributes.Reply.ToString(), replyValue);

			doc.AppendChild(top);
			
			return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VSX_MSG_XML, XmlDocToBytes(doc));				
		}

		/// <summary>
		/// Returns a Version message.
		/// </summary>
		/// <param name="versionXml">The body of the message</param>
		/// <returns></returns>
		public static VsxMessage GetVersionMsg(string versionXml)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement top = doc.CreateElement(Elements.All.ToString());
			top.SetAttribute(FunctionAttributes.Function.ToString(), Modifiers.Version.ToString());
			top.InnerXml = versionXml;
			
			doc.AppendChild(top);
			
			return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VSX_MSG_XML, XmlDocToBytes(doc));				
		}
		
		/// <summary>
		/// Returns a reply to a Send/Start Log Message.
		/// </summary>
		/// <param name="typeMask">The typeMask presented in the start log message</param>
		/// <param name="reply">Whether to include the reply attribute.</param>
		/// <returns></returns>
		public static VsxMessage GetLogReplyMsg(string typeMask, bool reply)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement top = doc.CreateElement(Elements.All.ToString());
			top.SetAttribute(FunctionAttributes.Function.ToString(), Modifiers.Log.ToString());
			// When reply is set, the Reply attribute's value is always Send.
			if(reply)
				top.SetAttribute(FunctionAttributes.Reply.ToString(), Modifiers.Send.ToString());

			XmlElement node = doc.CreateElement(Elements.SetupLog.ToString());
			node.SetAttribute(Attributes.TypeMask.ToString(), typeMask);
			top.AppendChild(node);
			doc.AppendChild(top);
			
			return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VSX_MSG_XML, XmlDocToBytes(doc));				
		}

		/// <summary>
		/// Returns an ECHO message, which responds to load test heartbeat messages.
		/// </summary>
		/// <returns></returns>
		public static VsxMessage GetEchoMsg()
		{
			XmlDocument doc = new XmlDocument();
			XmlElement top = doc.CreateElement(Elements.All.ToString());
			top.SetAttribute(FunctionAttributes.Function.ToString(), Modifiers.Echo.ToString());
			doc.AppendChild(top);
			
			return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VSX_MSG_XML, XmlDocToBytes(doc));				
		}
		/// <summary>
		/// Returns an LOG DATA message.
		/// </summary>
		/// <returns></returns>
		public static VsxMessage GetLogDataMsg(LogMessageTypes type, string category, string file, int line, string message)
		{
			// Uses a fixed user level for callers that give none.
			return GetLogDataMsg(type, category, file, line, message, "WWWWW");
		}

		/// <summary>
		/// Returns an LOG DATA message.
		/// </summary>
		/// <returns></returns>
		public static VsxMessage GetLogDataMsg(LogMessageTypes type, string category, string file, int line, string message, string userLevel)
		{
			XmlDocument doc = new XmlDocument();
			// Unlike the other messages, the root is SetupLog rather than All, and the message
			// type is LOG.
			XmlElement top = doc.CreateElement(Elements.SetupLog.ToString());
			top.SetAttribute(LogDataStatusAttributeEnum.Type.ToString(), type.ToString());
			top.SetAttribute(LogDataStatusAttributeEnum.Category.ToString(), category);
			top.SetAttribute(LogDataStatusAttributeEnum.File.ToString(), file);
			top.SetAttribute(LogDataStatusAttributeEnum.Line.ToString(), line.ToString());
			top.SetAttribute(LogDataStatusAttributeEnum.UserLevel.ToString(), userLevel);
			// The time uses local time and the current culture's format, so the text differs
			// between machines.
			top.SetAttribute(LogDataStatusAttributeEnum.Time.ToString(), System.DateTime.Now.ToString());
			// InnerText escapes markup characters in message, so the text is sent as plain content
			// rather than parsed as XML.
			top.InnerText = message;
			
			doc.AppendChild(top);
			
			return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VSX_MSG_LOG, XmlDocToBytes(doc));				
		}

		/// <summary>
		/// Returns an NETWORK DATA message.
		/// </summary>
		/// <returns></returns>
		public static VsxMessage GetNetworkDataMessage(string port, string baudrate, string headAddress)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement top = doc.CreateElement(Elements.All.ToString());
			top.SetAttribute(FunctionAttributes.Function.ToString(), Modifiers.NetworkData.ToString());

			XmlElement comPort = doc.CreateElement(Elements.Network.ToString());
			// Only an empty string leaves out an attribute. The Network element is appended even
			// when all three are left out.
			if (port != string.Empty)
			{
				comPort.SetAttribute(Attributes.SerialPort.ToString(), port);
			}
			if(baudrate != string.Empty)
			{
				comPort.SetAttribute(Attributes.SerialPortBaudRate.ToString(), baudrate);

			}
			if(headAddress != string.Empty)
			{
				comPort.SetAttribute(Attributes.SerialPortHeadAddress.ToString(), headAddress);
			}
			top.AppendChild(comPort);
			doc.AppendChild(top);
			
			return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VSX_MSG_XML, XmlDocToBytes(doc));				
		}

		/// <summary>
		/// Returns an STATUS DATA message.
		/// </summary>
		/// <returns></returns>
		public static VsxMessage GetStatusDataMsg(string type, string device, string product, string version, string category, VSXStateEnum state, string progress)
		{
			XmlDocument doc = new XmlDocument();
			// Status is the root element, and the message type is SET_STATUS.
			XmlElement top = doc.CreateElement( Elements.Status.ToString());
			top.SetAttribute(StatusDataStatusAttributeEnum.Type.ToString(), type);
			top.SetAttribute(StatusDataStatusAttributeEnum.Device.ToString(), device);
			top.SetAttribute(StatusDataStatusAttributeEnum.Product.ToString(), product);
			top.SetAttribute(StatusDataStatusAttributeEnum.Version.ToString(), version);
			top.SetAttribute(StatusDataStatusAttributeEnum.Category.ToString(), category);
			top.SetAttribute(StatusDataStatusAttributeEnum.State.ToString(), state.ToString());
			top.InnerText = progress;
			doc.AppendChild(top);
			
			return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VSX_MSG_SET_STATUS, XmlDocToBytes(doc));				
		}

		public static VsxMessage GetStatusDataMsg(VSXStateEnum state, string progress)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement top = doc.CreateElement( Elements.Status.ToString());
			// This overload always sends type UPDATE_ALL with only the state; the device, product,
			// version and category attributes are absent.
			top.SetAttribute(StatusDataStatusAttributeEnum.Type.ToString(), "UPDATE_ALL");
			top.SetAttribute(StatusDataStatusAttributeEnum.State.ToString(), state.ToString());
			top.InnerText = progress;
			doc.AppendChild(top);
			
			return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VSX_MSG_SET_STATUS, XmlDocToBytes(doc));				
		}
		
		/// <summary>
		/// Gets an error (or other modifier) XML message.
		/// </summary>
		/// <param name="reply">The first modifier (should be Reply or some error modifier).</param>
		/// <param name="errorId">The error ID for an error message.</param>
		/// <param name="errorText">The error text for an error message.</param>
		/// <returns>An xml message structured for the error.</returns>
		public static VsxMessage GetErrorMsg(Modifiers reply, string errorId, string errorText)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement top = doc.CreateElement(Elements.All.ToString());
			// Function is always the literal Error, and the caller's modifier goes into the Reply
			// attribute.
			top.SetAttribute(FunctionAttributes.Function.ToString(), "Error");
			top.SetAttribute(FunctionAttributes.Reply.ToString(), reply.ToString());
			XmlElement errorNode = doc.CreateElement(Elements.ErrorType.ToString());
			errorNode.SetAttribute(Attributes.ErrorId.ToString(), errorId);
			errorNode.SetAttribute(Attributes.ErrorText.ToString(), errorText);
			top.AppendChild(errorNode);
			doc.AppendChild(top);
			
			return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VSX_MSG_XML, XmlDocToBytes(doc));				
		}
		#endregion
		
		#region Messages with a given node inlcuded.
		
		/// <summary>
		/// Returns a VSX message for a measurement.
		/// </summary>
		/// <param name="sensorNode">The sensor node; its first child is the module node.</param>
		/// <param name="measurementNode">The measurement node to include.</param>
		/// <returns></returns>
		public static VsxMessage GetMeasurementMsg(XmlNode sensorNode, XmlNode measurementNode)
		{
			XmlDocument doc = new XmlDocument();
			//Build a doc of the same form that the display message would have
			XmlNode sensor = doc.ImportNode(sensorNode, false); //only need the attributes
			// sensorNode must have a first child, taken as the module. Only that child is kept,
			// with its attributes; its other siblings and their content are dropped.
			XmlNode module = doc.ImportNode(sensorNode.FirstChild, false); //only need the attributes
			XmlNode measurement = doc.ImportNode (measurementNode, true); //want it all!
			// The result is always sensor > module > measurement, the same nesting a display
			// message has, with only the given measurement under the module.
			sensor.AppendChild(module);
			module.AppendChild(measurement);
			doc.AppendChild(sensor);
			
			return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VSX_MSG_MEASUREMENT, XmlDocToBytes(doc));
		}
		
		/// <summary>
		/// Returns a VSX message for a result.
		/// </summary>
		/// <param name="sensorNode">The sensor node; its first child is the module node.</param>
		/// <param name="resultNode">The result node to include.</param>
		/// <returns></returns>
		public static VsxMessage GetResultMsg(XmlNode sensorNode, XmlNode resultNode)
		{
			XmlDocument doc = new XmlDocument();
			//Build a doc of the same form that the display message would have
			XmlNode sensor = doc.ImportNode(sensorNode, false); //only need the attributes
			XmlNode module = doc.ImportNode(sensorNode.FirstChild, false); //only need the attributes
			// The result is imported deeply so all its content is sent.
			XmlNode result = doc.ImportNode (resultNode, true); //want it all!
			sensor.AppendChild(module);
			module.AppendChild(result);
			doc.AppendChild(sensor);
			
			return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VSX_MSG_RESULT, XmlDocToBytes(doc));				
		}
		
		/// <summary>
		/// Returns a VSX message wrapping a draw xml document.
		/// </summary>
		/// <param name="drawNode">The draw node to include.</param>
		/// <returns></returns>
		public static VsxMessage GetDrawMsg(XmlNode drawNode)
		{
			XmlDocument doc = new XmlDocument();
			//Build a doc of the same form that the display message would have
			XmlNode draw = doc.ImportNode(drawNode, true); //want it all!
			doc.AppendChild(draw);
			return new VsxMessage(VsxMessage.VSX_MSG_TYPE.VSX_MSG_XML_DRAW, XmlDocToBytes(doc));				
		}
		#endregion
		
		#region private static methods
		
		private static byte[] XmlDocToBytes(XmlDocument doc)
		{
			// The markup string is turned into bytes as ISO-8859-1, which the reader decodes. No XML
			// declaration is created, so the bytes carry no encoding name.
			return System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(doc.InnerXml);
		}
		#endregion
	}
}
