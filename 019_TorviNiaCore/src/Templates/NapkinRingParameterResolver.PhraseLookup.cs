/*
 * Builds one resource table from the phrase set and the napkin-ring template definition, formats
 * phrases with the invariant culture, and trims messages to their head. BuildResources copies
 * Phrases in first and then adds labels for parameters, styles, graphics, presets, poses, derived
 * quantities, records, conditions, tags and skipped values. Every key gets ResourcePrefix, so
 * phrase keys and definition keys share one namespace. A repeated key with different text throws,
 * and so do keys that differ only by case.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace TorviNia.Core.Templates;

/// <summary>
/// 餐巾環樣板的介面句庫：組資源表、查句套參數、取訊息標頭。
/// </summary>
public static partial class NapkinRingParameterResolver
{
    /// <summary>取訊息在最外層第一個「：」或「——」之前的部分；括號與引號內的不算。找不到就原樣返回。</summary>
    public static string Head(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Depth counts open brackets and quotes, and closers floor at zero so a stray closer
        // cannot block later separators. For example, in "尺寸（內徑：30）：太小" the first ： is at depth 1
        // and is skipped, so the result is "尺寸（內徑：30）".
        var depth = 0;
        for (var i = 0; i < message.Length; i++)
        {
            // A lone '—' does not cut; only "——" at depth 0 does, and the cut falls before the
            // first dash.
            var c = message[i];
            if (c is '(' or '“' or '「' or '（')
                depth++;
            else if (c is ')' or '”' or '」' or '）')
                depth = Math.Max(0, depth - 1);
            else if (depth == 0
                     && (c == '：' || (c == '—' && i + 1 < message.Length && message[i + 1] == '—')))
                return message[..i];
        }
        return message;
    }

    /// <summary>查一句樣，有參數就以不變文化套入，實數取四位。沒這句則拋 KeyNotFoundException。</summary>
    public static string Phrase(string key, params object[] args)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The indexer throws KeyNotFoundException for an unknown key.
        var pattern = Phrases[key];
        // With no args the pattern is returned untouched, so its braces are never parsed.
        // Otherwise doubles go through R with 4 and other args pass as given.
        return args is null || args.Length == 0
            ? pattern
            : string.Format(CultureInfo.InvariantCulture, pattern,
                args.Select(a => a is double d ? R(d, 4) : a).ToArray());
    }

    /// <summary>算句樣裡不同編號的 <c>{n}</c> 佔位數。</summary>
    public static int PlaceholderCount(string pattern)
    {
        // Distinct compares the digit text, so "{0} {1} {0}" gives 2, "{1}" and "{01}" count as 2,
        // and null gives 0.
        return Regex.Matches(pattern ?? "", @"\{(\d+)\}").Select(m => m.Groups[1].Value).Distinct(StringComparer.Ordinal).Count();
    }

    private static SortedDictionary<string, string> BuildResources()
    {
        var d = new SortedDictionary<string, string>(StringComparer.Ordinal);
        void Add(string k, string al)
        {
            // Re-adding identical text under an existing key is tolerated; only differing text
            // fails.
            if (!d.TryAdd(ResourcePrefix + k, al) && d[ResourcePrefix + k] != al)
                throw new InvalidOperationException($"F33 资源键重复：{k}");
        }
        foreach (var (k, v) in Phrases) { Add(k, v); }
        // ── 參數標籤 ──
        foreach (var p in NapkinRingTemplateDefinition.Definition.Parameters) Add("param." + NapkinRingTemplateDefinition.ResourceId(p.Id), p.LabelKey);
        // ── 外觀 ──
        foreach (var id in NapkinRingTemplateDefinition.Styles)
        {
            Add("style." + id, NapkinRingTemplateDefinition.StyleName(id));
            Add("style." + id + ".sub", NapkinRingTemplateDefinition.StyleSummary(id));
        }
        // ── 圖樣 ──
        foreach (var g in NapkinRingTemplateDefinition.Graphics) Add(g.NameKey, g.Name);
        // ── 預設 ──
        foreach (var id in NapkinRingTemplateDefinition.PresetIds)
        {
            Add("preset." + id + ".name", NapkinRingTemplateDefinition.PresetName(id));
            Add("preset." + id + ".sub", NapkinRingTemplateDefinition.PresetSummary(id));
        }
        // ── 環身／姿勢 ──
        Add("role.body", NapkinRingTemplateDefinition.RoleName("body"));
        Add("role.body.sub", NapkinRingTemplateDefinition.RoleDescription("body"));
        foreach (var id in NapkinRingTemplateDefinition.Poses) Add("pose." + id, NapkinRingTemplateDefinition.PoseName(id));
        // ── 加工法／推導量 ──
        Add("proc.thread", NapkinRingTemplateDefinition.ProcessName("thread"));
        foreach (var t in NapkinRingTemplateDefinition.Derived)
        {
            Add("derived." + t.Key, t.Label);
            Add("derived." + t.Key + ".rule", t.Rule);
        }
        // ── 實測書 ──
        foreach (var k in NapkinRingTemplateDefinition.EvidenceKinds) Add("rec." + k, NapkinRingTemplateDefinition.RecordName(k));
        // ── 量測條件 ──
        foreach (var w in NapkinRingTemplateDefinition.RecordConditions) Add("cond." + w.Key, w.Name);
        // ── 拓樸檢標籤 ──
        foreach (var iss in NapkinRingTemplateDefinition.Issues.Where(i => i.Tag.Length > 0)) Add("tag." + iss.Code, iss.Tag);
        // ── 跳開的值 ──
        for (var i = 0; i < NapkinRingTemplateDefinition.RecordNotIn.Count; i++) Add("notIn." + i.ToString(CultureInfo.InvariantCulture), NapkinRingTemplateDefinition.RecordNotIn[i]);
        // The ordinal dictionary accepts keys that differ only by case, so this pass rejects them,
        // for example "style.A" and "style.a".
        var dup = d.Keys.GroupBy(k => k, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (dup is not null) throw new InvalidOperationException($"F33 资源键只差大小写：{string.Join("／", dup)}");
        return d;
    }
}
