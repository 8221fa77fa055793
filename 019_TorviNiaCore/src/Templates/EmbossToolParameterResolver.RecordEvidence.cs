/*
 * Turns stored evidence tokens and condition snapshots into readable phrase text, and builds the
 * parameter patches that record, re-record, unlink or blank evidence entries keyed by kind. On the
 * display side, RecordShow renders one token, SubDiff compares two row strings item by item,
 * RecordWhy combines grouped changes, missing items and broken text, and RecordLabel and RealLayer
 * build on those. On the writing side, RecordLink and the two fixtures feed LinkPatch, which
 * writes state, format, condition snapshot, signature and link line under the kind prefix.
 * RecordRelink checks RecordState first and keeps the previous state in a prev entry. The key-list
 * helpers at the end choose parameter keys from toggles such as roller versus plate.
 */
#nullable enable

using System.Globalization;
using System.Security.Cryptography;

namespace TorviNia.Core.Templates;

public static partial class EmbossToolParameterResolver // 小工具两真相三状态：§4 证据解绑。
{
    /// <summary>
    /// Drops everything up to and including the first dot of key, so key "x.abc" with sub "w" looks
    /// up "evsub.abc.w". A key with no dot gets IndexOf -1, so the whole key is kept. Without a
    /// matching phrase the raw sub name is shown.
    /// </summary>
    private static string SubLabel(string key, string sub) => // 条件明细子项标签：item.<小工具>.<段名>.<属性名>，缺则用属性名。
        Phrases.ContainsKey($"evsub.{key[(key.IndexOf('.', StringComparison.Ordinal) + 1)..]}.{sub}")
            ? Phrase($"evsub.{key[(key.IndexOf('.', StringComparison.Ordinal) + 1)..]}.{sub}")
            : sub;

    public static string SubDiff(string key, string from, string to) // 改动明细：条件明细字符串做差，子项级项目语言说改了什么。
    {
        ArgumentNullException.ThrowIfNull(key);
        var aa = ParseRows(from ?? "");
        var bb = ParseRows(to ?? "");
        // Either side failing to parse, or any row that is not exactly a name and a value, makes
        // the whole diff unavailable. The null return lets RecordWhy fall back to showing the
        // stored token. A null from or to is read as an empty string.
        if (aa == null || bb == null || aa.Any(r => r.Length != 2) || bb.Any(r => r.Length != 2))
        {
            return null!;
        }

        // Duplicate names keep their first value, so rows a=1 and a=2 read as a=1.
        var ma = aa.GroupBy(r => r[0], StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First()[1], StringComparer.Ordinal);
        var mb = bb.GroupBy(r => r[0], StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First()[1], StringComparer.Ordinal);
        // Union of names in first-seen order, from side first, so both removed and added names get
        // an entry.
        var names = aa.Select(r => r[0]).Concat(bb.Select(r => r[0])).Distinct(StringComparer.Ordinal);
        // GetValueOrDefault yields null for an absent name, so a name on only one side always
        // differs. For example, from a=1 and to a=1,b=2 give a single entry for b, with the old
        // side shown as not applied. No differences give an empty string, not null.
        return string.Join("、", names.Where(s => ma.GetValueOrDefault(s) != mb.GetValueOrDefault(s)).Select(s =>
            Phrase("evsub.diff", SubLabel(key, s),
                ma.TryGetValue(s, out var va) ? SubValue(s, va) : Phrase("ev.na"),
                mb.TryGetValue(s, out var vb) ? SubValue(s, vb) : Phrase("ev.na"))));
    }

    public static string RecordShow(string key, string token) // 记录里的可见对照原话（§4）：人能读的段直接写出来，解释交给释义层按需出示。
    {
        ArgumentNullException.ThrowIfNull(key);
        // The checks run in order: null, the not-applied and unknown markers, then the raw prefix,
        // all before any key-based formatting. This keeps a marker token from being read as rows,
        // a digest or a number.
        return token is null ? Phrase("ev.notSaved") // 显示口不落 key 词。
        : token == EvidenceNotApplied ? Phrase("ev.na")
        : token == EvidenceUnknown ? (key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal) ? Phrase("ev.noGeo") : Phrase("ev.unk"))
        : token.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal) ? Phrase("ev.raw", token[EvidenceRawPrefix.Length..])
        : key.StartsWith("x.", StringComparison.Ordinal) && ParseRows(token) is { } rows && rows.All(r => r.Length == 2) // 扩展段：行→项目段明细（§4 禁片段），子项名是属性名原样，值走日常显示口。
            ? string.Join(Phrase("st.itemSep"), rows.Where(r => r[1].Length > 0).Select(r => Phrase("evsub.item", SubLabel(key, r[0]), SubValue(r[0], r[1]))))
        : key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal) ? Phrase("ev.digest", Short8(token))
        : token == "true" ? Phrase("ev.yes")
        : token == "false" ? Phrase("ev.no")
        : EmbossToolTemplateDefinition.IsNumber(key) && double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var rn) ? R(rn, 4) // 数值一律走日常显示口（0.1 相加不回 0.30000001192092896）。
        : key switch
        {
            "hw.src" or "mt.src" or "sp.src" or "ob.src" when Phrases.ContainsKey($"refsrc.{token}") => Phrase("refsrc." + token),
            "pr.mat" when token == "other" => Phrase("evmat.other"),
            _ => token,
        };
    }

    public static string RecordWhy(EmbossToolEvidence evidence) // 原因层：条件明细的人话（§4）；没有就只有这个小工具自己的概括话。
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // An old-rule state skips change and missing details entirely and names only the stored
        // and current check rules.
        if (evidence.State == "oldrule")
        {
            return Phrase("ev.oldRule", RuleName(evidence.CheckRule), RuleName(EmbossToolCheckRules.Current));
        }

        // Changes are grouped by Group in first-seen order. Each change shows a row-level diff
        // when SubDiff can produce one. Otherwise it shows the not-saved phrase for a from-token
        // starting with '#', or else the from-token through RecordShow.
        var groups = evidence.Changes.GroupBy(c => c.Group).Select(g =>
            Phrase("ev.group", g.Key, string.Join("、", g.Select(c => Phrase("ev.change", c.Name, SubDiff(c.Key, c.From, c.To) is { } d ? Phrase("ev.subdiff", d) : (c.From.StartsWith("#", StringComparison.Ordinal) ? Phrase("ev.notSaved") : RecordShow(c.Key, c.From)), c.Key))))).ToList();
        var parts = new List<string>();
        // With changes present, missing names join the same part and Broken is ignored. Without
        // changes, Broken and missing names each become their own part. Evidence with none of
        // these yields an empty string, which RecordLabel treats as having no reason.
        if (groups.Count > 0)
        {
            var s = Phrase("ev.changes", string.Join("；", groups));
            if (evidence.Missing.Count > 0)
            {
                s += "；" + Phrase("ev.missingAlso", string.Join("、", evidence.Missing.Select(x => x.Name)));
            }

            parts.Add(s);
        }
        else
        {
            if (evidence.Broken.Length > 0)
            {
                parts.Add(evidence.Broken);
            }

            if (evidence.Missing.Count > 0)
            {
                parts.Add(Phrase("ev.missing", string.Join("、", evidence.Missing.Select(x => x.Name))));
            }
        }

        return string.Join("；", parts);
    }

    private static string Short8(string token) => token.Length <= 8 ? token : token[..8];

    /// <summary>
    /// A null rule shows the missing-rule phrase instead of a number.
    /// </summary>
    private static string RuleName(int? rule) => rule is { } r ? Phrase("ev.ruleName", r) : Phrase("ev.ckRuleMissing");

    public static string RecordLabel(EmbossToolEvidence evidence, bool full = true) // 读法注解的主干（§4）：记录里的标签和"刷新检查当前形态"里的一行十二字同口同式。
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // The label phrase is chosen by kind and state; for example, kind ck in state stale reads
        // rec.ck.stale. Passing full as false, or having an empty reason, leaves only this label.
        var s = Phrase($"rec.{evidence.Kind}.{evidence.State}");
        var why = RecordWhy(evidence);
        var head = full && why.Length > 0 ? Phrase("ev.labelWhy", s, why) : s;
        // The rule note is added even in the short form, but only for ck evidence that is stale or
        // incomplete under a rule other than the current one.
        if (evidence.Kind == "ck" && evidence.State is "stale" or "incomplete" && evidence.CheckRule != EmbossToolCheckRules.Current)
        {
            head += Phrase("ev.ckRuleNote", RuleName(evidence.CheckRule));
        }

        return head;
    }

    /// <summary>
    /// Only pr, fit and us evidence counts. Any recorded kind gives layer record with a headline
    /// listing the recorded kinds, then RealKinds entries not recorded, then stale or incomplete
    /// kinds. For example, pr recorded and fit stale lists pr as held, every other RealKinds entry
    /// as pending, and fit again as stale. With nothing recorded, stale kinds give partial;
    /// otherwise the layer is unverified with no headline.
    /// </summary>
    public static (string Layer, string? Headline) RealLayer(IEnumerable<EmbossToolEvidence> evidences) // 真相二异步按钮文案（§4）：链接层总览，真不真相一只报一行小结，不藏进异步按钮名。
    {
        ArgumentNullException.ThrowIfNull(evidences);
        var kinds = evidences.Where(e => e.Kind is "pr" or "fit" or "us").ToList();
        var rec = kinds.Where(e => e.State == "record").Select(e => e.Kind).ToList();
        var stale = kinds.Where(e => e.State is "stale" or "incomplete").Select(e => e.Kind).ToList();
        string Names(IEnumerable<string> ks) => string.Join("、", ks.Select(k => Phrase($"real.{k}")));
        if (rec.Count > 0)
        {
            var s = Phrase("real.has", Names(rec));
            var more = RealKinds.Where(k => !rec.Contains(k)).ToList();
            if (more.Count > 0)
            {
                s += Phrase("real.pending", Names(more));
            }

            if (stale.Count > 0)
            {
                s += "；" + Phrase("real.staleAlso", Names(stale));
            }

            return ("record", s);
        }

        return stale.Count > 0 ? ("partial", Phrase("real.staleOnly", Names(stale))) : ("unverified", null);
    }

    /// <summary>
    /// Sets state to rec and writes the JSON snapshot and the RecordHash signature from the same
    /// condition list, kind and format, so both always describe one set of conditions. The link
    /// line is cut to its first 1600 characters.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> LinkPatch(string kind, IReadOnlyList<(string Key, string Token)> cond, string lk, int format = 1)
    {
        var p = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [$"{kind}.st"] = new TemplateEnumValue("rec"),
            [$"{kind}.fmt"] = new TemplateTextValue(format.ToString(CultureInfo.InvariantCulture)),
            [$"{kind}.cond"] = new TemplateTextValue(SnapshotJson(cond)),
            [$"{kind}.sig"] = new TemplateTextValue(RecordHash(cond, kind, format)),
        };
        p[$"{kind}.lk"] = new TemplateTextValue(lk.Length > 1600 ? lk[..1600] : lk);
        return p;
    }

    public static Dictionary<string, TemplateParameterValue>? RecordLink(IReadOnlyDictionary<string, TemplateParameterValue> values, EmbossToolRecordFacts facts, string kind, string info = "", IReadOnlyDictionary<string, string>? raw = null, IReadOnlyDictionary<string, string>? official = null, string summary = "") // 记录按钮：一步从条件落手印与撞脸指纹，两不误（§4）。
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // An empty raw dictionary does not block; only a non-empty one does.
        if (!facts.Valid || (raw is { Count: > 0 }))
        {
            return null; // 存疑或有边界被挡：纯展示重算里没有该解绑的东西，手印和指纹都不写。
        }

        var cond = RecordCurrent(values, facts, kind, official: official);
        var primary = IsRoller(values) ? "geo.roller" : "geo.plate";
        // With no primary geometry condition, FirstOrDefault returns the default tuple whose Token
        // is null, so geo becomes empty.
        var geo = cond.FirstOrDefault(c => c.Key == primary).Token ?? "";
        // Tokens of 16 characters or fewer, and any starting with '#', are written whole; a
        // 40-character token keeps its first 16.
        var geoShow = geo.Length <= 16 || geo.StartsWith('#') ? geo : geo[..16]; // 健全性形态诊断与公制乱码哨兵原文照写，长形态键只出明细与手印里的长指纹。
        // Link fields are split by ';', so semicolons in summary become '，' before embedding. The
        // check rule and summary appear only for kind ck, and a non-empty info goes at the end
        // unchanged.
        var lk = $"fmt=1;geo={geoShow};n={cond.Count.ToString(CultureInfo.InvariantCulture)}{(kind == "ck" ? $";ckRule={EmbossToolCheckRules.Current.ToString(CultureInfo.InvariantCulture)}{(summary.Length > 0 ? $";sum={summary.Replace(';', '，')}" : "")}" : "")}{(info.Length > 0 ? ";" + info : "")}";
        return LinkPatch(kind, cond, lk);
    }

    /// <summary>
    /// Builds a record from the current conditions minus the given keys, or minus the legacy
    /// missing keys when none are given. The dropped keys are named in the link line. It does not
    /// consult facts.Valid or raw before writing.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue>? DropRecordKeysFixture(IReadOnlyDictionary<string, TemplateParameterValue> values, EmbossToolRecordFacts facts, string kind, IReadOnlyList<string>? dropKeys = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        var drop = dropKeys ?? EmbossToolTemplateDefinition.LegacyMissingKeys;
        var cond = RecordCurrent(values, facts, kind).Where(c => !drop.Contains(c.Key)).ToList();
        return LinkPatch(kind, cond, $"fmt=1;n={cond.Count.ToString(CultureInfo.InvariantCulture)}{(kind == "ck" ? $";ckRule={EmbossToolCheckRules.Current.ToString(CultureInfo.InvariantCulture)}" : "")};fixture=drop:{string.Join(",", drop)}");
    }

    /// <summary>
    /// Always writes kind ck. Rule defaults to 0 and is stored in place of the current rule number.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue>? OldRuleRecordFixture(IReadOnlyDictionary<string, TemplateParameterValue> values, EmbossToolRecordFacts facts, int rule = 0, string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // 诊断固件：当前形态条件 + 指定的旧检查规则号（§4 按规则独立判新鲜）。
        var cond = RecordCurrent(values, facts, "ck");
        return LinkPatch("ck", cond, $"fmt=1;n={cond.Count.ToString(CultureInfo.InvariantCulture)};ckRule={rule.ToString(CultureInfo.InvariantCulture)}{(summary.Length > 0 ? ";sum=" + summary.Replace(';', '，') : "")};fixture=oldrule");
    }

    public static Dictionary<string, TemplateParameterValue>? RecordRelink(IReadOnlyDictionary<string, TemplateParameterValue> values, EmbossToolRecordFacts facts, string kind, string info = "", IReadOnlyDictionary<string, string>? raw = null, IReadOnlyDictionary<string, string>? official = null, string summary = "") // 重新手印：只在未记录（或印记过期）且现在可落手印时出现（§4）；已记录的时间旅行必须先解绑。
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        var now = RecordState(values, facts, kind, raw, official);
        // Returns null when the current state is record, unverified or na, and also when
        // RecordLink declines.
        if (now.State is "record" or "unverified" or "na")
        {
            return null;
        }

        var patch = RecordLink(values, facts, kind, info, raw, official, summary);
        if (patch is null)
        {
            return null;
        }

        // Read from values before the patch is applied, so it captures the old link line that the
        // new patch replaces. State, old link line and reason are joined by '|', and the text is
        // cut to 8000 characters.
        var line = $"{now.State}|{T(values, $"{kind}.lk")}|{RecordWhy(now)}";
        patch[$"{kind}.prev"] = new TemplateTextValue(line.Length > 8000 ? line[..8000] : line);
        return patch;
    }

    public static Dictionary<string, TemplateParameterValue> RecordUnlink(string kind) => // 解绑：状态回未记录（不记录），手印一并抹掉。
        new(StringComparer.Ordinal) { [$"{kind}.st"] = new TemplateEnumValue("none") };

    /// <summary>
    /// Blanks id.log and res.lost, and for every evidence kind sets the state to none and empties
    /// each hidden-suffix entry. The patch never depends on input values.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> RecordsForCopy() // 副本掩码（§4）：三状态取不记录，已源小工具记得往哪补什么由副本自己判。
    {
        var p = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["id.log"] = new TemplateTextValue(""), ["res.lost"] = new TemplateTextValue("") };
        foreach (var kind in EmbossToolTemplateDefinition.EvidenceKinds)
        {
            p[$"{kind}.st"] = new TemplateEnumValue("none");
            foreach (var s in EmbossToolTemplateDefinition.RecordHiddenSuffixes)
            {
                p[$"{kind}.{s}"] = new TemplateTextValue("");
            }
        }

        return p;
    }

    public static string RecordConditionText(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Counts each record condition for this kind found in the snapshot. It then lists, grouped
        // in first-seen group order, those that are not marked not applied, not under an
        // evidence-kind prefix, and not ending in .use. Conditions missing from the snapshot are
        // neither counted nor listed.
        var now = RecordSnapshot(values, kind);
        if (now is null)
        {
            return Phrase("ev.noSnapshot");
        }

        // Duplicate snapshot keys keep their first token.
        var nowMap = now.GroupBy(p => p.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Token, StringComparer.Ordinal);
        var same = 0;
        var diffParts = new List<(string Group, List<string> Items)>();
        foreach (var c in EmbossToolTemplateDefinition.RecordConditions.Where(c => c.In(kind)))
        {
            if (!nowMap.TryGetValue(c.Key, out var w))
            {
                continue;
            }

            same++;
            if (w == EvidenceNotApplied || EmbossToolTemplateDefinition.EvidenceKinds.Any(k => c.Key.StartsWith(k + ".", StringComparison.Ordinal)) || c.Key.EndsWith(".use", StringComparison.Ordinal))
            {
                continue; // 形态守卫已经说过；真相口/结构读取开关不影响几何。
            }

            // A default tuple has null Items, which marks a group not yet seen. The tuple shares
            // the list reference with diffParts, so later adds through bucket show up there.
            var bucket = diffParts.FirstOrDefault(p => p.Group == c.Group);
            if (bucket.Items == null)
            {
                bucket = (c.Group, []);
                diffParts.Add(bucket);
            }

            bucket.Items.Add(Phrase($"ev.short.{c.Key}") + " " + RecordShow(c.Key, w));
        }

        return Phrase("ev.condText", same, string.Join("；", diffParts.Select(p => Phrase("ev.group", p.Group, string.Join("、", p.Items)))));
    }

    /// <summary>
    /// Five layout keys per text line, in the order h, x, y, rot, sp.
    /// </summary>
    public static IReadOnlyList<string> LineLayoutKeys(int line) =>
        [EmbossToolTemplateDefinition.LineKey(line, "h"), EmbossToolTemplateDefinition.LineKey(line, "x"), EmbossToolTemplateDefinition.LineKey(line, "y"), EmbossToolTemplateDefinition.LineKey(line, "rot"), EmbossToolTemplateDefinition.LineKey(line, "sp")];

    public static IReadOnlyList<string> ShapeKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A non-library outer source uses o.L and o.rot. A library shape uses its definition's
        // keys, or o.W alone when no definition is found, and adds o.rot for every shape except
        // circle.
        if (OuterSource(values) != "lib")
        {
            return ["o.L", "o.rot"];
        }

        var def = EmbossToolTemplateDefinition.ParamShape(OuterLibraryKey(values));
        var shape = def?.Keys ?? ["o.W"]; // 缺档位 side 6 有口：圆（§安全）。
        return OuterLibraryKey(values) is "circle" ? shape : [.. shape, "o.rot"];
    }

    public static IReadOnlyList<string> InnerKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var keys = new List<string>();
        // Art transform keys come first when art is on, then the layout keys of each enabled line
        // in TextLines order.
        if (ArtOn(values))
        {
            keys.AddRange(ArtTransformKeys);
        }

        foreach (var w in EmbossToolTemplateDefinition.TextLines)
        {
            if (LineOn(values, w))
            {
                keys.AddRange(LineLayoutKeys(w));
            }
        }

        return keys;
    }

    public static IReadOnlyList<string> RepKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Array keys win when both array and cycle are on; with neither on, the list is empty.
        if (ArOn(values))
        {
            return ArrayKeys;
        }

        return CyOn(values) ? CycleKeys : [];
    }

    public static IReadOnlyList<string> BodyKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A roller uses RollerKeys alone; otherwise the outer shape keys are followed by the plate
        // body keys.
        return IsRoller(values) ? RollerKeys : [.. ShapeKeys(values), .. PlateBodyKeys];
    }

    public static IReadOnlyList<string> HwKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Hardware keys apply only to a roller whose RefDims check for hw is true.
        return IsRoller(values) && RefDims(values, "hw") ? HardwareKeys : [];
    }
}
