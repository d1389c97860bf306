/*
 * Declares read-only access to an image message: its format, a 2D transform, the bitmap, 8-bit
 * data and a frame counter.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public interface IVsxImageMessage
    {
        VsxImageMessage.ImageFormat ImageType { get; }

        /// <summary>
        /// System.Drawing.Drawing2D.Matrix is a 3x2 affine transform.
        /// </summary>
        Matrix TransformationMatrix { get; }

        System.Drawing.Bitmap Image { get; }     //Original Bitmap

        byte[] ImageData { get; }              //8bit Image-Data

        long FrameCounter { get; }
    }
}
