/*
 * Wraps one received VSX message as event arguments, and rejects a null message at construction so
 * handlers can read Message without checking it.
 */
using System;
using LORVINOR.VsxProtocolDriver.Communication.Vsx.Message;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Device
{
    public class VsxDataReceivedEvent : EventArgs
    {
        private readonly IVsxMessageBase _message;

        public VsxDataReceivedEvent(IVsxMessageBase message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            _message = message;
        }

        public IVsxMessageBase Message => _message;
    }
}
