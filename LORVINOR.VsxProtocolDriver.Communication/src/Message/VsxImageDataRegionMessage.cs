/*
 * Parses and builds a region image message: a 44-byte header with 16-bit format, width and height,
 * ten frame-information bytes, a 32-bit frame counter and six floats forming an affine transform,
 * followed by pixel bytes. Initialize keeps the raw pixel bytes in ImageData and also decodes them
 * into Image. It reads raw rows, or for format NONE an encoded image stream, then resizes by the
 * transform's scale factors through a 32-bit ARGB intermediate reduced back to 8-bit gray.
 * GenerateData goes the other way, writing one byte per pixel of Image with an identity transform.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxImageDataRegionMessage : VsxMessageBase, Types.IVsxImage, Types.IVsxData
    {
        /// <summary>
        /// Offsets from HeaderOffset: format at 0, width at 2 and height at 4 (two bytes each), ten
        /// frame-information bytes at 6–15, the 4-byte counter at 16, and six 4-byte floats at
        /// 20–43, so pixels start at 44.
        /// </summary>
        static class ImageHeader
        {
            public static int FormatPos = 0;
            public static int WidthPos = 2;
            public static int HeightPos = 4;
            public static int FrameInformationPos = 6;
            public static int FrameCounterPos = 16;
            public static int TransformationPos = 20;

            public static Int32 HeaderLength = 44;
        }

        private Int32 _width;
        private Int32 _height;

        public Single[] ImageDataFloats { get; } = Array.Empty<float>();
        public Byte[] FrameInformation { get; set; } = new Byte[10];

        public Byte[] ImageData { get; set; } = new byte[0];

        public VsxImageDataRegionMessage(ushort id, bool hasHeader = true)
            : base(id, hasHeader)
        {
        }

        /// <summary>
        /// Only a pure scaling transform is accepted: any nonzero off-diagonal or offset term
        /// throws after TransformationMatrix has already been set. Everything after the 44-byte
        /// header becomes ImageData, and the bitmap is decoded from the frame at that same offset.
        /// A frame with nothing beyond the header leaves ImageData empty and Image null.
        /// </summary>
        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            Width = BitConverter.ToUInt16(frame, ImageHeader.WidthPos + HeaderOffset);
            Height = BitConverter.ToUInt16(frame, ImageHeader.HeightPos + HeaderOffset);
            FrameCounter = BitConverter.ToUInt32(frame, ImageHeader.FrameCounterPos + HeaderOffset);
            ImageType = (Types.ImageFormat)(BitConverter.ToUInt16(frame, ImageHeader.FormatPos + HeaderOffset));

            // The floats arrive as A11, A12, B1, A21, A22, B2, while the Matrix constructor takes
            // m11, m12, m21, m22, dx, dy, hence the reordering; Elements[0] and Elements[3] later
            // hold A11 and A22.
            var A11 = BitConverter.ToSingle(frame, ImageHeader.TransformationPos + HeaderOffset);
            var A12 = BitConverter.ToSingle(frame, ImageHeader.TransformationPos + HeaderOffset + 4);
            var B1 = BitConverter.ToSingle(frame, ImageHeader.TransformationPos + HeaderOffset + 8);
            var A21 = BitConverter.ToSingle(frame, ImageHeader.TransformationPos + HeaderOffset + 12);
            var A22 = BitConverter.ToSingle(frame, ImageHeader.TransformationPos + HeaderOffset + 16);
            var B2 = BitConverter.ToSingle(frame, ImageHeader.TransformationPos + HeaderOffset + 20);

            TransformationMatrix = new System.Drawing.Drawing2D.Matrix(A11, A12, A21, A22, B1, B2);
            if (A12 != 0 || A21 != 0 || B1 != 0 || B2 != 0)
                throw new Exception("Image transformations other than scaling not yet supported");

            FrameInformation[0] = frame[ImageHeader.FrameInformationPos + HeaderOffset];
            FrameInformation[1] = frame[ImageHeader.FrameInformationPos + HeaderOffset + 1];
            FrameInformation[2] = frame[ImageHeader.FrameInformationPos + HeaderOffset + 2];
            FrameInformation[3] = frame[ImageHeader.FrameInformationPos + HeaderOffset + 3];
            FrameInformation[4] = frame[ImageHeader.FrameInformationPos + HeaderOffset + 4];
            FrameInformation[5] = frame[ImageHeader.FrameInformationPos + HeaderOffset + 5];
            FrameInformation[6] = frame[ImageHeader.FrameInformationPos + HeaderOffset + 6];
            FrameInformation[7] = frame[ImageHeader.FrameInformationPos + HeaderOffset + 7];
            FrameInformation[8] = frame[ImageHeader.FrameInformationPos + HeaderOffset + 8];
            FrameInformation[9] = frame[ImageHeader.FrameInformationPos + HeaderOffset + 9];

            var dataOffset = ImageHeader.HeaderLength + HeaderOffset;
            if (frame.Length > dataOffset)
            {
                ImageData = new Byte[frame.Length - dataOffset];
                Array.Copy(frame, dataOffset, ImageData, 0, frame.Length - dataOffset);
                Image = ScaleImage(CopyDataToImage(frame, dataOffset, (Int32)Width, (Int32)Height, ImageType));
            }
            else
            {
                ImageData = Array.Empty<byte>();
                Image = null;
            }


        }

        /// <returns>Bytes per pixel.</returns>
        private static int GetBytesPerPixel(System.Drawing.Imaging.PixelFormat pixelFormat)
        {
            switch (pixelFormat)
            {
                case PixelFormat.Format8bppIndexed:
                    return 1;

                case PixelFormat.Format16bppArgb1555:
                case PixelFormat.Format16bppGrayScale:
                case PixelFormat.Format16bppRgb555:
                case PixelFormat.Format16bppRgb565:
                    return 2;

                case PixelFormat.Format24bppRgb:
                    return 3;

                case PixelFormat.Format32bppArgb:
                case PixelFormat.Format32bppPArgb:
                case PixelFormat.Format32bppRgb:
                    return 4;

                case PixelFormat.Format64bppArgb:
                case PixelFormat.Format64bppPArgb:
                    return 8;
                default:
                    return 0;
            }
        }
        private static Boolean IsPalettedImage(Bitmap bmp)
        {
            return bmp.Palette != null;
        }

        /// <summary>
        /// NONE and MONO_BIT_MASKED become 8-bit indexed, MONO_BIT_MASKED_16 becomes 32-bit RGB
        /// with four bytes per pixel, and any unlisted value also falls back to 8-bit indexed.
        /// </summary>
        private static PixelFormat GetPixelFromImageFormat(Types.ImageFormat format)
        {
            switch (format)
            {
                case Types.ImageFormat.MONO_8:
                    return PixelFormat.Format8bppIndexed;
                case Types.ImageFormat.MONO_16:
                    return PixelFormat.Format16bppGrayScale;
                case Types.ImageFormat.NONE:
                case Types.ImageFormat.MONO_BIT_MASKED:
                    return PixelFormat.Format8bppIndexed;
                case Types.ImageFormat.MONO_BIT_MASKED_16:
                    return PixelFormat.Format32bppRgb;
                case Types.ImageFormat.COLOR_24_RGB:
                    return PixelFormat.Format24bppRgb;
            }

            return PixelFormat.Format8bppIndexed;
        }

        /// <summary>
        /// Returns the input untouched when both scale factors are exactly 1, or when it is 24-bit
        /// RGB, since the gray conversion only outputs 8-bit images. Otherwise Bitmap(Image, Size)
        /// resamples into a 32-bit ARGB bitmap sized by truncating width × A11 and height × A22,
        /// e.g. 640 × 0.5 gives 320. Argb2Gray then converts that back to 8-bit with the original
        /// palette, while both intermediates are disposed by the using blocks.
        /// </summary>
        private Bitmap ScaleImage(Bitmap unscaledBmp)
        {
            if (TransformationMatrix.Elements[0] == 1.0 && TransformationMatrix.Elements[3] == 1.0)
            {
                return unscaledBmp;
            }

            if (unscaledBmp.PixelFormat == PixelFormat.Format24bppRgb)
                return unscaledBmp;

            using (unscaledBmp)
            using (Bitmap scaledbmp = new Bitmap(unscaledBmp, new Size((Int32)((Single)unscaledBmp.Width * TransformationMatrix.Elements[0]),
                                                                       (Int32)((Single)unscaledBmp.Height * TransformationMatrix.Elements[3]))))
            {
                return Argb2Gray(scaledbmp, unscaledBmp.Palette);
            }
        }

        /// <summary>
        /// Raw formats go through CreateBitmapFromArray. NONE means the bytes are an encoded image
        /// file decoded by GDI+, where width and height are not used, and any other value gives
        /// null.
        /// </summary>
        private static Bitmap CopyDataToImage(Byte[] data, Int32 offset, Int32 width, Int32 height, Types.ImageFormat format)
        {
            switch (format)
            {
                case Types.ImageFormat.MONO_8:
                case Types.ImageFormat.MONO_16:
                case Types.ImageFormat.COLOR_24_RGB:
                case Types.ImageFormat.MONO_BIT_MASKED:
                case Types.ImageFormat.MONO_BIT_MASKED_16:
                    return CreateBitmapFromArray(data, offset, width, height, format);
                case Types.ImageFormat.NONE:
                    return CreateBitmapFromStream(data, offset, width, height);
            }

            return null;
        }
        /// <summary>
        /// The stream wraps the array from offset without copying it. Copying the decoded image
        /// into a new Bitmap yields the 32-bit ARGB layout that Argb2Gray reads.
        /// </summary>
        private static Bitmap CreateBitmapFromStream(byte[] data, int offset, int width, int height)
        {
            using (Stream imgStream = new MemoryStream(data, offset, data.Length - offset, false))
            {
                using (Bitmap unscaledBmp = new Bitmap(imgStream))
                {
                    using (var argbBmp = new Bitmap(unscaledBmp))
                        return Argb2Gray(argbBmp, unscaledBmp.Palette);
                }
            }
        }

        /// <summary>
        /// Assumes four bytes per source pixel whatever the format says and keeps only byte 1 of
        /// each, the green channel in GDI+'s blue-green-red-alpha memory order. That byte goes into
        /// a same-sized 8-bit indexed bitmap using the given palette. Each bitmap's own stride
        /// addresses its rows, so padding on either side is skipped.
        /// </summary>
        unsafe static private Bitmap Argb2Gray(Bitmap bmp, System.Drawing.Imaging.ColorPalette palette)
        {
            int width = bmp.Width;
            int height = bmp.Height;
            int i, j, sourceOffset, sourceStride, destStride;
            System.Drawing.Imaging.PixelFormat pxFormat = bmp.PixelFormat;

            Bitmap imgStreamCvt = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
            imgStreamCvt.Palette = palette;

            var srcData = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, pxFormat);
            var destData = imgStreamCvt.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);

            // initialize source and destination values
            sourceStride = srcData.Stride;
            destStride = destData.Stride;

            byte* src = (byte*)srcData.Scan0.ToPointer();
            byte* dst = (byte*)destData.Scan0.ToPointer();

            for (i = 0; i < height; i++)
            {
                sourceOffset = 0;

                for (j = 0; j < width; j++)
                {
                    // For pixel j of row i the source byte is at i × sourceStride + 4j + 1; e.g.
                    // pixel 2 of row 0 reads byte 9.
                    dst[i * destStride + j] = src[i * sourceStride + sourceOffset + 1];

                    sourceOffset += 4;
                }
            }

            bmp.UnlockBits(srcData);
            imgStreamCvt.UnlockBits(destData);

            return imgStreamCvt;
        }

        /// <summary>
        /// The value named bytesPerPixel is width times the bytes per pixel, the byte count of one
        /// row, e.g. 640 × 2 = 1280 for MONO_16. Null comes back when the whole array is shorter
        /// than one row. When the stride equals that row size one block copy moves all rows;
        /// otherwise each row goes to Scan0 + i × Stride, e.g. MONO_8 width 10 gives stride 12. The
        /// finally block unlocks the bitmap even if a copy runs past the end of data and throws.
        /// </summary>
        private static Bitmap CreateBitmapFromArray(Byte[] data, Int32 offset, Int32 width, Int32 height, Types.ImageFormat format)
        {
            if (format == Types.ImageFormat.NONE)
                return null;
            PixelFormat pixelFormat = GetPixelFromImageFormat(format);
            var bytesPerPixel = width * GetBytesPerPixel(pixelFormat);
            if (data.Length < bytesPerPixel)
                return null;

            Bitmap bmp = new Bitmap(width, height, pixelFormat);
            if (pixelFormat == PixelFormat.Format8bppIndexed)
                SetGrayscalePalette(bmp);
            BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);

            try
            {
                if (Math.Abs(bmpData.Stride) == bytesPerPixel)
                    Marshal.Copy(data, offset, bmpData.Scan0, bmp.Height * bytesPerPixel);
                else
                {
                    // Copy the RGB values one line at a time
                    for (int i = 0; i < bmpData.Height; ++i)
                    {
                        IntPtr ptr = new IntPtr(bmpData.Scan0.ToInt64() + (bmpData.Stride * i));
                        Marshal.Copy(data, offset + (i * bytesPerPixel), ptr, bytesPerPixel);
                    }
                }
            }
            finally
            {
                bmp.UnlockBits(bmpData);
            }

            return bmp;
        }

        /// <summary>
        /// Palette returns a copy, so the 256-step gray ramp only takes effect when assigned back.
        /// </summary>
        private static void SetGrayscalePalette(Bitmap bmp)
        {
            const int ColorCount = 256;
            var palette = bmp.Palette;
            for (int i = 0; i < ColorCount; i++)
            {
                palette.Entries[i] = Color.FromArgb(255, i, i, i);
            }
            bmp.Palette = palette;

        }

        #region IVsxImage
        public Bitmap Image { get; set; }

        /// <summary>
        /// These interface members have getters only and are not assigned in this class, so they
        /// read as zero or the enum's default value.
        /// </summary>
        public int LinePitch { get; }
        public long FrameCounter { get; set; }
        public double CoordinateScale { get; }
        public double CoordinateOffset { get; }
        public double AxisMin { get; }
        public double AxisMax { get; }
        public double InvalidDataValue { get; }
        public System.Drawing.Drawing2D.Matrix TransformationMatrix { get; set; }
        public Types.ImageData2Format Format { get; }

        /// <summary>
        /// The interface exposes int sizes, backed by the UInt32 Width and Height below.
        /// </summary>
        int Types.IVsxImage.Width
        {
            get { return (int)Width; }
        }
        int Types.IVsxImage.Height
        {
            get { return (int)Height; }
        }
        public Types.ImageFormat ImageType { get; set; }
        public UInt32 Width { get; set; }
        public UInt32 Height { get; set; }
        #endregion
        #region Message Generation
        /// <summary>
        /// Image must be set. Pixels are stored row-major at 44 + x + y × width, one byte each,
        /// taken from the red channel of GetPixel. The header always declares MONO_8 and a
        /// transform with A11 = A22 = 1 (bytes 20 and 36) and all other terms zero, so Initialize
        /// accepts it on the receiving side. Frame-information bytes stay zero, and width and
        /// height are written as 16-bit values.
        /// </summary>
        public override void GenerateData(out Byte[] data, out ushort typeCode)
        {
            typeCode = (ushort)VsxMessageType.IMAGE_DATA_REGION;

            var dataOffset = ImageHeader.HeaderLength;
            var bmp = Image;
            data = new Byte[ImageHeader.HeaderLength + bmp.Width * bmp.Height];
            for (int i = 0; i < bmp.Width; i++)
            {
                for (int j = 0; j < bmp.Height; j++)
                {
                    data[i + j * bmp.Width + dataOffset] = bmp.GetPixel(i, j).R;
                }
            }

            Array.Copy(BitConverter.GetBytes((Int16)bmp.Width), 0, data, ImageHeader.WidthPos, 2);
            Array.Copy(BitConverter.GetBytes((Int16)bmp.Height), 0, data, ImageHeader.HeightPos, 2);
            Array.Copy(BitConverter.GetBytes((UInt32)FrameCounter), 0, data, ImageHeader.FrameCounterPos, 4);
            Array.Copy(BitConverter.GetBytes((UInt16)Types.ImageFormat.MONO_8), 0, data, ImageHeader.FormatPos, 2);
            Array.Copy(BitConverter.GetBytes(1f), 0, data, ImageHeader.TransformationPos, 4);
            Array.Copy(BitConverter.GetBytes(1f), 0, data, ImageHeader.TransformationPos + 16, 4);
        }
        #endregion

        /// <summary>
        /// Only ImageData is released; Image stays set.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            ImageData = null;
        }

        /// <summary>
        /// The clone shares this message's Image and TransformationMatrix objects, while
        /// FrameInformation and ImageData are copied into new arrays of the same length.
        /// </summary>
        public override object Clone()
        {
            _cloneMessage = new VsxImageDataRegionMessage(Status, HeaderOffset > 0)
            {
                Image = this.Image,
                FrameCounter = FrameCounter,
                TransformationMatrix = this.TransformationMatrix,
                Width = this.Width,
                Height = this.Height
            };
            (_cloneMessage as VsxImageDataRegionMessage).FrameInformation = new byte[FrameInformation.Length];
            Array.Copy(FrameInformation, (_cloneMessage as VsxImageDataRegionMessage).FrameInformation, (_cloneMessage as VsxImageDataRegionMessage).FrameInformation.Length);
            (_cloneMessage as VsxImageDataRegionMessage).ImageData = new byte[ImageData.Length];
            Array.Copy(ImageData, (_cloneMessage as VsxImageDataRegionMessage).ImageData, (_cloneMessage as VsxImageDataRegionMessage).ImageData.Length);
            CloneHeader();
            return _cloneMessage;
        }
        #region IVsxData member
        [JsonIgnore]
        public override VsxMessageType MessageType
        {
            get { return VsxMessageType.IMAGE_DATA_REGION; }
        }

        [JsonIgnore]
        public override string MessageName
        {
            get { return "ImageDataRegion"; }
        }
        [JsonIgnore]
        public Types.VsxType VsxDataType
        {
            get { return Types.VsxType.Image; }
        }
        #endregion
    }
}
