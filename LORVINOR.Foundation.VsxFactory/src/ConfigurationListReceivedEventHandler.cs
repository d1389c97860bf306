using System.Collections.Generic;

using LORVINOR.Foundation.Protocol.Xml;

namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The ConfigurationListReceivedEventHandler is used when a configuration list request was sent.
    /// A list of all usable configurations is retrieved.
    /// </summary>
    /// <remarks>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.ConfigurationListReceived += new ConfigurationListReceivedEventHandler(_vsxFactory_ConfigurationListReceived);
    /// 
    /// private void _vsxFactory_ConfigurationListReceived(List&lt;IConfiguration&gt; configurationList)
    /// {
    ///     foreach (IConfiguration config in configurationList)
    ///     {
    ///         //DO THE STUFF
    ///     }
    /// }
    /// </code>
    /// </example>
	/// </remarks>
    public delegate void ConfigurationListReceivedEventHandler(List<IConfiguration> configurationList);
}
