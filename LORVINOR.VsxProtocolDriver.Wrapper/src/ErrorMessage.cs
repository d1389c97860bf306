/*
 * Holds the message text of the last driver error an export recorded.
 */
namespace LORVINOR.VsxProtocolDriver.Wrapper
{
    internal static class ErrorMessage
    {
        public static string last;
    }
}
