/*
 * Declares a container of IVsxMessage objects looked up by string tag, which can list its tags, be
 * disposed and be cloned.
 */
using System;
using System.Collections.Generic;

namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    public interface IVsxDynamicContainer
    {
        bool AddMessage(string tag, IVsxMessage message);
        bool ContainsMessage(string tag);
        IVsxMessage GetMessage(string tag);
        List<String> TagListOfContainedMessages { get; }

        void Dispose();
        Object Clone();
    }
}
