/*
 * Parses a received byte frame into a grayscale bitmap and header values, and can turn a bitmap
 * back into a frame. Initialize reads each header field at its ImageHeader position plus 12,
 * because the header follows a 12-byte message prefix, and takes the status from byte 6 of that
 * prefix. It keeps the pixel bytes that follow the header and passes them to CopyDataToImage,
 * which builds an 8-bit indexed bitmap. GenerateData goes the other way: it writes a 44-byte
 * header and the pixel bytes with no 12-byte prefix, so an image must first come from the Bitmap
 * constructor or from Initialize.
 */
namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Drawing.Drawing2D;
    using System.Runtime.InteropServices;
    using System.Text;

    public class LrImageDataRegionMessage : IMessage
    {
        public LrImageDataRegionMessage()
        {
        }

        /// <summary>
        /// The bitmap is stored as given and becomes the source that GenerateData serializes; the
        /// header fields keep their defaults.
        /// </summary>
        public LrImageDataRegionMessage(Bitmap image)
        {
            this._image = image;
        }

        /// <summary>
        /// Expects the whole frame: 12 prefix bytes, the 44-byte image header, then width times
        /// height pixel bytes, one byte per pixel in row order.
        /// </summary>
        public void Initialize(byte[] frame)
        {
            // For example, width is read from bytes 14 and 15 and height from bytes 16 and 17,
            // little-endian on typical platforms.
            this._width = BitConverter.ToUInt16(frame, ImageHeader.WidthPos + 12);
            this._height = BitConverter.ToUInt16(frame, ImageHeader.HeightPos + 12);
            this._frameCounter = BitConverter.ToUInt32(frame, ImageHeader.FrameCounterPos + 12);

            // fill in data fields
            this._status =  BitConverter.ToUInt16(frame , 6);

            //transformation matrix
            float dx = BitConverter.ToSingle(frame, ImageHeader.TransformationPos + 12);   
            // The six transformation floats sit in consecutive 4-byte slots starting at frame byte
            // 32.
            float dy = BitConverter.ToSingle(frame, ImageHeader.TransformationPos + 12 + 4);
            float rx = BitConverter.ToSingle(frame, ImageHeader.TransformationPos + 12 + 8);
            float ry = BitConverter.ToSingle(frame, ImageHeader.TransformationPos + 12 + 12);  
            float pitch = BitConverter.ToSingle(frame, ImageHeader.TransformationPos + 12 + 16); 
            float yaw = BitConverter.ToSingle(frame, ImageHeader.TransformationPos + 12 + 20);
            // The Matrix constructor takes its elements in the order m11, m12, m21, m22, dx, dy,
            // so the values are placed in exactly the order listed here.
            this._matrix = new Matrix(dx, dy, ry, pitch, rx, yaw);

            // frame information
            _frameInformation[0] = frame[ImageHeader.FrameInformationPos + 12];
            // The ten frame-information bytes are copied unchanged from frame bytes 18 to 27.
            _frameInformation[1] = frame[ImageHeader.FrameInformationPos + 12 + 1];
            _frameInformation[2] = frame[ImageHeader.FrameInformationPos + 12 + 2];
            _frameInformation[3] = frame[ImageHeader.FrameInformationPos + 12 + 3];
            _frameInformation[4] = frame[ImageHeader.FrameInformationPos + 12 + 4];
            _frameInformation[5] = frame[ImageHeader.FrameInformationPos + 12 + 5];
            _frameInformation[6] = frame[ImageHeader.FrameInformationPos + 12 + 6];
            _frameInformation[7] = frame[ImageHeader.FrameInformationPos + 12 + 7];
            _frameInformation[8] = frame[ImageHeader.FrameInformationPos + 12 + 8];
            _frameInformation[9] = frame[ImageHeader.FrameInformationPos + 12 + 9];

            int imageHeaderLength = ImageHeader.HeaderLength + 12; // 12 bytes is the message length excluding the image header.
            // If the frame holds only the header, ImageRawData keeps its previous value, and
            // CopyDataToImage still checks the pixel count against the frame.
            if (frame.Length > imageHeaderLength)
            {
                // copy image raw data
                this._imageRawData = new byte[frame.Length - imageHeaderLength];
                Array.Copy(frame, imageHeaderLength, this._imageRawData, 0, frame.Length - imageHeaderLength);
            }

            // Initialize image from raw data
            this._image = CopyDataToImage(frame, imageHeaderLength, (int) this._width, (int) this._height);

        }
 
        /// <summary>
        /// The offset must lie within data, and data must hold at least width times height bytes
        /// after it; otherwise an ArgumentException is thrown before any bitmap is made.
        /// </summary>
        private Bitmap CopyDataToImage(byte[] data, int offset, int width, int height)
        {
            // The product is taken as a long so that a large width and height cannot overflow int
            // and slip past the check.
            if (offset < 0 || offset > data.Length || (long)width * height > data.Length - offset)
            {
                throw new ArgumentException("Image size exceeds the data contained in the message.", "data");
            }

            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format8bppIndexed);

            const int ColorCount = 256;

            ColorPalette cp = bmp.Palette;
            for (int i = 0; i < ColorCount; ++i)
            {
                // Palette entry i is opaque gray (i, i, i), so each pixel byte is shown as a gray
                // level equal to its value.
                cp.Entries[i] = Color.FromArgb(255, i, i, i);
            }
            bmp.Palette = cp;

            // Lock the bitmap's bits.  
            Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            // The bitmap rows are padded to Stride bytes, a multiple of 4. With width 641 the
            // stride is 644, so rows cannot be copied as one block.
            BitmapData bmpData = bmp.LockBits(rect, ImageLockMode.WriteOnly, bmp.PixelFormat);

            // Get the address of the first line.
            IntPtr ptr = bmpData.Scan0;

            // Copy the RGB values from the image raw data into the bitmap, one row at a time to honour the stride
            for (int row = 0; row < height; row++)
            {
                // Row r is copied from data[offset + r*width] to Scan0 + r*Stride. For a 640x480
                // image at offset 56, row 1 starts at byte 696.
                Marshal.Copy(data, offset + row * width, new IntPtr(ptr.ToInt64() + (long)row * bmpData.Stride), width);
            }

            // Unlock the bits.
            bmp.UnlockBits(bmpData);

            return bmp;
        }


        private static class ImageHeader
        {
            public static int FormatPos = 0;
            public static int WidthPos = 2;
            public static int HeightPos = 4;
            public static int FrameInformationPos = 6;
            public static int FrameCounterPos = 16;
            public static int TransformationPos = 20;
            /// <summary>
            /// The header is 44 bytes, so the transformation fields end exactly at its end: 20 plus
            /// six 4-byte floats.
            /// </summary>
            public static int HeaderLength = 44;
        }

        #region Member variables
        private Bitmap _image;
        private uint _frameCounter;
        private uint _width;
        private uint _height;
        private ushort _status;
        private System.Drawing.Drawing2D.Matrix _matrix = new Matrix();
        private byte[] _frameInformation = new byte[10];
        private byte[] _imageRawData = new byte[0];
        #endregion


        #region Properties
        public Bitmap Image
        {
            get { return this._image; }
        }

        public uint FrameCounter
        {
            get { return this._frameCounter; }
        }

        public ushort Status
        {
            get { return this._status; }
        }

        public Matrix TransformationMatrix
        {
            get { return this._matrix; }
        }

        /// <remarks>element 0 -  LineFrequencyLowDigits (or LineFrequency)
        /// Element 1 - LineFrequencyHighDigits (or LineFrequency)
        /// Element 2 - ExposureTimeLowDigits (or ExposureTime)
        /// Element 3 - ExposureTimeHighDigits (or ExposureTime)
        /// Element 4 - LaserPowerLowDigits (or LaserPower)
        /// Element 5 - LaserPowerHighDigits (or LaserPower)
        /// Element 6 - mladsPowerLowDigits (or mladsPower)
        /// Element 7 - mladsPowerHighDigits (or mladsPower)
        /// Element 8 - FavoredFrequencyLowDigits (or FavoredFrequency)
        /// Element 9 - FavoredFrequencyHighDigits (or FavoredFrequency)</remarks>
        public byte[] FrameInformation
        {
            get { return this._frameInformation; }
        }

        public byte[] ImageRawData
        {
            get { return this._imageRawData; }
        }

        public uint Width
        {
            get { return this._width; }
        }

        public uint Height
        {
            get { return this._height; }
        }
        #endregion


        #region IMessage Members

        /// <summary>
        /// Reports type code 2 and builds a frame of 44 header bytes followed by one byte per
        /// pixel. Header bytes that are not written stay zero.
        /// </summary>
        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = 2;

            int offset = ImageHeader.HeaderLength;

            Bitmap b = this._image;

            // A null image here throws NullReferenceException, which happens when the
            // parameterless constructor is used without Initialize.
            data = new byte[ImageHeader.HeaderLength + b.Width * b.Height];

            //FORMAT = BMP_CPF_BINARY
            for (int col = 0; col < b.Width; col++)
            {
                for (int row = 0; row < b.Height; row++)
                {
                    // Pixel (col, row) goes to byte 44 + row*width + col. Only the red channel is
                    // kept, which equals the palette index for the gray palette built above.
                    data[col + row * b.Width + offset] = b.GetPixel(col, row).R;
                }
            }

            Array.Copy(BitConverter.GetBytes((short)b.Width), 0, data, ImageHeader.WidthPos, 2);
            Array.Copy(BitConverter.GetBytes((short)b.Height), 0, data, ImageHeader.HeightPos, 2);
            // Only the low 16 bits of the frame counter are written, into bytes 16 and 17.
            Array.Copy(BitConverter.GetBytes((short)this._frameCounter), 0, data, ImageHeader.FrameCounterPos, 2);
        }

        /// <summary>
        /// These string-based IMessage overloads are not supported for image messages and throw
        /// NotImplementedException.
        /// </summary>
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
