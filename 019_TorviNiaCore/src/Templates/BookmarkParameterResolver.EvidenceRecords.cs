/*
 * Helpers that turn bookmark evidence rows, JSON properties and parameter values into display
 * text, radius-fix entries and error issues, plus records for saved-record facts and evidence
 * rows. EvidenceSentence picks one phrase template per change. The other helpers are independent
 * conversions with no shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TorviNia.Core.Templates;

public static partial class BookmarkParameterResolver
{
    /// <summary>
    /// Order matters: a non-empty Detail wins over everything, then keys starting with "geo."
    /// (ordinal, case-sensitive) use Short8 on both values, and every other key renders both
    /// through RecordShow.
    /// </summary>
    internal static string EvidenceSentence(BookmarkEvidenceChange c)
    {
        string? detail = c.Detail;
        if (!string.IsNullOrEmpty(detail))
            return Phrase("ev.detail", c.Name, detail);
        if (c.Key.StartsWith("geo.", StringComparison.Ordinal))
            return Phrase("ev.geoChanged", c.Name, Short8(c.From), Short8(c.To));
        return Phrase("ev.change", c.Name, RecordShow(c.Key, c.From), RecordShow(c.Key, c.To));
    }

    internal static string? StringProperty(JsonElement o, string name)
    {
        // A missing property or a non-string kind, such as a number or JSON null, yields null
        // instead of throwing.
        if (!o.TryGetProperty(name, out JsonElement v) || v.ValueKind != JsonValueKind.String)
            return null;
        return v.GetString();
    }

    internal static string ShortOrDash(string? s)
    {
        if (s == null)
            return "—";
        // Strings of eight characters or fewer pass unchanged; "abcdefghij" becomes "abcdefgh".
        return s.Length <= 8 ? s : s.Substring(0, 8);
    }

    private static void AddRadiusFix(List<BookmarkRadiusFix> fixes, string label, (string Key, double Value)[] set)
    {
        // ToDictionary throws if the set repeats a key, so each key must appear once.
        fixes.Add(new BookmarkRadiusFix(label,
            set.ToDictionary(
                s => s.Key,
                s => (TemplateParameterValue)new TemplateNumberValue(s.Value),
                StringComparer.Ordinal)));
    }

    private static double ParameterValue(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string> raw,
        string key)
    {
        return Value(values, key, raw);
    }

    internal static BookmarkBasicIssue ErrorIssue(string code, string message, string field)
    {
        var (place, target) = BookmarkTemplateDefinition.IssuePlace(code, field);
        // Severity is fixed to "error"; place and target come from the code and field.
        return new BookmarkBasicIssue(code, "error", message, field, place, target);
    }
}

/// <summary>Body signature and validity of a saved record.</summary>
public sealed record BookmarkRecordFacts(string? BodySignature, bool Valid)
{
    public static BookmarkRecordFacts None { get; } =
        new(null, false);
}

/// <summary>One "added/changed/removed" row of evidence.
/// Detail, when present, is shown to the user instead of the from/to values.</summary>
public sealed record BookmarkEvidenceChange(
    string Key, string Name, string Group, string? From, string? To, string? Detail);
