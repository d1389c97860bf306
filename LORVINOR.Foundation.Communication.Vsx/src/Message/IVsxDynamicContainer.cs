/*
 * A message holding other messages under string tags, as ProcessMessage does when it files an
 * image under "Image".
 */
using System.Collections.Generic;

namespace LORVINOR.Foundation.Communication.Vsx.Message
{
    public interface IVsxDynamicContainer : IVsxMessage, System.IDisposable, System.ICloneable
    {
        bool AddMessage(string tag, IVsxMessage message);

        bool ContainsMessage(string tag);

        IVsxMessage GetMessage(string tag);

        List<string> TagListOfContainedMessages { get; }
    }
}
