namespace PriraFen.Core.Media;

/// <summary>
/// Version counter that tells stale async source loads apart from the current one and holds at most
/// one fallback URL for the current request.
/// </summary>
public sealed class GuideVideoSourceRequestState
{
    private readonly object _stateLock = new();
    private int _currentVersion;
    private int _fallbackVersion;
    private string? _fallbackUrl;
    private bool _isTransitioning;

    public int CurrentVersion
    {
        get
        {
            lock (_stateLock)
            {
                return _currentVersion;
            }
        }
    }

    public bool IsTransitioning
    {
        get
        {
            lock (_stateLock)
            {
                return _isTransitioning;
            }
        }
    }

    /// <summary>
    /// Starts a new transition and invalidates the existing fallback.
    /// </summary>
    public int BeginTransition()
    {
        lock (_stateLock)
        {
            _currentVersion++;
            // Clearing the fallback here keeps a previous request's fallback from being taken
            // during or after the new transition.
            _fallbackVersion = 0;
            _fallbackUrl = null;
            _isTransitioning = true;
            return _currentVersion;
        }
    }

    /// <summary>
    /// Completes a source transition and atomically registers its fallback if the request is current.
    /// </summary>
    public bool CompleteTransition(int requestVersion, string? fallbackUrl)
    {
        lock (_stateLock)
        {
            // A newer BeginTransition or Cancel has superseded this request; its result must be
            // discarded.
            if (requestVersion != _currentVersion)
            {
                return false;
            }

            _fallbackUrl = fallbackUrl;
            // A blank fallback stores version 0, which never equals a current version because
            // versions only start at 1 after the first increment.
            _fallbackVersion = string.IsNullOrWhiteSpace(fallbackUrl) ? 0 : requestVersion;
            _isTransitioning = false;
            return true;
        }
    }

    public bool IsCurrent(int requestVersion)
    {
        lock (_stateLock)
        {
            return requestVersion == _currentVersion;
        }
    }

    public void Cancel()
    {
        lock (_stateLock)
        {
            // Bumping the version invalidates every outstanding request, so their later
            // CompleteTransition calls return false.
            _currentVersion++;
            _fallbackVersion = 0;
            _fallbackUrl = null;
            _isTransitioning = false;
        }
    }

    /// <summary>
    /// Atomically consumes the only fallback whose version matches the active request.
    /// Any competing thread receives null instead of a second copy of the same fallback.
    /// </summary>
    public bool TryTakeFallback(out string? fallbackUrl)
    {
        lock (_stateLock)
        {
            // No fallback is handed out mid-transition or for an older request.
            if (_isTransitioning ||
                _fallbackVersion != _currentVersion ||
                string.IsNullOrWhiteSpace(_fallbackUrl))
            {
                fallbackUrl = null;
                return false;
            }

            fallbackUrl = _fallbackUrl;
            _fallbackUrl = null;
            _fallbackVersion = 0;
            return true;
        }
    }
}
