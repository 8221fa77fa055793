/*
 * Records the credential version that an authentication failure leaves behind when it clears a
 * session, and uses that version to gate later work. Reject stores the expected version and the
 * new current version. IsCurrent, TryApply and TryBeginHandling then act only while that recorded
 * failure version matches, and TryBeginHandling accepts a given version just once.
 */
namespace PriraFen.Core.Sessions;

public sealed class AuthenticationFailureCoordinator
{
    private readonly VersionedCredentialStore store;
    private string? sourceVersion;
    private string? failureVersion;
    private string? consumedVersion;

    public AuthenticationFailureCoordinator(VersionedCredentialStore store)
    {
        this.store = store;
    }

    public bool Reject(
        SessionCredentialSnapshot expected,
        Func<bool> isCurrent,
        Action clear,
        Action<string> notify)
    {
        return store.TryUse(expected, isCurrent, () =>
        {
            clear();
            var current = store.CurrentVersion;
            // clear() must have moved the store to a different, non-null version. Otherwise the
            // failure would be recorded against the same credentials, so the callback throws
            // instead.
            if (current is null || current == expected.Version)
            {
                throw new InvalidOperationException("AUTH_FAILURE_DID_NOT_REVOKE_VERSION");
            }
            sourceVersion = expected.Version;
            failureVersion = current;
            notify(current);
        });
    }

    public bool WasRejected(SessionCredentialSnapshot expected)
    {
        return sourceVersion == expected.Version && IsCurrent(failureVersion);
    }

    public bool IsCurrent(string? version)
    {
        return version is not null
               && version == failureVersion
               && store.CurrentVersion == version;
    }

    public bool TryApply(string? version, Action action)
    {
        var applied = false;
        store.TryUseVersion(version, () =>
        {
            if (failureVersion != version)
            {
                return;
            }
            action();
            applied = true;
        });
        return applied;
    }

    public bool TryBeginHandling(string? version)
    {
        var accepted = false;
        store.TryUseVersion(version, () =>
        {
            // consumedVersion holds only the last accepted version, so a second call with that
            // same version returns false.
            if (failureVersion != version || consumedVersion == version)
            {
                return;
            }
            consumedVersion = version;
            accepted = true;
        });
        return accepted;
    }
}
