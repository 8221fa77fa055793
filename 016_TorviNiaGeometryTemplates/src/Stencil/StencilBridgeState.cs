using Clipper2Lib;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// The per-bridge verdict: whether a bridge is stale or bad and why, its placement, its ring and
/// piece, the measured areas, the ends it joins, its overlaps and its <b>effective width</b>
/// next to the authored <see cref="StencilBridge.Width"/>.
///
/// Immutable. Built once, then read.
/// </summary>
public sealed record StencilBridgeState
{
    public required string Id { get; init; }

    public required StencilBridge Source { get; init; }

    public bool Stale { get; init; }

    public bool Bad { get; init; }

    public string? Why { get; init; }

    public StencilBridgePlacement? Placement { get; init; }

    public bool Moved { get; init; }

    public IReadOnlyList<CookieCutterPoint>? Ring { get; init; }

    /// <summary>
    /// Piece and Shrunk start as empty path lists rather than null, so readers can enumerate them
    /// without a null check.
    /// </summary>
    public Paths64 Piece { get; init; } = new Paths64();

    public Paths64 Shrunk { get; init; } = new Paths64();

    public double OutArea { get; init; }

    public double CutArea { get; init; }

    public double InOpeningArea { get; init; }

    /// <summary>
    /// Both ends default to -1 when left unset, so check for that value before using one as an
    /// index.
    /// </summary>
    public int EndA { get; init; } = -1;

    public int EndB { get; init; } = -1;

    public string EndNameA { get; init; } = "";

    public string EndNameB { get; init; } = "";

    public string Label { get; init; } = "";

    public double OverlapA { get; init; }

    public double OverlapB { get; init; }

    public double EffectiveWidth { get; init; }

    public CookieCutterPoint WidthAt { get; init; }

    public double Occlusion { get; init; }

    /// <summary>
    /// Defaults to an empty list when no blocked stretches are given.
    /// </summary>
    public IReadOnlyList<(double, double)> OcclusionSegments { get; init; } = Array.Empty<(double, double)>();

    /// <summary>
    /// A bridge counts as live only when it is neither stale nor bad; either flag alone takes it
    /// out.
    /// </summary>
    public bool Live => !Stale && !Bad;
}
