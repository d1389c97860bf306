/*
 * Carries per-image capture metadata: counters, ids, rotary encoder position, timestamp, exposure,
 * gain, illumination and trigger source. Initialize decodes these from a received frame, reading
 * each one at HeaderOffset plus its fixed offset in CaptureInformationPosition. GenerateData
 * writes the same 58-byte layout back out from offset zero with type code 21. Both directions use
 * BitConverter and therefore the host byte order. The private setters are filled only by
 * Initialize and by the object initializer in Clone.
 */
using LORVINOR.VsxProtocolDriver.Types;
using Newtonsoft.Json;
using System;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxCaptureInformationMessage : VsxMessageBase, IVsxCaptureInformation
    {
        /// <summary>
        /// A fresh instance holds zeros here until a frame is decoded or the instance is made by
        /// Clone.
        /// </summary>
        public ulong TriggerCtr { get; private set; }
        public ulong ParameterId { get; private set; }
        public ulong JobId { get; private set; }
        /// <summary>
        /// Signed, unlike the other 64-bit fields, so encoder positions below zero round-trip
        /// unchanged.
        /// </summary>
        public long RotaryEncoder { get; private set; }
        public ulong FrameCounter { get; private set; }
        public ulong Timestamp { get; private set; }
        public UInt32 ExposureTime { get; private set; }
        public UInt32 Gain { get; private set; }
        public byte Illumination { get; private set; }
        public byte TriggerSource { get; private set; }

        public VsxCaptureInformationMessage(ushort id, bool hasHeader) : base(id, hasHeader)
        {
        }


        public override void Initialize(byte[] frame)
        {
            // base.Initialize runs first; each read below then adds HeaderOffset, so the same
            // offsets work whether or not the frame carries a header.
            base.Initialize(frame);

            // The frame must hold at least HeaderOffset + 58 bytes, otherwise these reads throw;
            // any bytes past that are ignored.
            TriggerCtr = BitConverter.ToUInt64(frame, HeaderOffset + CaptureInformationPosition.TriggerCtrPos);
            ParameterId = BitConverter.ToUInt64(frame, HeaderOffset + CaptureInformationPosition.ParameterIdPos);
            JobId = BitConverter.ToUInt64(frame, HeaderOffset + CaptureInformationPosition.JobIdPos);
            RotaryEncoder = BitConverter.ToInt64(frame, HeaderOffset + CaptureInformationPosition.RotaryEncoderPos);
            FrameCounter = BitConverter.ToUInt64(frame, HeaderOffset + CaptureInformationPosition.FrameCounterPos);
            Timestamp = BitConverter.ToUInt64(frame, HeaderOffset + CaptureInformationPosition.TimestampPos);
            ExposureTime = BitConverter.ToUInt32(frame, HeaderOffset + CaptureInformationPosition.ExposureTimePos);
            Gain = BitConverter.ToUInt32(frame, HeaderOffset + CaptureInformationPosition.GainPos);
            Illumination = frame[HeaderOffset + CaptureInformationPosition.IlluminationPos];
            TriggerSource = frame[HeaderOffset + CaptureInformationPosition.TriggerSourcePos];
        }


        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = 21;
            // The payload is written without a header, so offsets start at 0 here, whereas
            // Initialize adds HeaderOffset.
            data = new byte[CaptureInformationPosition.DataLength];

            Array.Copy(BitConverter.GetBytes(TriggerCtr), 0, data, CaptureInformationPosition.TriggerCtrPos, 8);
            Array.Copy(BitConverter.GetBytes(ParameterId), 0, data, CaptureInformationPosition.ParameterIdPos, 8);
            Array.Copy(BitConverter.GetBytes(JobId), 0, data, CaptureInformationPosition.JobIdPos, 8);
            Array.Copy(BitConverter.GetBytes(RotaryEncoder), 0, data, CaptureInformationPosition.RotaryEncoderPos, 8);
            Array.Copy(BitConverter.GetBytes(FrameCounter), 0, data, CaptureInformationPosition.FrameCounterPos, 8);
            Array.Copy(BitConverter.GetBytes(Timestamp), 0, data, CaptureInformationPosition.TimestampPos, 8);
            Array.Copy(BitConverter.GetBytes(ExposureTime), 0, data, CaptureInformationPosition.ExposureTimePos, 4);
            Array.Copy(BitConverter.GetBytes(Gain), 0, data, CaptureInformationPosition.GainPos, 4);
            // The single-byte fields are stored directly with no conversion.
            data[CaptureInformationPosition.IlluminationPos] = Illumination;
            data[CaptureInformationPosition.TriggerSourcePos] = TriggerSource;
        }


        public override object Clone()
        {
            // Every decoded field is copied, so the clone's GenerateData output matches the
            // original's.
            _cloneMessage = new VsxCaptureInformationMessage(Status, (HeaderOffset > 0))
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
                TriggerSource = TriggerSource
            };

            CloneHeader();

            return _cloneMessage;
        }


        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.CAPTURE_INFORMATION_DATA;

        [JsonIgnore]
        public override string MessageName => "CaptureInformation";

        public VsxType VsxDataType => VsxType.Undefined;

        // Data Payload (58 bytes):
        // UInt64 ulTrgCtr      trg counter (internal trigger sources)
        // UInt64 ulParamId     parameter id
        // UInt64 ulJobId       running job id
        // Int64  lRotary       position rotary encoder wheel
        // UInt64 ulFrameCtr    image frame counter
        // UInt64 ulTimestamp   image frame time stamp
        // UInt32 ulExpoTime    exposure time
        // UInt32 ulGain        gain
        // Byte   bIllu         illumination mode
        // Byte   ucTrgSrc      acquisition trigger source
        private static class CaptureInformationPosition
        {
            /// <summary>
            /// The offsets follow the layout above: six 8-byte fields end at 48, two 4-byte fields
            /// end at 56, and two single bytes follow, giving DataLength 58.
            /// </summary>
            public static int TriggerCtrPos = 0;
            public static int ParameterIdPos = 8;
            public static int JobIdPos = 16;
            public static int RotaryEncoderPos = 24;
            public static int FrameCounterPos = 32;
            public static int TimestampPos = 40;
            public static int ExposureTimePos = 48;
            public static int GainPos = 52;
            public static int IlluminationPos = 56;
            public static int TriggerSourcePos = 57;
            public const int DataLength = 58;
        }
    }
}
