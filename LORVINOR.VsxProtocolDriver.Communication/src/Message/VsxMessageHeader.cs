namespace LORVINOR.VsxProtocolDriver.Communication.Vsx.Message
{
    using LORVINOR.VsxProtocolDriver.Communication.Vsx.Transport;

    /// <summary>
    /// The VSX frame header (layout in HeaderPosition).
    /// </summary>
    public static class VsxMessageHeader
    {
        /// <summary>
        /// Length of the header; the payload starts at this offset.
        /// </summary>
        public const int HeaderLength = (int)HeaderPosition.HeaderLength;
    }
}
