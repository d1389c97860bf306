/*
 * Reads and writes a fixed 75-byte binary record of nineteen fields: five 8-byte values, four
 * 32-bit, nine 16-bit and one byte. Initialize reads them from the frame after the header, and
 * GenerateData writes the same layout back without a header, so the two must stay in step. Clone
 * copies every field into a new instance.
 */
using System;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    using Types;

    public class VsxOlr2CaptureInformationMessage : VsxMessageBase, IVsxOlr2CaptureInformation, IVsxData
    {
        /// <summary>
        /// Byte offsets of each field, each one the previous offset plus the previous field's size.
        /// For example, LmaExposureTime1Pos is 32 + 8 = 40 and LmaRoiOffsetXPos is 52 + 4 = 56.
        /// DataLength is 74 + 1 = 75, the total size GenerateData allocates.
        /// </summary>
        private static class VsxOlr2CaptureInformationPosition
        {
            public const int FrameCounterPos = 0;
            public const int TriggerCounterPos = FrameCounterPos + sizeof(ulong);
            public const int CurrentPositionPos = TriggerCounterPos + sizeof(ulong);
            public const int IoStatePos = CurrentPositionPos + sizeof(ulong);
            public const int TimestampPos = IoStatePos + sizeof(ulong);
            public const int LmaExposureTime1Pos = TimestampPos + sizeof(ulong);
            public const int LmaExposureTime2Pos = LmaExposureTime1Pos + sizeof(uint);
            public const int LmbExposureTime1Pos = LmaExposureTime2Pos + sizeof(uint);
            public const int LmbExposureTime2Pos = LmbExposureTime1Pos + sizeof(uint);
            public const int LmaRoiOffsetXPos = LmbExposureTime2Pos + sizeof(uint);
            public const int LmaRoiLengthXPos = LmaRoiOffsetXPos + sizeof(ushort);
            public const int LmaRoiOffsetZPos = LmaRoiLengthXPos + sizeof(ushort);
            public const int LmaRoiLengthZPos = LmaRoiOffsetZPos + sizeof(ushort);
            public const int LmbRoiOffsetXPos = LmaRoiLengthZPos + sizeof(ushort);
            public const int LmbRoiLengthXPos = LmbRoiOffsetXPos + sizeof(ushort);
            public const int LmbRoiOffsetZPos = LmbRoiLengthXPos + sizeof(ushort);
            public const int LmbRoiLengthZPos = LmbRoiOffsetZPos + sizeof(ushort);
            public const int AutoTriggerFrameRatePos = LmbRoiLengthZPos + sizeof(ushort);
            public const int TriggerSourcePos = AutoTriggerFrameRatePos + sizeof(ushort);
            public const int DataLength = TriggerSourcePos + sizeof(byte);
        }

        /// <summary>
        /// Setters are private; values come only from Initialize or from Clone's object
        /// initializer.
        /// </summary>
        public ulong FrameCounter { get; private set; }
        public ulong TriggerCounter { get; private set; }
        public double CurrentPosition { get; private set; }
        public ulong IoState { get; private set; }
        public ulong Timestamp { get; private set; }
        public uint LmaExposureTime1 { get; private set; }
        public uint LmaExposureTime2 { get; private set; }
        public uint LmbExposureTime1 { get; private set; }
        public uint LmbExposureTime2 { get; private set; }
        public ushort LmaRoiOffsetX { get; private set; }
        public ushort LmaRoiLengthX { get; private set; }
        public ushort LmaRoiOffsetZ { get; private set; }
        public ushort LmaRoiLengthZ { get; private set; }
        public ushort LmbRoiOffsetX { get; private set; }
        public ushort LmbRoiLengthX { get; private set; }
        public ushort LmbRoiOffsetZ { get; private set; }
        public ushort LmbRoiLengthZ { get; private set; }
        public ushort AutoTriggerFrameRate { get; private set; }
        public byte TriggerSource { get; private set; }

        public VsxOlr2CaptureInformationMessage(ushort id, bool hasHeader) : base(id, hasHeader)
        {
        }

        /// <summary>
        /// Uses literal offsets equal to the position constants. The frame must hold at least
        /// HeaderOffset + 75 bytes; otherwise BitConverter or the indexer throws and Initialize
        /// stops partway with only some fields updated.
        /// </summary>
        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            FrameCounter = BitConverter.ToUInt64(frame, HeaderOffset);
            TriggerCounter = BitConverter.ToUInt64(frame, HeaderOffset + 8);
            // The eight bytes at 16 are read as a double, the only floating-point field.
            CurrentPosition = BitConverter.ToDouble(frame, HeaderOffset + 16);
            IoState = BitConverter.ToUInt64(frame, HeaderOffset + 24);
            Timestamp = BitConverter.ToUInt64(frame, HeaderOffset + 32);
            LmaExposureTime1 = BitConverter.ToUInt32(frame, HeaderOffset + 40);
            LmaExposureTime2 = BitConverter.ToUInt32(frame, HeaderOffset + 44);
            LmbExposureTime1 = BitConverter.ToUInt32(frame, HeaderOffset + 48);
            LmbExposureTime2 = BitConverter.ToUInt32(frame, HeaderOffset + 52);
            LmaRoiOffsetX = BitConverter.ToUInt16(frame, HeaderOffset + 56);
            LmaRoiLengthX = BitConverter.ToUInt16(frame, HeaderOffset + 58);
            LmaRoiOffsetZ = BitConverter.ToUInt16(frame, HeaderOffset + 60);
            LmaRoiLengthZ = BitConverter.ToUInt16(frame, HeaderOffset + 62);
            LmbRoiOffsetX = BitConverter.ToUInt16(frame, HeaderOffset + 64);
            LmbRoiLengthX = BitConverter.ToUInt16(frame, HeaderOffset + 66);
            LmbRoiOffsetZ = BitConverter.ToUInt16(frame, HeaderOffset + 68);
            LmbRoiLengthZ = BitConverter.ToUInt16(frame, HeaderOffset + 70);
            AutoTriggerFrameRate = BitConverter.ToUInt16(frame, HeaderOffset + 72);
            // The last field is a single byte at offset 74.
            TriggerSource = frame[HeaderOffset + 74];
        }

        /// <summary>
        /// Writes the record in BitConverter's byte order, the same order Initialize reads, so the
        /// payload matches the layout Initialize expects after the header.
        /// </summary>
        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = (ushort)VsxMessageType.OLR2_CAPTURE_INFORMATION;

            // Every one of the 75 bytes is covered by the copies below.
            data = new byte[VsxOlr2CaptureInformationPosition.DataLength];
            Array.Copy(BitConverter.GetBytes(FrameCounter), 0, data, VsxOlr2CaptureInformationPosition.FrameCounterPos, sizeof(ulong));
            Array.Copy(BitConverter.GetBytes(TriggerCounter), 0, data, VsxOlr2CaptureInformationPosition.TriggerCounterPos, sizeof(ulong));
            // A double also takes eight bytes, so sizeof(ulong) copies it whole.
            Array.Copy(BitConverter.GetBytes(CurrentPosition), 0, data, VsxOlr2CaptureInformationPosition.CurrentPositionPos, sizeof(ulong));
            Array.Copy(BitConverter.GetBytes(IoState), 0, data, VsxOlr2CaptureInformationPosition.IoStatePos, sizeof(ulong));
            Array.Copy(BitConverter.GetBytes(Timestamp), 0, data, VsxOlr2CaptureInformationPosition.TimestampPos, sizeof(ulong));
            Array.Copy(BitConverter.GetBytes(LmaExposureTime1), 0, data, VsxOlr2CaptureInformationPosition.LmaExposureTime1Pos, sizeof(uint));
            Array.Copy(BitConverter.GetBytes(LmaExposureTime2), 0, data, VsxOlr2CaptureInformationPosition.LmaExposureTime2Pos, sizeof(uint));
            Array.Copy(BitConverter.GetBytes(LmbExposureTime1), 0, data, VsxOlr2CaptureInformationPosition.LmbExposureTime1Pos, sizeof(uint));
            Array.Copy(BitConverter.GetBytes(LmbExposureTime2), 0, data, VsxOlr2CaptureInformationPosition.LmbExposureTime2Pos, sizeof(uint));
            Array.Copy(BitConverter.GetBytes(LmaRoiOffsetX), 0, data, VsxOlr2CaptureInformationPosition.LmaRoiOffsetXPos, sizeof(ushort));
            Array.Copy(BitConverter.GetBytes(LmaRoiLengthX), 0, data, VsxOlr2CaptureInformationPosition.LmaRoiLengthXPos, sizeof(ushort));
            Array.Copy(BitConverter.GetBytes(LmaRoiOffsetZ), 0, data, VsxOlr2CaptureInformationPosition.LmaRoiOffsetZPos, sizeof(ushort));
            Array.Copy(BitConverter.GetBytes(LmaRoiLengthZ), 0, data, VsxOlr2CaptureInformationPosition.LmaRoiLengthZPos, sizeof(ushort));
            Array.Copy(BitConverter.GetBytes(LmbRoiOffsetX), 0, data, VsxOlr2CaptureInformationPosition.LmbRoiOffsetXPos, sizeof(ushort));
            Array.Copy(BitConverter.GetBytes(LmbRoiLengthX), 0, data, VsxOlr2CaptureInformationPosition.LmbRoiLengthXPos, sizeof(ushort));
            Array.Copy(BitConverter.GetBytes(LmbRoiOffsetZ), 0, data, VsxOlr2CaptureInformationPosition.LmbRoiOffsetZPos, sizeof(ushort));
            Array.Copy(BitConverter.GetBytes(LmbRoiLengthZ), 0, data, VsxOlr2CaptureInformationPosition.LmbRoiLengthZPos, sizeof(ushort));
            Array.Copy(BitConverter.GetBytes(AutoTriggerFrameRate), 0, data, VsxOlr2CaptureInformationPosition.AutoTriggerFrameRatePos, sizeof(ushort));
            data[VsxOlr2CaptureInformationPosition.TriggerSourcePos] = TriggerSource;
        }

        /// <summary>
        /// Copies every value field so the clone reports the same data; the header goes through
        /// CloneHeader.
        /// </summary>
        public override object Clone()
        {
            _cloneMessage = new VsxOlr2CaptureInformationMessage(Status, HeaderOffset > 0)
            {
                FrameCounter = FrameCounter,
                TriggerCounter = TriggerCounter,
                CurrentPosition = CurrentPosition,
                IoState = IoState,
                Timestamp = Timestamp,
                LmaExposureTime1 = LmaExposureTime1,
                LmaExposureTime2 = LmaExposureTime2,
                LmbExposureTime1 = LmbExposureTime1,
                LmbExposureTime2 = LmbExposureTime2,
                LmaRoiOffsetX = LmaRoiOffsetX,
                LmaRoiLengthX = LmaRoiLengthX,
                LmaRoiOffsetZ = LmaRoiOffsetZ,
                LmaRoiLengthZ = LmaRoiLengthZ,
                LmbRoiOffsetX = LmbRoiOffsetX,
                LmbRoiLengthX = LmbRoiLengthX,
                LmbRoiOffsetZ = LmbRoiOffsetZ,
                LmbRoiLengthZ = LmbRoiLengthZ,
                AutoTriggerFrameRate = AutoTriggerFrameRate,
                TriggerSource = TriggerSource
            };
            CloneHeader();

            return _cloneMessage;
        }

        /// <summary>
        /// JsonIgnore keeps these fixed type and name properties out of Newtonsoft serialization.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.OLR2_CAPTURE_INFORMATION;

        [Newtonsoft.Json.JsonIgnore]
        public override string MessageName => "Olr2CaptureInformation";

        /// <summary>
        /// Identifies this message as a data record through IVsxData.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public VsxType VsxDataType => VsxType.DATA_OLR2_CAPTURE_INFORMATION;
    }
}
