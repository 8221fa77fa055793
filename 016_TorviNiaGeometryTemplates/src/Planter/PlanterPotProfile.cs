/*
 * Holds one pot's resolved dimensions, style flags, foot layout and drain-hole layout, all set
 * once by PlanterProfiles.Pot through init-only properties. Derived members turn the inner sizes
 * into outer sizes by adding the wall. Round styles get the radius at each height from the cone
 * chain. The square style builds its rounded-rectangle outlines on first request and caches them,
 * because they do not depend on height.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Planter;

public sealed class PlanterPotProfile
{
    /// <summary>
    /// Filled on the first OuterAt or InnerAt call for a non-round pot and reused afterwards; this
    /// works because the inputs they depend on cannot change after initialisation.
    /// </summary>
    private List<(double X, double Y)>? _squareOuter;
    private List<(double X, double Y)>? _squareInner;
    public required string Style { get; init; }
    /// <summary>
    /// Only "S01" and "S02" count as round; any other style string takes the rounded-rectangle
    /// branches below.
    /// </summary>
    public bool Round => Style is "S01" or "S02";
    public bool Cone => Style == "S02";
    public bool Square => Style == "S03";
    public required int Rule { get; init; }
    /// <summary>
    /// Rule 7 gives 12-segment hole circles and every other rule gives 24, the same choice
    /// PlanterProfiles.Pot uses when it builds the holes.
    /// </summary>
    public int HoleSegments => Rule == 7 ? 12 : 24;
    public required double Depth { get; init; }
    public required double Wall { get; init; }
    public required double Bottom { get; init; }
    public double Top => Bottom + Depth;
    public PlanterConeChain? Chain { get; init; }
    public double L { get; init; }
    public double W { get; init; }
    public double R { get; init; }
    /// <summary>
    /// The wall is added on both sides, so L = 100 and Wall = 3 give Lo = 106; the corner radius
    /// grows by a single wall, so R = 10 gives Ro = 13.
    /// </summary>
    public double Lo => L + 2 * Wall;
    public double Wo => W + 2 * Wall;
    public double Ro => R + Wall;
    public double K => Chain?.K ?? 0;
    public double OuterBottomRadius => Chain?.OuterRadiusAt(0) ?? double.NaN;
    public double MouthRadius => Chain?.OuterRadiusAt(Top) ?? double.NaN;
    public double FloorRadius => Chain?.FloorRadius ?? double.NaN;
    /// <summary>
    /// Round styles need Chain to be set. For the square style z is ignored and the cached outline
    /// is returned.
    /// </summary>
    public List<(double X, double Y)> OuterAt(double z) => Round ? PlanterPlanar.Circle(0, 0, Chain!.OuterRadiusAt(z), 96) : _squareOuter ??= PlanterPlanar.RoundRect(Lo / 2, Wo / 2, Ro, 0, 0);
    public List<(double X, double Y)> InnerAt(double z) => Round ? PlanterPlanar.Circle(0, 0, Chain!.InnerRadiusAt(z), 96) : _squareInner ??= PlanterPlanar.RoundRect(L / 2, W / 2, R, 0, 0);
    public double OuterRadiusAt(double z) => Chain?.OuterRadiusAt(z) ?? double.NaN;

    public required bool FootOn { get; init; }
    public required double E { get; init; }
    public double Fa { get; init; }
    public double Fb { get; init; }
    public double Fin { get; init; }
    public double Fc { get; init; }
    public int Fn { get; init; }
    public double FootCenterRadius { get; init; } = double.NaN;
    public double FootCenterX { get; init; } = double.NaN;
    public double FootCenterY { get; init; } = double.NaN;
    public required IReadOnlyList<PlanterFoot> Feet { get; init; }
    public PlanterRingFoot? Ring { get; init; }
    public static List<(double X, double Y)> FootRect(PlanterFoot f, double ha, double hb)
        => new[] { (-1.0, -1.0), (1, -1), (1, 1), (-1, 1) }.Select(s => (f.Center.X + s.Item1 * ha * f.U.X + s.Item2 * hb * f.V.X, f.Center.Y + s.Item1 * ha * f.U.Y + s.Item2 * hb * f.V.Y)).ToList();
    /// <summary>
    /// Insets the foot rectangle by d on every side, so Fa = 20 and d = 2 give a half-width of 8.
    /// </summary>
    public List<(double X, double Y)> FootRect(PlanterFoot f, double d) => FootRect(f, Fa / 2 - d, Fb / 2 - d);

    public required bool DrainOn { get; init; }
    public double HoleRadius { get; init; }
    public required IReadOnlyList<PlanterHole> Holes { get; init; }
    public int RingCount { get; init; }
    public double RingRadius { get; init; }
    public int Nx { get; init; }
    public int Ny { get; init; }
    public double Px { get; init; }
    public double Py { get; init; }
    /// <summary>
    /// Round pots with ring holes report "d.Rr", square pots with a grid report "d.px", and every
    /// other case reports "d.dh".
    /// </summary>
    public string HoleKey => Round ? RingCount > 0 ? "d.Rr" : "d.dh" : Nx > 0 ? "d.px" : "d.dh";
}
