namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The DebugDataReceivedEventHandler is used when the sensor sends an debug ascii message.
    /// </summary>
    /// <remarks>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.DebugDataReceived += new DebugDataReceivedEventHandler(_vsxFactory_DebugDataReceived);
    /// 
    /// private void _vsxFactory_DebugDataReceived(byte[] data)
    /// {
    ///     //DO THE STUFF
    /// }
    /// </code>
    /// </example>
	/// </remarks>
    public delegate void DebugDataReceivedEventHandler(byte[] data);
}
