namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The XmlStatusDataReceivedEventHandler is used when the sensor send an status message.
    /// </summary>
    /// <param name="xmlStatus">XML Status message</param>
    /// <remarks>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.XmlStatusDataReceived += new XmlStatusDataReceivedEventHandler(_vsxFactory_XmlStatusDataReceived);
    /// 
    /// private void _vsxFactory_XmlStatusDataReceived(string xmlMessage)
    /// {
    ///     //DO THE STUFF
    /// }
    /// </code>
    /// </example>
	/// </remarks>  
    public delegate void XmlStatusDataReceivedEventHandler(string xmlMessage);
}
