/*
 * Declares the result of switching to a style (a draft parameter set with its check outcome,
 * member plan and problems) and a one-step fix that carries parameter changes and the number of
 * issues left after applying them. A fix renders its changes as an action string and its outcome
 * as resolver phrases.
 */
namespace TorviNia.Geometry.Templates.PlantClip;

using TorviNia.Core.Templates;

public sealed record PlantClipStyleSwitch(
    string Title,
    IReadOnlyList<string> Lines,
    IReadOnlyDictionary<string, TemplateParameterValue> Draft,
    bool Ok,
    PlantClipMemberPlan Members,
    IReadOnlyList<string> Problems);

/// <summary>
/// 残り件数つきの一手変更。
/// </summary>
public sealed record PlantClipFix(
    string IssueCode,
    string Field,
    string Code,
    IReadOnlyList<string> Args,
    string Label,
    IReadOnlyDictionary<string, TemplateParameterValue> Changes,
    int RemainingCount,
    IReadOnlyList<string> NewWarnings,
    IReadOnlyList<string> NewWarningTexts)
{
    /// <summary>
    /// Pairs are joined as key=value with ';'; numbers use round-trip "R" in invariant culture, so
    /// 2.5 prints "2.5" in any locale; other value types fall back to ToString.
    /// </summary>
    public string Action =>
        "set:" + string.Join(';', Changes.Select(c =>
            c.Key + "=" + (c.Value switch
            {
                TemplateNumberValue n => n.Value.ToString("R",
                    System.Globalization.CultureInfo.InvariantCulture),
                TemplateIntegerValue i => i.Value.ToString(
                    System.Globalization.CultureInfo.InvariantCulture),
                TemplateEnumValue e => e.Value,
                TemplateBooleanValue b => b.Value ? "true" : "false",
                TemplateTextValue t => t.Value,
                _ => c.Value.ToString()
            })));

    /// <summary>
    /// A RemainingCount of 3 gives "fix.rest" with 3, while zero or less gives "fix.verified"; new
    /// warning texts, joined by the ideographic comma, are appended only when present.
    /// </summary>
    public string Verify =>
        (RemainingCount > 0
            ? PlantClipParameterResolver.Phrase("fix.rest", RemainingCount)
            : PlantClipParameterResolver.Phrase("fix.verified"))
        + (NewWarningTexts.Count > 0
            ? PlantClipParameterResolver.Phrase("fix.newNotes",
                string.Join("、", NewWarningTexts))
            : "");
}
