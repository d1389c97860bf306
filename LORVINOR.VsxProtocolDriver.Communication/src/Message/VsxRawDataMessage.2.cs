/*
 * Keeps the frame's bytes after the header as an opaque RawData array. GenerateData and Clone each
 * hand out a separate copy, so neither shares the buffer with this message.
 */
using System;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxRawDataMessage: VsxMessageBase
    {
        public VsxRawDataMessage(ushort id, bool hasHeader) : base(id, hasHeader)
        {
        }

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);
            // Takes everything up to the end of the frame rather than a Size-based count. A frame
            // exactly HeaderOffset long gives an empty array, and a shorter one throws.
            RawData = new byte[frame.Length - HeaderOffset];
            Array.Copy(frame, HeaderOffset, RawData, 0, RawData.Length);
        }

        public byte[] RawData { get; private set; }

        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            data = new byte[RawData.Length];
            Array.Copy(RawData, data, RawData.Length);
            typeCode = (ushort)(VsxMessageType.RAW_DATA);
        }

        public override object Clone()
        {
            _cloneMessage = new VsxRawDataMessage(Status, HeaderOffset > 0);
            (_cloneMessage as VsxRawDataMessage).RawData = new byte[RawData.Length];
            Array.Copy(RawData, (_cloneMessage as VsxRawDataMessage).RawData, (_cloneMessage as VsxRawDataMessage).RawData.Length);
            CloneHeader();

            return _cloneMessage;
        }

        /// <summary>
        /// Dispose drops the buffer. GenerateData and Clone dereference RawData, so neither may be
        /// called after Dispose or before Initialize.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            RawData = null;
        }

        [Newtonsoft.Json.JsonIgnore] public override VsxMessageType MessageType => VsxMessageType.RAW_DATA;
        [Newtonsoft.Json.JsonIgnore] public override string MessageName => "RawData";
    }
}
