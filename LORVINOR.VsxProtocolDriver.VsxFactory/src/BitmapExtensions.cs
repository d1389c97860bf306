using System.Drawing;
using SkiaSharp;

namespace LORVINOR.VsxProtocolDriver.VsxFactory;

/// <summary>
/// The messages hold their images as System.Drawing bitmaps, while the readers and writers here
/// decode and encode files with SkiaSharp; these two members carry an image from one to the other
/// (through PNG, which keeps every pixel).
/// </summary>
internal static class BitmapExtensions
{
    /// <summary>
    /// Encodes a message image in the given file format, as SKBitmap.Encode does.
    /// </summary>
    internal static SKData Encode(this Bitmap bitmap, SKEncodedImageFormat format, int quality)
    {
        using MemoryStream png = new MemoryStream();
        bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        png.Position = 0;
        using SKBitmap skBitmap = SKBitmap.Decode(png);
        return skBitmap.Encode(format, quality);
    }

    /// <summary>
    /// The bitmap of a decoded image. The stream stays open: a bitmap reads its stream for as long
    /// as it lives.
    /// </summary>
    internal static Bitmap ToBitmap(this SKBitmap bitmap)
    {
        using SKData png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return new Bitmap(new MemoryStream(png.ToArray()));
    }
}
