/*
 * Immutable records for template notes, issue context, suggested fixes and value ranges; a fix
 * also renders its parameter changes as one action string.
 */
using System.Globalization;
using System.Text.Json;

namespace TorviNia.Core.Templates;

public sealed record BagClipNote(string Field, string Code, string Message, string Level = "info", string? FixGen = null);

public sealed record BagClipIssueContext(
    IReadOnlyList<string>? Also = null,
    string? FixGen = null,
    string? PathKey = null,
    double Progress = double.NaN);

public sealed record BagClipFix(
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
    /// Entries are joined with ';' in the dictionary's enumeration order. Numbers use round-trip
    /// "R" formatting and invariant culture, so the decimal separator is always a point. Example:
    /// {width: 2.5, on: true} gives "set:width=2.5;on=true".
    /// </summary>
    public string Action => "set:" + string.Join(';', Changes.Select(c => c.Key + "=" + c.Value switch
    {
        TemplateNumberValue n => n.Value.ToString("R", CultureInfo.InvariantCulture),
        TemplateIntegerValue i => i.Value.ToString(CultureInfo.InvariantCulture),
        TemplateEnumValue e => e.Value,
        TemplateBooleanValue b => b.Value ? "true" : "false",
        TemplateTextValue t => t.Value,
        _ => c.Value.ToString(),
    }));
    /// <summary>
    /// True only when the action string holds two or more assignments.
    /// </summary>
    public bool ChangesSeveral => Changes.Count > 1;
}

public sealed record BagClipZone(double U0, double U1, double? T, string Kind);
public sealed record BagClipZip(double Y0, double Y1, double? T);
