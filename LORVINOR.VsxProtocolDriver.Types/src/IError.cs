/*
 * Read-only error report: an ErrorId together with its message text.
 */
namespace LORVINOR.VsxProtocolDriver.Types
{
    public interface IError
    {
        ErrorId Id { get; }

        string Message { get; }
    }
}
