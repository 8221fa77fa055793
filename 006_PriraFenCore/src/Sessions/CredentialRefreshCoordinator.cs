/*
 * The coordinator reads the stored snapshot, then under one gate either reuses a recent result,
 * throttles a recently failed version, or requests new credentials and commits them through the
 * store's TryRefreshAsync. The gate makes concurrent callers holding the same version wait, and
 * the cached source-version/result pair lets those late callers share the success instead of
 * sending a second request. _failedVersion and _retryAt persist across calls to limit retries per
 * version. The other types are small session rules: a capped foreground polling counter, an epoch
 * equality check, and startup classification of validation and refresh outcomes.
 */
namespace PriraFen.Core.Sessions;

/// <summary>Performs at most one refresh for a credential snapshot and shares only its successful result.</summary>
public sealed class CredentialRefreshCoordinator
{
    /// <summary>
    /// After cancellation, whether the server consumed the refresh token is unknown, so the same
    /// version waits this long before another try.
    /// </summary>
    public static readonly TimeSpan UnknownOutcomeRetryDelay = TimeSpan.FromSeconds(30);
    private readonly VersionedCredentialStore _store;
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The version that was refreshed, kept so callers still holding it can share the result it
    /// produced.
    /// </summary>
    private string? _lastSourceVersion;
    private SessionCredentialSnapshot? _lastResult;
    /// <summary>
    /// Throttles one version: set before each request, pushed to MaxValue once a replacement
    /// arrives, so that version is never requested again.
    /// </summary>
    private string? _failedVersion;
    private DateTimeOffset _retryAt;
    private DateTimeOffset _lastSuccessAt;
    public CredentialRefreshCoordinator(VersionedCredentialStore store, TimeProvider? clock = null)
    {
        _store = store; _time = clock ?? TimeProvider.System;
    }
    public async Task<SessionCredentialSnapshot?> RefreshAsync(
        Func<SessionCredentialSnapshot, bool> isCurrent,
        Func<SessionCredentials, CancellationToken, Task<SessionCredentials?>> request,
        Action<SessionCredentialSnapshot>? publish,
        CancellationToken cancellationToken = default)
    {
        // The read happens before taking the gate; no snapshot, a non-current one, or a blank
        // refresh token yields null without waiting.
        var original = await _store.ReadAsync(cancellationToken).ConfigureAwait(false);
        if (original == null || !isCurrent(original)
            || string.IsNullOrWhiteSpace(original.Credentials.RefreshToken)) return null;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Another caller committed while this one waited; only a caller whose version was that
            // refresh's source gets the cached snapshot, and only while it is still the store's
            // version and still current.
            if (_store.CurrentVersion != original.Version)
            {
                var cached = _lastResult;
                return _lastSourceVersion == original.Version && cached != null
                    && _store.TryUse(cached, () => isCurrent(cached), () => { }) ? cached : null;
            }
            if (!isCurrent(original)) return null;
            // A success within 5 seconds is reused: a caller reading the new snapshot 3 seconds
            // after the refresh gets it back without a request.
            if (_lastResult?.Version == original.Version
                && _time.GetUtcNow() - _lastSuccessAt < TimeSpan.FromSeconds(5)) return _lastResult;
            // A failed version waits 10 seconds, or 30 after a cancellation, before it is
            // requested again.
            if (_failedVersion == original.Version && _time.GetUtcNow() < _retryAt) return null;
            // Marked failed before the request so any exception or null result leaves the throttle
            // in place.
            _failedVersion = original.Version;
            _retryAt = _time.GetUtcNow().AddSeconds(10);
            SessionCredentials? replacement;
            try
            {
                replacement = await request(original.Credentials, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                _retryAt = _time.GetUtcNow().Add(UnknownOutcomeRetryDelay);
                throw;
            }
            // A null result without cancellation keeps the 10-second delay; with cancellation the
            // delay becomes 30 seconds.
            if (replacement != null) _retryAt = DateTimeOffset.MaxValue;
            else if (cancellationToken.IsCancellationRequested) _retryAt = _time.GetUtcNow().Add(UnknownOutcomeRetryDelay);
            cancellationToken.ThrowIfCancellationRequested();
            if (replacement == null) return null;
            var refreshed = await _store.TryRefreshAsync(original, replacement, () => isCurrent(original), publish!, cancellationToken).ConfigureAwait(false);
            // Only a committed refresh updates the shared cache; a lost commit race returns null
            // and leaves the old cache as it was.
            if (refreshed != null) { _lastSourceVersion = original.Version; _lastResult = refreshed; _lastSuccessAt = _time.GetUtcNow(); }
            return refreshed;
        }
        finally { _gate.Release(); }
    }
}
/// <summary>
/// Counts polls allowed only in the foreground with querying allowed, until Count reaches the
/// maximum; a maximum of zero or less is exhausted from the start.
/// </summary>
public sealed class ForegroundPollingBudget
{
    public int Count { get; private set; }
    public bool IsExhausted => Count >= _maximum;
    private readonly int _maximum;
    public ForegroundPollingBudget(int maximum) { _maximum = maximum; }
    public void Reset() => Count = 0;
    public bool TryConsume(bool isForeground, bool queryAllowed)
    {
        if (!isForeground || !queryAllowed || IsExhausted) return false;
        Count++;
        return true;
    }
}
public static class SessionEpochGuard
{
    /// <summary>
    /// Work captured under an older epoch is stale whenever the epoch has moved on at all.
    /// </summary>
    public static bool IsCurrent(int capturedEpoch, int currentEpoch) => capturedEpoch == currentEpoch;
}
public static class StartupSessionPolicy
{
    /// <summary>
    /// A failure is Invalid only when authentication was rejected and the error was not transient;
    /// any other failure is Unavailable.
    /// </summary>
    public static StartupAuthenticationResult ClassifyRefresh(
        bool success, bool transient, bool authenticationRejected) => success
        ? StartupAuthenticationResult.Valid
        : (transient || !authenticationRejected
            ? StartupAuthenticationResult.Unavailable
            : StartupAuthenticationResult.Invalid);
    /// <summary>
    /// No token always means login; otherwise the refresh result decides, and only results outside
    /// the listed refresh cases fall through to validation, where anything but Valid or Unavailable
    /// means login.
    /// </summary>
    public static StartupSessionState Resolve(
        StartupAuthenticationResult validation, StartupAuthenticationResult refresh, bool hasToken) =>
        !hasToken
            ? StartupSessionState.LoginRequired
            : refresh == StartupAuthenticationResult.Valid ? StartupSessionState.Fresh
            : refresh is StartupAuthenticationResult.Invalid or StartupAuthenticationResult.SubjectMismatch or StartupAuthenticationResult.AccountAmbiguous
                ? StartupSessionState.LoginRequired
            : refresh == StartupAuthenticationResult.Unavailable
                ? StartupSessionState.Stale
            : validation switch
            {
                StartupAuthenticationResult.Valid => StartupSessionState.Fresh,
                StartupAuthenticationResult.Unavailable => StartupSessionState.Stale,
                _ => StartupSessionState.LoginRequired
            };
}
