/*
 * Decodes and encodes image frames. Initialize reads an eight-byte image header that sits after
 * the transport header, and takes the status from the transport header. It then copies the pixel
 * bytes into ImageRawData and builds a Bitmap through CopyDataToImage, whose pixel format follows
 * the decoded ImageFormat. GenerateData goes the other way: it writes the same eight-byte header
 * at offset zero, with no transport header, followed by one byte per pixel. An instance is either
 * built from a Bitmap for sending, or created empty and filled by Initialize.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Runtime.InteropServices;
using LORVINOR.Foundation.Communication.Vsx.Transport;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    public class LrImageMessage : IMessage
    {
        /// <summary>
        /// Values match the 16-bit format field of the image header; Bayer8bit is decoded into an
        /// 8-bit indexed bitmap, just like SW8bit.
        /// </summary>
        public enum ImageFormat
        {
            SW8bit = 1,
            SW16bit = 2,
            SW32bit = 3,
            Bayer8bit = 4,
        };

        private Bitmap _image;
        private ushort _frameCounter;
        private ushort _status;
        private uint _width;
        private uint _height;
        private ImageFormat _format = ImageFormat.SW8bit;
        /// <summary>
        /// Starts as an empty array rather than null, so ImageRawData stays empty when a frame
        /// carries no pixel bytes.
        /// </summary>
        private Byte[] _imageRawData = new byte[0];

        /// <summary>
        /// Byte offsets of the 16-bit header fields, measured from the start of the image header;
        /// pixel bytes begin at HeaderLength, which is 8.
        /// </summary>
        private static class ImageHeader
        {
            public const int FormatPos = 0;
            public const int WidthPos = 2;
            public const int HeightPos = 4;
            public const int FrameCounterPos = 6;
            public const int HeaderLength = 8;
            // Data is after header
        }

        public LrImageMessage(Bitmap image)
        {
            _image = image;
        }

        public LrImageMessage()
        {
        }

        public void Initialize(byte[] frame)
        {
            // Every header offset is shifted by the transport header length, because the frame
            // passed in still holds the transport header.
            _format = (ImageFormat)BitConverter.ToUInt16(frame, LrImageMessage.ImageHeader.FormatPos + LrTransport.HeaderPosition.HeaderLength);
            _width = BitConverter.ToUInt16(frame, LrImageMessage.ImageHeader.WidthPos + LrTransport.HeaderPosition.HeaderLength);
            _height = BitConverter.ToUInt16(frame, LrImageMessage.ImageHeader.HeightPos + LrTransport.HeaderPosition.HeaderLength);
            _frameCounter = BitConverter.ToUInt16(frame, LrImageMessage.ImageHeader.FrameCounterPos + LrTransport.HeaderPosition.HeaderLength);
            // Status comes from the transport header itself, not from the image header.
            _status = BitConverter.ToUInt16(frame, LrTransport.HeaderPosition.Status);

            int offset = ImageHeader.HeaderLength + LrTransport.HeaderPosition.HeaderLength;
            // A frame that ends at or before the end of the image header leaves _imageRawData
            // empty.
            if (frame.Length > offset)
            {
                _imageRawData = new byte[frame.Length - offset];
                Array.Copy(frame, offset, _imageRawData, 0, frame.Length - offset);
            }
            // CopyDataToImage reads width*height*bytesPerPixel bytes from the frame, so _format
            // must already be set above before this call.
            _image = CopyDataToImage(frame, ImageHeader.HeaderLength + LrTransport.HeaderPosition.HeaderLength, (int)_width, (int)_height);
        }

        /// <summary>
        /// Builds a width x height Bitmap from data starting at offset; the pixel format comes from
        /// _format, and any unlisted value falls to the 8-bit indexed default.
        /// </summary>
        private Bitmap CopyDataToImage(Byte[] data, int offset, int width, int height)
        {
            PixelFormat pf = PixelFormat.Format8bppIndexed; //DEFAULT
            Bitmap bmp = null;
            switch (_format)
            {
                case LrImageMessage.ImageFormat.SW8bit:
                    pf = PixelFormat.Format8bppIndexed;
                    bmp = new Bitmap(width, height, pf);

                    break;
                case LrImageMessage.ImageFormat.SW16bit:
                    pf = PixelFormat.Format16bppGrayScale;
                    bmp = new Bitmap(width, height, pf);
                    break;
                case LrImageMessage.ImageFormat.SW32bit:
                    pf = PixelFormat.Format32bppRgb;
                    bmp = new Bitmap(width, height, pf);
                    break;
                case LrImageMessage.ImageFormat.Bayer8bit:
                    pf = PixelFormat.Format8bppIndexed;
                    bmp = new Bitmap(width, height, pf);
                    break;
                default:
                    bmp = new Bitmap(width, height, pf);
                    break;
            }


            const int p = 256; // Palette is 256 colours

            // Get a copy of the palette
            ColorPalette tempPalette = bmp.Palette;
            var pal = tempPalette.Entries;
            // Writes a grey ramp in which entry i is (i,i,i); bounding by pal.Length keeps the
            // loop within palettes that hold fewer entries than 256.
            for (int i = 0; i < p && i < pal.Length; i++)
            {
                pal[i] = Color.FromArgb(
                    255, i, i, i);
            }

            // Place our greyscale back into the bitmap
            bmp.Palette = tempPalette;

            // What this code hints at is that the current bitmap is being
            // stored in a format called PixelFormat.Format8bppIndexed

            // What this means is that the 8 bits actually refer to the 
            // palette entry which stores the actual colour.

            // Lock the bitmap bits for writing
            BitmapData bmd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                ImageLockMode.WriteOnly, bmp.PixelFormat);

            // Copy the raw bytes row by row, honouring the stride
            int rowBytes = width * (System.Drawing.Image.GetPixelFormatSize(bmp.PixelFormat) / 8);
            // Example: at width 642 in 8-bit, rowBytes is 642 while the locked Stride is padded to
            // 644, so rows are copied one by one to Scan0 + y*Stride instead of as one block; a
            // 32-bit image of the same width copies 2568 bytes per row.
            for (int y = 0; y < height; y++)
            {
                // Source rows are packed back to back with no padding, so row y starts at offset +
                // y*rowBytes in the frame.
                Marshal.Copy(data, offset + y * rowBytes, new IntPtr(bmd.Scan0.ToInt64() + (long)y * bmd.Stride), rowBytes);
            }

            // Ask the memory block to be put back
            bmp.UnlockBits(bmd);

            return bmp;
        }

        /// <summary>
        /// Either the Bitmap given to the constructor or the one built by Initialize; null on an
        /// instance created empty until Initialize runs.
        /// </summary>
        public Bitmap Image
        {
            get
            {
                return _image;
            }
        }
        public ushort FrameCounter
        {
            get
            {
                return _frameCounter;
            }
        }
        public ushort Status
        {
            get
            {
                return _status;
            }
        }

        public uint Width
        {
            get
            {
                return _width;
            }
        }

        public uint Height
        {
            get
            {
                return _height;
            }
        }

        /// <summary>
        /// Pixel bytes after the image header, exactly as received and without the stride padding
        /// of the Bitmap.
        /// </summary>
        public byte[] ImageRawData
        {
            get
            {
                return _imageRawData;
            }
        }

        public ImageFormat ImageType
        {
            get
            {
                return _format;
            }
        }

        #region IMessage Members

        /// <summary>
        /// The payload is the 8-byte image header followed by width*height bytes, each being the
        /// red channel from GetPixel; no transport header is added. Example: a 4x2 image yields 8 +
        /// 8 = 16 bytes.
        /// </summary>
        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = (ushort)LrTypeCode.ImageData;
            int offset = ImageHeader.HeaderLength;
            Bitmap image = _image;
            data = new byte[ImageHeader.HeaderLength + (image.Width * image.Height)];

            for (int x = 0; x < image.Width; ++x)
            {
                for (int y = 0; y < image.Height; ++y)
                {
                    // Pixel (x, y) lands at offset + x + y*Width, so rows come out contiguous even
                    // though the loop walks column by column.
                    data[(x + (y * image.Width)) + offset] = image.GetPixel(x, y).R;
                }
            }

            // Pixel formats other than the three listed leave the format field at 0, and an 8-bit
            // indexed image is always tagged SW8bit, never Bayer8bit.
            short imageFormat = 0;
            switch (image.PixelFormat)
            {
                case PixelFormat.Format8bppIndexed:
                    imageFormat = (short)ImageFormat.SW8bit;
                    break;
                case PixelFormat.Format16bppGrayScale:
                    imageFormat = (short)ImageFormat.SW16bit;
                    break;
                case PixelFormat.Format32bppRgb:
                    imageFormat = (short)ImageFormat.SW32bit;
                    break;
            }

            Array.Copy(BitConverter.GetBytes(imageFormat), 0, data, ImageHeader.FormatPos, 2);
            // Only the low 16 bits of each dimension are stored; Initialize reads them back with
            // ToUInt16.
            Array.Copy(BitConverter.GetBytes((short)image.Width), 0, data, ImageHeader.WidthPos, 2);
            Array.Copy(BitConverter.GetBytes((short)image.Height), 0, data, ImageHeader.HeightPos, 2);
            // Sends whatever counter this instance holds, which is 0 for an image built from a
            // Bitmap.
            Array.Copy(BitConverter.GetBytes((short)_frameCounter), 0, data, ImageHeader.FrameCounterPos, 2);
        }

        public void GenerateData(out string data, out char typeCode)
        {
            throw new NotImplementedException();
        }

        public void GenerateData(out string data)
        {
            throw new NotImplementedException();
        }

        public void GenerateData(string data, char typeCode)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
