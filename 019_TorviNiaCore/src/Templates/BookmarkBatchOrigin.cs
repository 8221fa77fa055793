using System.IO;
using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>
/// The batch source stamp kept in "batch.src": batch id, row id and source line.
/// </summary>
public sealed record BookmarkBatchOrigin(string Bid, string Rid, int? Line)
{
    public string ToText()
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject();
            w.WriteString("bid", Bid);
            w.WriteString("rid", Rid);
            if (Line is int l) w.WriteNumber("line", l); else w.WriteNull("line");
            w.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Returns null, never throws, on blank text, malformed JSON, a non-object root, or "bid"/"rid"
    /// missing or not strings; a "line" that is not an Int32 becomes null.
    /// </summary>
    public static BookmarkBatchOrigin? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            using var d = JsonDocument.Parse(text);
            var root = d.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("bid", out var b) || b.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("rid", out var r) || r.ValueKind != JsonValueKind.String)
                return null;
            int? line = root.TryGetProperty("line", out var ln) && ln.ValueKind == JsonValueKind.Number && ln.TryGetInt32(out var v) ? v : null;
            return new(b.GetString()!, r.GetString()!, line);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Null when "batch.src" holds no parseable origin.</summary>
    public static BookmarkBatchOrigin? Of(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Parse(BookmarkParameterResolver.T(values, BookmarkTemplateDefinition.BatchSourceKey));
}
