/*
 * Builds display text for evidence changes and reads strings or raw JSON from JSON elements and
 * nodes. It also shortens texts and member ids into labels.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorviNia.Core.Templates;

public static partial class SplitCollarParameterResolver
{
    internal static string DescribeChange(SplitCollarEvidenceChange ch)
    {
        string d = ch.Detail;
        // A null or empty Detail fails this test, so the text is built from the key and the
        // from/to values instead.
        if (d?.Length > 0)
        {
            return Phrase("ev.detail", ch.Name, d);
        }

        // Keys starting with "geo." or "x." get a phrase with only the field name and no from/to
        // values.
        bool numeric = ch.Key.StartsWith("geo.", StringComparison.Ordinal)
            || ch.Key.StartsWith("x.", StringComparison.Ordinal);
        return numeric
            ? Phrase("ev.changed", ch.Name)
            : Phrase("ev.change", ch.Name, RecordShow(ch.Key, ch.From), RecordShow(ch.Key, ch.To));
    }

    /// <summary>
    /// A missing or non-string property gives "", while StringOrNull gives null in the same case.
    /// </summary>
    private static string StringOrEmpty(string n, JsonElement a) =>
        a.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String
            ? (e.GetString() ?? "") : "";

    private static string? StringOrNull(string n, JsonElement a) =>
        a.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() : null;

    /// <summary>
    /// Returns raw JSON text only for an object or array; a missing property or a scalar gives
    /// null.
    /// </summary>
    private static string? StructuredRawText(string n, JsonElement a)
    {
        if (!a.TryGetProperty(n, out var e)
            || e.ValueKind is not JsonValueKind.Object and not JsonValueKind.Array)
        {
            return null;
        }

        return e.GetRawText();
    }

    private static string? NodeString(string n, JsonObject? a) =>
        a?[n] is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Null shows as a dash; "abcdefghij" is cut to "abcdefgh".
    /// </summary>
    internal static string ShortText(string? s) =>
        s is null ? "—" : s.Length <= 8 ? s : s.Substring(0, 8);

    internal static string ShortMemberId(Guid id) => ShortId(id);

    /// <summary>
    /// A null or empty Guid gives just the role name, with no short id.
    /// </summary>
    internal static string MemberLabel(string role, Guid? id) =>
        id is not { } g || g == Guid.Empty ? SplitCollarTemplateDefinition.RoleName(role)
            : Phrase("member.named", SplitCollarTemplateDefinition.RoleName(role), ShortId(g));
}
