/*
 * Guards an install against changes made since updates were last checked. Validate requires that
 * the caller's activation sequence still matches the current state and that the fingerprint, a
 * SHA-256 of the feed's serialized JSON, still matches the verified feed. It then requires the
 * resulting plan to be a real change that is not a downgrade.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Brinelor.Desktop.Update.Contracts;

namespace Brinelor.Desktop.Update.Core;

public static class SimpleUpdateTarget
{
    /// <summary>
    /// The hash covers the serializer output under UpdateJson.Options, so any feed change that
    /// alters that output changes the fingerprint.
    /// </summary>
    public static string Fingerprint(SoftwareFeed feed) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(feed, UpdateJson.Options)));

    public static void Validate(
        VerifiedSoftwareFeed verified,
        ActivationState current,
        string fingerprint,
        long activationSequence)
    {
        if (current is null || current.ActivationSequence != activationSequence)
        {
            throw new InvalidOperationException("安装状态已改变，请重新检查更新。");
        }
        if (!string.Equals(Fingerprint(verified.Feed), fingerprint, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("发布目标已改变，请重新检查更新。");
        }
        var plan = SoftwareUpdatePlan.Create(verified.Feed, current);
        if (!plan.HasChanges || plan.IsDowngrade)
        {
            throw new InvalidOperationException("当前目标不能作为升级安装。");
        }
    }
}

public sealed record SoftwareClientIdentityMetadata(
    int SchemaVersion,
    Guid ClientId,
    string PublicKeySpkiBase64,
    DateTimeOffset CreatedAtUtc);
