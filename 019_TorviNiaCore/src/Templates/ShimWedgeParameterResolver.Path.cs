using TorviNia.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviNia.Core.Templates;

// The wedge's insertion path: it lifts at the start offset, slides in to its seat, lowers, stays
// seated, lifts again, slides back out to the start offset and lowers. A path without lift skips
// the lift and lower phases.
public static partial class ShimWedgeParameterResolver
{
    // The path plan: start offset, lift, phase breaks and the offsets where edges meet.
    public static ShimWedgePathPlan PathPlan(ShimWedgeModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var foot = m.Foot;
        bool ready = foot.Use && foot.Ready;
        // With the foot off the lift is forced to 0, so the path slides flat whatever Lift holds.
        double lift = foot.Use ? m.Lift : 0;
        bool lifted = lift > Eps;
        double? footL = null, footR = null;
        if (ready)
        {
            // Foot extent comes from a 96-point outline of the foot; it is only computed when the
            // foot is both in use and ready.
            var lining = ShimWedgeContacts.FootPolygon(foot, 96);
            footL = lining.Min(p => p.X);
            footR = lining.Max(p => p.X);
        }
        var ob = m.Obstacle;
        // the path starts 20 past the farthest of the body length, the foot and the obstacle
        double s0 = Math.Max(m.L, Math.Max(footR ?? double.NegativeInfinity, ob?.X1 ?? double.NegativeInfinity)) + 20;
        // lift → slide in → lower → seated → re-lift → slide out
        var t = lifted ? (6, 40, 46, 54, 60, 94) : (0, 46, 46, 54, 54, 100);
        var events = new List<double> { s0, 0 };  // s0 = start offset, 0 = seated
        if (footL is { } fl && footR is { } fr)
        {
            // offsets where a body edge passes a foot edge
            foreach (var centreX in new[] { fl, fr, fl - m.L, fr - m.L })
            {
                // Only crossings strictly between seat and start are kept; 0 and s0 are already in
                // the list.
                if (centreX > 0 && centreX < s0)
                {
                    events.Add(centreX);
                }
            }
        }
        if (ob is { } blk)
        {
            foreach (var edge in new[] { blk.X1, blk.X0 - m.L })   // body edges over the obstacle's ends
            {
                if (edge > 0 && edge < s0)
                {
                    events.Add(edge);
                }
            }
        }
        // Rounding to 9 places before Distinct merges offsets that differ only by float noise.
        var nodes = events.Select(x => Math.Round(x, 9)).Distinct().OrderBy(x => x).ToArray();
        return new ShimWedgePathPlan
        {
            S0 = s0, U = lift, Lifted = lifted, T = t,
            FootLeft = footL, FootRight = footR, Obstacle = ob,
            Ready = ready, Events = nodes,
        };
    }

    private static (double S, double Lift) PathAt(ShimWedgePathPlan pl, double t)
    {
        var (t1, t2, t3, t4, t5, t6) = pl.T;
        double U = pl.U, S0 = pl.S0;
        // The unlifted path gives t1=0 and never divides, because Lifted is false there; the t3
        // and t5 branches are guarded the same way.
        if (t <= t1) { return (S0, pl.Lifted ? U * t / t1 : 0); }
        if (t <= t2) { return (S0 * (1 - (t - t1) / (t2 - t1)), U); }
        if (t <= t3) { return (0, pl.Lifted ? U * (1 - (t - t2) / (t3 - t2)) : 0); }
        if (t <= t4) { return (0, 0); }
        if (t <= t5) { return (0, pl.Lifted ? U * (t - t4) / (t5 - t4) : 0); }
        // Slide-out runs linearly from 0 back to S0 between t5 and t6.
        if (t <= t6) { return (S0 * (t - t5) / (t6 - t5), U); }
        return (S0, pl.Lifted ? U * (1 - (t - t6) / (100 - t6)) : 0);
    }

    private static string PathPhaseKey(ShimWedgePathPlan pl, double t, double s)
    {
        var (t1, t2, t3, t4, t5, t6) = pl.T;
        // The check is against the foot's right edge only: any offset left of it counts as
        // crossing.
        var crossing = pl.FootRight is { } fr && s < fr - Eps;   // wedge side left of the foot
        if (pl.Lifted && t < t1) { return "phase.lift"; }
        if (t <= t2 + Eps && t < t3 - Eps && (!pl.Lifted || t >= t1))
        {
            return s <= Eps ? "phase.reach" : (crossing ? "phase.slide" : "phase.align");
        }
        if (pl.Lifted && t < t3 - Eps) { return "phase.lower"; }
        if (t <= t4 + Eps) { return "phase.seated"; }
        if (pl.Lifted && t < t5) { return "phase.relift"; }
        if (t <= t6 + Eps && t < 100 - Eps)
        {
            if (s >= pl.S0 - Eps) { return "phase.done"; }
            return crossing ? "phase.outUnder" : "phase.outFree";
        }
        return pl.Lifted ? "phase.doneLower" : "phase.done";
    }

    // Slide offset, lift and phase of the path at a progress clamped to 0–100.
    public static ShimWedgePathPose PathPose(ShimWedgeModel m, double progress)
    {
        ArgumentNullException.ThrowIfNull(m);
        double t = Math.Max(0, Math.Min(100, progress));
        // the model's own plan when it has one
        var pl = m.PathPlan ?? PathPlan(m);
        var (s, liftU) = PathAt(pl, t);
        string key = PathPhaseKey(pl, t, s);
        // Only the lift phase phrase takes an argument, the lift height.
        string phase = key == "phase.lift" ? Phrase(key, R(pl.U, 2)) : Phrase(key);
        return new ShimWedgePathPose(t, s, liftU, key, phase);
    }

    // the readings along the path: the slide offset and, on a lifted path, the lift, both at
    // 2 decimals.
    public static IReadOnlyList<string> PathReadings(ShimWedgeModel m, ShimWedgePathPose pose)
    {
        ArgumentNullException.ThrowIfNull(m);
        ArgumentNullException.ThrowIfNull(pose);
        var pl = m.PathPlan ?? PathPlan(m);
        var lines = new List<string> { Phrase("read.shift", R(pose.S, 2)) };
        if (pl.Lifted)
        {
            lines.Add(Phrase("read.lift", R(pose.Lift, 2)));
        }
        return lines;
    }

    // progress for a named action: the foot's midpoint on the way in ("mid") or out ("out"),
    // the seated middle (50), or 2 otherwise.
    public static double ActionProgress(ShimWedgeModel m, string action)
    {
        ArgumentNullException.ThrowIfNull(m);
        var pl = m.PathPlan ?? PathPlan(m);
        // The foot's midpoint is clamped into 0..S0 so the progress mappings stay inside the slide
        // phases; without a foot it falls back to half the slide.
        double mid = pl.FootLeft is { } fl && pl.FootRight is { } fr
            ? Math.Max(0, Math.Min(pl.S0, (fl + fr) / 2))
            : pl.S0 / 2;
        return action switch
        {
            "mid" => Math.Round(pl.ProgressIn(mid), 2),
            "out" => Math.Round(pl.ProgressOut(mid), 2),
            "seated" => 50,
            _ => 2,
        };
    }

    // the plan's progress breaks: phase boundaries and the event offsets mapped into progress.
    public static IReadOnlyList<double> PathBreaks(ShimWedgeModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var pl = m.PathPlan ?? PathPlan(m);
        var (t1, t2, t3, t4, t5, t6) = pl.T;
        var breaks = new HashSet<double> { 0, t1, t2, t3, t4, t5, t6, 100 };
        foreach (var z in pl.Events)
        {
            // Each event offset is mapped twice, once into slide-in progress and once into
            // slide-out progress. Anything landing outside 0–100 is filtered below.
            breaks.Add(Math.Round(pl.ProgressIn(z), 6));
            breaks.Add(Math.Round(pl.ProgressOut(z), 6));
        }
        return breaks.Where(x => x >= 0 && x <= 100).OrderBy(x => x).ToArray();
    }

    // the sample grid: every integer 0-100 plus each break and its ±0.01 neighbours.
    public static IReadOnlyList<double> PathSamples(ShimWedgeModel m)
    {
        var owned = new HashSet<double>();
        for (int v = 0; v <= 100; v++) { owned.Add(v); }
        foreach (var b in PathBreaks(m))
        {
            owned.Add(b);
            // Samples at ±0.01 on either side of each break catch states that last only at the
            // boundary itself.
            foreach (var e in new[] { b - 0.01, b + 0.01 })
            {
                if (e >= 0 && e <= 100) { owned.Add(Math.Round(e, 6)); }
            }
        }
        return owned.OrderBy(x => x).ToArray();
    }

    public static ShimWedgePath PathCheck(ShimWedgeModel m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var hits = new List<ShimWedgePathHit>();
        var maybes = new List<ShimWedgePathMaybe>();
        var unknown = new List<string>();
        var series = new List<(double Progress, string Key)>();
        var pl = m.PathPlan ?? PathPlan(m);
        var foot = m.Foot;
        var body = m.Body!;
        if (!foot.Use)
        {
            unknown.Add(Phrase(m.Obstacle is not null ? "path.unk.off" : "path.unk.off.2"));
        }
        else if (!pl.Ready)
        {
            unknown.Add(Phrase("path.unk.foot", MissingText(ShimWedgeContacts.Missing(foot))));
        }
        var samples = PathSamples(m);
        foreach (var q in samples)
        {
            var (s, liftU) = PathAt(pl, q);
            string key = "ok";
            // A fully seated pose is exempt from the foot contact test; the obstacle test below
            // still applies.
            bool seated = s <= Eps && liftU <= Eps;
            if (foot.Use && pl.Ready && !seated)
            {
                var k = ShimWedgeContacts.ContactAt(body, m.L, m.W, foot, s, liftU);
                if (k.State == "interf")
                {
                    key = "hit";
                    int hi = hits.FindIndex(h => h.Key == "foot");
                    // Only one foot hit is kept, at its first progress, but its depth grows to the
                    // deepest penetration seen on any later sample.
                    if (hi >= 0) { hits[hi] = hits[hi] with { MaxPenetration = Math.Max(hits[hi].MaxPenetration, k.Penetration) }; }
                    else
                    {
                        string footMsg = pl.Lifted ? Phrase("path.footLift", R(k.Penetration, 3), R(s, 2), R(liftU, 2))
                            : Phrase("path.foot", R(k.Penetration, 3), R(s, 2));
                        hits.Add(new ShimWedgePathHit("foot", q, PathPose(m, q).PhaseText, footMsg,
                            Phrase("pair.foot"), "ins.u", k.Penetration));
                    }
                }
                else if ((k.State is "face" or "line" or "point" or "near") && s > 0.1)
                {
                    if (!maybes.Any(x => x.Key == "slide"))
                    {
                        key = "maybe";
                        string slideMsg = k.State == "near" ? Phrase("slide.near", NearText(k)) : Phrase("slide.zero", RealText(k));
                        maybes.Add(new ShimWedgePathMaybe("slide", q, PathPose(m, q).PhaseText, slideMsg, Phrase("with.slide"), "ins.u"));
                    }
                    else
                    {
                        key = "maybe";
                    }
                }
            }
            // The obstacle counts as hit only when the body's span [s, s+L] overlaps [X0, X1] by
            // more than 5e-4 and the obstacle is taller than 5e-4. Lift is not considered in this
            // test.
            if (pl.Obstacle is { } b && Math.Min(s + m.L, b.X1) - Math.Max(s, b.X0) > 5e-4 && b.Y > 5e-4)
            {
                // Every overlapping sample is marked "hit" in the series, though only the first is
                // recorded as a hit.
                key = "hit";
                if (!hits.Any(h => h.Key == "ob"))
                {
                    hits.Add(new ShimWedgePathHit("ob", q, PathPose(m, q).PhaseText,
                        Phrase("path.ob", R(b.X0, 2), R(b.X1, 2), R(b.Y, 2), R(s, 2)),
                        Phrase("pair.ob"), "ob.x0", 0));
                }
            }
            series.Add((q, key));
        }
        return new ShimWedgePath(samples.Count, hits, maybes, unknown, series, PathBreaks(m), samples);
    }

    // the state of a sampled path at progress `t` (the last series node at/below it).
    public static string PathStateAt(ShimWedgePath? path, double t)
    {
        if (path is null)
        {
            return "ok";
        }
        string key = "ok";
        foreach (var point in path.Series)
        {
            // The series is in ascending progress, so the walk stops at the first node past t.
            if (point.Progress > t + Eps)
            {
                break;
            }
            key = point.Key;
        }
        return key;
    }

    // the first progress at which the named path relation fires before the seat is reached, with
    // its phase; null when pathKey is null or the walk never fires it there.
    public static (double Progress, string Phase)? FirstOnPath(ShimWedgeModel m, string? pathKey)
    {
        ArgumentNullException.ThrowIfNull(m);
        var at = pathKey is not null ? m.Path?.Hits.FirstOrDefault(h => h.Key == pathKey) : null;
        // 46 is the end of the slide-in for both timing tuples, so hits from the seated phase
        // onward yield null.
        return at is null || at.Progress >= 46 - Eps ? null : (at.Progress, at.Phase);
    }

    public static string ProgressText(double progress) => $"{R(progress, 2)}%";

    private static void CheckPath(IReadOnlyDictionary<string, TemplateParameterValue> values, ShimWedgeModel m, Collector w)
    {
        // Lift must be set before the plan is built, because PathPlan reads m.Lift.
        m.Lift = m.Foot.Use ? N(values, "ins.u") : 0;
        m.PathPlan = PathPlan(m);
        var path = PathCheck(m);
        m.Path = path;
        var finals = m.FinalKeys.ToHashSet(StringComparer.Ordinal);
        int pathIssueCount = 0;
        foreach (var hit in path.Hits.Where(x => !finals.Contains(x.Key)))
        {
            // Post-increment means the fourth pass sees 3 > 2 and breaks, so at most 3 hits are
            // reported. Hits whose key is in FinalKeys are skipped and not counted.
            if (pathIssueCount++ > 2) { break; }
            m.Conflicts.Add(new ShimWedgeConflict("path", hit.Key));
            w.Error("C-SHW-PATH-HIT", Phrase("C-SHW-PATH-HIT", R(hit.Progress, 2), hit.Phase, hit.Message), hit.Field,
                new ShimWedgeIssueContext(null, hit.Key == "foot" ? "pathFoot" : null, hit.Key, "support", "path"));
        }
        foreach (var maybe in path.Maybes.Take(3))
        {
            w.Info("N-SHW-PATH-SLIDE", Phrase("N-SHW-PATH-SLIDE", R(maybe.Progress, 2), maybe.Phase, maybe.Message), maybe.Field, "support", "path");
        }
        foreach (var item in path.Unknown.Take(3))
        {
            w.Info("N-SHW-PATH-UNCHECKED", item, "ins.u", "support", "path");
        }
    }
}
