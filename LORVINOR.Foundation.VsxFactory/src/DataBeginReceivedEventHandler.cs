namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The StatusDataType option describes the reason the sensor start to update its status.
    /// </summary>
    /// <remarks>
	/// Used in <see cref="DataBeginReceivedEventHandler">DataBeginReceivedEventHandler</see> events<BR>
    /// <BR>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.DataBeginReceived += new DataBeginReceivedEventHandler(_vsxFactory_DataBeginReceived);
    /// 
    /// switch (dataType)
    /// {
    ///     case StatusDataType.ResetSensor:
    ///         break;
    ///     case StatusDataType.FirmwareUpdate:
    ///         break;
    ///     case StatusDataType.SaveData:
    ///     case StatusDataType.SaveDataSequence:
    ///     case StatusDataType.GetSingleData:
    ///     case StatusDataType.LoadFileData:
    ///     case StatusDataType.LoadFileDataSequence:
    ///     case StatusDataType.LoadSensorData:
    ///     case StatusDataType.LoadImageData:
    ///     case StatusDataType.SaveMultiprofile:
    ///     case StatusDataType.LoadMultiprofile:
    ///         break;
    ///   }
    /// }
    /// </code>
    /// </example>
	/// </remarks>    
    public enum StatusDataType : int
    {
        /// <summary>
        /// The sensor is loading sensor settings
        /// </summary>
        LoadSensorData = 0,
        /// <summary>
        /// The sensor is loading data from a file
        /// </summary>
        LoadFileData = 1,
        /// <summary>
        /// The sensor is loading sequence data from a file
        /// </summary>
        LoadFileDataSequence = 2,
        /// <summary>
        /// The sensor is updating its firmware
        /// </summary>
        FirmwareUpdate = 3,
        /// <summary>
        /// The sensor is loading an image data file
        /// </summary>
        LoadImageData = 4,
        /// <summary>
        /// The sensor is saving data to a file
        /// </summary>
        SaveData = 5,
        /// <summary>
        /// The sensor is saving sequence data to a file
        /// </summary>
        SaveDataSequence = 6,
        /// <summary>
        /// The sensor is resetting to factory settings
        /// </summary>
        ResetSensor = 7,
        /// <summary>
        /// The sensor is getting data that is never saved to a file.
        /// </summary>
        GetSingleData = 8,
        /// <summary>
        /// The sensor is saving multi-profile data a file.
        /// </summary>
        SaveMultiprofile = 9,
        /// <summary>
        /// The sensor is loading multi-profile data from a file.
        /// </summary>
        LoadMultiprofile = 10,
    }

    /// <summary>
    /// The DataBeginReceivedEventHandler is used when the sensor creates a status message.
    /// </summary>
    /// <param name="dataType">Type of data</param>
    /// <remarks>
    /// <BR><BR>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.DataBeginReceived += new DataBeginReceivedEventHandler(_vsxFactory_DataBeginReceived);
    /// 
    /// private void _vsxFactory_DataBeginReceived(StatusDataType dataType)
    /// {
    ///     switch (dataType)
    ///     {
    ///         case StatusDataType.ResetSensor:
    ///             break;
    ///         case StatusDataType.FirmwareUpdate:
    ///             break;
    ///         case StatusDataType.SaveData:
    ///         case StatusDataType.SaveDataSequence:
    ///         case StatusDataType.GetSingleData:
    ///         case StatusDataType.LoadFileData:
    ///         case StatusDataType.LoadFileDataSequence:
    ///         case StatusDataType.LoadSensorData:
    ///         case StatusDataType.LoadImageData:
    ///         case StatusDataType.SaveMultiprofile:
    ///         case StatusDataType.LoadMultiprofile:
    ///             break;
    ///       }
    ///     }
    /// }
    /// </code>
    /// </example>
	/// </remarks>
    public delegate void DataBeginReceivedEventHandler(StatusDataType dataType);
}
