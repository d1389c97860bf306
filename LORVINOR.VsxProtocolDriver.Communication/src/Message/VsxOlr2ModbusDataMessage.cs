using System.Text.Json.Serialization;

using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    /// <summary>
    /// Modbus data.
    /// </summary>
    public class VsxOlr2ModbusDataMessage : VsxMessageBase, IVsxOlr2ModbusData, IVsxData
    {
        /// <summary>
        /// Offsets after HeaderOffset: three ushorts, then 26 bytes of robot data.
        /// </summary>
        private static class Olr2ModbusDataPosition
        {
            public const int ActivationTimerPos = 0x00;     // ushort
            public const int CompareBufferPos = 0x02;       // ushort
            public const int TargetPositionPos = 0x04;      // ushort
            public const int RobotDataPos = 0x06;           // 26 length byte
            public const int RobotDataLength = 26;          // length in byte
            /// <summary>
            /// 6 + 26 gives 32 bytes.
            /// </summary>
            public const int DataLength = 32;               // length in byte
        }

        public ushort ActivationTimer { get; set; }
        public ushort CompareBuffer { get; set; }
        public ushort TargetPosition { get; set; }
        public ushort[] RobotData { get; set; } = Array.Empty<ushort>();

        /// <summary>
        /// Creates a new <see cref="VsxOlr2ModbusDataMessage"/> instance.
        /// </summary>
        /// <param name="id">id for this message.</param>
        /// <param name="hasHeader">true if this message has a vsx header, false otherwise.</param>
        public VsxOlr2ModbusDataMessage(UInt16 id, bool hasHeader) : base(id, hasHeader) { }
        /// <summary>
        /// A message created with this constructor has no id.
        /// </summary>
        public VsxOlr2ModbusDataMessage()
        {
        }

        /// <summary>
        /// Initializes the internal message structure for this instance.
        /// </summary>
        /// <param name="frame">contents of this message.</param>
        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            ActivationTimer = BitConverter.ToUInt16(frame, HeaderOffset + Olr2ModbusDataPosition.ActivationTimerPos);
            CompareBuffer = BitConverter.ToUInt16(frame, HeaderOffset + Olr2ModbusDataPosition.CompareBufferPos);
            TargetPosition = BitConverter.ToUInt16(frame, HeaderOffset + Olr2ModbusDataPosition.TargetPositionPos);
            // 26 bytes fill 13 ushorts.
            RobotData = new ushort[Olr2ModbusDataPosition.RobotDataLength / 2];
            // BlockCopy counts bytes, so each ushort takes two frame bytes. The frame needs
            // HeaderOffset + 32 bytes, or this throws.
            Buffer.BlockCopy(frame, HeaderOffset + Olr2ModbusDataPosition.RobotDataPos, RobotData, 0, Olr2ModbusDataPosition.RobotDataLength);
        }

        /// <summary>
        /// Generates binary data for this message to be sent.
        /// </summary>
        /// <param name="data">binary data to be sent.</param>
        /// <param name="typeCode">sendout message type code is set.</param>
        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = 0x1A;
            data = new byte[Olr2ModbusDataPosition.DataLength];

            Array.Copy(BitConverter.GetBytes(ActivationTimer), 0, data, Olr2ModbusDataPosition.ActivationTimerPos, 0x2);
            Array.Copy(BitConverter.GetBytes(CompareBuffer), 0, data, Olr2ModbusDataPosition.CompareBufferPos, 0x2);
            Array.Copy(BitConverter.GetBytes(TargetPosition), 0, data, Olr2ModbusDataPosition.TargetPositionPos, 0x2);
            // With more than 13 elements this runs past the 32-byte buffer and throws. Fewer
            // elements leave the tail zero.
            Buffer.BlockCopy(RobotData, 0, data, Olr2ModbusDataPosition.RobotDataPos, RobotData.Length * 2);
        }

        /// <summary>
        /// Clones this message.
        /// </summary>
        /// <returns>The cloned message.</returns>
        public override object Clone()
        {
            _cloneMessage = new VsxOlr2ModbusDataMessage(this.Status, HeaderOffset > 0)
            {
                ActivationTimer = ActivationTimer,
                CompareBuffer = CompareBuffer,
                TargetPosition = TargetPosition,
            };
            ((VsxOlr2ModbusDataMessage)_cloneMessage).RobotData = new ushort[RobotData.Length];
            // The clone gets its own array, so changing one RobotData does not affect the other.
            Array.Copy(RobotData, ((VsxOlr2ModbusDataMessage)_cloneMessage).RobotData, RobotData.Length);
            CloneHeader();
            return _cloneMessage;
        }

        /// <summary>
        /// The type of the message.
        /// </summary>
        [JsonIgnore]
        public override VsxMessageType MessageType { get => VsxMessageType.OLR2_MODBUS_DATA; }

        /// <summary>
        /// The name of the message.
        /// </summary>
        [JsonIgnore]
        public override string MessageName { get => "Olr2ModbusData"; }

        [JsonIgnore]
        public VsxType VsxDataType => VsxType.Olr2ModbusData;
    }
}
