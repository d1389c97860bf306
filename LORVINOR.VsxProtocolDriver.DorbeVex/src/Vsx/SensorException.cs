/*
 * Exception that carries a SensorErrors code with its message; the processors throw it with codes
 * such as Busy and CalibrationStatus1.
 */
using System;
using System.Runtime.Serialization;
using static LORVINOR.Foundation.Protocol.Xml.Vsx;

namespace LORVINOR.VsxProtocolDriver.DorbeVex.Vsx
{
    [Serializable]
    public class SensorException : Exception
    {

        #region fields

        /// <summary>
        /// Only the two-argument constructor sets this; the other constructors leave it at its
        /// default.
        /// </summary>
        SensorErrors _errorId;
        #endregion

        #region properties
        public SensorErrors ErrorId
        {
            get { return _errorId; }
        }

        #endregion

        #region methods
        public SensorException() { }
        public SensorException(SensorErrors errorId, string message) : base(message)
        {
            _errorId = errorId;
        }
        protected SensorException(SerializationInfo info, StreamingContext context) :
            base(info, context) { }

        #endregion
    }

}
