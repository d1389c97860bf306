/*
 * Exception that carries a SensorErrors value with its message, which the processors throw to
 * report sensor states to their caller.
 */
using LORVINOR.Foundation.Protocol.Xml.Vsx;
using System;
using System.Runtime.Serialization;

namespace LORVINOR.VC_DorbeVex.Vsx
{
    [Serializable]
    public class SensorException : Exception
    {
        /// <summary>
        /// Keeps the enum's default value when the parameterless constructor is used.
        /// </summary>
        private SensorErrors _errorId;
        public SensorException()
        {
        }

        public SensorException(SensorErrors errorId, string message)
            : base(message)
        {
            this._errorId = errorId;
        }

        protected SensorException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public SensorErrors ErrorId { get { return _errorId; } }
    }
}
