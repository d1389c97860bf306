namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The AcceptDataReceivedEventHandler is used when an accept message is received.
    /// The accept message is used to indicate that all send commands are received.
    /// </summary>
    /// <remarks>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.AcceptDataReceived += new AcceptDataReceivedEventHandler(_vsxFactory_AcceptDataReceived);
    /// 
    /// private void _vsxFactory_AcceptDataReceived()
    /// {
    ///     //DO THE STUFF
    /// }
    /// </code>
    /// </example>
	/// </remarks>    
    public delegate void AcceptDataReceivedEventHandler();
}
