// Part of the VSX device stand-in (stubs/VsxDevice): payloads of the frames the device pushes (images, region images,
// results, logs, dynamic containers). Pixel values are computed from the position and the frame counter;
// the image size comes from the parameters Camera/ImageWidth and Camera/ImageHeight.
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using K4os.Compression.LZ4;

namespace VsxDeviceStandIn
{
    public static class Pushes
    {
        /// <summary>IMAGE_DATA_2 pixel formats (numbers of the C header).</summary>
        public static readonly Dictionary<string, int> Image2Formats = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["mono8"] = 17301505,
            ["mono12"] = 17825797,
            ["coord3d_a32f"] = 18874557,
        };

        /// <summary>
        /// IMAGE_DATA_2: i32 format, width, height, linePitch; i64 frameCounter; f64 coordinateScale, coordinateOffset,
        /// axisMin, axisMax, invalidDataValue; pixels from 64.
        /// Values: mono8 (x + 2y + fc) mod 256; other 16-bit formats (mono12, mono16) (x*64 + y*16 + fc) masked to 12/16 bit;
        /// COORD3D A 32F x - w/2.
        /// </summary>
        public static byte[] Image2(int format, int width, int height, long frameCounter)
        {
            bool coordA = format == 18874557;
            int bpp = format == 17301505 ? 1 : coordA ? 4 : 2;
            int pitch = width * bpp;
            var data = new byte[64 + pitch * height];
            var span = data.AsSpan();
            // Scale 1, offset 0; the value range: of the x coordinate, or of the pixels (8, 12 or 16 bit).
            double axisMin = coordA ? -(width / 2) : 0.0;
            double axisMax = coordA ? width - width / 2 - 1 : bpp == 1 ? 255.0 : format == 17825797 ? 4095.0 : 65535.0;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(0), format);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(4), width);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(8), height);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(12), pitch);
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(16), frameCounter);
            BinaryPrimitives.WriteDoubleLittleEndian(span.Slice(24), 1.0);
            BinaryPrimitives.WriteDoubleLittleEndian(span.Slice(40), axisMin);
            BinaryPrimitives.WriteDoubleLittleEndian(span.Slice(48), axisMax);
            BinaryPrimitives.WriteDoubleLittleEndian(span.Slice(56), 0.0);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int pos = 64 + y * pitch + x * bpp;
                    if (coordA)
                    {
                        BinaryPrimitives.WriteSingleLittleEndian(span.Slice(pos), x - width / 2);
                    }
                    else if (bpp == 1)
                    {
                        data[pos] = (byte)((x + 2 * y + frameCounter) % 256);
                    }
                    else
                    {
                        int mask = format == 17825797 ? 0xFFF : 0xFFFF;
                        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(pos), (ushort)((x * 64 + y * 16 + frameCounter) & mask));
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// IMAGE_DATA_REGION: u16 format (1 MONO_8), u16 width, u16 height, 10 bytes frame information,
        /// u32 frameCounter @16, 6 floats @20 (A11 A12 B1 A21 A22 B2: identity scaling), pixels from 44.
        /// </summary>
        public static byte[] Region(int width, int height, long frameCounter)
        {
            var data = new byte[44 + width * height];
            var span = data.AsSpan();
            BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(0), 1);
            BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(2), (ushort)width);
            BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(4), (ushort)height);
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(16), (uint)frameCounter);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(20), 1f);
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(36), 1f);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    data[44 + y * width + x] = (byte)((x + 2 * y + frameCounter) % 256);
                }
            }
            return data;
        }

        /// <summary>
        /// Result (type 8): &lt;RESULT FrameCounter Timestamp&gt;&lt;ELEMENT Id ValueType Value/&gt;...&lt;/RESULT&gt;;
        /// MeanGray is the mean of the mono8 image of this frame, Width/Height/ExposureTime come from the parameters.
        /// </summary>
        public static string Result(DeviceState s, long frameCounter)
        {
            int w = s.IntValue("Camera", "ImageWidth", 64), h = s.IntValue("Camera", "ImageHeight", 48);
            double sum = 0;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    sum += (x + 2 * y + frameCounter) % 256;
                }
            }
            var result = new XElement("RESULT",
                new XAttribute("FrameCounter", frameCounter.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("Timestamp", s.UpTimeMs.ToString(CultureInfo.InvariantCulture)),
                Element("MeanGray", "Double", (sum / (w * h)).ToString("0.###", CultureInfo.InvariantCulture)),
                Element("Width", "Int", w.ToString(CultureInfo.InvariantCulture)),
                Element("Height", "Int", h.ToString(CultureInfo.InvariantCulture)),
                Element("ExposureTime", "Int", s.Value("Camera", "ExposureTime", "0")),
                Element("Gain", "Double", s.Value("Camera", "Gain", "1")));
            return Replies.Text(result);
        }

        private static XElement Element(string id, string valueType, string value) =>
            new XElement("ELEMENT", new XAttribute("Id", id), new XAttribute("ValueType", valueType), new XAttribute("Value", value));

        /// <summary>
        /// Dynamic container (type 18, specific type 1 = 3D stereo): i16 specificType, i16 entryCount, 36-byte index entries
        /// (char[16] tag, i32 type, i32 compression, i32 offset from payload start, i32 stored length, i32 length), data.
        /// Entries: LeftRaw (mono8, LZ4 block), DisparityC (COORD3D_C16 disparities), DisparityDesc (type 22),
        /// Transformation (type 20), CaptureInfo (type 21), Confidence (mono8, LZ4 frame), ResultData (type 8).
        /// </summary>
        public static byte[] Container(DeviceState s, long frameCounter)
        {
            int w = s.IntValue("Camera", "ImageWidth", 64), h = s.IntValue("Camera", "ImageHeight", 48);
            var entries = new List<(string tag, int type, int compression, byte[] stored, int length)>();

            byte[] left = Image2(17301505, w, h, frameCounter);
            byte[] leftLz4 = new byte[LZ4Codec.MaximumOutputSize(left.Length)];
            int leftLz4Length = LZ4Codec.Encode(left, 0, left.Length, leftLz4, 0, leftLz4.Length);
            entries.Add(("LeftRaw", TypeCode.Image2, 1, leftLz4.AsSpan(0, leftLz4Length).ToArray(), left.Length));

            byte[] disparity = Disparity(w, h, frameCounter);
            entries.Add(("DisparityC", TypeCode.Image2, 0, disparity, disparity.Length));

            var desc = new byte[80];
            double[] descValues = { 500.0, w / 2.0, h / 2.0, 0.1, 0.0, 0.0, 1.0, 0.0, 0.0, 1.0 };
            for (int i = 0; i < descValues.Length; i++)
            {
                BinaryPrimitives.WriteDoubleLittleEndian(desc.AsSpan(i * 8), descValues[i]);
            }
            entries.Add(("DisparityDesc", TypeCode.DisparityDescriptor2, 0, desc, desc.Length));

            var transformation = new byte[56];
            double[] tValues = { 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0 };
            for (int i = 0; i < tValues.Length; i++)
            {
                BinaryPrimitives.WriteDoubleLittleEndian(transformation.AsSpan(i * 8), tValues[i]);
            }
            entries.Add(("Transformation", TypeCode.Transformation, 0, transformation, transformation.Length));

            var capture = new byte[58];
            var c = capture.AsSpan();
            BinaryPrimitives.WriteUInt64LittleEndian(c.Slice(0), (ulong)frameCounter);
            BinaryPrimitives.WriteUInt64LittleEndian(c.Slice(8), ulong.Parse((string)s.Settings.Attribute("Version") ?? "1", CultureInfo.InvariantCulture));
            BinaryPrimitives.WriteUInt64LittleEndian(c.Slice(16), 1);
            BinaryPrimitives.WriteInt64LittleEndian(c.Slice(24), frameCounter * 10);
            BinaryPrimitives.WriteUInt64LittleEndian(c.Slice(32), (ulong)frameCounter);
            BinaryPrimitives.WriteUInt64LittleEndian(c.Slice(40), s.UpTimeMs * 1000);
            BinaryPrimitives.WriteUInt32LittleEndian(c.Slice(48), (uint)s.IntValue("Camera", "ExposureTime", 0));
            BinaryPrimitives.WriteUInt32LittleEndian(c.Slice(52), (uint)Math.Round(double.Parse(s.Value("Camera", "Gain", "1"), CultureInfo.InvariantCulture) * 100));
            capture[56] = (byte)s.IntValue("Camera", "Illumination", 0);
            capture[57] = (byte)s.IntValue("Camera", "TriggerMode", 0);
            entries.Add(("CaptureInfo", TypeCode.CaptureInformation, 0, capture, capture.Length));

            byte[] confidence = Image2(17301505, w, h, frameCounter);
            entries.Add(("Confidence", TypeCode.Image2, 2, Lz4Frame(confidence), confidence.Length));

            byte[] result = Encoding.UTF8.GetBytes(Result(s, frameCounter));
            entries.Add(("ResultData", TypeCode.Result, 0, result, result.Length));

            return Pack(1, entries);
        }

        /// <summary>
        /// Dynamic container of an OLR2 device (specific type 4): Olr2CaptureInfo (type 27, 75 bytes: frame and trigger
        /// counters, encoder position = frame * 0.5 mm, IO state, timestamp, exposure times from the parameter
        /// Camera/ExposureTime, ROIs from the image size, trigger source from Camera/TriggerMode), Olr2ModbusData
        /// (type 26, 32 bytes: activation timer, compare buffer, target position, 13 robot data words), Profile (mono16).
        /// </summary>
        public static byte[] Olr2Container(DeviceState s, long frameCounter)
        {
            int w = s.IntValue("Camera", "ImageWidth", 64), h = s.IntValue("Camera", "ImageHeight", 48);
            uint exposure = (uint)s.IntValue("Camera", "ExposureTime", 0);
            var capture = new byte[75];
            var c = capture.AsSpan();
            BinaryPrimitives.WriteUInt64LittleEndian(c.Slice(0x00), (ulong)frameCounter);
            BinaryPrimitives.WriteUInt64LittleEndian(c.Slice(0x08), (ulong)frameCounter + 100);
            BinaryPrimitives.WriteDoubleLittleEndian(c.Slice(0x10), frameCounter * 0.5);
            BinaryPrimitives.WriteUInt64LittleEndian(c.Slice(0x18), (ulong)(frameCounter & 0xF));
            BinaryPrimitives.WriteUInt64LittleEndian(c.Slice(0x20), s.UpTimeMs * 1000000);
            BinaryPrimitives.WriteUInt32LittleEndian(c.Slice(0x28), exposure);
            BinaryPrimitives.WriteUInt32LittleEndian(c.Slice(0x2C), exposure * 2);
            BinaryPrimitives.WriteUInt32LittleEndian(c.Slice(0x30), exposure * 3);
            BinaryPrimitives.WriteUInt32LittleEndian(c.Slice(0x34), exposure * 4);
            ushort[] rois = { 0, (ushort)w, 0, (ushort)h, (ushort)(w / 2), (ushort)(w / 2), (ushort)(h / 2), (ushort)(h / 2), 50 };
            for (int i = 0; i < rois.Length; i++)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(c.Slice(0x38 + i * 2), rois[i]);
            }
            capture[0x4A] = (byte)s.IntValue("Camera", "TriggerMode", 0);

            var modbus = new byte[32];
            var m = modbus.AsSpan();
            BinaryPrimitives.WriteUInt16LittleEndian(m.Slice(0), (ushort)(frameCounter * 10));
            BinaryPrimitives.WriteUInt16LittleEndian(m.Slice(2), (ushort)(frameCounter % 2));
            BinaryPrimitives.WriteUInt16LittleEndian(m.Slice(4), (ushort)(frameCounter * 5));
            for (int i = 0; i < 13; i++)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(m.Slice(6 + i * 2), (ushort)(frameCounter + i));
            }

            byte[] profile = Image2(17825799, w, h, frameCounter);
            var entries = new List<(string tag, int type, int compression, byte[] stored, int length)>
            {
                ("Olr2CaptureInfo", TypeCode.Olr2CaptureInformation, 0, capture, capture.Length),
                ("Olr2ModbusData", TypeCode.Olr2ModbusData, 0, modbus, modbus.Length),
                ("Profile", TypeCode.Image2, 0, profile, profile.Length),
            };
            return Pack(4, entries);
        }

        private static byte[] Lz4Frame(byte[] data)
        {
            using var ms = new MemoryStream();
            using (var lz4 = K4os.Compression.LZ4.Streams.LZ4Stream.Encode(ms))
            {
                lz4.Write(data, 0, data.Length);
            }
            return ms.ToArray();
        }

        private static byte[] Pack(short specificType, List<(string tag, int type, int compression, byte[] stored, int length)> entries)
        {
            int dataStart = 4 + entries.Count * 36;
            var payload = new byte[dataStart + entries.Sum(e => e.stored.Length)];
            var span = payload.AsSpan();
            BinaryPrimitives.WriteInt16LittleEndian(span.Slice(0), specificType);
            BinaryPrimitives.WriteInt16LittleEndian(span.Slice(2), (short)entries.Count);
            int offset = dataStart;
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                int pos = 4 + i * 36;
                Encoding.Latin1.GetBytes(e.tag).CopyTo(payload, pos);
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(pos + 16), e.type);
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(pos + 20), e.compression);
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(pos + 24), offset);
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(pos + 28), e.stored.Length);
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(pos + 32), e.length);
                e.stored.CopyTo(payload, offset);
                offset += e.stored.Length;
            }
            return payload;
        }

        /// <summary>Disparities (COORD3D_C16, u16, scale 1/16): a plane tilted along x, 20 + x/8 + (fc mod 4) pixels.</summary>
        private static byte[] Disparity(int width, int height, long frameCounter)
        {
            var data = Image2(17825976, width, height, frameCounter);
            var span = data.AsSpan();
            BinaryPrimitives.WriteDoubleLittleEndian(span.Slice(24), 1.0 / 16.0);
            BinaryPrimitives.WriteDoubleLittleEndian(span.Slice(48), 4095.0);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    double d = 20.0 + x / 8.0 + frameCounter % 4;
                    BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(64 + (y * width + x) * 2), (ushort)Math.Round(d * 16));
                }
            }
            return data;
        }

        /// <summary>Reads the index of a container the driver uploaded: tags, types and lengths.</summary>
        public static string DescribeContainer(byte[] payload)
        {
            short type = BinaryPrimitives.ReadInt16LittleEndian(payload);
            short count = BinaryPrimitives.ReadInt16LittleEndian(payload.AsSpan(2));
            var parts = new List<string>();
            for (int i = 0; i < count; i++)
            {
                int pos = 4 + i * 36;
                string tag = Encoding.Latin1.GetString(payload, pos, 16).TrimEnd('\0');
                int t = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(pos + 16));
                int length = BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(pos + 32));
                parts.Add($"{tag}:{t}:{length}");
            }
            return $"container type {type} entries {count} [{string.Join(" ", parts)}] bytes {payload.Length}";
        }

        /// <summary>Reads an uploaded image (type 2: u16 format, u16 width, u16 height, u16 frameCounter, pixels).</summary>
        public static string DescribeImage(byte[] payload)
        {
            int format = BinaryPrimitives.ReadUInt16LittleEndian(payload);
            int width = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(2));
            int height = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(4));
            int fc = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(6));
            long sum = 0;
            for (int i = 8; i < payload.Length; i++)
            {
                sum += payload[i];
            }
            return $"image format {format} {width}x{height} frame {fc} pixelbytes {payload.Length - 8} bytesum {sum}";
        }
    }
}
