using Clipper2Lib;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>Intersections of a straight segment with a composed region.</summary>
public static class StencilChords
{
    /// <summary>Pieces of <paramref name="a"/>→<paramref name="b"/> inside <paramref name="region"/>, as clipped against it.
    /// Works for concave and holed regions alike.</summary>
    public static IReadOnlyList<(CookieCutterPoint A, CookieCutterPoint B)> Inside(Paths64 region, CookieCutterPoint a, CookieCutterPoint b)
    {
        ArgumentNullException.ThrowIfNull(region);
        var chords = new List<(CookieCutterPoint, CookieCutterPoint)>();
        // An empty region yields no chords instead of an empty clip run.
        if (region.Count == 0) return chords;

        var clipper = new Clipper64();
        var line = new Paths64 { new() { CookieCutterPlanar.ToPoint64(a), CookieCutterPlanar.ToPoint64(b) } };
        clipper.AddOpenSubject(line);
        clipper.AddClip(region);
        var neutral = new Paths64();
        var inside = new Paths64();
        // Clipper puts clipped open subjects only in the open solution, so the closed-path output
        // stays empty and just fills the call's signature.
        clipper.Execute(ClipType.Intersection, FillRule.NonZero, neutral, inside);
        // One open path may carry several vertices, so each consecutive pair becomes its own
        // chord.
        foreach (var path in inside)
            for (var i = 0; i + 1 < path.Count; i++)
                chords.Add((CookieCutterPlanar.ToPoint(path[i]), CookieCutterPlanar.ToPoint(path[i + 1])));
        return chords;
    }

    /// <summary>Total length of the segment's pieces that lie inside <paramref name="region"/>.</summary>
    public static double Length(Paths64 region, CookieCutterPoint a, CookieCutterPoint b) =>
        Inside(region, a, b).Sum(s => Hypot(s.B.X - s.A.X, s.B.Y - s.A.Y));

    /// <summary>Maximal parameter intervals <c>[t0, t1] ⊂ [0, 1]</c> along <paramref name="a"/>→<paramref name="b"/> whose
    /// midpoints the region contains. The segment is cut at every crossing with a region edge. Concave-safe.</summary>
    public static IReadOnlyList<(double T0, double T1)> Spans(Paths64 region, CookieCutterPoint a, CookieCutterPoint b)
    {
        ArgumentNullException.ThrowIfNull(region);
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var breakpoints = new List<double> { 0, 1 };
        foreach (var path in region)
        {
            var n = path.Count;
            for (var i = 0; i < n; i++)
            {
                var ep0 = CookieCutterPlanar.ToPoint(path[i]);
                var ep1 = CookieCutterPlanar.ToPoint(path[(i + 1) % n]);
                var ex = ep1.X - ep0.X;
                var ey = ep1.Y - ep0.Y;
                var denom = dx * ey - dy * ex;
                // Near-parallel edges give a denominator near zero and would blow up tA, so they
                // add no breakpoint.
                if (Math.Abs(denom) < 1e-15) continue; // Parallel reaches the wall via the midpoint test below.
                var tA = ((ep0.X - a.X) * ey - (ep0.Y - a.Y) * ex) / denom;
                var tE = ((ep0.X - a.X) * dy - (ep0.Y - a.Y) * dx) / denom;
                // Only crossings strictly inside the segment count, since 0 and 1 are already
                // breakpoints; edge endpoints count, so a vertex hit may add duplicates.
                if (tA > 0 && tA < 1 && tE is >= 0 and <= 1) breakpoints.Add(tA);
            }
        }

        // Duplicates survive the sort and are dropped below as zero-width intervals.
        breakpoints.Sort();
        var spans = new List<(double T0, double T1)>();
        for (var i = 0; i + 1 < breakpoints.Count; i++)
        {
            if (breakpoints[i + 1] <= breakpoints[i]) continue;
            var tm = (breakpoints[i] + breakpoints[i + 1]) / 2;
            // Between two neighbouring breakpoints nothing changes side, so one midpoint decides
            // the whole interval.
            if (!CookieCutterPlanar.Contains(region, new CookieCutterPoint(a.X + dx * tm, a.Y + dy * tm))) continue;
            // Touching inside intervals are merged, e.g. [0, 0.3] then [0.3, 0.7] becomes [0,
            // 0.7].
            if (spans.Count > 0 && spans[^1].T1 == breakpoints[i]) spans[^1] = (spans[^1].T0, breakpoints[i + 1]);
            else spans.Add((breakpoints[i], breakpoints[i + 1]));
        }
        return spans;
    }

    private static double Hypot(double x, double y) => Math.Sqrt((x * x) + (y * y));
}
