/*
 * Immutable records for the update trust set: publishers pinned by SHA-256 thumbprint with
 * validity windows, signing keys with algorithm and usages, and per-feed watermarks.
 */
namespace Brinelor.Desktop.Update.Contracts;

public sealed record TrustedPublisher(
    string Subject,
    string Sha256Thumbprint,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset NotAfterUtc);

public sealed record TrustedPublishersState(
    long HighestSequence,
    string Sha256);

public sealed record TrustedSigningKey(
    string KeyId,
    string Algorithm,
    string SubjectPublicKeyInfoBase64,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset NotAfterUtc,
    IReadOnlyList<string> Usages);

/// <summary>
/// Sha256Values defaults to null, so watermarks can carry sequence values without hashes.
/// </summary>
public sealed record FeedWatermarks(
    int SchemaVersion,
    IReadOnlyDictionary<string, long> Values,
    IReadOnlyDictionary<string, string>? Sha256Values = null);
