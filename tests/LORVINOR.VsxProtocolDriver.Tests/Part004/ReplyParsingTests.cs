using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using LORVINOR.VsxProtocolDriver.Types;
using LORVINOR.VsxProtocolDriver.VsxFactory;
using Xunit;
using static LORVINOR.VsxProtocolDriver.Tests.Part004.DriverProbe;
using Vsx = LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.Tests.Part004
{
    /// <summary>
    /// What the driver makes of the parameter and status replies the factory hands on.
    /// </summary>
    public class ReplyParsingTests
    {
        private const string Settings =
            "<Parameters Version=\"3\"><Config Id=\"Cam\" Type=\"Camera\" Version=\"2\">" +
            "<Parameter Id=\"Exp\" Name=\"Exposure\" Type=\"Slider\" ValueType=\"Int\" Min=\"1\" Max=\"100\" Value=\"20\" Enable=\"1\" Visible=\"1\" Location=\"./T1/S1/G1\"/>" +
            "<Parameter Id=\"Mode\" Name=\"Mode\" Type=\"ComboBox\" ValueType=\"Int\" Value=\"1\" Enable=\"1\" Visible=\"0\"><Item Id=\"0\" Name=\"Off\"/><Item Id=\"1\" Name=\"On\"/></Parameter>" +
            "</Config></Parameters>";

        private const string Structure =
            "<Structure><Config Id=\"Cam\"><Page Id=\"T1\" Type=\"Tab\" Name=\"Tab one\"><Page Id=\"S1\" Type=\"Subtab\" Name=\"Sub one\">" +
            "<Page Id=\"G1\" Type=\"Group\" Name=\"Group one\"/></Page></Page></Config></Structure>";

        private const string Status =
            "<Status><Config Class=\"Camera\" Version=\"2\"><StatusItem Id=\"Temp\" Name=\"Temperature\" ValueType=\"Int\" Value=\"41\" Timestamp=\"100\"/></Config></Status>";

        private static XmlNode Node(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        [Fact]
        public async Task ParameterReplyOfAnotherCommandIsRejected()
        {
            var driver = NewDriver();
            var request = driver.LoadParameterSetOnDevice(); // expects the stored settings

            Reply(driver, "_vsxFactory_GetAllDataReceived", Node(Structure), Node(Settings), DataModifier.DisplayParameterFile, (ushort)16);
            var (ok, parameters, error) = await request;

            Assert.False(ok);
            Assert.Empty(parameters);
            Assert.Equal("No device data received", error.Message);
        }

        [Theory]
        [InlineData("Cam/T1/S1/G1", "Tab one", "Sub one", "Group one")]
        [InlineData("Cam/T1/S9/G1", "Tab one", "", "")]
        [InlineData("Cam//T1", "Tab one", "", "")]
        [InlineData("Other/T1", "", "", "")]
        public void StructureNamesFollowTheLocationUntilALevelIsMissing(string location, string tab, string subtab, string group)
        {
            Assert.Equal((tab, subtab, group), VsxProtocolDriverImpl.GetStructureNames(Node(Structure), location));
        }

        /// <summary>A DeviceStatus reply also completes the request for all items (GetSensorStatus: Device/Issue11/StatusTests).</summary>
        [Fact]
        public async Task DeviceStatusReplyCompletesTheStatusRequest()
        {
            var driver = NewDriver();
            var request = driver.GetAllDeviceStatusData(); // package id 16

            Reply(driver, "_vsxFactory_DeviceStatusDataReceived", Node(Status), Vsx.Modifiers.DeviceStatus, Vsx.Modifiers.GetSensorStatus, (ulong)7, (ushort)16);
            var (ok, items, _) = await request;

            Assert.True(ok);
            var item = Assert.Single(items);
            Assert.Equal(("Camera", "Temp", "Temperature", (object)41L, 100UL, 7UL), (item.ConfigurationClass, item.StatusItemId, item.Name, item.Value, item.Time, item.SensorTime));
        }

        [Theory]
        [InlineData(nameof(Vsx.Modifiers.GetSensorStatus), DeviceStatusScope.All)]
        [InlineData(nameof(Vsx.Modifiers.DeviceStatus), DeviceStatusScope.Subscribed)]
        public void StatusPushRaisesTheStatusEvent(string modifier, DeviceStatusScope expectedScope)
        {
            var driver = NewDriver();
            var pushes = new List<(DeviceStatusScope, List<IStatusItem>)>();
            driver.OnDeviceStatusReceived += (scope, items) => pushes.Add((scope, items));

            Reply(driver, "_vsxFactory_DeviceStatusDataReceived", Node(Status), Enum.Parse<Vsx.Modifiers>(modifier), Vsx.Modifiers.Status, (ulong)7, (ushort)0);

            var (scope, items) = Assert.Single(pushes);
            Assert.Equal(expectedScope, scope);
            Assert.Equal("Temp", Assert.Single(items).StatusItemId);
        }
    }
}
