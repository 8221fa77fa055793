using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Geometry.Templates.Bushing;

/// <summary>One closed interval <c>[Lo, Hi]</c>. A degenerate interval has zero length.</summary>
public readonly record struct BushingInterval(double Lo, double Hi)
{
    public double Length => Hi - Lo;

    public bool Contains(double x) => x >= Lo && x <= Hi;
}

/// <summary>Linear interval operations used by the bushing clearance calculations.</summary>
public static class BushingClearance
{
    /// <summary>Slope magnitude below which a segment with a sign change is treated as flat and split at
    /// <see cref="DegenerateRootFraction"/>.</summary>
    public const double SlopeEps = 1e-15;

    /// <summary>Fraction of a flat segment at which it is split when its slope is below
    /// <see cref="SlopeEps"/>.</summary>
    public const double DegenerateRootFraction = 0.5;

    /// <summary>Normalizes to disjoint, sorted, non-adjacent intervals.</summary>
    public static IReadOnlyList<BushingInterval> Union(IEnumerable<BushingInterval> spans)
        => UnionWithin(spans, 0);

    /// <summary>Normalizes to disjoint, sorted intervals that are separated by MORE than <paramref name="gap"/>.</summary>
    public static IReadOnlyList<BushingInterval> UnionWithin(IEnumerable<BushingInterval> spans, double gap)
    {
        ArgumentNullException.ThrowIfNull(spans);
        // Reversed intervals (Hi < Lo) are dropped; sorting by Lo lets one pass merge each span
        // only with the last kept one.
        var sorted = spans.Where(q => q.Hi >= q.Lo).OrderBy(q => q.Lo).ThenBy(q => q.Hi).ToList();
        var union = new List<BushingInterval>();
        foreach (var current in sorted)
        {
            // With gap 0 touching intervals merge, so [0,1] and [1,2] become [0,2]; a gap of 0.5
            // would also merge [0,1] with [1.4,2].
            if (union.Count > 0 && current.Lo <= union[^1].Hi + gap)
            {
                var last = union[^1];
                // Max keeps the wider end when a later span lies wholly inside the last one, e.g.
                // [0,5] then [1,2] stays [0,5].
                union[^1] = new BushingInterval(last.Lo, Math.Max(last.Hi, current.Hi));
                continue;
            }

            union.Add(current);
        }

        return union;
    }

    /// <summary>Intersection with the inclusive range <c>[lo, hi]</c>.</summary>
    public static IReadOnlyList<BushingInterval> Clip(IEnumerable<BushingInterval> spans, double lo, double hi)
    {
        ArgumentNullException.ThrowIfNull(spans);
        var clipped = new List<BushingInterval>();
        foreach (var span in spans)
        {
            var a = Math.Max(lo, span.Lo);
            var b = Math.Min(hi, span.Hi);
            // Equal ends are kept, so a span touching the range at one point survives as a
            // zero-length interval.
            if (b >= a) clipped.Add(new(a, b));
        }

        return clipped;
    }

    /// <summary>Forward intersection of two delta-space bands, normalized before display/downstream use.</summary>
    public static IReadOnlyList<BushingInterval> Intersect(
        IEnumerable<BushingInterval> a, IEnumerable<BushingInterval> b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // Materialized once because it is enumerated again for every element of a.
        var bb = b.Where(q => q.Hi >= q.Lo).ToList();
        List<BushingInterval> intersection = [];
        foreach (var x in a.Where(q => q.Hi >= q.Lo))
            foreach (var y in bb)
            {
                var lo = Math.Max(x.Lo, y.Lo);
                var hi = Math.Min(x.Hi, y.Hi);
                if (hi >= lo) intersection.Add(new(lo, hi));
            }

        // Pairwise overlaps can overlap each other, so the result is normalized before return.
        return Union(intersection);
    }

    /// <summary>Forward set difference. A degenerate admissible interval survives unless it lies inside a
    /// forbidden interval; parts of non-degenerate intervals that shrink to zero length are dropped.</summary>
    public static IReadOnlyList<BushingInterval> Subtract(
        IEnumerable<BushingInterval> a, IEnumerable<BushingInterval> b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        var subtrahend = Union(b);
        List<BushingInterval> difference = [];
        foreach (var admissible in Union(a))
        {
            // A point cannot be split by the loop below; it is kept whole unless some forbidden
            // interval contains it.
            if (admissible.Length == 0)
            {
                if (!Contains(subtrahend, admissible.Lo)) difference.Add(admissible);
                continue;
            }
            var parts = new List<BushingInterval> { admissible };
            foreach (var forbidden in subtrahend)
            {
                var remaining = new List<BushingInterval>();
                foreach (var part in parts)
                {
                    // Strict comparisons treat intervals that only touch as disjoint, so [0,2]
                    // minus [2,3] leaves [0,2] intact.
                    if (forbidden.Hi <= part.Lo || forbidden.Lo >= part.Hi)
                    {
                        remaining.Add(part);
                        continue;
                    }
                    if (forbidden.Lo > part.Lo) remaining.Add(new(part.Lo, forbidden.Lo));
                    // Both pieces may be added when the forbidden interval lies strictly inside:
                    // [0,10] minus [3,4] gives [0,3] and [4,10].
                    if (forbidden.Hi < part.Hi) remaining.Add(new(forbidden.Hi, part.Hi));
                }
                parts = remaining;
            }
            // Zero-length remnants of a non-degenerate interval are dropped, unlike an admissible
            // point handled above.
            difference.AddRange(parts.Where(s => s.Length > 0));
        }
        return Union(difference);
    }

    /// <summary>Total width of a normalized (Union) interval list — degenerate intervals contribute 0.</summary>
    public static double Width(IEnumerable<BushingInterval> spans) => Union(spans).Sum(q => q.Length);

    /// <summary>True iff <paramref name="x"/> falls inside any interval of <paramref name="spans"/>.</summary>
    public static bool Contains(IEnumerable<BushingInterval> spans, double x)
    {
        ArgumentNullException.ThrowIfNull(spans);
        return spans.Any(q => q.Contains(x));
    }

    /// <summary>Maps each z-span <c>[Lo, Hi]</c> to the delta interval <c>[a − Hi, b − Lo]</c>.</summary>
    public static IReadOnlyList<BushingInterval> ZToDelta(
        IEnumerable<BushingInterval> zSpans, double a, double b)
    {
        ArgumentNullException.ThrowIfNull(zSpans);
        // Hi maps to the low end because delta falls as z rises; z span [2,3] with a=10, b=12
        // gives [7,10].
        return zSpans.Select(q => new BushingInterval(a - q.Hi, b - q.Lo)).ToList();
    }

    /// <summary>
    /// <para>Piecewise-linear threshold set of <paramref name="f"/> over [<paramref name="lo"/>,
    /// <paramref name="hi"/>]: the union of the segments between the endpoints and the inner
    /// <paramref name="breakpoints"/> on which <c>f(t) <paramref name="op"/> <paramref name="threshold"/></c>
    /// holds. A segment with a sign change is split at its linear root; a segment with a non-finite endpoint
    /// value is skipped. When <paramref name="lo"/> equals <paramref name="hi"/> the result is
    /// [lo, lo] if that point satisfies the comparison.</para>
    /// </summary>
    public static IReadOnlyList<BushingInterval> PlSet(
        Func<double, double> f, IEnumerable<double> breakpoints, double lo, double hi,
        BushingThresholdOp op, double threshold)
    {
        ArgumentNullException.ThrowIfNull(f);
        ArgumentNullException.ThrowIfNull(breakpoints);
        var ts = new SortedSet<double> { lo, hi };
        foreach (var b in breakpoints)
            if (b > lo && b < hi) ts.Add(b);
        var l = ts.ToList();
        List<BushingInterval> set = [];
        for (var i = 0; i + 1 < l.Count; i++)
        {
            var a = l[i];
            var b = l[i + 1];
            var fa = f(a);
            var fb = f(b);
            // The whole segment is skipped, so a non-finite value at one breakpoint also drops the
            // neighbouring segment on its other side.
            if (!double.IsFinite(fa) || !double.IsFinite(fb)) continue;
            var aOk = Ok(fa);
            var bOk = Ok(fb);
            if (aOk && bOk)
            {
                set.Add(new(a, b));
                continue;
            }
            // Both ends fail; a segment that dips into the set between breakpoints is not detected
            // because f is assumed linear on it.
            if (aOk == bOk) continue;
            // A near-zero difference would divide to a huge or non-finite fraction, so the
            // midpoint is used instead.
            var s = Math.Abs(fb - fa) < SlopeEps
                ? DegenerateRootFraction
                : (threshold - fa) / (fb - fa);
            // The fraction is clamped to [0,1] so the split always stays inside the segment;
            // f(a)=0, f(b)=4, threshold 1 gives a quarter of the way.
            var splitT = a + Math.Max(0, Math.Min(1, s)) * (b - a);
            set.Add(aOk ? new(a, splitT) : new(splitT, b));
        }
        // When lo equals hi there are no segments, so the single point is tested on its own.
        if (l.Count == 1)
        {
            var fl = f(lo);
            if (double.IsFinite(fl) && Ok(fl)) set.Add(new(lo, lo));
        }
        return Union(set);

        // Any op value other than the three listed compares with >=.
        bool Ok(double v) => op switch
        {
            BushingThresholdOp.Less => v < threshold,
            BushingThresholdOp.LessOrEqual => v <= threshold,
            BushingThresholdOp.Greater => v > threshold,
            _ => v >= threshold,
        };
    }
}
