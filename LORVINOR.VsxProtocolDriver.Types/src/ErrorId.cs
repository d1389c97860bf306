namespace LORVINOR.VsxProtocolDriver.Types
{
    /// <summary>
    /// Error ids carried by IError.Id. NoError is 0, so a new Error() reports no error.
    /// </summary>
    public enum ErrorId
    {
        NoError = 0,
        OK,
        UnknownError,
        DataReadError,
        ClientTypeNotSupported,
        XmlException,
        ParseError,
        DeviceNotFound,
        FileLoadError,
        SaveCreatingFailure,
        SaveMessageNull,
        UnknownMessageType,
        WrongMessageType,
        NotValidUserName,
        HandlingNotValidDevice,
        InvalidParameter,
        NotValidVsxData,
        NotAllowedInCurrentVsxVersion,
        NotConnectedWithDevice,
        VsxSessionError,
        DeviceHasFailed,
        FileCopyFailed,
        FailedToReadFile,
        ConnectionError,
        Timeout,
        WaitCancelled,
        WaitTimedOut
    }
}
