using PriraFen.Core.Sessions;

namespace PriraFen.Core.Tests;

public class SessionTests
{
    /// <summary>
    /// Keeps the version string and secret payload in plain fields, which are null until first
    /// written. RemoveSecret sets the secret back to null.
    /// </summary>
    private sealed class Storage : ISessionCredentialStorage
    {
        private string _version = null!;
        private string _secret = null!;
        public string ReadVersion() => _version;
        public void WriteVersion(string version) => _version = version;
        public Task<string> ReadSecretAsync(CancellationToken cancellationToken) => Task.FromResult(_secret);
        public Task WriteSecretAsync(string payload, CancellationToken cancellationToken) { _secret = payload; return Task.CompletedTask; }
        public void RemoveSecret() => _secret = null!;
    }

    [Fact]
    public async Task A_refresh_abandoned_after_its_write_keeps_the_stored_login()
    {
        var store = new VersionedCredentialStore(new Storage());
        await store.InitializeAsync(new SessionCredentials("https://id.test", "user", "access-1", "refresh-1"));
        var original = (await store.ReadAsync())!;
        var checks = 0;

        // The check delegate returns true only on its first call (checks becomes 1) and false
        // after that. The refresh is therefore abandoned after its write, returns null, and the
        // read still shows access-1.
        var refreshed = await store.TryRefreshAsync(original, new SessionCredentials("https://id.test", "user", "access-2", "refresh-2"),
            () => ++checks == 1, _ => { });

        Assert.Null(refreshed);
        Assert.Equal("access-1", (await store.ReadAsync())?.Credentials.AccessToken);
    }
}
