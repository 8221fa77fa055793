using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>Resolved template dimensions consumed by authored trace resolution.</summary>
public sealed record CookieCutterDims(
    IReadOnlyList<double> Cut,
    IReadOnlyList<double> Wall,
    IReadOnlyList<double> Grip,
    IReadOnlyList<double> Blade,
    IReadOnlyList<double> Base,
    double H,
    double? StampHeight)
{
    // One fabrication resolution for every trace path: bridge join arcs tessellate to
    // this chord tolerance.
    public static double ArcTolerance => 0.01;

    // Sharp-feature preserving tolerance for glyph, outline, and rod-centreline authoring.
    public static double CurveTolerance => 0.02;
}
