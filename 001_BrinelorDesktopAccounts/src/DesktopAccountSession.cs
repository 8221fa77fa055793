/*
 * Keeps the signed-in account's tokens and public snapshot in memory and mirrors them to an
 * optional credential store. The constructor restores a persisted session only when its region
 * passes DesktopAccountRegionPolicy. SetAuthenticated and Clear replace the whole state and save
 * or delete the stored copy. Every read and write takes the same lock, so tokens and snapshot
 * always change together and readers never see a half-updated pair.
 */
namespace Brinelor.Desktop.Accounts;

public sealed class DesktopAccountSession : IDesktopAccountSession
{
    private readonly DesktopAccountCredentialStore? _credentialStore;
    private readonly object _gate = new();
    private string _accessToken = string.Empty;
    private string _refreshToken = string.Empty;
    private DesktopAccountSnapshot _snapshot = DesktopAccountSnapshot.SignedOut;

    public DesktopAccountSession(DesktopAccountCredentialStore? credentialStore = null)
    {
        _credentialStore = credentialStore;
        var persisted = credentialStore?.Load();
        // No store, nothing persisted, or a disallowed region all leave the signed-out defaults in
        // place.
        if (persisted is null
            || !DesktopAccountRegionPolicy.IsAllowed(persisted.Region))
        {
            return;
        }

        _accessToken = persisted.AccessToken;
        _refreshToken = persisted.RefreshToken;
        _snapshot = new DesktopAccountSnapshot(
            true,
            persisted.Account,
            persisted.UserId,
            persisted.ExpiresAt,
            persisted.RefreshToken.Length > 0,
            persisted.Region);
    }

    public DesktopAccountSnapshot Snapshot
    {
        get
        {
            lock (_gate)
            {
                return _snapshot;
            }
        }
    }

    public string? GetAccessToken()
    {
        lock (_gate)
        {
            // A null expiry never expires; otherwise the token is withheld from the expiry instant
            // on, e.g. expiry 10:00 with now 10:00 returns null.
            if (!_snapshot.IsAuthenticated
                || (_snapshot.ExpiresAt.HasValue && _snapshot.ExpiresAt.Value <= DateTimeOffset.UtcNow))
            {
                return null;
            }

            return _accessToken;
        }
    }

    public string? GetUserId()
    {
        lock (_gate)
        {
            return _snapshot.IsAuthenticated ? _snapshot.UserId : null;
        }
    }

    /// <summary>
    /// True when expiry falls within leadTime of now, e.g. expiry 10:04 with a 5-minute lead
    /// checked at 10:00; sessions without an expiry never report a refresh as due.
    /// </summary>
    internal bool NeedsRefresh(TimeSpan leadTime)
    {
        lock (_gate)
        {
            return _snapshot.IsAuthenticated
                && _snapshot.ExpiresAt.HasValue
                && _snapshot.ExpiresAt.Value <= DateTimeOffset.UtcNow.Add(leadTime);
        }
    }

    internal string? GetRefreshToken()
    {
        lock (_gate)
        {
            return _snapshot.IsAuthenticated && _refreshToken.Length > 0 ? _refreshToken : null;
        }
    }

    internal bool SetAuthenticated(DesktopAccountRegion region, string account, string userId, string accessToken, string refreshToken, DateTimeOffset? expiresAt)
    {
        if (!DesktopAccountRegionPolicy.IsAllowed(region))
        {
            throw new NotSupportedException("The account region is not supported by this distribution.");
        }

        lock (_gate)
        {
            // The store is written first, but memory is updated whether or not saving worked; the
            // return value reports only the save, and is true when there is no store.
            var stored = _credentialStore?.Save(DesktopPersistedAccountSession.Create(
                region,
                account,
                userId,
                accessToken,
                refreshToken,
                expiresAt)) ?? true;
            _accessToken = accessToken;
            _refreshToken = refreshToken;
            _snapshot = new DesktopAccountSnapshot(
                true,
                account,
                userId,
                expiresAt,
                refreshToken.Length > 0,
                region);
            return stored;
        }
    }

    internal bool Clear()
    {
        lock (_gate)
        {
            _accessToken = string.Empty;
            _refreshToken = string.Empty;
            _snapshot = DesktopAccountSnapshot.SignedOut;
            // Memory is cleared even if deleting the stored copy fails; the result reports only
            // the delete, and is true when there is no store.
            return _credentialStore?.Delete() ?? true;
        }
    }
}
