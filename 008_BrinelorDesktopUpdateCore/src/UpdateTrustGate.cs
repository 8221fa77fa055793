using System.Security.Cryptography;
using System.Text.Json;
using Brinelor.Desktop.Update.Contracts;

namespace Brinelor.Desktop.Update.Core;

/// <summary>
/// Checks the signed trust documents in order: the keyring and the publisher list against the
/// installed root key, then the feed against a keyring key. Sequences may never go back, and a
/// repeated sequence must carry the same bytes.
/// </summary>
internal static class UpdateTrustGate
{
    public static string NormalizeThumbprint(string thumbprint) =>
        thumbprint.Replace(":", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant();

    public static string Sha256Hex(byte[] raw) => Convert.ToHexString(SHA256.HashData(raw)).ToLowerInvariant();

    public static (TrustedKeyring Keyring, TrustedKeyringState State) AcceptKeyring(
        byte[] raw, byte[] signature, TrustedRoot root, TrustedKeyringState? previous, DateTimeOffset now)
    {
        if (!EcdsaSignature.Verify(raw, signature, root.SubjectPublicKeyInfoBase64))
        {
            throw new CryptographicException("密钥环签名无效。");
        }
        var keyring = JsonSerializer.Deserialize<TrustedKeyring>(raw, UpdateJson.Options)
            ?? throw new InvalidDataException("密钥环为空。");
        var hash = Sha256Hex(raw);
        if (keyring.SchemaVersion != 1 || keyring.RootKeyId != root.RootKeyId || now >= keyring.ExpiresAtUtc)
        {
            throw new InvalidDataException("密钥环不属于当前根密钥或已过期。");
        }
        CheckSequence(keyring.KeyringSequence, hash, keyring.PreviousKeyringSha256, previous?.HighestSequence, previous?.Sha256, "密钥环");
        return (keyring, new TrustedKeyringState(keyring.KeyringSequence, hash));
    }

    public static (TrustedPublishers Publishers, TrustedPublishersState State) AcceptPublishers(
        byte[] raw, byte[] signature, TrustedRoot root, TrustedPublishersState? previous, DateTimeOffset now)
    {
        if (!EcdsaSignature.Verify(raw, signature, root.SubjectPublicKeyInfoBase64))
        {
            throw new CryptographicException("发布者列表签名无效。");
        }
        var publishers = JsonSerializer.Deserialize<TrustedPublishers>(raw, UpdateJson.Options)
            ?? throw new InvalidDataException("发布者列表为空。");
        var hash = Sha256Hex(raw);
        if (publishers.SchemaVersion != 1 || publishers.RootKeyId != root.RootKeyId || now >= publishers.ExpiresAtUtc)
        {
            throw new InvalidDataException("发布者列表不属于当前根密钥或已过期。");
        }
        CheckSequence(publishers.PublisherSequence, hash, publishers.PreviousPublishersSha256, previous?.HighestSequence, previous?.Sha256, "发布者列表");
        return (publishers, new TrustedPublishersState(publishers.PublisherSequence, hash));
    }

    /// <summary>Returns the keyring key whose signature the feed carries.</summary>
    public static TrustedSigningKey FindFeedSigner(byte[] raw, byte[] signature, TrustedKeyring keyring, DateTimeOffset now)
    {
        foreach (var key in keyring.Keys)
        {
            if (key.Usages.Contains("feed", StringComparer.Ordinal)
                && !keyring.RevokedKeyIds.Contains(key.KeyId, StringComparer.Ordinal)
                && now >= key.NotBeforeUtc && now < key.NotAfterUtc
                && EcdsaSignature.Verify(raw, signature, key.SubjectPublicKeyInfoBase64))
            {
                return key;
            }
        }
        throw new CryptographicException("Feed 签名无效或签名密钥不受信任。");
    }

    /// <summary>
    /// A higher sequence that directly follows the stored one must name the stored hash as its
    /// predecessor.
    /// </summary>
    private static void CheckSequence(long sequence, string hash, string previousHash, long? storedSequence, string? storedHash, string name)
    {
        if (storedSequence is not { } stored)
        {
            return;
        }
        if (sequence < stored
            || (sequence == stored && !string.Equals(hash, storedHash, StringComparison.OrdinalIgnoreCase))
            || (sequence == stored + 1 && !string.Equals(previousHash, storedHash, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException(name + "序列回退或链条断开。");
        }
    }
}
