/*
 * Wraps a named Mutex as a non-blocking single-instance guard. TryAcquire takes the mutex without
 * waiting and simply returns true once it already holds it. Dispose releases ownership before
 * disposing the handle.
 */
namespace Brinelor.Desktop.Update.Core;

public sealed class DesktopSingleInstanceLock : IDisposable
{
    private static readonly NamedWaitHandleOptions UnixCrossSessionOptions = new()
    {
        CurrentUserOnly = true,
        CurrentSessionOnly = false
    };

    private readonly Mutex _mutex;
    private bool _ownsMutex;
    private bool _disposed;

    public DesktopSingleInstanceLock(string? instanceName = null)
    {
        // Outside Windows the named mutex stays private to the current user
        // but is shared across that user's sessions.
        string resolved = string.IsNullOrWhiteSpace(instanceName)
            ? DesktopInstanceNames.ForCurrentUser()
            : instanceName.Trim();
        // The default name comes from DesktopInstanceNames, so it differs per user and per
        // isolation name.
        _mutex = OperatingSystem.IsWindows()
            ? new Mutex(initiallyOwned: false, name: resolved)
            : new Mutex(initiallyOwned: false, name: resolved, options: UnixCrossSessionOptions);
    }

    public bool TryAcquire()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_ownsMutex)
        {
            return true;
        }
        try
        {
            // WaitOne(0) tests the mutex without blocking and returns false while another owner
            // holds it.
            _ownsMutex = _mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // The previous owner exited without releasing; ownership passes here.
            _ownsMutex = true;
        }
        return _ownsMutex;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        if (_ownsMutex)
        {
            // ReleaseMutex must run on the thread that acquired the mutex, so Dispose belongs on
            // that same thread.
            _mutex.ReleaseMutex();
            _ownsMutex = false;
        }
        _mutex.Dispose();
        _disposed = true;
    }
}
