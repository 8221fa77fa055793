/*
 * Builds two key tables and formats messages from one of them. BuildPhrases merges base and issue
 * phrases and adds short "head." keys cut out by Head. BuildResources walks that phrase table and
 * the template definition's parameters, library entries, presets, roles, poses, derived values,
 * records and issues. It stores each entry under ResourcePrefix plus a dotted key and throws on
 * conflicting or case-only duplicates. ResourcePhrases exposes that table through LazyResources,
 * and Phrase formats a stored pattern with invariant culture.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates;

/// <summary>
/// 饼干模具模板的句式字典：校验 issue 的句式、格式化，以及界面资源键表。
/// </summary>
public static partial class CookieCutterParameterResolver
{
    static Dictionary<string, string> BuildPhrases()
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        // A key present twice, in one set or across both, throws instead of letting one text
        // silently win.
        foreach (var (k, v) in BasePhrases.Concat(IssuePhrases))
        {
            if (!d.TryAdd(k, v)) throw new InvalidOperationException($"F29 句式键重复：{k}");
        }
        // issue 句式能截出非空且不只是占位符的头部时，另开 head.{code} 短键。
        foreach (var (k, v) in IssuePhrases)
        {
            // Head is skipped when it returns the whole message (no separator), an empty string
            // (separator first), or only placeholders, e.g. "{0}：…" gives "{0}", which strips to
            // nothing.
            var head = Head(v);
            if (head == v) continue;
            if (head.Length == 0) continue;
            if (Regex.Replace(head, @"\{\d+\}", "").Trim().Length == 0) continue;
            // Indexer assignment, so an existing "head." key from the base phrases would be
            // overwritten here.
            d["head." + k] = head;
        }
        return d;
    }

    /// <summary>F29-E 资源键表（键带 <see cref="ResourcePrefix"/> 前缀），首次访问时构建。</summary>
    public static IReadOnlyDictionary<string, string> ResourcePhrases => LazyResources.Value;

    /// <summary>把裸 key 包成资源键。</summary>
    public static string ResourceKey(string key) => ResourcePrefix + key;

    /// <summary>纽扣库词条（zh 名）资源键。</summary>
    public static string LibraryNameKey(string key) => "lib." + (key ?? "").Replace(':', '.');

    /// <summary>纽扣库分组（zh 组名）资源键。</summary>
    public static string LibraryGroupKey(string group) => "libgroup." + GroupId(group);

    /// <summary>
    /// Every unlisted group maps to "other", so two unlisted groups with different names collide
    /// under "libgroup.other" and make BuildResources throw.
    /// </summary>
    static string GroupId(string group) => group switch
    {
        "基础" => "basic",
        "动物" => "animal",
        "植物自然" => "nature",
        "节日礼物" => "festival",
        "可调外形" => "adjustable",
        "App外框" => "app",
        "套模" => "set",
        "测试夹具" => "fixture",
        _ => "other",
    };

    static SortedDictionary<string, string> BuildResources()
    {
        var d = new SortedDictionary<string, string>(StringComparer.Ordinal);
        void Add(string k, string zh)
        {
            // Re-adding a key with identical text is accepted, which matters because each library
            // entry re-adds its group key.
            if (!d.TryAdd(ResourcePrefix + k, zh) && d[ResourcePrefix + k] != zh)
                throw new InvalidOperationException($"F29 资源键重复：{k}");
        }
        foreach (var (k, zh) in Phrases) Add(k, zh);
        foreach (var p in CookieCutterTemplateDefinition.Definition.Parameters)
            Add("param." + p.Id, p.LabelKey);
        foreach (var e in CookieCutterTemplateDefinition.Library)
        {
            Add(LibraryNameKey(e.Key), e.Name);
            Add(LibraryGroupKey(e.Group), e.Group);
        }
        // "F29-E" is appended so its name and summary keys exist alongside the listed preset ids.
        foreach (var id in CookieCutterTemplateDefinition.PresetIds.Append("F29-E"))
        {
            Add($"preset.{id}.name", CookieCutterTemplateDefinition.PresetName(id));
            Add($"preset.{id}.sub", CookieCutterTemplateDefinition.PresetSummary(id));
        }
        foreach (var role in CookieCutterTemplateDefinition.AllRoles)
        {
            Add($"role.{role}", CookieCutterTemplateDefinition.RoleName(role));
            Add($"role.{role}.sub", CookieCutterTemplateDefinition.RoleDescription(role));
            foreach (var pose in CookieCutterTemplateDefinition.PosesOf(role))
                Add($"pose.{role}.{pose}", CookieCutterTemplateDefinition.PoseName(role, pose));
        }
        foreach (var s in CookieCutterTemplateDefinition.Derived) { Add("derived." + s.Key, s.Label); Add("derived." + s.Key + ".rule", s.Rule); }
        foreach (var k in CookieCutterTemplateDefinition.EvidenceKinds) Add("rec." + k, CookieCutterTemplateDefinition.RecordName(k));
        foreach (var c in CookieCutterTemplateDefinition.RecordConditions) Add("cond." + c.Key, c.Name);
        // Issues with an empty tag get no "tag." key.
        foreach (var i in CookieCutterTemplateDefinition.Issues.Where(i => i.Tag.Length > 0))
            Add("tag." + i.Code, i.Tag);
        // These keys are list positions, so reordering RecordNotIn changes which text each key
        // holds.
        for (var i = 0; i < CookieCutterTemplateDefinition.RecordNotIn.Count; i++)
            Add("notIn." + i.ToString(CultureInfo.InvariantCulture), CookieCutterTemplateDefinition.RecordNotIn[i]);
        // 只有大小写之差的键视为重复
        var dup = d.Keys.GroupBy(k => k, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (dup != null) throw new InvalidOperationException("F29 资源键只差大小写：" + string.Join("／", dup));
        return d;
    }

    /// <summary>
    /// 截到顶层（不在括号／引号内）的全角冒号或「——」之前。
    /// 无此分隔时返回原串，调用方据此跳过 head 覆盖。
    /// </summary>
    public static string Head(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var depth = 0;
        for (var i = 0; i < message.Length; i++)
        {
            var c = message[i];
            // Closers clamp depth at zero, so a stray closing mark cannot hide later separators.
            if (c is '(' or '“' or '「' or '（') { depth++; continue; }
            if (c is ')' or '”' or '」' or '）') { depth = Math.Max(0, depth - 1); continue; }
            if (depth > 0) continue;
            // A single "—" does not cut. Example: "（注：x）——y" ignores the bracketed colon and
            // returns "（注：x）".
            if (c is '：' || (c == '—' && i + 1 < message.Length && message[i + 1] == '—'))
                return message[..i];
        }
        return message;
    }

    /// <summary>按已收录句式格式化；double 参数取 4 位小数。</summary>
    public static string Phrase(string key, params object[] args)
    {
        ArgumentNullException.ThrowIfNull(key);
        var pattern = Phrases[key];
        // Without arguments the pattern is returned unformatted, so braces in it are never parsed.
        if (args is null || args.Length == 0) return pattern;
        // Doubles go through R with 4 first; other arguments pass through unchanged.
        return string.Format(CultureInfo.InvariantCulture, pattern,
            args.Select(a => a is double v ? R(v, 4) : a).ToArray());
    }

    /// <summary>
    /// 句式中不同占位序号的个数。
    /// </summary>
    public static int PlaceholderCount(string pattern) =>
        Regex.Matches(pattern ?? "", @"\{(\d+)\}")
            .Select(m => m.Groups[1].Value).Distinct(StringComparer.Ordinal).Count();
}
