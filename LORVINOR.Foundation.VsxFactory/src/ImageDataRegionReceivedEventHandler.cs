using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LORVINOR.Foundation.VsxFactory
{
    /// <summary>
    /// The ImageDataRegionReceivedEventHandler is used when image data (Bitmap) is send by the sensor with a transformation matrix.
    /// </summary>
    /// <param name="version">Image version</param>
    /// <param name="status">Status code</param>
    /// <param name="info">Debug information</param>
    /// <param name="frameCounter">Frame counter</param>
    /// <param name="transformation">Transformation matrix</param>
    /// <param name="imageFormat">image format</param>
    /// <param name="image">the image data</param>
    /// <remarks>
    /// <BR><BR>
    /// <example> For example:
    /// <code>
    /// using LORVINOR.Foundation.VsxFactory;
    /// 
    /// protected PFVsxFactoryVCRetriculeSensor _vsxFactory = new PFVsxFactoryVCRetriculeSensor();
    /// 
    /// // Callback declaration.
    /// this._vsxFactory.ImageDataRegionReceived += new ImageDataRegionReceivedEventHandler(_vsxFactory_ImageDataRegionReceived);
    /// 
    /// private void _vsxFactory_ImageDataRegionReceived(ushort version, ushort status, string info, uint frameCounter, Matrix transformation, ImageBitDepth imageFormat, Bitmap image)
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
    public delegate void ImageDataRegionReceivedEventHandler(UInt16 version, UInt16 status, string info, uint frameCounter, Matrix transformation, ImageBitDepth imageFormat, Bitmap image);
}
