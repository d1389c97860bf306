using System;
using System.Text.Json.Serialization;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    /// <summary>
    /// Setup to access the raw VsX debug message
    /// </summary>
    public class VsxDebugMessage : VsxMessageBase
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="id">Id to identify this VsxMessageBase</param>
        /// <param name="hasHeader">default option is to include the header when cloned, set to false to exclude header when saving to a file</param>
        public VsxDebugMessage(UInt16 id, bool hasHeader = true)
            : base(id, hasHeader)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// Default hasHeader is set to true
        public VsxDebugMessage()
            : base()
        {
        }

        /// <summary>
        /// Starts as an empty array so GenerateData and Clone work before Initialize has run.
        /// </summary>
        public Byte[] Data { get; set; } = [];

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);
            // Everything after the first 12 bytes of the frame becomes Data. A frame shorter than
            // 12 bytes gives a negative length, and the allocation throws.
            Data = new byte[frame.Length - 12];
            Array.Copy(frame, 12, Data, 0, Data.Length);
        }

        #region Implementation of IVsxUserMessage
        public override void GenerateData(out Byte[] data, out UInt16 typeCode)
        {
            // Returns a copy, so changes to the returned array do not reach Data.
            data = new Byte[Data.Length];
            Array.Copy(Data, data, Data.Length);
            typeCode = (UInt16)VsxMessageType.UNKNOWN;
        }

        public override object Clone()
        {
            _cloneMessage = new VsxDebugMessage(Status, HeaderOffset > 0)
            {
                Data = new Byte[Data.Length]
            };
            // The clone gets its own array, so the original and the clone never share bytes.
            Array.Copy(Data, ((VsxDebugMessage)_cloneMessage).Data, ((VsxDebugMessage)_cloneMessage).Data.Length);
            CloneHeader();

            return _cloneMessage;
        }

        [JsonIgnore]
        public override VsxMessageType MessageType
        {
            get
            { return VsxMessageType.UNKNOWN; }
        }

        [JsonIgnore]
        public override string MessageName
        {
            get
            { return "Unknown"; }
        }
        #endregion
    }
}
