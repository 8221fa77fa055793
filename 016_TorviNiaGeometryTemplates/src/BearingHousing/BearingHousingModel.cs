using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.BearingHousing;

/// <summary>
/// A Z layer of an axial block: an analytic Z interval over a planar outer
/// region — possibly a ring (the bore annulus).
/// </summary>
public sealed record BearingHousingZLayer(
    double Z0,
    double Z1,
    Paths64 Region);

/// <summary>
/// One axial prism block: Z layers in increasing Z.
/// </summary>
public sealed record BearingHousingZBlock(
    string Name,
    IReadOnlyList<BearingHousingZLayer> Layers);

/// <summary>
/// One continuation sub-cell in the canonical cell interface: a planar
/// cross-section swept along one axis over [A0, A1].
/// </summary>
public sealed record BearingHousingCell(
    BearingHousingCellAxis Axis,
    double A0,
    double A1,
    Paths64 Region,
    Paths64 RegionMax,
    string Zone,
    CookieCutterBounds? Bounds);

/// <summary>
/// THE member: the radial member segments (ordered by their start) plus
/// any Z axial prism blocks.
/// </summary>
public sealed class BearingHousingMemberCells
{
    public string Role { get; }
    public IReadOnlyList<BearingHousingYSegment> YSegments { get; }
    public IReadOnlyList<BearingHousingZBlock> ZBlocks { get; }

    public BearingHousingMemberCells(
        string role,
        IReadOnlyList<BearingHousingYSegment> ySegments,
        IReadOnlyList<BearingHousingZBlock> zBlocks)
    {
        ArgumentNullException.ThrowIfNull(role);
        ArgumentNullException.ThrowIfNull(ySegments);
        ArgumentNullException.ThrowIfNull(zBlocks);
        Role = role;
        // Segments are sorted by start here, so the Cells order and face lookups do not depend on
        // the order the caller passed them in.
        YSegments = [.. ySegments.OrderBy(s => s.A0)];
        ZBlocks = zBlocks;
    }

    /// <summary>
    /// Cells and volume are computed once and cached. Mutating YSegments or ZBlocks afterwards
    /// would leave them stale.
    /// </summary>
    IReadOnlyList<BearingHousingCell>? _cells;

    /// <summary>
    /// The canonical cell sequence: radial cells in Y, then axial cells in Z.
    /// </summary>
    public IReadOnlyList<BearingHousingCell> Cells =>
        _cells ??= BuildCells();

    public IReadOnlyList<string> Problems => [..
        YSegments.Where(s => s.LoftProblem is not null)
                 .Select(s => s.Zone + ": " + s.LoftProblem)];

    double? _volume;

    /// <summary>
    /// Analytic material volume: prismatic/conic frusta by their exact volume
    /// formula, axial layers as section area × height.
    /// </summary>
    public double AnalyticVolume => _volume ??= ComputeVolume();

    /// <summary>Axis-aligned box of all cells' bounds.</summary>
    public HandStampBox3 Box
    {
        get
        {
            double x0 = double.PositiveInfinity, x1 = double.NegativeInfinity;
            double tLo = x0, tHi = x1, m0 = x0, m1 = x1;
            foreach (BearingHousingCell c in Cells)
            {
                if (c.Bounds is not { } b) continue;
                x0 = Math.Min(x0, b.X0); x1 = Math.Max(x1, b.X1);
                // Axes are mixed on purpose. A Y cell's A range is the radial extent and its
                // bounds' Y is the axial one, while a Z cell's bounds' Y is radial and its A range
                // is axial.
                if (c.Axis == BearingHousingCellAxis.Y)
                {
                    m0 = Math.Min(m0, b.Y0); m1 = Math.Max(m1, b.Y1);
                    tLo = Math.Min(tLo, c.A0); tHi = Math.Max(tHi, c.A1);
                }
                else
                {
                    tLo = Math.Min(tLo, b.Y0); tHi = Math.Max(tHi, b.Y1);
                    m0 = Math.Min(m0, c.A0); m1 = Math.Max(m1, c.A1);
                }
            }
            // When no cell has bounds, x0 stays infinite and every box coordinate is NaN, not an
            // inverted box.
            return double.IsFinite(x0)
                ? new HandStampBox3(x0, x1, tLo, tHi, m0, m1)
                : new HandStampBox3(double.NaN, double.NaN, double.NaN,
                                    double.NaN, double.NaN, double.NaN);
        }
    }

    /// <summary>
    /// The cross-section at <c>y = <paramref name="y"/></c>: the union of the
    /// sections of every member segment that spans it.
    /// </summary>
    public Paths64 YSectionAt(double y)
    {
        // The 1e-9 tolerance lets a plane exactly at a segment boundary pick up both neighbours.
        // Their sections are then merged by the union.
        List<Paths64> parts = YSegments.Where(s => y >= s.A0 - 1e-9 && y <= s.A1 + 1e-9)
            .Select(s => s.SectionAt(y)).Where(r => r.Count > 0).ToList();
        // A single part is returned as is, and the union is only run for two or more parts.
        return parts.Count == 0 ? new Paths64() :
            parts.Count == 1 ? parts[0] : CookieCutterPlanar.Union(parts);
    }

    /// <summary>
    /// The outward wall of the continuation material at cut plane
    /// <c>y = <paramref name="y"/></c>, facing <paramref name="direction"/>
    /// (+1/−1): the segment ends capped at the plane, minus the sections of
    /// segments that continue past it.
    /// </summary>
    public Paths64 FaceAt(double y, int direction)
    {
        const double eps = 1e-9;
        bool plus = direction > 0;
        // Segments whose end lies on the plane on the facing side are capped there. For +1 those
        // are segments ending at y, and the cap is their end section.
        List<Paths64> cap = YSegments.Where(q => plus
                ? Math.Abs(q.A1 - y) < eps
                : Math.Abs(q.A0 - y) < eps)
            .Select(q => plus ? q.EndSection : q.StartSection).Where(r => r.Count > 0).ToList();
        // Segments that start on the far side of the same plane continue the material, so their
        // touching sections are subtracted. Only the overlap that stays exposed counts as outward
        // wall.
        List<Paths64> includes = YSegments.Where(q => plus
                ? Math.Abs(q.A0 - y) < eps
                : Math.Abs(q.A1 - y) < eps)
            .Select(q => plus ? q.StartSection : q.EndSection).Where(r => r.Count > 0).ToList();
        Paths64 plane = cap.Count == 0
            ? new Paths64()
            : CookieCutterPlanar.Union(cap);
        // With nothing continuing past the plane, the whole cap union is the face. With no cap it
        // is empty.
        return includes.Count == 0
            ? plane
            : CookieCutterPlanar.Difference(plane, CookieCutterPlanar.Union(includes));
    }

    List<BearingHousingCell> BuildCells()
    {
        var cells = new List<BearingHousingCell>();
        foreach (BearingHousingYSegment s in YSegments)
            cells.Add(new BearingHousingCell(
                BearingHousingCellAxis.Y, s.A0, s.A1,
                s.MinMaterial, s.MaxMaterial, s.Zone, s.RwBounds));
        foreach (BearingHousingZBlock b in ZBlocks)
            foreach (BearingHousingZLayer l in b.Layers)
                cells.Add(new BearingHousingCell(
                    BearingHousingCellAxis.Z, l.Z0, l.Z1,
                    l.Region, l.Region, b.Name,
                    CookieCutterPlanar.Bounds(l.Region)));
        return cells;
    }

    double ComputeVolume()
    {
        double v = 0;
        foreach (BearingHousingYSegment s in YSegments)
        {
            if (!s.IsCone)
            {
                // A non-cone segment is treated as a prism: its start section times its length, so
                // the end section is not consulted.
                v += CookieCutterPlanar.Area(s.StartSection) * s.Length;
            }
            else if (s.Loft is { } loft)
            {
                // Simpson's rule over the loft parameter 0, 0.5 and 1 gives the exact volume when
                // section area is at most cubic along the length, which covers conic frusta. For
                // example areas 4, 9 and 16 over length 6 give 6·(4+36+16)/6 = 56.
                v += s.Length *
                     (loft.AreaAt(0) + 4 * loft.AreaAt(0.5) + loft.AreaAt(1)) / 6;
            }
            else
            {
                // Without a loft the cone's section comes from s.Section at radius r0, the
                // midpoint radius and r1, weighted 1:4:1. For example r0 = 10 and r1 = 20 sample
                // radii 10, 15 and 20.
                double r0 = s.R0, r1 = s.R1;
                v += s.Length *
                     (CookieCutterPlanar.Area(s.Section(r0)) +
                      4 * CookieCutterPlanar.Area(s.Section((r0 + r1) / 2)) +
                      CookieCutterPlanar.Area(s.Section(r1))) / 6;
            }
        }
        foreach (BearingHousingZBlock b in ZBlocks)
            foreach (BearingHousingZLayer l in b.Layers)
                v += CookieCutterPlanar.Area(l.Region) * (l.Z1 - l.Z0);
        return v;
    }
}
