/*
 * Carries an XML string as a protocol message payload. GenerateData encodes Xml with
 * Encoding.Default, while Initialize decodes the received bytes as ISO-8859-1. Clone copies the
 * text and then the header.
 */
namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    using System;
    using System.Text;
    using System.Text.Json.Serialization;

    public class VsxXmlMessage : VsxMessageBase
    {
        #region properties
        /// <summary>
        /// gets or sets the Xml string
        /// </summary>
        public string Xml { get; set; } = string.Empty;
        #endregion properties

        #region ctor

        /// <summary>
        /// Unlike the parameterless constructor, this one defaults hasHeader to true when the
        /// caller leaves it out.
        /// </summary>
        public VsxXmlMessage(UInt16 id, bool hasHeader = true) : base(id, hasHeader)
        {
        }

        public VsxXmlMessage()
        {
        }

        #endregion ctor

        #region overrides VsxMessageBase
        /// <summary>
        /// Gets the message type 
        /// </summary>
        [JsonIgnore]
        public override VsxMessageType MessageType
        {
            get
            {
                return VsxMessageType.XML_DATA;
            }
        }

        /// <summary>
        /// Gets the messages name
        /// </summary>
        [JsonIgnore]
        public override string MessageName
        {
            get
            {
                return "XmlData";
            }
        }

        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            data = Encoding.Default.GetBytes(this.Xml);
            typeCode = VsxTypeCode.XmlData;
        }

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);
            var enc = Encoding.GetEncoding("ISO-8859-1");
            // Decodes Size bytes starting at HeaderOffset. ISO-8859-1 maps each byte to one
            // character, so a Size of 120 yields a 120-character string. GetString throws if the
            // frame holds fewer than HeaderOffset + Size bytes.
            this.Xml = enc.GetString(frame, HeaderOffset, Size);
        }
        public override object Clone()
        {
            // The copy must be stored in _cloneMessage before CloneHeader is called, because that
            // field is what gets returned. The header flag is taken from HeaderOffset > 0.
            this._cloneMessage = new VsxXmlMessage(this.Status, this.HeaderOffset > 0) { Xml = this.Xml };
            this.CloneHeader();

            return this._cloneMessage;
        }
        #endregion overrides VsxMessageBase
    }
}
