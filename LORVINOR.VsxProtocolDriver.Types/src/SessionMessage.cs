/*
 * A session notice with its type, timeout and text; SessionMessage is the settable class behind
 * the read-only IVsxSessionData.
 */
using System;
using LORVINOR.Foundation.Protocol.Xml;

namespace LORVINOR.VsxProtocolDriver.Types
{
    public interface IVsxSessionData
    {
        Vsx.SessionTypes SessionType { get; }

        TimeSpan Timeout { get; }

        string Message { get; }
    }

    public class SessionMessage : IVsxSessionData
    {
        public Vsx.SessionTypes SessionType { get; set; }

        public TimeSpan Timeout { get; set; }

        public string Message { get; set; }
    }
}
