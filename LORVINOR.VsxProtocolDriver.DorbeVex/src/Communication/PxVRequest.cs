
/*
 * A Request that also records which send path PxVFrameLayer.sendRequest takes for it, defaulting
 * to a standard request with checksum.
 */
namespace LORVINOR.VsxProtocolDriver.DorbeVex.Communication
{
    class PxVRequest : Request
    {
        public enum RequestType
        {
            stdRequest,
            Parameter,
            stdRequestNoChecksum
        };

        public RequestType mType = RequestType.stdRequest;

        internal PxVRequest()
            : base()
        {
        }

        internal PxVRequest(byte[] reqData, int[] acceptedLengths, RequestType type)
            : base(reqData, acceptedLengths)
        {
            mType = type;
        }
    }
}
