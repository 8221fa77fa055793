using Avalonia.Media;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>One option in a graphic-choice setting: a glyph plus a caption, rendered as a
/// selectable button rather than in a drop-down. The option's <see cref="Value"/> goes into
/// settings unchanged, so the glyph is purely a presentation concern.</summary>
public sealed record TemplateSettingsGraphicOption(
    string Value,
    string Label,
    Geometry? Geometry,
    string AutomationId)
{
    /// <summary>Geometry for a second band shown alongside <see cref="Geometry"/>.</summary>
    public Geometry? BandGeometry { get; init; }

    /// <summary>True for a feature that prints solid.</summary>
    public bool IsSolid { get; init; }

    /// <summary>Options wider than a square tile get a proportionally wider tile.</summary>
    public bool IsWide { get; init; }

    /// <summary>Optional second line of the tooltip, beneath the option name.</summary>
    public string Description { get; init; } = "";

    /// <summary>When set, supplies the displayed name instead of <see cref="Label"/>. The
    /// <c>Value</c> stays the stable token.</summary>
    public Func<string>? LabelPresentation { get; init; }

    /// <summary>When set, supplies the tooltip's description instead of the static
    /// <see cref="Description"/>.</summary>
    public Func<string>? DescriptionPresentation { get; init; }

    /// <summary>
    /// Anything that formats the option through ToString shows the static Label, not
    /// LabelPresentation.
    /// </summary>
    public override string ToString() => Label;

    /// <summary>
    /// Equality covers Value, Label, AutomationId, IsSolid, IsWide and Description only. Options
    /// that differ just in Geometry, BandGeometry or the presentation delegates compare equal.
    /// </summary>
    public bool Equals(TemplateSettingsGraphicOption? other)
        => other is not null
            && Value == other.Value
            && Label == other.Label
            && AutomationId == other.AutomationId
            && IsSolid == other.IsSolid
            && IsWide == other.IsWide
            && Description == other.Description;

    /// <summary>
    /// This hashes exactly the members Equals compares, so keep the two lists in step when adding a
    /// member.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(Value, Label, AutomationId, IsSolid, IsWide, Description);
}
