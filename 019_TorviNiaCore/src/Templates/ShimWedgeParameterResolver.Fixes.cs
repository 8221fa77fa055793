/*
 * Turns one reported shim or wedge issue into concrete parameter changes. Each candidate change is
 * applied to a copy of the values and re-evaluated, and it is kept only if the flagged issue
 * disappears and no new issue code appears. Fixes checks the issue index and looks up its fix
 * generator, Verify filters and ranks what Candidates proposes, and Candidates inverts the
 * geometry for that generator. Separately, IdentityDecide compares a saved 64-hex fingerprint
 * against rebuilt ones, VersionPlan advances the two counters, and MigrationToken hashes the
 * Canonical parameter string with SHA-256.
 */
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// Issue → code fix. Inverts the evaluator's boundary formulas to a constructive one-parameter change, and each
/// candidate is re-evaluated (<see cref="Fixes" />). The source-of-truth is the same evaluator, so a fix omitted by an
/// invert bug simply never appears — never a wrong value.
/// </summary>
public static partial class ShimWedgeParameterResolver
{
    /// <summary>Candidate (field, relation phrase, other-changes) list per issue code.</summary>
    private static List<(string Field, string[] Phrase, Dictionary<string, TemplateParameterValue> Changes)> Candidates(
        IReadOnlyDictionary<string, TemplateParameterValue> values, ShimWedgeModel m, string gen, string code)
    {
        // Reads a numeric field through N, so every formula below works from the raw parameter
        // values rather than from the model.
        double Rw(string k) => N(values, k);
        var list = new List<(string Field, string[] Phrase, Dictionary<string, TemplateParameterValue> Changes)>();
        bool wedge = m.Wedge;
        // h is true only when sizing is direct ("dir"); several fixes edit the direct height
        // fields and are offered only in that mode.
        bool h = E(values, "k.by") == "dir";
        var ft = m.Foot;
        // Each candidate's changes become an ordinal dictionary; passing the same key twice in one
        // call would make ToDictionary throw.
        void Add(string key, string[] args, params (string Key, TemplateParameterValue Value)[] changes) =>
            list.Add((key, args, changes.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)));
        // The current direct-field values, quoted by the fixes that switch back to direct sizes.
        string Direct() => wedge ? Phrase("direct.wedge", R(Rw("k.h0"), 4), R(Rw("k.h1"), 4)) : Phrase("direct.flat", R(Rw("k.h"), 4));
        // Foot bottom height at x, and the thick-end height whose top line from (0, h0) meets it there.
        double AtPfl(double x) => ShimWedgeContacts.FootZ(ft, x);
        // Extends the line from (0, H0) through the foot height at x out to x = L; e.g. H0=2, foot
        // height 3 at x=25, L=50 gives 2 + 1·50/25 = 4. Callers must keep x away from zero.
        double TaperThick(double x) => m.H0 + ((AtPfl(x) - m.H0) * m.L / x);
        switch (gen)
        {
            // Target thickness ↔ end thickness
            case "tgtNeed":
                // Enabling f.use is proposed only while it is still off; switching to direct
                // sizing is always proposed.
                if (!B(values, "f.use"))
                {
                    Add("Fix.C-SHW-TGT-NEED", [], ("f.use", new TemplateBooleanValue(true)));
                }

                // The phrase quotes the current direct sizes, so the user sees which values take
                // over once k.by becomes "dir".
                Add("Fix.C-SHW-TGT-NEED.2", [Direct()], ("k.by", new TemplateEnumValue("dir")));
                break;
            case "tgtX0":
                Add("Fix.C-SHW-TGT-X0", [Direct()], ("k.by", new TemplateEnumValue("dir")));
                break;

            // Rule
            case "edgeOver":
                {
                    // The edge value must leave 0.4 under the thinner end; e.g. ends 1.2 and 2.0
                    // give 0.8 before Dn rounds it. Zeroing e.c stays as the fallback when nothing
                    // positive remains.
                    double need = Dn(Math.Min(m.H0, m.H1) - 0.4, 10);
                    if (need > 0)
                    {
                        Add("Fix.C-SHW-EDGE-OVER", [R(need, 1)], ("e.c", Num(need)));
                    }

                    Add("Fix.C-SHW-EDGE-OVER.2", [], ("e.c", Num(0.0)));
                }
                break;
            case "groovePitch":
                {
                    // Two inverse fixes: widen the pitch to the groove width plus 0.8, or narrow
                    // the width to pitch minus 0.8. The narrower width is offered only when it is
                    // at least 0.6.
                    double p = Up(Rw("g.w") + 0.8, 10);
                    Add("Fix.C-SHW-GROOVE-PITCH", [R(p, 1)], ("g.p", Num(p)));
                    double q = Dn(Rw("g.p") - 0.8, 10);
                    if (q >= 0.6)
                    {
                        Add("Fix.C-SHW-GROOVE-PITCH.2", [R(q, 1)], ("g.w", Num(q)));
                    }
                }

                break;
            case "grooveNoFit":
                {
                    // Largest whole end margin that still fits: floor((L − w)/2 − 1); e.g. L=40,
                    // w=3 gives floor(16.5) = 16. It is offered only when it is not below the
                    // rounded-up edge value.
                    double sc = Math.Floor((Rw("k.L") - Rw("g.w")) / 2 - 1);
                    if (sc >= Math.Ceiling(Rw("e.c")))
                    {
                        Add("Fix.C-SHW-GROOVE-NOFIT", [R(sc, 0)], ("g.e", Num(sc)));
                    }

                    // Inverse of the margin fix: grow the length to hold two margins, the groove
                    // width and 2 of slack.
                    double L = Up((2 * Rw("g.e")) + Rw("g.w") + 2, 1);
                    Add("Fix.C-SHW-GROOVE-NOFIT.2", [R(L, 0)], ("k.L", Num(L)));
                }
                break;
            case "grooveLen":
                {
                    // Side margin leaving 4 of groove length; e.g. W=25 gives floor(10.5) = 10,
                    // and the phrase quotes the remaining length 25 − 20 = 5.
                    double bm = Math.Floor((Rw("k.W") - 4) / 2);
                    if (bm >= 0)
                    {
                        Add("Fix.C-SHW-GROOVE-LEN", [R(bm, 0), R(Rw("k.W") - (2 * bm), 1)], ("g.b", Num(bm)));
                    }
                }

                break;
            case "grooveEdge":
                {
                    // The margin must clear the edge value by 0.5 and also rise at least one whole
                    // unit above the current margin; e.g. e.c=1.2 and g.e=3 give max(2, 4) = 4.
                    double p2Min = Math.Ceiling(Rw("e.c") + 0.5);
                    double gp = Math.Max(p2Min, Math.Ceiling(Rw("g.e")) + 1);
                    Add("Fix.C-SHW-GROOVE-EDGE", [R(gp, 0)], ("g.e", Num(gp)));
                    // The 5e-4 tolerance treats a side margin equal to e.c, up to float noise, as
                    // touching the edge.
                    if (Rw("g.b") <= Rw("e.c") + 5e-4)
                    {
                        Add("Fix.C-SHW-GROOVE-EDGE.2", [R(p2Min, 0)], ("g.b", Num(p2Min)));
                    }

                    // Reuses the edge-over zero fix; Verify's key dedup drops it if another
                    // candidate already proposes the same change.
                    Add("Fix.C-SHW-EDGE-OVER.2", [], ("e.c", Num(0.0)));
                }

                break;
            case "grooveDeep":
                {
                    // The reference thickness defaults to the thick or flat direct height and is
                    // replaced by the laid-out slots when a layout exists.
                    double thRef = wedge ? Rw("k.h0") : Rw("k.h");
                    if (m.GrooveInput is { } gi && double.IsFinite(m.H0))
                    {
                        // Mirror the reference layout: deepest viable slot edge − deep − margin.
                        var lay = ShimWedgeBodyBuilder.Layout(m.L, m.W, gi.Item1, gi.Item2, gi.Item4, gi.Item5);
                        if (lay.Count > 0)
                        {
                            // The thinnest body height at any slot's X1 limits how deep every
                            // groove can go.
                            thRef = lay.Slots.Min(s => m.HeightAt(s.X1));
                        }
                    }

                    // Depth leaves 0.6 of material under the groove, and it is offered only if it
                    // is still within the g.g field range.
                    double gd = Dn(thRef - 0.6, 1e2);
                    if (gd >= ShimWedgeTemplateDefinition.FieldRange("g.g").Min)
                    {
                        Add("Fix.C-SHW-GROOVE-DEEP", [R(gd, 2)], ("g.g", Num(gd)));
                    }

                    // Turning grooves off is always offered as the fallback for a too-deep groove.
                    Add("Fix.C-SHW-GROOVE-DEEP.2", [], ("g.on", new TemplateBooleanValue(false)));
                }

                break;
            case "interf":
            case "air":
                {
                    if (ft.Ready && m.Body is { } bd)
                    {
                        var poly = ShimWedgeContacts.FootPolygon(ft, 96);
                        // xs..xe is where the foot polygon's x extent overlaps the body's Cx0..Cx1
                        // span; an empty overlap skips the height fixes.
                        double xs = Math.Max(poly.Min(q => q.X), bd.Cx0), xe = Math.Min(poly.Max(q => q.X), bd.Cx1);
                        // An air gap caused only by the grooves is answered only by disabling
                        // grooves, and only for style S03.
                        if (code == "C-SHW-AIR" && m.Contact is { OnlyGroove: true })
                        {
                            if (m.Style == "S03")
                            {
                                Add("Fix.C-SHW-INTERF.5", [], ("g.on", new TemplateBooleanValue(false)));
                            }
                        }
                        else if (xe > xs + 1e-9)
                        {
                            if (!wedge)
                            {
                                // For a flat body, dropping the height to the lower foot height at
                                // either overlap end clears contact. It applies only in direct
                                // mode and above the k.h minimum.
                                double hNew = Math.Min(AtPfl(xs), AtPfl(xe));
                                if (h && hNew >= ShimWedgeTemplateDefinition.FieldRange("k.h").Min)
                                {
                                    Add("Fix.C-SHW-INTERF", [R(hNew, 3)], ("k.h", Num(Math.Round(hNew, 6))));
                                }
                            }
                            else
                            {
                                // Ends at or below Eps are skipped because TaperThick divides by
                                // x; the smallest thick-end height that still clears the foot is
                                // chosen.
                                double[] cands = new[] { xs, xe }.Where(x => x > Eps).Select(TaperThick).ToArray();
                                if (cands.Length > 0)
                                {
                                    double drop = cands.Min();
                                    // The new thick end is accepted only if it is not below H0,
                                    // within 1e-9.
                                    if (drop >= m.H0 - 1e-9)
                                    {
                                        if (h)
                                        {
                                            Add("Fix.C-SHW-INTERF.2", [R(drop, 3)], ("k.h1", Num(Math.Round(drop, 6))));
                                        }
                                        else
                                        {
                                            // Outside direct mode the same thick-end change also
                                            // has to switch k.by to "dir", or k.h1 would not take
                                            // effect.
                                            Add("Fix.C-SHW-INTERF.3", [R(drop, 3)], ("k.by", new TemplateEnumValue("dir")), ("k.h1", Num(Math.Round(drop, 6))));
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Switching back to target sizing is offered in direct mode, except for a
                    // wedge whose ft.X is not positive.
                    if (h && !(wedge && ft.X is not > 0))
                    {
                        Add("Fix.C-SHW-INTERF.4", [Phrase(wedge ? "formula.wedge.short" : "formula.flat.short")], ("k.by", new TemplateEnumValue("tgt")));
                    }

                    // Interference and air issues also collect the footprint-overhang fixes.
                    Footprint();
                }

                break;
            case "footOff":
                Footprint();
                break;
            case "areaShort":
                {
                    if (m.Style == "S03" && B(values, "g.on"))
                    {
                        Add("Fix.C-SHW-AREA-SHORT", [], ("g.on", new TemplateBooleanValue(false)));
                    }

                    // The length and width fixes below need an over-area contact and a ready foot.
                    if (m.Contact is not { Over: true } || !ft.Ready)
                    {
                        break;
                    }

                    var cc = ShimWedgeContacts.FootPolygon(ft, 96);
                    double maxX = cc.Max(q => q.X);
                    double maxY = cc.Max(q => Math.Abs(q.Y));
                    // If the foot reaches past the body length, the length grows to the foot's far
                    // x plus 1, passed through Up.
                    if (maxX > Rw("k.L"))
                    {
                        Add("Fix.C-SHW-AREA-SHORT.2", [R(Up(maxX + 1, 1), 0)], ("k.L", Num(Up(maxX + 1, 1))));
                    }

                    // The width must hold the foot's full span of twice its largest |Y|, plus 2.
                    if (2 * maxY > Rw("k.W"))
                    {
                        Add("Fix.C-SHW-AREA-SHORT.3", [R(Up((2 * maxY) + 2, 1), 0)], ("k.W", Num(Up((2 * maxY) + 2, 1))));
                    }
                }

                break;
            case "pathFoot":
                {
                    // Raises ins.u past the deepest foot penetration on the path by 0.2.
                    if (m.Path?.Hits.FirstOrDefault(hp => hp.Key == "foot") is { } fh && fh.MaxPenetration > 0)
                    {
                        Add("Fix.C-SHW-PATH-HIT", [R(Up(fh.MaxPenetration + 0.2, 10), 1)], ("ins.u", Num(Up(fh.MaxPenetration + 0.2, 10))));
                    }

                    break;
                }
            // A reversed wedge has no constructive candidate, so Verify receives an empty list.
            case "wedgeReverse":
                break;
        }

        // Footprint is a local function declared after the return; it can read list, ft, m, wedge
        // and h.
        return list;

        // Footprint corners outside the body (C-SHW-FOOT).
        void Footprint()
        {
            // Without a ready foot, a body and a finite Miter, no footprint fix is produced.
            if (!ft.Ready || m.Body is not { } b || !double.IsFinite(m.Miter))
            {
                return;
            }

            // wMax is the widest body the miter permits, capped at the k.W field maximum.
            double wMax = m.Miter >= ShimWedgeTemplateDefinition.FieldRange("k.W").Max ? ShimWedgeTemplateDefinition.FieldRange("k.W").Max : Dn(m.Miter, 1e3);
            // range is the k.h field minimum, used as the lower bound for proposed heights and
            // widths.
            double range = ShimWedgeTemplateDefinition.FieldRange("k.h").Min, fallback = double.IsFinite(m.Y0) ? Up(m.Y0, 1e3) : range;
            foreach (var c in ShimWedgeContacts.FootPolygon(ft))
            {
                // over is how far a corner lies past the body's Cx1. width is the corner's |Y|
                // shifted by half the gap between W and wMax.
                double over = c.X - b.Cx1, width = Math.Abs(c.Y) - (wMax == m.W ? 0 : ((m.W - wMax) / 2));
                // When the miter permits no more than the current width, only length plus height
                // fixes are tried.
                if (wMax <= m.W)
                {
                    if (!wedge && over > 0 && h && over + m.H >= range)
                    {
                        Add("Fix.C-SHW-FOOT", [R(over, 1), R(over + m.H, 3)], ("k.L", Num(Up(2 * m.L - b.Cx1 + c.X, ESm))), ("k.h", Num(Math.Round(over + m.H, 6))));
                    }
                    else if (wedge && over > 0 && h && Up(m.TModel + over, 1) >= ShimWedgeTemplateDefinition.FieldRange("k.h0").Min)
                    {
                        Add("Fix.C-SHW-FOOT.4", [R(over, 1), R(Up(m.TModel + over, 1), 3)], ("k.L", Num(Up(2 * m.L - b.Cx1 + c.X, ESm))), ("k.h0", Num(Up(m.TModel + over, 1))));
                    }
                }
                else if (over > 0 && width > wMax / 2 && 2 * width >= range)
                {
                    Add("Fix.C-SHW-FOOT.2", [R(over, 1), R(width, 1)], ("k.L", Num(Up(2 * m.L - b.Cx1 + c.X, ESm))), ("k.on", new TemplateBooleanValue(true)), ("k.W", Num(Up(2 * width, ESm))));
                    Add("Fix.C-SHW-FOOT.5", [R(over, 1), R(width, 1)], ("k.L", Num(Up(2 * m.L - b.Cx1 + c.X, ESm))), ("k.W", Num(Up(2 * width, ESm))));
                    if (m.Style == "S03")
                    {
                        // Style S03 sets k.X from the corner width plus two MinKray instead of
                        // raising a height.
                        Add("Fix.C-SHW-FOOT.3", [R(over, 1), R(width, 1)], ("k.X", Num((2 * width) + (2 * MinKray))));
                    }
                    else if (!wedge && over + m.H >= range)
                    {
                        Add("Fix.C-SHW-FOOT.6", [R(over, 1), R(2 * width, 1), R(over + m.H, 3)], ("k.L", Num(Up(2 * m.L - b.Cx1 + c.X, ESm))), ("k.on", new TemplateBooleanValue(true)), ("k.W", Num(Up(2 * width, ESm))), ("k.h", Num(Math.Round(over + m.H, 6))));
                        if (2 * width > m.W)
                        {
                            Add("Fix.C-SHW-FOOT.7", [R(over, 1), R(width, 1), R(over + m.H, 3)], ("k.L", Num(Up(2 * m.L - b.Cx1 + c.X, ESm))), ("k.h", Num(Math.Round(over + m.H, 6))));
                        }
                    }
                    else if (wedge && over + m.TModel >= ShimWedgeTemplateDefinition.FieldRange("k.h0").Min)
                    {
                        Add("Fix.C-SHW-FOOT.8", [R(over, 1), R(width, 1), R(Up(over + m.TModel, 1), 3)], ("k.L", Num(Up(2 * m.L - b.Cx1 + c.X, ESm))), ("k.h0", Num(Up(over + m.TModel, 1))));
                    }

                    // A wider body is offered on its own whenever twice the corner width exceeds
                    // the current W.
                    if (2 * width > m.W)
                    {
                        Add("Fix.C-SHW-FOOT.9", [R(over, 1), R(width, 1)], ("k.L", Num(Up(2 * m.L - b.Cx1 + c.X, ESm))), ("k.W", Num(Up(2 * width, ESm))));
                    }
                }
                else if (over > 0)
                {
                    Add("Fix.C-SHW-FOOT.9", [R(over, 1), R(Math.Abs(c.Y), 1)], ("k.L", Num(Up(2 * m.L - b.Cx1 + c.X, ESm))));
                    // The 5b variant applies only to a corner on the negative-Y side when Y0 is
                    // negative and both lie within half of wMax.
                    if (Math.Abs(c.Y) <= wMax / 2 && c.Y <= 0 && m.Y0 < 0 && -m.Y0 <= wMax / 2)
                    {
                        Add("Fix.C-SHW-FOOT.5b", [R(over, 1), R(2 * Math.Abs(c.Y), 1)], ("k.L", Num(Up(2 * m.L - b.Cx1 + c.X, ESm))));
                    }
                }
                else
                {
                    // A corner that is not past the end still yields a length, clamped to at least
                    // the k.L minimum.
                    Add("Fix.C-SHW-FOOT.10", [R(over, 1)], ("k.L", Num(Math.Max(ShimWedgeTemplateDefinition.FieldRange("k.L").Min, Up(2 * m.L - b.Cx1 + c.X, ESm)))));
                }
            }
        }
    }

    /// <summary>Computes possible fixes for one issue; each is verified by re-evaluation (flagged issue gone, no new issue code).</summary>
    public static IReadOnlyList<ShimWedgeFix> Fixes(IReadOnlyDictionary<string, TemplateParameterValue> values, ShimWedgeModel model, int issueIndex,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(model);
        // An index outside either the issue list or the context list yields no fixes instead of
        // throwing.
        if (issueIndex < 0 || issueIndex >= model.Issues.Count || issueIndex >= model.Contexts.Count)
        {
            return [];
        }

        var issue = model.Issues[issueIndex];
        string? gen = model.Contexts[issueIndex].FixGen;
        // Issues without a fix generator have no candidates.
        if (gen is null)
        {
            return [];
        }

        return Verify(values, model, issue.Code, issue.ParameterId, gen, token);
    }

    private static List<ShimWedgeFix> Verify(
        IReadOnlyDictionary<string, TemplateParameterValue> values, ShimWedgeModel model, string code, string? field, string gen,
        CancellationToken token)
    {
        // The baseline issue codes and warning codes decide what counts as newly introduced.
        var before = model.Issues.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        var warnBefore = model.Notes.Where(n => n.Level == "warn").Select(n => n.Code).ToHashSet(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var results = new List<(ShimWedgeFix Fix, int Order)>();
        int ord = 0;
        foreach (var c in Candidates(values, model, gen, code))
        {
            token.ThrowIfCancellationRequested();
            if (c.Changes.Values.Any(v => v is TemplateNumberValue n && !double.IsFinite(n.Value)))
            {
                continue; // unreachable target (relation saturation) is not a fix
            }

            // The key joins the sorted key=value pairs, so identical change sets from different
            // branches collapse, and the first one in candidate order wins.
            var key = string.Join(';', c.Changes.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
            if (!seen.Add(key))
            {
                continue;
            }

            // The trial copy with the changes applied goes through the same evaluator, so a
            // mis-inverted formula is rejected rather than shown.
            var trial = Apply(values, c.Changes);
            var tm = EvaluateCached(trial, token);
            // Coverage: the flagged issue is gone (the exact flagged field for field-level codes) and no issue code
            // appears that the base did not already report.
            bool flaggedGone = !tm.Issues.Any(i => i.Code == code && (i.ParameterId == field || code != "C-SHW-RANGE"));
            var introducedDanger = tm.Issues.Where(i => !before.Contains(i.Code)).ToList();
            if (!flaggedGone || introducedDanger.Count > 0)
            {
                continue;
            }

            // New warnings do not reject a fix; they are attached so the caller can show them.
            var introducedWarn = tm.Notes.Where(n => n.Level == "warn" && !warnBefore.Contains(n.Code)).Select(n => n.Code).Distinct().ToList();

            // RemainingCount is the number of issues still left after the fix, which drives the
            // ranking below.
            results.Add((new ShimWedgeFix(code, field, c.Field, c.Phrase, Phrase(c.Field, c.Phrase), c.Changes, tm.Issues.Count, introducedWarn), ord++));
        }

        return results
            .OrderBy(x => x.Fix.RemainingCount > 0 ? 1 : 0)  // complete fixes first
            .ThenBy(x => x.Order)                            // then deterministic specificity order
            .Take(4)
            .Select(x => x.Fix).ToList();
    }

    /// <summary>Decides the identity state of a saved fingerprint. Fail closed: missing/unparsable → never silently "normal".</summary>
    public static ShimWedgeIdentityState IdentityDecide(int rule, bool structureValid, string? saved, Func<int, string?> rebuild)
    {
        ArgumentNullException.ThrowIfNull(rebuild);
        // An unknown rule is reported with reason "missing" when rule ≤ 0; the current fingerprint
        // is rebuilt only if the structure is valid.
        if (!ShimWedgeGeometryRules.IsKnown(rule))
        {
            return new ShimWedgeIdentityState("unknown", rule, rule <= 0 ? "id.why.missing" : "id.why.unknownRule", !structureValid, saved, null, structureValid ? rebuild(ShimWedgeGeometryRules.Current) : null);
        }

        if (!structureValid)
        {
            return new ShimWedgeIdentityState("invalid", rule, "id.why.invalid", true, saved, null, null);
        }

        // A saved value that is not 64 hex digits cannot match, so it is treated as a mismatch.
        if (!IsFingerprint(saved))
        {
            return new ShimWedgeIdentityState("unknown", rule, "id.why.mismatch", false, saved, null, rebuild(ShimWedgeGeometryRules.Current));
        }

        // When the rule is already current, the recomputed fingerprint doubles as the current one
        // and rebuild is called once.
        string? recomputed = rebuild(rule), oldCur = rule == ShimWedgeGeometryRules.Current ? recomputed : rebuild(ShimWedgeGeometryRules.Current);
        if (recomputed is null || saved is null || recomputed != saved)
        {
            return new ShimWedgeIdentityState("unknown", rule, "id.why.mismatch", false, saved, recomputed, oldCur);
        }

        // A match under an older known rule is "pending"; only a match under the current rule is
        // "normal" with an empty reason.
        return rule != ShimWedgeGeometryRules.Current
            ? new ShimWedgeIdentityState("pending", rule, "id.why.pending", false, saved, recomputed, oldCur)
            : new ShimWedgeIdentityState("normal", rule, "", false, saved, recomputed, oldCur);
    }

    /// <summary>Exactly 64 hex digits.</summary>
    public static bool IsFingerprint(string? value)
    {
        // Uri.IsHexDigit accepts upper and lower case, so either casing passes.
        return value is { Length: 64 } && value.All(Uri.IsHexDigit);
    }

    /// <summary>Parameter-version counter and body-version counter are independent; geometry change (or confirmed migration on a changed body) advances both.</summary>
    public static ShimWedgeVersionPlan VersionPlan(int instance, int body, bool parametersChanged, bool geometryChanged, bool migrationConfirmed)
    {
        // E.g. instance 3, body 5 with only parameters changed gives 4 and 5; a confirmed
        // migration without a geometry change gives 4, 6 and the flag true.
        return new ShimWedgeVersionPlan(
            instance,
            (parametersChanged || migrationConfirmed) ? instance + 1 : instance,
            body,
            (geometryChanged || migrationConfirmed) ? body + 1 : body,
            migrationConfirmed && !geometryChanged);
    }

    /// <summary>Canonical ordinal projection: one name=payload entry per parameter, typed payload; the identity parameter is excluded.</summary>
    public static string Canonical(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var sb = new StringBuilder();
        // Ordinal key order makes the string independent of dictionary enumeration order. "R" and
        // the invariant culture keep numbers round-trippable regardless of locale.
        foreach (var (id, v) in values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // id.log is skipped, so it cannot change the canonical string or the migration token
            // built from it.
            if (id == "id.log")
            {
                continue;
            }

            sb.Append(id).Append('=');
            string payload = v switch
            {
                TemplateNumberValue n => n.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                TemplateIntegerValue i => i.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                TemplateEnumValue e => e.Value,
                TemplateBooleanValue b => b.Value ? "1" : "0",
                TemplateTextValue t => t.Value,
                _ => "?",
            };
            // Each entry ends with the U+001F unit separator, which keeps adjacent entries apart.
            sb.Append(payload).Append('\u001f');
        }

        return sb.ToString();
    }

    /// <summary>Migration confirmation ticket: human action + one snapshot, stale snapshots fail closed.</summary>
    public static string MigrationToken(IReadOnlyDictionary<string, TemplateParameterValue>? draft, string saved, int rule, int instance, int body)
    {
        // The hash input binds the draft's canonical form (or the fixed "confirm" marker when
        // there is no draft), the saved fingerprint, the rule and both counters, so a token minted
        // for one snapshot no longer matches once any of them moves. The hex digest is cut to
        // 32 characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            (draft is null ? "confirm" : "edit|" + Canonical(draft)) + "|" + saved + "|" + rule.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + instance.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + body.ToString(System.Globalization.CultureInfo.InvariantCulture))))[..32];
    }
}
