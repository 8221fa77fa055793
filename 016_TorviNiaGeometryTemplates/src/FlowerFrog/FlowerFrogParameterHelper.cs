using TorviNia.Core.Templates;
using TorviNia.Geometry;

namespace TorviNia.Geometry.Templates.FlowerFrog;

/// <summary>聚焦的「修一步 / 设到某某样子 / 只看少一点」，只动指出的那几项，并校验是否真变好（§34j）。</summary>
public sealed record FlowerFrogFix(string IssueCode, string Field, string Code, IReadOnlyList<string> Args,
    string Label, IReadOnlyDictionary<string, TemplateParameterValue> Changes, int RemainingCount,
    IReadOnlyList<string> NewWarnings, IReadOnlyList<string> NewWarningTexts)
{
    /// <summary>可复制的设置动作（<c>set:边高=7;燕尾角=60</c>）。</summary>
    public string Action => "set:" + string.Join(';', Changes.Select(c => $"{c.Key}={c.Value switch {
        TemplateNumberValue n => n.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        TemplateIntegerValue n => n.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
        TemplateEnumValue e => e.Value,
        TemplateBooleanValue b => b.Value ? "true" : "false",
        TemplateTextValue t => t.Value,
        var other => other.ToString()
    }}"));

    /// <summary>应用后说清「是否更好看了」，而不只报数字。</summary>
    public string Verify => (RemainingCount > 0
        ? FlowerFrogParameterResolver.Phrase("fix.rest", RemainingCount)
        : FlowerFrogParameterResolver.Phrase("fix.verified")) +
        (NewWarningTexts.Count > 0 ? FlowerFrogParameterResolver.Phrase("fix.newNotes", string.Join("、", NewWarningTexts)) : "");
}

/// <summary>「设到某某样子」的草稿：成了 → 给换样子按钮；没成 → 给缺什么（§34j 不把挑剔变负担）。</summary>
public sealed record FlowerFrogStyleSwitch(string Title, IReadOnlyList<string> Lines,
    IReadOnlyDictionary<string, TemplateParameterValue> Draft, bool Ok, bool ReferenceLost, IReadOnlyList<string> Problems);

/// <summary>对一个风险项问「这一项怎么贴像参考图」时得到的建议（§34i）：应该怎么调、为什么，是建议不是要求。</summary>
public sealed record FlowerFrogSuggestion(bool Ok, IReadOnlyDictionary<string, TemplateParameterValue> Changes,
    IReadOnlyList<string> Lines, IReadOnlyDictionary<string, TemplateParameterValue>? Draft = null);
