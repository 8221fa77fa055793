/*
 * Explains coaster evidence records as text, builds parameter patches that link, relink, unlink or
 * clear those records, and works out the identity, version and migration data used when saving.
 * RecordLink takes a snapshot of the current conditions from RecordCurrent and writes it through
 * LinkPatch as st, fmt, cond, sig and lk entries under the evidence-kind prefix. RecordRelink
 * first checks the state from RecordState, then calls RecordLink and keeps the old verdict in
 * .prev. IdentityDecide, VersionPlan and MigrationToken take everything they use as arguments.
 * MigrationLog parses the id.log JSON and returns either the whole list or nothing.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates;

/// <summary>
/// 杯垫的事实记录、证据分型与规则迁移协议。
/// </summary>
public static partial class PatternCoasterParameterResolver
{
    public static string RecordWhy(PatternCoasterEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // The "oldrule" state returns only the stored-versus-current rule comparison, so changes,
        // missing items and Broken are ignored. A null CheckRule becomes the missing-rule phrase.
        if (evidence.State == "oldrule")
            return Phrase("ev.oldRule", RuleName(evidence.CheckRule), RuleName(1));
        // Changes are grouped by Group in the order each group first appears, and the groups are
        // joined with "；".
        var groups = new List<string>();
        foreach (var group in evidence.Changes.GroupBy(c => c.Group))
        {
            var texts = group.Select(c =>
            {
                // A non-empty Detail replaces the from/to pair for that change.
                if (!string.IsNullOrEmpty(c.Detail)) return Phrase("ev.detail", c.Name, c.Detail!);
                // geo.body values are cut to their first 8 characters by Short8, so a 64-character
                // fingerprint shows as its 8-character prefix.
                return c.Key == "geo.body"
                    ? Phrase("ev.geoChanged", c.Name, Short8(c.From), Short8(c.To))
                    : Phrase("ev.change", c.Name, RecordShow(c.Key, c.From), RecordShow(c.Key, c.To));
            });
            groups.Add(Phrase("ev.group", group.Key, string.Join("、", texts)));
        }
        var parts = new List<string>();
        if (groups.Count > 0)
        {
            var change = Phrase("ev.changes", string.Join("；", groups));
            // Missing names are added to the same change sentence rather than forming a separate
            // part.
            if (evidence.Missing.Count > 0)
                change += "；" + Phrase("ev.missingAlso", string.Join("、", evidence.Missing.Select(x => x.Name)));
            parts.Add(change);
        }
        else
        {
            // Broken text appears only when there are no changes.
            if (evidence.Broken.Length > 0) parts.Add(evidence.Broken);
            if (evidence.Missing.Count > 0)
                parts.Add(Phrase("ev.missing", string.Join("、", evidence.Missing.Select(x => x.Name))));
        }
        // Returns an empty string when there are no changes, no Broken text and nothing missing;
        // RecordLabel then shows the label alone.
        return string.Join("；", parts);
    }

    /// <summary>
    /// For example, "abcdef0123" becomes "abcdef01"; tokens of 8 characters or fewer come back
    /// unchanged.
    /// </summary>
    private static string Short8(string token) => token.Length <= 8 ? token : token[..8];

    private static string RuleName(int? rule) => rule is { } r ? Phrase("ev.ruleName", r) : Phrase("ev.ckRuleMissing");

    /// <summary>
    /// The label phrase key is built from Kind and State, for example kind "ck" and state "stale"
    /// give "rec.ck.stale". Passing full = false drops the explanation but keeps the rule note.
    /// </summary>
    public static string RecordLabel(PatternCoasterEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var label = Phrase("rec." + evidence.Kind + "." + evidence.State);
        var why = RecordWhy(evidence);
        var text = full && why.Length > 0 ? Phrase("ev.labelWhy", label, why) : label;
        // The note is added for stale or incomplete ck records whose CheckRule is not 1, and a
        // null CheckRule also qualifies.
        if (evidence.Kind == "ck"
            && evidence.State is "stale" or "incomplete"
            && evidence.CheckRule != 1)
            text += Phrase("ev.ckRuleNote", RuleName(evidence.CheckRule));
        return text;
    }

    /// <summary>
    /// Writes five entries under the kind prefix: st "rec", fmt "1", cond as the JSON snapshot, sig
    /// as the hash of the conditions with the kind, and lk cut to 1600 characters. Callers may
    /// overwrite entries afterwards.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> LinkPatch(
        string kind,
        IReadOnlyList<(string Key, string Value)> cond,
        string lk)
    {
        var patch = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [kind + ".st"] = new TemplateEnumValue("rec"),
        };
        patch[kind + ".fmt"] = new TemplateTextValue(1.ToString(CultureInfo.InvariantCulture));
        patch[kind + ".cond"] = new TemplateTextValue(SnapshotJson(cond));
        patch[kind + ".sig"] = new TemplateTextValue(RecordHash(cond, kind));
        patch[kind + ".lk"] = new TemplateTextValue(lk.Length > 1600 ? lk[..1600] : lk);
        return patch;
    }

    public static Dictionary<string, TemplateParameterValue>? RecordLink(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PatternCoasterRecordFacts facts,
        string kind,
        string info = "",
        IReadOnlyDictionary<string, string>? raw = null,
        string? official = null,
        string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Returns null when the facts are invalid or when any raw override is present. raw only
        // acts as this gate and is not passed to RecordCurrent.
        if (!facts.Valid || (raw is { Count: > 0 })) return null;
        var list = RecordCurrent(values, facts, kind, null, official);
        // Takes the Cond of the geo.body entry, falling back to empty when that Cond is null.
        var geo = list.FirstOrDefault(c => c.Key == "geo.body").Cond ?? "";
        // A value longer than 16 characters that does not start with '#' keeps only its first 16;
        // '#'-prefixed values stay whole.
        var g = geo is { Length: > 16 } && !geo.StartsWith('#') ? geo[..16] : geo;
        // For example, kind "ck", geo "abc", 5 conditions, summary "a;b" and empty info give
        // "fmt=1;geo=abc;n=5;ckRule=1;sum=a，b". Semicolons in the summary become full-width commas
        // so they do not split lk fields, but info is appended as it is.
        var lk = "fmt=" + 1.ToString(CultureInfo.InvariantCulture)
            + ";geo=" + g + ";n=" + list.Count.ToString(CultureInfo.InvariantCulture)
            + (kind == "ck"
                ? ";ckRule=" + 1.ToString(CultureInfo.InvariantCulture)
                  + (summary.Length > 0 ? ";sum=" + summary.Replace(';', '，') : "") : "")
            + (info.Length > 0 ? ";" + info : "");
        return LinkPatch(kind, list, lk);
    }

    /// <summary>旧格式的记录固件。生产写入只允许当前格式，本方法服务夹具和迁移测试。</summary>
    public static Dictionary<string, TemplateParameterValue> LegacyRecordFixture(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PatternCoasterRecordFacts facts,
        string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Conditions listed in LegacyMissingKeys are removed before the count, cond and sig are
        // computed.
        var list = RecordCurrent(values, facts, kind, null, null)
            .Where(c => !PatternCoasterTemplateDefinition.LegacyMissingKeys.Contains(c.Key)).ToList();
        var patch = LinkPatch(kind, list, "fmt=0;n=" + list.Count.ToString(CultureInfo.InvariantCulture)
            + (kind == "ck"
                ? ";ckRule=0" : "") + ";fixture=legacy");
        // This must come after LinkPatch, which always writes "1" for fmt.
        patch[kind + ".fmt"] = new TemplateTextValue("0");
        return patch;
    }

    /// <summary>当前格式、校验规则为指定旧号、但条件仍一致的记录固件。生产写入只允许当前规则，
    /// 本方法服务夹具与边界测试。</summary>
    public static Dictionary<string, TemplateParameterValue> OldRuleRecordFixture(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PatternCoasterRecordFacts facts,
        int rule = 0)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // Always uses kind "ck" and the current conditions with fmt 1; only the ckRule in lk
        // carries the given rule number.
        var list = RecordCurrent(values, facts, "ck", null, null);
        var lk = "fmt=" + 1.ToString(CultureInfo.InvariantCulture)
            + ";n=" + list.Count.ToString(CultureInfo.InvariantCulture)
            + ";ckRule=" + rule.ToString(CultureInfo.InvariantCulture) + ";fixture=oldrule";
        return LinkPatch("ck", list, lk);
    }

    /// <summary>重新绑定并在 .prev 中保留旧判定结论。
    /// 证据为“记录”、“未验证”或“不适用”时拒绝重新绑定，返回 null。</summary>
    public static Dictionary<string, TemplateParameterValue>? RecordRelink(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        PatternCoasterRecordFacts facts,
        string kind,
        string info = "",
        IReadOnlyDictionary<string, string>? raw = null,
        string? official = null,
        string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // The state is computed with raw and official, so overrides affect this check. Even when
        // the state passes, RecordLink can still return null for invalid facts or raw overrides.
        var target = RecordState(values, facts, kind, raw, official);
        if (target.State is "record" or
            "unverified" or
            "na") return null;
        var patch = RecordLink(values, facts, kind, info, raw, official, summary);
        if (patch is null) return null;
        // The previous value is "state|old lk|why", read from values before the patch applies, and
        // it is cut to 8000 characters.
        var prev = target.State + "|" + T(values, kind + ".lk") + "|" + RecordWhy(target);
        patch[kind + ".prev"] = new TemplateTextValue(prev.Length > 8000 ? prev[..8000] : prev);
        return patch;
    }

    /// <summary>
    /// Only st is reset to "none"; the hidden fields keep their values, unlike RecordsForCopy.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> RecordUnlink(string kind)
        => new(StringComparer.Ordinal) { [kind + ".st"] = new TemplateEnumValue("none") };

    /// <summary>复制时清空迁移日志，并解除全部证据记录及其隐藏字段。</summary>
    public static Dictionary<string, TemplateParameterValue> RecordsForCopy()
    {
        var patch = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["id.log"] = new TemplateTextValue(""),
        };
        // Every evidence kind gets st "none" and an empty text for each hidden suffix.
        foreach (var kind in PatternCoasterTemplateDefinition.EvidenceKinds)
        {
            patch[kind + ".st"] = new TemplateEnumValue("none");
            foreach (var suffix in PatternCoasterTemplateDefinition.RecordHiddenSuffixes)
                patch[kind + "." + suffix] = new TemplateTextValue("");
        }
        return patch;
    }

    public static string RecordConditionText(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        var snapshot = RecordSnapshot(values, kind);
        if (snapshot is null) return Phrase("ev.noSnapshot");
        // When the snapshot holds a key more than once, the last entry wins.
        var map = snapshot.GroupBy(c => c.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Last().Cond, StringComparer.Ordinal);
        var total = 0;
        var changed = new List<(string Group, List<string> Texts)>();
        // Walks the conditions in definition order, keeping only those ConditionIn assigns to this
        // kind.
        foreach (var (key, _, group, _, _, _, _) in PatternCoasterTemplateDefinition.RecordConditions.Where(x => PatternCoasterTemplateDefinition.ConditionIn(x, kind)))
        {
            if (!map.TryGetValue(key, out var stored)) continue;
            // total counts every condition found in the snapshot, including ones the next check
            // hides from the text.
            total++;
            // Not-applied values, keys ending in "." plus an evidence kind, and keys ending in
            // ".use" are counted but not listed.
            if (stored == EvidenceNotApplied || PatternCoasterTemplateDefinition.EvidenceKinds.Any(k => key.EndsWith("." + k, StringComparison.Ordinal))
                || key.EndsWith(".use", StringComparison.Ordinal)) continue;
            var pair = changed.FirstOrDefault(c => c.Group == group);
            // A default tuple from FirstOrDefault has null Texts, which marks a new group. Texts
            // is a shared list, so items added through the copied tuple still reach the entry
            // stored in changed.
            if (pair.Texts is null)
            {
                pair = (group, []);
                changed.Add(pair);
            }
            pair.Texts.Add(Phrase("ev.short." + key) + " " + RecordShow(key, stored));
        }
        // Each group renders as "group：a、b。", and groups are joined with "；".
        return Phrase("ev.condText", total, string.Join("；", changed.Select(x => x.Group + "：" + string.Join("、", x.Texts) + "。")));
    }

    /// <summary>规则迁移的纯判定：按保存的规则重建指纹并与保存值逐项比较，
    /// 得出 unknown、invalid、pending 或 normal；返回的原因是短语键。</summary>
    public static PatternCoasterIdentityState IdentityDecide(
        int rule,
        bool structureValid,
        IReadOnlyDictionary<string, string> saved,
        Func<int, IReadOnlyDictionary<string, string>?> rebuild)
    {
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(rebuild);
        // An unknown rule reports "missing" when rule ≤ 0 and "unknownRule" otherwise. The invalid
        // flag is set from structureValid, and the current rule is rebuilt only when the structure
        // is valid.
        if (!PatternCoasterGeometryRules.IsKnown(rule))
            return new PatternCoasterIdentityState("unknown", rule,
                rule <= 0 ? "id.why.missing" : "id.why.unknownRule", !structureValid, saved, null,
                structureValid ? rebuild(PatternCoasterGeometryRules.Current) : null);
        if (!structureValid)
            return new PatternCoasterIdentityState("invalid", rule, "id.why.invalid", true, saved, null, null);
        // Saved fingerprints must exist and each must pass IsFingerprint before any comparison;
        // otherwise the result is unknown with only the current rebuild.
        if (saved.Count == 0 || saved.Values.Any(s => !IsFingerprint(s)))
            return new PatternCoasterIdentityState("unknown", rule, "id.why.savedMissing", false, saved,
                null, rebuild(PatternCoasterGeometryRules.Current));
        var rebuilt = rebuild(rule);
        // When the saved rule is the current rule, the first rebuild is reused so rebuild runs
        // only once.
        var built = rule == PatternCoasterGeometryRules.Current
            ? rebuilt : rebuild(PatternCoasterGeometryRules.Current);
        // A missing rebuilt key yields null through GetValueOrDefault and counts as a mismatch, as
        // do extra rebuilt keys or a null rebuild. The check therefore requires exactly the same
        // key set and values.
        if (rebuilt is null || saved.Any(p => rebuilt.GetValueOrDefault(p.Key) is var r && (r is null || r != p.Value))
            || rebuilt.Keys.Any(k => !saved.ContainsKey(k)))
            return new PatternCoasterIdentityState("unknown", rule, "id.why.mismatch", false, saved, rebuilt, built);
        // Matching fingerprints under an older known rule leave migration pending; only the
        // current rule gives normal with an empty reason.
        if (rule != PatternCoasterGeometryRules.Current)
            return new PatternCoasterIdentityState("pending", rule, "id.why.pending", false, saved, rebuilt, built);
        return new PatternCoasterIdentityState("normal", rule, "", false, saved, rebuilt, built);
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either letter case; null and any other length are rejected.
    /// </summary>
    public static bool IsFingerprint(string? value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>保存时的版本计划：实例在参数改动或迁移确认时加一；
    /// 部件在自身改动或迁移确认时加一，没有旧版本的部件从 1 开始。</summary>
    public static PatternCoasterVersionPlan VersionPlan(
        int instance,
        bool parametersChanged,
        bool migrationConfirmed,
        IReadOnlyDictionary<string, (int?, bool)> members)
    {
        ArgumentNullException.ThrowIfNull(members);
        var plan = new Dictionary<string, (int, int, bool)>(StringComparer.Ordinal);
        // Each member maps to (old, new, raisedOnlyByMigration). For example, version 3 unchanged
        // with migration confirmed gives (3,4,true), changed gives (3,4,false), and neither gives
        // (3,3,false). A member with no version gives (1,1,false) whatever the flags.
        foreach (var (name, (version, changed)) in members)
        {
            plan[name] = version is { } v
                ? (v, changed || migrationConfirmed ? v + 1 : v, migrationConfirmed && !changed)
                : (1, 1, false);
        }
        // For example, instance 5 with parameters changed or migration confirmed gives 6;
        // otherwise it stays 5.
        return new PatternCoasterVersionPlan(instance,
            parametersChanged || migrationConfirmed ? instance + 1 : instance, plan);
    }

    /// <summary>迁移确认的会话指纹：由草稿（或确认）、保存的指纹、规则号与实例版本
    /// 计算 SHA-256，取前 16 字节的小写十六进制。</summary>
    public static string MigrationToken(
        IReadOnlyDictionary<string, TemplateParameterValue>? draft,
        IReadOnlyDictionary<string, string> saved,
        int rule,
        int instance)
    {
        // The body is "confirm|k1:v1,k2:v2|rule|instance", or starts with "edit|" plus the
        // canonical draft. Sorting by ordinal key makes the token independent of dictionary order.
        var body = (draft is null ? "confirm" : "edit|" + Canonical(draft)) + "|"
            + string.Join(",", saved.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + p.Value))
            + "|" + rule.ToString(CultureInfo.InvariantCulture) + "|" + instance.ToString(CultureInfo.InvariantCulture);
        // Keeping 16 of the 32 hash bytes gives 32 lowercase hex characters.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(body))[..16]);
    }

    /// <summary>读取 <c>id.log</c> 迁移日志。空文本视为安全的空日志；任何无法解析的形状返回 Safe = false。</summary>
    public static (IReadOnlyList<PatternCoasterMigration> Items, bool Safe) MigrationLog(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Accepts only numbers that fit in Int32; fractions or out-of-range values give null,
        // which makes a required field fail.
        static int? I(JsonElement element, string name)
            => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out var number) ? number : null;

        static bool? BoolOf(JsonElement element, string name)
            => element.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? value.GetBoolean() : null;

        static string? StringOf(JsonElement element, string name)
            => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        ArgumentNullException.ThrowIfNull(values);
        var text = values.TryGetValue("id.log", out var raw) && raw is TemplateTextValue t ? t.Value : "";
        // A missing id.log, a value that is not text, or empty text all count as an empty safe
        // log.
        if (text.Length == 0) return (Array.Empty<PatternCoasterMigration>(), true);
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
                return (Array.Empty<PatternCoasterMigration>(), false);
            var result = new List<PatternCoasterMigration>();
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) return (Array.Empty<PatternCoasterMigration>(), false);
                var at = StringOf(item, "at");
                var how = StringOf(item, "how");
                var r0 = I(item, "r0");
                var r1 = I(item, "r1");
                var v0 = I(item, "v0");
                var v1 = I(item, "v1");
                // r0 is optional and may be null. at, how, r1, v0, v1 and an object "m" are
                // required, and any gap discards the whole log rather than skipping the entry.
                if (at is null || how is null || r1 is null || v0 is null || v1 is null
                    || !item.TryGetProperty("m", out var mapping) || mapping.ValueKind != JsonValueKind.Object)
                    return (Array.Empty<PatternCoasterMigration>(), false);
                var members = new Dictionary<string, (string From, string To, bool Same, int OldVersion, int NewVersion)>(StringComparer.Ordinal);
                // Each property of "m" is one member. All five fields are required, and a repeated
                // member name keeps the later entry.
                foreach (var p in mapping.EnumerateObject())
                {
                    if (p.Value.ValueKind != JsonValueKind.Object) return (Array.Empty<PatternCoasterMigration>(), false);
                    var g0 = StringOf(p.Value, "g0");
                    var g1 = StringOf(p.Value, "g1");
                    var same = BoolOf(p.Value, "same");
                    var b0 = I(p.Value, "b0");
                    var b1 = I(p.Value, "b1");
                    if (g0 is null || g1 is null || same is null || b0 is null || b1 is null)
                        return (Array.Empty<PatternCoasterMigration>(), false);
                    members[p.Name] = (g0, g1, same.Value, b0.Value, b1.Value);
                }
                result.Add(new PatternCoasterMigration(at, how, r0, r1.Value, v0.Value, v1.Value, members));
            }
            return (result, true);
        }
        catch (JsonException)
        {
            // Malformed JSON from Parse ends here with the same empty, unsafe result as a bad
            // shape.
            return (Array.Empty<PatternCoasterMigration>(), false);
        }
    }
}
