/*
 * Helpers that read input JSON and build change sentences for the engraving tool, plus records
 * carrying value signatures with a validity flag, single changes, and evidence with its missing
 * items. ChangeSentence prefers Detail, then picks a phrase by key prefix.
 */
using System.Text.Json;
using TorviNia.AiServer.Contracts;

namespace TorviNia.Core.Templates;

// 刻印ツール左ペインの入力を解析した「計算のための材料」。
public static partial class EmbossToolParameterResolver
{
    /// <summary>
    /// Gives a value only when the property exists and is a JSON string. A number, a JSON null or
    /// an absent property all yield null.
    /// </summary>
    internal static string? StringOf(JsonElement o, string name) => o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // 変更の一文。Detail があればそれを添え、geo. のキーは短い署名で、ほかは表示用に直した値で並べる。
    internal static string ChangeSentence(EmbossToolEvidenceChange c) => string.IsNullOrEmpty(c.Detail)
        ? c.Key.StartsWith("geo.", StringComparison.Ordinal)
            ? Phrase("ev.geoChanged", c.Name, Short8(c.From), Short8(c.To))
            : Phrase("ev.change", c.Name, RecordShow(c.Key, c.From), RecordShow(c.Key, c.To))
        : Phrase("ev.detail", c.Name, c.Detail);

    /// <summary>
    /// Null becomes a dash, and strings up to 8 characters pass whole. A 12-character string keeps
    /// its first 8.
    /// </summary>
    internal static string ShortOrDash(string? s) { return s == null ? "—" : s.Length <= 8 ? s : s[..8]; }
}

// 記録の値の署名と、それが有効かどうか。
public sealed record EmbossToolRecordFacts(IReadOnlyDictionary<string, string> Signatures, bool Valid)
{
    /// <summary>
    /// One shared empty instance, marked not valid, with its signatures keyed by ordinal
    /// comparison.
    /// </summary>
    public static EmbossToolRecordFacts None { get; } = new(new Dictionary<string, string>(StringComparer.Ordinal), false);
}

// 「なにをどう変えたか」。
public sealed record EmbossToolEvidenceChange(string Key, string Name, string Group, string From, string To, string Detail);

// 証拠。Missing は (種別, キー, 名前)。
public sealed record EmbossToolEvidence(string Kind, string State, IReadOnlyList<EmbossToolEvidenceChange> Changes, IReadOnlyList<(string Kind, string Key, string Name)> Missing, string? Broken, string? Link, int? CheckRule);
