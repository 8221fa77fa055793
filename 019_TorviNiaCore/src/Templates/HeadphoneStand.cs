/*
 * Declares the data shapes for a headphone stand template: references and headphone parts that
 * pair string fields with a solid, a headphone model with a band polyline and its measures, a
 * recess record, an init-only part description with an outline, holes and flags, and a suggested
 * fix. The fix turns its parameter changes into one action string.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed record HeadphoneStandReference(
    string Who,
    string Kind,
    HeadphoneStandSolid Solid,
    bool Placeholder = false);

public sealed record HeadphoneStandHeadphonePart(
    string Who,
    string Kind,
    HeadphoneStandSolid Solid,
    int Side = 0,
    bool Near = false);

public sealed record HeadphoneStandHeadphoneModel(
    IReadOnlyList<HeadphoneStandHeadphonePart> Parts,
    IReadOnlyList<CadVector2> BandLine,
    double BandY,
    double BandWidth,
    double BandThickness);

public sealed record HeadphoneStandRecess(double X, double Y, double R, double Depth);

public sealed class HeadphoneStandPart
{
    public required string Role { get; init; }
    public required string Tag { get; init; }
    public required string Name { get; init; }
    public required char Axis { get; init; }
    public required CadVector2[] Outer { get; init; }
    /// <summary>
    /// Holes defaults to an empty array, so a part built without holes can be enumerated without a
    /// null check.
    /// </summary>
    public IReadOnlyList<CadVector2[]> Holes { get; init; } = Array.Empty<CadVector2[]>();
    public required double A0 { get; init; }
    public required double A1 { get; init; }
    public required IReadOnlyList<HeadphoneStandSolid> Pieces { get; init; }
    public HeadphoneStandRecess? Recess { get; init; }
    public string? Group { get; init; }
    public bool Holed { get; init; }
    public bool NutLayer { get; init; }
    public bool Lip { get; init; }
    public bool Saddle { get; init; }
}

public sealed record HeadphoneStandFix(
    string IssueCode,
    string Field,
    string Code,
    IReadOnlyList<string> Args,
    string Label,
    IReadOnlyDictionary<string, TemplateParameterValue> Changes,
    int RemainingCount)
{
    /// <summary>
    /// Numbers use "R" with the invariant culture, so they round-trip and always use a dot; for
    /// example, {width=12.5, flat=true} gives "set:width=12.5;flat=true", and empty Changes gives
    /// "set:".
    /// </summary>
    public string Action => "set:" + string.Join(';', Changes.Select(c => c.Key + "=" + c.Value switch
    {
        TemplateNumberValue d => d.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        TemplateEnumValue e => e.Value,
        TemplateBooleanValue b => b.Value ? "true" : "false",
        var other => other.ToString()
    }));
}
