/// <summary>
/// ThreadFailure records why a licence or assembly check failed on the current thread.
/// The callers return a failed check themselves; this only keeps the last reason.
/// </summary>
internal static class ThreadFailure
{
    public enum ErrorCode
    {
        None,
        MissingAssemblyName,
        PublicKeyTokenNotFound,
        MissingPublicKeyToken,
        InvalidPublicKeyToken,
        AssemblyCheckFailed,
        LicenseNotActivated,
        LicenseNotRegistered,
        InvalidLicenseSignature,
        LicenseCheckNotCompleted,
        InvalidLicenseCheckTime,
        LicenseCheckTimeMismatch
    }

    [System.ThreadStatic]
    private static ErrorCode _lastErrorCode;

    /// <summary>Gets the reason of the last failed check on this thread.</summary>
    public static ErrorCode LastErrorCode => _lastErrorCode;

    public static void Fail(ErrorCode errorCode) => _lastErrorCode = errorCode;
}
