/*
 * Builds, hashes and compares recorded condition snapshots for a bushing template. RecordToken
 * turns one record key into a string token from parameter values and facts, and RecordCurrent
 * collects those tokens for every key of a record kind. RecordHash and SnapshotJson turn such a
 * list into a SHA-256 hex digest or a JSON text. Stored record state lives in parameters whose
 * names are the kind followed by ".st", ".cond", ".fmt", ".sig", ".v" or ".lk". RecordState reads
 * that state, recomputes the current tokens and classifies the record as unverified, incomplete,
 * stale, oldrule or record, listing changed and missing conditions.
 */
using System.Globalization;
using System.Text;
using System.Linq;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

namespace TorviNia.Core.Templates;

public static partial class BushingParameterResolver
{
    /// <summary>
    /// Returns "#na" when the key does not apply to the kind, otherwise a key-specific token.
    /// Composite "x." keys pack several sub-values through PairsJson. For example, with
    /// shaftRef.enabled true and shaftRef.inProduct false, "x.env" carries shaftProd =
    /// "true/false". Unlisted keys fall back to the raw parameter text, or "#unk" when blank.
    /// </summary>
    public static string RecordToken(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string key,
        BushingRecordFacts facts,
        string kind,
        IReadOnlyDictionary<string, string>? raw = null,
        string? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // "#na" is significant later: RecordState skips the sub-value diff when either side is
        // "#na".
        if (!RecordApplies(values, key, kind)) return "#na";
        return key switch
        {
            "geo.bushing" => official is { Length: > 0 } ? official : facts.Signature is { Length: > 0 } ? facts.Signature : "#unk",
            "x.fit" => FitCondition(Resolve(values, raw), null).RecordToken,
            "x.j01" => T(values, "fit.j01ProfileRef").Trim() is { Length: > 0 } line ? line : "#na",
            "x.env" => PairsJson(("shaftProd", (Flag(values, "shaftRef.enabled", false) ? "true" : "false") + "/" + (Flag(values, "shaftRef.inProduct", false) ? "true" : "false"))),
            "x.shaft" => Flag(values, "shaftRef.enabled", false) ? PairsJson(("shOn", "true"), ("shL", NumberToken(values, "shaftRef.length", raw)), ("shZ", NumberToken(values, "shaftRef.startZ", raw))) : PairsJson(("shOn", "false")),
            "x.mount" => Flag(values, "mountRef.enabled", false) ? PairsJson(("Db", NumberToken(values, "mountRef.boreDiameter", raw)), ("t", NumberToken(values, "mountRef.thickness", raw)), ("Dsup", NumberToken(values, "mountRef.supportOuterDiameter", raw)), ("fz", NumberToken(values, "mountRef.faceZ", raw)), ("src", T(values, "mountRef.source"))) : PairsJson(("mount", "off")),
            "x.out" => Pose(values),
            "x.plan" => T(values, "plan.mode") is { Length: > 0 } pl ? pl : "bushing",
            "x.fx" => Digest16(PairsJson(FixtureParameters(values).Select(p => (p.Key, p.Value)))),
            "x.chk" => PairsJson(("rule", BushingCheckRules.Current.ToString(CultureInfo.InvariantCulture)), ("set", "E02-R1v" + 1.ToString(CultureInfo.InvariantCulture)), ("wall", JsNumber(1.2)), ("flT", JsNumber(1.2)), ("flP", JsNumber(0.8)), ("str", JsNumber(1d)), ("near", JsNumber(0.05))),
            _ => T(values, key) is var v && !IsBlank(v) ? v : "#unk",
        };
    }

    public static IReadOnlyList<(string Key, string Value)> RecordCurrent(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        BushingRecordFacts facts,
        string kind,
        IReadOnlyDictionary<string, string>? raw = null,
        string? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);

        var cond = new List<(string Key, string Value)>();
        // Tokens follow the order of RecordKeys(kind), and RecordHash joins them in list order, so
        // that order is part of the digest.
        cond.AddRange(BushingTemplateDefinition.RecordKeys(kind).Select(k => (k, RecordToken(values, k, facts, kind, raw, official))));
        return cond;
    }

    public static string RecordHash(IReadOnlyList<(string Key, string Value)> cond, string kind, int format = 1)
    {
        ArgumentNullException.ThrowIfNull(cond);
        // For kind "ck", format 1 and pairs (a,1),(b,2), the hashed text is "E02ck1|1|a=1" +
        // U+001F + "b=2". Reordering or duplicating pairs changes the digest.
        var raw = "E02" + kind + format.ToString(CultureInfo.InvariantCulture) + "|" +
            1.ToString(CultureInfo.InvariantCulture) + "|" +
            string.Join("\x1F", cond.Select(c => c.Key + "=" + c.Value));
        // Gives 64 lowercase hex characters from the UTF-8 bytes.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    public static string SnapshotJson(IReadOnlyList<(string Key, string Value)> cond)
    {
        ArgumentNullException.ThrowIfNull(cond);
        return PairsJson(cond.Select(c => (c.Key, c.Value)));
    }

    public static IReadOnlyList<(string Key, string Value)>? RecordSnapshot(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        return ParseCond(T(values, kind + ".cond"));
    }

    private static List<(string Key, string Value)>? ParseCond(string text)
    {
        // Null when ParseRows fails or any row lacks exactly two fields. Otherwise pairs keep
        // their stored order, and duplicates are kept so the recomputed hash matches what was
        // stored.
        var rows = ParseRows(text);
        return rows is null || rows.Any(r => r.Length != 2)
            ? null
            : rows.Select(r => (r[0], r[1])).ToList();
    }

    public static bool RecordLinked(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string kind)
    {
        // Only the exact ordinal text "rec" counts as linked.
        return string.Equals(T(values, kind + ".st"), "rec", StringComparison.Ordinal);
    }

    public static int RecordVersion(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A positive integer in ".v" wins. Otherwise a linked record reports version 1 and an
        // unlinked one 0, so ".v" = "0" on a linked record gives 1.
        return int.TryParse(T(values, kind + ".v"), NumberStyles.Integer,
                   CultureInfo.InvariantCulture, out var v) && v > 0
            ? v
            : RecordLinked(values, kind) ? 1 : 0;
    }

    public static JsonObject? RecordLinkInfo(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        return ParseObject(T(values, kind + ".lk"));
    }

    /// <summary>
    /// Null for empty text, malformed JSON, or valid JSON that is not an object, such as an array.
    /// </summary>
    private static JsonObject? ParseObject(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        try
        {
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public static int? CheckRuleOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Null when the "ck" link info is missing, or when "ckRule" is absent or not readable as
        // an int.
        return (RecordLinkInfo(values, "ck")?["ckRule"] as JsonValue) is { } v && v.TryGetValue<int>(out var n) ? n : null;
    }

    public static string CheckSummaryOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Empty string when the summary is absent, not a string, or null.
        return (RecordLinkInfo(values, "ck")?["sum"] as JsonValue) is { } v && v.TryGetValue<string>(out var s) ? s ?? "" : "";
    }

    /// <summary>
    /// True only when the two sub-value texts agree on every key except "rule", so a check-set
    /// token that differs only in its rule is not reported as a change. For a repeated key the
    /// first value is used. A key present on one side only compares against null and counts as a
    /// difference. An unparsable side gives false.
    /// </summary>
    private static bool RuleOnly(string from, string to)
    {
        var a = ParseSubs(from);
        var b = ParseSubs(to);
        if (a is null || b is null)
        {
            return false;
        }

        var ma = a.GroupBy(r => r.Item1, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Item2, StringComparer.Ordinal);
        var mb = b.GroupBy(r => r.Item1, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Item2, StringComparer.Ordinal);
        return ma.Keys.Union(mb.Keys, StringComparer.Ordinal).All(k => k == "rule" || ma.GetValueOrDefault(k) == mb.GetValueOrDefault(k));
    }

    private static string MissingWhy(BushingRecordCondition c)
        => c.Key == "x.shaft" ? ShaftConditionAmbiguous : Phrase("ev.missingWhy", c.Name);

    public static BushingEvidence RecordState(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        BushingRecordFacts facts,
        string kind,
        IReadOnlyDictionary<string, string>? raw = null,
        string? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);

        // The stored ".fmt" text must equal "1" exactly for the snapshot to be compared.
        const int format = 1;
        var recordVersion = RecordVersion(values, kind);
        int? recordedCheckRule = kind == "ck" ? CheckRuleOf(values) : null;
        // An unlinked record is reported as unverified before any snapshot is read.
        if (!RecordLinked(values, kind))
        {
            return new BushingEvidence(kind, "unverified", [], [], "", recordVersion, null, false, "");
        }

        var snapshot = RecordSnapshot(values, kind);
        var fmt = T(values, kind + ".fmt");
        var knownFormat = fmt == format.ToString(CultureInfo.InvariantCulture);
        // An unreadable snapshot is reported ahead of an unknown format.
        if (snapshot is null)
        {
            return new BushingEvidence(kind, "incomplete", [], [], Phrase("ev.unreadable"), recordVersion, recordedCheckRule, false, Phrase("ev.unreadable"));
        }
        if (!knownFormat)
        {
            var why = Phrase("ev.format", fmt.Length == 0 ? "—" : fmt);
            return new BushingEvidence(kind, "incomplete", [], [], why, recordVersion, recordedCheckRule, false, why);
        }

        // Assumes every condition for the kind below appears among RecordKeys(kind); the lookup at
        // c.Key depends on it.
        var current = RecordCurrent(values, facts, kind, raw, official).ToDictionary(c => c.Key, c => c.Value, StringComparer.Ordinal);
        // The digest is recomputed from the stored snapshot, not from current tokens, so it
        // detects a disagreement between ".cond" and ".sig". A mismatch does not stop the
        // comparison below.
        var digest = RecordHash(snapshot, kind, format);
        var digestBad = digest != T(values, kind + ".sig") ? Phrase("ev.hashMismatch") : "";
        // When the snapshot repeats a key, the first stored value is the one compared.
        var stored = snapshot.GroupBy(p => p.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal);

        var changes = new List<BushingEvidenceChange>();
        var missing = new List<BushingEvidenceMissing>();
        var ruleMissing = false;
        foreach (var c in BushingTemplateDefinition.RecordConditions.Where(c => c.In(kind)))
        {
            var now = current[c.Key];
            if (!stored.TryGetValue(c.Key, out var past))
            {
                missing.Add(new BushingEvidenceMissing(c.Key, c.Name, c.Group, MissingWhy(c), false));
            }
            else if ((c.Key.StartsWith("geo.", StringComparison.Ordinal) || c.Key.StartsWith("x.", StringComparison.Ordinal))
                     && past == "#unk")
            {
                missing.Add(new BushingEvidenceMissing(c.Key, c.Name, c.Group, MissingWhy(c), true));
            }
            else if (past != now)
            {
                // For the check record, a check-set token differing only in its rule is not a
                // change. It only marks the rule as outdated.
                if (kind == "ck" && c.Key == "x.chk" && RuleOnly(past, now))
                {
                    ruleMissing = true;
                }
                else
                {
                    // Per-sub-value detail is computed only for composite keys where both sides
                    // apply.
                    var detail = c.Key.StartsWith("x.", StringComparison.Ordinal) && past != "#na" && now != "#na"
                        ? SubDiff(past, now)
                        : null;
                    changes.Add(new BushingEvidenceChange(c.Key, c.Name, c.Group, past, now, detail));
                }
            }
        }

        // True only for "ck", when the rule alone moved or the recorded rule differs from the
        // current one; a missing recorded rule also differs.
        var ckAttr = kind != "ck" ? false : ruleMissing || recordedCheckRule != BushingCheckRules.Current;
        var checkSummary = kind == "ck" ? CheckSummaryOf(values) : "";
        var ruleWhy = Phrase("ev.rule", recordedCheckRule?.ToString(CultureInfo.InvariantCulture) ?? Phrase("ev.ruleMissing"), BushingCheckRules.Current.ToString(CultureInfo.InvariantCulture), checkSummary.Length > 0 ? Phrase("ev.ruleSummary", checkSummary) : "");
        var missWhy = string.Join("；", missing.Select(m => m.Why).Distinct(StringComparer.Ordinal));
        var missNames = string.Join("、", missing.Select(m => m.Name));
        // Precedence is: any change makes the record stale, then a digest mismatch or missing
        // conditions make it incomplete, then an outdated rule gives oldrule, else record.
        if (changes.Count > 0)
        {
            var parts = string.Join("；", changes.GroupBy(ch => ch.Group).Select(g => Phrase("ev.group", g.Key, string.Join("、", g.Select(change => change.Name)))));
            var msg = Phrase("ev.changes", parts) + (missing.Count > 0 ? Phrase("ev.missingAlso", missNames, "记录格式 1") + Phrase("ev.whyTail", missWhy) : "") + (ckAttr ? "；" + ruleWhy : "");
            return new BushingEvidence(kind, "stale", changes, missing, digestBad, recordVersion, recordedCheckRule, ckAttr, msg);
        }
        // A digest mismatch alone, with nothing changed or missing, still yields incomplete.
        if (digestBad.Length > 0 || missing.Count > 0)
        {
            var why = new List<string>();
            if (digestBad.Length > 0)
            {
                why.Add(digestBad);
            }
            if (missing.Count > 0)
            {
                why.Add(Phrase("ev.incomplete", missNames, "记录格式 1") + Phrase("ev.whyTail", missWhy));
            }
            if (ckAttr)
            {
                why.Add(ruleWhy);
            }
            return new BushingEvidence(kind, "incomplete", changes, missing, digestBad, recordVersion, recordedCheckRule, ckAttr, string.Join("；", why));
        }
        if (ckAttr)
        {
            return new BushingEvidence(kind, "oldrule", [], [], "", recordVersion, recordedCheckRule, true, ruleWhy);
        }
        return new BushingEvidence(kind, "record", [], [], "", recordVersion, recordedCheckRule, false, "");
    }

    private static string SubValue(string sub, string v)
    {
        // "#unk" is checked before null, and both map to fixed phrases.
        if (v == "#unk")
        {
            return Phrase("ev.sub.unk");
        }
        if (v is null)
        {
            return Phrase("ev.sub.none");
        }
        if (sub == "shOn")
        {
            return v == "true" ? Phrase("ev.sub.on") : v == "false" ? Phrase("ev.sub.off") : v;
        }
        // A "#raw:" prefix is stripped before wrapping, so "#raw:12.5" becomes Phrase("ev.raw",
        // "12.5"). Other values pass through unchanged.
        return v.StartsWith("#raw:", StringComparison.Ordinal) ? Phrase("ev.raw", v["#raw:".Length..]) : v;
    }
}
