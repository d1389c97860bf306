using System.Xml;


namespace LORVINOR.Foundation.VsxFactory
{

    /// <summary>
    /// The GetConfigDataReceivedEventHandler is used when the requested configuration settings are send by the sensor.
    /// </summary>
    /// <param name="settingConfiguration">XmlNode with configuration settings.</param>
    /// <remarks>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.ConfigurationDataReceived += new GetConfigDataReceivedEventHandler(_vsxFactory_ConfigurationDataReceived);
    /// 
    /// private void _vsxFactory_ConfigurationDataReceived(XmlNode settingConfiguration)
    /// {
    ///     //DO THE STUFF load data
    /// }
    /// </code>
    /// </example>
	/// </remarks>    
    public delegate void GetConfigDataReceivedEventHandler(XmlNode settingConfiguration);
}
