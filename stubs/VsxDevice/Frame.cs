// Part of the VSX device stand-in (stubs/VsxDevice): the 12-byte VSX frame, little-endian.
//   0-1 "PF" | 2 version major | 3 version minor | 4-5 u16 type | 6-7 u16 package id ("Status") | 8-11 i32 payload length
using System.Buffers.Binary;

namespace VsxDeviceStandIn
{
    /// <summary>One VSX frame as read from or written to a connection.</summary>
    public sealed class Frame
    {
        public const int HeaderLength = 12;

        public ushort Type;
        public ushort Id;
        public byte Major;
        public byte Minor;
        public byte[] Payload = Array.Empty<byte>();

        public static byte[] Build(ushort type, ushort id, byte[] payload, byte major, byte minor)
        {
            var frame = new byte[HeaderLength + payload.Length];
            frame[0] = (byte)'P';
            frame[1] = (byte)'F';
            frame[2] = major;
            frame[3] = minor;
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4), type);
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(6), id);
            BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(8), payload.Length);
            payload.CopyTo(frame, HeaderLength);
            return frame;
        }

        /// <summary>Parses one frame from a datagram.</summary>
        public static Frame Parse(byte[] data)
        {
            int length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8));
            return new Frame
            {
                Major = data[2],
                Minor = data[3],
                Type = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4)),
                Id = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6)),
                Payload = data.AsSpan(HeaderLength, length).ToArray()
            };
        }

        /// <summary>Reads one frame. Returns null at the end of the stream.</summary>
        public static async Task<Frame> ReadAsync(Stream stream, CancellationToken ct)
        {
            var header = new byte[HeaderLength];
            if (!await ReadExactlyAsync(stream, header, 0, HeaderLength, ct))
            {
                return null;
            }
            int length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(8));
            var payload = new byte[length];
            if (!await ReadExactlyAsync(stream, payload, 0, length, ct))
            {
                return null;
            }
            return new Frame
            {
                Major = header[2],
                Minor = header[3],
                Type = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(4)),
                Id = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(6)),
                Payload = payload
            };
        }

        /// <summary>
        /// Unlike .NET's Stream.ReadExactlyAsync, which throws EndOfStreamException when the stream
        /// ends before the count is filled, this returns false, and ReadAsync turns that into null.
        /// </summary>
        private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, int offset, int count, CancellationToken ct)
        {
            while (count > 0)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(offset, count), ct);
                if (n == 0)
                {
                    return false;
                }
                offset += n;
                count -= n;
            }
            return true;
        }
    }

    /// <summary>VSX type codes the stand-in sends or reads.</summary>
    public static class TypeCode
    {
        public const ushort Xml = 1;
        public const ushort Image = 2;
        public const ushort Log = 7;
        public const ushort Result = 8;
        public const ushort ImageRegion = 9;
        public const ushort Status = 10;
        public const ushort Firmware = 11;
        public const ushort Image2 = 17;
        public const ushort Container = 18;
        public const ushort Transformation = 20;
        public const ushort CaptureInformation = 21;
        public const ushort DisparityDescriptor2 = 22;
        public const ushort DeviceStatus = 23;
        public const ushort Olr2ModbusData = 26;
        public const ushort Olr2CaptureInformation = 27;
        public const ushort Session = 25;
    }
}
