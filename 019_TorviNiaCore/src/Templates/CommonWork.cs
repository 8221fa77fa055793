using System.Text.Json;

namespace TorviNia.Core.Templates;

/// <summary>
/// The signatures of a cutter record, and whether the record could be read.
/// </summary>
public sealed record CookieCutterRecordFacts(string? CutterSignature, string? StampSignature, bool Valid)
{
    /// <summary>Nothing to compare: no signatures, and not valid.</summary>
    public static CookieCutterRecordFacts None { get; } = new(null, null, false);
}

/// <summary>
/// One row of the evidence tables.
///
/// <c>Detail</c> and the <c>geo.*</c> cases render ready-made wording; every other row shows both values.
/// </summary>
public sealed record CookieCutterEvidenceChange(
    string Key, string Name, string? Group, string? From, string? To, string? Detail);

public static partial class CookieCutterParameterResolver
{
    /// <summary>
    /// Returns null when the property is missing or is not a JSON string, so a number or null value
    /// reads as absent.
    /// </summary>
    internal static string? StringProperty(JsonElement o, string name) => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Keeps the input order and builds a new list.
    /// </summary>
    internal static IReadOnlyList<CookieCutterPoint> ToPoints(
        IReadOnlyList<(double X, double Y)> q) => [.. q.Select(v => new CookieCutterPoint(v.X, v.Y))];

    /// <summary>
    /// A non-empty Detail takes precedence over the key; an empty Detail falls through. Keys
    /// starting with "geo." compare ordinally and show shortened values; all others go through
    /// RecordShow.
    /// </summary>
    internal static string EvidenceChangeLine(CookieCutterEvidenceChange c) => c.Detail is { Length: > 0 } d ? Phrase("ev.detail", c.Name, d)
        : c.Key.StartsWith("geo.", StringComparison.Ordinal) ? Phrase("ev.geoChanged", c.Name, Short8(c.From), Short8(c.To))
        : Phrase("ev.change", c.Name, RecordShow(c.Key, c.From), RecordShow(c.Key, c.To));
}
