using LORVINOR.VsxProtocolDriver.Types;

namespace LORVINOR.Types
{
    /// <summary>
    /// An error id with its text. The text starts empty so that callers can append to it.
    /// </summary>
    public class Error : IError
    {
        public ErrorId Id { get; set; } = ErrorId.NoError;

        public string Message { get; set; } = string.Empty;

        public Error()
        {
        }

        public Error(ErrorId id, string message)
        {
            Id = id;
            Message = message;
        }
    }
}
