/*
 * Feeds reply strings to VsxReceiveDataFunctions and checks the tuples its loaders return, item by
 * item. Most replies are built by XmlMessageFactory and turned back into text through Payload; the
 * others are written inline. Every loader used here returns a success flag first. On failure a
 * loader still fills what it could read, such as settings or default session values, along with an
 * error text.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Xml;
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using LORVINOR.VsxProtocolDriver.DorbeVex.Vsx;
using LORVINOR.VsxProtocolDriver.VsxFactory;
using Xunit;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.Tests.Part002
{
    /// <summary>
    /// The factory's reply readers on replies as part 003 writes them (its XmlMessageFactory), and
    /// on the replies 003 never sends, in the shape the builders and the consuming code use.
    /// </summary>
    public class ReplyReaderTests
    {
        /// <summary>
        /// Holds both SETTINGS and STRUCTURE, so replies built from it pass the structure check
        /// that a later test fails on purpose.
        /// </summary>
        private const string SensorXml =
            "<SENSOR Type=\"PXV\" Name=\"PXV-7\" Firmware=\"1.2\">" +
            "<SETTINGS Version=\"3\"><CONFIGURATION Id=\"General\" Type=\"Default\">" +
            "<PARAMETER Id=\"0x980001\" Value=\"2\" Type=\"Spinbox\" ValueType=\"uint\"/></CONFIGURATION></SETTINGS>" +
            "<STRUCTURE><ELEMENT Id=\"Tab1\"/></STRUCTURE></SENSOR>";

        /// <summary>
        /// Latin1 maps each byte to one character, so the message bytes reach the loaders
        /// unchanged.
        /// </summary>
        private static string Payload(VsxMessage message) => Encoding.Latin1.GetString(message.mData);

        [Theory]
        [InlineData("SetData", DataModifier.SET_ALL_DATA)]
        [InlineData("TaughtInFactory", DataModifier.Undefined)]
        public void ParameterReply_TheRequestItAnswersNamesTheParameterSet(string reply, DataModifier expected)
        {
            string xml = Payload(XmlMessageFactory.GetAllDataReply(reply, SensorXml));

            // Item4 is the modifier. The reply name SetData maps to SET_ALL_DATA, and a name with
            // no mapping leaves it Undefined.
            Assert.Equal(expected, VsxReceiveDataFunctions.LoadGetAllDataNode(xml).Item4);
        }

        [Fact]
        public void ParameterReply_WithoutStructure_IsRefused()
        {
            string xml = Payload(XmlMessageFactory.GetAllDataReply("GetAllData", "<SENSOR><SETTINGS/></SENSOR>"));

            // Settings are still returned even though the reply is refused. Only the missing
            // STRUCTURE makes it fail, and the error text names it.
            var (ok, settings, structure, _, error) = VsxReceiveDataFunctions.LoadGetAllDataNode(xml);

            Assert.False(ok);
            Assert.NotNull(settings);
            Assert.Null(structure);
            Assert.Contains("STRUCTURE", error);
        }

        [Fact]
        public void VersionReply_GivesVersionLinkSpeedAndFeaturesKeyedByEnum()
        {
            string reply = Payload(XmlMessageFactory.GetVersionMsg(
                "<VERSION Version=\"2.5\" LinkSpeed=\"230400\">" +
                "<FEATURE Id=\"SecureFirmwareUpdate\" ParameterAccess=\"WWWWW\"/>" +
                "<FEATURE Id=\"ParameterView\" ParameterAccess=\"NNWWW\"/>" +
                "<FEATURE Id=\"NoSuchFeature\" ParameterAccess=\"WWWWW\"/>" +
                "<FEATURE Id=\"ImageView\"/></VERSION>"));

            // The modifier read from the envelope marks this as version data before
            // LoadVersionSettings reads the body.
            Assert.Equal(Modifiers.VersionData, VsxReceiveDataFunctions.LoadDeviceInfosAndModifier(reply).Item2);
            var (ok, features, xmlVersion, linkSpeed, _) = VsxReceiveDataFunctions.LoadVersionSettings(reply);
            Assert.True(ok);
            Assert.Equal(2.5f, xmlVersion);
            Assert.Equal(230400u, linkSpeed);
            Assert.Equal(2, features.Count);                               // unknown id and missing access passed over
            Assert.Equal("WWWWW", features[Features.SecureFirmwareUpdate]); // the key the firmware update looks up
            Assert.Equal("NNWWW", features[Features.ParameterView]);
        }

        [Fact]
        public void VersionReply_WithoutValues_TakesTheDefaults()
        {
            string reply = Payload(XmlMessageFactory.GetVersionMsg("<VERSION/>"));

            var (ok, features, xmlVersion, linkSpeed, _) = VsxReceiveDataFunctions.LoadVersionSettings(reply);

            Assert.True(ok);
            Assert.Empty(features);
            // With no attributes, the version is 1.0 and the link speed 100000. No FEATURE
            // elements give an empty table.
            Assert.Equal((1.0f, 100000u), (xmlVersion, linkSpeed));
        }

        [Fact]
        public void NetworkSettings_AreReadFromTheElementTheRequestAndTheDeviceUse()
        {
            string request = VsxSendDataFunctions.CreateSetNetworkSettingsMessage("10.1.2.3", "255.255.0.0", "10.1.0.1");
            string fromDevice = Payload(XmlMessageFactory.GetNetworkDataMessage("50005", "115200", "1"));

            // The request string from the send side carries the three addresses in order, and the
            // fifth item stays empty.
            Assert.Equal((true, "10.1.2.3", "255.255.0.0", "10.1.0.1", ""), VsxReceiveDataFunctions.LoadNetworkSettings(request));
            // The device's network message yields success with empty address fields, while an
            // envelope with no settings element fails.
            Assert.Equal((true, "", "", "", ""), VsxReceiveDataFunctions.LoadNetworkSettings(fromDevice));
            Assert.False(VsxReceiveDataFunctions.LoadNetworkSettings("<Vsx Function=\"NetworkSetting\"/>").Item1);
        }

        [Fact]
        public void Reply_ThatIsNoXml_IsRefusedWithTheParserMessage()
        {
            // The tag is not closed, so parsing fails. The loader reports false, and Item8 carries
            // the parser's message.
            var result = VsxReceiveDataFunctions.LoadDeviceInfosAndModifier("<Vsx Function=\"Echo\"");

            Assert.False(result.Item1);
            Assert.NotEmpty(result.Item8);
        }

        [Fact]
        public void LookupAnswers_GiveEachDeviceOnceWithItsConnections()
        {
            string answer =
                "<Vsx Function=\"SensorInformation\"><NETWORK IPAddress=\"127.0.0.1\" Mask=\"255.0.0.0\" Gateway=\"\" " +
                "MacAddress=\"00:0d:81:aa:bb:cc\" Firmware=\"4.1\" Type=\"VSX\" Name=\"Cam\">" +
                "<CONNECTION Id=\"Command\" Port=\"50005\" TransportSecurity=\"Unencrypted\" Authentication=\"Anonymous\" Protocol=\"Xml\" Transport=\"Ethernet\" Type=\"Recipe_Editor\"/>" +
                "<CONNECTION Id=\"Answer\" Port=\"50006\" TransportSecurity=\"Complete,Unencrypted\" Authentication=\"Anonymous\" Protocol=\"Xml\" Transport=\"Ethernet\" Type=\"Recipe_Editor\"/>" +
                "</NETWORK></Vsx>";
            var sender = IPAddress.Loopback;
            // Four answers come from one sender and port: a duplicate, one that does not parse,
            // and one with another MAC whose Answer port is not a number.
            var data = new List<Tuple<IPAddress, int, IVsxMessageBase>>
            {
                Tuple.Create(sender, 50004, (IVsxMessageBase)new VsxXmlMessage { Xml = answer }),
                Tuple.Create(sender, 50004, (IVsxMessageBase)new VsxXmlMessage { Xml = answer }),   // the second challenge's answer
                Tuple.Create(sender, 50004, (IVsxMessageBase)new VsxXmlMessage { Xml = "<Vsx" }),
                Tuple.Create(sender, 50004, (IVsxMessageBase)new VsxXmlMessage { Xml = answer.Replace("50006", "port").Replace("aa:bb:cc", "dd:ee:ff") }),   // a connection that does not parse
            };

            var (ok, devices, _) = VsxReceiveDataFunctions.ParseUdpDeviceList(data);

            Assert.True(ok);
            // Exactly one device remains: the duplicate is not listed twice, and the two broken
            // answers are dropped.
            var device = (Device)Assert.Single(devices);
            // The MAC address comes back upper-case although it was sent lower-case.
            Assert.Equal(("127.0.0.1", "00:0D:81:AA:BB:CC", "4.1", "VSX"), (device.IpAddress, device.MacAddress, device.FirmwareVersion, device.SensorType));
            Assert.Equal(50005, device.DeviceConnectionsList[DeviceConnection.Id.Command].PortNumber);
            // The comma-separated security list is split in the order it was written.
            Assert.Equal(new[] { DeviceConnection.TransportSecurityType.Complete, DeviceConnection.TransportSecurityType.Unencrypted },
                device.DeviceConnectionsList[DeviceConnection.Id.Answer].TransportSecurityTypes);
        }

        /// <summary>A session type the vocabulary does not name is refused (refusals by status: Device/Administration/SessionTests).</summary>
        [Fact]
        public void SessionReply_OfAnUnknownTypeIsRefused()
        {
            var result = VsxReceiveDataFunctions.LoadSessionMessageSettings("<SESSION Type=\"Dance\" Status=\"Ok\"/>");

            // On refusal, the type falls back to Login, the status to Error and Item5 to 0.
            Assert.Equal((false, SessionTypes.Login, SessionStatus.Error, 0u), (result.Item1, result.Item2, result.Item3, result.Item5));
        }

        [Fact]
        public void StatusReply_GivesTheStatusNodeAndTheSensorTime()
        {
            string reply = "<Vsx Function=\"DeviceStatus\" Reply=\"SubscribeSensorStatus\"><STATUS Time=\"123456789012\">" +
                           "<CONFIGURATION Class=\"Power\" Version=\"1\"><StatusItem Id=\"1\" Name=\"U\" ValueType=\"Double\" Value=\"24.1\"/></CONFIGURATION>" +
                           "</STATUS></Vsx>";

            var (ok, status, sensorTime, _) = VsxReceiveDataFunctions.LoadGetSensorStatus(reply);

            Assert.True(ok);
            // 123456789012 exceeds the uint range, so the time is read as a 64-bit unsigned value.
            Assert.Equal(123456789012ul, sensorTime);
            // The returned node is STATUS itself, so its first child is the CONFIGURATION element.
            Assert.Equal("Power", status.FirstChild.Attributes["Class"].Value);
            // Without a STATUS element the reply is refused.
            Assert.False(VsxReceiveDataFunctions.LoadGetSensorStatus("<Vsx Function=\"DeviceStatus\"/>").Item1);
        }

        [Theory]
        [InlineData("<Vsx Function=\"LogRequest\"><LogData Value=\"0x1F\"/></Vsx>", true, 31)]
        [InlineData("<Vsx Function=\"LogRequest\"><LogData/></Vsx>", false, 0)]
        public void LogReply_ValueInDecimalOrHex(string xml, bool ok, int value)
        {
            // 0x1F is read as hex, giving 31. A LogData without a Value fails and returns 0.
            var result = VsxReceiveDataFunctions.LoadGetLog(xml);

            Assert.Equal((ok, value), (result.Item1, result.Item2));
        }

    }
}
