/*
 * Gathers Chinese display text into an ordinal, sorted map keyed by ResourcePrefix plus a dotted
 * key, taking entries from Phrases and from the labels, names and summaries in
 * StencilTemplateDefinition. The build throws if one key gets two different texts, or if two keys
 * differ only by letter case. Alongside it, Phrase formats a Phrases entry with arguments, Head
 * cuts a message down to its leading phrase, and PlaceholderCount counts the distinct {n} slots in
 * a pattern.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates;

public static partial class StencilParameterResolver
{
    static System.Collections.Generic.SortedDictionary<string, string> BuildResources()
    {
        System.Collections.Generic.SortedDictionary<string, string> knownKeys = new(System.StringComparer.Ordinal);

        void Add(string key, string zh)
        {
            // TryAdd fails when the key already exists, but a repeat with identical text is
            // accepted, so only a conflicting text throws.
            if (!knownKeys.TryAdd(ResourcePrefix + key, zh) && knownKeys[ResourcePrefix + key] != zh)
                throw new System.InvalidOperationException("F31 资源键重复：" + key);
        }

        foreach (var (key, zh) in Phrases) Add(key, zh);

        foreach (var p in StencilTemplateDefinition.Definition.Parameters)
            Add("param." + p.Id, p.LabelKey);
        // Patterns are flattened, so "a.items.*.b" becomes key "elem.a.b", and two patterns that
        // flatten alike must share one label.
        foreach (var pattern in StencilTemplateDefinition.ElementPatterns)
            Add("elem." + pattern.Replace(".items.*.", ".", System.StringComparison.Ordinal),
                StencilTemplateDefinition.Field(pattern).Label);
        foreach (var shape in StencilTemplateDefinition.ParamShapes)
            Add("shape." + shape.Key, shape.Name);
        foreach (var graphic in StencilTemplateDefinition.Graphics)
            Add(graphic.NameKey, graphic.Name);
        foreach (var preset in StencilTemplateDefinition.PresetIds)
        {
            Add("preset." + preset + ".name", StencilTemplateDefinition.PresetName(preset));
            Add("preset." + preset + ".sub", StencilTemplateDefinition.PresetSummary(preset));
        }
        Add("role.body", StencilTemplateDefinition.RoleName("body"));
        Add("role.body.sub", StencilTemplateDefinition.RoleDescription("body"));
        foreach (var pose in StencilTemplateDefinition.Poses)
            Add("pose." + pose, StencilTemplateDefinition.PoseName(pose));
        foreach (var derived in StencilTemplateDefinition.Derived)
        {
            Add("derived." + derived.Key, derived.Label);
            Add("derived." + derived.Key + ".rule", derived.Rule);
        }
        foreach (var kind in StencilTemplateDefinition.EvidenceKinds)
            Add("rec." + kind, StencilTemplateDefinition.RecordName(kind));
        foreach (var condition in StencilTemplateDefinition.RecordConditions)
            Add("cond." + condition.Key, condition.Name);
        // Issues with an empty Tag get no key.
        foreach (var issue in StencilTemplateDefinition.Issues.Where(i => i.Tag.Length > 0))
            Add("tag." + issue.Code, issue.Tag);
        // These keys come from list positions, so reordering RecordNotIn renames them.
        for (int i = 0; i < StencilTemplateDefinition.RecordNotIn.Count; i++)
            Add("notIn." + i.ToString(CultureInfo.InvariantCulture), StencilTemplateDefinition.RecordNotIn[i]);
        foreach (var flow in StencilTemplateDefinition.QuickFlows)
        {
            Add("flow." + flow.Id + ".name", flow.Name);
            Add("flow." + flow.Id + ".sub", flow.Summary);
        }

        // The ordinal dictionary keeps "a" and "A" apart, so a case-insensitive grouping finds the
        // first such clash, and the error joins all its spellings with "／".
        var dupes = knownKeys.Keys
            .GroupBy(k => k, System.StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        if (dupes is not null)
            throw new System.InvalidOperationException("F31 资源键只差大小写：" + string.Join("／", dupes));
        return knownKeys;
    }

    /// <summary>纯添加式词语 = 一层可选 括注 / 引语 的 一个 词 或 一句：从 开头 起 读，每 跳过 一层 开 括号（( （ 「
    /// “）时 计 一，每 关 一层 减 一；读 到 计数 为 零 处 的 "：" 或 双 "—" 即 止，截下 部分 = 词语；无 分隔 时
    /// 整 段 就是 词语。</summary>
    public static string Head(string message)
    {
        System.ArgumentNullException.ThrowIfNull(message);
        int nest = 0;
        for (int i = 0; i < message.Length; i++)
        {
            char c = message[i];
            if (c is '(' or '“' or '「' or '（') nest++;
            else if (c is ')' or '”' or '」' or '）') nest = System.Math.Max(0, nest - 1);
            else if (nest == 0)
            {
                // For "保存（可选：稍后）：说明", the first "：" sits at depth one and is skipped, so the
                // result is "保存（可选：稍后）"; a single "—" never splits.
                if (c == '：' || (c == '—' && i + 1 < message.Length && message[i + 1] == '—'))
                    return message[..i];
            }
        }
        return message;
    }

    public static string Phrase(string key, params object[] args)
    {
        System.ArgumentNullException.ThrowIfNull(key);
        string message = Phrases[key];
        // Without arguments the raw text is returned, so its braces are not read as format items.
        return args is null || args.Length == 0
            ? message
            : string.Format(CultureInfo.InvariantCulture, message,
                args.Select(a => a is double d ? R(d, 4) : a).ToArray());
    }

    /// <summary>词语里 资源格式{n}占位的个数（同 一 编号 只 计 一 次）。</summary>
    public static int PlaceholderCount(string pattern)
        => Regex.Matches(pattern ?? "", @"\{(\d+)\}").Select(m => m.Groups[1].Value)
            .Distinct(System.StringComparer.Ordinal).Count();
}
