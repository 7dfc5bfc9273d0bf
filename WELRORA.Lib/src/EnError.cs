namespace WELRORA.Lib
{
    /// <summary>
    /// The kind of an error in the error list; the main window and the tester react to some kinds.
    /// </summary>
    public enum EnError
    {
        UnexpectedError = 0,
        CannotFindRequestedDeviceException,
        CommunicationError,
        ERR_Abort,
        ERR_CommFailure,
        ERR_MethodNotRecognized,
        ERR_NoMethodLoaded,
        FaultyTesterStatus,
        FlashEepromFailed,
        NoNewTouchdown,
        ToolProtectionError,
        ToolProtectionForceChangeError,
    }
}
