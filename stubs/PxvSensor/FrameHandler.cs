// Part of the PxV sensor stand-in (stubs/PxvSensor), not of the sensor: reads the PxV frames of one
// TCP connection, tells them apart by their first bytes, and writes the stand-in's answers.
using System.Net.Sockets;

namespace PxvSensor
{
    internal sealed class FrameHandler
    {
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

        /// <summary>Reads the rest of a frame (its checksum byte is read, not checked).</summary>
        private void ReadMore(byte[] buffer, int offset, int count) => mStream.ReadExactly(buffer, offset, count);

        private byte[] Handle(byte b0)
        {
            var one = new byte[1];
            if ((b0 & 0x80) != 0)
            {
                ReadMore(one, 0, 1);
                byte b1 = one[0];
                if (b1 == (byte)~b0)
                {
                    // A8 57: parameter mode
                    mSensor.Mode = SensorMode.Parameter;
                    return SensorModel.Ack();
                }
                // 80 PP chk
                ReadMore(one, 0, 1);
                return mSensor.Read(b1);
            }

            if (b0 == 0x7F)
            {
                // 7F PP len32 data chk
                var head = new byte[6];
                ReadMore(head, 1, 5);
                var data = new byte[BitConverter.ToInt32(head, 2) + 1];
                ReadMore(data, 0, data.Length);
                return Write(head[1], data[..^1]);
            }

            // n PP data chk
            ReadMore(one, 0, 1);
            byte number = one[0];
            if (b0 == 0 && (number == 0xFE || number == 0xFD || number == 0xFF || number == 0xE5))
            {
                ReadMore(one, 0, 1);
                return ControlFrame(number);
            }
            var body = new byte[b0 + 1];
            ReadMore(body, 0, body.Length);
            return Write(number, body[..^1]);
        }

        private byte[] Write(byte number, byte[] data) => number == 0xE0 ? mSensor.Image() : mSensor.Write(number, data);

        /// <summary>00 FE probe, 00 FD leave fieldbus, 00 FF quit to request mode, 00 E5 lines.</summary>
        private byte[] ControlFrame(byte number)
        {
            switch (number)
            {
                case 0xFE:
                    return mSensor.Mode == SensorMode.Request ? SensorModel.Reject(SensorModel.NotInParameterMode) : SensorModel.Ack();
                case 0xFD:
                    return SensorModel.Ack();
                case 0xFF:
                    mSensor.Mode = SensorMode.Request;
                    return SensorModel.Ack();
                default:
                    return mSensor.Lines();
            }
        }
    }
}
