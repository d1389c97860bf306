/*
 * Holds the capture metadata of one frame as ten fixed-width fields and converts between them and
 * a 58-byte binary block in machine byte order. Initialize reads every field from a received
 * frame, skipping a 12-byte header when the constructor was told one is present. GenerateData
 * writes the same fields at the same offsets but never emits a header. Clone copies all ten values
 * into a header-less instance, so Initialize on a copy would read from byte 0.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    public class VsxCaptureInformationMessage : IVsxMessage
    {
        /// <summary>
        /// Offsets within the payload: six 8-byte fields at 0 to 40, two 4-byte fields at 48 and
        /// 52, and single bytes at 56 and 57, giving DataLength 58. Each offset is derived from the
        /// one above, so changing one size shifts every later offset.
        /// </summary>
        private static class CaptureInformationPosition
        {
            static public int TriggerCtrPos = 0;
            static public int ParameterIdPos = TriggerCtrPos + 8;
            static public int JobIdPos = ParameterIdPos + 8;
            static public int RotaryEncoderPos = JobIdPos + 8;
            static public int FrameCounterPos = RotaryEncoderPos + 8;
            static public int TimestampPos = FrameCounterPos + 8;
            static public int ExposureTimePos = TimestampPos + 8;
            static public int GainPos = ExposureTimePos + 4;
            static public int IlluminationPos = GainPos + 4;
            static public int TriggerSourcePos = IlluminationPos + 1;
            static public int DataLength = TriggerSourcePos + 1;
        }

        /// <summary>
        /// Either 0 or 12. It is added to every read offset in Initialize but is not used by
        /// GenerateData.
        /// </summary>
        private int headerOffset = 0;

        public UInt64 TriggerCtr { get; set; }
        public UInt64 ParameterId { get; set; }
        public UInt64 JobId { get; set; }
        /// <summary>
        /// The only signed field; it is read and written as Int64.
        /// </summary>
        public Int64 RotaryEncoder { get; set; }
        public UInt64 FrameCounter { get; set; }
        public UInt64 Timestamp { get; set; }
        public UInt32 ExposureTime { get; set; }
        public UInt32 Gain { get; set; }
        public Byte Illumination { get; set; }
        public Byte TriggerSource { get; set; }

        public VsxCaptureInformationMessage(bool hasHeader)
        {
            // With a header, the last byte read is at 12+57 = 69, so the frame must hold at least
            // 70 bytes or the reads throw.
            headerOffset = hasHeader ? 12 : 0;
        }

        #region IVsxMessage        

        public void Initialize(byte[] frame)
        {
            TriggerCtr = BitConverter.ToUInt64(frame, headerOffset + CaptureInformationPosition.TriggerCtrPos);
            ParameterId = BitConverter.ToUInt64(frame, headerOffset + CaptureInformationPosition.ParameterIdPos);
            JobId = BitConverter.ToUInt64(frame, headerOffset + CaptureInformationPosition.JobIdPos);
            RotaryEncoder = BitConverter.ToInt64(frame, headerOffset + CaptureInformationPosition.RotaryEncoderPos);
            FrameCounter = BitConverter.ToUInt64(frame, headerOffset + CaptureInformationPosition.FrameCounterPos);
            Timestamp = BitConverter.ToUInt64(frame, headerOffset + CaptureInformationPosition.TimestampPos);
            ExposureTime = BitConverter.ToUInt32(frame, headerOffset + CaptureInformationPosition.ExposureTimePos);
            Gain = BitConverter.ToUInt32(frame, headerOffset + CaptureInformationPosition.GainPos);
            Illumination = frame[headerOffset + CaptureInformationPosition.IlluminationPos];
            TriggerSource = frame[headerOffset + CaptureInformationPosition.TriggerSourcePos];
        }

        /// <summary>
        /// Writes at the raw positions without headerOffset, so the output is always 58 bytes,
        /// however the instance was constructed.
        /// </summary>
        public void GenerateData(out byte[] data, out ushort typeCode)
        {
            typeCode = (ushort)DataType.SmartSerpent;
            data = new byte[CaptureInformationPosition.DataLength];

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

        public void GenerateData(out string data)
        {
            throw new NotImplementedException("function not implemented yet");
        }

        /// <summary>
        /// Excluded from Newtonsoft.Json serialization, so the serialized form holds only the ten
        /// data properties.
        /// </summary>
        [JsonIgnore]
        public VsxMessageType MessageType => VsxMessageType.CAPTURE_INFORMATION_DATA;

        [JsonIgnore]
        public string MessageName => "CaptureInformation";


        public void Dispose()
        {
        }

        public object Clone()
        {
            // Constructed with false, so the clone's headerOffset is 0 whatever this instance had.
            return new VsxCaptureInformationMessage(false) {
                TriggerCtr = this.TriggerCtr,
                ParameterId = this.ParameterId,
                JobId = this.JobId,
                RotaryEncoder = this.RotaryEncoder,
                FrameCounter = this.FrameCounter,
                Timestamp = this.Timestamp,
                ExposureTime = this.ExposureTime,
                Gain = this.Gain,
                Illumination = this.Illumination,
                TriggerSource = this.TriggerSource
            };
        }
        #endregion IVsxMessage
    }

}
