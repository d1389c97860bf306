/*
 * Drives a PxvStandIn through its Factory and checks what comes back. Answers arrive either as
 * factory events, caught by a TaskCompletionSource with a bounded wait, or as messages taken with
 * NextXml, Next and NextImage. AllData asks for all parameters and returns the settings node.
 * After a write, the test waits for its SetData or Command reply before the next step, so a later
 * reread sees the write.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.Types;
using LORVINOR.VsxProtocolDriver.VsxFactory;
using Xunit;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.Tests.Part003
{
    /// <summary>
    /// The PxV (DorbeVex) jobs end to end: VsxProtocolFactory over Parameter_Transmission_Protocol
    /// (part 005's DorbeVex client, part 003's parser and processors, TcpManager) against the
    /// stand-in sensor stubs/PxvSensor. Values are computed by the stand-in from its parameters
    /// (stubs/PxvSensor/parameters.txt: exposure 1000, LED current 400, image 160 x 120, code band
    /// stripes placed by X = 10000). 003's parser is a process-wide singleton.
    /// </summary>
    [Collection("DorbeVex Parser")]
    public sealed class PxvSensorJobTests
    {
        private const string General = "General";

        /// <summary>
        /// The leading // searches from the root of the node's document, not only below node. A
        /// missing parameter gives null, so Assert.Equal fails instead of throwing.
        /// </summary>
        internal static string Value(XmlNode node, string id) =>
            node.SelectSingleNode($"//PARAMETER[@Id='{id}']/@Value")?.Value;

        internal static XmlNode AllData(PxvStandIn sensor)
        {
            var received = new TaskCompletionSource<XmlNode>();
            // Only the settings argument is kept. Once the first event has completed the task,
            // TrySetResult ignores any later one.
            GetAllDataReceivedEventHandler handler = (structure, settings, modifier, packageId) => received.TrySetResult(settings);
            sensor.Factory.GetAllDataReceived += handler;
            try
            {
                // Item1 is only the send result; the data itself comes through the event.
                Assert.True(sensor.Factory.GetAllParametersFromSensor().Item1);
                Assert.True(received.Task.Wait(10000), "no parameters received");
                return received.Task.Result;
            }
            finally
            {
                // The handler is removed in finally, so repeated calls on one factory do not stack
                // handlers, even when an assert throws.
                sensor.Factory.GetAllDataReceived -= handler;
            }
        }

        [Fact]
        public void Connect_CreatesTheSensorFromItsDescription()
        {
            using var sensor = new PxvStandIn("PXV");
            // The connection's error message is shown if the connect failed.
            Assert.True(sensor.Connection.Connected, sensor.Connection.Error.Message);

            // The description's type (PGV), not the type asked for (PXV), and its configurations.
            sensor.Send("<VSX><FUNCTION Modifier=\"GetDataNoReply\"/><CONFIGURATION Id=\"Measurement\"/></VSX>");
            // GetDataNoReply asks for one configuration, and its reply is picked out by the
            // ConfigDataReply marker.
            XmlDocument reply = sensor.NextXml("ConfigDataReply");
            Assert.Equal("PGV", reply.SelectSingleNode("//SENSOR/@Type").Value);
            Assert.NotNull(reply.SelectSingleNode("//CONFIGURATION[@Id='Measurement']/PARAMETER[@Id='PgvStartRequest']"));
        }

        [Fact]
        public void GetAllParameters_ReadsEveryMappedParameterFromTheSensor()
        {
            using var sensor = new PxvStandIn();

            XmlNode settings = AllData(sensor);

            Assert.Equal("PGV100-STANDIN", Value(settings, "0x030001"));   // 0x0300, a string
            Assert.Equal("7.2.1", Value(settings, "0x070001"));
            Assert.Equal("3600", Value(settings, "0xAB0001"));             // 0x AB00, 16 bit
            Assert.Equal("101", Value(settings, "0x410002"));              // second byte of 0x4100 (55 65 40 7F)
            Assert.Equal("127", Value(settings, "0x410004"));
        }

        [Fact]
        public void GetSingleParameter_IsAnsweredFromTheSensor()
        {
            using var sensor = new PxvStandIn();
            var received = new TaskCompletionSource<XmlNode>();
            sensor.Factory.GetSingleDataReceived += (node, packageId) => received.TrySetResult(node);

            Assert.True(sensor.Factory.GetSpecificSingleParameter(1, 1, General, "0x410002").Item1);

            Assert.True(received.Task.Wait(10000), "no parameter received");
            Assert.Equal("101", Value(received.Task.Result, "0x410002"));   // second byte of 0x4100
        }

        [Fact]
        public void SetSingleData_ReachesTheSensorAndComesBack()
        {
            using var sensor = new PxvStandIn();
            AllData(sensor);

            Assert.True(sensor.Factory.SetSingleData("1", "1", General, "0x240001", "2500").Item1);
            // Waits for the set's reply, so the reread below follows the write.
            sensor.NextXml("SetData");

            // read again from the sensor
            Assert.Equal("2500", Value(AllData(sensor), "0x240001"));
        }

        [Fact]
        public void SetParameterList_WritesEveryValueAndKeepsTheOtherFieldsOfTheSensorsParameter()
        {
            using var sensor = new PxvStandIn();
            AllData(sensor);
            var list = new XmlDocument();
            list.LoadXml("<Parameters Version=\"1\"><Config Id=\"General\" Version=\"1\">" +
                         "<Parameter Id=\"0x410001\" Value=\"4\"/><Parameter Id=\"0x240001\" Value=\"2500\"/></Config></Parameters>");

            // 0x410001 and 0x410002 share parameter 0x4100. Writing the first to 4 must leave the
            // second at 101.
            Assert.True(sensor.Factory.SetMultipleParameters(list).Item1);

            XmlNode settings = AllData(sensor);
            Assert.Equal(("4", "101", "2500"), (Value(settings, "0x410001"), Value(settings, "0x410002"), Value(settings, "0x240001")));
        }

        [Fact]
        public void SavedSettingsFile_IsWrittenBackToTheSensor()
        {
            using var sensor = new PxvStandIn();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            var saved = new TaskCompletionSource<bool>();
            sensor.Factory.SaveDataOnHddReceived += packageId => saved.TrySetResult(true);
            // The file is saved before the change, so it holds the value 1000 that the reread
            // expects.
            Assert.True(sensor.Factory.SaveSettingsToFile(file).Item1);
            Assert.True(saved.Task.Wait(10000), "no file saved");
            Assert.True(sensor.Factory.SetSingleData("1", "1", General, "0x240001", "2500").Item1);
            sensor.NextXml("SetData");

            // Writing the file back overwrites the 2500 that was just set.
            Assert.True(sensor.Factory.SetAllParameters(file).Item1);

            File.Delete(file);
            Assert.Equal("1000", Value(AllData(sensor), "0x240001"));
        }

        [Fact]
        public void KeepAliveAndLogLevel_AreAnsweredUnderTheNamesTheFactoryDispatches()
        {
            using var sensor = new PxvStandIn();
            var echo = new TaskCompletionSource<bool>();
            var logLevel = new TaskCompletionSource<int>();
            sensor.Factory.EchoReceived += packageId => echo.TrySetResult(true);
            sensor.Factory.GetLogReceived += value => logLevel.TrySetResult(value);

            Assert.True(sensor.Factory.SendSessionKeepAlive().Item1);
            Assert.True(sensor.Factory.SetLogMessageValue(5).Item1);
            Assert.True(sensor.Factory.GetLogMessage().Item1);

            Assert.True(echo.Task.Wait(10000), "no echo");
            // Next takes the LogReply as text; it carries the 5 from the set.
            Assert.Equal(5, VsxReceiveDataFunctions.LoadGetLog(sensor.Next("LogReply")).Item2);   // the set's answer raises no event
            Assert.True(logLevel.Task.Wait(10000), "no log level");
            Assert.Equal(0, logLevel.Task.Result);   // 003 holds no log level: its get answers 0
        }

        [Fact]
        public void Version_GivesTheDescriptionsFeatures()
        {
            using var sensor = new PxvStandIn();
            var received = new TaskCompletionSource<Hashtable>();
            sensor.Factory.VersionReceived += (version, features, packageId) => received.TrySetResult(features);

            Assert.True(sensor.Factory.GetSensorVersion().Item1);

            Assert.True(received.Task.Wait(10000), "no version received");
            Assert.Equal("WWWWW", received.Task.Result[Features.SaveSharpness]);
            Assert.Equal("NNNNN", received.Task.Result[Features.SavePCVBandMasks]);
        }

        [Fact]
        public void GetImage_GivesTheSensorsMonoImage()
        {
            using var sensor = new PxvStandIn();
            AllData(sensor);   // the image parameters (0xE000) the request sends

            // GetImage is a control rather than a parameter id, and writing it like any value
            // triggers the request.
            Assert.True(sensor.Factory.SetSingleData("1", "1", General, "GetImage", "1").Item1);

            // 003 sends the image with the 44-byte region header (VSX type 9)
            var image = Assert.IsType<VsxImageDataRegionMessage>(sensor.NextImage());
            Assert.Equal((160u, 120u, ImageFormat.MONO_8), (image.Width, image.Height, image.ImageType));
            // background: exposure 1000 x LED current 400 / 4000; the code band's dark stripe in the middle
            Assert.Equal(100, image.ImageData[0]);
            // 60 * 160 = 9600 is the first pixel of row 60, the middle of the 120 rows.
            Assert.Equal(25, image.ImageData[60 * 160]);

            // a refresh draws the image it holds again, the same way up
            Assert.True(sensor.Factory.SetSingleData("1", "1", General, "RefreshOverlay", "1").Item1);
            var refreshed = Assert.IsType<VsxImageDataRegionMessage>(sensor.NextImage());
            // This is the same pixel on the refreshed image, so the stripe did not move between
            // the two draws.
            Assert.Equal(25, refreshed.ImageData[60 * 160]);
        }

        [Fact]
        public void GetLines_GivesTheCodeBandEdges()
        {
            using var sensor = new PxvStandIn();

            Assert.True(sensor.Factory.SetSingleData("1", "1", General, "GetLines", "1").Item1);

            // TryTake returns false if no lines arrive within ten seconds.
            Assert.True(sensor.Lines.TryTake(out ILineMulti lines, 10000), "no lines received");
            Assert.Equal(2, lines.Lines.Count);
            // There are 160 points, as many as the image is wide.
            Assert.Equal(160, lines.Lines[0].Points.Count);
            Assert.Equal(45f, lines.Lines[0].Points[0].ImageCoordinate.X);     // 120 / 2 - 120 / 8
            // The second line's last point, index 159.
            Assert.Equal(74f, lines.Lines[1].Points[159].ImageCoordinate.X);
        }

        [Fact]
        public void Command_SavesAndLoadsTheSensorsParameters()
        {
            using var sensor = new PxvStandIn();
            AllData(sensor);
            Assert.True(sensor.Factory.SetSingleData("1", "1", General, "0x240001", "2500").Item1);
            sensor.NextXml("SetData");

            // 17 and 18 are written to the same control, and each write waits for its Command
            // reply.
            Assert.True(sensor.Factory.SetSingleData("1", "1", General, "0xF30001", "17").Item1);   // save
            sensor.NextXml("Function=\"Command\"");
            Assert.True(sensor.Factory.SetSingleData("1", "1", General, "0x240001", "3000").Item1);
            sensor.NextXml("SetData");
            Assert.True(sensor.Factory.SetSingleData("1", "1", General, "0xF30001", "18").Item1);   // load
            sensor.NextXml("Function=\"Command\"");

            // The load restored 2500, undoing the later 3000.
            Assert.Equal("2500", Value(AllData(sensor), "0x240001"));
        }

        [Fact]
        public void Adjust_MeasuresTwoDistancesAndStoresTheCalculation()
        {
            using var sensor = new PxvStandIn();
            AllData(sensor);

            // Step 1 starts the adjustment, which is answered by an Adjust reply and then a Busy
            // status.
            Assert.True(sensor.Factory.SetSingleData("1", "1", General, "0xF80001", "1").Item1);
            sensor.NextXml("Function=\"Adjust\"");
            sensor.NextXml("Busy");
            // Step 2 is written twice: the first answer is CalibrationStatus1, and the second ends
            // with an AllDataReply.
            Assert.True(sensor.Factory.SetSingleData("1", "1", General, "0xF80001", "2").Item1);
            sensor.NextXml("CalibrationStatus1");
            Assert.True(sensor.Factory.SetSingleData("1", "1", General, "0xF80001", "2").Item1);

            // simulated distance 100 x two distances, reread after the calculation
            Assert.Equal("200", Value(sensor.NextXml("AllDataReply"), "0xAD0001"));
        }

        [Fact]
        public void Multiprofile_SelectsTheProfileAndRelaysTheSensorsAnswer()
        {
            using var sensor = new PxvStandIn();
            string file = Path.GetTempFileName();
            var answered = new TaskCompletionSource<bool>();
            sensor.Factory.SaveDataOnSensorReceived += packageId => answered.TrySetResult(true);
            // Names the file before the selection is sent, so the relayed answer has somewhere to
            // be stored.
            sensor.Factory.SaveParametersetToFile(file, 0);

            Assert.True(sensor.Factory.SetSingleData("1", "1", General, "0xFB0001", "2").Item1);

            // The sensor's answer [asked, active, error] is relayed as is, as raw data (VSX type 16):
            // the factory takes it as a valid reply and stores it under the name it was given.
            Assert.True(answered.Task.Wait(10000), "no answer to the profile selection");
            byte[] answer = File.ReadAllBytes(file);
            File.Delete(file);
            // 2 asked, 2 active and 0 error.
            Assert.Equal(new byte[] { 2, 2, 0 }, answer);
        }

        [Fact]
        public void FactoryReset_RestoresTheSensorsFactoryValues()
        {
            using var sensor = new PxvStandIn();
            AllData(sensor);
            Assert.True(sensor.Factory.SetSingleData("1", "1", General, "0x240001", "2500").Item1);
            sensor.NextXml("SetData");
            var reset = new TaskCompletionSource<bool>();
            sensor.Factory.FactoryResetReceived += packageId => reset.TrySetResult(true);

            Assert.True(sensor.Factory.SendFactoryReset().Item1);

            // The reset gets a longer wait, fifteen seconds.
            Assert.True(reset.Task.Wait(15000), "no factory reset answer");
            // The reset restores 1000, the value from before the change.
            Assert.Equal("1000", Value(AllData(sensor), "0x240001"));
        }
    }
}
