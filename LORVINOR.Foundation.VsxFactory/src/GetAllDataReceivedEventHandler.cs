using System.Xml;

namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The GetAllDataReceivedEventHandler is used when a settings/structure (current_position or defaults or fetched) is send by the sensor.
    /// </summary>
    /// <param name="structureNode">XML Node containing structure data</param>
    /// <param name="settingsNode">XML Node containing settings data</param>
    /// <param name="modifier">Data modifier</param>
    /// <remarks>
    /// The first when the current settings are send by the sensor at sensor startup.
    /// The second when the current structure/settings are requested after <em>start_current_positiondata</em> was send and until the <em>stop_current_positiondata</em> command is receipt.
    /// The message is send by an sensor when it enter into data state from standby.
    /// The message is send by an sensor when it leave operation state to standby state.
    /// The message is send by an sensor when data is requested by the user (sensor standby).
    /// <BR><BR>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.GetAllDataReceived += new GetAllDataReceivedEventHandler(_vsxFactory_GetAllDataReceived);
    /// 
    /// private void _vsxFactory_GetAllDataReceived(XmlNode structureNode, XmlNode settingsNode, DataModifier modifier)
    /// {
    ///     //DO THE STUFF load data
    /// }
    /// </code>
    /// </example>
	/// </remarks>
    public delegate void GetAllDataReceivedEventHandler(XmlNode structureNode, XmlNode settingsNode, DataModifier modifier);
}
