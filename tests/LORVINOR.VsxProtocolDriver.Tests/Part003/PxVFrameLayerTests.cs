/*
 * Checks PxVFrameLayer framing over a real loopback TCP connection: the test side reads what the
 * layer sends and writes back a sensor answer. sendRequest blocks until the answer arrives, so
 * each request runs on a pool thread. Meanwhile the test reads and writes on the other socket,
 * then waits at most five seconds for the result.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using LORVINOR.VsxProtocolDriver.DorbeVex;
using LORVINOR.VsxProtocolDriver.DorbeVex.Communication;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part003
{
    /// <summary>
    /// PxVFrameLayer over a TcpManager on a loopback pair; the test plays the sensor on the other
    /// end: the checksum it appends, the short and extended parameter answers.
    /// </summary>
    public sealed class PxVFrameLayerTests : IDisposable
    {
        private readonly TcpClient _client;
        private readonly TcpClient _server;
        private readonly NetworkStream _sensor;
        private readonly TcpManager _link;
        private readonly PxVFrameLayer _frameLayer;

        public PxVFrameLayerTests()
        {
            // Port 0 lets the system pick a free port. The listener stops after the single accept,
            // since only one connection is needed.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _client = new TcpClient();
            _client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            _server = listener.AcceptTcpClient();
            listener.Stop();
            _sensor = _server.GetStream();
            // A read that gets nothing fails after five seconds instead of hanging the test run.
            _sensor.ReadTimeout = 5000;
            _link = TcpManager.Create(_client);
            _frameLayer = PxVFrameLayer.create(_link);
        }

        public void Dispose()
        {
            _client.Dispose();
            _server.Dispose();
        }

        private byte[] SensorReads(int count)
        {
            var buffer = new byte[count];
            _sensor.ReadExactly(buffer, 0, count);
            return buffer;
        }

        /// <summary>
        /// XOR of all bytes, starting from 0; the parameter answer checksums below are built with
        /// it.
        /// </summary>
        private static byte Xor(byte[] bytes) => bytes.Aggregate((byte)0, (a, b) => (byte)(a ^ b));

        [Theory]
        [InlineData(new byte[] { 0xF4 }, 0x0B)]              // one byte: the inverted byte
        [InlineData(new byte[] { 0x00, 0xFE }, 0xFE)]        // more bytes: XOR of all
        public void StdRequest_AppendsChecksumAndReadsAcceptedLength(byte[] request, byte checksum)
        {
            // Four is the answer length the request accepts, and the answer written below has
            // exactly four bytes.
            var pending = Task.Run(() => _frameLayer.sendRequest(new PxVRequest(request, new[] { 4 }, PxVRequest.RequestType.stdRequest)));

            Assert.Equal(request.Append(checksum).ToArray(), SensorReads(request.Length + 1));
            byte[] answer = { 0x00, 0xAC, 0x00, 0xAC };
            _sensor.Write(answer);

            Assert.True(pending.Wait(5000));
            Assert.Equal(Request.RequestStatus.success, pending.Result.mStatus);
            Assert.Equal(answer, pending.Result.mResponseData);
        }

        [Theory]
        [InlineData(126)]   // [h = 0x80 | n][id][payload][chk]
        [InlineData(127)]   // [0xFF][id][n u32 LE][payload][chk]
        public void ParameterRead_ShortAndExtendedAnswers(int payloadLength)
        {
            var pending = Task.Run(() => _frameLayer.sendRequest(new PxVRequest(new byte[] { 0x80, 0xE2 }, null, PxVRequest.RequestType.Parameter)));
            // 0x80 ^ 0xE2 is 0x62, the checksum of the two request bytes.
            Assert.Equal(new byte[] { 0x80, 0xE2, 0x80 ^ 0xE2 }, SensorReads(3));

            byte[] payload = Enumerable.Range(0, payloadLength).Select(i => (byte)(i * 7)).ToArray();
            // For 126 the header is 0xFE, 0xE2 (0x80 | 126). From 127 on, the length moves into
            // four bytes after 0xFF and the id.
            byte[] header = payloadLength < 127
                ? new byte[] { (byte)(0x80 | payloadLength), 0xE2 }
                : new byte[] { 0xFF, 0xE2 }.Concat(BitConverter.GetBytes(payloadLength)).ToArray();
            byte[] frame = header.Concat(payload).ToArray();
            // The checksum covers the header and the payload together.
            _sensor.Write(frame.Append(Xor(frame)).ToArray());

            Assert.True(pending.Wait(5000));
            PxVRequest answer = pending.Result;
            Assert.Equal(Request.RequestStatus.success, answer.mStatus);
            Assert.Equal(frame, answer.mResponseData);                 // the checksum byte is stripped
            Assert.Equal((uint)payloadLength, answer.responseLength);  // what SetParameters copies
            // GetPayload drops the header in both the short and the extended form.
            Assert.Equal(payload, new PxvMessage(answer.mResponseData).GetPayload());
        }
    }
}
