/*
 * Checks a cached artefact envelope against the caller's expected kernel and source fingerprint,
 * then returns its decoded bytes. Cheap header and size checks run first, so Base64 decoding only
 * happens after version, source and length limits pass. The decoded length and SHA-256 must then
 * match the recorded values.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviNia.Core.Procedural;

/// <summary>
/// The cache stores typed artefact bytes only after the application supplies a deterministic producer; accepting
/// caller-described media would let persisted data smuggle unrecorded artefact semantics into provenance.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadBrepCacheEnvelope(
    int Version,
    int MappingVersion,
    string Kernel,
    string SourceFingerprint,
    long DecodedBytes,
    string Sha256,
    string Payload)
{
    public const long MaximumDecodedBytes = 64L * 1024 * 1024;
    /// <summary>
    /// 64 MiB is 67,108,864 bytes. (67,108,864 + 2) / 3 = 22,369,622, and multiplying by 4 gives
    /// 89,478,488 characters, the padded Base64 length of a maximum payload.
    /// </summary>
    public const int MaximumEncodedBytes = (int)((MaximumDecodedBytes + 2) / 3) * 4;

    public byte[] ValidateAndDecode(string expectedSourceFingerprint, string expectedKernel)
    {
        if (Version != 1 || MappingVersion != 1 || string.IsNullOrWhiteSpace(expectedKernel) ||
            Kernel != expectedKernel) throw new InvalidDataException("BREP_CACHE_VERSION");
        if (string.IsNullOrWhiteSpace(expectedSourceFingerprint) ||
            SourceFingerprint != expectedSourceFingerprint) throw new InvalidDataException("BREP_CACHE_SOURCE");
        if (DecodedBytes is < 0 or > MaximumDecodedBytes) throw new InvalidDataException("BREP_CACHE_DECODED_LIMIT");
        if (Payload is null || Payload.Length > MaximumEncodedBytes)
            throw new InvalidDataException("BREP_CACHE_ENCODED_LIMIT");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(Payload); }
        catch (FormatException e) { throw new InvalidDataException("BREP_CACHE_ENCODING", e); }
        // The digest is compared as lowercase hex, so a stored Sha256 in uppercase fails.
        // DecodedBytes must equal the actual decoded length.
        if (bytes.Length != DecodedBytes || Convert.ToHexStringLower(SHA256.HashData(bytes)) != Sha256)
            throw new InvalidDataException("BREP_CACHE_INTEGRITY");
        return bytes;
    }
}
