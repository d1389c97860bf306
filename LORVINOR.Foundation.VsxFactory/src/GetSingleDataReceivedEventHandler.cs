using System.Xml;


namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The GetSingleDataReceivedEventHandler is used when a single node is requested.
    /// </summary>
    /// <param name="singleNode">XmlNode containing the single data node/param</param>
    /// <remarks>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.GetSingleDataReceived += new GetSingleDataReceivedEventHandler(_vsxFactory_GetSingleDataReceived);
    /// 
    /// private void _vsxFactory_GetSingleDataReceived(XmlNode settingConfiguration)
    /// {
    ///     //DO THE STUFF load data
    /// }
    /// </code>
    /// </example>
	/// </remarks>    
    public delegate void GetSingleDataReceivedEventHandler(XmlNode singleNode);
}
