using System.Collections;

namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The VersionReceivedEventHandler is used when a version request was sent.
    /// </summary>
    /// <param name="xmlVersion">Number with xml version</param>
    /// <param name="featureList">Hashtable with features</param>
    /// <remarks>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.VersionReceived += new VersionReceivedEventHandler(_vsxFactory_VersionReceived);
    /// 
    /// private void _vsxFactory_VersionReceived(float xmlVersion, Hashtable featureList)
    /// {
    ///     //DO THE STUFF
    /// }
    /// </code>
    /// </example>
	/// </remarks>    
    public delegate void VersionReceivedEventHandler(float xmlVersion, Hashtable featureList);
}
