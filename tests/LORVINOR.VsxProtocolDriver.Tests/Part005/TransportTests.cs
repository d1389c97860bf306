/*
 * Connects a TcpClient to a loopback listener and drives a VsxTransport on the client end, while
 * the test writes or reads raw bytes on the server end. Sent frames are compared byte by byte with
 * the expected frame. Reading must skip junk before a frame start and accept either byte order of
 * the start. It must throw IOException when no start appears within the header position tolerance
 * or when the length field is negative.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.IO;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part005
{
    /// <summary>
    /// VsxTransport over a loopback TCP pair: the frame it writes (header, package id, payload) and
    /// how it reads frames back (the "PF"/"FP" start, bytes before it, negative lengths).
    /// </summary>
    public sealed class TransportTests : IDisposable
    {
        private readonly TcpClient _client;
        private readonly TcpClient _server;
        private readonly NetworkStream _serverStream;
        /// <summary>
        /// Every socket wait gets this token, so a frame that never comes ends the test after 20
        /// seconds.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        public TransportTests()
        {
            // Port 0 lets the system pick a free port. The listener is stopped once the one
            // connection the tests need is accepted.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _client = new TcpClient();
            _client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            _server = listener.AcceptTcpClient();
            listener.Stop();
            _serverStream = _server.GetStream();
        }

        public void Dispose()
        {
            _client.Dispose();
            _server.Dispose();
            _cts.Dispose();
        }

        private VsxTransport ClientTransport(int tolerance = 400000)
        {
            return new VsxTransport(new TcpClientAdapter(_client)) { HeaderPositionTolerance = tolerance };
        }

        /// <summary>
        /// The caller chooses the start bytes, and length overrides the length field, which allows
        /// a negative value. Byte 3 stays 0.
        /// </summary>
        private static byte[] Frame(byte m0, byte m1, ushort type, ushort id, byte[] payload, int? length = null)
        {
            var frame = new byte[12 + payload.Length];
            frame[0] = m0;
            frame[1] = m1;
            frame[2] = 4;
            BitConverter.GetBytes(type).CopyTo(frame, 4);
            BitConverter.GetBytes(id).CopyTo(frame, 6);
            BitConverter.GetBytes(length ?? payload.Length).CopyTo(frame, 8);
            payload.CopyTo(frame, 12);
            return frame;
        }

        private static async Task<byte[]> ReadExactly(Stream stream, int count, CancellationToken ct)
        {
            var buffer = new byte[count];
            await stream.ReadExactlyAsync(buffer, 0, count, ct);
            return buffer;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task SendMessage_WritesHeaderPackageIdAndPayload(bool sendOnePackage)
        {
            var transport = ClientTransport();
            transport.SendMessage(new VsxXmlMessage(0x1234, true) { Xml = "<VSX/>" }, sendOnePackage);

            byte[] frame = await ReadExactly(_serverStream, 12 + 6, _cts.Token);

            // The start bytes are 0x50 0x46, then version 1.0, type 1, id 0x1234 as 34 12, and
            // length 6. Both values of sendOnePackage must put the same bytes on the wire.
            Assert.Equal(new byte[] { 0x50, 0x46, 1, 0, 1, 0, 0x34, 0x12, 6, 0, 0, 0 }, frame[..12]);
            Assert.Equal("<VSX/>", Encoding.ASCII.GetString(frame, 12, 6));
        }

        [Theory]
        [InlineData(0x46, 0x50, 0)]
        [InlineData(0x50, 0x46, 5)]
        public async Task ReadRequest_SkipsBytesBeforeTheFrameStart(byte m0, byte m1, int garbage)
        {
            var transport = ClientTransport();
            var junk = new byte[garbage];
            Array.Fill(junk, (byte)0x33);
            await _serverStream.WriteAsync(junk, _cts.Token);
            await _serverStream.WriteAsync(Frame(m0, m1, 1, 5, Encoding.ASCII.GetBytes("abc")), _cts.Token);

            byte[] frame = await transport.ReadRequestAsync(_cts.Token);

            Assert.Equal(5, BitConverter.ToUInt16(frame, 6));
            Assert.Equal("abc", Encoding.ASCII.GetString(frame, 12, 3));
        }

        [Fact]
        public async Task ReadRequest_WithoutFrameStartWithinTolerance_Throws()
        {
            // Forty zero bytes hold no frame start, and a tolerance of 10 stops the search before
            // the data runs out.
            var transport = ClientTransport(tolerance: 10);
            await _serverStream.WriteAsync(new byte[40], _cts.Token);

            await Assert.ThrowsAsync<IOException>(() => transport.ReadRequestAsync(_cts.Token));
        }

        [Fact]
        public async Task ReadRequest_NegativeLength_Throws()
        {
            var transport = ClientTransport();
            // A length of -1 is written as FF FF FF FF, and reading it must throw.
            await _serverStream.WriteAsync(Frame(0x50, 0x46, 1, 1, Array.Empty<byte>(), -1), _cts.Token);

            await Assert.ThrowsAsync<IOException>(() => transport.ReadRequestAsync(_cts.Token));
        }
    }
}
