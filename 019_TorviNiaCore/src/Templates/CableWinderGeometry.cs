using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>One point on the (deformed) flange loop, with its offset normal and tangent.</summary>
public readonly record struct CableWinderLoopPoint(
    double U, double V,
    CadVector2 Normal,
    CadVector2 Tangent,
    int Piece,
    int Face);

/// <summary>The winding's loop around the flange, parameterised by the fraction <c>tau</c> of the
/// total path length.</summary>
/// <remarks>The loop is a rectangle (half-width <c>a</c>, half-height <c>bh</c>, corners rounded
/// about centres inset by <c>r</c>), traversed clockwise from the lead-out gap <c>u0</c>:
/// <code>
///   [0] top edge    : u0 -> a-r at height bh              (Face = 1)
///   [1] arc top-right     (pi/2 -> 0),   centre (a-r, bh-r)
///   [2] right edge  : 2*(bh-r), downward
///   [3] arc bottom-right  (0 -> -pi/2)
///   [4] bottom edge : 2*(a-r), leftward                   (Face = -1)
///   [5] arc bottom-left   (-pi/2 -> -pi)
///   [6] left edge   : 2*(bh-r), upward
///   [7] arc top-left      (pi -> pi/2)
///   [8] top edge    : -(a-r) -> u0                        (Face = 1)
/// </code>
/// Arcs and side edges carry Face 0. Arc lengths are measured at radius <c>r + oref</c>.</remarks>
public sealed class CableWinderLoopGeometry
{
    /// <summary>Pieces of the cycle, in <c>tau</c> order, each with <c>R0</c> and <c>Dt</c>.</summary>
    public IReadOnlyList<Piece> Pieces { get; }

    /// <summary>Total cycle path length, with the arcs measured at radius <c>r + oref</c>.</summary>
    public double Total { get; }

    /// <summary>Half-width of the loop rectangle.</summary>
    public double A { get; }

    /// <summary>Half-height of the loop rectangle.</summary>
    public double Bh { get; }

    /// <summary>Where the cycle starts along the top edge.</summary>
    public double U0 { get; }

    // Corner centre radius.
    private readonly double _r;

    /// <summary>
    /// Pieces with a negative length (u0 beyond a-r or below -(a-r)) measure as zero, so they get
    /// Dt 0 and are never chosen by Find.
    /// </summary>
    public CableWinderLoopGeometry(double a, double bh, double r, double oref, double u0)
    {
        A = a;
        Bh = bh;
        _r = r;
        U0 = u0;

        // Straight-segment half-lengths; the corner centres sit at (±smx, ±smy). With a=10, bh=6,
        // r=2 these are 8 and 4.
        double smx = a - r;
        double smy = bh - r;
        const double outer = Math.PI / 2;
        var straights = new List<Piece>
        {
            new() { K = 0, L = smx - u0, S = new(u0, bh), T = new(1, 0), N = new(0, 1), Face = 1 },
            new() { K = 1, IsArc = true, C = new(smx, smy), A0 = outer, A1 = 0 },
            new() { K = 2, L = 2 * smy, S = new(a, smy), T = new(0, -1), N = new(1, 0) },
            new() { K = 3, IsArc = true, C = new(smx, -smy), A0 = 0, A1 = -outer },
            new() { K = 4, L = 2 * smx, S = new(smx, -bh), T = new(-1, 0), N = new(0, -1), Face = -1 },
            new() { K = 5, IsArc = true, C = new(-smx, -smy), A0 = -outer, A1 = -Math.PI },
            new() { K = 6, L = 2 * smy, S = new(-a, -smy), T = new(0, 1), N = new(-1, 0) },
            new() { K = 7, IsArc = true, C = new(-smx, smy), A0 = Math.PI, A1 = outer },
            new() { K = 8, L = u0 + smx, S = new(-smx, bh), T = new(1, 0), N = new(0, 1), Face = 1 },
        };

        // Arcs are a quarter turn measured at r + oref, while At draws them at r + o, so the tau
        // spacing matches the geometry only when o equals oref.
        double Measure(Piece q) => q.IsArc ? outer * (r + oref) : Math.Max(0, q.L);

        double R = 0;
        foreach (var q in straights)
        {
            // R0 is the running arc-length where this piece starts; with a=10, bh=6, r=2, oref=0,
            // u0=0 the top edge ends at 8 and the first arc at 8+pi.
            q.R0 = R;
            R += Measure(q);
        }
        // Fractions are assigned only after the total is known, so build them now in a second pass.
        foreach (var q in straights) { q.T0 = q.R0 / R; q.Dt = Measure(q) / R; }

        Pieces = straights;
        Total = R;
    }

    private (Piece Q, double T) Find(double tau)
    {
        // Wraps tau into the cycle, so callers may pass any real fraction including negatives or
        // values past 1.
        tau = CableWinderMath.Frac(tau);
        foreach (var q in Pieces)
        {
            // Zero-length pieces are skipped, which also avoids dividing by Dt. The 1e-12 slack
            // keeps rounding at a piece boundary from falling through to the next piece.
            if (q.Dt > 0 && tau <= q.T0 + q.Dt + 1e-12)
                return (q, Math.Min(1, Math.Max(0, (tau - q.T0) / q.Dt)));
        }
        // Reached only if rounding leaves tau past every piece end; it returns the loop's end
        // point.
        return (Pieces[^1], 1);
    }

    /// <summary>Point at fraction <paramref name="tau"/> of the cycle (wrapped with
    /// <see cref="CableWinderMath.Frac"/>), moved <paramref name="o"/> along the outward normal.</summary>
    public CableWinderLoopPoint At(double tau, double o)
    {
        var (q, t) = Find(tau);
        if (q.IsArc)
        {
            // Angles run from A0 to A1, which always decrease, so s is -1 and the tangent is
            // clockwise, matching the traversal.
            double ang = q.A0 + ((q.A1 - q.A0) * t);
            double cos = Math.Cos(ang);
            double sin = Math.Sin(ang);
            // s flips the counter-clockwise perpendicular (-sin, cos) into the direction of
            // travel.
            double s = Math.Sign(q.A1 - q.A0);
            return new CableWinderLoopPoint(
                q.C.X + ((_r + o) * cos),
                q.C.Y + ((_r + o) * sin),
                new CadVector2(cos, sin),
                new CadVector2(-sin * s, cos * s),
                q.K,
                0);
        }

        // The outward offset o moves along the piece normal N; on the top edge this raises V.
        return new CableWinderLoopPoint(
            q.S.X + (q.T.X * q.L * t) + (q.N.X * o), q.S.Y + (q.T.Y * q.L * t) + (q.N.Y * o), q.N, q.T, q.K, q.Face);
    }

    /// <summary>One straight or arc piece of the cycle.</summary>
    public sealed class Piece
    {
        public int K { get; init; }
        public bool IsArc { get; init; }
        public double L { get; init; }
        public CadVector2 S { get; init; }
        public CadVector2 T { get; init; }
        public CadVector2 N { get; init; }
        public int Face { get; init; }
        public CadVector2 C { get; init; }
        public double A0 { get; init; }
        public double A1 { get; init; }
        /// <summary>
        /// R0, T0 and Dt are filled in by the geometry constructor after every piece exists; the
        /// other members are fixed at creation.
        /// </summary>
        public double R0 { get; set; }
        public double T0 { get; set; }
        public double Dt { get; set; }
    }
}
