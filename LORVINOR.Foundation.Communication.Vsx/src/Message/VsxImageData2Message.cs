using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{

    /// <summary>
    /// Image transfer for new frames with image data in different formats added
    /// </summary>
    /// <remarks>
    /// Important: This message type is not supported on VSX before V 6.1 and not on KCK or PFC before V2.4.
    /// Do only use if the VSX software used supports this message type.
    /// </remarks>
    public class VsxImageData2Message : IVsxImageMessage
    {
        public enum ImageData2Format
        {
            Mono8 = unchecked((int)0x01080001),          //  Y        8  bit
            Mono12 = unchecked((int)0x01100005),          //  Y        12 bit
            Mono16 = unchecked((int)0x01100007),          //  Y        16 bit
            Coord3D_A16 = unchecked((int)0x011000B6),          //  X        16 bit (unsigned)
            Coord3D_B16 = unchecked((int)0x011000B7),          //  Y        16 bit (unsigned)
            Coord3D_C16 = unchecked((int)0x011000B8),          //  Z        16 bit (unsigned)
            Confidence8 = unchecked((int)0x010800C6),          //  Mono8    8  bit
            Data8 = unchecked((int)0x01080116),          //  Data8    8  bit

            Coord3D_A32f = unchecked((int)0x012000BD),          //  X        32 bit (float)
            Coord3D_B32f = unchecked((int)0x012000BE),          //  Y        32 bit (float)
            Coord3D_C32f = unchecked((int)0x012000BF),          //  Z        32 bit (float)
        }

        /// <summary>
        /// Static contribute data class to help serializing and building the byte packages
        /// </summary>
        /// <remarks>
        /// Byte package looks like this:
        /// Offset | data type | description
        /// ---------------
        /// 0 | Int32 | Pixel type of the image
        /// 4 | Int32 | Width of the image data in pixels
        /// 8 | Int32 | Height of the image data in pixels
        /// 12 | Int32 | LinePitch of the image with padding in bytes
        /// 16 | Int64 | FrameCounter
        /// 24 | double | scale of the of the conversion from sensor data to [µm]
        ///    |        | Example: If the sensor data is 10 nm while 1 digit corresponds to 10 µm, then the coordinate scale is 0.5 Example: If the sensor data is 0.2 µm while 1 digit corresponds to 10 µm, then the coordinate scale is 50
        ///     |        | Note: This setting there is only for point cloud sensors (laserline sensors)
        /// 32 | double | offset of the conversion from sensor data to µm
        ///    |        | Example: If the sensor data is 1000 µm too big and one digit corresponds to 10 µm the coordinate offset is 100
        /// 40 | double | Lower limit of the grayscale-axis in [µm] for a range of 100%
        /// 48 | double | Upper limit of the grayscale-axis in [µm] for a range of 100%
        /// 56 | double | Value used to identify invalid data
        /// 64 | byte | ImageData
        /// </remarks>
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

        private int headerOffset;

        public VsxImageData2Message(bool hasHeader)
        {
            headerOffset = hasHeader ? 12 : 0;
        }

        /// <summary>
        /// The pixel format of the image data
        /// </summary>
        public ImageData2Format Format { get; set; }

        /// <summary>
        /// Width of the image data in pixels
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Height of the image data in pixels
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// LinePitch of the image including padding in bytes
        /// </summary>
        public int LinePitch { get; set; }

        /// <summary>
        /// Framecounter of the image frame
        /// </summary>
        public long FrameCounter { get; set; }

        /// <summary>
        /// (y) coordinate scale of the image
        /// </summary>
        public double CoordinateScale { get; set; }

        /// <summary>
        /// (y) coordinate Offset of the image
        /// </summary>
        public double CoordinateOffset { get; set; }

        /// <summary>
        /// (y) AxisMin of the image in µm
        /// </summary>
        public double AxisMin { get; set; }

        /// <summary>
        /// (y) AxisMax of the image in µm
        /// </summary>
        public double AxisMax { get; set; }

        /// <summary>
        /// InvalidDataValue of pixels which indicated missing data. This value is used in the gui to visualize invalid pixels
        /// </summary>
        public double InvalidDataValue { get; set; }

        /// <summary>
        /// The image data in a byte array.
        /// Note: This value is NOT serialized in case you want do serialize the message yourself
        /// </summary>
        [JsonIgnore]
        public Byte[] ImageData { get; set; } = new Byte[0];

        /// <summary>
        /// The image data as float array.
        /// Note: This value is NOT serialized in case you want do serialize the message yourself
        /// </summary>
        [JsonIgnore]
        public float[] ImageDataFloats { get; set; } = new float[0];

        public void Initialize(byte[] frame)
        {
            Format = (ImageData2Format)BitConverter.ToInt32(frame, headerOffset + ImageData2Header.FormatPos);
            Width = BitConverter.ToInt32(frame, headerOffset + ImageData2Header.WidthPos);
            Height = BitConverter.ToInt32(frame, headerOffset + ImageData2Header.HeightPos);
            LinePitch = BitConverter.ToInt32(frame, headerOffset + ImageData2Header.LinePitchPos);
            FrameCounter = BitConverter.ToInt64(frame, headerOffset + ImageData2Header.FrameCounterPos);
            CoordinateScale = BitConverter.ToDouble(frame, headerOffset + ImageData2Header.CoordinateScalePos);
            CoordinateOffset = BitConverter.ToDouble(frame, headerOffset + ImageData2Header.CoordinateOffsetPos);
            AxisMin = BitConverter.ToDouble(frame, headerOffset + ImageData2Header.AxisMinPos);
            AxisMax = BitConverter.ToDouble(frame, headerOffset + ImageData2Header.AxisMaxPos);
            InvalidDataValue = BitConverter.ToDouble(frame, headerOffset + ImageData2Header.InvalidDataValuePos);
            
            if (ImageData.Length != Height * LinePitch)
            {
                ImageData = null;
                ImageData = new byte[Height * LinePitch];
            }
            Array.Copy(frame, headerOffset + ImageData2Header.HeaderLength, ImageData, 0, ImageData.Length);
            _image = null;
        }

        /// <summary>
        /// Initialize only the header of the message and skip the image data
        /// </summary>
        /// <param name="headerFrame">byte data containing only the header of the image data message</param>
        /// <remarks>
        /// Note: This method will not initialize the given message since the was no image data in the given package.
        /// Image data has to be attached by hand
        /// </remarks>
        public void InitializeHeader(byte[] headerFrame)
        {
            Format = (ImageData2Format)BitConverter.ToInt32(headerFrame, headerOffset + ImageData2Header.FormatPos);
            Width = BitConverter.ToInt32(headerFrame, headerOffset + ImageData2Header.WidthPos);
            Height = BitConverter.ToInt32(headerFrame, headerOffset + ImageData2Header.HeightPos);
            LinePitch = BitConverter.ToInt32(headerFrame, headerOffset + ImageData2Header.LinePitchPos);
            FrameCounter = BitConverter.ToInt64(headerFrame, headerOffset + ImageData2Header.FrameCounterPos);
            CoordinateScale = BitConverter.ToDouble(headerFrame, headerOffset + ImageData2Header.CoordinateScalePos);
            CoordinateOffset = BitConverter.ToDouble(headerFrame, headerOffset + ImageData2Header.CoordinateOffsetPos);
            AxisMin = BitConverter.ToDouble(headerFrame, headerOffset + ImageData2Header.AxisMinPos);
            AxisMax = BitConverter.ToDouble(headerFrame, headerOffset + ImageData2Header.AxisMaxPos);
            InvalidDataValue = BitConverter.ToDouble(headerFrame, headerOffset + ImageData2Header.InvalidDataValuePos);
        }

        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = (ushort) VsxMessageType.IMAGE_DATA_2;
            data = new byte[ImageData.Length + ImageData2Header.HeaderLength];

            Array.Copy(BitConverter.GetBytes((int)Format),0 , data, ImageData2Header.FormatPos, 4);
            Array.Copy(BitConverter.GetBytes(Width), 0, data, ImageData2Header.WidthPos, 4);
            Array.Copy(BitConverter.GetBytes(Height), 0, data, ImageData2Header.HeightPos, 4);
            Array.Copy(BitConverter.GetBytes(LinePitch), 0 , data, ImageData2Header.LinePitchPos, 4);
            Array.Copy(BitConverter.GetBytes(FrameCounter), 0, data, ImageData2Header.FrameCounterPos, 8);
            Array.Copy(BitConverter.GetBytes(CoordinateScale), 0, data, ImageData2Header.CoordinateScalePos, 8);
            Array.Copy(BitConverter.GetBytes(CoordinateOffset), 0, data, ImageData2Header.CoordinateOffsetPos, 8);
            Array.Copy(BitConverter.GetBytes(AxisMin), 0 , data, ImageData2Header.AxisMinPos, 8);
            Array.Copy(BitConverter.GetBytes(AxisMax), 0 , data, ImageData2Header.AxisMaxPos, 8);
            Array.Copy(BitConverter.GetBytes(InvalidDataValue), 0, data, ImageData2Header.InvalidDataValuePos, 8);
            Array.Copy(ImageData,0 , data, ImageData2Header.HeaderLength, ImageData.Length);
            
        }

        public void GenerateData(out string data)
        {
            throw new NotSupportedException("function not implemented yet");
        }

        private Bitmap CopyDataToImage()
        {
            // Only images with 8 bit per pixel are supported
            if ((((int)Format) & 0x00FF0000) >> 19 != 1)
            { 
                return null;
            }

            Bitmap bitmap = new Bitmap(LinePitch, Height, PixelFormat.Format8bppIndexed);
            int colors = 256;
            ColorPalette cp = bitmap.Palette;
            for (int i = 0; i < colors; i++)
            {
                cp.Entries[i] = Color.FromArgb(255, i, i, i);
            }
            bitmap.Palette = cp;

            BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),ImageLockMode.WriteOnly, bitmap.PixelFormat);

            if (bitmapData.Stride == LinePitch)
            {
                Marshal.Copy(ImageData, 0, bitmapData.Scan0, ImageData.Length);
            }
            else
            {
                for (int y = 0; y < Height; y++)
                {
                    Marshal.Copy(ImageData, y * LinePitch, IntPtr.Add(bitmapData.Scan0, y * bitmapData.Stride), LinePitch);
                }
            }

            bitmap.UnlockBits(bitmapData);
            return bitmap;
        }

        public void Dispose()
        {
            ImageData = null;
            ImageDataFloats = null;
            ImageData = Array.Empty<byte>();
            ImageDataFloats = Array.Empty<float>();
            _image = null;
        }

        public object Clone()
        {
            VsxImageData2Message clone = new VsxImageData2Message(false)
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
                ImageDataFloats = new float[ImageDataFloats.Length]
            };
            Array.Copy(ImageData,clone.ImageData,ImageData.Length);
            Array.Copy(ImageDataFloats,clone.ImageDataFloats, ImageDataFloats.Length);
            return clone;
        }

        [JsonIgnore]
        public VsxMessageType MessageType { get { return VsxMessageType.IMAGE_DATA_2; } }
        [JsonIgnore]
        public string MessageName { get { return "ImageData2"; } }
        
        private Bitmap _image;
        [JsonIgnore]
        public Bitmap Image
        {
            get
            {
              if(_image == null)
                    _image = CopyDataToImage();
                
                return _image;
            }
        }

        public VsxImageMessage.ImageFormat ImageType
        {
            get {
                switch (Format)
                {
                    case ImageData2Format.Mono8:
                    case ImageData2Format.Data8:
                        return VsxImageMessage.ImageFormat.SW8bit;
                    case ImageData2Format.Mono16:
                        return VsxImageMessage.ImageFormat.SW16bit;
                    default:
                        return VsxImageMessage.ImageFormat.StandardFormat;
                }
            }
        }

        public System.Drawing.Drawing2D.Matrix TransformationMatrix
        {
            get
            {
                return new System.Drawing.Drawing2D.Matrix();
            }
        }
    }
}
