namespace TorviNia.Geometry.Templates.BearingHousing;

using Clipper2Lib;
using System;
using TorviNia.Geometry.Templates.CookieCutter;

/// <summary>
/// Body segment along Y with a constant or conical axis radius. Its sections are
/// the material region minus the axis disk of the radius at that height.
/// </summary>
public sealed class BearingHousingYSegment(
    double a0, double a1, Paths64 rw, double r0, double r1, double axisX, double axisZ, int n, string zone)
{
    public double A0 { get; } = a0;
    public double A1 { get; } = a1;
    public Paths64 Rw { get; } = rw ?? throw new ArgumentNullException(nameof(rw));
    public double R0 { get; } = r0;
    public double R1 { get; } = r1;
    public double AxisX { get; } = axisX;
    public double AxisZ { get; } = axisZ;
    public int N { get; } = n;
    public string Zone { get; } = zone ?? throw new ArgumentNullException(nameof(zone));
    public bool IsCone => Math.Abs(R1 - R0) > 1e-12;
    public double Length => A1 - A0;
    public CookieCutterBounds? RwBounds => CookieCutterPlanar.Bounds(Rw);

    public double RadiusAt(double y)
    {
        // A zero-length segment always uses the start radius.
        double t = A1 - A0 > 1e-12 ? Math.Clamp((y - A0) / (A1 - A0), 0, 1) : 0;
        return R0 + (R1 - R0) * t;
    }

    /// <summary>
    /// A radius of 1e-9 or less, or NaN, cuts no disk, and the region is only normalized.
    /// </summary>
    public Paths64 Section(double r) => !(r > 1e-9) ? CookieCutterPlanar.Normalize(Rw, FillRule.NonZero)
        : CookieCutterPlanar.Difference(Rw, BearingHousingCurves.Disk(AxisX, AxisZ, r, N));

    public Paths64 StartSection => _start ??= Section(R0);
    /// <summary>
    /// For a cylinder both ends share one cached section.
    /// </summary>
    public Paths64 EndSection => _end ??= IsCone ? Section(R1) : StartSection;

    /// <summary>
    /// The section at the larger radius holds the least material, the one at
    /// the smaller radius the most.
    /// </summary>
    public Paths64 MinMaterial => R0 >= R1 ? StartSection : EndSection;
    public Paths64 MaxMaterial => R0 >= R1 ? EndSection : StartSection;

    /// <summary>
    /// Loft between the start and end sections, built once on first use.
    /// </summary>
    public BearingHousingLoft? Loft => (_loft ??= BearingHousingCells.BuildLoft(this)).Loft;

    /// <summary>
    /// Reason the loft could not be built, if any.
    /// </summary>
    public string? LoftProblem => (_loft ??= BearingHousingCells.BuildLoft(this)).Problem;

    private Paths64? _start;
    private Paths64? _end;
    /// <summary>
    /// The loft and its problem are cached together, so BuildLoft runs at most once.
    /// </summary>
    private (BearingHousingLoft? Loft, string? Problem)? _loft;

    public Paths64 SectionAt(double y)
    {
        // Without a cone, every height has the same section.
        if (!IsCone) return StartSection;
        double t = A1 - A0 > 1e-12 ? Math.Clamp((y - A0) / (A1 - A0), 0, 1) : 0;
        BearingHousingLoft? loft = Loft;
        // When no loft could be built, the exact section is computed for the radius at y. This is
        // done anew on each call.
        return loft == null ? Section(RadiusAt(y)) : loft.At(t);
    }
}
