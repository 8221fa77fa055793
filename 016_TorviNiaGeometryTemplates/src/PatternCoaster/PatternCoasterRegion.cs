using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

// Pattern Coaster region types: shapes, boundary elements and pieces, and the design domain.
namespace TorviNia.Geometry.Templates.PatternCoaster;

// A polygon region: an outer boundary ring and its hole rings, XY plane.
public sealed record PcPolyRegion((double x, double y)[] Outer, IReadOnlyList<(double x, double y)[]> Holes);

// One boundary element: a circular arc (center C, radius R, angles T0..T1) or the
// segment A→B.
public readonly record struct PcEl(
    bool Arc,
    (double x, double y) A,
    (double x, double y) B,
    (double x, double y) C,
    double R,
    double T0,
    double T1)
{
    /// <summary>
    /// A segment leaves C, R and the angles at zero; Arc tells which fields are meaningful.
    /// </summary>
    public static PcEl Seg((double x, double y) a, (double x, double y) b) => new(false, a, b, default, 0, 0, 0);
    public static PcEl ArcOf((double x, double y) c, double r, double t0, double t1) => new(true, default, default, c, r, t0, t1);
}

// A boundary piece: the part S0..S1 of an element, with its direction flag, midpoint and end points.
public sealed record PcPiece(PcEl E, double S0, double S1, bool Fwd, (double x, double y) M, (double x, double y) P0, (double x, double y) P1);

// Region algebra
public sealed class PcShape
{
    /// <summary>
    /// Instances come only from the factory methods below; each sets just the properties for its
    /// kind and leaves the rest at their defaults.
    /// </summary>
    private PcShape(PcKind kind) => Kind = kind;
    public PcKind Kind { get; }
    public (double x, double y) C { get; private init; }
    public double R { get; private init; }                          // Circle
    public double R0 { get; private init; }                         // Ann
    public double R1 { get; private init; }
    public double Hw { get; private init; }                         // RRect
    public double Hh { get; private init; }
    public double Rr { get; private init; }
    public double A { get; private init; }
    public IReadOnlyList<PcPolyRegion> Regs { get; private init; } = Array.Empty<PcPolyRegion>();  // Poly
    public PcShape? DA { get; private init; }                       // Dif
    public PcShape? DB { get; private init; }
    public IReadOnlyList<PcPiece> Pieces { get; private init; } = Array.Empty<PcPiece>();          // Reg

    public static PcShape Circle((double x, double y) c, double r) => new(PcKind.Circle) { C = c, R = r };
    /// <summary>
    /// A non-positive inner radius yields a plain circle of radius r1, so callers may see Kind
    /// Circle rather than Ann.
    /// </summary>
    public static PcShape Ann((double x, double y) c, double r0, double r1) =>
        r0 > 0 ? new(PcKind.Ann) { C = c, R0 = r0, R1 = r1 } : Circle(c, r1);
    public static PcShape RRect((double x, double y) c, double hw, double hh, double r, double a = 0) =>
        new(PcKind.RRect) { C = c, Hw = hw, Hh = hh, Rr = r, A = a };
    public static PcShape Poly(IReadOnlyList<PcPolyRegion> regs) => new(PcKind.Poly) { Regs = regs };
    public static PcShape Dif(PcShape a, PcShape b) => new(PcKind.Dif) { DA = a, DB = b };
    public static PcShape Reg(IReadOnlyList<PcPiece> pieces) => new(PcKind.Reg) { Pieces = pieces };
}

/// <summary>
/// Pieces and Area of an intersection, with the same pieces wrapped as a Reg shape.
/// </summary>
public sealed record PcMeet(IReadOnlyList<PcPiece> Pieces, double Area, PcShape Reg);

public sealed class PcDomain
{
    internal PcDomain(IReadOnlyList<PcShape> pos, IReadOnlyList<PcShape> neg)
    {
        Pos = pos; Neg = neg;
        var all = new List<PcEl>();
        all.AddRange(pos.Concat(neg).SelectMany(PatternCoasterRegion.Els));
        // Pieces come from arranging the elements of every included and excluded shape together,
        // so excluded boundaries cut included ones; InX is the test that decides which pieces
        // bound the domain.
        Pieces = PatternCoasterRegion.Arrange(new ElementIndex<PcEl>(all), InX);
        // Area is derived from the arranged pieces only, so it changes only when Pos or Neg change
        // and the domain is rebuilt.
        Area = PatternCoasterRegion.AreaOf(Pieces);
    }
    public IReadOnlyList<PcShape> Pos { get; }
    public IReadOnlyList<PcShape> Neg { get; }
    public IReadOnlyList<PcPiece> Pieces { get; }
    public double Area { get; }
    /// <summary>
    /// A point is inside only if some included shape holds it and no excluded shape does; with an
    /// empty Pos nothing is inside.
    /// </summary>
    public bool InX((double x, double y) p) => Pos.Any(s => PatternCoasterRegion.InS(s, p)) && !Neg.Any(s => PatternCoasterRegion.InS(s, p));
}

// Symbolic dimension
public sealed record PcDim(string K, double Lo, double Hi, double L);
