/*
 * Checks whether the moving parts of a plant-clip shape (the body, plus a closure for styles that
 * have one) can slide along a straight path without striking the plant, its nodes, a stake, its
 * cap or an obstacle box, and turns the results into messages. Run collects the references that
 * lie in the clip's height range [0, B], picks a direction and travel distance for each moving
 * part, and sweeps every reference against every layer of that part. When a larger grown plant
 * diameter is set, it repeats the whole plan with the plant's radii widened. Findings are sent
 * through the add callback, and the returned plan feeds the text helpers at the end.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PlantClip;

public static class PlantClipPaths
{
    /// <summary>
    /// Gap between the moving part and one reference after travelling s along kind.U, taken as the
    /// minimum over all layers whose height range overlaps the reference's. Moving the part by +s·U
    /// is modelled by moving the reference by −s·U. A box that overlaps a layer counts as −1, and
    /// the result stays +∞ when no layer overlaps.
    /// </summary>
    public static double GapAt(PlantClipShape m, PlantClipPathKind kind, PlantClipPathRef r, double s)
    {
        var gap = double.PositiveInfinity;
        foreach (var layer in m.Layers(kind.Role))
        {
            // Layers that share no more than 1e-9 of height with the reference are skipped.
            if (Math.Min(layer.Z1, r.Z1) - Math.Max(layer.Z0, r.Z0) <= 1e-9) continue;
            var ideal = m.IdealOf(kind.Role, layer.Zone);
            if (r.IsDisk)
            {
                gap = Math.Min(gap, ideal.Sd(r.C.Item1 - s * kind.U.Item1, r.C.Item2 - s * kind.U.Item2) - r.R);
            }
            else if (r.Box is { } rb)
            {
                // Only the Y coordinate of a box is shifted, so the box sweep relies on U being
                // vertical.
                var shift = -s * kind.U.Item2;
                gap = Math.Min(gap, ideal.BoxOverlap(rb.Item1, rb.Item2, rb.Item3 + shift, rb.Item4 + shift)
                    ? -1.0 : ideal.BoxDistance(rb.Item1, rb.Item2, rb.Item3 + shift, rb.Item4 + shift));
            }
        }
        return gap;
    }

    /// <summary>
    /// Sweeps one reference from travel 0 to s0 and sets its state: "hit" when any contact interval
    /// exists or it already overlaps at the start, otherwise "touch", "near" or "clear" from the
    /// smallest distance to the whole swept path.
    /// </summary>
    static PlantClipPathResult Sweep(PlantClipShape m, string role, (double X, double Y) u, double s0, PlantClipPathRef r)
    {
        // The reference's height range is clipped to [0, B] before the layers are tested.
        var lo = Math.Max(r.Z0, 0.0);
        var hi = Math.Min(r.Z1, m.B);
        var ivs = new List<(double Lo, double Hi)>();
        var direct = false;
        var gapLine = double.PositiveInfinity;
        var gapBox = double.PositiveInfinity;
        foreach (var layer in m.Layers(role))
        {
            if (Math.Min(layer.Z1, hi) - Math.Max(layer.Z0, lo) <= 1e-9) continue;
            var g = m.IdealOf(role, layer.Zone);
            if (r.IsDisk)
            {
                ivs.AddRange(g.DiskIntervals(r.C, u, s0, r.R, 1e-7));
                // Signed distance at the start position, before any travel; anything below −1e-7
                // means the two already intersect.
                var d0 = g.Sd(r.C.Item1, r.C.Item2) - r.R;
                if (d0 < -1e-7) direct = true;
                gapBox = Math.Min(gapBox, d0);
                // Distance from the shape to the segment the disk centre travels along; the first
                // item flags a crossing, which forces the line gap to −∞.
                var lineDist = g.Segment(r.C, (r.C.Item1 - s0 * u.X, r.C.Item2 - s0 * u.Y));
                if (!lineDist.Item1) gapLine = Math.Min(gapLine, lineDist.Item2 - r.R);
                else gapLine = double.NegativeInfinity;
            }
            else if (r.Box is { } rb)
            {
                ivs.AddRange(g.BoxIntervals(rb.Item1, rb.Item2, rb.Item3, rb.Item4, u.Y, s0));
                if (g.BoxOverlap(rb.Item1, rb.Item2, rb.Item3, rb.Item4)) { direct = true; gapBox = -1.0; }
                else gapBox = Math.Min(gapBox, g.BoxDistance(rb.Item1, rb.Item2, rb.Item3, rb.Item4));
                var shift = -s0 * u.Y;
                // The swept box spans the start and end Y positions, so one distance test covers
                // the whole travel.
                var lo2 = Math.Min(rb.Item3, rb.Item3 + shift);
                var hi2 = Math.Max(rb.Item4, rb.Item4 + shift);
                gapLine = Math.Min(gapLine, g.BoxOverlap(rb.Item1, rb.Item2, lo2, hi2) ? double.NegativeInfinity : g.BoxDistance(rb.Item1, rb.Item2, lo2, hi2));
            }
        }
        var union = PlantClipPlanar.IntervalUnion(ivs);
        var blocked = union.Count > 0 || direct;
        // Gap stays null when blocked or when no layer gave a finite line distance, and a null gap
        // reads as "clear". Examples: 5e-8 gives "touch", 0.005 gives "near", 0.02 gives "clear".
        double? gap = blocked ? null : double.IsFinite(gapLine) ? gapLine : null;
        string state;
        if (blocked) state = "hit";
        else if (!gap.HasValue) state = "clear";
        else state = Math.Abs(gap.Value) <= 1e-7 ? "touch" : gap.Value <= 0.010 ? "near" : "clear";
        return new PlantClipPathResult(r, role, union, direct, gap, gapBox, state, "ideal", false);
    }

    /// <summary>
    /// Returns the two sweep plans (normal and grown) along with notes on why the check is partial;
    /// add receives level, code, message, field and grouping keys for each finding.
    /// </summary>
    public static PlantClipPathPlan Run(PlantClipShape m, PlantClipReferences refs, string style, Action<string, string, string, string, string, string, string> add)
    {
        var b = m.B;
        var pl = refs.Plant;
        var sk = refs.Stake;
        // Segments are only built when a reference is enabled and has a position; otherwise the
        // matching partial-check note below explains why.
        var sp = pl.Use && pl.C.HasValue ? pl.Segments(0, b) : null;
        var ss = sk.Use && sk.C.HasValue ? sk.Segments(0, b) : null;
        var partial = new List<string>();
        // The notes explain why a check is incomplete: a reference is off, has no position, covers
        // none or only part of [0, B], or has unknown specs.
        if (!pl.Use) partial.Add(PlantClipParameterResolver.Phrase("ppart.plantOff"));
        else if (!pl.C.HasValue) partial.Add(PlantClipParameterResolver.Phrase("ppart.plantPos"));
        else if (sp!.Cover != "full") partial.Add(sp.Cover == "none"
            ? PlantClipParameterResolver.Phrase(pl.Known ? "ppart.plantNone" : "ppart.plantNoneUnk", PlantClipParameterResolver.R(b, 2))
            : PlantClipParameterResolver.Phrase(pl.Known ? "ppart.plantPart" : "ppart.plantPartUnk", PlantClipReferences.IntervalsText(sp.Segments.Select(q => (q.Z0, q.Z1)))));
        if (pl.Use && pl.SpecMode == "unk") partial.Add(PlantClipParameterResolver.Phrase("ppart.nodeUnk"));
        if (!sk.Use) partial.Add(PlantClipParameterResolver.Phrase("ppart.stakeOff"));
        else if (!sk.C.HasValue) partial.Add(PlantClipParameterResolver.Phrase("ppart.stakePos"));
        else if (ss!.Cover != "full") partial.Add(ss.Cover == "none"
            ? PlantClipParameterResolver.Phrase(sk.Known ? "ppart.stakeNone" : "ppart.stakeNoneUnk")
            : PlantClipParameterResolver.Phrase(sk.Known ? "ppart.stakePart" : "ppart.stakePartUnk", PlantClipReferences.IntervalsText(ss.Segments.Select(q => (q.Z0, q.Z1)))));
        if (sk.Use && sk.SpecMode == "unk") partial.Add(PlantClipParameterResolver.Phrase("ppart.capUnk"));

        // The body's bounding box sets the travel distances in MakeChildren.
        var bodyBox = PlantClipPlanar.Box(m.Rings("body", "full"));
        var list = Collect(false);
        var kinds = BuildPlan(MakeChildren(list), list);
        foreach (var (key, k) in kinds)
            foreach (var h in k.Hits)
            {
                // A hit with no intervals still gets one (0, 0) entry, so its message has a
                // location.
                var iv = h.Intervals.Count > 0 ? h.Intervals : [(0.0, 0.0)];
                var where = string.Join("、", iv.Select(x => PlantClipParameterResolver.Phrase("phit.iv", PlantClipParameterResolver.R(x.Item2, 3), PlantClipParameterResolver.R(x.Item1, 3))));
                // Suffix: body with the flag set is 1, body without it 2, closure with it 3,
                // closure without it 4. A suffix of 1 leaves the bare code, and the others append
                // ".2", ".3" or ".4".
                var sfx = (key == "body" ? 0 : 2) + (h.Final ? 1 : 2);
                var code = "C-PCL-PATH-HIT" + (sfx > 1 ? "." + sfx.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
                var msg = PlantClipParameterResolver.Phrase(code, PlantClipTemplateDefinition.RoleName(k.Role, style), h.Ref.Name, where);
                // Only obstacle hits point at the obstacle's y0 field; other hits point at the
                // status view.
                var fails = h.Ref.Id == "ob";
                add("error", "pathHit", msg, fails ? "ob.y0" : null, fails ? "mount" : "check", fails ? "obst" : "status", key);
            }

        PlantClipGrow grow;
        // The grown check runs only when the plant is on, known and placed and its grown diameter
        // exceeds D by more than 1e-7.
        if (pl.Use && pl.Known && pl.C.HasValue && pl.Dg is { } rg && rg > pl.D + 1e-7)
        {
            var glist = Collect(true);
            var gkinds = BuildPlan(MakeChildren(glist), glist);
            // Only plant and node hits count as blocking growth; stake, cap and obstacle hits are
            // ignored here.
            var cand = gkinds.SelectMany(p => p.Value.Hits.Where(h => h.Ref.Id is "plant" or "node").Select(h => (p.Key, h))).ToList();
            var mode = cand.Count > 0 ? "blocked" : gkinds.Values.Any(k => k.Touch) ? "touch" : "clear";
            grow = new PlantClipGrow(gkinds, cand, mode, "");
            if (cand.Count > 0)
            {
                var items = string.Join("；", cand.Select(x => PlantClipParameterResolver.Phrase("grow.hit", PlantClipTemplateDefinition.RoleName(gkinds[x.Key].Role, style), x.h.Ref.Name,
                    x.h.Intervals.Count > 0 ? PlantClipParameterResolver.R(x.h.Intervals.Min(v => v.Item1), 3) : "0", x.h.Intervals.Count > 0 ? PlantClipParameterResolver.R(x.h.Intervals.Max(v => v.Item2), 3) : "0")));
                add("warn", "growBlocked", PlantClipParameterResolver.Phrase("N-PCL-GROW-BLOCKED", PlantClipParameterResolver.R(rg, 3), items), "r.Dg", "mount", "plant", "grow");
            }
        }
        else
        {
            // Reasons are tested in order, so the first one that applies is reported.
            string na;
            if (!pl.Use) na = PlantClipParameterResolver.Phrase("grow.na.off");
            else if (pl.DgState == "empty") na = PlantClipParameterResolver.Phrase("grow.na.empty");
            else if (pl.DgState == "invalid") na = PlantClipParameterResolver.Phrase("grow.na.invalid");
            else if (!pl.Known || !pl.C.HasValue) na = PlantClipParameterResolver.Phrase("grow.na.unknown");
            else na = PlantClipParameterResolver.Phrase("grow.na.small");
            grow = new PlantClipGrow(null, Array.Empty<(string, PlantClipPathResult)>(), "na", na);
        }

        return new PlantClipPathPlan { Partial = partial, Any = list.Count > 0, Kinds = kinds, Grow = grow, Style = style };

        // Builds the swept references. In grow mode the plant base takes radius Dg/2, and nodes
        // keep their own radius unless Dg/2 is larger.
        List<PlantClipPathRef> Collect(bool grow)
        {
            var rl = new List<PlantClipPathRef>();
            if (sp is not null)
                foreach (var q in sp.Segments)
                {
                    var rr = q.R;
                    var where = q.Part == "base" ? PlantClipParameterResolver.Phrase("pref.plant", PlantClipParameterResolver.R(pl.D, 3)) : PlantClipParameterResolver.Phrase("pref.node", PlantClipParameterResolver.R(q.D, 3));
                    if (grow)
                    {
                        if (pl.Dg is not { } r2) continue;
                        rr = q.Part == "base" ? r2 / 2.0 : Math.Max(q.R, r2 / 2.0);
                        if (q.Part == "base") where = PlantClipParameterResolver.Phrase("pref.grow", PlantClipParameterResolver.R(r2, 3));
                    }
                    rl.Add(new PlantClipPathRef(q.Part == "base" ? "plant" : "node", PlantClipParameterResolver.Phrase("pref.at", where, PlantClipReferences.ZText(q.Z0, q.Z1)), true, pl.C!.Value, rr, null, q.Z0, q.Z1));
                }
            if (ss is not null)
                foreach (var q in ss.Segments)
                    rl.Add(new PlantClipPathRef(q.Part == "base" ? "stake" : "cap", PlantClipParameterResolver.Phrase("pref.at", q.Part == "base" ? PlantClipParameterResolver.Phrase("pref.stake", PlantClipParameterResolver.R(sk.D, 3)) : PlantClipParameterResolver.Phrase("pref.cap", PlantClipParameterResolver.R(q.D, 3)), PlantClipReferences.ZText(q.Z0, q.Z1)), true, sk.C!.Value, q.R, null, q.Z0, q.Z1));
            if (refs.Obstacle.Box is { } ob)
                rl.Add(new PlantClipPathRef("ob", PlantClipParameterResolver.Phrase("ref.ob"), false, (0, 0), 0, (ob.Item1, ob.Item2, ob.Item3, ob.Item4), ob.Item5, ob.Item6));
            // References whose height range does not overlap [0, b] are dropped.
            return rl.Where(f => PlantClipReferences.Overlaps((f.Z0, f.Z1), 0, b)).ToList();
        }

        // Picks a direction and travel for each moving part. The body moves along −Y far enough to
        // pass the lowest reference edge, with 2 extra units, and never less than 2. For example,
        // a body top of 10 and a lowest edge of 3 give 7 + 2 = 9.
        Dictionary<string, (string Role, (double X, double Y) U, double S0)> MakeChildren(List<PlantClipPathRef> list)
        {
            var min = double.PositiveInfinity;
            var max = double.NegativeInfinity;
            foreach (var f in list)
            {
                var lo = f.IsDisk ? f.C.Item2 - f.R : f.Box!.Value.Item3;
                var hi = f.IsDisk ? f.C.Item2 + f.R : f.Box!.Value.Item4;
                min = Math.Min(min, lo);
                max = Math.Max(max, hi);
            }
            var children = new Dictionary<string, (string, (double, double), double)>(StringComparer.Ordinal)
            {
                // With no references, min stays +∞ and the body's own height plus 2 is used.
                ["body"] = ("body", (0, -1), Math.Max(2.0, (double.IsFinite(min) ? bodyBox.Item4 - min : bodyBox.Item4 - bodyBox.Item3) + 2.0))
            };
            if (PlantClipTemplateDefinition.HasClosure(style))
            {
                var box = PlantClipPlanar.Box(m.Rings("closure", "full"));
                var top = Math.Max(double.IsFinite(max) ? max : double.NegativeInfinity, bodyBox.Item4);
                // The closure moves along +Y from below its own box to above the highest reference
                // or the body top, again with a margin of 2.
                children["closure"] = ("closure", (0, 1), Math.Max(2.0, top - box.Item3 + 2.0));
            }
            return children;
        }

        // Sweeps every reference for each moving part. The closure also gets an extra result for
        // sweeping its polygon against the body rings.
        Dictionary<string, PlantClipPathKind> BuildPlan(Dictionary<string, (string Role, (double X, double Y) U, double S0)> plan, List<PlantClipPathRef> list)
        {
            var kinds = new Dictionary<string, PlantClipPathKind>(StringComparer.Ordinal);
            foreach (var (key, (role, u, s0)) in plan)
            {
                var results = list.Select(f => Sweep(m, role, u, s0, f)).ToList();
                if (key == "closure")
                {
                    var r = PlantClipPlanar.SweepPolygon(m.Rings(role, "full"), u, s0, m.Rings("body", "full"));
                    // An interval that starts at or near travel 0 means the closure already
                    // overlaps the body.
                    var direct = r.Item1.Any(x => x.Item1 <= 1e-9);
                    var rb = new PlantClipPathRef("body", PlantClipParameterResolver.Phrase("pref.bodyStop", PlantClipTemplateDefinition.RoleName("body", style)), false, (0, 0), 0, null, 0, m.B);
                    // The result's last flag is true only when the polygon sweep found no
                    // intervals.
                    results.Add(new PlantClipPathResult(rb, role, r.Item1, direct, r.Item2, r.Item3, r.Item1.Count > 0 ? "hit" : "clear", "mesh", r.Item1.Count == 0));
                }
                kinds[key] = new PlantClipPathKind { Key = key, Role = role, S0 = s0, U = u, Results = results };
            }
            return kinds;
        }
    }

    /// <summary>
    /// A null gap is shown as 0, with four decimals.
    /// </summary>
    public static string RefText(PlantClipPathResult q)
        => PlantClipParameterResolver.Phrase(q.State == "touch" ? "pref.gapTouch" : q.State == "near" ? "pref.gapNear" : "pref.gap",
            q.Ref.Name, PlantClipParameterResolver.R(q.Gap.GetValueOrDefault(), 4));

    /// <summary>
    /// Interval bounds are passed second item first, with two decimals.
    /// </summary>
    public static string HitWhere(PlantClipPathResult h)
        => h.Final
            ? PlantClipParameterResolver.Phrase("pwhere.final")
            : PlantClipParameterResolver.Phrase("pwhere.mid", string.Join("、", h.Intervals.Select(x => PlantClipParameterResolver.Phrase("pwhere.iv", PlantClipParameterResolver.R(x.Item2, 2), PlantClipParameterResolver.R(x.Item1, 2)))));

    /// <summary>
    /// Lists hits if there are any. Otherwise it shows one disk reference, the first by ascending
    /// Gap, plus every box reference.
    /// </summary>
    public static string KindText(PlantClipPathKind k)
    {
        var hits = k.Hits.ToList();
        if (hits.Count > 0)
            return PlantClipParameterResolver.Phrase("pkind.hit", string.Join("；", hits.Select(h => PlantClipParameterResolver.Phrase("pkind.hitItem", h.Ref.Name, HitWhere(h)))));
        var refs = k.Refs.ToList();
        var parts = new List<string>();
        var dk = refs.Where(r => r.Ref.IsDisk).OrderBy(r => r.Gap).FirstOrDefault();
        if (dk is not null) parts.Add(RefText(dk));
        parts.AddRange(refs.Where(r => !r.Ref.IsDisk).Select(RefText));
        return parts.Count == 0 ? PlantClipParameterResolver.Phrase("pkind.none") : PlantClipParameterResolver.Phrase("pkind.clear", string.Join("；", parts));
    }

    /// <summary>
    /// Returns state, full view, short label and summary for the grown check, testing "na", then
    /// blocked, then touch, then clear.
    /// </summary>
    public static (string State, string View, string Short, string Summary) GrowView(PlantClipGrow g, string style)
    {
        if (g.State == "na") return ("na", g.NotApplicable, "", "");
        if (g.Blocked) return ("blocked",
            PlantClipParameterResolver.Phrase("grow.view.blocked", string.Join("、", g.Hits.Select(h => PlantClipParameterResolver.Phrase("grow.view.item", PlantClipTemplateDefinition.RoleName(g.Kinds[h.Item1].Role, style), h.Item2.Ref.Name)))),
            PlantClipParameterResolver.Phrase("grow.short.blocked"),
            PlantClipParameterResolver.Phrase("grow.sum.blocked"));
        if (g.State == "touch")
        {
            // The names come from touching references across every moving part in the grown plan.
            var names = g.Kinds.Values.SelectMany(k => k.Refs.Where(r => r.State == "touch").Select(r => r.Ref.Name));
            return ("touch", PlantClipParameterResolver.Phrase("grow.view.touch", string.Join("、", names)),
                PlantClipParameterResolver.Phrase("grow.short.touch"), PlantClipParameterResolver.Phrase("grow.sum.touch"));
        }
        return ("clear", PlantClipParameterResolver.Phrase(style == "S03" ? "grow.view.clear3" : "grow.view.clear"),
            PlantClipParameterResolver.Phrase("grow.short.clear"), PlantClipParameterResolver.Phrase("grow.sum.clear"));
    }

    /// <summary>
    /// One clause per moving part with its travel to one decimal. The reverse-direction note is
    /// always appended, and the grown-check summary only when it applies.
    /// </summary>
    public static string Summary(PlantClipPathPlan plan, string style)
    {
        var parts = plan.Kinds.Values.Select(k => PlantClipParameterResolver.Phrase(k.Key == "body" ? "psum.body" : "psum.closure", PlantClipTemplateDefinition.RoleName(k.Role, style), PlantClipParameterResolver.R(k.S0, 1), KindText(k))).ToList();
        var body = string.Join("；", parts) + "；" + PlantClipParameterResolver.Phrase("psum.reverse");
        var gv = GrowView(plan.Grow, style);
        return gv.State == "na" ? body : body + "；" + gv.Summary;
    }
}
