/*
 * Turns evidence changes into display phrases, declares the evidence and record-fact records, and
 * holds a check rule that tests can override per async flow.
 */
using System.Collections.Frozen;
using System.Data;
using System.Text.Json;
using System.Text.RegularExpressions;
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Templates;

public static partial class HandStampParameterResolver
{
    internal static string DescribeChange(HandStampEvidenceChange c)
    {
        var d = c.Detail;
        // A non-empty detail wins; otherwise "geo." keys show shortened values, and other keys
        // format both sides through RecordShow.
        if (!string.IsNullOrEmpty(d)) return Phrase("ev.detail", c.Name, d!);
        if (c.Key.StartsWith("geo.", StringComparison.Ordinal))
            return Phrase("ev.geoChanged", c.Name, Short8(c.From), Short8(c.To));
        return Phrase("ev.change", c.Name, RecordShow(c.Key, c.From), RecordShow(c.Key, c.To));
    }

    /// <summary>
    /// Yields null when the property is absent or holds a non-string value such as a number.
    /// </summary>
    internal static string? ReadString(JsonElement o, string name)
        => o.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Null becomes a dash, and "abcdefghij" becomes "abcdefgh"; strings of eight or fewer
    /// characters return unchanged.
    /// </summary>
    internal static string Head8(string? s) => s is null ? "—" : (s.Length <= 8 ? s : s[..8]);
}

public sealed record HandStampRecordFacts(string? BodySignature, bool Valid)
{
    public string? HandleSignature { get; init; }

    public static HandStampRecordFacts None { get; } = new(null, false);
}

public sealed record HandStampEvidenceChange(
    string Key,
    string Name,
    string Group,
    string? From,
    string? To,
    string? Detail);

public sealed record HandStampEvidence(
    string Kind,
    string State,
    IReadOnlyList<HandStampEvidenceChange> Changes,
    IReadOnlyList<(string Slot, string From, string To)> Missing,
    string? Broken,
    string? Link,
    int? CheckRule);

public static class HandStampCheckRules
{
    private static readonly System.Threading.AsyncLocal<int?> Override = new();

    /// <summary>
    /// Falls back to 2 when the current async flow has no override.
    /// </summary>
    public static int Current => Override.Value ?? 2;

    /// <summary>
    /// The value is held in an AsyncLocal, so other async flows are unaffected, and disposing
    /// restores the previous value, so overrides can nest.
    /// </summary>
    public static IDisposable UseForTests(int rule)
    {
        var before = Override.Value;
        Override.Value = rule;
        return new Restore(() => Override.Value = before);
    }

    private sealed class Restore(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}
