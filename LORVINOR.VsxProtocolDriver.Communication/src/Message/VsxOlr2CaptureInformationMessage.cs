/*
 * Holds one capture-information record as 19 fixed-offset fields and converts it in both
 * directions. Initialize reads every field from the received frame at HeaderOffset plus its offset
 * from the table, and GenerateData writes the same fields at the same offsets into a 75-byte
 * buffer with no header. A generated payload parsed with HeaderOffset 0 therefore yields the same
 * values. Clone copies every field into a new message and then calls CloneHeader, and all
 * multi-byte values go through BitConverter in host byte order.
 */
using System.Text.Json.Serialization;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    /// <summary>
    /// Capture information.
    /// </summary>
    public class VsxOlr2CaptureInformationMessage : VsxMessageBase, IVsxOlr2CaptureInformation, IVsxData
    {
        /// <summary>
        /// These are byte offsets into the payload, packed with no padding: five 8-byte values,
        /// four 4-byte values, nine 2-byte values and then one byte.
        /// </summary>
        private static class VsxOlr2CaptureInformationPosition
        {
            /// <summary>
            /// The counters, position, I/O state and timestamp each occupy 8 bytes, from 0x00 to
            /// 0x27.
            /// </summary>
            public const int FrameCounterPos = 0x00;
            public const int TriggerCounterPos = 0x08;
            public const int CurrentPositionPos = 0x10;
            public const int IoStatePos = 0x18;
            public const int TimestampPos = 0x20;
            /// <summary>
            /// The exposure times start after the five 8-byte values, since 5 × 8 = 0x28.
            /// </summary>
            public const int LmaExposureTime1Pos = 0x28;
            public const int LmaExposureTime2Pos = 0x2C;
            public const int LmbExposureTime1Pos = 0x30;
            public const int LmbExposureTime2Pos = 0x34;
            /// <summary>
            /// The ROI fields start at 0x28 + 4 × 4 = 0x38 and take two bytes each, in the order
            /// offset X, length X, offset Z, length Z.
            /// </summary>
            public const int LmaRoiOffsetXPos = 0x38;
            public const int LmaRoiLengthXPos = 0x3A;
            public const int LmaRoiOffsetZPos = 0x3C;
            public const int LmaRoiLengthZPos = 0x3E;
            /// <summary>
            /// The second ROI set follows the first set's four 2-byte fields, at 0x38 + 8 = 0x40.
            /// </summary>
            public const int LmbRoiOffsetXPos = 0x40;
            public const int LmbRoiLengthXPos = 0x42;
            public const int LmbRoiOffsetZPos = 0x44;
            public const int LmbRoiLengthZPos = 0x46;
            /// <summary>
            /// This two-byte frame rate follows the eight ROI words, at 0x40 + 8 = 0x48.
            /// </summary>
            public const int AutoTriggerFrameRatePos = 0x48;
            /// <summary>
            /// This is the only single-byte field, and it ends the record.
            /// </summary>
            public const int TriggerSourcePos = 0x4A;
            /// <summary>
            /// The total payload size is 0x4A plus one byte for TriggerSource, 75 bytes;
            /// GenerateData allocates exactly this.
            /// </summary>
            public const int DataLength = 0x4B; // length in byte
        }

        /// <summary>
        /// The properties mirror the offset table one to one, and each property's type sets how
        /// many bytes its read and write use.
        /// </summary>
        public ulong FrameCounter { get; set; }
        public ulong TriggerCounter { get; set; }
        /// <summary>
        /// It is stored as an 8-byte IEEE double, not as an integer.
        /// </summary>
        public double CurrentPosition { get; set; }
        /// <summary>
        /// It is carried as a full 64-bit word and copied through without interpretation.
        /// </summary>
        public ulong IoState { get; set; }
        public ulong Timestamp { get; set; }
        public uint LmaExposureTime1 { get; set; }
        public uint LmaExposureTime2 { get; set; }
        public uint LmbExposureTime1 { get; set; }
        public uint LmbExposureTime2 { get; set; }
        public ushort LmaRoiOffsetX { get; set; }
        public ushort LmaRoiLengthX { get; set; }
        public ushort LmaRoiOffsetZ { get; set; }
        public ushort LmaRoiLengthZ { get; set; }
        public ushort LmbRoiOffsetX { get; set; }
        public ushort LmbRoiLengthX { get; set; }
        public ushort LmbRoiOffsetZ { get; set; }
        public ushort LmbRoiLengthZ { get; set; }
        public ushort AutoTriggerFrameRate { get; set; }
        /// <summary>
        /// It is a single raw byte, copied without conversion in both directions.
        /// </summary>
        public byte TriggerSource { get; set; }


        /// <summary>
        /// Creates a new <see cref="VsxOlr2CaptureInformationMessage"/> instance.
        /// </summary>
        /// <param name="id">id for this message.</param>
        /// <param name="hasHeader">true if this message has a vsx header, false otherwise.</param>
        public VsxOlr2CaptureInformationMessage(ushort id, bool hasHeader) : base(id, hasHeader) { }

        /// <summary>
        /// A message created with this constructor has no id.
        /// </summary>
        public VsxOlr2CaptureInformationMessage()
        {
        }

        /// <summary>
        /// Initializes the internal message structure for this instance.
        /// </summary>
        /// <param name="frame">contents of this message.</param>
        public override void Initialize(byte[] frame)
        {
            // It is called first, and every read below adds HeaderOffset. No length is checked, so
            // a frame shorter than HeaderOffset + 75 bytes throws from BitConverter or the array
            // indexer, and the exception propagates.
            base.Initialize(frame);

            //① FrameCounter-----------符号なし整数[iFrame]
            FrameCounter = BitConverter.ToUInt64(frame, HeaderOffset + VsxOlr2CaptureInformationPosition.FrameCounterPos);
            //② TriggerCounter---------符号なし整数[iTrigger]
            TriggerCounter = BitConverter.ToUInt64(frame, HeaderOffset + VsxOlr2CaptureInformationPosition.TriggerCounterPos);
            //③ CurrentPosition--------実数 [posEncoder] mm
            CurrentPosition = BitConverter.ToDouble(frame, HeaderOffset + VsxOlr2CaptureInformationPosition.CurrentPositionPos);
            //④ IoState----------------入出力状態
            IoState = BitConverter.ToUInt64(frame, HeaderOffset + VsxOlr2CaptureInformationPosition.IoStatePos);
            //⑤ Timestamp--------------符号なし整数[ts] ns
            Timestamp = BitConverter.ToUInt64(frame, HeaderOffset + VsxOlr2CaptureInformationPosition.TimestampPos);
            //⑥ LmaExposureTime1-------符号なし整数[expT1] us
            LmaExposureTime1 = BitConverter.ToUInt32(frame, HeaderOffset + VsxOlr2CaptureInformationPosition.LmaExposureTime1Pos);
            //⑦ LmaExposureTime2-------符号なし整数[expT2] us
            LmaExposureTime2 = BitConverter.ToUInt32(frame, HeaderOffset + VsxOlr2CaptureInformationPosition.LmaExposureTime2Pos);
            //⑧ LmbExposureTime1-------符号なし整数[expT1] us
            LmbExposureTime1 = BitConverter.ToUInt32(frame, HeaderOffset + VsxOlr2CaptureInformationPosition.LmbExposureTime1Pos);
            //⑨ LmbExposureTime2-------符号なし整数[expT2] us
            LmbExposureTime2 = BitConverter.ToUInt32(frame, HeaderOffset + VsxOlr2CaptureInformationPosition.LmbExposureTime2Pos);
            //⑩ LmaRoiOffsetX----------符号なし整数[roiOffsetX]
            LmaRoiOffsetX = BitConverter.ToUInt16(frame, HeaderOffset + VsxOlr2CaptureInformationPosition.LmaRoiOffsetXPos);
            //⑪ LmaRoiLengthX----------符号なし整数[roiLengthX]
            LmaRoiLengthX = BitConverter.ToUInt16(frame, HeaderOffset + VsxOlr2CaptureInformationPosition.LmaRoiLengthXPos);
            //⑫ LmaRoiOffsetZ----------符号なし整数[roiOffsetZ]
            LmaRoiOffsetZ = BitConverter.ToUInt16(frame, HeaderOffset + VsxOlr2CaptureInformationPosition.LmaRoiOffsetZPos);
            //⑬ LmaRoiLengthZ----------符号なし整数[roiLengthZ]
            LmaRoiLengthZ = BitConverter.ToUInt16(frame, HeaderOffset + VsxOlr2CaptureInformationPosition.LmaRoiLengthZPos);
            //⑭ LmbRoiOffsetX----------符号なし整数[roiOffsetX]
            LmbRoiOffsetX = BitConverter.ToUInt16(frame, HeaderOffset + VsxOlr2CaptureInformationPosition.LmbRoiOffsetXPos);
            //⑮ LmbRoiLengthX----------符号なし整数[roiLengthX]
            LmbRoiLengthX = BitConverter.ToUInt16(frame, HeaderOffset + VsxOlr2CaptureInformationPosition.LmbRoiLengthXPos);
            //⑯ LmbRoiOffsetZ----------符号なし整数[roiOffsetZ]
            LmbRoiOffsetZ = BitConverter.ToUInt16(frame, HeaderOffset + VsxOlr2CaptureInformationPosition.LmbRoiOffsetZPos);
            //⑰ LmbRoiLengthZ----------符号なし整数[roiLengthZ]
            LmbRoiLengthZ = BitConverter.ToUInt16(frame, HeaderOffset + VsxOlr2CaptureInformationPosition.LmbRoiLengthZPos);
            //⑱ AutoTriggerFrameRate---符号なし整数[framerate] Hz
            AutoTriggerFrameRate = BitConverter.ToUInt16(frame, HeaderOffset + VsxOlr2CaptureInformationPosition.AutoTriggerFrameRatePos);
            //⑲ TriggerSource----------符号なし整数[Source]
            TriggerSource = frame[HeaderOffset + VsxOlr2CaptureInformationPosition.TriggerSourcePos];
        }

        /// <summary>
        /// Generates binary data for this message to be sent.
        /// </summary>
        /// <param name="data">binary data to be sent.</param>
        /// <param name="typeCode">sendout message type code is set.</param>
        public override void GenerateData(out byte[] data, out UInt16 typeCode)
        {
            // 0x1B is the type code returned with this payload.
            typeCode = 0x1B;
            // The new buffer is zeroed and exactly 75 bytes long; no header offset applies because
            // only the payload is built here.
            data = new byte[VsxOlr2CaptureInformationPosition.DataLength];

            // Each value's BitConverter bytes are copied to its own offset, and the lengths 8, 4
            // and 2 match the property types, so no two copies overlap.
            Array.Copy(BitConverter.GetBytes(FrameCounter), 0, data, VsxOlr2CaptureInformationPosition.FrameCounterPos, 0x8);
            Array.Copy(BitConverter.GetBytes(TriggerCounter), 0, data, VsxOlr2CaptureInformationPosition.TriggerCounterPos, 0x8);
            Array.Copy(BitConverter.GetBytes(CurrentPosition), 0, data, VsxOlr2CaptureInformationPosition.CurrentPositionPos, 0x8);
            Array.Copy(BitConverter.GetBytes(IoState), 0, data, VsxOlr2CaptureInformationPosition.IoStatePos, 0x8);
            Array.Copy(BitConverter.GetBytes(Timestamp), 0, data, VsxOlr2CaptureInformationPosition.TimestampPos, 0x8);
            // The four exposure times are written as 4-byte unsigned values from 0x28 through
            // 0x37.
            Array.Copy(BitConverter.GetBytes(LmaExposureTime1), 0, data, VsxOlr2CaptureInformationPosition.LmaExposureTime1Pos, 0x4);
            Array.Copy(BitConverter.GetBytes(LmaExposureTime2), 0, data, VsxOlr2CaptureInformationPosition.LmaExposureTime2Pos, 0x4);
            Array.Copy(BitConverter.GetBytes(LmbExposureTime1), 0, data, VsxOlr2CaptureInformationPosition.LmbExposureTime1Pos, 0x4);
            Array.Copy(BitConverter.GetBytes(LmbExposureTime2), 0, data, VsxOlr2CaptureInformationPosition.LmbExposureTime2Pos, 0x4);
            // The ROI words and the frame rate are written as 2-byte values, filling 0x38 through
            // 0x49.
            Array.Copy(BitConverter.GetBytes(LmaRoiOffsetX), 0, data, VsxOlr2CaptureInformationPosition.LmaRoiOffsetXPos, 0x2);
            Array.Copy(BitConverter.GetBytes(LmaRoiLengthX), 0, data, VsxOlr2CaptureInformationPosition.LmaRoiLengthXPos, 0x2);
            Array.Copy(BitConverter.GetBytes(LmaRoiOffsetZ), 0, data, VsxOlr2CaptureInformationPosition.LmaRoiOffsetZPos, 0x2);
            Array.Copy(BitConverter.GetBytes(LmaRoiLengthZ), 0, data, VsxOlr2CaptureInformationPosition.LmaRoiLengthZPos, 0x2);
            Array.Copy(BitConverter.GetBytes(LmbRoiOffsetX), 0, data, VsxOlr2CaptureInformationPosition.LmbRoiOffsetXPos, 0x2);
            Array.Copy(BitConverter.GetBytes(LmbRoiLengthX), 0, data, VsxOlr2CaptureInformationPosition.LmbRoiLengthXPos, 0x2);
            Array.Copy(BitConverter.GetBytes(LmbRoiOffsetZ), 0, data, VsxOlr2CaptureInformationPosition.LmbRoiOffsetZPos, 0x2);
            Array.Copy(BitConverter.GetBytes(LmbRoiLengthZ), 0, data, VsxOlr2CaptureInformationPosition.LmbRoiLengthZPos, 0x2);
            Array.Copy(BitConverter.GetBytes(AutoTriggerFrameRate), 0, data, VsxOlr2CaptureInformationPosition.AutoTriggerFrameRatePos, 0x2);
            // It is written directly as the final byte, at 0x4A.
            data[VsxOlr2CaptureInformationPosition.TriggerSourcePos] = TriggerSource;
        }

        /// <summary>
        /// Clones this message.
        /// </summary>
        /// <returns>The cloned message.</returns>
        public override object Clone()
        {
            // Status becomes the clone's id, and the header flag follows HeaderOffset; all 19
            // fields are copied by value, and none of them is an array.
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
            // It is called after _cloneMessage holds the new instance, the same order every Clone
            // in these message classes uses.
            CloneHeader();
            return _cloneMessage;
        }

        /// <summary>
        /// The type of the message.
        /// </summary>
        [JsonIgnore]
        public override VsxMessageType MessageType { get => VsxMessageType.OLR2_CAPTURE_INFORMATION; }

        /// <summary>
        /// The name of the message.
        /// </summary>
        [JsonIgnore]
        public override string MessageName { get => "Olr2CaptureInformation"; }

        /// <summary>
        /// It identifies the record as Olr2CaptureInformation for IVsxData and, like the message
        /// type and name, is excluded from JSON output.
        /// </summary>
        [JsonIgnore]
        public VsxType VsxDataType => VsxType.Olr2CaptureInformation;
    }
}
