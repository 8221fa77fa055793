/*
 * Describes the client to the AI service: fixed version and schema constants, the supported
 * operations (taken from the contract validator), and an identity record carrying device details
 * plus an optional bearer token or device credential with its expiry, supplied by a provider
 * interface.
 */
using TorviNia.AiServer.Contracts;

namespace TorviNia.App.Ai;

public static class AiClientCapability
{
    public const string Version = "torvinia-ai-v3";
    public const int SchemaVersion = 3;
    public static IReadOnlyCollection<string> SupportedOperations => AiV3PlanContractValidator.Operations;
}

public sealed record AiClientIdentity(
    string InstallationId,
    string? ClientId,
    string Platform,
    string Manufacturer,
    string DeviceModel,
    string AppVersion,
    string? BearerToken = null,
    string? DeviceCredential = null,
    bool UsesDeviceCredential = false,
    DateTimeOffset? DeviceCredentialExpiresAtUtc = null);

public interface IAiClientIdentityProvider
{
    Task<AiClientIdentity> GetIdentityAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The default body throws NotSupportedException, so only providers that override it can store
    /// a device credential.
    /// </summary>
    Task SaveDeviceCredentialAsync(string credential, DateTimeOffset expiresAtUtc, CancellationToken cancellationToken) =>
        throw new NotSupportedException("当前身份提供器不使用独立设备凭证。");
}
