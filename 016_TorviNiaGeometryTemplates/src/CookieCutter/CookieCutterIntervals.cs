using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>
/// A one-dimensional interval of the travel line Z (§2.1.8 ‘IP’).
/// Placed at Z, its piece is the in-plan cross-section: Open = (Lo, Hi), Closed = [Lo, Hi].
/// Lo==Hi (shut) is the single point {Lo}. Lo/Hi are travel lengths in BASE coordinates (§2.0.6).
/// </summary>
public readonly record struct CookieCutterInterval(double Lo, double Hi, bool LoClosed, bool HiClosed)
{
    /// <summary>The standard numeric tolerance used when comparing travel coordinates.</summary>
    public const double Tolerance = 1e-12;

    /// <summary>Creates an open interval (lo, hi), for a border region (excluding its cut lines).</summary>
    public static CookieCutterInterval Open(double lo, double hi) => new(lo, hi, false, false);

    /// <summary>Creates a closed interval [lo, hi], for material present on its cut line.</summary>
    public static CookieCutterInterval Closed(double lo, double hi) => new(lo, hi, true, true);

    /// <summary>Creates the degenerate single-point interval {x}, closed at both ends and shut.</summary>
    public static CookieCutterInterval Point(double x) => new(x, x, true, true);

    /// <summary>Whether the bounds coincide within <see cref="Tolerance"/>, i.e. the interval is a single point.</summary>
    public bool IsPoint => System.Math.Abs(Hi - Lo) <= Tolerance;

    /// <summary>Whether travel coordinate <paramref name="d"/> lies in this interval's coverage.</summary>
    public bool Contains(double d) => (d > Lo + Tolerance || (LoClosed && System.Math.Abs(d - Lo) <= Tolerance))
        && (d < Hi - Tolerance || (HiClosed && System.Math.Abs(d - Hi) <= Tolerance));

    /// <summary>A journal-friendly rendering of this interval, using '[' or '(' per its closure.</summary>
    public override string ToString() => CookieCutterIntervals.Text(this);
}

/// <summary>
/// Pure functions over lists of travel-line intervals (§2.1.8), and the ZOverlap formula (§2.0.6).
/// </summary>
public static class CookieCutterIntervals
{
    /// <summary>The tolerance used when comparing travel coordinates.</summary>
    private const double Tol = 1e-12;

    /// <summary>
    /// ZOverlap(a, b, u0, u1) = (a − u1, b − u0) from §2.0.6.
    /// Returns the open travel interval where two cross-sections (moved by Δu = u1 − u0) overlap.
    /// </summary>
    public static CookieCutterInterval ZOverlap(double a, double b, double u0, double u1)
        => CookieCutterInterval.Open(a - u1, b - u0);

    /// <summary>Snaps a near-zero or near-<paramref name="length"/> travel coordinate onto the end.</summary>
    public static CookieCutterInterval SnapToTravel(CookieCutterInterval i, double length)
    {
        // Ends within 1e-7 of 0 or the length snap exactly onto them, a much wider window than
        // Tol, so that rounding noise from ZOverlap does not leave slivers past the travel ends.
        double Snap(double x, double l) => System.Math.Abs(x) <= 1e-7 ? 0.0
            : System.Math.Abs(x - l) <= 1e-7 ? l
            : x;
        return i with { Lo = Snap(i.Lo, length), Hi = Snap(i.Hi, length) };
    }

    /// <summary>Clips travel intervals to the actual travel [0, <paramref name="length"/>] after snapping their ends.</summary>
    public static System.Collections.Generic.List<CookieCutterInterval> ClipTravel(
        System.Collections.Generic.IEnumerable<CookieCutterInterval> list, double length)
    {
        System.ArgumentNullException.ThrowIfNull(list);
        // Snapping runs before the clip so an end that is within 1e-7 of 0 or the length counts as
        // inside, not as cut.
        return Clip(list.Select(i => SnapToTravel(i, length)), 0, length);
    }

    /// <summary>Clips each interval to [a, b], marking a clipped end closed (§2.1.8.a).</summary>
    public static System.Collections.Generic.List<CookieCutterInterval> Clip(
        System.Collections.Generic.IEnumerable<CookieCutterInterval> list, double a, double b)
    {
        System.ArgumentNullException.ThrowIfNull(list);
        var result = new System.Collections.Generic.List<CookieCutterInterval>();
        foreach (CookieCutterInterval x in list)
        {
            // These flags mark ends cut off by [a, b], and a cut end becomes closed whatever it
            // was before, e.g. (−1, 3) clipped to [0, 2] gives [0, 2].
            bool loTouchesLo = x.Lo < a - Tol, hiTouchesHi = x.Hi > b + Tol;
            double lo = loTouchesLo ? a : x.Lo;
            double hi = hiTouchesHi ? b : x.Hi;
            bool cLo = loTouchesLo || x.LoClosed, cHi = hiTouchesHi || x.HiClosed;
            // A shut interval survives only as a point closed at both ends; an open or half-open
            // empty piece, or one lying wholly outside [a, b], is dropped.
            if (hi - lo > Tol) result.Add(new CookieCutterInterval(lo, hi, cLo, cHi));
            else if (hi - lo >= -Tol && cLo && cHi) result.Add(CookieCutterInterval.Point(lo)); // §2.4.3.2
        }
        return result;
    }

    /// <summary>
    /// §2.1.8 — point-membership test used by the evaluator's §2.1.8.c.4 emptiness criterion:
    /// whether travel coordinate <paramref name="d"/> lies within any interval of the list.
    /// </summary>
    /// <param name="list">The set of feasible intervals to test against, or <c>null</c> for ∅.</param>
    /// <param name="d">The travel coordinate to test.</param>
    /// <returns><c>true</c> if any interval contains <paramref name="d"/>; otherwise <c>false</c>.</returns>
    public static bool Any(this System.Collections.Generic.IEnumerable<CookieCutterInterval>? list, double d)
        => list is not null && list.Any(i => i.Contains(d));

    /// <summary>Merges overlapping or touching intervals into maximal ones (§2.1.8.b).</summary>
    public static System.Collections.Generic.List<CookieCutterInterval> Merge(
        System.Collections.Generic.IEnumerable<CookieCutterInterval> list)
    {
        System.ArgumentNullException.ThrowIfNull(list);
        var result = new System.Collections.Generic.List<CookieCutterInterval>();
        // A point interval shares its bounds, so order must also break ties by closedness closed<open.
        foreach (CookieCutterInterval x in list.OrderBy(x => x.Lo).ThenBy(x => x.LoClosed ? 0 : 1))
        {
            if (result.Count > 0)
            {
                CookieCutterInterval last = result[^1];
                // x overlaps last, or touches it at a shared bound where at least one side is
                // closed; two open ends meeting at one coordinate leave that point uncovered and
                // stay separate.
                if (x.Lo < last.Hi - Tol || (System.Math.Abs(x.Lo - last.Hi) <= Tol && (last.HiClosed || x.LoClosed)))
                {
                    // Extending takes x's closedness with its bound, e.g. [0,2) then (1,3] merge
                    // to [0,3].
                    if (x.Hi > last.Hi + Tol) result[^1] = last with { Hi = x.Hi, HiClosed = x.HiClosed };
                    else if (System.Math.Abs(x.Hi - last.Hi) <= Tol) result[^1] = last with { HiClosed = last.HiClosed || x.HiClosed };
                    // An x that lies wholly inside last adds no coverage and is dropped.
                    continue;
                }
            }
            result.Add(x);
        }
        return result;
    }

    /// <summary>
    /// The union of travel intervals treated as OPEN sets: every input is made open, and intervals that overlap
    /// are collapsed into maximal open intervals. Intervals that only touch at an endpoint stay separate. Used by the
    /// fill path; the endpoint-touch handling of <see cref="Merge"/> for the evaluator is not affected.
    /// </summary>
    public static System.Collections.Generic.List<CookieCutterInterval> UnionOpen(
        System.Collections.Generic.IEnumerable<CookieCutterInterval> list)
    {
        System.ArgumentNullException.ThrowIfNull(list);
        var result = new System.Collections.Generic.List<CookieCutterInterval>();
        // Every input is made open and closedness is ignored, so (0,1) and (1,2) stay apart; the
        // strict less-than also keeps a point input from merging into its neighbour.
        foreach (CookieCutterInterval x in list.Select(x => CookieCutterInterval.Open(x.Lo, x.Hi)).OrderBy(x => x.Lo))
        {
            if (result.Count > 0 && x.Lo < result[^1].Hi)
            {
                // Max keeps the running upper bound when x lies inside the current interval.
                result[^1] = result[^1] with { Hi = System.Math.Max(result[^1].Hi, x.Hi) };
            }
            else
            {
                result.Add(x);
            }
        }
        return result;
    }

    /// <summary>Renders an interval in the §2.1.8.e notation.</summary>
    public static string Text(CookieCutterInterval i) => i.IsPoint
        ? "{" + CookieCutterParameterResolver.G(i.Lo) + "}"
        : (i.LoClosed ? "[" : "(") + CookieCutterParameterResolver.G(i.Lo) + ", " + CookieCutterParameterResolver.G(i.Hi) + (i.HiClosed ? "]" : ")");

    /// <summary>Joins a sequence of intervals into one '、'-separated notation string, or an empty string when empty.</summary>
    public static string Text(System.Collections.Generic.IEnumerable<CookieCutterInterval> list)
    {
        System.ArgumentNullException.ThrowIfNull(list);
        return string.Join("、", list.Select(Text));
    }
}
