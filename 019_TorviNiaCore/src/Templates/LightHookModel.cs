using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>Non-fatal advisory from light hook evaluation (id + actionable free text).</summary>
public sealed record LightHookNote(
    string Field, string Code, string Message, string Level = "info", string? FixGen = null);

/// <summary>Context attached to a light hook diagnostic.</summary>
/// <param name="Progress">Progress in [0,1], or NaN when none is known.</param>
public sealed record LightHookIssueContext(
    IReadOnlyList<string>? Also = null,
    string? FixGen = null,
    string? PathKey = null,
    double Progress = double.NaN,
    string? Phase = null,
    bool AfterMaybe = false);

/// <summary>
/// Structured remediation: a set of named, typed parameter changes with a label.
/// </summary>
public sealed record LightHookFix(
    string IssueCode,
    string Field,
    string Code,
    IReadOnlyList<string> Args,
    string Label,
    IReadOnlyDictionary<string, TemplateParameterValue> Changes,
    int RemainingCount,
    IReadOnlyList<string> NewWarnings)
{
    /// <summary>Single-string form "set:name=value;name=value".</summary>
    public string Action =>
        "set:" + string.Join(';', Changes.Select(c => c.Key + "=" + c.Value switch
        {
            TemplateNumberValue n => n.Value.ToString("R", CultureInfo.InvariantCulture),
            TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
            TemplateEnumValue e => e.Value,
            TemplateBooleanValue b => b.Value ? "true" : "false",
            TemplateTextValue t => t.Value,
            _ => c.Value.ToString()!
        }));

    /// <summary>
    /// Tells a single-parameter fix apart from one that changes several parameters.
    /// </summary>
    public bool ChangesSeveral => Changes.Count > 1;
}

/// <summary>
/// A body of a light hook: an outline along <see cref="Axis"/> over
/// [<see cref="A0"/>, <see cref="A1"/>], with optional holes and its solid pieces.
/// </summary>
public sealed class LightHookPart
{
    /// <summary>
    /// Identifies this part within the hook.
    /// </summary>
    public required string Tag { get; init; }

    public string Role { get; init; } = "body";

    /// <summary>
    /// Holds a single character naming the sweep axis.
    /// </summary>
    public required char Axis { get; init; }

    public required CadVector2[] Outline { get; init; }

    /// <summary>
    /// Defaults to an empty list, so the value is never null unless set to null.
    /// </summary>
    public IReadOnlyList<CadVector2[]> Holes { get; init; } = Array.Empty<CadVector2[]>();

    /// <summary>
    /// Start of the sweep span along Axis; A1 is the end.
    /// </summary>
    public required double A0 { get; init; }

    public required double A1 { get; init; }

    /// <summary>
    /// Defaults to 0.
    /// </summary>
    public double EdgeRound { get; init; }

    public required IReadOnlyList<LightHookSolid> Pieces { get; init; }
}
