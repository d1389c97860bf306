namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.IO
{
    /// <summary>
    /// Provides a base class for adapting stream-based communication between different sources and consumers within the
    /// VSX protocol driver framework.
    /// </summary>
    /// <remarks>Inherit from StreamAdapter to expose VSX data progress events and handle communication link configuration.
    /// </remarks>
    internal class StreamAdapter
    {
        /// <summary>
        /// Gets or sets the link speed, in bits per second.
        /// </summary>
        public uint LinkSpeed { get; set; } = 100000;

        /// <summary>
        /// Progress is reported as currentSize bytes done out of completeSize.
        /// </summary>
        public delegate void VsxDataProgressEventHandler(int currentSize, int completeSize);

        /// <summary>
        /// This is a plain public field, not an event. It may be null, so invoke it with ?. , and
        /// assigning it replaces every earlier handler.
        /// </summary>
        public VsxDataProgressEventHandler vsxDataProgress;
    }
}
