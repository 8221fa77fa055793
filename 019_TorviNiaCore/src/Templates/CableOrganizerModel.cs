using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Core.Templates;

/// <summary>
/// One deterministic parametric solution for the cable organizer holder; the preview
/// artwork and the assembly sample are views of it.
/// </summary>
public sealed record CableOrganizerModel
{
    /// <summary>
    /// Mode strings are compared by exact, case-sensitive text; IsScrew is true only for the value
    /// "screw".
    /// </summary>
    public required string DiameterMode { get; init; }

    public required string EntryMode { get; init; }

    public required string Mount { get; init; }

    public required string LengthMode { get; init; }

    public required string MountPosition { get; init; }

    /// <summary>
    /// Number of cables; Routes is documented as holding one route per cable, so the two counts are
    /// expected to match.
    /// </summary>
    public int Count { get; init; }

    public bool HasGeometry { get; init; }

    /// <summary>Fixed block width, mm.</summary>
    public double W { get; init; }

    /// <summary>Fixed inner-block depth, mm.</summary>
    public double Dp { get; init; }

    /// <summary>Fixed block height, mm.</summary>
    public double H { get; init; }

    /// <summary>Standee end height to the rear/top lead-in, mm.</summary>
    public double Rb { get; init; }

    /// <summary>Standee wall thickness, mm.</summary>
    public double Tb { get; init; }

    /// <summary>Mount hole x from the block's back face, mm.</summary>
    public double B { get; init; }

    /// <summary>Fixed diameter tolerance, mm.</summary>
    public double E { get; init; }

    /// <summary>Fixed channel routing radius, mm.</summary>
    public double Re { get; init; }

    /// <summary>Fixed front reference height, mm.</summary>
    public double Ci { get; init; }

    /// <summary>The actual block end edge the table draws (x), mm.</summary>
    public double EndActual { get; init; }

    /// <summary><c>Count</c> same-<c>EndActual</c> routes, one per cable.</summary>
    public IReadOnlyList<CableOrganizerRoute> Routes { get; init; } = Array.Empty<CableOrganizerRoute>();

    /// <summary>The per-cable arrangement the diagram walks.</summary>
    public CableOrganizerLayout? Layout { get; init; }

    /// <summary>Free end block between channels (mm), left to right.</summary>
    public IReadOnlyList<double> RealGaps { get; init; } = Array.Empty<double>();

    /// <summary>
    /// Null when no gap applies, unlike RealGaps, which holds one value per space between channels.
    /// </summary>
    public double? Gap { get; init; }

    public double EndUse { get; init; }

    public double Span { get; init; }

    public double BlockHalf { get; init; }

    /// <summary>x of the block's front face, mm.</summary>
    public double EndLeft { get; init; }

    /// <summary>x of the block's back face, mm.</summary>
    public double EndRight { get; init; }

    /// <summary>Mount hole (spring attachment pad) x centre, mm; null without geometry.</summary>
    public double? MountX { get; init; }

    /// <summary>Gap between the two spring attachment pads, mm; null without a tool gap.</summary>
    public double? Spacing { get; init; }

    /// <summary>Hole-region half-depth, mm.</summary>
    public double MountHole { get; init; }

    /// <summary>Fixed rear wall thickness, mm.</summary>
    public double EarThickness { get; init; }

    public double? MountEdge { get; init; }

    /// <summary>The mount hole's x offset back from the block's back face, mm.</summary>
    public double? MountHoleToBlock { get; init; }

    /// <summary>
    /// A value-typed member, so it is never null, even on a model without geometry.
    /// </summary>
    public CableOrganizerHead Head { get; init; }

    /// <summary>Attachment-tool numbers (gap, hook width, thickness, hole depth), mm.</summary>
    public CableOrganizerTool Tool { get; init; }

    public double? PadMargin { get; init; }

    public double PadThickness { get; init; }

    /// <summary>Inset cap geometry, mm.</summary>
    public double CapInset { get; init; }

    /// <summary>Inset cap geometry, mm.</summary>
    public double CapWidth { get; init; }

    /// <summary>
    /// Can be null even though it starts as an empty array, so callers must handle both null and
    /// empty.
    /// </summary>
    public double[]? Envelope { get; init; } = Array.Empty<double>();

    /// <summary>
    /// Never null unless set to null explicitly; it starts as an empty array.
    /// </summary>
    public double[] Installed { get; init; } = Array.Empty<double>();

    /// <summary>
    /// Defaults to "plain" when not set.
    /// </summary>
    public string InstalledKind { get; init; } = "plain";

    public double? HeadTop { get; init; }

    public bool WithinDefault { get; init; }

    /// <summary>
    /// Empty by default; the key is only meaningful when HasGeometry is true.
    /// </summary>
    public string GeometryKey { get; init; } = "";

    /// <summary>
    /// Notes are informational and never affect IsValid, which depends only on Issues.
    /// </summary>
    public IReadOnlyList<CableOrganizerNote> Notes { get; init; } = Array.Empty<CableOrganizerNote>();

    /// <summary>Every blocking validation issue.</summary>
    public IReadOnlyList<TemplateValidationIssue> Issues { get; init; } = Array.Empty<TemplateValidationIssue>();

    /// <summary>Render- and report-specific values for <see cref="Issues"/>.</summary>
    public IReadOnlyList<CableOrganizerIssueContext> Contexts { get; init; } = Array.Empty<CableOrganizerIssueContext>();

    /// <summary>True when <see cref="Issues"/> is empty.</summary>
    public bool IsValid => Issues.Count == 0;

    /// <summary>True when the screw mount profile is active.</summary>
    public bool IsScrew => Mount == "screw";

    /// <summary>
    /// The insert centre for a route:
    /// <c>percent &gt;= 100 ? zSeat : zTop - (zTop - zSeat) * percent / 100</c>,
    /// <c>percent</c> clamped to [0, 100] first.
    /// </summary>
    public static double InsertCenter(CableOrganizerRoute route, int percent)
    {
        // A null route throws ArgumentNullException before any path value is read.
        ArgumentNullException.ThrowIfNull(route);
        // Clamping keeps the interpolation between ZTop and ZSeat: a negative percent gives ZTop
        // rather than a point beyond it.
        var clampedPercent = Math.Clamp(percent, 0, 100);
        // The branch tests the raw percent, so any value of 100 or more returns ZSeat exactly with
        // no floating-point rounding. Example: ZTop 20, ZSeat 8, percent 25 gives 20 - 12 * 25 /
        // 100 = 17.
        return percent >= 100
            ? route.Path.ZSeat
            : route.Path.ZTop - ((route.Path.ZTop - route.Path.ZSeat) * clampedPercent / 100.0);
    }
}
