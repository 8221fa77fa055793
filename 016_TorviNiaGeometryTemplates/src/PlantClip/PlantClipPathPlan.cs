/*
 * Schedules one session of timed phases for a body and an optional closure, simulates their
 * positions at any time, and grades those positions against precomputed overlap data. At replays
 * the phases up to a time; StateAt feeds the resulting positions into each kind's results to grade
 * ok, touch or hit; Breaks lists the session times where that grade can change, so callers can
 * sample between them. View summarises the path from stored counts and flags without simulating.
 */
namespace TorviNia.Geometry.Templates.PlantClip;

/// <summary>The deterministic S03/S13 scheduler, the simulator and the geometric verifier.</summary>
public sealed class PlantClipPathPlan
{
    public required IReadOnlyList<string> Partial { get; init; }
    public required bool Any { get; init; }
    public required IReadOnlyDictionary<string, PlantClipPathKind> Kinds { get; init; }
    public required PlantClipGrow Grow { get; init; }
    public required string Style { get; init; }

    /// <summary>True when any path kind only touches.</summary>
    public bool Zero => Kinds.Values.Any(k => k.Touch);

    /// <summary>Finite, ordered and continuous phases over one session.</summary>
    public static IReadOnlyList<(double t0, double t1, string key)> Sequence(string style) => style == "S03"
        ? new[]
        {
            (0.0, 6.0, "open"), (6.0, 34.0, "bodyIn"), (34.0, 40.0, "hold1"), (40.0, 56.0, "strap"),
            (56.0, 64.0, "use"), (64.0, 72.0, "unstrap"), (72.0, 100.0, "bodyOut"),
        }
        : new[]
        {
            (0.0, 6.0, "open"), (6.0, 26.0, "bodyIn"), (26.0, 32.0, "hold1"), (32.0, 50.0, "clIn"),
            (50.0, 58.0, "strap"), (58.0, 64.0, "use"), (64.0, 70.0, "unstrap"), (70.0, 84.0, "clOut"),
            (84.0, 100.0, "bodyOut"),
        };

    /// <summary>The mission timeline in events: open, placeSeat, strap, use, remove (S03); open, placeBody,
    /// closure, strap, use, remove (S13).</summary>
    public static IReadOnlyList<(string kind, double tProg)> Actions(string style) => style == "S03"
        ? new[] { ("open", 0.0), ("placeSeat", 20.0), ("strap", 50.0), ("use", 60.0), ("remove", 86.0) }
        : new[] { ("open", 0.0), ("placeBody", 16.0), ("closure", 41.0), ("strap", 56.0), ("use", 61.0), ("remove", 92.0) };

    /// <summary>One zero-based session time: tBody, tClosure, selected strap branch, use state and the phase index.</summary>
    public (double tBody, double tClosure, bool strap, string moving, int index) At(double t)
    {
        var ph = Sequence(Style);
        // Kinds must contain "body", or the indexer throws. Without a "closure" kind the closure
        // stays at 0 throughout, because clIn and clOut both interpolate toward 0.
        var start = Kinds["body"].S0;
        var endV = Kinds.TryGetValue("closure", out var cc) ? cc.S0 : 0.0;
        var body = start;
        var closure = endV;
        var strap = false;
        string? moving = null;
        var idx = 0;
        // Every phase whose start has passed is replayed in order, finished ones with f clamped to
        // 1, so the latest phase decides the state. For S03 at t = 20: bodyIn gets f = (20 - 6) /
        // 28 = 0.5, so body = S0 / 2, then hold1 at 34 stops the loop with idx = 1.
        for (var i = 0; i < ph.Count; i++)
        {
            var (t0, t1, key) = ph[i];
            if (t < t0 - 1e-12)
            {
                break;
            }
            var f = t1 > t0 ? Math.Clamp((t - t0) / (t1 - t0), 0.0, 1.0) : 1.0;
            idx = i;
            switch (key)
            {
                case "bodyIn":
                    body = start + ((0.0 - start) * f);
                    moving = "body";
                    break;
                case "clIn":
                    closure = endV + ((0.0 - endV) * f);
                    moving = "closure";
                    break;
                case "strap":
                    // The strap switches on halfway through the strap phase and off halfway
                    // through unstrap.
                    strap = f > 0.5;
                    moving = "strap";
                    break;
                case "use":
                    strap = true;
                    moving = null;
                    break;
                case "unstrap":
                    strap = f < 0.5;
                    moving = "strap";
                    break;
                case "clOut":
                    closure = endV * f;
                    moving = "closure";
                    break;
                case "bodyOut":
                    body = start * f;
                    moving = "body";
                    break;
                default:
                    moving = null;
                    break;
            }
        }
        return (body, closure, strap, moving!, idx);
    }

    /// <summary>Verifier state: hit while material overlaps, touch while material only touches, else ok;
    /// the culprits are the references that hit.</summary>
    public (string s, IReadOnlyList<string> culprits) StateAt(double t, PlantClipShape m)
    {
        var (tB, tC, _, _, _) = At(t);
        var worst = "ok";
        var culp = new List<string>();
        foreach (var (kind, k) in Kinds)
        {
            // Every kind other than "body" reads the closure position.
            var x = kind == "body" ? tB : tC;
            // A part at or beyond its start position S0 counts as clear, so its results are
            // skipped.
            if (x >= k.S0 - 1e-9)
            {
                continue;
            }
            foreach (var rr in k.Results)
            {
                if (rr.Stop)
                {
                    continue;
                }
                var s = "ok";
                // Hit when x lies strictly inside an overlap interval within 1e-7 tolerances, when
                // an interval starting at 0 meets a part at 0, or when a Final result is reached
                // at x = 0.
                if (rr.Intervals.Any(i => ((x > i.D0 + 1e-7) || ((i.D0 <= 1e-7) && (x <= 1e-7))) && (x < i.D1 - 1e-7))
                    || ((rr.Final) && (x <= 1e-7)))
                {
                    s = "hit";
                }
                else if (!(rr.Gap is double g && (g > 1e-7)))
                {
                    // Reached only when Gap is null or not above 1e-7; a larger recorded gap
                    // leaves s as ok. A measured gap below -1e-7 is a hit, and one within 1e-7 of
                    // zero is a touch.
                    var v = PlantClipPaths.GapAt(m, k, rr.Ref, x);
                    s = v < -1e-7 ? "hit" : Math.Abs(v) <= 1e-7 ? "touch" : "ok";
                }
                if (s == "hit")
                {
                    culp.Add(kind + ":" + rr.Ref.Id);
                }
                if (Rank(s) > Rank(worst))
                {
                    worst = s;
                }
            }
        }
        return (worst, culp);

        static int Rank(string s) => s == "hit" ? 2 : s == "touch" ? 1 : 0;
    }

    /// <summary>One breakpoint set for one path through one session: endpoints, phase breaks and the session
    /// times at which each motion phase passes both ends of every overlap interval.</summary>
    public IReadOnlyList<double> Breaks()
    {
        var ph = Sequence(Style);
        var set = new SortedSet<double> { 0.0, 100.0 };
        foreach (var (a, b, _) in ph)
        {
            set.Add(a);
            set.Add(b);
        }
        foreach (var (key, k) in Kinds)
        {
            // Picks this kind's motion phases: bodyIn and bodyOut for "body", clIn and clOut for
            // any other key.
            var on = ph.Where(s => s.key == (key == "body" ? "bodyIn" : "clIn") || s.key == (key == "body" ? "bodyOut" : "clOut")).ToList();
            foreach (var g in k.Results)
            {
                foreach (var (a, b) in g.Intervals)
                {
                    foreach (var s in new[] { a, b })
                    {
                        foreach (var ph0 in on)
                        {
                            var sig = ph0.key is "bodyIn" or "clIn";
                            // Inverts At's interpolation. In phases move from S0 to 0, so position
                            // s is reached at fraction 1 - s/S0, and out phases at s/S0. With S0 =
                            // 10 and s = 5, bodyIn 6–34 gives 20 and bodyOut 72–100 gives 86.
                            var res = sig ? ph0.t0 + ((ph0.t1 - ph0.t0) * (1.0 - (s / k.S0))) : ph0.t0 + ((ph0.t1 - ph0.t0) * (s / k.S0));
                            // Drops times outside the session, including NaN or infinite ones.
                            // Rounding to six places lets the sorted set merge times that round to
                            // the same value.
                            if (res is >= 0.0 and <= 100.0)
                            {
                                set.Add(Math.Round(res, 6));
                            }
                        }
                    }
                }
            }
        }
        return set.ToArray();
    }

    /// <summary>Whole-path view: hit wins, then blocked, then partial, then touch, else ok.</summary>
    public (string state, int count) View()
    {
        // Uses only stored hits and flags, never At, so the result does not depend on the session
        // time. The count sums hits over every kind and is returned whatever the state.
        var c = Kinds.Values.Sum(k => k.Hits.Count());
        return (c > 0 ? "hit" : Grow.Blocked ? "blocked" : (Partial.Count > 0) ? "partial" : (Zero || (Grow.State == "touch") ? "touch" : "ok"), c);
    }
}
