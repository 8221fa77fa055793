/*
 * Verifies signed release notes and picks one language from them. Verify rejects input over
 * 512,000 bytes or with a bad ECDSA signature before any parsing. It then ties the document to the
 * current feed by sequence number and a case-insensitive SHA-256 string before checking the notes
 * map. Select validates the same map and then tries the requested language, then en-US, then
 * zh-CN.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Brinelor.Desktop.Update.Contracts;

namespace Brinelor.Desktop.Update.Core;

public static class SoftwareReleaseNotes
{
    public static SoftwareReleaseNotesDocument Verify(byte[] raw, byte[] signature, string publicKey, long feedSequence, string feedHash)
    {
        // The size check comes first, so oversized input never reaches signature verification.
        if (raw.Length > 512_000 || !EcdsaSignature.Verify(raw, signature, publicKey))
        {
            throw new CryptographicException("发布说明签名无效。");
        }
        var document = JsonSerializer.Deserialize<SoftwareReleaseNotesDocument>(raw, UpdateJson.Options);
        if (document is null || document.SchemaVersion != 1 || document.Notes is null || document.FeedSequence != feedSequence
            || !string.Equals(document.FeedSha256, feedHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("发布说明与当前清单不匹配。");
        }
        Validate(document.Notes);
        return document;
    }

    public static void Validate(IReadOnlyDictionary<string, string>? notes)
    {
        // A null map passes, and Select then returns null.
        if (notes is null)
        {
            return;
        }
        // At most 10 entries are allowed. Each key must be 2–16 ASCII letters, digits or hyphens,
        // so "en-US" passes and "e" fails. Each value must not be blank, must be at most 12,000
        // characters, and may contain no control characters except newline, carriage return and
        // tab.
        if (notes.Count > 10 || notes.Any(pair => pair.Key.Length is < 2 or > 16 || pair.Key.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch != '-')
            || string.IsNullOrWhiteSpace(pair.Value) || pair.Value.Length > 12_000 || pair.Value.Any(ch => char.IsControl(ch) && ch is not ('\n' or '\r' or '\t'))))
        {
            throw new InvalidDataException("发布说明格式或长度无效。");
        }
    }

    public static KeyValuePair<string, string>? Select(IReadOnlyDictionary<string, string>? notes, string language)
    {
        Validate(notes);
        foreach (var candidate in new[] { language, "en-US", "zh-CN" })
        {
            if (notes?.TryGetValue(candidate, out var value) == true)
            {
                return new(candidate, value);
            }
        }
        return null;
    }
}
