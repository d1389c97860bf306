namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The TestSystemDataReceivedEventHandler is used a test system message is received.
    /// </summary>
    /// <param name="outputValue">Callback test system state</param>
    /// <param name="command">Callback test system command</param>
    /// <remarks>
    /// Used in <see cref="PFVsxFactoryVCCustom.xmlLogDataReceived">xml Log message</see> events<BR>
    /// <BR>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.TestSystemDataReceived += new TestSystemDataReceivedEventHandler(_vsxFactory_TestSystemDataReceived);
    /// 
    /// private void _vsxFactory_TestSystemDataReceived(string command, string outputValue, string status)
    /// {
    ///     //DO THE STUFF
    /// }
    /// </code>
    /// </example>
	/// </remarks>   
    public delegate void TestSystemDataReceivedEventHandler(string command, string outputValue, string status);
}
