/*
 * Maps a fixed 58-byte capture-information payload to ten typed properties and back. Initialize
 * calls base.Initialize first, then reads each field at HeaderOffset plus its position in
 * CaptureInformationPosition. GenerateData writes the same fields into an array that holds only
 * the payload, at the same positions, and reports the CAPTURE_INFORMATION_DATA type code. Clone
 * builds a new instance with every field copied, passing Status and HeaderOffset > 0 to the
 * constructor, then calls CloneHeader. All multi-byte fields go through BitConverter, so they
 * follow the host's byte order.
 */
using System;
using System.Text.Json.Serialization;

using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    /// <summary>
    /// Class setup to access a VisionX capture information message
    /// </summary>
    public class VsxCaptureInformationMessage : VsxMessageBase, IVsxCaptureInformation, IVsxData
    {
        /// <summary>
        /// Byte offsets of each field within the payload, each one the previous offset plus the
        /// previous field's width. Six 8-byte fields sit at 0, 8, 16, 24, 32 and 40, two 4-byte
        /// fields at 48 and 52, and two single bytes at 56 and 57. Inserting or resizing a field
        /// shifts every later offset and DataLength, which Initialize and GenerateData both rely
        /// on.
        /// </summary>
        private static class CaptureInformationPosition
        {
            public static int TriggerCtrPos { get; } = 0;
            public static int ParameterIdPos { get; } = TriggerCtrPos + 8;
            public static int JobIdPos { get; } = ParameterIdPos + 8;
            public static int RotaryEncoderPos { get; } = JobIdPos + 8;
            public static int FrameCounterPos { get; } = RotaryEncoderPos + 8;
            public static int TimestampPos { get; } = FrameCounterPos + 8;
            public static int ExposureTimePos { get; } = TimestampPos + 8;
            public static int GainPos { get; } = ExposureTimePos + 4;
            public static int IlluminationPos { get; } = GainPos + 4;
            public static int TriggerSourcePos { get; } = IlluminationPos + 1;
            /// <summary>
            /// Total payload size, 57 + 1 = 58 bytes, which GenerateData allocates exactly.
            /// </summary>
            public static int DataLength { get; } = TriggerSourcePos + 1;
        }

        public ulong TriggerCtr { get; set; }

        public ulong ParameterId { get; set; }

        public ulong JobId { get; set; }

        /// <summary>
        /// Read with ToInt64 and written from a long, so unlike the other 8-byte fields this one is
        /// signed.
        /// </summary>
        public long RotaryEncoder { get; set; }

        public ulong FrameCounter { get; set; }

        public ulong Timestamp { get; set; }

        public uint ExposureTime { get; set; }

        public uint Gain { get; set; }

        public byte Illumination { get; set; }

        public byte TriggerSource { get; set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="id">Id to identify this VsxCaptureInformationMessage</param>
        /// <param name="hasHeader">default option is to include the header when cloned, set to false to exclude header when saving to a file</param>
        public VsxCaptureInformationMessage(UInt16 id, bool hasHeader)
            : base(id, hasHeader)
        {
        }

        /// <summary>
        /// constructor.
        /// </summary>
        /// Default hasHeader is set to true
        public VsxCaptureInformationMessage()
            : base()
        {
        }

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            // Every read is offset by HeaderOffset, so a frame shorter than HeaderOffset + 58
            // bytes makes one of these reads throw rather than leave later fields at their
            // defaults.
            TriggerCtr = BitConverter.ToUInt64(frame, HeaderOffset + CaptureInformationPosition.TriggerCtrPos);
            ParameterId = BitConverter.ToUInt64(frame, HeaderOffset + CaptureInformationPosition.ParameterIdPos);
            JobId = BitConverter.ToUInt64(frame, HeaderOffset + CaptureInformationPosition.JobIdPos);
            RotaryEncoder = BitConverter.ToInt64(frame, HeaderOffset + CaptureInformationPosition.RotaryEncoderPos);
            FrameCounter = BitConverter.ToUInt64(frame, HeaderOffset + CaptureInformationPosition.FrameCounterPos);
            Timestamp = BitConverter.ToUInt64(frame, HeaderOffset + CaptureInformationPosition.TimestampPos);
            ExposureTime = BitConverter.ToUInt32(frame, HeaderOffset + CaptureInformationPosition.ExposureTimePos);
            Gain = BitConverter.ToUInt32(frame, HeaderOffset + CaptureInformationPosition.GainPos);
            // The last two fields are single bytes copied directly, so byte order does not apply
            // to them.
            Illumination = frame[HeaderOffset + CaptureInformationPosition.IlluminationPos];
            TriggerSource = (byte)frame[HeaderOffset + CaptureInformationPosition.TriggerSourcePos];
        }

        #region Implementation of IVsxUserMessage
        /// <summary>
        /// Positions are used without HeaderOffset, so the produced array is always DataLength (58)
        /// bytes whatever the header setting.
        /// </summary>
        public override void GenerateData(out byte[] data, out UInt16 typeCode)
        {
            typeCode = (UInt16)VsxMessageType.CAPTURE_INFORMATION_DATA;
            data = new byte[CaptureInformationPosition.DataLength];

            // Each GetBytes result is exactly as long as the count copied (8 here, 4 for the uint
            // fields); changing a property's type without changing the count would make this copy
            // fail.
            Array.Copy(BitConverter.GetBytes(TriggerCtr), 0, data, CaptureInformationPosition.TriggerCtrPos, 8); 
            Array.Copy(BitConverter.GetBytes(ParameterId), 0, data, CaptureInformationPosition.ParameterIdPos, 8); 
            Array.Copy(BitConverter.GetBytes(JobId), 0, data, CaptureInformationPosition.JobIdPos, 8); 
            Array.Copy(BitConverter.GetBytes(RotaryEncoder), 0, data, CaptureInformationPosition.RotaryEncoderPos, 8); 
            Array.Copy(BitConverter.GetBytes(FrameCounter), 0, data, CaptureInformationPosition.FrameCounterPos, 8); 
            Array.Copy(BitConverter.GetBytes(Timestamp), 0, data, CaptureInformationPosition.TimestampPos, 8); 
            Array.Copy(BitConverter.GetBytes(ExposureTime), 0, data, CaptureInformationPosition.ExposureTimePos, 4); 
            Array.Copy(BitConverter.GetBytes(Gain), 0, data, CaptureInformationPosition.GainPos, 4); 
            data[CaptureInformationPosition.IlluminationPos] = Illumination;
            data[CaptureInformationPosition.TriggerSourcePos] = TriggerSource;
        }


        public override object Clone()
        {
            // Status is passed as the id and HeaderOffset > 0 as hasHeader, so a clone of a
            // message with HeaderOffset 0 is constructed with hasHeader false.
            _cloneMessage = new VsxCaptureInformationMessage(Status, HeaderOffset > 0)
            {
                TriggerCtr = TriggerCtr,
                ParameterId = ParameterId,
                JobId = JobId,
                RotaryEncoder = RotaryEncoder,
                FrameCounter = FrameCounter,
                Timestamp = Timestamp,
                ExposureTime = ExposureTime,
                Gain = Gain,
                Illumination = Illumination,
                TriggerSource = TriggerSource,
            };

            CloneHeader();
            return _cloneMessage;
        }

        [JsonIgnore]
        public override VsxMessageType MessageType
        {
            get
            { return VsxMessageType.CAPTURE_INFORMATION_DATA; }
        }

        [JsonIgnore]
        public override string MessageName
        {
            get
            { return "CaptureInformation"; }
        }

        /// <summary>
        /// Contains the traffic data type of the VSX protocol message
        /// </summary>
        public VsxType VsxDataType
        {
            // Unlike MessageType and MessageName, this property carries no JsonIgnore, so
            // System.Text.Json serialization includes it.
            get { return VsxType.Traffic; }
        }
        #endregion
    }
}
