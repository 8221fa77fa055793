/*
 * Proposes and checks parameter repairs for a lightweight hook model's reported issues and
 * warnings. Fixes and NoteFixes select an issue or note by index, read its fix-generator key and
 * pass it to Verify. Verify asks Candidates for edits of one or two fields, computed from the
 * current values and the model's measurements. It applies each edit, re-evaluates the whole
 * parameter set, keeps only edits that clear the targeted problem without adding issues, and
 * returns at most three. SectionCircle gives the enclosing-circle diameter of a rounded
 * rectangular section, the relation the ring-section candidate inverts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TorviNia.Core.Templates;

// Generates small, validator-verified parameter repairs for the lightweight
// hook design. The current parameter values are the base document.

/// <summary>
/// Minimal parameter fix suggestions derived from the current evaluation.
/// Exactly the changed fields form the candidate, and the complete result is
/// re-evaluated before a suggestion is returned.
/// </summary>
public static partial class LightHookParameterResolver
{
    // Repair candidates per fix generator and violated field; their order
    // decides ties among verified fixes.
    private static List<(string Code, string[] Fields, Dictionary<string, TemplateParameterValue> Candidate)> Candidates(
        IReadOnlyDictionary<string, TemplateParameterValue> p, LightHookModel g, string? fixGen, string field)
    {
        var c = new List<(string Code, string[] Fields, Dictionary<string, TemplateParameterValue> Candidate)>();
        var style = P(p, "style");
        var edge = P(p, "s.by") == "edge";
        // The scope carries the values, the output list and the edge-spacing flag by ref, so the
        // local helpers below all append to the same list c.
        var cs = new CandidateScope { p = p, c = c, edge = edge };
        double Num(string k) => Param(k, ref cs);
        void Fix(string code, Dictionary<string, TemplateParameterValue> set, params string[] args) => AddCandidate(code, set, args, ref cs);
        void HolePair(double sp, string pitchCode, string edgeCode, params string[] extra) => AddSpacing(sp, pitchCode, edgeCode, extra, ref cs);
        // A generator key not matched below adds nothing, so the returned list is empty and Verify
        // yields no fixes.
        switch (fixGen)
        {
            case "hookThin":
                Fix("Fix.C-LHK-HOOK-THIN", Set(("h.t", 2.0)), R(2.0));
                break;
            case "wallThin":
                // The violated field picks the code variant: c.tb, c.tf and c.ta each get their
                // own, and any other field uses the base code. The same field is then set to 1.6.
                Fix(field == "c.tb" ? "Fix.C-LHK-WALL-THIN.2" : field == "c.tf" ? "Fix.C-LHK-WALL-THIN.3" : field == "c.ta" ? "Fix.C-LHK-WALL-THIN.4" : "Fix.C-LHK-WALL-THIN",
                    Set((field, 1.6)), R(1.6));
                break;
            case "edgeR":
                // Only h.re and p.rc have a remedy here; any other field leaves the list empty.
                // Each radius is derived from half the smaller of its two section sides.
                if (field == "h.re") { var reb = Dn(Math.Min(Num("h.b"), Num("h.t")) / 2.0, 100); Fix("Fix.C-LHK-EDGE-R", Set(("h.re", reb)), R(reb)); }
                else if (field == "p.rc") { var rcb = Dn(Math.Min(Num("p.w"), Num("p.h")) / 2.0, 100); Fix("Fix.C-LHK-EDGE-R.2", Set(("p.rc", rcb)), R(rcb)); }
                break;
            case "tipR":
                // 钩尖半径 ≤ 钩中面厚度的一半
                var rt = Dn(Num("h.t") / 2.0, 100);
                Fix("Fix.C-LHK-TIP-R", Set(("h.rt", rt)), R(rt));
                break;
            case "cradleNone":
                // Both remedies target the gap between h.o and h.rr + h.rb: shrink h.rb (kept at
                // or above 0) or grow h.o. For example, h.o=8, h.rr=3, h.rb=6 gives 4 before Dn
                // and 11 before Up.
                var zb = Math.Max(0, Dn(Num("h.o") - Num("h.rr") - 1, 10));
                var oe = Up(Num("h.rr") + Num("h.rb") + 2, 10);
                Fix("Fix.C-LHK-CRADLE-NONE", Set(("h.rb", zb)), R(zb));
                Fix("Fix.C-LHK-CRADLE-NONE.2", Set(("h.o", oe)), R(oe));
                break;
            case "tipLow":
                // The tip must sit 3 above h.rb plus the smaller of h.rt and half of h.t. For
                // example, h.rb=10, h.rt=1.5, h.t=4 gives 10+1.5+3=14.5 before Up.
                var u = Up(Num("h.rb") + Math.Min(Num("h.rt"), Num("h.t") / 2) + 3, 1);
                Fix("Fix.C-LHK-TIP-LOW", Set(("h.u", u)), R(u));
                break;
            case "hookWide":
                // Style S03 compares the hook width with c.w; every other style compares it with
                // p.w. In both, widening the host comes before narrowing the hook, which favours
                // widening in tie order.
                if (style == "S03")
                {
                    var w1 = Up(Num("h.b"), 1);
                    var h1 = Dn(Num("c.w"), 1);
                    Fix("Fix.C-LHK-HOOK-WIDE.3", Set(("c.w", w1)), R(w1));
                    Fix("Fix.C-LHK-HOOK-WIDE.2", Set(("h.b", h1)), R(h1));
                    break;
                }
                var la = Up(Num("h.b"), 1);
                var lb = Dn(Num("p.w"), 1);
                Fix("Fix.C-LHK-HOOK-WIDE", Set(("p.w", la)), R(la));
                Fix("Fix.C-LHK-HOOK-WIDE.2", Set(("h.b", lb)), R(lb));
                break;
            case "rootOff":
                var ro = Up(Num("h.t") + Num("h.rk") + 0.5, 10);
                Fix("Fix.C-LHK-ROOT-OFF", Set(("h.z", ro)), R(ro));
                if (Num("h.rk") > 0)
                {
                    // This inverts the first remedy, h.z = h.t + h.rk + 0.5, to solve for h.rk. It
                    // is clamped at 0 and only offered when a root radius exists.
                    var rz = Math.Max(0, Dn(Num("h.z") - Num("h.t") - 0.5, 10));
                    Fix("Fix.C-LHK-ROOT-OFF.2", Set(("h.rk", rz)), R(rz));
                }
                break;
            case "holeWeb":
                HolePair(Up(Num("s.d") + 2.0 + 0.2, 10), "Fix.C-LHK-HOLE-WEB", "Fix.C-LHK-HOLE-WEB.2", R(2));
                break;
            case "holeEdge":
                // Half-width left for each hole after its radius, a 2.0 rim and 0.3 slack. For
                // example, p.w=30, s.d=5 gives 15-2.5-2.3=10.2, so the spacing candidate starts
                // from 20.4; no spacing candidate when this is not positive.
                var rng = Num("p.w") / 2 - Num("s.d") / 2 - 2.0 - 0.3;
                if (rng > 0) HolePair(Dn(2 * rng, 10), "Fix.C-LHK-HOLE-EDGE", "Fix.C-LHK-HOLE-EDGE.2", R(2));
                // Vertical room below the plate top after the hole radius, the rim, 0.3 of the
                // corner radius and 0.3 slack. The s.z candidate is added even when this room is
                // negative.
                var upRoom = Num("p.h") - Num("s.d") / 2 - 2.0 - Num("p.rc") * 0.3 - 0.3;
                var tz = Dn(upRoom, 10);
                Fix("Fix.C-LHK-HOLE-EDGE.3", Set(("s.z", tz)), R(tz));
                break;
            case "holeRoot" or "toolBlocked":
                // The clearance radius is half the tool diameter (0 when the model has none) for
                // toolBlocked, or the hole radius plus 0.8 for holeRoot.
                var tr = fixGen == "toolBlocked" ? (g.ToolDiameter ?? 0) / 2 : Num("s.d") / 2 + 0.8;
                // The hook root height comes from the model's ZC when it is finite, otherwise from
                // the h.z parameter.
                var hsz = Up((double.IsFinite(g.ZC) ? g.ZC : Num("h.z")) + Num("h.u") + tr + 0.5, 10);
                Fix(fixGen == "toolBlocked" ? "Fix.C-LHK-TOOL-BLOCKED" : "Fix.C-LHK-HOLE-ROOT", Set(("s.z", hsz)), R(hsz));
                // The spacing must clear the hook width plus a clearance radius on both sides and
                // 1 extra.
                HolePair(Up(Num("h.b") + 2 * tr + 1, 10), "Fix.C-LHK-HOLE-ROOT.2", "Fix.C-LHK-HOLE-ROOT.3");
                break;
            case "headsOverlap":
                if (g.HeadDiameter is not { } hd) break;
                HolePair(Up(hd + 1, 10), "Fix.C-LHK-HEADS-OVERLAP", "Fix.C-LHK-HEADS-OVERLAP.2");
                break;
            case "tapeOut":
                // Recentring is offered only when an offset exists, so no candidate would leave
                // the values unchanged.
                if (Num("tp.x") != 0 || Num("tp.z") != 0)
                    Fix("Fix.C-LHK-TAPE-OUT", Set(("tp.x", 0.0), ("tp.z", 0.0)));
                var rc = Math.Max(0, Dn(Num("p.rc") / 2, 10));
                Fix("Fix.C-LHK-TAPE-OUT.2", Set(("p.rc", rc)), R(rc));
                // The plate must hold the tape plus 0.6 of the corner radius per side and 2 more.
                // For example, tp.w=40, p.rc=5 gives 40+6+2=48 before Up. The Math.Max calls on
                // the next lines never shrink the plate.
                var nw = Up(Num("tp.w") + 2 * Num("p.rc") * 0.6 + 2, 1);
                var nh = Up(Num("tp.h") + 2 * Num("p.rc") * 0.6 + 2, 1);
                Fix("Fix.C-LHK-TAPE-OUT.3", Set(("p.w", Math.Max(Num("p.w"), nw)), ("p.h", Math.Max(Num("p.h"), nh))), R(nw), R(nh));
                break;
            case "slotTight":
                // When c.by is "net", the gap c.G is derived from c.T plus 0.6; otherwise c.d is
                // set to 0.6 directly.
                if (P(p, "c.by") == "net")
                {
                    var g0 = Up(Num("c.T") + 0.6, 10);
                    Fix("Fix.C-LHK-SLOT-TIGHT", Set(("c.G", g0)), R(g0));
                }
                else Fix("Fix.C-LHK-SLOT-TIGHT.2", Set(("c.d", 0.6)), R(0.6));
                break;
            case "seatNone":
                // The far and near cases adjust different fields, with floors of 2.0 for c.ra and
                // 5.0 for c.hz.
                if (g.SeatWhy == "far" && g.FarLedgeDepth is {} md) { var ra = Math.Max(2.0, Dn(md - 1.0, 1)); Fix("Fix.C-LHK-SEAT-NONE", Set(("c.ra", ra)), R(ra)); }
                if (g.SeatWhy == "near" && g.NearLedgeDepth is {} nm) { var hz = Math.Max(5.0, Dn(nm - Num("h.t") - Num("h.rk") - 2, 1)); Fix("Fix.C-LHK-SEAT-NONE.2", Set(("c.hz", hz)), R(hz)); }
                break;
            case "seatLine":
                var ri = Dn(Num("c.rt"), 100);
                Fix("Fix.N-LHK-SEAT-LINE", Set(("c.ri", ri)), R(ri));
                break;
            case "spaceTop":
                if (g.UpAvailable is { } ua) { var ra = Math.Max(2.0, Dn(ua - Num("c.tb") - 5 - 0.5, 1)); Fix("Fix.C-LHK-SPACE-TOP", Set(("c.ra", ra)), R(ra)); }
                break;
            case "passTight":
                if (g.Item is not { } it) break;
                // The shortfall is the item's need minus the pass width, falling back to h.o when
                // no pass was measured, and clamped at 0. h.o then grows by that shortfall plus
                // 0.6.
                var need = Math.Max(0, it.Need - (g.Pass?.Width ?? Num("h.o")));
                var ho = Up(Num("h.o") + need + 0.6, 10);
                Fix("Fix.C-LHK-PASS-TIGHT", Set(("h.o", ho)), R(ho), ItemName(it.Kind));
                break;
            case "ringSection":
                if (g.Ring is not { } ring) break;
                var Dm = ring.Di - 0.3;
                var reS = Num("h.re");
                var tS = Num("h.t");
                {
                    // Inverts SectionCircle for b, using the ring's inner diameter less 0.3 as the
                    // target circle. For example, Dm=12, re=1, t=4 gives sqrt(25-1)=4.899 and
                    // b=2*(4.899+1)=11.798, and SectionCircle(11.798,4,1) returns 12. No candidate
                    // is offered below 4.
                    var dD = 2 * (Math.Sqrt(Math.Max(0, (Dm / 2 - reS) * (Dm / 2 - reS) - (tS / 2 - reS) * (tS / 2 - reS))) + reS);
                    if (dD >= 4) Fix("Fix.C-LHK-RING-SECTION", Set(("h.b", Dn(dD, 10))), R(Dn(dD, 10)));
                }
                break;
            case "ringPlate":
                if (g.Ring is not { Plate: var  pl } || !double.IsFinite(pl)) break;
                var po = Up(Num("h.o") - pl + 0.6, 10);
                Fix("Fix.C-LHK-RING-PLATE", Set(("h.o", po)), R(po), g.FaceName);
                break;
            case "ringSeat":
                // Steps run from smallest to largest, so generation order, which breaks ties in
                // Verify, favours the smallest change that verifies.
                foreach (var q in new[] { 2.0, 4.0, 6.0, 8.0, 12.0 })
                {
                    var rr = Up(Num("h.o") + q, 10); Fix("Fix.C-LHK-RING-SEAT", Set(("h.o", rr)), R(rr));
                }
                if (Num("h.rk") > 0) Fix("Fix.C-LHK-RING-SEAT.2", Set(("h.rk", 0.0)));
                break;
            case "ringPath":
                foreach (var q in new[] { 1.0, 2.0, 3.0, 4.0, 6.0 })
                {
                    var rr = Up(Num("h.rb") + q, 10); Fix("Fix.C-LHK-PATH-HIT", Set(("h.rb", rr)), R(rr));
                }
                foreach (var q in new[] { 2.0, 4.0, 6.0, 8.0 })
                {
                    var rr = Up(Num("h.o") + q, 10); Fix("Fix.C-LHK-PATH-HIT.2", Set(("h.o", rr)), R(rr));
                }
                // Paired steps change both fields at once, after the single-field ladders, so they
                // rank behind any single-field fix that passes.
                foreach (var (a, b) in new[] { (2.0, 2.0), (3.0, 4.0), (4.0, 6.0) })
                {
                    var rb = Up(Num("h.rb") + a, 10);
                    var ob = Up(Num("h.o") + b, 10);
                    Fix("Fix.C-LHK-PATH-HIT.3", Set(("h.rb", rb), ("h.o", ob)), R(rb), R(ob));
                }
                break;
            case "tapeShape":
                // Switches the tape off entirely through a boolean value rather than a numeric
                // change.
                Fix("Fix.C-LHK-TAPE-SHAPE", new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["tp.use"] = new TemplateBooleanValue(false) });
                break;
            case "noRetain":
                if (g.Rest is { } rest)
                {
                    // The upper arm must reach 2 plus 0.5 above the top of the rest.
                    var rh = Up(rest.Top + 2 + 0.5, 1);
                    Fix("Fix.C-LHK-NO-RETAIN", Set(("h.u", rh)), R(rh));
                }
                break;
        }
        return c;
    }

    // --- public API ----------------------------------------------------------

    /// <summary>Verified fixes for one blocking issue of the latest model.</summary>
    public static IReadOnlyList<LightHookFix> Fixes(IReadOnlyDictionary<string, TemplateParameterValue> values, LightHookModel model, int issueIndex, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        // Issues and Contexts are parallel lists, so the index must fit both; an index outside
        // them gives no fixes rather than an exception.
        if (issueIndex < 0 || issueIndex >= model.Issues.Count || issueIndex >= model.Contexts.Count) return System.Array.Empty<LightHookFix>();
        var issue = model.Issues[issueIndex];
        var ctx = model.Contexts[issueIndex];
        if (ctx.FixGen is not { } gen) return System.Array.Empty<LightHookFix>();
        return Verify(values, model, issue.Code, issue.ParameterId, gen, ctx.PathKey, false, token);
    }

    /// <summary>Verified fixes for the warning at
    /// <paramref name="noteIndex"/> (indexes <c>model.Notes</c>). A candidate
    /// must clear that warning's code without introducing a new issue; other
    /// warnings may remain.</summary>
    public static IReadOnlyList<LightHookFix> NoteFixes(IReadOnlyDictionary<string, TemplateParameterValue> values, LightHookModel model, int noteIndex, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        if (noteIndex < 0 || noteIndex >= model.Notes.Count || model.Notes[noteIndex].FixGen is not { } gen)
            return System.Array.Empty<LightHookFix>();
        var note = model.Notes[noteIndex];
        return Verify(values, model, note.Code, note.Field, gen, null, true, token);
    }

    private static List<LightHookFix> Verify(IReadOnlyDictionary<string, TemplateParameterValue> values, LightHookModel model,
        string code, string field, string gen, string? pathKey, bool warning, CancellationToken token)
    {
        // The existing (code, parameter) pairs and warning codes form the baseline; after
        // evaluation only problems outside it count as new.
        var before = model.Issues.Select(i => (i.Code, i.ParameterId)).ToHashSet();
        var warnBefore = model.Notes.Where(n => n.Level == "warn").Select(n => n.Code).ToHashSet(StringComparer.Ordinal);
        var results = new List<(LightHookFix F, int Order)>();
        var identities = new HashSet<string>(StringComparer.Ordinal);
        var order = 0;
        foreach (var (desc, fields, candidate) in Candidates(values, model, gen, field))
        {
            token.ThrowIfCancellationRequested();
            // The identity is the candidate's key=value pairs sorted ordinally. When two
            // generators produce the same edit, only the first is evaluated and kept, in
            // generation order.
            var identity = string.Join(';', candidate.OrderBy(c => c.Key, StringComparer.Ordinal).Select(c => c.Key + "=" + c.Value));
            if (!identities.Add(identity)) continue;
            // Candidates hold only the changed fields. They are overlaid on the full values and
            // derived values are re-synced before evaluation.
            var next = SyncDerived(Apply(values, candidate));
            var evaluated = EvaluateCached(next, token);
            var targetClean = warning
                ? !evaluated.Notes.Any(n => n.Level == "warn" && n.Code == code)
                : !evaluated.Issues.Select((x, k) => (x, k)).Any(x => x.x.Code == code && x.x.ParameterId == field && (pathKey is null || (x.k < evaluated.Contexts.Count && evaluated.Contexts[x.k].PathKey == pathKey)));
            var issues = evaluated.Issues.Where(i => !before.Contains((i.Code, i.ParameterId))).ToList();
            var notes = evaluated.Notes.Where(n => n.Level == "warn" && !warnBefore.Contains(n.Code)).Select(n => n.Code).Distinct().ToList();
            // A fix is accepted only if it clears the target and adds no new issue. New warnings
            // are allowed and recorded with the fix.
            if (targetClean && issues.Count == 0) results.Add((new LightHookFix(code, field, desc, fields, Phrase(desc, fields.ToArray()), candidate, evaluated.Issues.Count, notes), order++));
        }
        // Fixes with a RemainingCount of zero come first, then generation order, and at most three
        // are returned.
        return results.OrderBy(x => x.F.RemainingCount > 0 ? 1 : 0).ThenBy(x => x.Order).Take(3).Select(x => x.F).ToList();
    }

    /// <summary>Diameter of the circle enclosing a <paramref name="b"/> ×
    /// <paramref name="t"/> section with corner radius <paramref name="re"/>
    /// (clamped to half the smaller side).
    /// </summary>
    public static double SectionCircle(double b, double t, double re)
    {
        // The corner radius is clamped to [0, half the smaller side]. For example, b=10, t=4, re=5
        // becomes re=2, giving dx=3, dz=0 and a diameter of 10.
        re = Math.Max(0, Math.Min(re, Math.Min(b / 2, t / 2)));
        var dx = b / 2 - re;
        var dz = t / 2 - re;
        // The farthest point lies on a corner arc: the distance from the centre to the arc centre
        // plus the radius. For example, b=10, t=4, re=1 gives 2*(sqrt(16+1)+1)≈10.246.
        return 2 * (Math.Sqrt(dx * dx + dz * dz) + re);
    }
}
