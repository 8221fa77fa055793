using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Templates;

namespace TorviNia.Core.Templates;

/// <summary>
/// Derives the record tokens, condition snapshots and record hashes of the split-collar
/// parameter table from the current parameter values.  Headless and deterministic.
/// </summary>
public static partial class SplitCollarParameterResolver
{
    /// <summary>
    /// Digest-bound columns of the machine-readable fastener value.  Fixed order, invariant
    /// encoding.
    /// </summary>
    public static IReadOnlyList<(string Name, object Value)> FastenerToken(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var spec = SplitCollarTemplateDefinition.ReadSpec(values);
        // Column order is part of the token text; reordering changes the fastener token and every
        // record hash built on it.
        return
        [
            ("pair", spec.Pair.Length > 0 ? spec.Pair : null),
            ("screw", spec.Screw.Token),
            ("nut", spec.Nut.Token),
            ("ds", NumberToken(values, "fastener.shankDiameter", raw)),
            ("Ls", NumberToken(values, "fastener.underHeadLength", raw)),
            ("dk", NumberToken(values, "fastener.headDiameter", raw)),
            ("kh", NumberToken(values, "fastener.headHeight", raw)),
            ("s", NumberToken(values, "fastener.nutAcrossFlats", raw)),
            ("mn", NumberToken(values, "fastener.nutThickness", raw)),
            ("thread", spec.Thread.Trim().Length > 0 ? spec.Thread : null),
        ];
    }

    /// <summary>
    /// The fixed-order 5-tuple (q, uBolt, h, eOut, uRoot) describing the lug seat and the
    /// fastener position.
    /// </summary>
    public static IReadOnlyList<(string Name, object Value)> LugToken(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The five entries keep this fixed order because the token text, and through it the record
        // hash, depends on it.
        return
        [
            ("q", NumberToken(values, "lug.seatHalfSpan", raw)),
            ("uBolt", NumberToken(values, "fastener.radialOffset", raw)),
            ("h", NumberToken(values, "fastener.clearanceDiameter", raw)),
            ("eOut", NumberToken(values, "lug.outerExtension", raw)),
            ("uRoot", NumberToken(values, "lug.rootInset", raw)),
        ];
    }

    /// <summary>
    /// Compute the token of one record key from the current (in-memory) values plus the
    /// record facts.  <c>#na</c> marks a key that does not apply to the kind; <c>#unk</c> is
    /// the unknown marker.
    /// </summary>
    public static string RecordToken(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key,
        SplitCollarRecordFacts facts,
        string kind,
        IReadOnlyDictionary<string, string>? raw = null,
        IReadOnlyDictionary<string, string>? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Applicability is checked first, so a key outside the kind gets #na even when the switch
        // below would produce a value for it.
        if (!RecordApplies(values, key, kind))
        {
            return "#na";
        }
        switch (key)
        {
            case "x.struct":
                return PairsJson([
                    ("st", SplitCollarTemplateDefinition.StructureKey(Structure(values))),
                    ("roles", string.Join("+", PrintMembers(values))),
                    ("pur", string.Join("+", PurchasedMembers(values))),
                ]);
            case "x.target":
                return PairsJson([("target", Target(values)), ("dir", InstallDirection(values))]);
            case "x.gap":
                // The assembly state is always recorded as nominal.
                return PairsJson([("g", NumberToken(values, "split.freeGap", raw)), ("asm", "nominal")]);
            case "x.lug":
                return PairsJson(LugToken(values, raw));
            case "x.env":
                // Both flags default to false when unset, so an absent setting records the same
                // token as an explicit false.
                return PairsJson([("shaftProd", (Flag(values, "shaft.enabled", false) ? "true" : "false") + "/" + (Flag(values, "shaft.inProduct", false) ? "true" : "false"))]);
            case "x.chk":
                // These thresholds and the set label are fixed in the token, so changing any of
                // them marks every recorded check condition as changed.
                return PairsJson([("rule", SplitCollarCheckRules.Current.ToString(System.Globalization.CultureInfo.InvariantCulture)), ("set", "E03-R1v" + 1.ToString(System.Globalization.CultureInfo.InvariantCulture)), ("tMin", JsNumber(1.2)), ("tEar", JsNumber(2d)), ("gMin", JsNumber(0.2)), ("near", JsNumber(0.05))]);
            case "x.out":
                return Pose(values);
            case "x.fast":
                return PairsJson(FastenerToken(values, raw));
            case "x.proc":
                var material = T(values, "process.material");
                // An empty material is written as null rather than an empty string.
                return PairsJson([("mat", !string.IsNullOrEmpty(material) ? material : null), ("lh", NumberToken(values, "process.layerHeight", raw))]);
            case "geo.print":
            {
                // #unk marks a registration with no signature source in memory.
                var sigs = official ?? facts.Signatures;
                if (sigs is null)
                {
                    return "#unk";
                }
                // A member with no signature or an empty one gets #unk individually, so the other
                // members still compare.
                return PairsJson(from r in PrintMembers(values)
                                 select (r, (object)(sigs.TryGetValue(r, out var s) && s.Length > 0 ? s : "#unk")));
            }
            case "x.shaft":
                return PairsJson(ShaftToken(values, raw));
            case "x.fx":
                // The fixture pairs are reduced to a short digest, so the token shows only whether
                // the fixture set changed, not which parameter did.
                return Digest16(PairsJson(from p in FixtureParameters(values)
                                          select (p.Key, (object)p.Value)));
            default:
                // Any other key is recorded as its stored text; a blank value is unknown.
                var text = T(values, key);
                return IsBlank(text) ? "#unk" : text;
        }
    }

    /// <summary>
    /// Every key the kind's condition record carries, in order, with its token.  Applicability is part of
    /// the token: a key that does not apply is written as <c>#na</c> instead of being omitted.
    /// </summary>
    public static IReadOnlyList<(string Key, string Token)> RecordCurrent(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        SplitCollarRecordFacts facts,
        string kind,
        IReadOnlyDictionary<string, string>? raw = null,
        IReadOnlyDictionary<string, string>? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        var result = new List<(string Key, string Token)>();
        // Keys keep the order RecordKeys gives, and that order feeds both the snapshot and the
        // hash; reordering changes every hash.
        result.AddRange(SplitCollarTemplateDefinition.RecordKeys(kind).Select(k => (k, RecordToken(values, k, facts, kind, raw, official))));
        return result;
    }

    /// <summary>
    /// SHA-256 over the kind, the format, the schema and the key=token pairs joined by the
    /// unit separator.  Ordinal, fixed-culture strings; equal conditions on any machine always hash equal.
    /// </summary>
    public static string RecordHash(IReadOnlyList<(string Key, string Token)> cond, string kind, int format = 1)
    {
        ArgumentNullException.ThrowIfNull(cond);
        // The kind and format are concatenated with no separator before the first '|', and the
        // unit separator between pairs keeps key=token texts from running together. Changing any
        // literal, the join character or the encoding changes every stored hash.
        return Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            "E03" + kind + format.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + 1.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|"
            + string.Join("\u001F", cond.Select(c => c.Key + "=" + c.Token)))));
    }

    /// <summary>
    /// The canonical snapshot text: a JSON array of [key, token] pairs in record order.
    /// </summary>
    public static string SnapshotJson(IReadOnlyList<(string Key, string Token)> cond)
    {
        ArgumentNullException.ThrowIfNull(cond);
        return "[" + string.Join(",", cond.Select(c => "[" + JsonString(c.Key) + "," + JsonString(c.Token) + "]")) + "]";
    }

    /// <summary>
    /// Parse the recorded snapshot text back into pairs.  Null when the record is absent or not a
    /// well-formed string array.
    /// </summary>
    public static IReadOnlyList<(string Key, string Token)>? RecordSnapshot(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        return ParseCond(T(values, kind + ".cond"));
    }

    private static List<(string Key, string Token)>? ParseCond(string text)
    {
        // An absent or empty record is null, not an empty list, so callers can tell a missing
        // snapshot from a recorded empty one.
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            var pairs = new List<(string, string)>();
            foreach (var element in document.RootElement.EnumerateArray())
            {
                // One malformed entry rejects the whole snapshot; a partial list would compare as
                // if the skipped keys were never recorded.
                if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() != 2
                    || element[0].ValueKind != JsonValueKind.String || element[1].ValueKind != JsonValueKind.String)
                {
                    return null;
                }
                pairs.Add((element[0].GetString()!, element[1].GetString()!));
            }
            return pairs;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // Parses a token made of [key, value] pairs: each entry keeps its raw JSON text and a
    // normalized string for string, number and boolean values.  Malformed data → null.
    private static List<(string Key, string RawValue, string? Normalized)>? ParseSubs(string? token)
    {
        // Only text starting with '[' is parsed, so plain stored text and markers such as #na or
        // #unk return null without raising a JSON exception.
        if (string.IsNullOrEmpty(token) || token![0] != '[')
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(token);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            var result = new List<(string, string, string?)>();
            foreach (var element in document.RootElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() != 2
                    || element[0].ValueKind != JsonValueKind.String)
                {
                    return null;
                }
                var value = element[1];
                // Numbers are re-rendered through JsNumber so the normalized form matches how
                // tokens write numbers; objects, arrays and null normalize to null.
                result.Add((element[0].GetString()!, value.GetRawText(), value.ValueKind switch
                {
                    JsonValueKind.String => value.GetString(),
                    JsonValueKind.Number => JsNumber(value.GetDouble()),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => null,
                }));
            }
            return result;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// True when the print's record state says it was made here ("rec").
    /// </summary>
    public static bool RecordLinked(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string kind)
        => T(values, kind + ".st") == "rec";

    /// <summary>
    /// The record version of the kind.  A missing or invalid version counts as 1 for a
    /// linked record and 0 when the print carries no record at all.
    /// </summary>
    public static int RecordVersion(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Zero, negative or unparseable versions fall back: 1 when the record state is rec,
        // otherwise 0.
        return int.TryParse(T(values, kind + ".v"), System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture, out var version) && version > 0
            ? version
            : RecordLinked(values, kind) ? 1 : 0;
    }

    /// <summary>
    /// The optional <c>*.lk</c> response record, parsed leniently as a <see cref="JsonObject"/>.
    /// Null when the member is absent or unreadable.
    /// </summary>
    public static JsonObject? RecordLinkInfo(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        return ParseObject(T(values, kind + ".lk"));
    }

    private static JsonObject? ParseObject(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }
        try
        {
            // Valid JSON that is not an object, such as an array or number, gives null, the same
            // as unparseable text.
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The check rule recorded by the check record's response record, or null when
    /// unknown.
    /// </summary>
    public static int? CheckRuleOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => RecordLinkInfo(values, "ck")?["ckRule"] is JsonValue value
           && value.TryGetValue<int>(out var rule) ? rule
            : null;

    /// <summary>
    /// The summary stored in the check record's response record; empty when there is
    /// none.
    /// </summary>
    public static string CheckSummaryOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
        => RecordLinkInfo(values, "ck")?["sum"] is JsonValue value
           && value.TryGetValue<string>(out var summary) ? summary ?? ""
            : "";

    /// <summary>
    /// True when the response record carries a non-empty <c>src</c> claim.
    /// </summary>
    private static bool HasSource(JsonObject? lk)
        => lk?["src"] is JsonValue value && value.TryGetValue<string>(out var src) && !string.IsNullOrWhiteSpace(src);

    /// <summary>
    /// True when two tokens agree on every entry except, possibly, <c>rule</c>.  False when
    /// either token cannot be parsed.
    /// </summary>
    private static bool RuleOnly(string from, string to)
    {
        var a = ParseSubs(from);
        var b = ParseSubs(to);
        // An unparseable token on either side is never reported as a rule-only change.
        if (a is null || b is null)
        {
            return false;
        }
        // Keys are compared by their raw JSON text, so 1 and 1.0 differ here even though both
        // normalize to the same number; on a duplicate key only the first entry counts.
        var ma = a.GroupBy(r => r.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().RawValue, StringComparer.Ordinal);
        var mb = b.GroupBy(r => r.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().RawValue, StringComparer.Ordinal);
        // A key present on one side only compares its text against null, so an added or removed
        // key other than rule makes the tokens differ.
        return ma.Keys.Union(mb.Keys, StringComparer.Ordinal)
            .All(k => k == "rule" || ma.GetValueOrDefault(k) == mb.GetValueOrDefault(k));
    }

    // Explains why a recorded shaft token cannot be compared: an unknown token, or a token
    // that says the shaft was enabled but lacks its length or position.  Null otherwise.
    public static string? ShaftAmbiguity(string key, string token)
    {
        if (key != "x.shaft")
        {
            return null;
        }
        // An unknown token cannot show the shaft state at recording time, so the current switch
        // value is never used to fill it in.
        if (token == "#unk")
        {
            return "历史启用状态无法确认：记录里的有限轴条件是未定义令牌——不能编造当时一定开启或关闭；当前开关不能补足历史条件";
        }
        // A token that is not a pair array is not reported here; only a parsed token that claims
        // the shaft was on can be ambiguous.
        var subs = ParseSubs(token);
        if (subs is null)
        {
            return null;
        }
        var map = subs.GroupBy(s => s.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var enabled = map.TryGetValue("shOn", out var on) && on.Normalized == "true";
        var lengthPresent = map.TryGetValue("L", out var length) && length.RawValue != "null";
        var anchorPresent = map.TryGetValue("z0", out var anchor) && anchor.RawValue != "null";
        // A token with shOn absent or not exactly true is treated as not enabled and gives no
        // ambiguity; a JSON null length or position counts as missing, the same as an absent key.
        if (!enabled || (lengthPresent && anchorPresent))
        {
            return null;
        }
        return "确定当时启用了有限轴，但没有保存长度／位置";
    }
}
