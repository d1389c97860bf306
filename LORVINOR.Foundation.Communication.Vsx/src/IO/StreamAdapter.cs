/*
 * Base for stream adapters, holding a link speed setting and a progress delegate that subclasses
 * invoke with current and complete sizes.
 */
using LORVINOR.Types;
using LORVINOR.VC_DorbeVex;
using LORVINOR.VC_DorbeVex.Communication;
using System.Net.Sockets;

namespace LORVINOR.Foundation.Communication.Vsx.IO
{
    internal class StreamAdapter
    {
        #region Properties

        public uint LinkSpeed { get; set; } = 100000;

        #endregion

        #region Events

        public delegate void VsxDataProgressEventHandler(int currentSize, int completeSize);
        public VsxDataProgressEventHandler vsxDataProgress;

        #endregion
    }
}
