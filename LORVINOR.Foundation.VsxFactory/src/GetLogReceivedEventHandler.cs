namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The GetLogReceivedEventHandler is used when the requested log/debug value is send by the sensor.
    /// </summary>
    /// <remarks>
    /// Used in <see cref="PFVsxFactoryVCCustom.xmlStateDataReceived">xml State message</see> events<BR>
    /// <BR>
    /// Used in <see cref="PFVsxFactoryVCCustom.xmlLogDataReceived">xml Log message</see> events<BR>
    /// <BR>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.GetLogValueReceived += new GetLogReceivedEventHandler(_vsxFactory_GetLogValueReceived);
    /// 
    /// private void _vsxFactory_GetLogValueReceived(int messageValue)
    /// {
    ///     //DO THE STUFF load data
    /// }
    /// </code>
    /// </example>
	/// </remarks>   
    public delegate void GetLogReceivedEventHandler(int messageValue);
}
