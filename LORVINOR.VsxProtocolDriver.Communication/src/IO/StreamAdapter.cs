/*
 * Holds state shared by stream adapters: a link speed that defaults to 100000 and an optional
 * callback that reports progress as a current size and a total size.
 */
namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.IO
{
    internal class StreamAdapter
    {
        public uint LinkSpeed { get; set; } = 100000;

        public delegate void VsxDataProgressEventHandler(int currentSize, int completeSize);

        public VsxDataProgressEventHandler? vsxDataProgress;
    }
}
