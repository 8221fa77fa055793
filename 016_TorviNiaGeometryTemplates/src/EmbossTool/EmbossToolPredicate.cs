/*
 * Builds a concurrently readable image of a roller relief and answers two kinds of query on it:
 * how much relief area lies inside an x/u rectangle, and which u-intervals the relief covers. The
 * constructor splits the relief paths into pieces with holes, works out the core and top radii,
 * and files each piece into fixed u-bins. Area queries walk only the bins they touch and clip each
 * candidate piece with EmbossToolClip. Interval queries merge piece extents through
 * EmbossToolIntervals. The full-width result is computed lazily and partial ranges are cached per
 * (xa, xb) key.
 */
using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.EmbossTool;

internal static class EmbossToolIntervals
{
    /// <summary>
    /// Sorts by Lo and folds each interval into the last merged one when it starts within tolerance
    /// of that one's Hi. For example, (0,1), (1+1e-10,2), (3,4) with tolerance 1e-9 gives (0,2),
    /// (3,4). Empty input gives an empty list.
    /// </summary>
    public static List<(double Lo, double Hi)> Merge(
        IEnumerable<(double Lo, double Hi)> list,
        double tolerance)
    {
        var merged = new List<(double Lo, double Hi)>();
        foreach (var iv in list.OrderBy(v => v.Lo))
        {
            if (merged.Count > 0 && iv.Lo <= merged[^1].Hi + tolerance)
                merged[^1] = (merged[^1].Lo, Math.Max(merged[^1].Hi, iv.Hi));
            else
                merged.Add(iv);
        }

        return merged;
    }
}

/// <summary>Self-contained, concurrently readable image of the roller relief.</summary>
public sealed class EmbossToolRollerBody
{
    private sealed class ReliefPiece
    {
        private readonly double[][] _outer;
        private readonly double[][][] _holes;
        public ReliefPiece(
            IReadOnlyList<CookieCutterPoint> outer,
            IReadOnlyList<IReadOnlyList<CookieCutterPoint>> holes)
        {
            // Each ring is kept as a pair of parallel arrays [xs, ys], which is the form
            // EmbossToolClip.Area takes; the bounding box comes from the outer ring only.
            _outer = [[.. outer.Select(p => p.X) ], [.. outer.Select(p => p.Y) ]];
            _holes = [.. holes.Select(h => new[] { h.Select(p => p.X).ToArray(), h.Select(p => p.Y).ToArray() })];
            X0 = outer.Min(p => p.X); X1 = outer.Max(p => p.X);
            U0 = outer.Min(p => p.Y); U1 = outer.Max(p => p.Y);
        }
        public double X0 { get; }
        public double X1 { get; }
        public double U0 { get; }
        public double U1 { get; }

        public double Area(double x0, double x1, double y0, double y1)
        {
            // Abs makes the result independent of ring orientation, and each hole's clipped area
            // is subtracted from the outer ring's.
            var a = Math.Abs(EmbossToolClip.Area(_outer[0], _outer[1], x0, x1, y0, y1));
            foreach (var h in _holes) a -= Math.Abs(EmbossToolClip.Area(h[0], h[1], x0, x1, y0, y1));
            return a;
        }
    }

    private const int Bins = 256;
    private readonly ReliefPiece[] _pieces;
    /// <summary>
    /// For each u-bin, the indices of pieces whose u-range overlaps that bin.
    /// </summary>
    private readonly int[][] _bins;
    private readonly double _binWidth;
    private readonly Lazy<IReadOnlyList<(double A, double B)>> _u;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(double A, double B), IReadOnlyList<(double A, double B)>> _ux = new();
    public EmbossToolRollerBody(EmbossToolChain chain, Paths64 relief)
    {
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(relief);
        Chain = chain;
        Relief = relief;
        _pieces = [.. CookieCutterPlanar.Pieces(relief).Select(p => new ReliefPiece(p.Outer, p.Holes))];
        var hasPieces = _pieces.Length > 0;
        // A negative chain cuts the relief inward, so its core sits A below R0; with R0=10 and
        // A=1, neck is 9.
        var neck = chain.Neg ? chain.R0 - chain.A : chain.R0;
        // Without pieces, a negative chain keeps Rc=R0 and Rt=Rc, so HasReliefLayer is false. With
        // pieces, Neg gives Rc=9, Rt=10, and non-Neg gives Rc=10, Rt=11.
        Rc = hasPieces || !chain.Neg ? neck : chain.R0;
        Rt = hasPieces ? neck + chain.A : Rc;
        Rb = chain.Db / 2;
        _binWidth = chain.C0 / Bins;
        var bins = new List<int>[Bins];
        for (var i = 0; i < Bins; i++) bins[i] = new();
        // A piece is listed in every bin from Bin(U0) to Bin(U1), so one piece can appear in
        // several bins.
        for (var i = 0; i < _pieces.Length; i++)
            for (var b = Bin(_pieces[i].U0); b <= Bin(_pieces[i].U1); b++) bins[b].Add(i);
        _bins = [.. bins.Select(b => b.ToArray())];
        _u = new(() => EmbossToolIntervals.Merge([.. _pieces.Select(p => (p.U0, p.U1))], 1e-9));
    }

    public static EmbossToolRollerBody From(EmbossToolModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return new(model.Chain, model.Relief);
    }

    public EmbossToolChain Chain { get; }
    public Paths64 Relief { get; }
    public double Rc { get; }
    public double Rt { get; }
    public double Rb { get; }
    public bool HasReliefLayer => Rt > Rc + 1e-12;

    public IReadOnlyList<(double A, double B)> ReliefU => _u.Value;

    /// <summary>
    /// Merged u-intervals covered by the relief within the cross-section
    /// range (xa, xb). A range spanning the full width returns
    /// <see cref="ReliefU"/>; other ranges are cached.
    /// </summary>
    public IReadOnlyList<(double A, double B)> ReliefUx(double xa, double xb)
    {
        // A range reaching both edges of width B, within 1e-9, returns the shared lazy result
        // rather than adding a cache entry.
        if (xa <= -Chain.B / 2 + 1e-9 && xb >= Chain.B / 2 - 1e-9) return ReliefU;
        return _ux.GetOrAdd((xa, xb), k =>
        {
            // Probe strip over (xa, xb), spanning u from -C₀ to 2·C₀.
            var probe = new Paths64 { new() {
                new(CookieCutterPlanar.Q(k.A), CookieCutterPlanar.Q(-Chain.C0)),
                new(CookieCutterPlanar.Q(k.B), CookieCutterPlanar.Q(-Chain.C0)),
                new(CookieCutterPlanar.Q(k.B), CookieCutterPlanar.Q(2 * Chain.C0)),
                new(CookieCutterPlanar.Q(k.A), CookieCutterPlanar.Q(2 * Chain.C0))
            } };
            // Only the u-extent of each clipped outer ring counts, so holes do not split an
            // interval.
            return EmbossToolIntervals.Merge(
                CookieCutterPlanar.Pieces(CookieCutterPlanar.Intersect(Relief, probe))
                    .Select(p => (p.Outer.Min(q => q.Y), p.Outer.Max(q => q.Y))),
                1e-9);
        });
    }

    public double ReliefArea(double x0, double x1, double u0, double u1)
    {
        // No pieces, or a query u-range entirely outside (0, C0), gives zero without scanning.
        if (_pieces.Length == 0 || u1 <= 0 || u0 >= Chain.C0) return 0;
        var b0 = Bin(u0);
        var b1 = Bin(u1);
        var a = 0d;
        for (var b = b0; b <= b1; b++)
            foreach (var i in _bins[b])
            {
                var p = _pieces[i];
                // A piece is summed only in the first scanned bin that lists it, max(b0, Bin(U0)),
                // so a piece in several bins is not counted twice. For example, U0 in bin 3 with
                // b0=5 counts it at b=5. Pieces whose bounding box misses the rectangle are
                // skipped.
                if (Math.Max(b0, Bin(p.U0)) != b || p.X1 <= x0 || p.X0 >= x1 || p.U1 <= u0 || p.U0 >= u1) continue;
                a += p.Area(x0, x1, u0, u1);
            }

        return a;
    }

    /// <summary>
    /// Out-of-range u is clamped into the end bins; with C0=256 the width is 1, so u=-0.5 maps to 0
    /// and u=300 to 255.
    /// </summary>
    private int Bin(double u) => (int)Math.Clamp(Math.Floor(u / _binWidth), 0, Bins - 1);
}

/// <summary>Optional overrides for the relation computation.</summary>
public sealed record EmbossToolRelationFixture(
    double? EndRadius = null,
    double? SplitZ    = null,
    bool   DropUpper  = false,
    bool   NoSweep    = false,
    bool   Throw      = false);

internal static class EmbossToolClip
{
    public static double Area(double[] xs, double[] ys, double x0, double x1, double y0, double y1)
    {
        // Fewer than three vertices, or an empty or inverted rectangle, gives zero.
        if (xs.Length < 3 || x1 <= x0 || y1 <= y0) return 0;
        var px = new List<double>(xs);
        var py = new List<double>(ys);
        // The polygon is clipped against the four rectangle sides one after another, then the
        // shoelace sum gives a signed area whose sign follows ring orientation.
        Cut(ref px, ref py, 0, x0, true);
        Cut(ref px, ref py, 0, x1, false);
        Cut(ref px, ref py, 1, y0, true);
        Cut(ref px, ref py, 1, y1, false);
        var a = 0d;
        for (int i = 0, n = px.Count; i < n; i++)
        {
            var j = i + 1 == n ? 0 : i + 1;
            a += px[i] * py[j] - px[j] * py[i];
        }

        return a / 2;
    }

    /// <summary>
    /// Walks each edge, keeps vertices on the kept side (a vertex exactly on v counts as kept), and
    /// adds the crossing point wherever an edge changes side. The lists are replaced through ref.
    /// </summary>
    private static void Cut(ref List<double> px, ref List<double> py, int axis, double v, bool keepAbove)
    {
        var n = px.Count;
        if (n == 0) return;
        var nx = new List<double>(n + 4);
        var ny = new List<double>(n + 4);
        var c = axis == 0 ? px : py;
        for (var i = 0; i < n; i++)
        {
            var j = i + 1 == n ? 0 : i + 1;
            var inI = keepAbove ? c[i] >= v : c[i] <= v;
            var inJ = keepAbove ? c[j] >= v : c[j] <= v;
            if (inI)
            {
                nx.Add(px[i]);
                ny.Add(py[i]);
            }

            if (inI == inJ) continue;
            // The endpoints lie on opposite sides here, so c[j] differs from c[i] and the division
            // is defined.
            var t = (v - c[i]) / (c[j] - c[i]);
            nx.Add(px[i] + t * (px[j] - px[i]));
            ny.Add(py[i] + t * (py[j] - py[i]));
        }

        px = nx;
        py = ny;
    }
}
