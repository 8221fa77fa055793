/*
 * Builds the flat phrase table and the resource-key table for the emboss-tool template, and
 * composes display labels from template parameter values. BuildPhrases merges five phrase sources
 * into one ordinal dictionary and adds derived head.* titles cut out by Head. BuildResources reads
 * Phrases, so the phrase table is built before the resource table; it prefixes every phrase key
 * and adds names taken from the template definition. Phrase looks up a pattern by key and fills it
 * with invariant culture, and OuterLabel and ArtLabel build their text through it.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// 章戳套件的句式表与资源键表。键与值分两份，值从来不从键拼出来；
/// 只有 <c>{n}</c> 才是占位值。
/// </summary>
public static partial class EmbossToolParameterResolver
{
    /// <summary>文案 JSON 的完整规范（平面字典），惰性构建；两个读取方向共用。</summary>
    public static IReadOnlyDictionary<string, string> Phrases => LazyPhrases.Value;

    /// <summary>
    /// Sources are concatenated in a fixed order, and a key that appears twice throws instead of
    /// one entry silently winning.
    /// </summary>
    private static Dictionary<string, string> BuildPhrases()
    {
        var phrases = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, text) in BasePhrases.Concat(IssuePhrases).Concat(StatusPhrases).Concat(RelationTable).Concat(ResultPhrases))
            if (!phrases.TryAdd(key, text)) throw new InvalidOperationException("F32 句式键重复：" + key);
        // 问题提示的标题（去掉备注后的部分）另存为 head.* 键。
        foreach (var (key, text) in IssuePhrases)
        {
            var head = Head(text);
            // A head is stored only when Head actually cut something, the cut part is non-empty,
            // and text remains once the {n} placeholders are removed. For example, "尺寸过小：{0}"
            // stores "尺寸过小", while a head of only "{0}" is skipped.
            if (head != text && head.Length > 0 && Regex.Replace(head, @"\{\d+\}", "").Trim().Length > 0) phrases["head." + key] = head;
        }
        return phrases;
    }

    /// <summary>资源键 → 文案的平面表。</summary>
    public static IReadOnlyDictionary<string, string> ResourcePhrases => LazyResources.Value;

    /// <summary>字典键 → 资源键（资源前缀 + 字典键）。</summary>
    public static string ResourceKey(string key) => ResourcePrefix + key;

    /// <summary>
    /// Ordinal sorting keeps the resource keys in a stable, culture-independent order.
    /// </summary>
    private static SortedDictionary<string, string> BuildResources()
    {
        var source = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // Registering the same resource key again with identical text is accepted; only a
        // differing text for an existing key throws.
        void Add(string k, string t) { if (!source.TryAdd(ResourcePrefix + k, t) && source[ResourcePrefix + k] != t) throw new InvalidOperationException("F32 资源键重复：" + k); }
        foreach (var (key, text) in Phrases) Add(key, text);
        // The value stored for a parameter is its LabelKey, not a resolved label.
        foreach (var p in EmbossToolTemplateDefinition.Definition.Parameters) Add("param." + EmbossToolTemplateDefinition.ResourceId(p.Id), p.LabelKey);
        foreach (var shape in EmbossToolTemplateDefinition.ParamShapes) Add("shape." + shape.Key, shape.Name);
        foreach (var entry in EmbossToolTemplateDefinition.Graphics) Add(entry.NameKey, entry.Name);
        foreach (var id in EmbossToolTemplateDefinition.PresetIds) { Add("preset." + id + ".name", EmbossToolTemplateDefinition.PresetName(id)); Add("preset." + id + ".sub", EmbossToolTemplateDefinition.PresetSummary(id)); }
        foreach (var id in EmbossToolTemplateDefinition.Structures) { Add("style." + id, EmbossToolTemplateDefinition.StructureName(id)); Add("style." + id + ".sub", EmbossToolTemplateDefinition.StructureSummary(id)); }
        foreach (var role in EmbossToolTemplateDefinition.AllRoles)
        {
            Add("role." + role, EmbossToolTemplateDefinition.RoleName(role));
            Add("role." + role + ".sub", EmbossToolTemplateDefinition.RoleDescription(role));
            foreach (var pose in EmbossToolTemplateDefinition.PoseKeysOf(role)) Add("pose." + role + "." + pose, EmbossToolTemplateDefinition.PoseName(role, pose));
        }
        foreach (var id in EmbossToolTemplateDefinition.Processes) Add("proc." + id, EmbossToolTemplateDefinition.ProcessName(id));
        foreach (var d in EmbossToolTemplateDefinition.Derived) { Add("derived." + d.Key, d.Label); Add("derived." + d.Key + ".rule", d.Rule); }
        foreach (var kind in EmbossToolTemplateDefinition.EvidenceKinds) Add("rec." + kind, EmbossToolTemplateDefinition.RecordName(kind));
        foreach (var c in EmbossToolTemplateDefinition.RecordConditions) Add("cond." + c.Key, c.Name);
        foreach (var i in EmbossToolTemplateDefinition.Issues.Where(i => i.Tag.Length > 0)) Add("tag." + i.Code, i.Tag);
        // The index is formatted with invariant culture, so the keys run notIn.0, notIn.1, and so
        // on in list order.
        for (var i = 0; i < EmbossToolTemplateDefinition.RecordNotIn.Count; i++) Add("notIn." + i.ToString(CultureInfo.InvariantCulture), EmbossToolTemplateDefinition.RecordNotIn[i]);
        foreach (var fl in EmbossToolTemplateDefinition.QuickFlows) { Add("flow." + fl.Id + ".name", fl.Name); Add("flow." + fl.Id + ".sub", fl.Summary); }
        // Keys that differ only in letter case collide here; the first such group is joined with
        // "／" into the exception message.
        var casefold = source.Keys.GroupBy(k => k, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (casefold is not null) throw new InvalidOperationException("F32 资源键只差大小写：" + string.Join("／", casefold));
        return source;
    }

    /// <summary>外形层级标签。</summary>
    public static string OuterLabel(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The roller case is checked first and takes precedence over any outer source.
        if (IsRoller(values)) return Phrase("label.outerRoller", RoundTrip(N(values, "r.R0")), RoundTrip(N(values, "r.B")));
        // An SVG outline without a name shows "—". A library shape shows ⌀W when it is a circle
        // and W×H otherwise, and an unknown shape key is shown as the raw key.
        return OuterSource(values) switch
        {
            "svg" => Phrase("label.outerSvg", SvgOutline(values) is { } svg && svg.Name is { Length: > 0 } ? svg.Name : "—"),
            DrawNamespace => Phrase("label.outerDraw"),
            _ => EmbossToolTemplateDefinition.ParamShape(OuterLibraryKey(values)) is { } s
                 ? s.Name + (s.IsCircle ? " ⌀" + RoundTrip(N(values, "o.W")) : " " + RoundTrip(N(values, "o.W")) + "×" + RoundTrip(N(values, "o.H")))
                 : OuterLibraryKey(values),
        };
    }

    /// <summary>图文层级标签（项目数或图库图形、文字行，以及单元数）。</summary>
    public static string ArtLabel(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Items are counted only when art is on and the item list is non-null; otherwise n is 0
        // and no item text is produced.
        var n = ArtOn(values) && Items(values) is { } t ? t.Count : 0;
        var from = n == 0 ? "" : Phrase("label.items", n);
        // A library graphic replaces the item-count text rather than being added to it.
        if (ArtOn(values) && ArtSource(values) == "lib" && EmbossToolTemplateDefinition.Graphic(GraphicKey(values)) is { } g) from = Phrase("label.graphic", g.Name);
        var texts = string.Join("＋", EmbossToolTemplateDefinition.TextLines.Where(k => LineOn(values, k)).Select(k => Phrase("label.text", LineText(values, k))));
        var parts = new[] { from, texts }.Where(x => x.Length > 0);
        // The units note is appended whenever either ArOn or CyOn holds, even when the
        // label.artNone text is used.
        var notes = ArOn(values) || CyOn(values) ? "＋" + Phrase("label.units", UnitsOf(Resolve(values)).Count) : "";
        return (string.Join("＋", parts) is { Length: >0 } j ? j : Phrase("label.artNone")) + notes;
    }

    /// <summary>
    /// 问题句式的标题：截到括号与引号之外的第一个全角冒号或破折号（——）之前；找不到则原样返回。
    /// </summary>
    public static string Head(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Depth counts open brackets and quotes, so a colon or dash inside them does not cut the
        // title.
        var depth = 0;
        for (var i = 0; i < message.Length; i++)
        {
            var c = message[i];
            if (c is '(' or '“' or '「' or '（') { depth++; continue; }
            // Depth never drops below zero, so a stray closing mark cannot hide later separators.
            if (c is ')' or '”' or '」' or '）') { depth = Math.Max(0, depth - 1); continue; }
            if (depth != 0) continue;
            // A single '—' is ignored; only two in a row count. For example, "A（x：y）：z" returns
            // "A（x：y）".
            if (c == '：' || (c == '—' && i + 1 < message.Length && message[i + 1] == '—'))
                return message[..i];
        }
        return message;
    }

    /// <summary>
    /// 按键查句式并以不变区域性填空；double 参数先取四位。
    /// </summary>
    public static string Phrase(string key, params object[] args)
    {
        ArgumentNullException.ThrowIfNull(key);
        // An unknown key throws from the dictionary indexer.
        var pattern = Phrases[key];
        // Without arguments the pattern is returned unformatted, so any {n} in it stays literal.
        if (args is not { Length: > 0 }) return pattern;
        // Each double argument is passed through R with 4 before formatting; all other arguments
        // are passed unchanged.
        return string.Format(CultureInfo.InvariantCulture, pattern, args.Select(a => a is double d ? R(d, 4) : a).ToArray());
    }

    /// <summary>句式里不同填空的个数。</summary>
    public static int PlaceholderCount(string? pattern)
        => Regex.Matches(pattern ?? "", @"\{(\d+)\}").Select(m => m.Groups[1].Value).Distinct(StringComparer.Ordinal).Count();

    /// <summary>关系行合成表。</summary>
    public static IReadOnlyList<(string Key, string Text)> RelationPhrases => RelationTable;
}
