/*
 * Wraps one received message as event data for vsxDataReceived; the constructor throws
 * ArgumentNullException on a null message, so handlers never see a null Message.
 */
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;
using System;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Device
{
    public class VsxDataReceivedEvent : EventArgs
    {
        private IVsxMessageBase _message;

        public VsxDataReceivedEvent(IVsxMessageBase message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
            _message = message;
        }

        public IVsxMessageBase Message
        {
            get
            {
                return _message;
            }
        }
    }
}
