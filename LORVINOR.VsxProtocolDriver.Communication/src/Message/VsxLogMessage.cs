/*
 * Carries a log text as its whole payload, decoded from bytes and encoded back with
 * Encoding.Default in both directions.
 */
using System;
using System.Text;
using System.Text.Json.Serialization;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    /// <summary>
    /// Log text pushed by the device (type code 7); the factory queues it in its log list.
    /// </summary>
    public class VsxLogMessage : VsxMessageBase, IVsxLogData
    {
        public VsxLogMessage(ushort id, bool hasHeader = true) : base(id, hasHeader)
        {
        }

        public VsxLogMessage()
        {
        }

        /// <summary>
        /// The log text.
        /// </summary>
        public string Log { get; set; } = string.Empty;

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);
            // The text spans Size bytes from the start of the payload. With a header, Size comes
            // from the header; without one it is the length of the whole frame.
            Log = Encoding.Default.GetString(frame, HeaderOffset, Size);
        }

        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            data = Encoding.Default.GetBytes(Log);
            typeCode = VsxTypeCode.LogData;
        }

        public override object Clone()
        {
            // The copy keeps the package id and the header setting, and CloneHeader then copies
            // the remaining header fields.
            _cloneMessage = new VsxLogMessage(Status, HeaderOffset > 0) { Log = Log };
            CloneHeader();
            return _cloneMessage;
        }

        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.LOG_DATA;

        [JsonIgnore]
        public override string MessageName => "LogData";
    }
}
