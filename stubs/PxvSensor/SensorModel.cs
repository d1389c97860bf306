// Part of the PxV sensor stand-in (stubs/PxvSensor), not of the sensor: what it holds (parameters,
// mode, simulated code band) and the answers it computes from that state.
using System.Globalization;
using System.Text;
using ZstdSharp;

namespace PxvSensor
{
    internal sealed class Parameter
    {
        public uint Id;
        public string Kind;
        public int Size;
        public bool ReadOnly;
        public byte[] Factory;
        public byte[] Value;
    }

    internal enum SensorMode { Request, Parameter }

    internal sealed class SensorModel
    {
        // Reject codes of the stand-in (byte 2 of 81 53 code chk).
        public const byte NotInParameterMode = 1;
        public const byte Refused = 30;

        public readonly object Lock = new object();
        private readonly Dictionary<uint, Parameter> mParameters = new Dictionary<uint, Parameter>();
        private readonly Dictionary<string, int> mSettings = new Dictionary<string, int>();

        public SensorMode Mode = SensorMode.Request;

        private long mXTenths;            // position along the code band in 0.1 mm
        private int mAdjustDistances;
        private Dictionary<uint, byte[]> mFlash;

        public SensorModel(string dataFile)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            foreach (string rawLine in File.ReadAllLines(dataFile))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                string[] f = line.Split((char[])null, 5, StringSplitOptions.RemoveEmptyEntries);
                if (line.StartsWith("@"))
                {
                    mSettings[f[0].Substring(1)] = int.Parse(f[1], CultureInfo.InvariantCulture);
                    continue;
                }
                var p = new Parameter
                {
                    Id = Convert.ToUInt32(f[0], 16),
                    Kind = f[1],
                    Size = int.Parse(f[2], CultureInfo.InvariantCulture),
                    ReadOnly = f[3] == "ro"
                };
                string text = f.Length > 4 ? f[4] : string.Empty;
                p.Factory = Encode(p, text, folder);
                p.Value = (byte[])p.Factory.Clone();
                mParameters[p.Id] = p;
            }
            mXTenths = Setting("sim.x0");
            mFlash = Snapshot();
        }

        private static byte[] Encode(Parameter p, string text, string folder)
        {
            switch (p.Kind)
            {
                case "u8":
                    return new[] { byte.Parse(text, CultureInfo.InvariantCulture) };
                case "u16":
                    return BitConverter.GetBytes(ushort.Parse(text, CultureInfo.InvariantCulture));
                case "str":
                    var s = new byte[p.Size];
                    byte[] b = Encoding.UTF8.GetBytes(text);
                    Array.Copy(b, s, Math.Min(b.Length, p.Size));
                    return s;
                case "hex":
                    return text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)).ToArray();
                default: // zst
                    using (var compressor = new Compressor(19))
                    {
                        return compressor.Wrap(File.ReadAllBytes(Path.Combine(folder, text))).ToArray();
                    }
            }
        }

        private int Setting(string name) => mSettings.TryGetValue(name, out int v) ? v : 0;

        private uint U(uint id)
        {
            byte[] v = mParameters[id].Value;
            uint r = 0;
            for (int i = Math.Min(v.Length, 4) - 1; i >= 0; i--)
            {
                r = (r << 8) | v[i];
            }
            return r;
        }

        private Dictionary<uint, byte[]> Snapshot() => mParameters.Values.Where(p => !p.ReadOnly).ToDictionary(p => p.Id, p => (byte[])p.Value.Clone());

        // ---------------------------------------------------------------- frames

        public static byte Xor(byte[] b, int count)
        {
            byte x = 0;
            for (int i = 0; i < count; i++)
            {
                x ^= b[i];
            }
            return x;
        }

        /// <summary>[80|n] id payload chk, or FF id len32 payload chk for 127 bytes and more.</summary>
        public static byte[] ParameterFrame(byte id, byte[] payload)
        {
            int header = payload.Length < 127 ? 2 : 6;
            var f = new byte[header + payload.Length + 1];
            if (header == 2)
            {
                f[0] = (byte)(0x80 | payload.Length);
            }
            else
            {
                f[0] = 0xFF;
                Array.Copy(BitConverter.GetBytes(payload.Length), 0, f, 2, 4);
            }
            f[1] = id;
            Array.Copy(payload, 0, f, header, payload.Length);
            f[f.Length - 1] = Xor(f, f.Length - 1);
            return f;
        }

        public static byte[] Ack() => ParameterFrame(0xAC, new byte[] { 0 });

        public static byte[] Reject(byte code) => ParameterFrame(0x53, new[] { code });

        // ---------------------------------------------------------------- parameters

        public byte[] Read(byte number) => mParameters.TryGetValue((uint)number << 8, out Parameter p) ? ParameterFrame(number, p.Value) : Reject(Refused);

        public byte[] Write(byte number, byte[] data)
        {
            switch (number)
            {
                case 0xF3:
                    return FlashCommand(data);
                case 0xF6:
                    return data[0] == 0x10 ? Ack() : Reject(Refused);
                case 0xF8:
                    return AdjustCommand(data);
                case 0xFB:
                    return SelectProfile(data);
            }
            if (!mParameters.TryGetValue((uint)number << 8, out Parameter p) || p.ReadOnly)
            {
                return Reject(Refused);
            }
            var v = new byte[p.Kind == "str" ? p.Size : data.Length];
            Array.Copy(data, v, data.Length);
            p.Value = v;
            return Ack();
        }

        /// <summary>0xF3: 0x10 factory values, 0x11 save to flash, 0x12 load from flash.</summary>
        private byte[] FlashCommand(byte[] data)
        {
            switch (data[0])
            {
                case 0x10:
                    foreach (Parameter p in mParameters.Values.Where(p => !p.ReadOnly))
                    {
                        p.Value = (byte[])p.Factory.Clone();
                    }
                    return Ack();
                case 0x11:
                    mFlash = Snapshot();
                    return Ack();
                case 0x12:
                    foreach (KeyValuePair<uint, byte[]> kv in mFlash)
                    {
                        mParameters[kv.Key].Value = (byte[])kv.Value.Clone();
                    }
                    return Ack();
                default:
                    return Reject(Refused);
            }
        }

        /// <summary>0xF8: 1 start, 2 next distance asked (the driver then writes 3), 3 measure a distance, 5 check both distances, 4 calculate.</summary>
        private byte[] AdjustCommand(byte[] data)
        {
            switch (data[0])
            {
                case 1:
                    mAdjustDistances = 0;
                    return Ack();
                case 2:
                case 5:
                    return Ack();
                case 3:
                    mAdjustDistances++;
                    return Ack();
                case 4:
                    // the calculated near-distance delta: simulated distance times the distances measured
                    mParameters[0xAD00].Value = BitConverter.GetBytes((ushort)(Setting("sim.distance") * mAdjustDistances));
                    return Ack();
                default:
                    return Reject(Refused);
            }
        }

        /// <summary>0xFB: selects a profile; answers [asked, active, error].</summary>
        private static byte[] SelectProfile(byte[] data) => ParameterFrame(0xFB, new[] { data[0], data[0], (byte)0 });

        // ---------------------------------------------------------------- image, lines

        private int Brightness() => (int)Math.Clamp(U(0x2400) * U(0x3300) / 4000, 1, 255);

        /// <summary>Full-resolution grey image: background from exposure and LED current, a striped code band, its stripes placed by X (sim.x0).</summary>
        private byte[] FullImage(out int width, out int height)
        {
            width = Setting("image.width");
            height = Setting("image.height");
            int b = Brightness();
            int top = height / 2 - height / 8;
            int bottom = height / 2 + height / 8;
            int phase = (int)(mXTenths / 10);
            var img = new byte[width * height];
            for (int r = 0; r < height; r++)
            {
                for (int c = 0; c < width; c++)
                {
                    int v = b;
                    if (r >= top && r < bottom)
                    {
                        v = ((c + phase) / 6) % 2 == 0 ? b / 4 : Math.Min(255, b * 2);
                    }
                    img[r * width + c] = (byte)v;
                }
            }
            return img;
        }

        /// <summary>08 E0 p0..p7: the full-resolution image.</summary>
        public byte[] Image()
        {
            byte[] full = FullImage(out int w, out int h);
            var payload = new byte[6 + w * h];
            Array.Copy(BitConverter.GetBytes((ushort)w), 0, payload, 0, 2);
            Array.Copy(BitConverter.GetBytes((ushort)h), 0, payload, 2, 2);
            Array.Copy(BitConverter.GetBytes((ushort)1), 0, payload, 4, 2); // 8-bit mono
            int n = w * h;
            for (int i = 0; i < n; i++)
            {
                // pixels of an 8-bit mono image are sent last to first
                payload[6 + n - 1 - i] = full[i];
            }
            return ParameterFrame(0xE0, payload);
        }

        /// <summary>
        /// 00 E5: the code band edges of the current image as two lines in the VSX line layout
        /// (u16 format 0, width, line count, scale, 1, min/max column, min/max row, frame counter 0;
        /// then per line width x 12 bytes, of which the first width i16 are the edge row x scale per column).
        /// </summary>
        public byte[] Lines()
        {
            const int scale = 16;
            int w = Setting("image.width");
            int h = Setting("image.height");
            int[] edges = { h / 2 - h / 8, h / 2 + h / 8 - 1 };
            var payload = new byte[20 + edges.Length * w * 12];
            ushort[] header = { 0, (ushort)w, (ushort)edges.Length, scale, 1, 0, (ushort)(w - 1), 0, (ushort)(h - 1), 0 };
            for (int i = 0; i < header.Length; i++)
            {
                Array.Copy(BitConverter.GetBytes(header[i]), 0, payload, 2 * i, 2);
            }
            for (int line = 0; line < edges.Length; line++)
            {
                for (int c = 0; c < w; c++)
                {
                    Array.Copy(BitConverter.GetBytes((short)(edges[line] * scale)), 0, payload, 20 + line * w * 12 + 2 * c, 2);
                }
            }
            return ParameterFrame(0xE5, payload);
        }
    }
}
