/*
 * Builds record-link patches for evidence records and works out which stencil parameter keys are
 * active, then checks, places and serializes parameter sets. RecordLink, RecordRelink and the two
 * fixtures collect entries through RecordCurrent and pass them to LinkPatch with a
 * semicolon-separated info string; RecordRelink adds a ".prev" entry holding the earlier state.
 * The key lists build on each other: ShapeKeys, InnerKeys, BodyKeys and RefKeys feed ActiveKeys,
 * which FieldErrors uses by default, while DormantErrors checks AllKeys minus ActiveKeys.
 * Canonical and InputKey write ordinal-sorted strings with a unit separator, so parameter sets can
 * be compared or used as lookup keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TorviNia.Core.Templates;

public static partial class StencilParameterResolver
{
    /// <summary>
    /// 生成记录链接：事实无效或存在待定原始文本时返回 null。
    /// geo 摘要取 geo.body 的前 16 个字符（以 '#' 开头的保留全文）；ck 记录另附当前 ckRule 与摘要。
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> RecordLink(
        IReadOnlyDictionary<string, TemplateParameterValue> values, StencilRecordFacts facts, string kind, string info = "",
        IReadOnlyDictionary<string, string> raw = null, string official = null, string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // A null or empty raw dictionary does not block linking; only pending raw text with at
        // least one entry does.
        if (!facts.Valid || raw is { Count: > 0 }) { return null; }
        var cur = RecordCurrent(values, facts, kind, null, official);
        // A null geo.body token is treated as empty text, which gives an empty geo digest.
        var geo = cur.FirstOrDefault(static c => c.Key == "geo.body").Token ?? "";
        // For a 40-character body the digest is its first 16 characters. A body starting with '#'
        // is kept whole at any length, and a body of 16 characters or fewer is kept unchanged.
        var d = geo.Length > 16 && !geo.StartsWith('#') ? geo[..16] : geo;
        // Example for kind "ck" with 3 entries, current rule 2 and summary "a;b":
        // "fmt=1;geo=<digest>;n=3;ckRule=2;sum=a，b". Semicolons in the summary become full-width
        // commas so they cannot open a new field, and a non-empty info is appended after one more
        // ';'.
        var info2 = "fmt=" + 1.ToString(CultureInfo.InvariantCulture) + ";geo=" + d + ";n=" + cur.Count.ToString(CultureInfo.InvariantCulture)
            + (kind == "ck" ? ";ckRule=" + StencilCheckRules.Current.ToString(CultureInfo.InvariantCulture) + (summary.Length > 0 ? ";sum=" + summary.Replace(';', '，') : "") : "")
            + (info.Length > 0 ? ";" + info : "");
        return LinkPatch(kind, cur, info2, 1);
    }

    /// <summary>夹具：去掉指定键（默认旧版缺失键）后生成链接。</summary>
    public static Dictionary<string, TemplateParameterValue> DropRecordKeysFixture(
        IReadOnlyDictionary<string, TemplateParameterValue> values, StencilRecordFacts facts, string kind, IReadOnlyList<string> dropKeys = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // With no list given, the keys that the legacy format lacks are dropped.
        var drop = dropKeys ?? StencilTemplateDefinition.LegacyMissingKeys;
        // Unlike RecordLink, this does not check facts.Valid or raw text, so it always builds a
        // link from the remaining entries.
        var cur = RecordCurrent(values, facts, kind).Where(c => !drop.Contains(c.Key)).ToList();
        // The info has no geo field and ends with "fixture=drop:" followed by the dropped keys
        // joined with commas.
        return LinkPatch(kind, cur, "fmt=1;n=" + cur.Count.ToString(CultureInfo.InvariantCulture)
            + (kind == "ck" ? ";ckRule=" + StencilCheckRules.Current.ToString(CultureInfo.InvariantCulture) : "")
            + ";fixture=drop:" + string.Join(",", drop), 1);
    }

    /// <summary>夹具：以指定的旧 ckRule（默认 0）生成 ck 链接。</summary>
    public static Dictionary<string, TemplateParameterValue> OldRuleRecordFixture(
        IReadOnlyDictionary<string, TemplateParameterValue> values, StencilRecordFacts facts, int rule = 0, string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        var cur = RecordCurrent(values, facts, "ck");
        // The given rule is written in place of StencilCheckRules.Current, so the link is stamped
        // with an older rule number.
        return LinkPatch("ck", cur, "fmt=" + 1.ToString(CultureInfo.InvariantCulture) + ";n=" + cur.Count.ToString(CultureInfo.InvariantCulture)
            + ";ckRule=" + rule.ToString(CultureInfo.InvariantCulture) + (summary.Length > 0 ? ";sum=" + summary.Replace(';', '，') : "") + ";fixture=oldrule",
            1);
    }

    /// <summary>
    /// 状态为 record / unverified / na 时不重新链接（返回 null）；
    /// 否则重新链接，并把旧状态、旧链接与原因写入 .prev（最多 8000 字符）。
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> RecordRelink(
        IReadOnlyDictionary<string, TemplateParameterValue> values, StencilRecordFacts facts, string kind, string info = "",
        IReadOnlyDictionary<string, string> raw = null, string official = null, string summary = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(facts);
        // The state is taken from raw and official as well, so pending edits can change which
        // branch is taken.
        var cur = RecordState(values, facts, kind, raw, official);
        if (cur.State is "record" or "unverified" or "na") { return null; }
        // RecordLink can still return null, for invalid facts or pending raw text. In that case no
        // .prev entry is written.
        var res = RecordLink(values, facts, kind, info, raw, official, summary);
        if (res == null) { return null; }
        // The format is "state|old link|reason", and the old link is read from the existing
        // "<kind>.lk" value before the new patch replaces it.
        var prev = cur.State + "|" + T(values, kind + ".lk") + "|" + RecordWhy(cur);
        // Truncating after joining means a long old link or reason can cut off the end of the
        // text.
        res[kind + ".prev"] = new TemplateTextValue(prev.Length > 8000 ? prev[..8000] : prev);
        return res;
    }

    /// <summary>
    /// Only the status key is set to none here; the record's other hidden fields are not part of
    /// this patch.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> RecordUnlink(string kind)
        => new(StringComparer.Ordinal) { [kind + ".st"] = new TemplateEnumValue("none") };

    /// <summary>复制时重置的记录键：id.log 与 res.lost 清空，各记录状态置 none 并清空其隐藏字段。</summary>
    public static Dictionary<string, TemplateParameterValue> RecordsForCopy()
    {
        var res = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["id.log"] = new TemplateTextValue(""), ["res.lost"] = new TemplateTextValue("") };
        foreach (var k in StencilTemplateDefinition.EvidenceKinds)
        {
            res[k + ".st"] = new TemplateEnumValue("none");
            // Every hidden suffix of every evidence kind is cleared, giving one empty
            // "<kind>.<suffix>" entry per pair next to that kind's ".st".
            foreach (var h in StencilTemplateDefinition.RecordHiddenSuffixes) { res[k + "." + h] = new TemplateTextValue(""); }
        }
        return res;
    }

    /// <summary>记录条件文本：统计快照覆盖的条件数，并按组列出各条件的简称与取值。</summary>
    public static string RecordConditionText(IReadOnlyDictionary<string, TemplateParameterValue> values, string kind)
    {
        ArgumentNullException.ThrowIfNull(values);
        var snap = RecordSnapshot(values, kind);
        // With no snapshot, a fixed phrase is returned and no conditions are counted.
        if (snap == null) { return Phrase("ev.noSnapshot"); }
        // If the snapshot repeats a key, the last value wins.
        var byKey = snap.GroupBy(static c => c.Key, StringComparer.Ordinal).ToDictionary(static g => g.Key, static g => g.Last().Value, StringComparer.Ordinal);
        var covered = 0;
        var parts = new List<(string Group, List<string> Items)>();
        // The output follows the order of RecordConditions for this kind, not the order of the
        // snapshot.
        foreach (var rec in StencilTemplateDefinition.RecordConditions.Where(c => c.In(kind)))
        {
            if (!byKey.TryGetValue(rec.Key, out var v)) { continue; }
            // The count includes every condition present in the snapshot, even those skipped
            // below: not-applied values, status and .prev keys, and ".use" switches.
            covered++;
            if (v == EvidenceNotApplied || StencilTemplateDefinition.EvidenceKinds.Any(k => rec.Key == k + ".st" || rec.Key == k + ".prev")) { continue; }
            if (rec.Key.EndsWith(".use", StringComparison.Ordinal)) { continue; }
            // The slot is a value tuple, so a missing group comes back as default with a null
            // Items list.
            var slot = parts.FirstOrDefault(p => p.Group == rec.Group);
            // The new tuple is stored in parts and shares its list, so items added through slot
            // show up in the stored group.
            if (slot.Items == null) { slot = (rec.Group, new List<string>()); parts.Add(slot); }
            slot.Items.Add(Phrase("ev.short." + rec.Key) + " " + RecordShow(rec.Key, v));
        }
        // Groups are joined with "；" and the items within a group with "、".
        return Phrase("ev.condText", covered, string.Join("；", parts.Select(p => p.Group + " " + string.Join("、", p.Items))));
    }

    /// <summary>第 line 行文字的五个布局键（h、x、y、rot、sp）。</summary>
    public static IReadOnlyList<string> LineLayoutKeys(int line)
        => [StencilTemplateDefinition.LineKey(line, "h"), StencilTemplateDefinition.LineKey(line, "x"),
            StencilTemplateDefinition.LineKey(line, "y"), StencilTemplateDefinition.LineKey(line, "rot"),
            StencilTemplateDefinition.LineKey(line, "sp")];

    /// <summary>
    /// 外形尺寸键：非库外形为 o.L 与 o.rot；库外形取参数形状的键（缺省 o.W），圆形以外再加 o.rot。
    /// </summary>
    public static IReadOnlyList<string> ShapeKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // A non-library outer shape always uses its length and rotation keys.
        if (OuterSource(values) != "lib") { return new[] { "o.L", "o.rot" }; }
        var key = OuterLibraryKey(values);
        // When the library key has no known parameter shape, the width key alone is used.
        var own = StencilTemplateDefinition.ParamShape(key)?.Keys ?? new[] { "o.W" };
        // Circles get no rotation key. Any other library shape has "o.rot" appended after its own
        // keys.
        return key == "circle" ? own : [.. own, "o.rot"];
    }

    /// <summary>内部键：图案开启时的变换键，加上各开启文字行的布局键。</summary>
    public static IReadOnlyList<string> InnerKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var keys = new List<string>();
        // Art transform keys are added only while the art is on.
        if (ArtOn(values)) { keys.AddRange(ArtTransformKeys); }
        foreach (var l in StencilTemplateDefinition.TextLines)
        {
            // Layout keys are added for each text line that is on, in TextLines order.
            if (LineOn(values, l)) { keys.AddRange(LineLayoutKeys(l)); }
        }
        return keys;
    }

    public static IReadOnlyList<string> BridgeKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var keys = new List<string>();
        // A null bridge list counts as no bridges. Keys go bridge by bridge, with every bridge
        // field for each one.
        foreach (var b in Bridges(values) ?? [])
        {
            foreach (var f in StencilTemplateDefinition.BridgeFields)
            {
                keys.Add(StencilTemplateDefinition.BridgeKey(b.Id, f));
            }
        }
        return keys;
    }

    public static IReadOnlyList<string> HoleKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Hole keys count as active only while holes are on. AllHoleKeys ignores that switch, so
        // AllKeys still covers hole data for DormantErrors.
        return HoleOn(values) ? AllHoleKeys(values) : [];
    }

    private static IReadOnlyList<string> AllHoleKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var keys = new List<string>();
        foreach (var h in Holes(values) ?? [])
        {
            foreach (var f in StencilTemplateDefinition.HoleFields)
            {
                keys.Add(StencilTemplateDefinition.HoleKey(h.Id, f));
            }
        }
        return keys;
    }

    public static IReadOnlyList<string> BodyKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var keys = new List<string>();
        // The order is plate keys, then bridge keys, then hole keys.
        keys.AddRange([.. PlateKeys, .. BridgeKeys(values), .. HoleKeys(values)]);
        return keys;
    }

    public static IReadOnlyList<string> PenKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // With no pen reference dimensions, no pen keys are active.
        if (!RefDims(values, "pn")) { return []; }
        var keys = new List<string>(PenBaseKeys);
        var sh = PenShoulder(values);
        // A "known" shoulder adds both "pn.us" and "pn.dsh". An "unk" shoulder adds only "pn.us",
        // and any other value adds neither.
        if (sh is "known" or "unk") { keys.Add("pn.us"); }
        if (sh == "known") { keys.Add("pn.dsh"); }
        return keys;
    }

    /// <summary>当前激活键：外形、检查、内部、本体、参照与常驻键，按序去重。</summary>
    public static IReadOnlyList<string> ActiveKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        List<string> keys = new();
        // The thickness key "k.t" always sits between the shape keys and the check keys.
        keys.AddRange([.. ShapeKeys(values), "k.t", .. ChecksKeys, .. InnerKeys(values), .. BodyKeys(values), .. RefKeys(values), .. AlwaysKeys]);
        // A key that appears in more than one group is kept once.
        return keys.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>全部数值键，加上所有桥接键与孔位键，去重。</summary>
    public static IReadOnlyList<string> AllKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Bridge and hole keys are added here even when holes are off, so inactive data still gets
        // range checks.
        return StencilTemplateDefinition.NumberKeys.Concat(BridgeKeys(values)).Concat(AllHoleKeys(values)).Distinct(StringComparer.Ordinal).ToList();
    }

    public static IReadOnlyList<string> RefKeys(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var keys = new List<string>(PenKeys(values));
        if (RefDims(values, "pp")) { keys.AddRange(PaperKeys); }
        // Path point keys are used only when the path reference is on and its kind is not "item".
        if (RefOn(values, "pa") && PathKind(values) != "item") { keys.AddRange(PathPointKeys); }
        if (RefDims(values, "ob")) { keys.AddRange(ObstacleKeys); }
        return keys;
    }

    /// <summary>
    /// 校验数值字段：raw 中的文本优先于已存值；可选字段留空时跳过；
    /// 非有限值报必填或格式错误，超出范围报范围错误。
    /// </summary>
    public static List<(string Key, string Message)> FieldErrors(IReadOnlyDictionary<string, TemplateParameterValue> values, IEnumerable<string> keys = null,
        IReadOnlyDictionary<string, string> raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var errors = new List<(string, string)>();
        var elements = new ElementCache(values);
        // With no keys given, only the active keys are checked.
        foreach (var key in keys ?? ActiveKeys(values))
        {
            var f = StencilTemplateDefinition.Field(key);
            // Unknown keys and non-numeric fields are skipped.
            if (f == null || !StencilTemplateDefinition.IsNumber(key)) { continue; }
            // Raw edit text for a key takes precedence over the stored value.
            var text = raw != null && raw.TryGetValue(key, out var r) ? r : null;
            // An optional key is skipped when its raw text is blank or, with no raw text, when it
            // has no stored value.
            if (StencilTemplateDefinition.IsOptional(key)
                && (text != null ? IsBlank(text) : !Filled(values, key)))
            {
                continue;
            }
            var x = text == null ? elements.Number(key) : ParseNumber(text);
            if (!double.IsFinite(x))
            {
                // Blank text is reported as required. Any other text that does not parse is
                // reported as a format error quoting that text.
                errors.Add((key, IsBlank(text) ? Phrase("field.required") : Phrase("field.format", text)));
            }
            else if (x < f.Min - Eps || x > f.Max + Eps)
            {
                // Both limits are widened by Eps, so with a minimum of 0 a value slightly below 0,
                // but within Eps, still passes. The unit is added with a leading space only when
                // it is not empty.
                errors.Add((key, Phrase("field.range", CookieCutterJson.FormatNumber(f.Min), CookieCutterJson.FormatNumber(f.Max), f.Unit.Length > 0 ? " " + f.Unit : "")));
            }
        }
        return errors;
    }

    /// <summary>raw 中有该键的文本时按文本解析，否则取已存数值。</summary>
    public static double Value(IReadOnlyDictionary<string, TemplateParameterValue> values, string key, IReadOnlyDictionary<string, string> raw)
        => raw != null && raw.TryGetValue(key, out var text) ? ParseNumber(text) : N(values, key);

    /// <summary>不可见字段的已有数据必须仍然满足自身范围，不能因为界面隐藏就导出 NaN、负半径或非法形状。</summary>
    public static List<(string Key, string Message)> DormantErrors(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string> raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The active keys are put in a set so each key from AllKeys can be checked against them.
        var active = ActiveKeys(values).ToHashSet(StringComparer.Ordinal);
        // Only inactive keys are checked, using the same raw-text precedence as for visible
        // fields.
        return FieldErrors(values, AllKeys(values).Where(k => !active.Contains(k)), raw);
    }

    public static (string Place, string Section) PlaceOf(string key)
    {
        // An explicit field placement takes precedence over all prefix and name rules below.
        if (StencilTemplateDefinition.FieldPlace(key) is { } p) { return p; }
        // A null key is treated as empty and reduced to its base key before matching.
        key = StencilTemplateDefinition.BaseOf(key ?? "");
        // Any key starting with an evidence kind followed by '.' belongs to that kind's section on
        // the mold page.
        foreach (var k in StencilTemplateDefinition.EvidenceKinds) { if (key.StartsWith(k + ".", StringComparison.Ordinal)) { return ("mold", k); } }
        // 文字行键按行归入 text1 / text2。
        if (key.StartsWith("t1.", StringComparison.Ordinal)) { return ("shape", "text1"); }
        if (key.StartsWith("t2.", StringComparison.Ordinal)) { return ("shape", "text2"); }
        // Keys that match nothing else fall into the mold status section.
        return key switch
        {
            "preset" => ("shape", "preset"),
            "o.draw" or "o.src" or "o.lib" or "o.svg" => ("shape", "shape"),
            "i.src" or "i.lib" or "i.svg" or "i.on" or "i.items" => ("shape", "src"),
            "tr.use" or "tr.keep" or "tr" => ("shape", "trace"),
            "br.n" or "br.items" => ("art", "bridge"),
            "hole.n" or "hole.on" or "hole.items" => ("art", "holes"),
            "pn.use" or "pn.src" or "pn.sh" or "pn.shape" => ("mold", "pen"),
            "pp.use" or "pp.src" => ("mold", "paper"),
            "pa.ref" or "pa.use" or "pa.tgt" or "pa.kind" or "pa.split" => ("mold", "path"),
            "ob.use" or "ob.src" => ("mold", "obs"),
            "out.pose" => ("mold", "out"),
            _ => ("mold", "status")
        };
    }

    /// <summary>规范文本：按键排序的值（不含 id.log、res.lost），再接按键排序的原始编辑文本；用于判断两组参数语义是否相同。</summary>
    public static string Canonical(IReadOnlyDictionary<string, TemplateParameterValue> values, IReadOnlyDictionary<string, string> raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var builder = new StringBuilder();
        // Ordinal sorting makes the text independent of the dictionary's enumeration order.
        foreach (var (key, value) in values.OrderBy(static p => p.Key, StringComparer.Ordinal))
        {
            // These two keys are left out, so sets that differ only in them compare as the same.
            if (key is "id.log" or "res.lost") { continue; }
            // Each entry ends with the unit separator character.
            builder.Append(key).Append('=').Append(ValueText(key, value)).Append('\u001f');
        }
        if (raw != null)
        {
            foreach (var (key, text) in raw.OrderBy(static p => p.Key, StringComparer.Ordinal))
            {
                // The "raw:" prefix keeps an edit entry apart from a stored value with the same
                // key.
                builder.Append("raw:").Append(key).Append('=').Append(text).Append('\u001f');
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// A null raw and an empty raw give the same canonical text, since neither adds entries.
    /// </summary>
    public static bool SameSemantics(
        IReadOnlyDictionary<string, TemplateParameterValue> a, IReadOnlyDictionary<string, TemplateParameterValue> b,
        IReadOnlyDictionary<string, string> rawA = null, IReadOnlyDictionary<string, string> rawB = null)
        => Canonical(a, rawA) == Canonical(b, rawB);

    /// <summary>输入键：按键排序，每项带类型标记与长度前缀的值文本。</summary>
    public static string InputKey(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The capacity is only a starting size of 16 characters per entry.
        var b = new StringBuilder(values.Count * 16);
        foreach (var (key, value) in values.OrderBy(static p => p.Key, StringComparer.Ordinal))
        {
            var text = ValueText(key, value);
            b.Append(key).Append('=');
            // The type letter tells apart values with the same text, such as the number 1 and the
            // text "1".
            b.Append(value switch { TemplateNumberValue => 'n', TemplateIntegerValue => 'i', TemplateEnumValue => 'e', TemplateBooleanValue => 'b', TemplateTextValue => 't', _ => '?' });
            // The length prefix marks where each value ends. For example, text "ab" under key "x"
            // gives "x=t2:ab" followed by the separator, so separator characters inside a value
            // cannot shift entry boundaries.
            b.Append(text.Length).Append(':').Append(text).Append('\u001f');
        }
        return b.ToString();
    }
}
