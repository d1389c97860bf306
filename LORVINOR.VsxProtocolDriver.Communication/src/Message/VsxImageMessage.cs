/*
 * Decodes an image frame into its header fields, the raw pixel bytes and a Bitmap, and encodes a
 * Bitmap back into an 8-bit frame. Initialize reads the four 16-bit header values that follow the
 * transport header and copies the rest of the frame into ImageData. It then hands those bytes to
 * CopyDataToImage, which picks a bitmap pixel format from the image format and copies the bytes
 * row by row. GenerateData goes the other way with one byte per pixel, always labelled SW8bit. The
 * IVsxImage members map the format onto the shared image types.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    /// <summary>
    /// Image of type code 2: an 8-byte image header (format, width, height, frame counter; 16 bit
    /// each), then the pixels row by row.
    /// </summary>
    public class VsxImageMessage : VsxMessageBase, IVsxImageMessage, Types.IVsxImage, Types.IVsxData
    {
        /// <summary>
        /// These are the values of the header's format field. Any other number is cast in unchanged
        /// and takes the 8-bit branch in CopyDataToImage.
        /// </summary>
        public enum ImageFormat
        {
            SW8bit = 1,
            SW16bit = 2,
            SW32bit = 3,
            Bayer8bit = 4,
        };

        private static class ImageHeader
        {
            /// <summary>
            /// Byte offsets inside the image header, counted from the start of the payload;
            /// Initialize adds HeaderOffset to each of them.
            /// </summary>
            public const int FormatPos = 0;
            public const int WidthPos = 2;
            public const int HeightPos = 4;
            public const int FrameCounterPos = 6;
            public const int HeaderLength = 8;
            // Data is after header
        }

        public VsxImageMessage(ushort id, bool hasHeader = true) : base(id, hasHeader)
        {
        }

        public VsxImageMessage()
        {
        }

        public Bitmap Image { get; set; }

        /// <summary>
        /// The pixel bytes as received.
        /// </summary>
        public byte[] ImageData { get; set; } = Array.Empty<byte>();

        public long FrameCounter { get; set; }

        public ImageFormat ImageType { get; set; } = ImageFormat.SW8bit;

        public int Width { get; set; }

        public int Height { get; set; }

        public Matrix TransformationMatrix => new Matrix();    // identity

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            // Each header field is 16 bits wide, so FrameCounter holds at most 65535 here even
            // though its property is a long.
            ImageType = (ImageFormat)BitConverter.ToUInt16(frame, ImageHeader.FormatPos + HeaderOffset);
            Width = BitConverter.ToUInt16(frame, ImageHeader.WidthPos + HeaderOffset);
            Height = BitConverter.ToUInt16(frame, ImageHeader.HeightPos + HeaderOffset);
            FrameCounter = BitConverter.ToUInt16(frame, ImageHeader.FrameCounterPos + HeaderOffset);

            int offset = ImageHeader.HeaderLength + HeaderOffset;
            // A frame that ends right after the image header leaves ImageData empty, and the next
            // lines then set Image to null instead of building a bitmap.
            ImageData = new byte[Math.Max(0, frame.Length - offset)];
            Array.Copy(frame, offset, ImageData, 0, ImageData.Length);
            Image = ImageData.Length > 0 ? CopyDataToImage(ImageData, Width, Height, ImageType) : null;
        }

        private static Bitmap CopyDataToImage(byte[] data, int width, int height, ImageFormat format)
        {
            PixelFormat pf;
            int bytesPerPixel;
            // SW8bit, Bayer8bit and any unknown format all take the default branch and become
            // 8-bit indexed bitmaps. Bayer data is kept as raw bytes and is not converted to
            // colour.
            switch (format)
            {
                case ImageFormat.SW16bit:
                    pf = PixelFormat.Format16bppGrayScale;
                    bytesPerPixel = 2;
                    break;
                case ImageFormat.SW32bit:
                    pf = PixelFormat.Format32bppRgb;
                    bytesPerPixel = 4;
                    break;
                default:
                    pf = PixelFormat.Format8bppIndexed;
                    bytesPerPixel = 1;
                    break;
            }

            var bmp = new Bitmap(width, height, pf);
            if (pf == PixelFormat.Format8bppIndexed)
            {
                // grey palette: the 8 bits are palette indices
                ColorPalette palette = bmp.Palette;
                // An 8bppIndexed bitmap has a 256-entry palette, so i runs from 0 to 255 and entry
                // i becomes the grey with value i on all three channels.
                for (int i = 0; i < palette.Entries.Length; i++)
                {
                    palette.Entries[i] = Color.FromArgb(255, i, i, i);
                }
                // Bitmap.Palette returns a copy, so the edited palette only takes effect once it
                // is assigned back.
                bmp.Palette = palette;
            }

            BitmapData bmd = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, pf);
            try
            {
                // Copy the raw bytes line by line, as the bitmap's stride may hold padding.
                int lineLength = width * bytesPerPixel;
                // A row is lineLength bytes in data but bmd.Stride bytes in the bitmap, and the
                // stride is rounded up to a multiple of four. For width 3 at one byte per pixel,
                // each row copies 3 bytes into a 4-byte stride. The loop stops at the first row
                // that data cannot fill completely, so with a short buffer the remaining rows stay
                // as the bitmap was created.
                for (int y = 0; y < height && (y + 1) * lineLength <= data.Length; y++)
                {
                    Marshal.Copy(data, y * lineLength, bmd.Scan0 + (y * bmd.Stride), lineLength);
                }
            }
            finally
            {
                // UnlockBits runs in finally, so the bitmap is unlocked even if a copy throws.
                bmp.UnlockBits(bmd);
            }

            return bmp;
        }

        /// <summary>
        /// Writes the image header and one byte (the red channel) per pixel of Image.
        /// </summary>
        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = VsxTypeCode.ImageData;
            Bitmap image = Image;
            int offset = ImageHeader.HeaderLength;
            // The payload is one byte per pixel after the 8-byte header. The header positions are
            // not shifted by HeaderOffset, because this payload is built without a transport
            // header.
            data = new byte[ImageHeader.HeaderLength + (image.Width * image.Height)];

            // Pixel (x, y) goes to index y * width + x, so the data is row-major even though x is
            // the outer loop. For a 4x2 image, pixel (1, 1) lands at 8 + 5 = 13.
            for (int x = 0; x < image.Width; ++x)
            {
                for (int y = 0; y < image.Height; ++y)
                {
                    // With the grey palette R, G and B are equal, so the red channel holds the
                    // grey value; in colour images the other two channels are dropped.
                    data[(x + (y * image.Width)) + offset] = image.GetPixel(x, y).R;
                }
            }

            // The format field is always SW8bit whatever ImageType holds, matching the single byte
            // written per pixel. Width, height and counter are cast to ushort, which keeps only
            // their low 16 bits.
            Array.Copy(BitConverter.GetBytes((ushort)ImageFormat.SW8bit), 0, data, ImageHeader.FormatPos, 2);
            Array.Copy(BitConverter.GetBytes((ushort)image.Width), 0, data, ImageHeader.WidthPos, 2);
            Array.Copy(BitConverter.GetBytes((ushort)image.Height), 0, data, ImageHeader.HeightPos, 2);
            Array.Copy(BitConverter.GetBytes((ushort)FrameCounter), 0, data, ImageHeader.FrameCounterPos, 2);
        }

        public override object Clone()
        {
            // The copy refers to the same Bitmap object but gets its own copy of the pixel bytes.
            // HeaderOffset > 0 rebuilds the same header setting, and CloneHeader then copies the
            // transport header fields.
            _cloneMessage = new VsxImageMessage(Status, HeaderOffset > 0)
            {
                Image = Image,
                ImageType = ImageType,
                Width = Width,
                Height = Height,
                FrameCounter = FrameCounter,
                ImageData = (byte[])ImageData.Clone()
            };
            CloneHeader();
            return _cloneMessage;
        }

        public override void Dispose()
        {
            base.Dispose();
            ImageData = Array.Empty<byte>();
        }

        #region IVsxImage
        [JsonIgnore]
        public float[] ImageDataFloats { get; } = Array.Empty<float>();
        /// <summary>
        /// These IVsxImage members have no setter and are never assigned in this class, so they
        /// keep their defaults: zero, the empty float array and the default format.
        /// </summary>
        public int LinePitch { get; }
        public double CoordinateScale { get; }
        public double CoordinateOffset { get; }
        public double AxisMin { get; }
        public double AxisMax { get; }
        public double InvalidDataValue { get; }
        public Types.ImageData2Format Format { get; }

        Types.ImageFormat Types.IVsxImage.ImageType
        {
            get
            {
                // SW32bit and unknown formats report NONE; only the 8-bit and 16-bit
                // single-channel formats have a matching shared type.
                switch (ImageType)
                {
                    case ImageFormat.SW8bit:
                    case ImageFormat.Bayer8bit:
                        return Types.ImageFormat.MONO_8;
                    case ImageFormat.SW16bit:
                        return Types.ImageFormat.MONO_16;
                    default:
                        return Types.ImageFormat.NONE;
                }
            }
        }
        #endregion

        /// <summary>
        /// JsonIgnore keeps these computed members out of System.Text.Json output.
        /// </summary>
        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.IMAGE_DATA;

        [JsonIgnore]
        public override string MessageName => "ImageData";

        [JsonIgnore]
        public Types.VsxType VsxDataType => Types.VsxType.Image;
    }
}
