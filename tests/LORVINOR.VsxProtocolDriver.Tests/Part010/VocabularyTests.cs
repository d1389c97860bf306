using System;
using LORVINOR.Foundation.Protocol.Xml;
using LORVINOR.Types;
using LORVINOR.VsxProtocolDriver.Types;
using Xunit;

namespace LORVINOR.VsxProtocolDriver.Tests.Part010
{
    /// <summary>
    /// The wire-text lookups of the joined Vsx vocabulary, the C numbering the wrapper passes on,
    /// the PxV serial range of connection types and the calibration grid lookup.
    /// </summary>
    public class VocabularyTests
    {
        [Theory]
        [InlineData("Boolean", Vsx.ValueTypes.Boolean)]
        [InlineData("Ulong", Vsx.ValueTypes.Ulong)]
        [InlineData("STRING", Vsx.ValueTypes.STRING)]
        public void WithExceptionReturnsTheMemberNamedByTheWireText(string text, Vsx.ValueTypes expected)
        {
            Assert.Equal(expected, Vsx.GetEnumFromStringWithException<Vsx.ValueTypes>(text));
        }

        [Theory]
        [InlineData("BOOLEAN")]   // names are case-sensitive
        [InlineData("Bogus")]
        [InlineData("3")]         // a number is no name, unlike in GetEnumFromString
        [InlineData("")]
        [InlineData(null)]
        public void WithExceptionThrowsOnTextThatNamesNoMember(string text)
        {
            Assert.ThrowsAny<ArgumentException>(() => Vsx.GetEnumFromStringWithException<Vsx.ParameterTypes>(text));
        }

        [Theory]
        [InlineData("GetSensorStatus", Vsx.Modifiers.GetSensorStatus)]
        [InlineData("ChangeToParameterMode", Vsx.Modifiers.ChangeToParameterMode)]
        [InlineData("getsensorstatus", Vsx.Modifiers.Unknown)]
        [InlineData("Bogus", Vsx.Modifiers.Unknown)]
        public void WithoutExceptionFallsBackToUnknownForTheAddedModifiers(string text, Vsx.Modifiers expected)
        {
            Assert.Equal(expected, Vsx.GetEnumFromString<Vsx.Modifiers>(text));
        }

        /// <summary>
        /// The wrapper hands these to C as (int): VsxStatusItemValueType, VsxDisconnectEvent,
        /// VsxDeviceStatusScope, and back from C as VsxDeviceAuthenticationMode.
        /// </summary>
        [Theory]
        [InlineData(Vsx.ValueTypes.BOOL, 0)]
        [InlineData(Vsx.ValueTypes.INT, 1)]
        [InlineData(Vsx.ValueTypes.LONG, 2)]
        [InlineData(Vsx.ValueTypes.UINT, 3)]
        [InlineData(Vsx.ValueTypes.INT16, 4)]
        [InlineData(Vsx.ValueTypes.FLOAT, 5)]
        [InlineData(Vsx.ValueTypes.DOUBLE, 6)]
        [InlineData(Vsx.ValueTypes.STRING, 7)]
        [InlineData(Vsx.ValueTypes.ENUM, 10)]
        [InlineData(DisconnectEvent.ClientDisconnect, 0)]   // REMOTE_HOST_CONNECTION_CLOSED
        [InlineData(DisconnectEvent.DeviceDisconnect, 1)]   // DISCONNECT_CALLED
        [InlineData(DeviceStatusScope.All, 0)]
        [InlineData(DeviceStatusScope.Subscribed, 1)]
        [InlineData(Vsx.DeviceAuthenticationMode.Full, 2)]
        public void EnumsPassedToCKeepTheNumbersOfTheCHeader(Enum value, int cValue)
        {
            Assert.Equal(cValue, Convert.ToInt32(value));
        }

        /// <summary>
        /// The factory serves every type between PxV_Serial_First and PxV_Serial_Last with the PxV
        /// client; the serial types the driver and the adapter use must lie inside, the others outside.
        /// </summary>
        [Theory]
        [InlineData(DeviceConnection.Type.Serial, true)]
        [InlineData(DeviceConnection.Type.SerialProtocollSdrSonic, true)]
        [InlineData(DeviceConnection.Type.SerialProtocollZTown, true)]
        [InlineData(DeviceConnection.Type.USB, true)]
        [InlineData(DeviceConnection.Type.USBMultihead, true)]
        [InlineData(DeviceConnection.Type.Communication_Debug, false)]
        [InlineData(DeviceConnection.Type.Recipe_Editor, false)]
        [InlineData(DeviceConnection.Type.Parameter_Transmission_Protocol, false)]
        public void PxvSerialTypesLieInsideTheRange(DeviceConnection.Type type, bool inside)
        {
            Assert.Equal(inside, type is >= DeviceConnection.Type.PxV_Serial_First and <= DeviceConnection.Type.PxV_Serial_Last);
        }

        [Fact]
        public void GridPositionIsTheNodeAtColumnAndRow()
        {
            var positions = new Point3D[3, 2];
            for (int x = 0; x < 3; x++)
                for (int y = 0; y < 2; y++)
                    positions[x, y] = new Point3D(x * 10, y * 100, x + y);
            var lut = new LookUpTableCalibration(8, 16, positions);

            Assert.Equal(3, lut.GridWidth);
            Assert.Equal(2, lut.GridHeight);
            Assert.Equal(new Point3D(20, 100, 3), lut.GetGridPosition(2, 1));
            Assert.Equal(new Point3D(0, 0, 0), lut.GetGridPosition(0, 0));
            Assert.Throws<IndexOutOfRangeException>(() => lut.GetGridPosition(1, 2));
        }
    }
}
