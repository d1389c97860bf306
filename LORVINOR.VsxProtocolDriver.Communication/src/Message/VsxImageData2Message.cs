/*
 * Converts between one image message and bytes: a 64-byte header of format, size, row pitch, a
 * 64-bit frame counter and five doubles, followed by Height × LinePitch pixel bytes. Initialize
 * reads header and pixels from a received frame at the base class's HeaderOffset. InitializeHeader
 * refreshes only the header, and GenerateData writes the same layout starting at offset zero. The
 * Image property renders the pixel bytes as an 8-bit grayscale Bitmap on first read and caches it
 * in _image until Dispose clears it.
 */
using LORVINOR.VsxProtocolDriver.Types;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxImageData2Message : VsxMessageBase, IVsxImage, IVsxData
    {
        private Bitmap _image;
        /// <summary>
        /// Byte offsets of the header fields, laid out back to back: four 4-byte integers at 0–15,
        /// the 8-byte frame counter at 16–23, then five 8-byte doubles at 24 through 56. They end
        /// at HeaderLength 64, where the pixel bytes start.
        /// </summary>
        public static class ImageData2Header
        {
            public static int FormatPos = 0;
            public static int WidthPos = 4;
            public static int HeightPos = 8;
            public static int LinePitchPos = 12;
            public static int FrameCounterPos = 16;
            public static int CoordinateScalePos = 24;
            public static int CoordinateOffsetPos = 32;
            public static int AxisMinPos = 40;
            public static int AxisMaxPos = 48;
            public static int InvalidDataValuePos = 56;

            public static int HeaderLength = 64;
        }

        public ImageData2Format Format { get; set; }

        public int Width { get; set; }
        public int Height { get; set; }
        public int LinePitch { get; set; }
        public long FrameCounter { get; set; }
        public double CoordinateScale { get; set; }
        public double CoordinateOffset { get; set; }
        public double AxisMin { get; set; }
        public double AxisMax { get; set; }
        public double InvalidDataValue { get; set; }

        [JsonIgnore]
        public Byte[] ImageData { get; set; } = new Byte[0];

        [JsonIgnore]
        public Single[] ImageDataFloats { get; set; } = new Single[0];

        public VsxImageData2Message(ushort id, bool hasHeader)
            : base(id, hasHeader)
        {
        }

        /// <summary>
        /// The pixel buffer is reallocated only when Height × LinePitch changes, so frames of equal
        /// size reuse one array; e.g. Height 480 and LinePitch 640 copy 307,200 bytes starting 64
        /// bytes after HeaderOffset. Fields use the machine's byte order, as BitConverter does. A
        /// frame shorter than header plus pixels makes Array.Copy throw.
        /// </summary>
        public override void Initialize(Byte[] frame)
        {
            base.Initialize(frame);

            Format = (ImageData2Format)BitConverter.ToInt32(frame, HeaderOffset + ImageData2Header.FormatPos);
            Width = BitConverter.ToInt32(frame, HeaderOffset + ImageData2Header.WidthPos);
            Height = BitConverter.ToInt32(frame, HeaderOffset + ImageData2Header.HeightPos);
            LinePitch = BitConverter.ToInt32(frame, HeaderOffset + ImageData2Header.LinePitchPos);
            FrameCounter = BitConverter.ToInt64(frame, HeaderOffset + ImageData2Header.FrameCounterPos);
            CoordinateScale = BitConverter.ToDouble(frame, HeaderOffset + ImageData2Header.CoordinateScalePos);
            CoordinateOffset = BitConverter.ToDouble(frame, HeaderOffset + ImageData2Header.CoordinateOffsetPos);
            AxisMin = BitConverter.ToDouble(frame, HeaderOffset + ImageData2Header.AxisMinPos);
            AxisMax = BitConverter.ToDouble(frame, HeaderOffset + ImageData2Header.AxisMaxPos);
            InvalidDataValue = BitConverter.ToDouble(frame, HeaderOffset + ImageData2Header.InvalidDataValuePos);

            if (ImageData.Length != (Height * LinePitch))
            {
                ImageData = null;
                ImageData = new Byte[Height * LinePitch];
            }
            Array.Copy(frame, HeaderOffset + ImageData2Header.HeaderLength, ImageData, 0, ImageData.Length);
        }

        /// <summary>
        /// Reads the same header fields as Initialize, but skips the base Initialize and leaves
        /// ImageData as it was, so its length need not equal the new Height × LinePitch.
        /// </summary>
        public void InitializeHeader(byte[] headerFrame)
        {
            Format = (ImageData2Format)BitConverter.ToInt32(headerFrame, HeaderOffset + ImageData2Header.FormatPos);
            Width = BitConverter.ToInt32(headerFrame, HeaderOffset + ImageData2Header.WidthPos);
            Height = BitConverter.ToInt32(headerFrame, HeaderOffset + ImageData2Header.HeightPos);
            LinePitch = BitConverter.ToInt32(headerFrame, HeaderOffset + ImageData2Header.LinePitchPos);
            FrameCounter = BitConverter.ToInt64(headerFrame, HeaderOffset + ImageData2Header.FrameCounterPos);
            CoordinateScale = BitConverter.ToDouble(headerFrame, HeaderOffset + ImageData2Header.CoordinateScalePos);
            CoordinateOffset = BitConverter.ToDouble(headerFrame, HeaderOffset + ImageData2Header.CoordinateOffsetPos);
            AxisMin = BitConverter.ToDouble(headerFrame, HeaderOffset + ImageData2Header.AxisMinPos);
            AxisMax = BitConverter.ToDouble(headerFrame, HeaderOffset + ImageData2Header.AxisMaxPos);
            InvalidDataValue = BitConverter.ToDouble(headerFrame, HeaderOffset + ImageData2Header.InvalidDataValuePos);
        }

        /// <summary>
        /// Header positions here are counted from zero, without HeaderOffset, and ImageData follows
        /// unchanged, so the payload is always 64 + ImageData.Length bytes.
        /// </summary>
        public override void GenerateData(out Byte[] data, out ushort typeCode)
        {
            typeCode = (ushort)VsxMessageType.IMAGE_DATA_2;
            data = new Byte[ImageData.Length + ImageData2Header.HeaderLength]; 
            Array.Copy(BitConverter.GetBytes((int)Format), 0, data, ImageData2Header.FormatPos, 4);
            Array.Copy(BitConverter.GetBytes(Width), 0, data, ImageData2Header.WidthPos, 4);
            Array.Copy(BitConverter.GetBytes(Height), 0, data, ImageData2Header.HeightPos, 4);
            Array.Copy(BitConverter.GetBytes(LinePitch), 0, data, ImageData2Header.LinePitchPos, 4);
            Array.Copy(BitConverter.GetBytes(FrameCounter), 0, data, ImageData2Header.FrameCounterPos, 8);
            Array.Copy(BitConverter.GetBytes(CoordinateScale), 0, data, ImageData2Header.CoordinateScalePos, 8);
            Array.Copy(BitConverter.GetBytes(CoordinateOffset), 0, data, ImageData2Header.CoordinateOffsetPos, 8);
            Array.Copy(BitConverter.GetBytes(AxisMin), 0, data, ImageData2Header.AxisMinPos, 8);
            Array.Copy(BitConverter.GetBytes(AxisMax), 0, data, ImageData2Header.AxisMaxPos, 8);
            Array.Copy(BitConverter.GetBytes(InvalidDataValue), 0, data, ImageData2Header.InvalidDataValuePos, 8);
            Array.Copy(ImageData, 0, data, ImageData2Header.HeaderLength, ImageData.Length);
        }

        private Bitmap CopyDataToImage()
        {
            // Takes bits 19–23 of the format value: the 0xFF0000 mask keeps bits 16–23 and the
            // shift drops three more, so a masked value of 0x100000 yields 2 and 0x080000 yields
            // 1. Values 2 and 4 produce no bitmap, since only an 8-bit indexed image is built
            // below.
            int bytesPerPixel = ((int)Format & 0xFF0000) >> 19;
            if (bytesPerPixel == 2 || bytesPerPixel == 4)
                return null;

            // The bitmap is LinePitch pixels wide rather than Width, so each source byte becomes
            // one pixel and any row padding shows up as extra columns.
            var bmp = new System.Drawing.Bitmap(LinePitch, Height, PixelFormat.Format8bppIndexed);
            BitmapData bmpData;
            const int ColorCount = 256;
            // Palette returns a copy, so the gray ramp only takes effect once it is assigned back.
            var palette = bmp.Palette;
            for (int i = 0; i < ColorCount; i++)
            {
                palette.Entries[i] = Color.FromArgb(255, i, i, i);
            }
            bmp.Palette = palette;

            bmpData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);
            // GDI+ rounds an 8-bit row up to a multiple of four bytes. With LinePitch 640 the
            // stride is also 640 and one block copy suffices, clamped to the smaller of buffer and
            // bitmap. LinePitch 642 gives stride 644 and needs the per-row copy, which leaves the
            // padding bytes untouched.
            if (bmpData.Stride == LinePitch)
            {
                Marshal.Copy(ImageData, 0, bmpData.Scan0, Math.Min(ImageData.Length, bmpData.Stride * bmp.Height));
            }
            else
            {
                for (int y = 0; y < Height; y++)
                {
                    Marshal.Copy(ImageData, y * LinePitch, IntPtr.Add(bmpData.Scan0, y * bmpData.Stride), LinePitch);
                }
            }
            bmp.UnlockBits(bmpData);
            return bmp;
        }

        /// <summary>
        /// Both arrays end up empty rather than null, so Clone and the length check in Initialize
        /// still work on a disposed message. Dropping the cached bitmap makes the next Image read
        /// rebuild it.
        /// </summary>
        override public void Dispose()
        {
            base.Dispose();
            ImageData = null;
            ImageDataFloats = null;
            ImageData = Array.Empty<byte>();
            ImageDataFloats = Array.Empty<float>();
            _image = null;
        }

        /// <summary>
        /// Copies every header field and both arrays into new arrays, so editing the clone's pixels
        /// leaves this message untouched. The cached bitmap is not carried over; the clone builds
        /// its own on its first Image read.
        /// </summary>
        public override object Clone()
        {
            _cloneMessage = new VsxImageData2Message(Status, HeaderOffset > 0)
            {
                Format = Format,
                Width = Width,
                Height = Height,
                LinePitch = LinePitch,
                FrameCounter = FrameCounter,
                CoordinateScale = CoordinateScale,
                CoordinateOffset = CoordinateOffset,
                AxisMin = AxisMin,
                AxisMax = AxisMax,
                InvalidDataValue = InvalidDataValue,
                ImageData = new byte[ImageData.Length],
                ImageDataFloats = new float[ImageDataFloats.Length],
            };
            Array.Copy(ImageData, (_cloneMessage as VsxImageData2Message).ImageData, ImageData.Length);
            Array.Copy(ImageDataFloats, (_cloneMessage as VsxImageData2Message).ImageDataFloats, ImageDataFloats.Length);
            CloneHeader();
            return _cloneMessage;
        }

        [JsonIgnore]
        public Bitmap Image
        {
            get
            {
                // When CopyDataToImage returns null for a 2- or 4-byte format, nothing is cached
                // and every read retries the conversion.
                if (_image is null)
                {
                    _image = CopyDataToImage();
                }

                return _image;
            }
        }

        [JsonIgnore]
        public override VsxMessageType MessageType
        {
            get { return VsxMessageType.IMAGE_DATA_2; }
        }

        [JsonIgnore]
        public override string MessageName
        {
            get { return "ImageData2"; }
        }

        /// <summary>
        /// Both signed and unsigned 8-bit mono become MONO_8, unsigned 16-bit mono becomes MONO_16,
        /// and every other format reports NONE.
        /// </summary>
        public Types.ImageFormat ImageType
        {
            get
            {
                switch (Format)
                {
                    case ImageData2Format.FORMAT_UINT_MONO_8:
                    case ImageData2Format.FORMAT_INT_MONO_8:
                        return Types.ImageFormat.MONO_8;
                    case ImageData2Format.FORMAT_UINT_MONO_16:
                        return Types.ImageFormat.MONO_16;
                    default:
                        return Types.ImageFormat.NONE;
                }
            }
        }

        public System.Drawing.Drawing2D.Matrix TransformationMatrix
        {
            get
            {
                return new System.Drawing.Drawing2D.Matrix();    //!< This is identity
            }
        }

        [JsonIgnore]
        public VsxType VsxDataType
        {
            get { return VsxType.Image; }
        }

    }
}
