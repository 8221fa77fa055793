/*
 * Records that carry a toothbrush rack template's issues, ready-made fixes, cross-section shapes,
 * segments along Z and handle errors. ToothbrushRackFix also turns its parameter changes into one
 * action string.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Core.Templates;

/// <summary>
/// Контекст нарушения. Все поля необязательны — клиент использует лишь то,
/// что пришло.
/// </summary>
public sealed record ToothbrushRackIssueContext(
    IReadOnlyList<string>? Also = null,
    string? FixGen = null,
    string? Position = null,
    IReadOnlyList<string>? Pair = null,
    double Progress = double.NaN,
    bool PathOther = false);

/// <summary>
/// Готовая правка, которую можно применить одной операцией: набор изменений
/// параметров шаблона.
/// </summary>
public sealed record ToothbrushRackFix(
    string IssueCode,
    string Field,
    string Code,
    IReadOnlyList<string> Args,
    string Label,
    IReadOnlyDictionary<string, TemplateParameterValue> Changes,
    int RemainingCount,
    IReadOnlyList<string> NewWarnings)
{
    /// <summary>
    /// Builds "set:" plus key=value pairs joined by ';' in the dictionary's enumeration order,
    /// formatting numbers with the invariant culture and doubles in round-trip "R" form, so changes
    /// {w: 2.5, on: true} give "set:w=2.5;on=true".
    /// </summary>
    public string Action =>
        "set:" + string.Join(';', Changes.Select(c => c.Key + "=" + (c.Value switch
        {
            TemplateNumberValue n => n.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            TemplateIntegerValue i => i.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            TemplateEnumValue e => e.Value,
            TemplateBooleanValue b => b.Value ? "true" : "false",
            TemplateTextValue t => t.Value,
            _ => c.Value.ToString() ?? "",
        })));

    /// <summary>
    /// True only when the fix changes two or more parameters at once.
    /// </summary>
    public bool ChangesSeveral => Changes.Count > 1;
}

/// <summary>
/// A, B and Corner default to 0 unless given.
/// </summary>
public sealed record ToothbrushRackSection(
    bool IsRect,
    double Diameter,
    double A = 0,
    double B = 0,
    double Corner = 0);

public sealed record ToothbrushRackSegment(
    double Z0,
    double Z1,
    double Diameter,
    int Index,
    ToothbrushRackSection Shape)
{
    /// <summary>
    /// An Index of -1 marks the tail segment.
    /// </summary>
    public bool IsTail => Index == -1;
}

/// <summary>
/// A and B stay NaN when no values are supplied.
/// </summary>
public sealed record ToothbrushRackHandleError(
    string Code,
    int Index = 0,
    double A = double.NaN,
    double B = double.NaN);
