/*
 * Wraps another identity provider so that requests carry a per-device credential from a secret
 * store instead of the source's bearer token. GetIdentityAsync clears the source's token and
 * credential fields. If a stored record exists for the client, it checks that the record belongs
 * to the same installation and has not expired before attaching it. SaveDeviceCredentialAsync
 * validates a server-issued credential and stores it with its expiry under the same derived key.
 * Malformed JSON, cryptographic failures and mismatched records all surface as one storage error.
 */
using TorviNia.AiClient.Native;
using TorviNia.App.Ai;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorviNia.AiClient.Assisted;

public sealed class CadAssistedIdentityProvider(IAiClientIdentityProvider identitySource, ICadModelSecretStore secrets, Uri endpoint) : IAiClientIdentityProvider
{
    private IAiClientIdentityProvider source = identitySource; private ICadModelSecretStore store = secrets; private Uri registryKey = endpoint;
    private sealed record StoredCredential(string InstallationId, string Credential, DateTimeOffset ExpiresAtUtc);
    public async Task<AiClientIdentity> GetIdentityAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        AiClientIdentity identity = await source.GetIdentityAsync(cancellationToken).ConfigureAwait(false);
        // With no stored record, this identity is returned still marked as using a device
        // credential, but with none attached.
        AiClientIdentity isolated = identity with { BearerToken = null, DeviceCredential = null, DeviceCredentialExpiresAtUtc = null, UsesDeviceCredential = true };
        try
        {
            string? raw = await store.ReadAsync(Key(identity.ClientId), cancellationToken).ConfigureAwait(false);
            if (raw is null) return isolated;
            StoredCredential? stored = JsonSerializer.Deserialize<StoredCredential>(raw);
            if (stored is null || stored.InstallationId != identity.InstallationId || string.IsNullOrWhiteSpace(stored.Credential)) throw new InvalidDataException();
            if (stored.ExpiresAtUtc <= DateTimeOffset.UtcNow) throw new AiGatewayException("AI_DEVICE_CREDENTIAL_EXPIRED", "设备凭证已过期，请先恢复设备授权。");
            return isolated with { DeviceCredential = stored.Credential, DeviceCredentialExpiresAtUtc = stored.ExpiresAtUtc };
        }
        catch (Exception exception) when (exception is JsonException or CryptographicException or InvalidDataException)
        {
            throw new AiGatewayException("AI_CREDENTIAL_STORAGE_INVALID", "设备安全存储不可用，已有任务保持不变。");
        }
    }
    public async Task SaveDeviceCredentialAsync(string credential, DateTimeOffset expiresAtUtc, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Credentials must be non-blank, at most 4096 characters, free of control characters, and
        // must expire in the future.
        if (string.IsNullOrWhiteSpace(credential) || credential.Length > 4096 || credential.Any(char.IsControl) || expiresAtUtc <= DateTimeOffset.UtcNow) throw new AiGatewayException("AI_RESPONSE_INVALID", "服务器返回的设备凭证无效。");
        AiClientIdentity identity = await source.GetIdentityAsync(cancellationToken).ConfigureAwait(false);
        await store.WriteAsync(Key(identity.ClientId), JsonSerializer.Serialize(new StoredCredential(identity.InstallationId, credential, expiresAtUtc)), cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// The key is the first 16 bytes of a SHA-256 hash over a fixed prefix, the endpoint URI and
    /// the client id, so each endpoint and client pair gets its own slot.
    /// </summary>
    private Guid Key(string clientId) => new(SHA256.HashData(Encoding.UTF8.GetBytes("cad-assisted-device-v1\n" + registryKey.AbsoluteUri + "\n" + clientId)).AsSpan(0, 16));
}
