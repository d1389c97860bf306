namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The XmlDrawDataReceivedEventHandler is used when the sensor send an xml log message.
    /// The message is send when an debug image is entered with the switch on log message command.
    /// </summary>
    /// <param name="xmlMessage">XML Message</param>
    /// <remarks>
    /// Also refer to <see cref="PFVsxFactoryVCCustom.xmlLogDataReceived">xml Log data message received event </see> and<BR>
    /// <see cref="PFVsxFactoryVCCustom.sendLogMessageValue">send log message value command</see> methods.<BR>
    /// <BR>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.XmlDrawDataReceived += new XmlDrawDataReceivedEventHandler(_vsxFactory_XmlDrawDataReceived);
    /// 
    /// private void _vsxFactory_XmlDrawDataReceived(string xmlMessage)
    /// {
    ///     //DO THE STUFF
    /// }
    /// </code>
    /// </example>
	/// </remarks>
    public delegate void XmlDrawDataReceivedEventHandler(string xmlMessage);
}
