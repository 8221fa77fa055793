using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// One settled divider wall of the compartment partition as it will be cut in the box:
/// its id, its centre along the divider's own axis, and its footprint at full box height
/// (its glue tab included, for the board). Exported so the partition is testable without
/// the preview.
/// </summary>
public sealed record LiddedBoxDivider(string Id, double Center, CadVector2[] Footprint, CadVector2[] Visible);

/// <summary>
/// One axis of the partition as it settled — the numbers behind a gap. A divider sits
/// centred between its neighbours: the free space is whatever the <b>locked</b> walls leave,
/// divided by the walls plus the gaps. Exported so the spacing's maths is provable without
/// the preview.
/// </summary>
public sealed record LiddedBoxPartition(string Axis, double Span, double Available, double LockedSum, double? Free);

/// <summary>
/// An axis-aligned rectangle in world space (X/Y) — a wasted zone, or a raised block's
/// footprint. Exported so the board's boundary can be tested without the preview, which is
/// sized only once it has drawn.
/// </summary>
public readonly record struct LiddedBoxZone(double X0, double X1, double Y0, double Y1)
{
    /// <summary>
    /// Extent along X, taken as X1 minus X0 with no ordering check; it is negative when X1 lies
    /// left of X0, so zones must be built with X0 no greater than X1.
    /// </summary>
    public double Width => X1 - X0;

    /// <summary>
    /// Extent along Y, the same way; a zone from Y0 = 2 to Y1 = 7 is 5 high, while swapped bounds
    /// give -5, so keep Y0 no greater than Y1.
    /// </summary>
    public double Height => Y1 - Y0;
}

/// <summary>
/// One raised storage block as it will stand in the box: its kind, its centre, its footprint
/// and its height. Exported so the block rule — sit at the floor, or be carried by the plate
/// — is testable without the preview.
/// </summary>
public sealed record LiddedBoxBlock(
    string Kind, double Cx, double Cy, double W, double H, bool Raised, double Height);

/// <summary>
/// One plate feature as it will be cut, with its standing: a cutout cuts <b>through</b>, and a
/// pocket is a relief that has depth. Exported so that distinction is testable without the
/// preview.
/// </summary>
public sealed record LiddedBoxFeature(
    string Kind, string Name, CadVector2[] Outer, CadVector2[]? Hole, bool Raised, double Height);
