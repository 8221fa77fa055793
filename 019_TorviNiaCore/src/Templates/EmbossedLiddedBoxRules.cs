/*
 * Plain data records for a lidded box template: an axis-aligned envelope with derived extents,
 * plus pose, note, issue-context and front-face records with defaults.
 */
using System;
using System.Collections.Generic;

namespace TorviNia.Core.Templates;

public readonly record struct LiddedBoxEnvelope(
    double X0, double X1, double Y0, double Y1, double Z0, double Z1)
{
    /// <summary>
    /// Extents are upper bound minus lower bound, so X0 = 2 and X1 = 10 give Width 8; reversed
    /// bounds give a negative value.
    /// </summary>
    public double Width => X1 - X0;
    public double Depth => Y1 - Y0;
    public double Height => Z1 - Z0;
    /// <summary>
    /// Each read builds a new array in width, depth, height order.
    /// </summary>
    public double[] Size => new[] { Width, Depth, Height };
}

public sealed record LiddedBoxPose(string Id, bool NeedsSupport, double[] Size);

public sealed record LiddedBoxNote(string Field, string Code, string Message);

public sealed record LiddedBoxIssueContext(
    string? Target = null,
    string? Region = null,
    double Value = 0,
    double Limit = 0,
    IReadOnlyList<LiddedBoxOverhang>? Overhangs = null);

public sealed record LiddedBoxFront
{
    public string Kind { get; init; } = "face";
    public LiddedBoxZone Area { get; init; } = new(0, 0, 0, 0);
    public double YPlane { get; init; }
    public double PadHalf { get; init; }
    public LiddedBoxZone TextZone { get; init; } = new(0, 0, 0, 0);
    /// <summary>
    /// Defaults to an empty list, so Blocks is not null unless set to null.
    /// </summary>
    public IReadOnlyList<LiddedBoxBlock> Blocks { get; init; } = Array.Empty<LiddedBoxBlock>();
    public bool TextActive { get; init; }
    public bool Active { get; init; }
}
