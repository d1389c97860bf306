/*
 * Read-only view of an image message: format, transformation matrix, the image as a Bitmap and as
 * raw bytes, and a frame counter.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

#pragma warning disable 1591

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    public interface IVsxImageMessage : IVsxMessage, System.IDisposable, System.ICloneable
    {
        VsxImageMessage.ImageFormat ImageType { get; }
        Matrix TransformationMatrix { get; }
        Bitmap Image { get; }
        byte[] ImageData { get; }
        long FrameCounter { get; }
    }
}
