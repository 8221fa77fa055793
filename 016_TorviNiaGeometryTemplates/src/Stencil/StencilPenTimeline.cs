/*
 * Splits a depth move from za to zb into runs over the fraction f in [0, 1] and tags each run with
 * a pen class; it also splits a time span into stroke phases and looks up segments and classes by
 * s. ZRuns collects threshold depths from the profile and turns them into a fraction grid. It then
 * samples the domain mask between grid points, bisects wherever the mask changes, merges cuts that
 * lie too close together, and classifies both the cuts and the gaps between them. The runs are
 * stored with their F and T bounds, which SegmentAt and ClassAt later scan by s.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;

/// <summary>Z(s): порезово по предикат S(s,z) с прецизиране на прехода.</summary>
public static class StencilPenTimeline
{
    /// <summary>
    /// Класовете по Z за даден пласт: спиране при s=const и промяна на Z=const.
    /// Точките се квантуват по дълбочина (пасът).
    /// </summary>
    public static StencilZRuns ZRuns(StencilPenProfile profile, double sd, double za, double zb)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var T = profile.T;
        var delta = profile.HeightError;
        var dz = zb - za;
        var res = new List<StencilZRun>();

        // With no depth change the fraction (z - za) / dz cannot be formed, so one interval run
        // over [0, 1] takes the class at za.
        if (Math.Abs(dz) < 1e-12)
        {
            res.Add(new StencilZRun(0, 1, ClassAtZ(za), false));
            return new StencilZRuns(res, false);
        }

        // Точкови прагове: пълно спиране, начало/край на задържане, стъпка.
        var thr = new HashSet<double> { T, T - delta };
        foreach (var seg in profile.Segments)
            foreach (var u in new[] { seg.U0, seg.U1 })
            {
                // Each segment endpoint u adds depths T - u and T - u - delta, and the taper adds
                // Z0 - u and Z0 - u - delta; the HashSet drops duplicate depths.
                thr.Add(T - u);
                thr.Add(T - u - delta);
                var tp = profile.Taper;
                if (tp is not null)
                {
                    thr.Add(tp.Z0 - u);
                    thr.Add(tp.Z0 - u - delta);
                }
            }

        var lo = Math.Min(za, zb);
        var hi = Math.Max(za, zb);

        // Основна мрежа + местата, където индикаторът се сменя.
        var grid = new List<double> { 0.0, 1.0 };
        // Only thresholds strictly inside (lo, hi) become fractions; for example za = 0, zb = -2
        // and threshold -0.5 give f = 0.25.
        grid.AddRange(thr.Where(IsInside).Select(ToFraction));
        grid.Sort();

        // With no taper and the range not below zero, each grid interval gets one sample instead
        // of 64; the negation of this flag is returned with the runs.
        var noAscend = profile.Taper is null && lo >= -1e-9;

        // Depth tolerances of 1e-12 and 3e-9 become fraction tolerances; for dz = 3, epsMicro is
        // 1e-9.
        var eps = 1e-12 / Math.Abs(dz);
        var epsMicro = 3e-9 / Math.Abs(dz);
        var cuts = grid.Select(f => (f, point: true)).ToList();

        for (var i = 0; i + 1 < grid.Count; i++)
        {
            var flo = grid[i];
            var fhi = grid[i + 1];
            if (fhi - flo <= 1e-15)
                continue;

            // (x, микроинтервалът след x е валиден).
            var nSamp = noAscend ? 1 : 64;
            for (var j = 0; j < nSamp; j++)
            {
                var x = flo + (fhi - flo) * j / nSamp;
                var y = flo + (fhi - flo) * (j + 1) / nSamp;
                if (j > 0)
                    cuts.Add((x, false));

                // The mask is probed slightly inside each subinterval, at most a quarter of its
                // width in, so the threshold at an endpoint is never the sample.
                var x2 = Math.Min(epsMicro, (y - x) / 4.0);
                int sx = MaskAt(x + x2), sy = MaskAt(y - x2);
                if (sx == sy)
                    continue;

                // Само индикаторът -1↔0: директен праг.
                if (sx < 0 || sy < 0)
                {
                    var lo2 = x + x2;
                    var hi2 = y - x2;
                    for (var iter = 0; iter < 200 && hi2 - lo2 > eps; iter++)
                    {
                        var m = 0.5 * (lo2 + hi2);
                        if ((MaskAt(m) < 0) == (sx < 0))
                            lo2 = m;
                        else
                            hi2 = m;
                    }

                    cuts.Add((0.5 * (lo2 + hi2), false));
                    continue;
                }

                // Битовете 1/2/4/8: всеки изрязва хоризонтално по свой път.
                for (var b = 0; b < 4; b++)
                {
                    var bit = 1 << b;
                    if ((sx & bit) == (sy & bit))
                        continue;
                    var lo2 = x + x2;
                    var hi2 = y - x2;
                    for (var k = 0; k < 200 && hi2 - lo2 > eps; k++)
                    {
                        var m = 0.5 * (lo2 + hi2);
                        var sm = MaskAt(m);
                        if (sm >= 0 && (sm & bit) == (sx & bit))
                            lo2 = m;
                        else
                            hi2 = m;
                    }

                    cuts.Add((0.5 * (lo2 + hi2), false));
                }
            }
        }

        // Строг ред по f, равенствата накрай; точка-изрез след мястото.
        cuts = cuts.OrderBy(c => c.f).ThenByDescending(c => c.Item2 ? 1 : 0).ToList();

        var merged = new List<(double f, bool point)>();
        foreach (var c in cuts)
            if (merged.Count > 0 && c.f - merged[^1].f <= (merged[^1].point || c.point ? epsMicro : eps))
            {
                if (c.point && !merged[^1].point)
                    merged[^1] = c;
            }
            else
                merged.Add(c);

        var classes = merged.Select(ClassAtCut).ToList();
        var intClasses = Enumerable.Range(0, merged.Count - 1).Select(ClassBetween).ToList();

        for (var i = 0; i < merged.Count; i++)
        {
            var left = i > 0 ? intClasses[i - 1] : (StencilPenClass?)null;
            var right = i < intClasses.Count ? intClasses[i] : (StencilPenClass?)null;
            // A zero-length point run appears only when the class at the cut differs from both
            // neighbouring gaps, for example A on both sides and B at the cut.
            if (left != classes[i] && right != classes[i])
                AddRun(merged[i].f, merged[i].f, classes[i], true);
            if (right != null)
                AddRun(merged[i].f, merged[i + 1].f, right.Value, false);
        }

        return new StencilZRuns(res, !noAscend);

        StencilPenClass ClassAtZ(double z) => StencilPenPose.At(profile, sd, z, false).TimelineClass;

        double ToFraction(double z) => (z - za) / dz;

        double ToZ(double f) => za + dz * f;

        bool IsInside(double z) => z > lo + 1e-12 && z < hi - 1e-12;

        int MaskAt(double f) => StencilPenDomain.At(profile, ToZ(f), false).Mask(sd);

        StencilPenClass ClassAtCut((double f, bool point) c) => ClassAtZ(ToZ(c.f));

        StencilPenClass ClassBetween(int i) => ClassAtZ(ToZ((merged[i].f + merged[i + 1].f) / 2.0));

        void AddRun(double a, double b, StencilPenClass k, bool point)
        {
            // An interval run that starts where the last interval run of the same class ends
            // extends that run, so neighbouring gaps coalesce; a point run is never merged.
            if (!point && res.Count > 0)
            {
                var last = res[^1];
                if (last.Class == k && !last.IsPoint && Math.Abs(last.F1 - a) <= 1e-12)
                {
                    last = last with { F1 = b };
                    res[^1] = last;
                    return;
                }
            }

            res.Add(new StencilZRun(a, b, k, point));
        }
    }

    /// <summary>
    /// Разпределя фазите Down/Draw/Up/Move върху [α, ω] в „работно време“
    /// времева единица (пропорционално на дължината и на X=6 за черта).
    /// </summary>
    public static IReadOnlyList<(StencilPathPhase Phase, int Stroke, double A, double B)> Allocate(
        IReadOnlyList<StencilPathStroke> strokes, double a, double b)
    {
        ArgumentNullException.ThrowIfNull(strokes);

        // Down and Up weigh 0.8 each, and Draw weighs 6 times the stroke's share of the total
        // length, at least 0.6. Move weighs 0.6 and comes only between strokes. Lengths 1 and 3
        // give Draw weights 1.5 and 4.5 and a sum of 9.8.
        const double dur = 0.8;   // само Down и Up; Draw е 6·дължина
        var total = strokes.Sum(k => k.Length);
        // A zero, negative or NaN total becomes 1, so a zero-length Draw falls back to the 0.6
        // floor.
        if (!(total > 0))
            total = 1;

        var pieces = new List<(StencilPathPhase Phase, int Stroke, double W)>();
        for (var i = 0; i < strokes.Count; i++)
        {
            pieces.Add((StencilPathPhase.Down, i, dur));
            pieces.Add((StencilPathPhase.Draw, i, Math.Max(0.6, 6.0 * strokes[i].Length / total)));
            pieces.Add((StencilPathPhase.Up, i, dur));
            if (i < strokes.Count - 1)
                pieces.Add((StencilPathPhase.Move, i, 0.6));
        }

        var sum = pieces.Sum(x => x.W);
        var acc = a;
        var result = new List<(StencilPathPhase Phase, int Stroke, double A, double B)>(pieces.Count);
        foreach (var (ph, st, w) in pieces)
        {
            var a0 = acc;
            // Spans are accumulated one after another, so the final B can differ from b by
            // rounding.
            acc += (b - a) * w / sum;
            result.Add((ph, st, a0, acc));
        }

        return result;
    }

    public static StencilTimelineSegment? SegmentAt(IReadOnlyList<StencilTimelineSegment> segments, double s)
    {
        ArgumentNullException.ThrowIfNull(segments);
        // Returns the first segment whose [T0, T1] holds s within 1e-12, falls back to the last
        // segment, and returns null only for an empty list.
        foreach (var seg in segments)
            if (s >= seg.T0 - 1e-12 && s <= seg.T1 + 1e-12)
                return seg;
        return segments.Count > 0 ? segments[^1] : null;
    }

    /// <summary>Клас при s: най-плътният клас, чийто Z-интервал съдържа s вътрешно.</summary>
    public static StencilPenClass? ClassAt(IReadOnlyList<StencilTimelineSegment> segments, double s)
    {
        ArgumentNullException.ThrowIfNull(segments);
        // Segments and runs are scanned in order, and the first interval run holding s strictly
        // inside wins; s exactly on a run boundary yields null unless another run contains it.
        foreach (var seg in segments)
            foreach (var r in seg.Runs)
                if (!r.IsPoint && r.T0 < s - 1e-12 && r.T1 > s + 1e-12)
                    return r.Class;
        return null;
    }
}
