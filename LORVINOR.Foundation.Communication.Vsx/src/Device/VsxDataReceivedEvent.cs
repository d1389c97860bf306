using System;

using LORVINOR.Foundation.Communication.Vsx.Message;

namespace LORVINOR.Foundation.Communication.Vsx.Device
{
    /// <summary>
    /// Class to store information of received packet for the event
    /// </summary>
    public class VsxDataReceivedEvent : EventArgs
    {
        private IVsxMessage _message;

        public VsxDataReceivedEvent(IVsxMessage message)
        {
            // A message is required so that Message never returns null.
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
            _message = message;
        }

        /// <summary>
        /// Received VSX message
        /// </summary>
        public IVsxMessage Message
        {
            get { return _message; }
        }
    }
}
