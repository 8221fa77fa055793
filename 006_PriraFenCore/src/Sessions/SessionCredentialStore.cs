/*
 * The credential store keeps a version marker and a secret payload apart: changing the marker
 * under _sync is the commit, while _writer serializes secret I/O. Replace commits a new version
 * first and then writes the payload, whereas refresh writes the payload first and commits only if
 * the expected version is still current. Reads accept a payload only when its embedded version
 * matches the marker before and after parsing. After any race, the stored payload is restored or
 * removed so that it never outlives its version. Revoke writes a fresh random version, which
 * invalidates every snapshot held elsewhere.
 */
using System.Text.Json;

namespace PriraFen.Core.Sessions;

/// <summary>Immutable complete account-private credential bundle.</summary>
public sealed class SessionCredentials
{
    /// <summary>
    /// Authority, subject and access token must be non-blank and within their limits; the refresh
    /// token may be empty but not null.
    /// </summary>
    public SessionCredentials(string authority, string subject, string accessToken, string refreshToken)
    {
        Require(authority, 2048, nameof(authority));
        Require(subject, 1024, nameof(subject));
        Require(accessToken, 65536, nameof(accessToken));
        if (refreshToken == null || refreshToken.Length > 65536)
            throw new ArgumentException("CREDENTIAL_FIELD_INVALID", nameof(refreshToken));
        Authority = authority; Subject = subject; AccessToken = accessToken; RefreshToken = refreshToken;
    }
    public string Authority { get; } public string Subject { get; }
    public string AccessToken { get; } public string RefreshToken { get; }
    /// <summary>
    /// Keeps token values out of any string formatting or logging of the object.
    /// </summary>
    public override string ToString() => "[SessionCredentials: redacted]";
    private static void Require(string value, int maximum, string name)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximum)
            throw new ArgumentException("CREDENTIAL_FIELD_INVALID", name);
    }
}
/// <summary>Versioned snapshot paired with a committed opaque version.</summary>
public sealed class SessionCredentialSnapshot
{
    /// <summary>
    /// Internal, so snapshots come only from this assembly, paired with a version the store
    /// generated.
    /// </summary>
    internal SessionCredentialSnapshot(string version, SessionCredentials credentials)
    { Version = version; Credentials = credentials; }
    public string Version { get; } public SessionCredentials Credentials { get; }
    public override string ToString() => "[SessionCredentialSnapshot: redacted]";
}
/// <summary>Atomic, single-writer protected credential snapshot store.</summary>
public sealed class VersionedCredentialStore
{
    /// <summary>
    /// A payload longer than this is treated as unreadable and yields null.
    /// </summary>
    private const int MaximumPayload = 300000;
    private readonly ISessionCredentialStorage _storage;
    /// <summary>
    /// _sync guards every version read and write plus the callbacks run with them; _writer allows
    /// one secret read or write at a time.
    /// </summary>
    private readonly object _sync = new();
    private readonly SemaphoreSlim _writer = new(1, 1);
    public VersionedCredentialStore(ISessionCredentialStorage storage) => _storage = storage;
    public string? CurrentVersion { get { lock (_sync) return _storage.ReadVersion(); } }
    public bool TryUse(SessionCredentialSnapshot expected, Func<bool> isCurrent, Action publish)
    {
        ArgumentNullException.ThrowIfNull(expected); ArgumentNullException.ThrowIfNull(isCurrent);
        ArgumentNullException.ThrowIfNull(publish);
        lock (_sync)
        {
            // publish runs inside the lock, so no replace or revoke can land between the check and
            // the publish.
            if (_storage.ReadVersion() != expected.Version || !isCurrent()) return false;
            publish(); return true;
        }
    }
    /// <summary>Runs a bounded ownership action atomically with a protected-version comparison.</summary>
    public bool TryUseVersion(string? expectedVersion, Action action)
    {
        lock (_sync)
        {
            if (_storage.ReadVersion() != expectedVersion) return false;
            action(); return true;
        }
    }
    public async Task<SessionCredentialSnapshot?> ReadAsync(CancellationToken cancellationToken = default)
    {
        // Holding the writer means a read never overlaps a secret write.
        await _writer.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var version = CurrentVersion; if (version == null) return null;
            var text = await _storage.ReadSecretAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (text == null || text.Length > MaximumPayload) return null;
            SessionCredentialSnapshot result;
            try
            {
                using var document = JsonDocument.Parse(text);
                var root = document.RootElement;
                // The embedded version must equal the marker and be a 32-digit Guid in "N" format.
                if (root.GetProperty("version").GetString() != version
                    || !Guid.TryParseExact(version, "N", out _)) return null;
                result = new SessionCredentialSnapshot(version, new SessionCredentials(
                    root.GetProperty("authority").GetString()!, root.GetProperty("subject").GetString()!,
                    root.GetProperty("accessToken").GetString()!, root.GetProperty("refreshToken").GetString()!));
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException)
            { return null; }
            // Checked again after parsing, so a replace or revoke during the read returns null.
            lock (_sync) return _storage.ReadVersion() == version ? result : null;
        }
        finally { _writer.Release(); }
    }
    public Task<bool> ReplaceAsync(SessionCredentials credentials, Action<SessionCredentialSnapshot>? publish = null,
        CancellationToken cancellationToken = default) => Replace(credentials, publish, false, cancellationToken);
    /// <summary>Establishes the first pair without revoking a concurrent login.</summary>
    public Task<bool> InitializeAsync(SessionCredentials credentials, CancellationToken cancellationToken = default)
        => Replace(credentials, null, true, cancellationToken);
    private async Task<bool> Replace(SessionCredentials credentials, Action<SessionCredentialSnapshot>? publish, bool initialize, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(credentials); token.ThrowIfCancellationRequested();
        var next = new SessionCredentialSnapshot(Guid.NewGuid().ToString("N"), credentials);
        lock (_sync)
        {
            // Initialization fails whenever any version exists, so it never overwrites a
            // concurrent login.
            if (initialize && _storage.ReadVersion() != null) return false;
            // The commit comes before the payload write; a reader that gets in first sees a
            // version mismatch and returns null.
            _storage.WriteVersion(next.Version);
            publish?.Invoke(next);
        }
        await _writer.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // A newer replace or revoke that arrived while waiting for the writer makes this one
            // give up without writing.
            lock (_sync) if (_storage.ReadVersion() != next.Version) return false;
            try
            {
                await _storage.WriteSecretAsync(Serialize(next), token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
            }
            finally
            {
                // A revoke or newer replace during the write must not leave this payload behind.
                lock (_sync) if (_storage.ReadVersion() != next.Version) _storage.RemoveSecret();
            }
            // False when the version moved during the write, even though the payload was written
            // and then removed.
            lock (_sync) return _storage.ReadVersion() == next.Version;
        }
        finally { _writer.Release(); }
    }
    public async Task<SessionCredentialSnapshot?> TryRefreshAsync(SessionCredentialSnapshot expected,
        SessionCredentials replacement, Func<bool> isCurrent, Action<SessionCredentialSnapshot> publish,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(expected); ArgumentNullException.ThrowIfNull(replacement);
        ArgumentNullException.ThrowIfNull(isCurrent); ArgumentNullException.ThrowIfNull(publish);
        // Refresh may change tokens only, never the subject or authority.
        if (expected.Credentials.Subject != replacement.Subject
            || expected.Credentials.Authority != replacement.Authority)
            throw new InvalidOperationException("REFRESH_SUBJECT_MISMATCH");
        await _writer.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A stale expected version or a non-current caller returns null before any write.
            lock (_sync) if (_storage.ReadVersion() != expected.Version || !isCurrent()) return null;
            var next = new SessionCredentialSnapshot(Guid.NewGuid().ToString("N"), replacement);
            var committed = false;
            try
            {
                await _storage.WriteSecretAsync(Serialize(next), cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                lock (_sync)
                {
                    // Checked again after the write because a replace or revoke during it must win;
                    // the orphaned payload is then restored or removed.
                    if (_storage.ReadVersion() != expected.Version || !isCurrent()) return null;
                    // Writing the marker is the commit; the payload with this version is already
                    // stored.
                    _storage.WriteVersion(next.Version);
                    committed = true;
                    publish(next);
                    return next;
                }
            }
            finally
            {
                // Any failure or lost race before the commit puts the previous payload back.
                if (!committed) await RestoreAsync(expected).ConfigureAwait(false);
            }
        }
        finally { _writer.Release(); }
    }
    /// <summary>
    /// Rewrites the expected payload only while its version is still current, using no cancellation
    /// so the restore always finishes, then removes the secret if the version moved during that
    /// write.
    /// </summary>
    private async Task RestoreAsync(SessionCredentialSnapshot expected)
    {
        bool keep;
        lock (_sync) keep = _storage.ReadVersion() == expected.Version;
        if (keep) await _storage.WriteSecretAsync(Serialize(expected), CancellationToken.None).ConfigureAwait(false);
        lock (_sync) if (_storage.ReadVersion() != expected.Version) _storage.RemoveSecret();
    }
    /// <summary>
    /// A fresh random version makes every held snapshot stale; publish runs before the secret is
    /// removed, all within the lock.
    /// </summary>
    public void Revoke(Action? publish = null)
    {
        lock (_sync)
        {
            _storage.WriteVersion(Guid.NewGuid().ToString("N"));
            publish?.Invoke();
            _storage.RemoveSecret();
        }
    }
    /// <summary>
    /// Property names match those ReadAsync reads back.
    /// </summary>
    private static string Serialize(SessionCredentialSnapshot snapshot)
        => JsonSerializer.Serialize(new {
            version = snapshot.Version, authority = snapshot.Credentials.Authority,
            subject = snapshot.Credentials.Subject, accessToken = snapshot.Credentials.AccessToken,
            refreshToken = snapshot.Credentials.RefreshToken });
}
