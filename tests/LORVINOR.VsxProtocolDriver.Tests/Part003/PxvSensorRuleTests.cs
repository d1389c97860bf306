using System.Linq;
using Xunit;
using static LORVINOR.VsxProtocolDriver.Tests.Part003.PxvSensorJobTests;

namespace LORVINOR.VsxProtocolDriver.Tests.Part003
{
    /// <summary>
    /// The PxV rules the jobs rest on, through VsxProtocolFactory against stubs/PxvSensor: the
    /// sensor's reject answer and the extended (long) parameter frames.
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
    }
}
