/*
 * Compares a bookmark's stored record snapshot with the conditions recomputed now from template
 * values and facts, and classifies the result as unverified, stale, incomplete, oldrule or record.
 * RecordLink and the two fixtures build, through LinkPatch, the kind-prefixed parameters (status,
 * format, snapshot, signature, link string) that RecordState later reads back, so the key names in
 * both places must stay in step. RecordShow, RecordWhy and RecordLabel turn the evidence into
 * display text, and RealLayer merges the pr, fit and us kinds into one combined state.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates;

/// <summary>书签模板参数解析；绑定时机与失败语义见《架构设计文档》。</summary>
public static partial class BookmarkParameterResolver
{
    /// <summary>
    /// Only the enum value "rec" under kind+".st" leads to a comparison; any other status returns
    /// unverified with empty lists, even if a snapshot exists. After that the outcome is chosen in
    /// a fixed order: any changed condition gives stale, then an integrity problem or a missing
    /// condition gives incomplete, then for ck a rule other than the current one gives oldrule, and
    /// only otherwise record.
    /// </summary>
    public static BookmarkEvidence RecordState(
        IReadOnlyDictionary<string, TemplateParameterValue> values, BookmarkRecordFacts facts,
        string kind, IReadOnlyDictionary<string, string>? raw = null, string? official = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);

        // The link string is read before the status check, so even the unverified result carries
        // it.
        var lk = T(values, kind + ".lk");
        if (!values.TryGetValue(kind + ".st", out var status) || status is not TemplateEnumValue { Value: "rec" })
        {
            return new BookmarkEvidence(kind, "unverified", [], [], "", lk, null);
        }
        // Only the ck kind carries a check rule; every other kind passes a null rule into the
        // evidence.
        var rule = kind == "ck" ? CheckRuleOf(values) : null;

        var current = RecordCurrent(values, facts, kind, raw, official);
        var stored = RecordSnapshot(values, kind);
        var format = T(values, kind + ".fmt");

        var changes = new List<BookmarkEvidenceChange>();
        var missing = new List<(string Key, string Name, string Group)>();
        var applicable = BookmarkTemplateDefinition.RecordConditions.Where(c => c.In(kind)).ToArray();
        var broken = "";
        // With no readable snapshot there is nothing to compare, so each applicable condition that
        // currently applies counts as missing. First throws if RecordCurrent yields no entry for
        // an applicable key, so it must cover every condition of the kind.
        if (stored is null)
        {
            broken = Phrase("ev.unreadable");
            foreach (var condition in applicable)
            {
                if (current.First(x => x.Key == condition.Key).Value != EvidenceNotApplied)
                {
                    missing.Add((condition.Key, condition.Name, condition.Group));
                }
            }
        }
        else
        {
            // The hash is checked only when the format is "1", and always recomputed as version 1;
            // an empty format shows as a dash. A snapshot flagged here is still diffed below, so
            // it can still end up stale rather than incomplete.
            if (format != "1") { broken = Phrase("ev.format", format.Length == 0 ? "—" : format); }
            else if (RecordHash(stored, kind, 1) != T(values, kind + ".sig")) { broken = Phrase("ev.hashMismatch"); }
            // If the snapshot holds duplicate keys, the first value wins.
            var oldValue = stored.GroupBy(p => p.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.Ordinal);
            foreach (var condition in applicable)
            {
                var next = current.First(x => x.Key == condition.Key).Value;
                // A condition absent from the snapshot is missing unless its current value is
                // EvidenceNotApplied.
                if (!oldValue.TryGetValue(condition.Key, out var from))
                {
                    if (next != EvidenceNotApplied) { missing.Add((condition.Key, condition.Name, condition.Group)); }
                    continue;
                }
                if (from == next) { continue; }
                // A per-sub-parameter diff is built only for x. keys, and only when both sides
                // hold real values rather than the not-applied marker.
                var sub = condition.Key.StartsWith("x.", StringComparison.Ordinal)
                    && from != EvidenceNotApplied && next != EvidenceNotApplied
                    ? SubDiff(condition.Key, from, next) : null;
                changes.Add(new BookmarkEvidenceChange(condition.Key, condition.Name, condition.Group, from, next, sub));
            }
        }

        // Stale evidence still carries the missing list and the broken text, but RecordWhy leaves
        // the broken text out whenever there are changes.
        if (changes.Count > 0)
        {
            return new BookmarkEvidence(kind, "stale", changes, missing, broken, lk, rule);
        }
        if (broken.Length > 0 || missing.Count > 0)
        {
            return new BookmarkEvidence(kind, "incomplete", changes, missing, broken, lk, rule);
        }
        // 判定标记只认规则版本一致的记录（架构设计 F-28）：旧规则记录显示「请重新生成」。
        if (kind == "ck" && rule != BookmarkCheckRules.Current)
        {
            return new BookmarkEvidence(kind, "oldrule", [], [], "", lk, rule);
        }
        return new BookmarkEvidence(kind, "record", [], [], "", lk, rule);
    }

    /// <summary>
    /// The unknown marker and raw-prefixed values are handled before the per-sub dispatch. A
    /// guarded arm whose value is not in its known set falls through to the later arms: a sub name
    /// ending in "rot" gets the degree phrase, then anything that parses as an invariant-culture
    /// double is passed through R with 4, and the rest is returned as is.
    /// </summary>
    private static string SubValue(string sub, string v)
    {
        if (v == EvidenceUnknown) { return Phrase("ev.unk"); }
        if (v.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal)) { return Phrase("ev.raw", v[EvidenceRawPrefix.Length..]); }
        return sub switch
        {
            "text"       => v,
            "font"       => Phrase(v == "serif" ? "font.serif" : "font.sans"),
            "items"      => v.Length > 8 ? v[..8] : v,
            "style" when BookmarkTemplateDefinition.Styles.Contains(v) => BookmarkTemplateDefinition.StyleName(v),
            "end" when BookmarkTemplateDefinition.Ends.Contains(v) => Phrase("end." + v),
            "head" when BookmarkTemplateDefinition.Heads.Contains(v) => Phrase("plaque." + v),
            "hole"       => Phrase(v == "true" ? "ev.on" : "ev.off"),
            "pol" when v is "pos" or "neg" => Phrase("pol." + v),
            "lay" when Phrases.ContainsKey("layout." + v) => Phrase("layout." + v),
            "dir" when BookmarkTemplateDefinition.Directions.Contains(v) => Phrase("dir." + v),
            "am" when v is "auto" or "manual" => Phrase("am." + v),
            "pose"       => BookmarkTemplateDefinition.Poses.Contains(v) ? BookmarkTemplateDefinition.PoseName(v) : v,
            _ when sub.EndsWith("rot", StringComparison.Ordinal) => Phrase("ev.deg", v),
            _ when double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) => R(number, 4),
            _ => v,
        };
    }

    /// <summary>
    /// The phrase key drops the key's prefix up to the first dot, e.g. key "x.plaque" with sub
    /// "hole" looks up "evsub.plaque.hole". If the key has no dot, IndexOf gives -1, so the whole
    /// key is used. Without a matching phrase the bare sub name is shown.
    /// </summary>
    private static string SubLabel(string key, string sub)
    {
        var name = "evsub." + key[(key.IndexOf('.', StringComparison.Ordinal) + 1)..] + "." + sub;
        return Phrases.ContainsKey(name) ? Phrase(name) : sub;
    }


    /// <summary>
    /// Returns null when either token fails to parse or has a row that is not a pair; a null token
    /// is parsed as an empty string. Ids keep first-appearance order, from-side first. Example:
    /// from {a=1,b=2} and to {a=1,b=3,c=4} yield entries for b and c, with c shown as not
    /// applicable on the from side. No differences gives an empty string.
    /// </summary>
    public static string? SubDiff(string key, string? from, string? to)
    {
        ArgumentNullException.ThrowIfNull(key);
        var a = ParseRows(from ?? "");
        var b = ParseRows(to ?? "");
        if (a is null || b is null || a.Any(r => r.Length != 2) || b.Any(r => r.Length != 2)) { return null; }
        var mapA = a.GroupBy(r => r[0], StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First()[1], StringComparer.Ordinal);
        var mapB = b.GroupBy(r => r[0], StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First()[1], StringComparer.Ordinal);
        var ids = a.Select(r => r[0]).Concat(b.Select(r => r[0])).Distinct(StringComparer.Ordinal);
        return string.Join("、", ids
            .Where(s => mapA.GetValueOrDefault(s) != mapB.GetValueOrDefault(s))
            .Select(s => Phrase("evsub.diff", SubLabel(key, s), mapA.TryGetValue(s, out var va) ? SubValue(s, va) : Phrase("ev.na"),
                                        mapB.TryGetValue(s, out var vb) ? SubValue(s, vb) : Phrase("ev.na"))));
    }

    /// <summary>记录值的共享语言译文（域 11.12）：ui 展示、审计导出与摘要共用。子指纹按子参数逐项译。</summary>
    public static string RecordShow(string key, string? token)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Null means the value was never saved. The not-applied and unknown markers are tested
        // before the raw prefix, and unknown reads as "no geometry" for geo. and x. keys.
        if (token is null) { return Phrase("ev.notSaved"); }
        if (token == EvidenceNotApplied) { return Phrase("ev.na"); }
        if (token == EvidenceUnknown)
        {
            return key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal)
                ? Phrase("ev.noGeo") : Phrase("ev.unk");
        }
        if (token.StartsWith(EvidenceRawPrefix, StringComparison.Ordinal))
        {
            return Phrase("ev.raw", token[EvidenceRawPrefix.Length..]);
        }
        if (key.StartsWith("x.", StringComparison.Ordinal))
        {
            // An x. token that parses into pairs is listed item by item, skipping empty values;
            // otherwise it falls through to the eight-character digest below, as every geo. token
            // does.
            var rows = ParseRows(token);
            if (rows is not null && rows.All(r => r.Length == 2))
            {
                return string.Join(Phrase("st.itemSep"),
                    rows.Where(r => r[1].Length > 0).Select(r => Phrase("evsub.item", SubLabel(key, r[0]), SubValue(r[0], r[1]))));
            }
        }
        if (key.StartsWith("geo.", StringComparison.Ordinal) || key.StartsWith("x.", StringComparison.Ordinal))
        {
            return Phrase("ev.digest", Short8(token));
        }
        // The boolean words apply only to keys that are neither geo. nor x.
        if (token == "true") { return Phrase("ev.yes"); }
        if (token == "false") { return Phrase("ev.no"); }
        return key switch
        {
            "pg.src" when Phrases.ContainsKey("refsrc." + token) => Phrase("refsrc." + token),
            // 「other」带自由文字：审计/摘要里保持「其他（自由文字）」。
            "pr.mat" => token == "other" ? Phrase("evmat.other") : token,
            _ => token,
        };
    }

    /// <summary>为什么需要重填：列点最关键差异（架构设计 11.12）。</summary>
    public static string RecordWhy(BookmarkEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // An old-rule record is explained only by the two rule versions, and its change lists are
        // ignored.
        if (evidence.State == "oldrule")
        {
            return Phrase("ev.oldRule", RuleName(evidence.CheckRule), RuleName(BookmarkCheckRules.Current));
        }

        // Changes are grouped by their group name in order of first appearance, each group listing
        // its change sentences.
        var groups = evidence.Changes
            .GroupBy(c => c.Group)
            .Select(g => Phrase("ev.group", g.Key, string.Join("、", g.Select(EvidenceSentence))))
            .ToList();

        var parts = new List<string>();
        if (groups.Count > 0)
        {
            var text = Phrase("ev.changes", string.Join("；", groups));
            if (evidence.Missing.Count > 0)
            {
                text += "；" + Phrase("ev.missingAlso", string.Join("、", evidence.Missing.Select(x => x.Role)));
            }
            parts.Add(text);
        }
        else
        {
            // Without changes, the integrity problem comes before the missing roles. Evidence with
            // no changes, problem or missing items gives an empty string.
            if (evidence.Broken.Length > 0) { parts.Add(evidence.Broken); }
            if (evidence.Missing.Count > 0) { parts.Add(Phrase("ev.missing", string.Join("、", evidence.Missing.Select(x => x.Role)))); }
        }
        return string.Join("；", parts);
    }

    /// <summary>
    /// Tokens of eight characters or fewer are shown whole.
    /// </summary>
    private static string Short8(string token) => token.Length <= 8 ? token : token[..8];

    /// <summary>规则版本的展示名。未知规则（无标记记录）不得填 0——
    /// 那会在审计里把「老记录缺规则版本」伪装成「按 0 号规则重算」。</summary>
    private static string RuleName(int? rule) => rule is { } r ? Phrase("ev.ruleName", r) : Phrase("ev.ckRuleMissing");

    /// <summary>面板书签的整行状态（域 11.4）；判定书签的规则提示左右一致（架构设计 F-29）。</summary>
    public static string RecordLabel(BookmarkEvidence evidence, bool full = true)
    {
        // The state phrase key is built from kind and state, e.g. "rec.ck.stale"; the reason is
        // appended only when full is set and RecordWhy returned text.
        ArgumentNullException.ThrowIfNull(evidence);
        var name = Phrase("rec." + evidence.Kind + "." + evidence.State);
        var why = RecordWhy(evidence);
        var label = full && why.Length > 0 ? Phrase("ev.labelWhy", name, why) : name;
        // 只在判定书签的既有状态后追加规则版本（架构设计）：unverified/record
        // 本来就不带依据，oldrule 一词已含两个版本号。
        if (evidence.Kind == "ck" && evidence.State is "stale" or "incomplete"
            && evidence.CheckRule != BookmarkCheckRules.Current)
        {
            // A null rule also differs from the current one, so it appears here as the
            // missing-rule phrase.
            label += Phrase("ev.ckRuleNote", RuleName(evidence.CheckRule));
        }
        return label;
    }

    /// <summary>三类现实书签的合并（架构设计 11.4）。</summary>
    public static (string State, string? Detail) RealLayer(IEnumerable<BookmarkEvidence> evidences)
    {
        // Any record among the three real kinds makes the whole layer record; kinds without a
        // record, stale ones included, are listed as pending. Otherwise stale or incomplete kinds
        // give partial, and nothing gives unverified with no detail. Names follow RealKinds order,
        // and other kinds are ignored.
        ArgumentNullException.ThrowIfNull(evidences);
        var real = evidences.Where(e => e.Kind is "pr" or "fit" or "us").ToList();
        var rec = RealKinds.Where(k => real.Any(e => e.Kind == k && e.State == "record")).ToList();
        var stale = RealKinds.Where(k => real.Any(e => e.Kind == k && e.State is "stale" or "incomplete")).ToList();
        string Names(IEnumerable<string> kinds) => string.Join("、", kinds.Select(k => Phrase("real." + k)));
        if (rec.Count > 0)
        {
            var detail = Phrase("real.has", Names(rec));
            var pending = RealKinds.Where(k => !rec.Contains(k)).ToList();
            if (pending.Count > 0) { detail += Phrase("real.pending", Names(pending)); }
            return ("record", detail);
        }
        return stale.Count > 0
            ? ("partial", Phrase("real.staleOnly", Names(stale)))
            : ("unverified", null);
    }

    /// <summary>
    /// The signature is computed over the same condition list, kind and format that go into the
    /// snapshot, which lets RecordState's recomputed hash match when the format is 1. The link
    /// string is cut to 1600 characters. The caller merges the returned dictionary.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> LinkPatch(
        string kind, IReadOnlyList<(string Key, string Value)> cond, string lk, int format = 1)
    {
        IReadOnlyList<(string Key, string Value)> c = cond;
        var patch = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            [kind + ".st"]   = new TemplateEnumValue("rec"),
            [kind + ".fmt"]  = new TemplateTextValue(format.ToString(CultureInfo.InvariantCulture)),
            [kind + ".cond"] = new TemplateTextValue(SnapshotJson(c)),
            [kind + ".sig"]  = new TemplateTextValue(RecordHash(c, kind, format)),
        };
        // lk 整条截到 1600
        patch[kind + ".lk"] = new TemplateTextValue(lk.Length > 1600 ? lk[..1600] : lk);
        return patch;
    }

    /// <summary>现状对应的记录参数组（随目录绑定同期注入，域 11.12）。</summary>
    public static Dictionary<string, TemplateParameterValue>? RecordLink(
        IReadOnlyDictionary<string, TemplateParameterValue> values, BookmarkRecordFacts facts,
        string kind, string info = "", IReadOnlyDictionary<string, string>? raw = null, string? official = null, string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // #raw 现状无法建立依据（现状必须看得懂、才能做依据）
        if (!facts.Valid || (raw is { Count: > 0 })) { return null; }
        var cond = RecordCurrent(values, facts, kind, official: official);
        var geo = cond.FirstOrDefault(c => c.Key == "geo.body").Value ?? "";
        // The geometry digest is the first 16 characters of geo.body, unless the value is 16
        // characters or fewer or starts with '#', in which case it is kept whole.
        var digest = geo.Length > 16 && !geo.StartsWith('#') ? geo[..16] : geo;
        // 判定依据带规则版本（架构设计 F-28 负向）
        var lk = $"fmt=1;geo={digest};n={cond.Count}"
            + (kind == "ck" ? $";ckRule={BookmarkCheckRules.Current}" + (summary.Length > 0 ? $";sum={summary.Replace(';', '，')}" : "") : "")
            + (info.Length > 0 ? $";{info}" : "")
            ;
        // Semicolons in the summary become full-width commas so they cannot split the
        // semicolon-separated link fields; n is the condition count, e.g. 12 conditions give n=12.
        return LinkPatch(kind, cond, lk);
    }

    /// <summary>验收夹具（架构设计 11.12 列负向）：少录入一条适用于该书签的条件，状态须为「依据不完整」。</summary>
    public static Dictionary<string, TemplateParameterValue>? DropRecordKeysFixture(
        IReadOnlyDictionary<string, TemplateParameterValue> values, BookmarkRecordFacts facts,
        string kind, IReadOnlyList<string>? dropKeys = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // The snapshot and its signature both cover the reduced list, so the hash still matches
        // and RecordState reports the dropped keys as missing, giving incomplete, unless a dropped
        // key is currently not applied.
        var drop = dropKeys ?? BookmarkTemplateDefinition.LegacyMissingKeys;
        var cond = RecordCurrent(values, facts, kind).Where(c => !drop.Contains(c.Key)).ToList();
        return LinkPatch(kind, cond, "fmt=1;n=" + cond.Count
            + (kind == "ck" ? $";ckRule={BookmarkCheckRules.Current}" : "") + ";fixture=drop:" + string.Join(",", drop));
    }

    /// <summary>验收夹具（架构设计 F-29 负向）：绑定一个旧规则版本下的判定记录——
    /// 现状本身合法，但判定记录的规则版本不符，须显示「请重新生成」。</summary>
    public static Dictionary<string, TemplateParameterValue>? OldRuleRecordFixture(
        IReadOnlyDictionary<string, TemplateParameterValue> values, BookmarkRecordFacts facts, int rule = 0, string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // All current conditions are stored, so nothing changes or goes missing. The given rule
        // number, 0 by default, and the fixture=oldrule marker go into the link string, and unlike
        // RecordLink no validity check is made on the facts.
        var cond = RecordCurrent(values, facts, "ck");
        return LinkPatch("ck", cond, "fmt=1;n=" + cond.Count
            + ";ckRule=" + rule + (summary.Length > 0 ? ";sum=" + summary.Replace(';', '，') : "") + ";fixture=oldrule");
    }
}
