/*
 * Keeps the runtime version, starting at 0.0.0, and an initialized flag, both settable only inside
 * the class, and throws InvalidOperationException from EnsureNotNull while _getProgramVersion is
 * still IntPtr.Zero.
 */
using System;

internal partial class EngineInfo
{
    private static readonly string _librariesNativeDir = typeof(EngineInfo).FullName;

    public Version RuntimeVersion
    {
        get => _runtimeVersion;
        private set => _runtimeVersion = value;
    }

    private Version _runtimeVersion = new Version(0, 0, 0);

    private bool _isInitialized;

    public bool IsInitialized
    {
        get => _isInitialized;
        private set => _isInitialized = value;
    }

    private unsafe void EnsureNotNull()
    {
        if (_getProgramVersion == IntPtr.Zero)
            throw new InvalidOperationException("The Library is not initialized yet.");
    }
}
