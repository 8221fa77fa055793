/*
 * Immutable records for signing trust data: a keyring and a publisher list, each carrying a
 * sequence, root key id, previous-document SHA-256, issue and expiry times, and revocations, plus
 * a root key description.
 */
using System.Text.Json;

namespace Brinelor.Desktop.Update.Contracts;

public sealed record TrustedKeyring(
    int SchemaVersion,
    long KeyringSequence,
    string RootKeyId,
    string PreviousKeyringSha256,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    IReadOnlyList<TrustedSigningKey> Keys,
    IReadOnlyList<string> RevokedKeyIds);

public sealed record TrustedRoot(
    int SchemaVersion,
    string RootKeyId,
    string Algorithm,
    string SubjectPublicKeyInfoBase64);

/// <summary>
/// Pairs a highest sequence with a SHA-256 string; record equality compares both values.
/// </summary>
public sealed record TrustedKeyringState(long HighestSequence, string Sha256);

public sealed record TrustedPublishers(
    int SchemaVersion,
    long PublisherSequence,
    string RootKeyId,
    string PreviousPublishersSha256,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    IReadOnlyList<TrustedPublisher> Publishers,
    IReadOnlyList<string> RevokedThumbprints);
