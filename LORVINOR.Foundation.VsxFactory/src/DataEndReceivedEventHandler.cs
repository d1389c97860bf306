namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The DataEndReceivedEventHandler is used when the sensor finished a status message.
    /// The message is send by an sensor when the initial settings are loaded.
    /// The message is send by an sensor when image data  from a file is load via the sensor.
    /// The message is send by an sensor when data is saved to a file.
    /// </summary>
    /// <remarks>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.DataEndReceived += new DataEndReceivedEventHandler(_vsxFactory_DataEndReceived);
    /// 
    /// private void _vsxFactory_DataEndReceived()
    /// {
    ///     //Do the stuff
    /// }
    /// </code>
    /// </example>
	/// </remarks>    
    public delegate void DataEndReceivedEventHandler();
}
