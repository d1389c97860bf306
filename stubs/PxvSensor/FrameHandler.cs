// Part of the PxV sensor stand-in (stubs/PxvSensor), not of the sensor: reads the PxV frames of one
// TCP connection, tells them apart by their first bytes and checksum, and writes the stand-in's answers.
using System.Net.Sockets;

namespace PxvSensor
{
    internal sealed class FrameHandler
    {
        private const int FrameTimeoutMs = 500;

        // Base bytes of the colour and lane requests; the head address is added to them.
        private static readonly byte[] ColourRequests = { 0xC4, 0x88, 0x90 };
        private static readonly byte[] LaneRequests = { 0xE8, 0xE4, 0xEC, 0xE0 };

        private readonly TcpClient mClient;
        private readonly NetworkStream mStream;
        private readonly SensorModel mSensor;

        public FrameHandler(TcpClient client, SensorModel sensor)
        {
            mClient = client;
            mClient.NoDelay = true;
            mStream = client.GetStream();
            mSensor = sensor;
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    mClient.ReceiveTimeout = 0;
                    int first = mStream.ReadByte();
                    if (first < 0)
                    {
                        break;
                    }
                    byte[] answer;
                    lock (mSensor.Lock)
                    {
                        answer = Handle((byte)first);
                    }
                    if (answer != null)
                    {
                        mStream.Write(answer, 0, answer.Length);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                mClient.Close();
            }
        }

        /// <summary>Reads the rest of a frame; false when it does not arrive in time.</summary>
        private bool ReadMore(byte[] buffer, int offset, int count)
        {
            mClient.ReceiveTimeout = FrameTimeoutMs;
            try
            {
                while (count > 0)
                {
                    int n = mStream.Read(buffer, offset, count);
                    if (n == 0)
                    {
                        throw new EndOfStreamException();
                    }
                    offset += n;
                    count -= n;
                }
                return true;
            }
            catch (IOException e) when (e.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut)
            {
                return false;
            }
        }

        /// <summary>Drops an undecodable frame and whatever follows it closely; no answer.</summary>
        private byte[] Drop()
        {
            var sink = new byte[4096];
            mClient.ReceiveTimeout = 50;
            try
            {
                while (mStream.Read(sink, 0, sink.Length) > 0)
                {
                }
            }
            catch (IOException e) when (e.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut)
            {
            }
            return null;
        }

        private static bool ChecksumOk(byte[] frame) => SensorModel.Xor(frame, frame.Length) == 0;

        private byte[] Handle(byte b0)
        {
            var one = new byte[1];
            if ((b0 & 0x80) != 0)
            {
                if (!ReadMore(one, 0, 1))
                {
                    return Drop();
                }
                byte b1 = one[0];
                if (b1 == (byte)~b0)
                {
                    return SingleByteRequest(b0);
                }
                byte[] frame;
                switch (b0)
                {
                    case 0x80: // 80 PP chk
                        frame = new byte[3];
                        break;
                    case 0x82: // 82 3F SS 00 chk
                        frame = new byte[5];
                        break;
                    case 0x84: // 84 PP SS 00 00 00 chk
                        frame = new byte[7];
                        break;
                    default:
                        return Drop();
                }
                frame[0] = b0;
                frame[1] = b1;
                if (!ReadMore(frame, 2, frame.Length - 2) || !ChecksumOk(frame))
                {
                    return Drop();
                }
                if (mSensor.Mode == SensorMode.Request)
                {
                    return SensorModel.Reject(SensorModel.NotInParameterMode);
                }
                return mSensor.Read(frame[1], frame.Length == 3 ? (byte)0 : frame[2]);
            }

            if (b0 == 0x7F)
            {
                // 7F PP len32 data chk
                var head = new byte[6];
                head[0] = b0;
                if (!ReadMore(head, 1, 5))
                {
                    return Drop();
                }
                int length = BitConverter.ToInt32(head, 2);
                if (length < 0 || length > 16 * 1024 * 1024)
                {
                    return Drop();
                }
                var frame = new byte[6 + length + 1];
                Array.Copy(head, frame, 6);
                if (!ReadMore(frame, 6, length + 1) || !ChecksumOk(frame))
                {
                    return Drop();
                }
                return Write(frame[1], 0, frame.AsSpan(6, length).ToArray());
            }

            // n PP [SS] data chk
            if (!ReadMore(one, 0, 1))
            {
                return Drop();
            }
            byte number = one[0];
            int n = b0;
            if (n == 0 && (number == 0xFE || number == 0xFD || number == 0xFF || number == 0xE5))
            {
                var frame = new byte[] { b0, number, 0 };
                if (!ReadMore(frame, 2, 1) || !ChecksumOk(frame))
                {
                    return Drop();
                }
                return ControlFrame(number);
            }

            bool subIndexed;
            byte[] body;
            if (mSensor.HoldsWithoutSubIndex(number) || mSensor.HoldsSubIndexed(number))
            {
                subIndexed = !mSensor.HoldsWithoutSubIndex(number);
                body = new byte[2 + (subIndexed ? 1 : 0) + n + 1];
                body[0] = b0;
                body[1] = number;
                if (!ReadMore(body, 2, body.Length - 2) || !ChecksumOk(body))
                {
                    return Drop();
                }
            }
            else
            {
                // a parameter the stand-in does not hold: the checksum tells whether a sub-index byte is present
                body = new byte[2 + n + 1];
                body[0] = b0;
                body[1] = number;
                if (!ReadMore(body, 2, body.Length - 2))
                {
                    return Drop();
                }
                subIndexed = !ChecksumOk(body);
                if (subIndexed)
                {
                    Array.Resize(ref body, body.Length + 1);
                    if (!ReadMore(body, body.Length - 1, 1) || !ChecksumOk(body))
                    {
                        return Drop();
                    }
                }
            }
            int dataAt = subIndexed ? 3 : 2;
            return Write(number, subIndexed ? body[2] : (byte)0, body.AsSpan(dataAt, n).ToArray());
        }

        private byte[] Write(byte number, byte subIndex, byte[] data)
        {
            if (mSensor.Mode == SensorMode.Request)
            {
                return SensorModel.Reject(SensorModel.NotInParameterMode);
            }
            if (number == 0xE0)
            {
                return data.Length == 8 ? mSensor.Image(data) : SensorModel.Reject(SensorModel.WrongLength);
            }
            return mSensor.Write(number, subIndex, data);
        }

        /// <summary>00 FE probe, 00 FD leave fieldbus, 00 FF quit to request mode, 00 E5 lines.</summary>
        private byte[] ControlFrame(byte number)
        {
            switch (number)
            {
                case 0xFE:
                    return mSensor.Mode == SensorMode.Request ? SensorModel.Reject(SensorModel.NotInParameterMode) : SensorModel.Ack();
                case 0xFD:
                    if (mSensor.Mode == SensorMode.Fieldbus)
                    {
                        mSensor.Mode = SensorMode.Parameter;
                    }
                    return SensorModel.Ack();
                case 0xFF:
                    mSensor.Mode = SensorMode.Request;
                    return SensorModel.Ack();
                default:
                    return mSensor.Mode == SensorMode.Request ? SensorModel.Reject(SensorModel.NotInParameterMode) : mSensor.Lines();
            }
        }

        /// <summary>b, ~b: mode entry, colour and lane (all with the head address added).</summary>
        private byte[] SingleByteRequest(byte b)
        {
            byte head = mSensor.HeadAddress;
            if (b == (byte)(0xA8 + head))
            {
                mSensor.Mode = SensorMode.Parameter;
                return SensorModel.Ack();
            }
            if (b == (byte)(0xA9 + head))
            {
                mSensor.Mode = SensorMode.Fieldbus;
                return SensorModel.Ack();
            }
            if (mSensor.Mode != SensorMode.Request)
            {
                return null;
            }
            byte request = (byte)(b - head);
            if (Array.IndexOf(ColourRequests, request) >= 0)
            {
                return mSensor.SelectColour(request);
            }
            if (Array.IndexOf(LaneRequests, request) >= 0)
            {
                return mSensor.SelectLane(request);
            }
            // another head's request or one this sensor does not know: no answer
            return null;
        }
    }
}
