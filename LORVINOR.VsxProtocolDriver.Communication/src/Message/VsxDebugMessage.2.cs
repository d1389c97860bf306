/*
 * Holds an unparsed frame payload as raw bytes under type code 255. Initialize keeps everything
 * after the first 12 bytes of the frame. GenerateData and Clone each hand out a fresh copy, so
 * neither the caller nor the clone shares this instance's array.
 */
using LORVINOR.VsxProtocolDriver.Types;
using Newtonsoft.Json;
using System;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxDebugMessage: VsxMessageBase
    {
        public byte[] Data { get; private set; } = Array.Empty<byte>();

        public VsxDebugMessage(ushort id, bool hasHeader = true) : base(id, hasHeader)
        {
        }


        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);

            // Skips a fixed 12 bytes; a frame shorter than that gives a negative array size and
            // throws OverflowException.
            Data = new byte[frame.Length - 12];
            Array.Copy(frame, 12, Data, 0, Data.Length);
        }


        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            data = new byte[Data.Length];
            Array.Copy(Data, data, Data.Length);

            typeCode = 255;
        }


        public override object Clone()
        {
            _cloneMessage = new VsxDebugMessage(Status, (HeaderOffset > 0));

            (_cloneMessage as VsxDebugMessage).Data = new byte[Data.Length];
            Array.Copy(Data, (_cloneMessage as VsxDebugMessage).Data, (_cloneMessage as VsxDebugMessage).Data.Length);

            CloneHeader();

            return _cloneMessage;
        }


        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.UNKNOWN;

        [JsonIgnore]
        public override string MessageName => "Unknown";
    } // VsxDebugMessage
} // LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
