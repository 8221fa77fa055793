/*
 * Splits the 0..1 parameter axis into runs of constant value. Partition samples a function at each
 * breakpoint and at the midpoint of each gap between breakpoints. ScanEvents locates class changes
 * by sampling and then bisecting, and RunsOf feeds such events, plus every hundredth, into
 * Partition. WorstOf reduces the runs to the class with the highest rank.
 */
using System.Runtime.CompilerServices;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.NapkinRing;

// Breakpoints on the clamped 0..1 axis split it into runs. Identical values at
// neighbouring runs are coalesced into one run; a point whose value differs from both
// neighbours keeps its own entry.
public static class NapkinRingTimeline
{
    public const int BisectSteps = 46;

    // Two breakpoints this close collapse into one.
    public const double NodeGap = 1e-11;

    public static IReadOnlyList<double> Percent { get; } = Enumerable
        .Range(0, 101).Select(i => i / 100d).ToList().AsReadOnly();

    public static List<(double First, double Last, T Value, bool Point)> Partition<T>(
        IEnumerable<double> events, Func<double, T> at) where T : struct
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(at);
        var nodes = new SortedSet<double> { 0, 1 };
        foreach (var e in events)
        {
            // Events up to 1e-12 outside the axis are clamped onto it and farther ones are
            // dropped; 0 and 1 are always nodes.
            if (e >= -1e-12 && e <= 1 + 1e-12)
            {
                nodes.Add(Math.Min(1, Math.Max(0, e)));
            }
        }

        var xs = new List<double>(nodes.Count);
        foreach (var x in nodes)
        {
            if (xs.Count == 0 || x - xs[^1] > NodeGap)
            {
                xs.Add(x);
            }
        }

        var vals = new T[xs.Count];
        var mids = new T[Math.Max(0, xs.Count - 1)];
        for (var i = 0; i < xs.Count; i++)
        {
            vals[i] = at(xs[i]);
            if (i + 1 < xs.Count)
            {
                // Each gap's value comes from its midpoint alone, so a change strictly inside a
                // gap that no breakpoint marks goes unseen.
                mids[i] = at((xs[i] + xs[i + 1]) / 2);
            }
        }

        var result = new List<(double First, double Last, T Value, bool Point)>();
        void Add(double a, double b, T k, bool pt)
        {
            // Only touching non-point runs with equal values merge; a point entry always starts a
            // new run after it.
            if (!pt && result.Count > 0 && !result[^1].Point && Same(result[^1].Value, k)
                && Math.Abs(result[^1].Last - a) < 1e-12)
            {
                result[^1] = (result[^1].First, b, k, false);
            }
            else
            {
                result.Add((a, b, k, pt));
            }
        }

        for (var i = 0; i < xs.Count; i++)
        {
            var left = i > 0;
            var right = i < mids.Length;
            // A node gets a point entry only when its value differs from every neighbouring gap.
            // For example, nodes 0, 0.5 and 1 with B at 0.5 and A elsewhere give (0, 0.5, A), the
            // point (0.5, 0.5, B) and (0.5, 1, A); the point keeps the two A runs apart.
            if (!left || !Same(vals[i], mids[i - 1]))
            {
                if (!right || !Same(vals[i], mids[i]))
                {
                    Add(xs[i], xs[i], vals[i], true);
                }
            }

            if (right)
            {
                Add(xs[i], xs[i + 1], mids[i], false);
            }
        }

        return result;
    }

    public static IReadOnlyList<NapkinRingRun> RunsOf(IEnumerable<double> events,
        Func<double, NapkinRingRelationClass> at)
    {
        ArgumentNullException.ThrowIfNull(events);
        var out_ = new List<NapkinRingRun>();
        // The hundredths give a node at least every 0.01 even when events are sparse.
        out_.AddRange(Partition(events.Concat(Percent), at)
            .Select(r => new NapkinRingRun(r.First, r.Last, r.Value, r.Point)));
        return out_.AsReadOnly();
    }

    // Samples [a,b] in n steps and brackets each change of class by bisection.
    public static List<double> ScanEvents(Func<double, NapkinRingRelationClass> at, double a,
        double b, int n, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(at);
        var e = new List<double>();
        var pl = a;
        var pc = at(a);
        for (var i = 1; i <= n; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var pr = a + ((b - a) * i / n);
            var cc = at(pr);
            // A class that appears and reverts between two samples leaves no event.
            if (cc != pc)
            {
                // Bisect inside the straddled interval.
                var lo = pl;
                var hi = pr;
                // The search keeps at(lo) equal to the previous class and hi on the changed side,
                // stopping after BisectSteps halvings or once the interval is narrower than
                // NodeGap. Both ends are returned so that Partition gets a node on each side of
                // the change.
                for (var j = 0; j < BisectSteps && hi - lo > NodeGap; j++)
                {
                    var m = (lo + hi) / 2;
                    if (at(m) == pc)
                    {
                        lo = m;
                    }
                    else
                    {
                        hi = m;
                    }
                }

                e.Add(lo);
                e.Add(hi);
            }

            pl = pr;
            pc = cc;
        }

        return e;
    }

    public static NapkinRingRelationClass WorstOf(IEnumerable<NapkinRingRun> runs)
    {
        ArgumentNullException.ThrowIfNull(runs);
        // Starting from Sep means an empty sequence yields Sep; on equal ranks the earlier run is
        // kept.
        var worst = NapkinRingRelationClass.Sep;
        foreach (var r in runs)
        {
            if (NapkinRingRelationClassifier.Rank(r.Class) > NapkinRingRelationClassifier.Rank(worst))
            {
                worst = r.Class;
            }
        }

        return worst;
    }

    private static bool Same<T>(T a, T b) where T : struct => EqualityComparer<T>.Default.Equals(a, b);
}
