namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The InvalidVsxDataReceivedEventHandler is used when an invallid xml message is received.
    /// </summary>
    /// <param name="errorMessage">Error message</param>
    /// <param name="xmlData">Xml data</param>
    /// <remarks>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.InvalidDataReceived += new InvalidVsxDataReceivedEventHandler(_vsxFactory_InvalidDataReceived);
    /// 
    /// private void _vsxFactory_InvalidDataReceived(string errorMessage, string xmlData)
    /// {
    ///     //DO THE STUFF
    /// }
    /// </code>
    /// </example>
	/// </remarks>
    public delegate void InvalidVsxDataReceivedEventHandler(string errorMessage, string xmlData);
}
