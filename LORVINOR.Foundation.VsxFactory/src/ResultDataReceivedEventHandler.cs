using System.Xml;

namespace LORVINOR.Foundation.VsxFactory
{

    /// <summary>
    /// The ResultDataReceivedEventHandler is used when the sensor sends result data.
    /// </summary>
    /// <param name="rootNode">XML Node containing resutl</param>
    /// <param name="frameCounter">Frame counter</param>
    /// <remarks>
    /// <BR><BR>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.ResultDataReceived += new ResultDataReceivedEventHandler(_vsxFactory_ResultDataReceived);
    /// 
    /// private void _vsxFactory_ResultDataReceived(XmlNode rootNode, uint frameCounter)
    /// {
    ///     //DO THE STUFF
    /// }
    /// </code>
    /// </example>
	/// </remarks>    
    public delegate void ResultDataReceivedEventHandler(XmlNode rootNode, uint frameCounter);
}
