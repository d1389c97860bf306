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
using LORVINOR.VsxProtocolDriver.VsxFactory;
using Xunit;
using ZstdSharp;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.Tests.Part002
{
    /// <summary>
    /// Part 003's parser, its processors and its PxV layer are process-wide singletons: tests that
    /// use them share this collection, which runs on its own, after the tests that run in parallel.
    /// </summary>
    [CollectionDefinition("DorbeVex Parser", DisableParallelization = true)]
    public class DorbeVexParserCollection
    {
    }

    /// <summary>
    /// A PxV sensor on a loopback port: a small parameter table (with its compressed description in
    /// 0xE200), answering the mode, read and write frames of one connection.
    /// </summary>
    public sealed class PxvSensorPeer : IDisposable
    {
        public readonly ConcurrentDictionary<uint, byte[]> Parameters = new ConcurrentDictionary<uint, byte[]>();
        public readonly int Port;
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Task _run;
        private TcpClient _server;

        private const string Description =
            "<SENSOR Type=\"PXV\" Name=\"\" Firmware=\"\">" +
            "<SETTINGS Version=\"1\"><CONFIGURATION Id=\"General\" Type=\"Default\">" +
            "<PARAMETER Id=\"0x980001\" Value=\"0\" Visible=\"1\" Type=\"Spinbox\" ValueType=\"uint\"/>" +
            "<PARAMETER Id=\"0x980002\" Value=\"0\" Visible=\"1\" Type=\"Spinbox\" ValueType=\"uint\"/>" +
            "<PARAMETER Id=\"0x030001\" Value=\"\" Visible=\"1\" Type=\"Textbox\" ValueType=\"string\"/>" +
            "<PARAMETER Id=\"0x270001\" Value=\"0\" Visible=\"1\" Type=\"Spinbox\" ValueType=\"uint\"/>" +
            "</CONFIGURATION></SETTINGS>" +
            "<STRUCTURE><ELEMENT Id=\"General\"/></STRUCTURE>" +
            "<VERSION Version=\"2.0\"><FEATURE Id=\"SecureFirmwareUpdate\" ParameterAccess=\"NNNNN\"/></VERSION>" +
            "<MAPPINGS>" +
            "<PARAMETER Id=\"0x9800\" Size=\"1\"><CONTROL Id=\"0x980001\" LeftShift=\"0\" BitSize=\"4\"/><CONTROL Id=\"0x980002\" LeftShift=\"4\" BitSize=\"4\"/></PARAMETER>" +
            "<PARAMETER Id=\"0x0300\" Size=\"8\"><CONTROL Id=\"0x030001\"/></PARAMETER>" +
            "<PARAMETER Id=\"0x2700\" Size=\"1\"><CONTROL Id=\"0x270001\"/></PARAMETER>" +
            "</MAPPINGS></SENSOR>";

        public PxvSensorPeer()
        {
            using (var compressor = new Compressor())
            {
                Parameters[0xE200] = compressor.Wrap(Encoding.UTF8.GetBytes(Description)).ToArray();
            }
            Parameters[0x9800] = new byte[] { 0x00 };
            Parameters[0x2700] = new byte[] { 0x01 };
            Parameters[0x0300] = Encoding.UTF8.GetBytes("PXV-7\0\0\0");

            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _run = Task.Run(async () =>
            {
                _server = await _listener.AcceptTcpClientAsync();
                _listener.Stop();
                Run(_server.GetStream());
            });
        }

        public void Dispose()
        {
            _listener.Stop();
            _server?.Dispose();
            _run.Wait(5000);
        }

        private void Run(NetworkStream stream)
        {
            bool parameterMode = false;
            byte[] Take(int count)
            {
                var buffer = new byte[count];
                stream.ReadExactly(buffer, 0, count);
                return buffer;
            }
            void Send(params byte[] frame) => stream.Write(frame.Append(frame.Aggregate((byte)0, (a, b) => (byte)(a ^ b))).ToArray());

            try
            {
                int first;
                while ((first = stream.ReadByte()) >= 0)
                {
                    if (first == 0x00)                                   // probe 00 FE, leave 00 FD / 00 FF
                    {
                        parameterMode &= Take(2)[0] != 0xFF;
                        Send(0x00, parameterMode ? (byte)0xAC : (byte)0x53, 0x00);
                    }
                    else if (first >= 0xA8 && first <= 0xAB)             // parameter mode
                    {
                        Take(1);
                        parameterMode = true;
                        Send((byte)first, 0xAC, 0x00);
                    }
                    else if ((first & 0x80) != 0)                        // read: 80 PP / 84 PP SS 00 00 00
                    {
                        byte[] rest = Take((first & 0x7F) + 2);
                        uint id = (uint)(rest[0] << 8) | (first == 0x84 ? rest[1] : 0u);
                        if (!Parameters.TryGetValue(id, out byte[] value))
                            Send(0x81, 0x53, 0x06);                      // unknown index
                        else if (value.Length < 127)
                            Send(new byte[] { (byte)(0x80 | value.Length), rest[0] }.Concat(value).ToArray());
                        else
                            Send(new byte[] { 0xFF, rest[0] }.Concat(BitConverter.GetBytes(value.Length)).Concat(value).ToArray());
                    }
                    else                                                 // write: len PP data
                    {
                        byte[] rest = Take(first + 2);
                        Parameters[(uint)rest[0] << 8] = rest.Skip(1).Take(first).ToArray();
                        Send(0x81, 0xAC, 0x00);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Part 003's parser (a process-wide singleton) connected to a <see cref="PxvSensorPeer"/>.
    /// </summary>
    public sealed class DeviceSideFixture : IDisposable
    {
        public readonly PxvSensorPeer Sensor = new PxvSensorPeer();
        public readonly IParser Parser;
        private readonly TcpClient _client = new TcpClient();
        private readonly string _configHome = Path.Combine(Path.GetTempPath(), "part002-" + Guid.NewGuid().ToString("N"));

        public ConcurrentDictionary<uint, byte[]> Parameters => Sensor.Parameters;

        public DeviceSideFixture()
        {
            // The resource manager unpacks into the application data folder; keep it in a temp folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
            _client.Connect(IPAddress.Loopback, Sensor.Port);
            Parser = LORVINOR.VsxProtocolDriver.DorbeVex.Parser.create(TcpManager.Create(_client));
            Assert.NotNull(Parser);
            Parser.Sensor = SensorEnum.PXV;
            Parser.ConnectionInterface = InterfaceEnum.RS485;
            Parser.LoadParameterData();
        }

        public void Dispose()
        {
            Parser.Destroy();
            _client.Dispose();
            Sensor.Dispose();
            try
            {
                Directory.Delete(_configHome, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Sends one XML request (type 1) and returns the payload of the reply as text.
        /// </summary>
        public string Ask(string xml)
        {
            byte[] request = Encoding.UTF8.GetBytes(xml);
            byte[] header = new byte[] { (byte)'P', (byte)'F', 1, 0, 1, 0, 0x11, 0x00 }.Concat(BitConverter.GetBytes(request.Length)).ToArray();
            Parser.Write(header.Concat(request).ToArray(), 0, header.Length + request.Length);

            var reply = Task.Run(() => Encoding.Latin1.GetString(Read(BitConverter.ToInt32(Read(12), 8))));
            Assert.True(reply.Wait(10000), "no reply");
            return reply.Result;
        }

        private byte[] Read(int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = Parser.Read(buffer, read, count - read);
                Assert.True(n > 0, "parser closed");
                read += n;
            }
            return buffer;
        }
    }

    /// <summary>
    /// The factory's requests read by part 003, the device side, and 003's replies read back by the
    /// factory's readers.
    /// </summary>
    [Collection("DorbeVex Parser")]
    public class DeviceSideRequestTests : IClassFixture<DeviceSideFixture>
    {
        private readonly DeviceSideFixture _device;

        public DeviceSideRequestTests(DeviceSideFixture device)
        {
            _device = device;
        }

        [Fact]
        public void GetSingleParameter_IsAnsweredFromTheSensor()
        {
            _device.Parameters[0x9800] = new byte[] { 0x31 };

            string reply = _device.Ask(VsxSendDataFunctions.CreateGetSpecificSingleParameterMessage(1, 1, "General", "0x980002", "", "PXV"));

            var (ok, node, _) = VsxReceiveDataFunctions.LoadGetSingleOrConfigDataNode(reply);
            Assert.True(ok);
            Assert.Equal("3", node.SelectSingleNode("//PARAMETER[@Id='0x980002']/@Value").Value);
        }

        [Fact]
        public void SetSingleParameter_IsWrittenToTheSensor()
        {
            _device.Parameters[0x9800] = new byte[] { 0x31 };
            _device.Ask(VsxSendDataFunctions.CreateGetMessage(Modifiers.GetAllData));

            string reply = _device.Ask(VsxSendDataFunctions.CreateSetSingleDataMessage("1", "1", "General", "0x980002", "6", "PXV"));

            Assert.Equal(new byte[] { 0x61 }, _device.Parameters[0x9800]);    // low nibble kept
            Assert.Equal(Modifiers.SetData, VsxReceiveDataFunctions.LoadDeviceInfosAndModifier(reply).Item3);
        }

        [Fact]
        public void SetParameterList_InTheDriversListShape_IsWrittenToTheSensor()
        {
            _device.Parameters[0x9800] = new byte[] { 0x00 };
            _device.Ask(VsxSendDataFunctions.CreateGetMessage(Modifiers.GetAllData));
            var list = new XmlDocument();
            list.LoadXml("<Parameters Version=\"1\"><Config Id=\"General\" Version=\"1\">" +
                         "<Parameter Id=\"0x980001\" Value=\"4\"/><Parameter Id=\"0x980002\" Value=\"9\"/></Config></Parameters>");

            var (ok, request, _) = VsxSendDataFunctions.CreateSetParameterListMessage(list, "PXV");
            Assert.True(ok);
            _device.Ask(request);

            Assert.Equal(new byte[] { 0x94 }, _device.Parameters[0x9800]);
        }

        [Fact]
        public void SavedParameterFile_IsWrittenBackToTheSensor()
        {
            string file = Path.Combine(Path.GetTempPath(), "part002-set-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                _device.Parameters[0x9800] = new byte[] { 0x52 };
                string reply = _device.Ask(VsxSendDataFunctions.CreateGetMessage(Modifiers.GetAllData));
                Assert.True(VsxReceiveDataFunctions.SaveFileData(reply, "PXV", file, false, 4).Item1);
                _device.Parameters[0x9800] = new byte[] { 0x00 };
                _device.Ask(VsxSendDataFunctions.CreateGetMessage(Modifiers.GetAllData));

                var (ok, request, _) = VsxSendDataFunctions.CreateSetAllParametersMessage(file, LORVINOR.Types.DeviceConnection.ProtocolType.Binary, true);
                Assert.True(ok);
                _device.Ask(request);

                Assert.Equal(new byte[] { 0x52 }, _device.Parameters[0x9800]);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void KeepAliveAndLogRequests_AreAnsweredUnderTheNamesTheFactoryDispatches()
        {
            string echo = _device.Ask(VsxSendDataFunctions.CreateSendSessionKeepAliveMessage());
            string logSet = _device.Ask(VsxSendDataFunctions.CreateSetLogMessageValueMessage(5));
            string logGet = _device.Ask(VsxSendDataFunctions.CreateGetMessage(Modifiers.LogConfigGet));

            Assert.Equal(Modifiers.Echo, VsxReceiveDataFunctions.LoadDeviceInfosAndModifier(echo).Item2);
            var (_, logModifier, logLastModifier, _, _, _, _, _) = VsxReceiveDataFunctions.LoadDeviceInfosAndModifier(logSet);
            Assert.Equal((Modifiers.LogRequest, Modifiers.LogReply), (logModifier, logLastModifier));
            Assert.Equal(5, VsxReceiveDataFunctions.LoadGetLog(logSet).Item2);
            Assert.Equal((true, 0, ""), VsxReceiveDataFunctions.LoadGetLog(logGet));
        }
    }
}
