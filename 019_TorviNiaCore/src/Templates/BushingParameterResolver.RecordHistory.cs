/*
 * Builds, reads and renders the version history of linked bushing records, kept for each record
 * kind as plain text in template parameters. Link, unlink and revise read the current parameters
 * and archive the live record as one JSON history entry through VersionJson and AppendHistory.
 * Each returns a dictionary of parameter changes for the caller to apply, instead of changing
 * values. RecordHistory returns null for a damaged history, and these writers then return null or
 * skip that kind. RecordNextVersion takes the next number from both the live version and the
 * history. The other methods turn stored tokens, snapshots and diffs into display text.
 */
namespace TorviNia.Core.Templates;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public static partial class BushingParameterResolver
{
    /// <summary>
    /// Lists the sub-entries whose compared value (Item2) differs between two encoded lists,
    /// showing each as name, old and new text. A name present on one side only compares against
    /// null. Returns null when either side fails to parse. Only the first entry per name counts,
    /// and names keep first-seen order, first list before second.
    /// </summary>
    public static string SubDiff(string from, string to)
    {
        var a = ParseSubs(from); var b = ParseSubs(to);
        if (a is null || b is null) return null;
        var fa = a.GroupBy(r => r.Item1, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var fb = b.GroupBy(r => r.Item1, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var names = a.Select(r => r.Item1).Concat(b.Select(r => r.Item1)).Distinct(StringComparer.Ordinal);
        // Display uses Item3, so entries with equal Item2 but different Item3 produce no output.
        return string.Join("、", names.Where(s => (fa.TryGetValue(s, out var x) ? x.Item2 : null) != (fb.TryGetValue(s, out var y) ? y.Item2 : null))
            .Select(s => Phrase("ev.subDiff", BushingTemplateDefinition.RecordSubName(s), SubValue(s, fa.TryGetValue(s, out var x) ? x.Item3 : null), SubValue(s, fb.TryGetValue(s, out var y) ? y.Item3 : null))));
    }

    /// <summary>
    /// Marker tokens are checked before any key-specific handling, so "#na" reads the same for
    /// every key, and "#unk" differs only for geometry keys.
    /// </summary>
    public static string RecordShow(string key, string token)
    {
        ArgumentNullException.ThrowIfNull(key);
        var geom = key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal);
        if (token is null) return Phrase("ev.notSaved");
        if (token == "#na") return Phrase("ev.notApplicable");
        if (token == "#unk") return geom ? Phrase("ev.noGeo") : Phrase("ev.unk");
        if (token.StartsWith("#raw:", StringComparison.Ordinal))
            return Phrase("ev.raw", token["#raw:".Length..]);
        // For "x." keys a token that parses as a sub list is shown entry by entry; one that does
        // not parse falls through and is returned verbatim.
        if (key.StartsWith("x.", StringComparison.Ordinal) && ParseSubs(token) is { } subs)
            return string.Join("，", subs.Select(r => BushingTemplateDefinition.RecordSubName(r.Item1) + " " + SubValue(r.Item1, r.Item3)));
        // Geometry tokens are shown by their first 8 characters, e.g. "3fa9c0d2e1" becomes
        // "3fa9c0d2"; shorter tokens are shown whole.
        return key.StartsWith("geo.", StringComparison.Ordinal) ? Phrase("ev.digest", token.Length < 8 ? token : token[..8]) : token;
    }

    public static string RecordWhy(BushingEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        return evidence.Why;
    }

    public static string RecordLabel(BushingEvidence evidence, bool full = true)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // With full set and a non-empty reason, e.g. state "A" and why "B", gives "A（B）";
        // otherwise the state name alone.
        return full && evidence.Why.Length > 0 ? evidence.StateName + "（" + evidence.Why + "）" : evidence.StateName;
    }

    /// <summary>
    /// Reads each version field of the kind from its "kind.field" parameter and keys it by the bare
    /// field name. Empty or absent values are left out, so the map holds only filled fields.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, string> RecordContent(System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        var map = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var f in BushingTemplateDefinition.RecordVersionFields(kind))
        {
            var v = T(values, kind + "." + f);
            if (v is not null && v.Length > 0) map[f] = v;
        }
        return map;
    }

    /// <summary>
    /// Parses the kind's history parameter, a JSON array of version objects. Blank text gives an
    /// empty list, while malformed JSON, a non-array root or any non-object element gives null.
    /// Callers tell "no history" from "damaged history" by this difference.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<BushingRecordVersion> RecordHistory(System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        var raw = T(values, BushingTemplateDefinition.RecordHistoryKey(kind));
        if (raw.Trim().Length == 0) return Array.Empty<BushingRecordVersion>();
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            var list = new System.Collections.Generic.List<BushingRecordVersion>();
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) return null;
                // A missing or non-integer version number reads as 0.
                var v = e.TryGetProperty("v", out var vv) && vv.ValueKind == JsonValueKind.Number && vv.TryGetInt32(out var vi) ? vi : 0;
                var content = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
                // Only string-valued content properties are kept; values of other JSON kinds are
                // dropped.
                if (e.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.Object)
                    foreach (var p in c.EnumerateObject())
                        if (p.Value.ValueKind == JsonValueKind.String) content[p.Name] = p.Value.GetString() ?? "";
                list.Add(new BushingRecordVersion(v, Str(e, "st"), Str(e, "fmt"), StrOrNull(e, "cond"), StrOrNull(e, "sig"), obj(e, "lk")?.ToJsonString(RecordJson), content, Str(e, "endedBy"), Str(e, "endedAt"), StrOrNull(e, "stAtEnd"), Str(e, "whyAtEnd")));
            }
            return list;
        }
        catch (JsonException) { return null; }

        // Str maps a missing or non-string property to "" and StrOrNull maps it to null, matching
        // the entry fields VersionJson may write as null.
        static string Str(JsonElement h, string p) => h.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        static string StrOrNull(JsonElement h, string p) => h.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        // Re-parses the raw object text so the link info becomes a standalone JsonObject, which is
        // then re-serialized with RecordJson.
        static System.Text.Json.Nodes.JsonObject obj(JsonElement h, string p)
            => h.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Object
                ? System.Text.Json.Nodes.JsonNode.Parse(v.GetRawText()) as System.Text.Json.Nodes.JsonObject : null;
    }

    /// <summary>
    /// A damaged history counts as empty here. The result exceeds both the live version and every
    /// archived one: live 2 with history versions 1 and 3 gives 4.
    /// </summary>
    public static int RecordNextVersion(System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        var h = RecordHistory(values, kind) ?? Array.Empty<BushingRecordVersion>();
        return Math.Max(RecordVersion(values, kind), h.Count == 0 ? 0 : h.Max(r => r.Version)) + 1;
    }

    /// <summary>
    /// Serializes the kind's live record as one history entry, tagged with the action that ended
    /// it, the time and the state evidence at that moment. Empty cond or sig are written as JSON
    /// null.
    /// </summary>
    private static string VersionJson(System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values, string kind, string endedBy, string at, BushingEvidence state)
    {
        var cond = T(values, kind + ".cond");
        var sig = T(values, kind + ".sig");
        // The link info is cloned before insertion because a JsonNode can belong to only one
        // parent.
        var h = new System.Text.Json.Nodes.JsonObject
        {
            ["v"] = RecordVersion(values, kind),
            ["st"] = T(values, kind + ".st"),
            ["fmt"] = T(values, kind + ".fmt"),
            ["cond"] = cond is not null && cond.Length > 0 ? cond : null,
            ["sig"] = sig is not null && sig.Length > 0 ? sig : null,
            ["lk"] = RecordLinkInfo(values, kind)?.DeepClone(),
            ["content"] = ContentObject(RecordContent(values, kind)),
            ["endedBy"] = endedBy,
            ["endedAt"] = at,
            ["stAtEnd"] = state.State,
            ["whyAtEnd"] = state.Why,
        };
        return h.ToJsonString(RecordJson);
    }

    /// <summary>content 值表 → JSON 对象。</summary>
    private static System.Text.Json.Nodes.JsonObject ContentObject(System.Collections.Generic.IReadOnlyDictionary<string, string> content)
    {
        var o = new System.Text.Json.Nodes.JsonObject();
        foreach (var (k, v) in content) o[k] = v;
        return o;
    }

    /// <summary>
    /// Appends by editing the stored text rather than re-serializing, so existing entries keep
    /// their exact text. Parsing first ensures the text is a valid array whose last non-space
    /// character is "]".
    /// </summary>
    private static string AppendHistory(System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values, string kind, string entry)
    {
        var h = RecordHistory(values, kind);
        if (h is null) return null; // 坏历史：哑出局
        var t = T(values, BushingTemplateDefinition.RecordHistoryKey(kind)).TrimEnd();
        // Covers both blank text and "[]".
        if (h.Count == 0) return "[" + entry + "]";
        // Example: "[{a}] " is trimmed, loses its final "]", and becomes "[{a},{b}]".
        return t[..^1].TrimEnd() + "," + entry + "]";
    }

    /// <summary>
    /// Links one kind's record to the current facts and returns the parameters to write. Returns
    /// null when facts are invalid, raw values are given, the state is already "record", or the
    /// history is damaged. An unknown kind throws instead.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, TemplateParameterValue> RecordLink(System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        BushingRecordFacts facts, string kind, string at, string item = "", System.Collections.Generic.IReadOnlyDictionary<string, string> raw = null, string official = null, string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        if (!facts.Valid || (raw is not null && raw.Count > 0)) return null;
        if (!BushingTemplateDefinition.RecordKinds.Contains(kind)) throw new ArgumentException("不是 E02 的记录种类。", nameof(kind));
        var state = RecordState(values, facts, kind, null, official);
        if (state.State == "record") return null;
        // An already linked record is archived first with endedBy "relink". An unlinked one keeps
        // its history text, which must still parse; the next line checks this.
        var history = RecordLinked(values, kind)
            ? AppendHistory(values, kind, VersionJson(values, kind, "relink", at, state))
            : T(values, BushingTemplateDefinition.RecordHistoryKey(kind));
        if (history is null || RecordHistory(values, kind) is null) return null;
        // Computed from values before the new entry is applied. The archived entry carries the
        // live version, so including it would give the same number.
        var ver = RecordNextVersion(values, kind);
        var current = RecordCurrent(values, facts, kind, null, official);
        // A snapshot without a geo.bushing entry leaves an empty string.
        var geo = current.FirstOrDefault(c => c.Item1 == "geo.bushing").Item2 ?? "";
        // Values longer than 16 characters are cut to 16 unless they start with "#".
        var link = new System.Text.Json.Nodes.JsonObject
        {
            ["fmt"] = 1,
            ["geo"] = geo.Length > 16 && !geo.StartsWith('#') ? geo[..16] : geo,
            ["n"] = current.Count,
            ["at"] = at,
            ["item"] = item,
            ["v"] = ver,
            ["content"] = ContentObject(RecordContent(values, kind)),
        };
        // Check records also store the current check rule set and the caller's summary.
        if (kind == "ck")
        {
            link["ckRule"] = BushingCheckRules.Current;
            link["sum"] = summary;
        }
        // Status, format, condition snapshot, signature, link, version and history are written
        // together so that they all describe the same link.
        return new System.Collections.Generic.Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [kind + ".st"] = new TemplateEnumValue("rec"),
            [kind + ".fmt"] = new TemplateTextValue(1.ToString(CultureInfo.InvariantCulture)),
            [kind + ".cond"] = new TemplateTextValue(SnapshotJson(current)),
            [kind + ".sig"] = new TemplateTextValue(RecordHash(current, kind, 1)),
            [kind + ".lk"] = new TemplateTextValue(link.ToJsonString(RecordJson)),
            [kind + ".v"] = new TemplateTextValue(ver.ToString(CultureInfo.InvariantCulture)),
            [BushingTemplateDefinition.RecordHistoryKey(kind)] = new TemplateTextValue(history),
        };
    }

    /// <summary>解除关联 → 草稿参数字典（未关联 → null）。
    /// 与「关联」对称·不是撤销·不回收版本号：历史里写过解除关联这一步。</summary>
    public static System.Collections.Generic.Dictionary<string, TemplateParameterValue> RecordUnlink(System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values,
        BushingRecordFacts facts, string kind, string at, string official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        if (!RecordLinked(values, kind)) return null;
        var state = RecordState(values, facts, kind, null, official);
        var history = AppendHistory(values, kind, VersionJson(values, kind, "unlink", at, state));
        if (history is null) return null;
        // The unlink entry keeps the state at the time of unlinking. Only status and history
        // change here, so version, signature and link stay as they were.
        return new System.Collections.Generic.Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [kind + ".st"] = new TemplateEnumValue("none"),
            [BushingTemplateDefinition.RecordHistoryKey(kind)] = new TemplateTextValue(history),
        };
    }

    /// <summary>
    /// Adds version bookkeeping to a set of draft changes, and returns the changes unchanged when
    /// there is no committed state. For each kind, a revision is archived only when a version field
    /// really changes, the draft is linked, and the committed record has the same version,
    /// signature and link text as the draft.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, TemplateParameterValue> RecordRevise(System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> draft,
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> committed, BushingRecordFacts facts, System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> changes, string at,
        string official = null)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(changes);
        var set = new System.Collections.Generic.Dictionary<string, TemplateParameterValue>(changes, StringComparer.Ordinal);
        if (committed is null) return set;
        foreach (var kind in BushingTemplateDefinition.RecordKinds)
        {
            var changedKeys = changes.Keys.Where(k => BushingTemplateDefinition.RecordVersionFields(kind).Any(f => k == kind + "." + f)).ToList();
            if (changedKeys.Count == 0 || !RecordLinked(draft, kind)) continue;
            // Changes equal to the draft's current text are not revisions. Text values compare by
            // Value, others by their invariant string.
            if (changedKeys.All(k => T(draft, k) == (changes[k] is TemplateTextValue tv ? tv.Value : changes[k].ToInvariantString()))) continue;
            // A revision writes a new link with revAt and v, after which the draft's link differs
            // from the committed one. Later edits before the next commit therefore join the same
            // revision instead of archiving again.
            if (!RecordLinked(committed, kind) || RecordVersion(committed, kind) != RecordVersion(draft, kind)
                || T(committed, kind + ".sig") != T(draft, kind + ".sig") || T(committed, kind + ".lk") != T(draft, kind + ".lk")) continue;
            var state = RecordState(draft, facts, kind, null, official);
            // The entry is built from the draft before the changes, so history keeps the content
            // being replaced.
            var entry = VersionJson(draft, kind, "revise", at, state);
            var h = AppendHistory(draft, kind, entry);
            // A damaged history skips this kind only; the plain changes still go through.
            if (h is null) continue;
            var ver = RecordNextVersion(draft, kind);
            // A missing link object is replaced by an empty one.
            var link = RecordLinkInfo(draft, kind) ?? new System.Text.Json.Nodes.JsonObject();
            link["revAt"] = at;
            link["v"] = ver;
            set[BushingTemplateDefinition.RecordHistoryKey(kind)] = new TemplateTextValue(h);
            set[kind + ".v"] = new TemplateTextValue(ver.ToString(CultureInfo.InvariantCulture));
            set[kind + ".lk"] = new TemplateTextValue(link.ToJsonString(RecordJson));
        }
        return set;
    }

    /// <summary>
    /// Resets every record kind for a copied template: status none, each hidden field and the
    /// history emptied. The copy starts unlinked and without history.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, TemplateParameterValue> RecordsForCopy()
    {
        var set = new System.Collections.Generic.Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        foreach (var kind in BushingTemplateDefinition.RecordKinds)
        {
            set[kind + ".st"] = new TemplateEnumValue("none");
            foreach (var suffix in BushingTemplateDefinition.RecordHiddenSuffixes)
                set[kind + "." + suffix] = new TemplateTextValue("");
            set[BushingTemplateDefinition.RecordHistoryKey(kind)] = new TemplateTextValue("");
        }
        return set;
    }

    /// <summary>
    /// Renders a condition snapshot as one summary line. A snapshot that does not parse gives the
    /// no-snapshot phrase. Any format other than "1" gives the unknown-format phrase, with "—" for
    /// an empty format.
    /// </summary>
    public static string RecordConditionText(string condJson, string format, string kind)
    {
        var shape = ParseCond(condJson);
        if (shape is null) return Phrase("ev.noSnapshot");
        if (format != 1.ToString(CultureInfo.InvariantCulture)) return Phrase("ev.formatUnknown", format.Length == 0 ? "—" : format);
        // Only the first value for a repeated key is used.
        var m = shape.GroupBy(r => r.Item1, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Item2, StringComparer.Ordinal);
        var n = 0;
        var groups = new List<(string group, List<string> items)>();
        // Verbatim-stamp fields are skipped. When both a field version and a kind are given,
        // fields that this version of the kind lacks are skipped too.
        foreach (var c in BushingTemplateDefinition.RecordConditions.Where(a => !BushingTemplateDefinition.RecordVerbatimStampsField(a.Key)
            && (a.Version is null || kind is null || BushingTemplateDefinition.RecordVersionHasField(kind, a.Version.Value, a.Key))))
        {
            if (!m.TryGetValue(c.Key, out var v)) continue;
            // The count includes "#na" items and the kind's nested shape items, which are counted
            // but not listed. For example, 5 present keys with one "#na" report 5 items, and at
            // most 4 are shown.
            ++n;
            if (v == "#na") continue;
            if (BushingTemplateDefinition.RecordKinds.Any(k => $"{kind}.bin.i.{k}.shape" == c.Key)) continue;
            // Groups keep the order in which their first item appears.
            var gi = groups.FindIndex(g => g.group == c.Group);
            if (gi < 0) { gi = groups.Count; groups.Add((c.Group, new List<string>())); }
            groups[gi].items.Add(BushingTemplateDefinition.RecordShortName(c.Key) + " " + RecordShow(c.Key, v));
        }
        // Items in the empty-head group are joined without a heading; other groups get their
        // heading with their items compactly joined.
        return "记录格式 1（E02 原生：轴套签名、内孔配合条件、安装参考、成品范围、检查条件、J01 关联、安装方案、输出姿态；软件检查／装配／使用记录另存有限轴参考条件：启用状态，启用时的轴段长度与起点 Z） · "
            + Phrase("ev.items", n) + ReadingSeparator
            + string.Join("；", groups.Select(g => g.group == BushingTemplateDefinition.EmptyHeadLine ? string.Join(Phrase("punct.fieldJoin"), g.items) : Phrase("ev.group", g.group, string.Join(Phrase("punct.compactJoin"), g.items))));
    }
}
