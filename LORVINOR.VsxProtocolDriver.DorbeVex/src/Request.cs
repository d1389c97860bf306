/*
 * Holds one sensor request: the bytes to send, the response bytes and length, a status, and the
 * accepted response lengths.
 */
using System;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Communication
{
    abstract class Request
    {
        public enum RequestStatus {pending = 0,success = 1,failed = 2, timeout = 3};
        public RequestStatus mStatus;
        public byte[] mRequestData;
        public byte[] mResponseData;
        public uint responseLength;
        public int[] mAcceptedLengths;

        internal Request() { }
        internal Request(byte[] reqData, int[] lengths)
        {
            //sort accepted lengths list
            if (lengths != null) { Array.Sort(lengths); }
            // Array.Sort works in place, so the caller's array is sorted as well.
            mAcceptedLengths = lengths;
            mRequestData = reqData;
        }
    }
}
