/*
 * Holds one suggested fix for a validation issue: the parameter changes to apply, plus what
 * re-validation found after applying them. Action renders the changes as text, and Verify builds
 * the result message from resolver phrases.
 */
using System.Globalization;
using System.Text.Json;
using Clipper2Lib;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Planter;

/// <summary>
/// <para>検証の指摘の類に応じて値を補い、再検証した結果を添えた候補。</para>
/// </summary>
public sealed record PlanterFix(string IssueCode, string Field, string Code, IReadOnlyList<string> Args,
    string Label, IReadOnlyDictionary<string, TemplateParameterValue> Changes, int RemainingCount,
    IReadOnlyList<string> NewWarnings, IReadOnlyList<string> NewWarningTexts)
{
    /// <summary>
    /// Each change becomes key=value, joined by ';'. Numbers use the round-trip "R" format with
    /// invariant culture, so the text does not depend on locale. For example, a number 2.5 under
    /// key a and true under key b give "set:a=2.5;b=true". Unmatched value types fall back to
    /// ToString.
    /// </summary>
    public string Action => "set:" + string.Join(';', Changes.Select(c => $"{c.Key}={c.Value switch { TemplateNumberValue n => n.Value.ToString("R", CultureInfo.InvariantCulture), TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture), TemplateEnumValue e => e.Value, TemplateBooleanValue b => b.Value ? "true" : "false", TemplateTextValue t => t.Value, var other => other.ToString() }}"));

    /// <summary>
    /// Uses "fix.rest" with the count when issues remain, otherwise "fix.verified". The
    /// "fix.newNotes" part is appended only when there are new warning texts, joined with "、".
    /// </summary>
    public string Verify =>
        (RemainingCount > 0
            ? PlanterParameterResolver.Phrase("fix.rest", RemainingCount)
            : PlanterParameterResolver.Phrase("fix.verified")) +
        (NewWarningTexts.Count > 0 ? PlanterParameterResolver.Phrase("fix.newNotes", "", string.Join("、", NewWarningTexts)) : "");
}
