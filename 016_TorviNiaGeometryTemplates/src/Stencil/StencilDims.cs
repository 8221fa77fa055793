using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>
/// §4 dimensions: the DIMENSIONS of the stencil — the sizes of the solid the
/// boolean operations produce. Smooth offset curves are approximated by short
/// straight segments within <see cref="ArcTolerance"/> and
/// <see cref="CurveTolerance"/>; these are what that solid then measures.
/// </summary>
public sealed record StencilDims(IReadOnlyList<double> Plate,
    IReadOnlyList<double> Envelope,
    double T, double MaterialArea, double Volume, double OpeningArea,
    int Openings, int Holes, int Components,
    IReadOnlyList<StencilBridgeDim> Bridges,
    double? HoleDistance,
    IReadOnlyDictionary<int, IReadOnlyList<double>> Text)
{
    /// <summary>
    /// Both tolerances are in millimetres, so a straight segment never leaves its true arc by more
    /// than 0.01 mm.
    /// </summary>
    public static double ArcTolerance => 0.01; // mm
    /// <summary>
    /// Looser than the arc tolerance: a segment may stray up to 0.02 mm from a general curve.
    /// </summary>
    public static double CurveTolerance => 0.02;  // mm
}
