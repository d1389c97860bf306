namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The XmlDataTransmitEventHandler is used for indication that a XML message is sent or received.
    /// </summary>
    /// <param name="fromSensor"> Set to true if the data is received from the sensor</param>
    /// <param name="xmlData">XML Message</param>
    /// <remarks>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.XmlDataTransmit += new XmlDataTransmitEventHandler(_vsxFactory_XmlDataTransmit);
    /// 
    /// private void _vsxFactory_XmlDataTransmit(string xmlData, bool fromSensor)
    /// {
    ///     //DO THE STUFF
    /// }
    /// </code>
    /// </example>
	/// </remarks>
    public delegate void XmlDataTransmitEventHandler(string xmlData, bool fromSensor);
}
