using System.Runtime.Serialization.Formatters;

namespace LORVINOR.Foundation.VsxFactory
{
	/// <summary>
	/// The DataProgressReceivedEventHandler is used when the sensor send a progress report of a file or image storage or update is done.
	/// The message is send by an sensor when image data  from a file is load via the sensor.
	/// The message is send by an sensor when data is saved to a file.
	/// </summary>
	/// <remarks>
	/// <example>
	/// For example:
	/// <code>
	/// using LORVINOR.Foundation.VsxFactory;
	/// 
	/// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
	/// 
	/// // Callback declaration.
	/// this._vsxFactory.DataProgressReceived += new DataProgressReceivedEventHandler(_vsxFactory_DataProgressReceived);
	/// 
	/// private void _vsxFactory_DataProgressReceived(short dataType, int currentSize, int completeSize)
	/// {
	/// //DO THE STUFF Update the status bar.
	/// }
	/// </code>
	/// </example>
	/// </remarks>
    public delegate void DataProgressReceivedEventHandler(short dataType, int currentSize, int completeSize);
}
