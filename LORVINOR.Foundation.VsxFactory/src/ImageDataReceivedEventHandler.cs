using System;
using System.Drawing;

namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The ImageBitDepth option describes how many bits per pixel for the image.
    /// </summary>
    /// <remarks>
    /// <BR><BR>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// switch (imageFormat)
    /// {
    ///     case ImageBitDepth.Bayer8bit:
    ///         pictureBoxCameraView.Image = image;
    ///     break;
    /// }
    /// </code>
    /// </example>
	/// </remarks>    
    public enum ImageBitDepth : ushort
    {
        /// <summary>
        /// The image format is 8 bits per pixel.
        /// </summary>
        SW8bit = 1,
        /// <summary>
        /// The image format is 16 bits per pixel.
        /// </summary>
        SW16bit = 2,
        /// <summary>
        /// The image format is 32 bits per pixel.
        /// </summary>
        SW32bit = 3,
        /// <summary>
        /// The image format is 8 bits per pixel and a Bayer color pattern.
        /// </summary>
        Bayer8bit = 4,
        /// <summary>
        /// The image format is not known.
        /// </summary>
        Unknown = 5,
    }
    
    /// <summary>
    /// The ImageDataReceivedEventHandler is used when image data (Bitmap) is send by the sensor.
    /// </summary>
    /// <param name="version">Image version</param>
    /// <param name="status">Status code</param>
    /// <param name="frameCounter">Frame counter</param>
    /// <param name="imageFormat">image format</param>
    /// <param name="image">the image data</param>
    /// <remarks>
    /// Also see : <see cref="PFVsxFactoryVCCustom.GetImageData GetImageData">GetImageData</see> and <see cref="PFVsxFactoryVCCustom.GetLastImageData GetLastImageData"/> methods.
    /// <BR><BR>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.ImageDataReceived += new ImageDataReceivedEventHandler(_vsxFactory_ImageDataReceived);
    /// 
    /// private void _vsxFactory_ImageDataReceived(ushort version, ushort status, ushort frameCounter, ImageBitDepth imageFormat, Bitmap image, byte[] imageRawData)
    /// {
    ///     switch (imageFormat)
    ///     {
    ///         case ImageBitDepth.Bayer8bit:
    ///             pictureBoxCameraView.Image = image;
    ///         break;
    ///     }
    /// }
    /// </code>
    /// </example>
	/// </remarks>
    public delegate void ImageDataReceivedEventHandler(UInt16 version, UInt16 status, UInt16 frameCounter, ImageBitDepth imageFormat, Bitmap image, byte[] imageRawData);
}
