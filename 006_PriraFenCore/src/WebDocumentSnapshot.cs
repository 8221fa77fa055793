/*
 * Turns page-state JSON, possibly wrapped once as a JSON string, into a record and judges whether
 * that page is usable.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PriraFen.Core;

namespace PriraFen.Core;

public sealed record WebDocumentSnapshot(
    string Url,
    string ReadyState,
    int BodyLength,
    bool IsErrorDocument)
{
    public static WebDocumentSnapshot? Parse(string? raw)
    {
        raw = raw?.Trim();
        // Escaped JSON that arrives without surrounding quotes, starting with {\, is quoted so the
        // next step can unescape it.
        if (raw?.StartsWith("{\\", StringComparison.Ordinal) == true)
            raw = "\"" + raw + "\"";
        if (raw?.StartsWith('"') == true)
            raw = JsonSerializer.Deserialize(raw, WebDocumentJsonContext.Default.String);
        // Blank input, even after unwrapping, gives null, while malformed JSON throws.
        return string.IsNullOrWhiteSpace(raw)
            ? null
            : JsonSerializer.Deserialize(raw, WebDocumentJsonContext.Default.WebDocumentSnapshot);
    }

    public bool IsUsable =>
        !IsErrorDocument
        && BodyLength >= 20
        && ReadyState is "interactive" or "complete"
        && Uri.TryCreate(Url, UriKind.Absolute, out var uri)
        && uri.Scheme is "https" or "http";
}
