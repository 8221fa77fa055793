/*
 * Works out, for each in-use slot, how far its brush must rise before it can be pulled out, and
 * runs a tray lift sweep; it also holds helpers that build parts and rings into the model.
 * CheckPull tries a few candidate rises through RaiseResult and keeps the best one. It then tests
 * the brush end against a known environment top, stores a ToothbrushRackPull per slot in m.Pull,
 * and reports results through the Collector. CheckLift moves skirt pieces through clean poses and
 * tests them against tray wall pieces. Both methods change the shared model: Pull, Conflicts,
 * PullNeedTop, Tray and Parts. CheckLift skips its sweep when the model's issues already hold
 * C-TBR-FIT-NONE, so that code must be recorded before it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class ToothbrushRackParameterResolver
{
    private static void CheckPull(IReadOnlyDictionary<string, TemplateParameterValue> values,
        ToothbrushRackModel m, Collector w, Ctx c, CancellationToken token)
    {
        // The ceiling is used only when "env.top" is known; a null envTop makes later statuses at
        // best "partial" and triggers the needed-top note after the loop.
        double? envTop = Known(values, "env.top") ? N(values, "env.top") : null;
        m.EnvironmentTop = envTop;
        // Mode "holes" measures the chamber only up to the guide top, while other modes use the
        // full height c.H.
        bool holes = c.F == "holes";
        // In holes mode the frame list is empty; otherwise it pairs each frame piece with its
        // owning part.
        var frame = holes ? new List<(ToothbrushRackSolid Solid, ToothbrushRackPart Part)>()
            : m.Parts.Where(p => p.Role == "frame").SelectMany(
                q => q.Pieces.Select(p => (Solid: p, Part: q))).ToList();
        double plateZ0 = c.L.ZGuideBottom, plateZ1 = c.L.ZGuideTop;
        // Candidate rises below add 5 to this chamber height, so a brush raised by that amount
        // clears the chamber top by 5.
        double chamber = holes ? c.L.ZGuideTop : c.H;
        bool ceilingShown = false;
        foreach (var s in c.Slots)
        {
            token.ThrowIfCancellationRequested();
            // Unused slots still get an "off" entry, so m.Pull has a record for them.
            if (!s.Use)
            {
                // The "off" entry has no rise values (NaN) and direction -1.
                m.Pull[s.Id] = new ToothbrushRackPull("off", double.NaN, double.NaN,
                    -1, 0, double.NaN, 0);
                continue;
            }
            var p = c.Pt(s.Id);
            // A slot without a point gets no new entry at all, unlike the "off" and "unknown"
            // cases.
            if (p == null) continue;
            double baseRise = m.PullPlan(s.Id).Base;
            // Without a finite length no path can be sampled, so the entry only carries the
            // planned base rise; these slots are listed together after the loop.
            if (!double.IsFinite(s.Length))
            {
                m.Pull[s.Id] = new ToothbrushRackPull("unknown", baseRise, baseRise, -1,
                    0, double.NaN, 0);
                continue;
            }
            double brushTop = HandleTop(s, c.ZRest);
            var secs = HandleSections(s, brushTop - c.ZRest);
            m.Heads.TryGetValue(s.Id, out var head);
            head = head?.Poly == null ? null : head;
            // The brush's own half-depth is the largest of each section's half-Y (rectangles) or
            // radius (round sections) and the head polygon's half Y extent. It is 0 when there are
            // neither sections nor a head.
            double own = Math.Max(secs.Count == 0 ? 0
                : secs.Max(sc => sc.Shape.IsRect ? sc.Shape.HalfY : sc.Shape.Radius),
                head == null ? 0 : HalfDepth(head.Poly));
            // A placeholder "sampling" entry is stored before any sampling, and the final result
            // overwrites it below.
            m.Pull[s.Id] = new ToothbrushRackPull("sampling", double.NaN, double.NaN, -1,
                0, own, 0);
            // When the slot's pass state or its head state is "bad", plate checks are skipped
            // during sampling.
            bool plateSkip = (m.Pass.TryGetValue(s.Id, out var sp) && sp.State == "bad")
                || head?.State == "bad";
            // There are up to three candidate rises: the planned base, enough to lift the head's
            // bottom 5 above the chamber, and enough to lift the whole brush from rest 5 above it.
            var fitsInto = new List<double> { baseRise };
            if (head != null) fitsInto.Add(chamber + 5 - head.Z0);
            fitsInto.Add(chamber + 5 - c.ZRest);
            // Rounding to 1e-6 merges near-equal candidates. Values at or below Eps are dropped,
            // and the rest are tried from smallest to largest.
            var boundaries = fitsInto
                .Select(v => Math.Round(v * 1000000) / 1000000).Distinct().Where(v => v > Eps)
                .OrderBy(v => v).ToList();
            (ToothbrushRackPathHit Hit, ToothbrushRackPathHit Sink, ToothbrushRackPathHit Miss, int Dir, double Away) Result(double hz)
            {
                var r = RaiseResult(m, c, s, p, head, plateSkip, hz, token);
                return (r.Hit, r.Sink, r.Miss, r.D, r.A);
            }
            var x = new List<double>();
            (ToothbrushRackPathHit Hit, ToothbrushRackPathHit Sink, ToothbrushRackPathHit Miss, int Dir, double Away)? partial = null;
            (ToothbrushRackPathHit Hit, ToothbrushRackPathHit Sink, ToothbrushRackPathHit Miss, int Dir, double Away)? first = null;
            // The loop keeps the first sample and the first sample with no hit. It stops at the
            // first sample with neither hit nor sink, so a later clean rise replaces an earlier
            // sink-only one.
            foreach (double hz in boundaries)
            {
                var r = Result(hz);
                x.Add(r.Away);
                if (first == null) first = r;
                if (r.Hit == null && r.Sink == null)
                {
                    partial = r;
                    break;
                }
                if (r.Hit == null && partial == null)
                    partial = r;
            }
            // The choice is the clean sample, else the first sink-only sample, else the first
            // sample. first is set whenever boundaries is non-empty, which the null-forgiving
            // operator assumes.
            var result = partial ?? first!.Value;
            double amount = result.Away;
            var plan = m.PullPlan(s.Id, amount);
            string rKind = null;
            ToothbrushRackPathHit rq = null;
            // A raise reason is recorded only when the chosen rise goes beyond the base. rq is the
            // first sample's hit or sink, which is what blocked the base rise.
            if (amount > baseRise + Eps)
            {
                rKind = Math.Abs(amount - (chamber + 5 - c.ZRest)) < 1e-6
                    ? "brushWhole" : "brushHead";
                rq = first.Value.Hit ?? first.Value.Sink;
            }
            // The end is the brush top after the rise. For example, ZRest 10, rise 20 and length
            // 80 give end 110.
            double end = c.ZRest + amount + s.Length;
            var hit = result.Hit;
            if (envTop is double top && end > top + Eps)
            {
                // Progress is on a 0 to 60 lift scale. With top 100 in the example above, ceil(60
                // × 10 / 20) gives 30. A ceiling hit replaces a path hit only if it comes no
                // later, and it is capped at 60.
                int progress = (int)Math.Ceiling(60 * Math.Max(0, top - c.ZRest - s.Length)
                    / Math.Max(1e-6, amount) + Eps);
                if (hit == null || progress <= hit.Progress)
                    hit = new ToothbrushRackPathHit(Math.Min(60, progress), "whole",
                        "ceiling", null, end - top, double.NaN, false, null, double.NaN, 0);
            }
            // A near miss matters only without a hit. A sink is dropped when the sampled result
            // itself hit, but a ceiling-only hit does not drop it.
            var miss = hit == null ? result.Miss : null;
            var sink = result.Hit == null ? result.Sink : null;
            // The status is "ok" only when nothing was hit, sunk or missed and the top is known.
            var status = hit != null ? "bad"
                : sink != null || miss != null ? "partial"
                : envTop == null ? "partial" : "ok";
            var pull = new ToothbrushRackPull(status, amount, baseRise,
                plan.Direction, plan.Away, own, result.Dir, hit, sink, miss, end, x,
                rKind, rq);
            m.Pull[s.Id] = pull;
            string ob = s.Label;
            string pull_ = holes ? Phrase("pull.topGuide") : Phrase("pull.topFrame");
            if (rKind != null && hit == null)
                w.Info("N-TBR-PULL-RAISE", Phrase(plan.Direction < 0
                    ? "N-TBR-PULL-RAISE" : "N-TBR-PULL-RAISE.2",
                    ob, R(amount, 1), RaiseText(m, pull, pull_, false), R(end, 1)),
                    "env.top", s.Id);
            // The remedy names the parameter the user should change. It depends on mode, layout
            // ("layBy") and whether brushes are set per slot ("c.by").
            string remedy = holes
                ? E(values, "layBy") == "outer" ? "W" : "h.px"
                : E(values, "c.by") == "each"
                    ? ToothbrushRackTemplateDefinition.BrushId(s.Scope, "cw") : "W";
            if (hit != null)
            {
                // The conflict names the other brush only when a brush was hit.
                m.Conflicts.Add(new ToothbrushRackConflict("pull", s.Id,
                    hit.Other is { } o2 && hit.IsBrush ? o2 : null));
                // With a shared retreat only the first slot that reaches the ceiling reports it, so
                // the same error is not repeated per brush.
                if (hit.IsCeiling && c.Same && ceilingShown)
                    continue;       // the shared retreat is reported once
                // A ceiling hit points the user at "env.top" rather than the remedy parameter.
                if (hit.IsCeiling)
                {
                    // With a shared retreat (c.Same) the message names the group through Who;
                    // otherwise it names this slot.
                    string who = c.Same ? Who(c, s) : ob;
                    string msg = rKind != null
                        ? Phrase("C-TBR-PULL-HIT.3", who, R(envTop!.Value, 2),
                            R(hit.Progress, 0), R(amount, 1), RaiseText(m, pull, pull_, true), R(end, 1))
                        : Phrase("C-TBR-PULL-HIT.4", who, R(envTop!.Value, 2),
                            R(hit.Progress, 0), holes ? Phrase("pull.topGuide") : Phrase("pull.topLip"),
                            R(5, 2), R(end, 1));
                    w.Error("C-TBR-PULL-HIT", msg,
                        "env.top",
                        new ToothbrushRackIssueContext(["H"], "pullHit", s.Id, null,
                            hit.Progress, false));
                    ceilingShown = true;
                    continue;
                }
                // Progress up to 60 is the lift stage, and anything beyond it is the slide stage.
                string phase = hit.Progress <= 60 ? Phrase("pull.stageLift") : Phrase("pull.stageSlide");
                // All sampled rise distances are listed, so the message shows every rise that was
                // tried.
                string distances = string.Join(" / ", x.Select(v => R(v, 1)));
                string msgHit = hit.IsBrush
                    ? Phrase("C-TBR-PULL-HIT", ob, R(hit.Progress, 0), phase,
                        MoverText(hit.Mover), ObstacleText(m, hit), R(hit.Amount, 2), R(hit.Overlap, 2), distances)
                    : Phrase("C-TBR-PULL-HIT.2", ob, R(hit.Progress, 0), phase,
                        MoverText(hit.Mover), ObstacleText(m, hit), R(hit.Amount, 2), distances);
                w.Error("C-TBR-PULL-HIT", msgHit, remedy,
                    new ToothbrushRackIssueContext(null, "headsHit", s.Id, null,
                    hit.Progress, hit.IsBrush));
            }
            else if (miss != null)
                w.Warn("N-TBR-PULL-CLOSE", Phrase("N-TBR-PULL-CLOSE", ob, R(miss.Progress, 0),
                    miss.Progress <= 60 ? Phrase("pull.stageLift") : Phrase("pull.stageSlide"), MoverText(miss.Mover),
                    ObstacleText(m, miss), R(miss.Amount, 2), R(2, 2)),
                    remedy, null, s.Id);
            // This can join the near-miss warning, since a sink and a miss can both be present
            // when there is no hit.
            if (hit == null && sink != null)
                w.Warn("N-TBR-PULL-MAYBE", Phrase("N-TBR-PULL-MAYBE", ob,
                    R(sink.Progress, 0), MoverText(sink.Mover), EnvelopeText(sink.EnvelopeWhy, sink.EnvelopeDiameter),
                    ObstacleText(m, sink), R(sink.Amount, 2)), remedy,
                    null, s.Id);
        }
        // The needed top is the highest handle top plus 5 across slots with a finite length; it is
        // announced only when env.top is unknown.
        var valid = c.Slots.Where(s => s.Use && double.IsFinite(s.Length)).ToList();
        if (envTop == null && valid.Count > 0)
        {
            double max = valid.Max(s => HandleTop(s, c.ZRest) + 5);
            m.PullNeedTop = max;
            w.Info("N-TBR-PULL-TOP-UNKNOWN", Phrase("N-TBR-PULL-TOP-UNKNOWN", R(max, 1), holes ? Phrase("pull.topGuide") : Phrase("pull.topLip"), R(5, 2)),
                "env.top", null);
        }
        else if (valid.Count > 0)
            m.PullNeedTop = valid.Max(s => HandleTop(s, c.ZRest) + 5);
        // Slots with unknown length get one combined note, pointed at the first such slot's length
        // parameter.
        var unknown = c.Slots.Where(s => s.Use && !double.IsFinite(s.Length)).ToList();
        if (unknown.Count > 0)
            w.Info("N-TBR-PULL-UNKNOWN", Phrase("N-TBR-PULL-UNKNOWN", string.Join("、", unknown.Select(s => s.Label))),
                ToothbrushRackTemplateDefinition.BrushId(unknown[0].Scope, "L"), unknown[0].Id);
    }

    /// <summary>
    /// Half of the polygon's Y extent; for example, y from -4 to 6 gives 5.
    /// </summary>
    private static double HalfDepth(CadVector2[] poly)
    {
        var (_, _, y0, y1) = ToothbrushRackPolygons.Bounds(poly);
        return (y1 - y0) / 2;
    }


    /// <summary>
    /// Builds the reason text for a raise, whole brush or head only, with a clearance of 5. Unless
    /// headOnly is set, it adds what blocked the base rise when one was recorded.
    /// </summary>
    internal static string RaiseText(ToothbrushRackModel model,
        ToothbrushRackPull pull, string obName, bool headOnly = false)
    {
        string head = Phrase(pull.RaiseWhy == "brushWhole"
            ? "pull.whyWhole" : "pull.whyHead", obName, R(5, 2));
        if (headOnly || pull.RaiseHit is not { } rq) return head;
        return Phrase("pull.whyHit", head,
            R(pull.Base, 1), MoverText(rq.Mover), R(rq.Progress, 0), ObstacleText(model, rq));
    }

    /// <summary>
    /// Any mover other than tail, head or whole is described as the handle.
    /// </summary>
    internal static string MoverText(string mover) => Phrase(mover switch
    {
        "tail" => "mv.tail",
        "head" => "mv.head",
        "whole" => "mv.whole",
        _ => "mv.handle",
    });

    // A failure points at the piece that actually stopped the move, not a
    // generic "conflict".
    internal static string ObstacleText(ToothbrushRackModel model, ToothbrushRackPathHit hit)
    {
        // Both arguments are required; a null throws ArgumentNullException before any lookup.
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(hit);
        // An unmapped obstacle code is returned as its raw text.
        return hit.Obstacle switch
        {
            "plate" => Phrase("part.guide"),
            "frame" => Phrase("part.frame"),
            "lip" => Phrase("part.lip"),
            "divider" => Phrase("part.divider", hit.ObstacleIndex),
            "ring" => Phrase("part.ring", OtherLabel(model, hit.Other)),
            "brushHandle" => Phrase("ob.handle",
                OtherLabel(model, hit.Other)),
            "brushHandleExt" => Phrase("ob.handleExt",
                OtherLabel(model, hit.Other)),
            "brushHead" => Phrase("ob.head",
                OtherLabel(model, hit.Other)),
            "ceiling" => Phrase("ob.ceiling"),
            _ => hit.Obstacle,
        };
    }


    private static void CheckLift(ToothbrushRackModel m, Collector w)
    {
        if (m.Tray == null) return;
        // The lift rise is Sd plus 5, and the sideways move is twice OutHd plus 16.
        m.Tray.LiftRise = m.Tray.Sd + 5;
        m.Tray.LiftAside = 2 * m.Tray.OutHd + 16;
        var skirt = m.Parts.Where(q => q.Tag == "skirt").SelectMany(q => q.Pieces).ToList();
        var wall = m.Parts.Where(q => q.Tag == "trayWall").SelectMany(q => q.Pieces).ToList();
        int n = 0;
        // Poses from 40 to 75 inclusive are sampled, up to 36 of them. The sweep stops at the
        // first skirt-to-wall overlap above 0.01 and is skipped if C-TBR-FIT-NONE was already
        // raised.
        if (!m.Issues.Any(i => i.Code == "C-TBR-FIT-NONE"))
            for (int z = 40; z <= 75 && m.Tray.LiftHit == null; z++)
            {
                n++;
                var pose = m.CleanPose(z);
                foreach (var sk in skirt)
                {
                    var moved = sk.Move(pose.Rack);
                    foreach (var wa in wall)
                    {
                        double ov = ToothbrushRackSolid.Hit(moved, wa);
                        // The break leaves the wall loop, the check below leaves the skirt loop,
                        // and the for condition ends the sweep.
                        if (ov > 0.01) { m.Tray.LiftHit = (z, ov, "trayWall"); break; }
                    }
                    if (m.Tray.LiftHit != null) break;
                }
            }
        // The count holds only the poses actually tried: 0 when the sweep is skipped, fewer than
        // 36 when a hit stops it early.
        m.Tray.LiftSamples = n;
        if (m.Tray.LiftHit is { } lh)
        {
            m.Conflicts.Add(new ToothbrushRackConflict("skirt", null, null));
            w.Error("C-TBR-LIFT-HIT", Phrase("C-TBR-LIFT-HIT", R(lh.Item1, 0),
                Phrase("part.trayWall"), R(lh.Item2, 2)),
                "tr.c",
                new ToothbrushRackIssueContext(null, "fitNone", null, null, double.NaN, false));
        }
        // The clean-order note is added every time a tray exists, whether or not a hit was found.
        w.Info("N-TBR-CLEAN-ORDER", Phrase("N-TBR-CLEAN-ORDER", R(5, 2)),
            "tr.sd", null);
    }


    private static ToothbrushRackPart AddPart(ToothbrushRackModel m, string role,
        string tag, string name, IReadOnlyList<CadVector2> outer,
        IReadOnlyList<CadVector2[]> holes, double z0, double z1,
        IReadOnlyList<ToothbrushRackSolid> pieces = null, bool plate = false, bool ring = false,
        string position = null, int index = 0, double gap = 0)
    {
        // The outer outline is set counterclockwise and the holes clockwise before storing.
        var cw = ToothbrushRackPolygons.CounterClockwise(outer);
        // Without explicit pieces, the part gets one vertical solid of its outer outline from z0
        // to z1.
        var part = new ToothbrushRackPart
        {
            Role = role, Tag = tag, Name = name, Outer = cw,
            Holes = [.. (holes ?? []).Select(ToothbrushRackPolygons.Clockwise)],
            Z0 = z0, Z1 = z1,
            Pieces = pieces ?? [ToothbrushRackSolid.Vertical(cw, z0, z1)],
            IsPlate = plate, IsRing = ring, Position = position, Index = index,
            FrontGap = gap,
        };
        // The part is added to m.Parts, and the same instance is returned so the caller can adjust
        // it.
        m.Parts.Add(part);
        return part;
    }


    /// <summary>
    /// The corners run (x0,y0), (x1,y0), (x1,y1), (x0,y1), which is counterclockwise when x1 &gt;
    /// x0 and y1 &gt; y0.
    /// </summary>
    private static CadVector2[] Rect(double x0, double x1, double y0, double y1) =>
        [new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)];

    private static ToothbrushRackPart AddRing(ToothbrushRackModel m,
        string role, string tag, string name, double hw, double hd, double r,
        double t, double z0, double z1, double gap = 0)
    {
        var pieces = new List<ToothbrushRackSolid>();
        // With a positive gap, each front ('f') quad is clipped twice, mirrored in x with offset
        // -gap, and the other quads are kept whole.
        foreach (var q in ToothbrushRackPolygons.RingQuads(hw, hd, r, t))
            if (gap > 0 && q.Side == 'f')
                foreach (var h in new[]
                {
                    ToothbrushRackPolygons.ClipHalf(q.Quad, 1, 0, -gap),
                    ToothbrushRackPolygons.ClipHalf(q.Quad, -1, 0, -gap),
                })
                {
                    // Clipped halves with fewer than 3 vertices or near-zero area are dropped, and
                    // the rest are set counterclockwise.
                    if (h.Length >= 3 && Math.Abs(ToothbrushRackPolygons.Area(h)) > Eps)
                        pieces.Add(ToothbrushRackSolid.Vertical(
                            ToothbrushRackPolygons.CounterClockwise(h), z0, z1));
                }
            else pieces.Add(ToothbrushRackSolid.Vertical(q.Quad, z0, z1));
        var outer = ToothbrushRackPolygons.RoundedRectangle(hw, hd, r);
        // The inner outline is inset by t, with the radius floored at 0. For example, hw 50, hd
        // 30, r 8 and t 3 give 47, 27 and radius 5.
        var inner = ToothbrushRackPolygons.RoundedRectangle(hw - t, hd - t,
            Math.Max(0, r - t));
        return AddPart(m, role, tag, name, outer, [inner], z0, z1, pieces,
            ring: true, gap: gap);
    }
}
