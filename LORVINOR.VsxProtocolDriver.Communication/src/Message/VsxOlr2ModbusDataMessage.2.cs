/*
 * Reads and writes a 32-byte record: three 16-bit values followed by thirteen 16-bit words, copied
 * word for word between the frame and RobotData. Clone copies the array, so a clone and its source
 * never share it.
 */
using System;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    using Types;

    public class VsxOlr2ModbusDataMessage : VsxMessageBase, IVsxOlr2ModbusData, IVsxData
    {
        public ushort ActivationTimer { get; private set; }
        public ushort CompareBuffer { get; private set; }
        public ushort TargetPosition { get; private set; }
        /// <summary>
        /// Starts empty, so GenerateData called before Initialize writes zeros for the thirteen
        /// words.
        /// </summary>
        public ushort[] RobotData { get; private set; } = Array.Empty<ushort>();

        /// <summary>
        /// Offsets are 0, 2 and 4 for the scalars and 6 for the words. Thirteen words take 26
        /// bytes, so DataLength is 32.
        /// </summary>
        private static class Olr2ModbusDataPosition
        {
            public const int ActivationTimerPos = 0;
            public const int CompareBufferPos = ActivationTimerPos + sizeof(ushort);
            public const int TargetPositionPos = CompareBufferPos + sizeof(ushort);
            public const int RobotDataPos = TargetPositionPos + sizeof(ushort);
            public const int RobotDataLength = (sizeof(ushort) * 13);
            public const int DataLength = RobotDataPos + RobotDataLength;
        }

        public VsxOlr2ModbusDataMessage(ushort id, bool hasHeader) : base(id, hasHeader)
        {
        }

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            ActivationTimer = BitConverter.ToUInt16(frame, HeaderOffset);
            CompareBuffer = BitConverter.ToUInt16(frame, HeaderOffset + sizeof(ushort));
            TargetPosition = BitConverter.ToUInt16(frame, HeaderOffset + (sizeof(ushort) * 2));
            // Always 13 words, taking 26 bytes from offset 6 after the header; a shorter frame
            // makes BlockCopy throw.
            RobotData = new ushort[13];
            Buffer.BlockCopy(frame, HeaderOffset + (sizeof(ushort) * 3), RobotData, 0, (sizeof(ushort) * 13));
        }

        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = (ushort)VsxMessageType.OLR2_MODBUS_DATA;

            data = new byte[Olr2ModbusDataPosition.DataLength];
            Array.Copy(BitConverter.GetBytes(ActivationTimer), 0, data, Olr2ModbusDataPosition.ActivationTimerPos,
                sizeof(ushort));
            Array.Copy(BitConverter.GetBytes(CompareBuffer), 0, data, Olr2ModbusDataPosition.CompareBufferPos,
                sizeof(ushort));
            Array.Copy(BitConverter.GetBytes(TargetPosition), 0, data, Olr2ModbusDataPosition.TargetPositionPos,
                sizeof(ushort));
            // Copies RobotData.Length words, so an empty array leaves all 26 bytes zero.
            Buffer.BlockCopy(RobotData, 0, data, Olr2ModbusDataPosition.RobotDataPos, RobotData.Length * sizeof(ushort));
        }


        public override object Clone()
        {
            _cloneMessage = new VsxOlr2ModbusDataMessage(Status, HeaderOffset > 0)
            {
                ActivationTimer = ActivationTimer,
                CompareBuffer = CompareBuffer,
                TargetPosition = TargetPosition,
            };

            ((VsxOlr2ModbusDataMessage)_cloneMessage).RobotData = new ushort[RobotData.Length];
            // A separate array, so edits to one message's words do not show in the other.
            Array.Copy(RobotData, ((VsxOlr2ModbusDataMessage)_cloneMessage).RobotData, RobotData.Length);

            CloneHeader();

            return _cloneMessage;
        }

        [Newtonsoft.Json.JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.OLR2_MODBUS_DATA;

        [Newtonsoft.Json.JsonIgnore]
        public override string MessageName => "Olr2ModbusData";

        [Newtonsoft.Json.JsonIgnore]
        public VsxType VsxDataType => VsxType.DATA_OLR2_MODBUS;
    }
}
