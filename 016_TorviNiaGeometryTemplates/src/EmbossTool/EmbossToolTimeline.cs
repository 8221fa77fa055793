/*
 * Splits the interval [0,1] into runs where a value stays constant, so a class that depends on a
 * parameter t can be reported piece by piece. Partition collects the change points, samples each
 * boundary and each interval midpoint once, and merges neighbouring intervals that have equal
 * values. RunsOf adds the percent grid to the caller's change points and wraps each run as an
 * EmbossToolRun. ScanEvents finds change points by sampling and bisection, and WorstOf reduces a
 * set of runs to the class with the highest rank.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
/// Prosenttiruudukko <c>t = i / 100</c> sekä välin <c>[0,1]</c> jakaminen jaksoihin,
/// joilla arvo pysyy samana.
/// </summary>
public static class EmbossToolTimeline
{
    /// <summary>
    /// Holds 101 values, 0, 0.01, … 1.0, and RunsOf adds them to every partition, so every run ends
    /// at a percent step or earlier.
    /// </summary>
    public static IReadOnlyList<double> Percent { get; } = new TimelineRuns<double>(Enumerable.Range(0, 101).Select(i => i / 100.0).ToList());

    /// <summary>Jakaa suljetun välin <c>[0,1]</c> annettujen muutospisteiden kohdalta. Kunkin rajan
    /// ja kunkin välin arvo lasketaan kerran; välin arvo otetaan sen keskipisteestä.
    /// <para>Rajapiste lisätään omana jaksonaan vain, jos sen arvo poikkeaa molempien
    /// naapurivälien arvoista.</para></summary>
    public static List<(double FromT, double ToT, T Value, bool IsPoint)> Partition<T>(IEnumerable<double> events, Func<double, T> at) where T : struct
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(at);

        var cuts = new SortedSet<double> { 0.0, 1.0 };
        foreach (var t in events)
        {
            // Events within 1e-12 outside the ends are clamped onto 0 or 1, and all others are
            // dropped. Because 0 and 1 are always cuts, there are at least two boundaries.
            if (t is >= -1e-12 and <= 1.000000000001)
                cuts.Add(Math.Clamp(t, 0.0, 1.0));
        }

        var boundaries = new List<double>(cuts.Count);
        foreach (var t in cuts)
        {
            // A cut closer than 1e-11 to the last kept boundary is skipped, so 0.5 and 0.5 + 5e-12
            // give a single boundary at 0.5.
            if (boundaries.Count == 0 || t - boundaries[^1] > 1e-11)
                boundaries.Add(t);
        }

        var boundarySamples = new T[boundaries.Count];
        var intervalSamples = new T[Math.Max(0, boundaries.Count - 1)];
        for (var i = 0; i < boundaries.Count; i++)
        {
            boundarySamples[i] = at(boundaries[i]);
            if (i + 1 < boundaries.Count)
                intervalSamples[i] = at((boundaries[i] + boundaries[i + 1]) / 2.0);
        }

        var runs = new List<(double FromT, double ToT, T Value, bool IsPoint)>();
        for (var i = 0; i < boundaries.Count; i++)
        {
            var previousInterval = i > 0;
            var nextInterval = i < intervalSamples.Length;
            // Short-circuiting means intervalSamples[i - 1] is read only when i > 0. For example,
            // a boundary valued B between intervals valued A and A gets its own point run, but it
            // is absorbed if either neighbour is also B.
            if ((!previousInterval || !Same(boundarySamples[i], intervalSamples[i - 1]))
                && (!nextInterval || !Same(boundarySamples[i], intervalSamples[i])))
                Append(boundaries[i], boundaries[i], boundarySamples[i], pt: true);
            if (nextInterval)
                Append(boundaries[i], boundaries[i + 1], intervalSamples[i], pt: false);
        }

        return runs;

        // Only intervals merge, so a point run placed between two equal intervals keeps them as
        // separate runs.
        void Append(double a, double b, T k, bool pt)
        {
            // Peräkkäiset välit, joilla on sama arvo ja jotka jatkuvat toisistaan,
            // yhdistetään yhdeksi jaksoksi.
            if (!pt && runs.Count > 0 && runs[^1].IsPoint is false && Same(runs[^1].Value, k)
                && Math.Abs(runs[^1].ToT - a) < 1e-12)
            {
                runs[^1] = (runs[^1].FromT, b, k, false);
                return;
            }
            runs.Add((a, b, k, pt));
        }
    }

    private static bool Same<T>(T a, T b) where T : struct => EqualityComparer<T>.Default.Equals(a, b);

    /// <summary>Luokkajaksot annettujen muutospisteiden ja prosenttiruudukon pisteiden kohdalta.</summary>
    public static IReadOnlyList<EmbossToolRun> RunsOf(IEnumerable<double> events,
        Func<double, EmbossToolRelationClass> at)
    {
        var runs = new List<EmbossToolRun>();
        runs.AddRange(Partition(events.Concat(Percent), at)
            .Select(r => new EmbossToolRun(r.FromT, r.ToT, r.Value, r.IsPoint)));
        return new TimelineRuns<EmbossToolRun>(runs);
    }

    /// <summary>Karkea näytteistys <c>n</c> askeleella välillä <c>[a,b]</c>. Kun luokka vaihtuu
    /// kahden näytteen välillä, raja haetaan puolitushaulla ja sen molemmat reunapisteet lisätään.</summary>
    public static List<double> ScanEvents(Func<double, EmbossToolRelationClass> at, double a, double b, int n,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(at);

        var events = new List<double>();
        var t0 = a;
        var before = at(a);
        for (var i = 1; i <= n; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each sample is computed from a rather than added step by step, so the last sample is
            // exactly b. If n ≤ 0, the loop does not run and the list is empty.
            var t1 = a + (b - a) * i / n;
            var after = at(t1);
            if (after != before)
            {
                var low = t0;
                var high = t1;
                // Bisection keeps at(low) equal to before and at(high) different from it. It stops
                // after 46 halvings or once the gap is 1e-11 or less.
                for (var j = 0; j < 46 && high - low > 1e-11; j++)
                {
                    var mid = (low + high) / 2.0;
                    if (at(mid) == before) low = mid;
                    else high = mid;
                }
                // Both ends of the bracket are added, so Partition cuts on each side of the
                // change. If the ends are closer than 1e-11, they merge into one boundary.
                events.Add(low);
                events.Add(high);
            }
            t0 = t1;
            before = after;
        }
        return events;
    }

    /// <summary>Jaksojen vakavin luokka.</summary>
    public static EmbossToolRelationClass WorstOf(IEnumerable<EmbossToolRun> runs)
    {
        ArgumentNullException.ThrowIfNull(runs);
        // Starting at Sep means empty input returns Sep. The strict comparison keeps the earlier
        // class when two classes have the same rank.
        var worst = EmbossToolRelationClass.Sep;
        foreach (var run in runs)
            if (EmbossToolRelationClasses.Rank(run.Class) > EmbossToolRelationClasses.Rank(worst)) worst = run.Class;
        return worst;
    }
}
