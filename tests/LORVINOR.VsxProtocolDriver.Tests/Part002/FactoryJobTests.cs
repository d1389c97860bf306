using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.VsxFactory;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part002
{
    /// <summary>
    /// VsxProtocolFactory jobs over its PxV path (Parameter_Transmission_Protocol over TCP: part
    /// 005's DorbeVex client, part 003's parser) against a <see cref="PxvSensorPeer"/>.
    /// </summary>
    [Collection("DorbeVex Parser")]
    public sealed class FactoryJobTests : IDisposable
    {
        private readonly PxvSensorPeer _sensor = new PxvSensorPeer();
        private readonly VsxProtocolFactory _factory = new VsxProtocolFactory();
        private readonly string _configHome = Path.Combine(Path.GetTempPath(), "part002-" + Guid.NewGuid().ToString("N"));

        public FactoryJobTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
            var (connected, error) = _factory.ConnectEthernetDevice("127.0.0.1", _sensor.Port, "PXV",
                DeviceConnection.Type.Parameter_Transmission_Protocol, 0, 5000);
            Assert.True(connected, error.Message);
        }

        public void Dispose()
        {
            _factory.DisconnectAll();
            _sensor.Dispose();
            try
            {
                Directory.Delete(_configHome, true);
            }
            catch (IOException)
            {
            }
        }

        [Fact]
        public void GetAllParameters_RaisesStructureAndSettingsInTheDelegatesOrder()
        {
            _sensor.Parameters[0x9800] = new byte[] { 0x52 };
            var received = new TaskCompletionSource<(XmlNode Structure, XmlNode Settings, DataModifier Modifier)>();
            _factory.GetAllDataReceived += (structure, settings, modifier, _) => received.TrySetResult((structure, settings, modifier));

            Assert.True(_factory.GetAllParametersFromSensor(16).Item1);

            Assert.True(received.Task.Wait(10000), "no parameters received");
            var (structure, settings, modifier) = received.Task.Result;
            Assert.Equal(("STRUCTURE", "SETTINGS"), (structure.Name, settings.Name));
            Assert.Equal(DataModifier.DisplayParameterFile, modifier);
            Assert.Equal("5", settings.SelectSingleNode("//PARAMETER[@Id='0x980002']/@Value").Value);
            Assert.Equal("PXV-7", _factory.CurrentDeviceInformation.SensorName);
        }

        [Fact]
        public void GetSensorVersion_RaisesTheXmlVersionAndTheFeatures()
        {
            var received = new TaskCompletionSource<(float XmlVersion, System.Collections.Hashtable Features)>();
            _factory.VersionReceived += (xmlVersion, features, _) => received.TrySetResult((xmlVersion, features));

            Assert.True(_factory.GetSensorVersion(18).Item1);

            Assert.True(received.Task.Wait(10000), "no version received");
            Assert.Equal(2.0f, received.Task.Result.XmlVersion);
            Assert.Equal("NNNNN", received.Task.Result.Features[LORVINOR.Foundation.Protocol.Xml.Vsx.Features.SecureFirmwareUpdate]);
        }

        [Fact]
        public void SetSingleData_WritesTheSensorAndIsAnswered()
        {
            var answered = new TaskCompletionSource<bool>();
            _factory.GetAllDataReceived += (_, _, _, _) => answered.TrySetResult(true);
            _factory.AcceptDataReceived += _ => answered.TrySetResult(true);

            Assert.True(_factory.SetSingleData("1", "1", "General", "0x980002", "6", 17).Item1);

            Assert.True(answered.Task.Wait(10000), "no answer");
            Assert.Equal(new byte[] { 0x60 }, _sensor.Parameters[0x9800]);   // the other control's bits as read at connect
        }
    }
}
