/*
 * Carries an application result as one string, decoded from a received frame and encoded back as
 * the payload of an outgoing message with type code 8.
 */
using System.Text;
using Newtonsoft.Json;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public class VsxApplicationResultDataMessage : VsxMessageBase, IVsxApplicationResultData
    {
        public string ApplicationResultString { get; private set; } = string.Empty;

        public VsxApplicationResultDataMessage(ushort id, bool hasHeader = true) : base(id, hasHeader)
        {
        }

        public override void Initialize(byte[] frame)
        {
            base.Initialize(frame);
            // Decodes Size bytes after the header when a header is present, or the whole frame
            // when HeaderOffset is 0. It uses the platform default encoding, the same one
            // GenerateData uses.
            ApplicationResultString = Encoding.Default.GetString(frame, HeaderOffset, (HeaderOffset > 0 ? Size : frame.Length));
        }

        public override void GenerateData(out byte[] data, out ushort typeCode)
        {
            // Payload
            data = Encoding.Default.GetBytes(ApplicationResultString);
            typeCode = 8;
        }

        public override object Clone()
        {
            // The clone passes Status as its id and keeps whether a header is present; CloneHeader
            // runs only after _cloneMessage has been set.
            _cloneMessage = new VsxApplicationResultDataMessage(Status, (HeaderOffset > 0))
            {
                ApplicationResultString = ApplicationResultString
            };
            CloneHeader();
            return _cloneMessage;
        }

        #region public properties
        [JsonIgnore]
        public override VsxMessageType MessageType => VsxMessageType.APPLICATION_RESULT_DATA;

        [JsonIgnore]
        public override string MessageName => "ApplicationResultData";
        [JsonIgnore]
        public VsxType VsxDataType => VsxType.CLIENT_STRING;
        #endregion
    }
}
