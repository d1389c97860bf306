namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The ImageRawDataReceivedEventHandler is used when a image raw data is send to the client.
    /// </summary>
    /// <remarks>
    /// <BR><BR>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.ImageRawDataReceived += new ImageRawDataReceivedEventHandler(_vsxFactory_ImageRawDataReceived);
    /// 
    /// private void _vsxFactory_ImageRawDataReceived(uint frameCounter, uint width, uint height, byte[] rawImageData)
    /// {
    ///     //DO THE STUFF
    /// }
    /// </code>
    /// </example>
	/// </remarks>    
    public delegate void ImageRawDataReceivedEventHandler(uint frameCounter, uint width, uint height, byte[] rawImageData);
}
