/*
 * Declares immutable records for a napkin-ring batch: a context holding identifiers and counters,
 * a commit-check result with its selected rows, and an origin that round-trips through a small
 * JSON object with bid, rid and line fields.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TorviNia.Core.Templates;

public sealed record NapkinRingBatchContext(string Bid, long ProjectGeneration, long Token, long ListRev, long RawRev, string StyleKey);
public sealed record NapkinRingBatchCommitCheck(bool Ok, string Reason, string Message, string FocusRid, IReadOnlyList<NapkinRingBatchRow> Selected);
public sealed record NapkinRingBatchOrigin(string Bid, string Rid, int? Line)
{
    /// <summary>
    /// Relaxed escaping leaves non-ASCII characters unescaped, and a missing Line is written as an
    /// explicit null; for example, ("b1","r2",5) becomes {"bid":"b1","rid":"r2","line":5}.
    /// </summary>
    public string ToText() { using var ms = new MemoryStream(); using var w = new Utf8JsonWriter(ms, new JsonWriterOptions{ Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }); w.WriteStartObject(); w.WriteString("bid", Bid); w.WriteString("rid", Rid); if (Line is int l) w.WriteNumber("line", l); else w.WriteNull("line"); w.WriteEndObject(); w.Flush(); return System.Text.Encoding.UTF8.GetString(ms.ToArray()); }
    /// <summary>
    /// Returns null for blank text, invalid JSON, a non-object root, or a bid or rid that is not a
    /// string; a line that is absent, non-numeric or not an Int32 (such as 3.5) becomes null
    /// without failing.
    /// </summary>
    public static NapkinRingBatchOrigin Parse(string text) { if (string.IsNullOrWhiteSpace(text)) return null; try { using var d = JsonDocument.Parse(text); var root = d.RootElement; if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("bid", out var b) || b.ValueKind != JsonValueKind.String || !root.TryGetProperty("rid", out var r) || r.ValueKind != JsonValueKind.String) return null; int? line = null; if (root.TryGetProperty("line", out var ln) && ln.ValueKind == JsonValueKind.Number && ln.TryGetInt32(out var v)) line = v; return new(b.GetString(), r.GetString(), line); } catch (JsonException) { return null; } }
    /// <summary>
    /// The "batch.src" text goes through Parse, so blank or malformed text yields null.
    /// </summary>
    public static NapkinRingBatchOrigin Of(IReadOnlyDictionary<string,TemplateParameterValue> values) => Parse(NapkinRingParameterResolver.T(values, "batch.src"));
}
