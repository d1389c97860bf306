namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The XmlLogDataReceivedEventHandler is used when the sensor send an xml log message.
    /// </summary>
    /// <param name="xmlMessage">XML Message</param>
    /// <remarks>
    /// Used in <see cref="PFVsxFactoryVCCustom.xmlLogDataReceived">xml Log data message received event </see> and<BR>
    /// <see cref="PFVsxFactoryVCCustom.sendLogMessageValue">send log message value command</see> methods.<BR>
    /// <BR>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.XmlLogDataReceived += new XmlLogDataReceivedEventHandler(_vsxFactory_XmlLogDataReceived);
    /// 
    /// private void _vsxFactory_XmlLogDataReceived(string xmlMessage)
    /// {
    ///     //DO THE STUFF
    /// }
    /// </code>
    /// </example>
	/// </remarks>
    public delegate void XmlLogDataReceivedEventHandler(string xmlMessage);
}
