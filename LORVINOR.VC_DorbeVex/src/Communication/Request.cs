using System;
namespace LORVINOR.VC_DorbeVex.Communication
{
    /// <summary>
    /// The super class of all requests. Keeps track of a request's status (pending, success or fail) and raw request/response data.
    /// </summary>
    internal abstract class Request
    {
        /// <summary>
        /// pending is the first member, so a new request's default status is pending.
        /// </summary>
        public enum RequestStatus
        {
            pending,
            success,
            failed,
            timeout
        }

        /// <summary>
        /// Status of this request
        /// </summary>
        public RequestStatus mStatus;
        /// <summary>
        /// Message data to this request
        /// </summary>
        public byte[] mRequestData;
        /// <summary>
        /// Result data
        /// </summary>
        public byte[] mResponseData;
        /// <summary>
        /// Length of the result on success. 0 if unknown.
        /// </summary>
        public uint responseLength = 0;
        /// <summary>
        /// Accepted lengths of result data
        /// </summary>
        public int[] mAcceptedLengths;

        /// <summary>
        /// Leaves all fields at their defaults: null arrays, status pending and responseLength 0.
        /// </summary>
        internal Request() { }

        /// <summary>
        /// Constructor of request object. Sorts given lengths array.
        /// </summary>
        /// <param name="reqData"> data to keep with this request </param>
        /// <param name="lengths"> accepted lengths of result data </param>
        internal Request(byte[] reqData, int[] lengths)
        {
            // Sorts the caller's array in place. A null array is allowed and leaves
            // mAcceptedLengths null.
            if (lengths != null)
            {
                Array.Sort(lengths);
            }
            mAcceptedLengths = lengths;
            mRequestData = reqData;
        }
    }
}
