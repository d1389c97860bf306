using System;
using System.Text;

using System.Text.Json.Serialization;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    /// <summary>
    /// Class setup to represent the VsxDrawDataMessage
    /// </summary>
    public class VsxDrawDataMessage : VsxMessageBase 
    {
        /// <summary>
        /// Starts empty so GenerateData and Clone work before Initialize has run.
        /// </summary>
        public String DrawString { get; set; } = string.Empty;

        /// <summary>
        /// constructor.
        /// </summary>
        /// <param name="id">Id to identify this VsxDrawDataMessage</param>
        /// <param name="hasHeader">default option is to include the header when cloned, set to false to exclude header when saving to a file</param>
        public VsxDrawDataMessage(UInt16 id, bool hasHeader)
            : base(id, hasHeader)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// Default hasHeader is set to true
        public VsxDrawDataMessage()
            : base()
        {
        }

        public override void Initialize(byte[] frame) 
        {
            base.Initialize(frame);

            // Decodes Size bytes starting at HeaderOffset with Encoding.Default, which is UTF-8 on
            // .NET 8. A frame shorter than HeaderOffset plus Size throws.
            DrawString = Encoding.Default.GetString(frame, HeaderOffset, Size);
        }

        #region Implementation of IVsxUserMessage
        public override void GenerateData(out Byte[] data, out UInt16 typeCode)
        {
            // The payload is just the encoded bytes, with no length prefix or terminator. Its byte
            // length can exceed the character count when the text is not ASCII.
            data = Encoding.Default.GetBytes(DrawString);
            typeCode = (UInt16)VsxMessageType.DRAW_DATA;
        }

        public override object Clone()
        {
            _cloneMessage = new VsxDrawDataMessage(Status, HeaderOffset > 0)
            {
                DrawString = DrawString,
            };

            CloneHeader();
            return _cloneMessage;
        }

        [JsonIgnore]
        public override VsxMessageType MessageType
        {
            get
            { return VsxMessageType.DRAW_DATA; }
        }

        [JsonIgnore]
        public override string MessageName
        {
            get
            { return "DrawData"; }
        }
        #endregion
    }
}
