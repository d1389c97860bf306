using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using LORVINOR.VsxProtocolDriver.DorbeVex;
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using Xunit;
using ZstdSharp;

namespace LORVINOR.VsxProtocolDriver.Tests.Part003
{
    /// <summary>
    /// One VSX request answered end to end: Parser over a TcpManager whose other end the test
    /// plays as a PxV sensor (modes, parameter reads and writes, the compressed description in
    /// 0xE200). Parser and its processors are process-wide singletons: tests that start one belong
    /// to this collection, so they never run at the same time.
    /// </summary>
    [Collection("DorbeVex Parser")]
    public sealed class ParserTests : IDisposable
    {
        /// <summary>
        /// The sensor side: answers each frame from its mode and its parameter table.
        /// </summary>
        private sealed class SensorPeer
        {
            private readonly NetworkStream _stream;
            private bool _parameterMode;
            public readonly ConcurrentDictionary<uint, byte[]> Parameters = new ConcurrentDictionary<uint, byte[]>();

            public SensorPeer(NetworkStream stream)
            {
                _stream = stream;
            }

            public void Run()
            {
                try
                {
                    int first;
                    while ((first = _stream.ReadByte()) >= 0)
                    {
                        Answer((byte)first);
                    }
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }

            private byte[] Read(int count)
            {
                var buffer = new byte[count];
                _stream.ReadExactly(buffer, 0, count);
                return buffer;
            }

            private void Send(params byte[] frame)
            {
                _stream.Write(frame.Append(frame.Aggregate((byte)0, (a, b) => (byte)(a ^ b))).ToArray());
            }

            private void Answer(byte first)
            {
                if (first == 0x00)                                   // 00 FE probe, 00 FD / 00 FF leave
                {
                    byte command = Read(2)[0];
                    if (command == 0xFF)
                    {
                        _parameterMode = false;
                    }
                    Send(0x00, _parameterMode ? (byte)0xAC : (byte)0x53, 0x00);
                }
                else if (first >= 0xA8 && first <= 0xAB)             // A8 + head address: parameter mode
                {
                    Read(1);
                    _parameterMode = true;
                    Send(first, 0xAC, 0x00);
                }
                else if ((first & 0x80) != 0)                        // 80 PP / 84 PP SS 00 00 00: read
                {
                    byte[] rest = Read((first & 0x7F) + 2);
                    uint id = (uint)(rest[0] << 8) | (first == 0x84 ? rest[1] : 0u);
                    if (!Parameters.TryGetValue(id, out byte[] value))
                    {
                        Send(0x81, 0x53, 0x06);                      // unknown index
                    }
                    else if (value.Length < 127)
                    {
                        Send(new byte[] { (byte)(0x80 | value.Length), rest[0] }.Concat(value).ToArray());
                    }
                    else
                    {
                        Send(new byte[] { 0xFF, rest[0] }.Concat(BitConverter.GetBytes(value.Length)).Concat(value).ToArray());
                    }
                }
                else                                                 // len PP data: write of sub-index 0
                {
                    byte[] rest = Read(first + 2);
                    Parameters[(uint)rest[0] << 8] = rest.Skip(1).Take(first).ToArray();
                    Send(0x81, 0xAC, 0x00);                          // acknowledge
                }
            }
        }

        private readonly TcpClient _client;
        private readonly TcpClient _server;
        private readonly SensorPeer _sensor;
        private readonly Task _sensorTask;
        private readonly string _configHome = Path.Combine(Path.GetTempPath(), "part003-" + Guid.NewGuid().ToString("N"));

        public ParserTests()
        {
            // The resource manager unpacks into the application data folder; keep it in a temp folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _client = new TcpClient();
            _client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            _server = listener.AcceptTcpClient();
            listener.Stop();
            _sensor = new SensorPeer(_server.GetStream());
            _sensorTask = Task.Run(_sensor.Run);
        }

        public void Dispose()
        {
            _client.Dispose();
            _server.Dispose();
            _sensorTask.Wait(5000);
            try
            {
                Directory.Delete(_configHome, true);
            }
            catch (IOException)
            {
            }
        }

        private static byte[] ReadFromParser(IParser parser, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = parser.Read(buffer, read, count - read);
                Assert.True(n > 0, "parser closed");
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// Creates the parser on the test's link and lets it load the sensor's own description.
        /// </summary>
        private IParser StartParser()
        {
            string description = "<SENSOR Type=\"PXV\" Name=\"\" Firmware=\"\">" +
                                 ParameterMappingTests.Settings + ParameterMappingTests.Mappings + "</SENSOR>";
            using (var compressor = new Compressor())
            {
                _sensor.Parameters[0xE200] = compressor.Wrap(Encoding.UTF8.GetBytes(description)).ToArray();
            }
            _sensor.Parameters[0x2700] = new byte[] { 0x01 };
            _sensor.Parameters[0x0300] = Encoding.UTF8.GetBytes("PXV-7\0\0\0");

            IParser parser = Parser.create(TcpManager.Create(_client));
            Assert.NotNull(parser);
            try
            {
                parser.Sensor = SensorEnum.PXV;
                parser.ConnectionInterface = InterfaceEnum.RS485;
                parser.LoadParameterData();
            }
            catch
            {
                parser.Destroy();                                     // the parser is a singleton
                throw;
            }
            return parser;
        }

        /// <summary>
        /// Sends one VSX XML request (type 1) and returns the header and payload of the reply.
        /// </summary>
        private static (byte[] Header, XmlDocument Xml) Ask(IParser parser, string xml)
        {
            byte[] request = Encoding.UTF8.GetBytes(xml);
            byte[] header = new byte[] { (byte)'P', (byte)'F', 1, 0, 1, 0, 0x11, 0x00 }.Concat(BitConverter.GetBytes(request.Length)).ToArray();
            parser.Write(header.Concat(request).ToArray(), 0, header.Length + request.Length);

            var reply = Task.Run(() =>
            {
                byte[] replyHeader = ReadFromParser(parser, 12);
                return (replyHeader, ReadFromParser(parser, BitConverter.ToInt32(replyHeader, 8)));
            });
            Assert.True(reply.Wait(10000), "no reply");
            var doc = new XmlDocument();
            doc.LoadXml(Encoding.Latin1.GetString(reply.Result.Item2));
            return (reply.Result.replyHeader, doc);
        }

        [Fact]
        public void GetData_IsAnsweredFromTheSensorParameter()
        {
            _sensor.Parameters[0x9800] = new byte[] { 0x00 };
            IParser parser = StartParser();
            try
            {
                Assert.Equal(SensorEnum.PCV, parser.Sensor);           // Type="PXV" of the description
                _sensor.Parameters[0x9800] = new byte[] { 0x31 };

                var (header, reply) = Ask(parser,
                    "<VSX><FUNCTION Modifier=\"GetData\"/><CONFIGURATION Id=\"General\"><PARAMETER Id=\"0x980002\"/></CONFIGURATION></VSX>");

                Assert.Equal("PF", Encoding.ASCII.GetString(header, 0, 2));   // what the driver's reader accepts
                Assert.Equal(1, BitConverter.ToUInt16(header, 4));            // XML
                XmlElement parameter = (XmlElement)reply.SelectSingleNode("//PARAMETER[@Id='0x980002']");
                Assert.Equal("3", parameter.GetAttribute("Value"));           // high nibble of 0x31
            }
            finally
            {
                parser.Destroy();
            }
        }

        [Fact]
        public void SetData_WritesTheControlsBitsIntoTheSensorParameter()
        {
            _sensor.Parameters[0x9800] = new byte[] { 0x31 };
            IParser parser = StartParser();
            try
            {
                var (_, reply) = Ask(parser,
                    "<VSX><FUNCTION Modifier=\"SetData\" Reply=\"None\"/><CONFIGURATION Id=\"General\"><PARAMETER Id=\"0x980002\" Value=\"6\"/></CONFIGURATION></VSX>");

                Assert.Equal("SetData", reply.DocumentElement.GetAttribute("Reply"));
                Assert.Equal(new byte[] { 0x61 }, _sensor.Parameters[0x9800]);   // low nibble kept
            }
            finally
            {
                parser.Destroy();
            }
        }
    }
}
