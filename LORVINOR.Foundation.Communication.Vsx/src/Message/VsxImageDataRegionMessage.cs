/*
 * Reads and writes the image data region message. Its layout is a 44-byte header, then pixel
 * bytes, and an optional 12-byte prefix may come before the header when the message is constructed
 * with hasHeader. The header holds the format, width, height, ten bytes of frame information, the
 * frame counter and six transformation floats. Initialize reads the header and turns the payload
 * into an 8-bit indexed Bitmap, either by decoding an encoded image stream or by copying raw rows,
 * and then resizes it by the two scale factors of the transformation. GenerateData goes the other
 * way: it writes an SW8bit header and one byte per pixel taken from Image. The static helpers
 * share no state, and the instance keeps the parsed header values, the raw payload and the
 * resulting bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    public class VsxImageDataRegionMessage : IVsxImageMessage
    {
	    /// <summary>
	    /// Byte offsets of the header fields, counted from the start of the header, after any
	    /// prefix.
	    /// </summary>
	    private static class ImageHeader
	    {		
		    public static int FormatPos = 0;
		    public static int WidthPos = 2;		
		    public static int HeightPos = 4;
		    public static int FrameInformationPos = 6;
		    public static int FrameCounterPos = 16;
		    public static int TransformationPos = 20;
		    
		    /// <summary>
		    /// Six floats of 4 bytes follow offset 20, so the header is 44 bytes and pixel data
		    /// starts at byte 44, or at byte 56 with the 12-byte prefix.
		    /// </summary>
		    public static int HeaderLength = TransformationPos + 3 * 2 * sizeof(float);
	    }

        /// <summary>
        /// 12 when the frame has a prefix before the header, else 0; Initialize adds it to each
        /// header offset except the one for Status.
        /// </summary>
        private int headerOffset;

        /// <summary>
        /// Ten raw bytes copied from header offsets 6 to 15. Initialize writes indices 0 to 9, so a
        /// replacement array must have at least ten elements.
        /// </summary>
        public byte[] FrameInformation { get; set; } = new byte[10];
        public byte[] ImageData { get; set; } = new byte[0];

        public VsxImageDataRegionMessage(bool hasHeader)
        {
            headerOffset = hasHeader ? 12 : 0;
        }
        /// <summary>
        /// Used to build an outgoing message: only Image is set, headerOffset stays 0 and
        /// TransformationMatrix stays null, which is all GenerateData reads.
        /// </summary>
        public VsxImageDataRegionMessage(Bitmap image)
        {
            Image = image;
        }

        public void Initialize(Byte[] frame)
        {
            // Width and Height are 16 bit in the frame, although the properties are UInt32.
            Width = BitConverter.ToUInt16(frame, ImageHeader.WidthPos + headerOffset);
            Height = BitConverter.ToUInt16(frame, ImageHeader.HeightPos + headerOffset);
            FrameCounter = BitConverter.ToUInt32(frame, ImageHeader.FrameCounterPos + headerOffset);
            // Status is read at absolute byte 6, not shifted by headerOffset, so with a prefix it
            // comes from inside the 12 prefix bytes. Without a prefix it is forced to 0, because
            // byte 6 is then frame information.
            Status = BitConverter.ToUInt16(frame, 6); 
            if(headerOffset == 0)
                Status = 0;
            ImageType = (VsxImageMessage.ImageFormat)BitConverter.ToUInt16(frame, ImageHeader.FormatPos + headerOffset);

            // The six floats sit at header offsets 20, 24, 28, 32, 36 and 40.
            float a00 = BitConverter.ToSingle(frame, ImageHeader.TransformationPos + headerOffset);
            float a01 = BitConverter.ToSingle(frame, ImageHeader.TransformationPos + headerOffset + 4);
            float a10 = BitConverter.ToSingle(frame, ImageHeader.TransformationPos + headerOffset + 8);
            float a11 = BitConverter.ToSingle(frame, ImageHeader.TransformationPos + headerOffset + 12);
            float a20 = BitConverter.ToSingle(frame, ImageHeader.TransformationPos + headerOffset + 16);
            float a21 = BitConverter.ToSingle(frame, ImageHeader.TransformationPos + headerOffset + 20);
            
            // Matrix takes (m11, m12, m21, m22, dx, dy), so Elements[0] holds a00 as the x scale
            // and Elements[3] holds a20 as the y scale. ScaleImage depends on these two positions.
            TransformationMatrix = new Matrix(a00, a01, a11, a20, a10, a21);
            // Only a00 and a20 may be nonzero. The throw comes after the header properties and
            // TransformationMatrix are assigned, but before FrameInformation, ImageData and Image
            // change.
            if (a01 != 0 || a11 != 0 || a10 != 0 || a21 != 0)
            {
                throw new Exception("Image transformations other than scaling not yet supported");
            }

            FrameInformation[0] = frame[ImageHeader.FrameInformationPos + headerOffset];
            FrameInformation[1] = frame[ImageHeader.FrameInformationPos + headerOffset + 1];
            FrameInformation[2] = frame[ImageHeader.FrameInformationPos + headerOffset + 2];
            FrameInformation[3] = frame[ImageHeader.FrameInformationPos + headerOffset + 3];
            FrameInformation[4] = frame[ImageHeader.FrameInformationPos + headerOffset + 4];
            FrameInformation[5] = frame[ImageHeader.FrameInformationPos + headerOffset + 5];
            FrameInformation[6] = frame[ImageHeader.FrameInformationPos + headerOffset + 6];
            FrameInformation[7] = frame[ImageHeader.FrameInformationPos + headerOffset + 7];
            FrameInformation[8] = frame[ImageHeader.FrameInformationPos + headerOffset + 8];
            FrameInformation[9] = frame[ImageHeader.FrameInformationPos + headerOffset + 9];

            // Example: with a prefix the pixel payload starts at 12 + 44 = 56.
            int imagedataoffset = ImageHeader.HeaderLength + headerOffset;
            if (frame.Length > imagedataoffset)
            {
                // ImageData keeps a copy of all bytes after the header, while the bitmap is built
                // straight from frame at the same offset.
                ImageData = new Byte[frame.Length - imagedataoffset];
                Array.Copy(frame, imagedataoffset, ImageData, 0, frame.Length - imagedataoffset);

                Image = ScaleImage(CopyDataToImage(frame, imagedataoffset, (int)Width, (int)Height, ImageType));
            }
            else
            {
                // A frame that holds only the header leaves an empty payload and no Image.
                ImageData = new Byte[0];
                Image = null;
            }
        }

        /// <summary>
        /// Returns 0 for any format not listed, which makes the row size in CreateBitmapFromArray
        /// 0.
        /// </summary>
        private static int GetBytesPerPixel(PixelFormat pixelFormat)
        {
            switch (pixelFormat)
            {
                case PixelFormat.Format8bppIndexed:         return 1;

                case PixelFormat.Format16bppGrayScale:
                case PixelFormat.Format16bppRgb555:
                case PixelFormat.Format16bppRgb565:
                case PixelFormat.Format16bppArgb1555:       return 2;

                case PixelFormat.Format24bppRgb:            return 3;

                case PixelFormat.Format32bppRgb:
                case PixelFormat.Format32bppArgb:           
                case PixelFormat.Format32bppPArgb:          return 4;

                case PixelFormat.Format64bppArgb:           
                case PixelFormat.Format64bppPArgb:          return 8;
            }
            return 0;
        }

        private static bool IsPalettedImage(Bitmap bmp)
        {
            return bmp.Palette != null;
        }

        /// <summary>
        /// Unknown formats fall back to 8-bit indexed, like Bayer8bit, whose raw values are kept
        /// without demosaicing.
        /// </summary>
        private static PixelFormat GetPixelFromImageFormat(VsxImageMessage.ImageFormat format)
        {
            switch (format)
            {
                case VsxImageMessage.ImageFormat.SW8bit: case VsxImageMessage.ImageFormat.Bayer8bit:    return PixelFormat.Format8bppIndexed;
                case VsxImageMessage.ImageFormat.SW16bit:      return PixelFormat.Format16bppGrayScale;
                case VsxImageMessage.ImageFormat.RGB24bit:     return PixelFormat.Format24bppRgb;
                case VsxImageMessage.ImageFormat.SW32bit:      return PixelFormat.Format32bppRgb;
                default:                       return PixelFormat.Format8bppIndexed;
            }
        }

        /// <summary>
        /// Returns the input as it is when both scale factors are exactly 1. Otherwise it disposes
        /// the input, resizes it to width and height times the scales, truncated (640 at 0.5 gives
        /// 320), and converts the result back to 8-bit indexed with the input's palette, which is
        /// read before disposal.
        /// </summary>
        private Bitmap ScaleImage(Bitmap unscaledBmp)
        {
            if(TransformationMatrix.Elements[0] == 1 && TransformationMatrix.Elements[3] == 1)
            {
                return unscaledBmp;
            }

            using (unscaledBmp)
            using (Bitmap bm = new Bitmap(unscaledBmp, new Size(
                ((int)(unscaledBmp.Width * TransformationMatrix.Elements[0])),
                ((int)(unscaledBmp.Height * TransformationMatrix.Elements[3])))))
            {
                return Argb2Gray(bm, unscaledBmp.Palette);
            }
        }

        /// <summary>
        /// StandardFormat payloads are decoded as an encoded image file, the listed raw formats are
        /// copied row by row, and any other value gives null.
        /// </summary>
        private static Bitmap CopyDataToImage(Byte[] data, int offset, int width, int height, VsxImageMessage.ImageFormat format)
        {
            switch(format)
            {
                case VsxImageMessage.ImageFormat.StandardFormat:
                    return CreateBitmapFromStream(data, offset, width, height);

                case VsxImageMessage.ImageFormat.SW8bit:
                case VsxImageMessage.ImageFormat.SW16bit:
                case VsxImageMessage.ImageFormat.RGB24bit:
                case VsxImageMessage.ImageFormat.SW32bit:
                case VsxImageMessage.ImageFormat.Bayer8bit:
                    return CreateBitmapFromArray(data, offset, width, height, format);
                    
            }

            return null;
        }

        /// <summary>
        /// The size comes from the decoded stream, not from width and height. The read-only stream
        /// covers the bytes from offset to the end, and the decoded image is copied into a new
        /// Bitmap before conversion; all three are disposed once the 8-bit result exists.
        /// </summary>
        private static Bitmap CreateBitmapFromStream(Byte[] data, int offset, int width, int height)
        {
            using (Stream ms = new MemoryStream(data, offset, data.Length - offset, false))
            {
                using (Bitmap jpg = new Bitmap(ms))
                {
                    using (Bitmap clone = new Bitmap(jpg))
                        return Argb2Gray(clone, jpg.Palette);
                }   
            }
        }

        /// <summary>
        /// Locks the source as 32bppArgb, where each pixel is stored as B, G, R, A bytes, and takes
        /// byte 1, the green channel, as the 8-bit index. The indices are shown through the given
        /// palette, so the output looks gray only if that palette is a gray ramp.
        /// </summary>
        private static Bitmap Argb2Gray(Bitmap bmp, ColorPalette palette)
        {
            int XPixel = bmp.Width;
            int YPixel = bmp.Height;

            PixelFormat origPixelFormat = PixelFormat.Format32bppArgb;
            Bitmap resBmp = new Bitmap(XPixel, YPixel, PixelFormat.Format8bppIndexed);
            resBmp.Palette = palette;

            BitmapData origBmpData = bmp.LockBits(new Rectangle(0, 0, XPixel, YPixel), ImageLockMode.ReadOnly, origPixelFormat);
            BitmapData resBmpData = resBmp.LockBits(new Rectangle(0, 0, XPixel, YPixel), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);

            // Rows can be padded beyond width times bytes per pixel, so each bitmap's row start
            // uses its own stride.
            int origStripeWidth = origBmpData.Stride;
            int resStripeWidth = resBmpData.Stride;

            unsafe
            {
                byte* scanOrig = (byte*)(origBmpData.Scan0.ToPointer());
                byte* scanRes = (byte*)(resBmpData.Scan0.ToPointer());

                for (int Y = 0; Y < YPixel; Y++)
                {
                    int index = 0, j = 0;
                    for (int X = 0; X < XPixel; X++)
                    {
                        // j moves 4 bytes per source pixel, so pixel X = 3 in row Y reads source
                        // byte Y * origStride + 12 + 1.
                        scanRes[Y * resStripeWidth + X] = scanOrig[Y * origStripeWidth + j + 1];
		                j +=4;
                    }
                }
            }

            bmp.UnlockBits(origBmpData);
            resBmp.UnlockBits(resBmpData);

            return resBmp;
        }

        /// <summary>
        /// Source rows are tightly packed: row i starts at offset + i * width * bytesPerPixel.
        /// </summary>
        private static Bitmap CreateBitmapFromArray(Byte[] data, int offset, int width, int height, VsxImageMessage.ImageFormat format)
        {
            if (format == VsxImageMessage.ImageFormat.StandardFormat)
                return null;

            PixelFormat pixelFormat = GetPixelFromImageFormat(format);
            // Bytes in one unpadded row; width 642 at 8 bit gives 642.
            int minDataSize = width * GetBytesPerPixel(pixelFormat);
            if (data.Length < minDataSize)
                return null;

            Bitmap bmp = new Bitmap(width, height, pixelFormat);
            if (pixelFormat == PixelFormat.Format8bppIndexed)
                SetGrayscalePalette(bmp);

            BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);
            try
            {
                // GDI+ pads strides to multiples of 4 and gives negative strides for bottom-up
                // bitmaps, hence Math.Abs. Width 640 at 8 bit matches a stride of 640 and is
                // copied in one block, while width 642 gets a stride of 644 and is copied row by
                // row.
                if (Math.Abs(bmpData.Stride) == minDataSize)
                {
                    Marshal.Copy(data, offset, bmpData.Scan0, bmpData.Height * minDataSize);
                }
                else
                {
                    for (int i = 0; i < bmpData.Height; i++)
                    {
                        IntPtr startPos = new IntPtr(bmpData.Scan0.ToInt64() + i * bmpData.Stride);
                        Marshal.Copy(data, offset + i * minDataSize, startPos, minDataSize);
                    }
                }
            }

            finally
            {
                // Unlocks even when a copy throws, for example when data is shorter than the rows
                // requested.
                bmp.UnlockBits(bmpData);
            }
            return bmp;
        }

        /// <summary>
        /// Maps index i to opaque gray (i, i, i). The Palette getter returns a copy, so the edited
        /// palette must be assigned back.
        /// </summary>
        private static void SetGrayscalePalette(Bitmap bmp)
        {
            int colors = 256;
            ColorPalette cp = bmp.Palette;
            for (int i = 0; i < colors; i++)
            {
                cp.Entries[i] = Color.FromArgb(255, i, i, i);
            }
            bmp.Palette = cp;
        }

        public Bitmap Image { get; set; }
        public long FrameCounter { get; set; }
        public UInt16 Status { get; set; }
        public Matrix TransformationMatrix { get; set; }
        public VsxImageMessage.ImageFormat ImageType { get; set; }
        public UInt32 Width { get; set; }
        public UInt32 Height { get; set; }

        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = (ushort) VsxMessageType.IMAGE_DATA_REGION;

	        int dataOffset = ImageHeader.HeaderLength;	
	        Bitmap temp = Image;		
	        // One byte per pixel with no row padding, after a header with no prefix. Image must be
	        // set.
	        data = new byte[ImageHeader.HeaderLength + temp.Width*temp.Height];

	        for (int x = 0; x < temp.Width; x++)
            {
                for (int y = 0; y < temp.Height; y++)
                {
                    // Stores the red component of each pixel in row-major order at x + y * width;
                    // for a gray image this is the gray value.
                    data[x + y * temp.Width + dataOffset] = temp.GetPixel(x, y).R;
                }
            }

            //for the others
            Array.Copy(BitConverter.GetBytes((Int16)temp.Width), 0, data,ImageHeader.WidthPos, 2);
            // The Int16 casts keep the low 16 bits, so sizes up to 65535 read back correctly as
            // UInt16 in Initialize.
            Array.Copy(BitConverter.GetBytes((Int16)temp.Height), 0, data, ImageHeader.HeightPos, 2);
            
            // FrameCounter is cut to its low 32 bits.
            Array.Copy(BitConverter.GetBytes((UInt32)this.FrameCounter), 0, data,ImageHeader.FrameCounterPos, 4);
            // The format is always SW8bit, matching the one-byte-per-pixel body.
            Array.Copy(BitConverter.GetBytes((UInt16)VsxImageMessage.ImageFormat.SW8bit), 0, data, ImageHeader.FormatPos, 2);
            // Identity scaling: 1 at transformation offsets 0 and 16, read back as a00 and a20.
            // The other four floats and the frame information bytes stay zero.
            Array.Copy(BitConverter.GetBytes(1f), 0, data, ImageHeader.TransformationPos, 4);
            Array.Copy(BitConverter.GetBytes(1f), 0, data, ImageHeader.TransformationPos + 16, 4);
        }

        public void GenerateData(out string data, out char typeCode) {
            throw new NotSupportedException();
        }

        public void GenerateData(out string data)
        {
            throw new NotSupportedException();
        }

        public void GenerateData(string data, char typeCode)
        {            
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only the payload reference is dropped; Image and the header properties keep their
        /// values.
        /// </summary>
        public void Dispose()
        {
            ImageData = null;
        }

        /// <summary>
        /// Image and TransformationMatrix are shared by reference with the original, while
        /// FrameInformation and ImageData are copied into new arrays. The clone has no prefix
        /// offset.
        /// </summary>
        public object Clone()
        {
            VsxImageDataRegionMessage clone = new VsxImageDataRegionMessage(false)
            {
                Image = Image,
                FrameCounter = FrameCounter,
                Status = Status,
                TransformationMatrix = TransformationMatrix,
                Width = Width,
                Height = Height
            };

            clone.FrameInformation = new Byte[FrameInformation.Length];
            Array.Copy(FrameInformation,clone.FrameInformation, clone.FrameInformation.Length);

            clone.ImageData = new Byte[ImageData.Length];
            Array.Copy(ImageData,clone.ImageData, clone.ImageData.Length);
            return clone;
        }
        
        /// <summary>
        /// The same type code that GenerateData writes.
        /// </summary>
        [JsonIgnore]
        public VsxMessageType MessageType { get { return VsxMessageType.IMAGE_DATA_REGION; } }
        [JsonIgnore]
        public string MessageName { get { return "ImageDataRegion"; } }
    }
}
