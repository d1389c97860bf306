using System.Collections.Generic;

namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The FeaturesReceivedEventHandler is used when a feature list is send to the client.
    /// The feature list is send by the sensor when the application starts.
    /// </summary>
    /// <remarks>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.FeaturesReceived += new FeaturesReceivedEventHandler(_vsxFactory_FeaturesReceived);
    /// 
    /// private void _vsxFactory_FeaturesReceived(List&lt;string&gt; feaures)
    /// {
    ///     foreach (string feature in feaures)
    ///     {
    ///         //DO THE STUFF
    ///     }
    /// }
    /// </code>
    /// </example>
	/// </remarks>    
    public delegate void FeaturesReceivedEventHandler(List<string> feaures);
}
