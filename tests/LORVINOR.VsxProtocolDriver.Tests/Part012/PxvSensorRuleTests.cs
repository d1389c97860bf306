using System;
using System.Linq;
using System.Xml;
using Xunit;
using static LORVINOR.VsxProtocolDriver.Tests.Part012.PxvSensorJobTests;

namespace LORVINOR.VsxProtocolDriver.Tests.Part012
{
    /// <summary>
    /// The PxV rules the jobs rest on, through VsxProtocolFactory against stubs/PxvSensor: the
    /// sensor's reject answer, the extended (long) parameter frames, the head address, the position
    /// frame the sensor setting names, and the check byte of position frames.
    /// </summary>
    [Collection("DorbeVex Parser")]
    public sealed class PxvSensorRuleTests
    {
        private const string General = "General";

        [Fact]
        public void RejectedWrite_IsLoggedAndTheSensorKeepsItsValue()
        {
            using var sensor = new PxvStandIn();
            AllData(sensor);

            // 0x0700 is read-only on the sensor: rejected with code 30
            Assert.True(sensor.Factory.SetSingleData("1", "1", General, "0x070001", "9.9.9").Item1);

            var (logged, log, _) = sensor.Factory.LogMessageList.GetElement(10000);
            Assert.True(logged, "no log message");
            // code 30 has no name in 003's error list
            Assert.Contains(">Bad Acknowledge after sending parameter: Parameter 0x07 with </LogData>", log.Log);
            Assert.Equal("7.2.1", Value(AllData(sensor), "0x070001"));
        }

        [Fact]
        public void LongParameter_IsWrittenAndReadInTheExtendedFrame()
        {
            using var sensor = new PxvStandIn();
            AllData(sensor);
            // 150 bytes: written as 7F PP len32 data, answered as FF PP len32 data (200 bytes held)
            string text = string.Concat(Enumerable.Range(0, 15).Select(i => $"line {i:D3}, "));

            Assert.True(sensor.Factory.SetSingleData("1", "1", General, "0x600001", text).Item1);
            sensor.NextXml("SetData");

            Assert.Equal(text, Value(AllData(sensor), "0x600001"));
        }

        [Theory]
        [InlineData(1)]
        [InlineData(3)]
        public void HeadAddress_IsAddedToTheModeLaneAndPositionBytesOnly(int head)
        {
            using var sensor = new PxvStandIn();
            AllData(sensor);

            // written in a parameter frame (no head address in it); from then on the sensor answers
            // only mode, lane, colour and position bytes that carry its new head address
            Assert.True(sensor.Factory.SetSingleData("1", "1", General, "0x200001", head.ToString()).Item1);
            sensor.NextXml("SetData");
            sensor.Send(Function("Measurement", "PgvLaneSelection", "0"));
            sensor.Send(Function("Measurement", "PgvStartRequest"));
            XmlDocument position = sensor.NextXml("position:");
            sensor.Send(Function("Measurement", "PgvStopRequest"));
            sensor.NextXml("PgvStartRequest");

            Assert.Equal("120", Value(position, "PgvYLeftData"));
            Assert.Equal(head.ToString(), Value(AllData(sensor), "0x200001"));
        }

        [Theory]
        [InlineData("1", "PgvXData", "PgvXPosition")]      // frame A (C8, 21 bytes)
        [InlineData("2", "PgvXPosition", "PgvXData")]      // frame B (D0, 61 bytes)
        public void PgvRun_AsksTheFrameTheSensorSettingNames(string protocol, string present, string absent)
        {
            using var sensor = new PxvStandIn();
            AllData(sensor);
            Assert.True(sensor.Factory.SetSingleData("1", "1", General, "0x5D0004", protocol).Item1);
            sensor.NextXml("SetData");

            sensor.Send(Function("Measurement", "PgvStartRequest"));
            XmlDocument position = sensor.NextXml("position:");
            sensor.Send(Function("Measurement", "PgvStopRequest"));

            Assert.NotNull(Value(position, present));
            Assert.Null(Value(position, absent));
            Assert.Null(Value(position, "PgvQualityValue"));   // the description names no data matrix feature
        }

        [Fact]
        public void PositionFrame_CheckByteIsNotChecked()
        {
            // PxVFrameLayer.ChecksumValid computes the XOR and returns true; the PGV worker has no
            // check of its own, so a frame with a wrong check byte is passed on like a good one.
            using var sensor = new PxvStandIn("PGV", "--bad-measurement-checksum");

            sensor.Send(Function("Measurement", "PgvStartRequest"));
            XmlDocument position = sensor.NextXml("position:");
            sensor.Send(Function("Measurement", "PgvStopRequest"));

            Assert.Equal(0, (int.Parse(Value(position, "PgvXData")) - 10000) % 25);
        }
    }
}
