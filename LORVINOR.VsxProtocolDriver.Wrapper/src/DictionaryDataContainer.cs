/*
 * Keeps a process-wide list of dynamic containers and hands out each one's hash code as an integer
 * handle; Add registers a container and returns that handle, Find looks it up, and Remove drops
 * and disposes the first entry whose hash code matches.
 */
using System.Collections.Generic;
using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.VsxProtocolDriver.Wrapper
{
    class DictionaryDataContainer
    {
        static readonly List<IVsxDynamicContainer> list = new List<IVsxDynamicContainer>();

        public static int Add(IVsxDynamicContainer message)
        {
            list.Add(message);
            return message.GetHashCode();
        }

        public static IVsxDynamicContainer? Find(int handle)
        {
            foreach (var item in list)
            {
                if (item.GetHashCode() == handle)
                    return item;
            }
            return null;
        }


        public static bool Remove(int handle)
        {
            foreach (var item in list)
            {
                if (item.GetHashCode() == handle)
                {
                    // Returning right after the removal keeps the foreach from advancing over the
                    // list it has just changed.
                    list.Remove(item);
                    item.Dispose();
                    return true;
                }
            }
            return false;
        }
    }
}
