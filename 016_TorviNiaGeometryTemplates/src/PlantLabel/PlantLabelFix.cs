/*
 * Holds one candidate fix for a warning and renders it two ways: its parameter changes as a
 * machine-readable "set:key=value;…" string, with numbers in invariant culture, and a verification
 * message built from resolver phrases using the remaining warning count and any newly raised
 * warnings.
 */
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PlantLabel;

/// <summary>
/// 警告に対する修正候補。変更するパラメータと、適用後に残る警告数・新たに出た警告を持つ。
/// </summary>
public sealed record PlantLabelFix(
    string IssueCode, string Field, string Code, IReadOnlyList<string> Args,
    string Label,
    IReadOnlyDictionary<string, TemplateParameterValue> Changes,
    int RemainingCount, IReadOnlyList<string> NewWarnings)
{
    /// <summary>set:key=value;…（機械可読）。区切りは';'。</summary>
    public string Action => "set:" + string.Join(';', Changes.Select(c => c.Key + "=" + c.Value switch
    {
        TemplateNumberValue n => n.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        TemplateIntegerValue i => i.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
        TemplateEnumValue e => e.Value,
        TemplateBooleanValue b => b.Value ? "true" : "false",
        TemplateTextValue t => t.Value,
        _ => c.Value.ToString()!,
    }));
    /// <summary>
    /// A positive RemainingCount selects "fix.rest" with that count, and zero or less selects
    /// "fix.verified"; any new warnings append "fix.newNotes", passed an empty string and the
    /// warnings joined by "、", so two warnings give "A、B".
    /// </summary>
    public string Verify => (RemainingCount > 0
        ? PlantLabelParameterResolver.Phrase("fix.rest", RemainingCount)
        : PlantLabelParameterResolver.Phrase("fix.verified")) +
        (NewWarnings.Count > 0
            ? PlantLabelParameterResolver.Phrase("fix.newNotes", "", string.Join("、", NewWarnings))
            : "");
}
