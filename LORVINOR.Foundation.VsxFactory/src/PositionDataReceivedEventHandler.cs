using System.Xml;

namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The PositionDataReceivedEventHandler is used when the sensor sends position data.
    /// </summary>
    /// <param name="positionData"> XmlNode with position data</param>
    /// <remarks>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.PositionDataReceived += new PositionDataReceivedEventHandler(_vsxFactory_PositionDataReceived);
    /// 
    /// private void _vsxFactory_PositionDataReceived(XmlNode positionData)
    /// {
    ///     //DO THE STUFF
    /// }
    /// </code>
    /// </example>
	/// </remarks>    
    public delegate void PositionDataReceivedEventHandler(XmlNode positionData);
}
