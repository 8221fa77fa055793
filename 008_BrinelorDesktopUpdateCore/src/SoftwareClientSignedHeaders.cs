/*
 * Bundles a client id, timestamp, nonce and Base64 signature as one immutable value.
 */
using System.Security.Cryptography;

namespace Brinelor.Desktop.Update.Core;

/// <summary>
/// Record equality compares all four values, including the signature string.
/// </summary>
public sealed record SoftwareClientSignedHeaders(
    Guid ClientId,
    long Timestamp,
    string Nonce,
    string SignatureBase64);
