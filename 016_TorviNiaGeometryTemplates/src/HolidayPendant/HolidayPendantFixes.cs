/*
 * Proposes and verifies parameter changes that clear one pendant design issue. For picks candidate
 * edits by the issue's Proto. Some edits are fixed values, and others come from stepping a numeric
 * field until a trial evaluation clears the issue. Valid then re-evaluates every candidate against
 * the baseline model, drops any that keep the issue or add new error kinds, and ranks the rest.
 * All evaluations go through a bind function that turns a value set into inputs. BridgeSuggest and
 * SuggestHole supply the island and rope candidates, and StructureSwitch builds a separate
 * before/after plan for changing structure.
 */
using System.Globalization;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.HolidayPendant;

/// <summary>
/// Patch candidates for Issues. Every candidate re-evaluates; up to four
/// fixes that remove the issue and leave no new error stand. Candidates
/// preserve the input resources by default so another resource pack may be
/// evaluated explicitly.
/// </summary>
public static class HolidayPendantFixes
{
    /// <summary>
    /// The returned binder copies the caller's inputs with the trial value set swapped in and Raw
    /// cleared, so every other part of the inputs stays as given.
    /// </summary>
    public static Func<IReadOnlyDictionary<string, TemplateParameterValue>, HolidayPendantInputs> SameResources(
        HolidayPendantInputs inputs)
        => values => inputs with { Values = values, Raw = null };

    /// <summary>
    /// Every trial evaluation goes through bind, so a caller-supplied binder decides what
    /// accompanies the trial values.
    /// </summary>
    private static HolidayPendantModel Eval(
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, HolidayPendantInputs> bind,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        HolidayPendantDevice? device,
        CancellationToken token)
        => HolidayPendantEvaluator.EvaluateCached(bind(values), device, token);

    /// <summary>
    /// Builds a one-field change set for seeks and candidates, using the same ordinal key
    /// comparison as the other dictionaries here.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> Num(string key, double value) => new(StringComparer.Ordinal)
    {
        [key] = new TemplateNumberValue(value),
    };

    public static IReadOnlyList<HolidayPendantFix> For(
        HolidayPendantInputs inputs,
        HolidayPendantIssue issue,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, HolidayPendantInputs>? bind = null,
        HolidayPendantDevice? device = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(issue);
        bind ??= SameResources(inputs);
        IReadOnlyDictionary<string, TemplateParameterValue>? p = inputs.Values;
        // The baseline evaluation: err0 holds the Protos of errors already present, so a trial
        // only counts as harmful when it raises an error kind outside this set.
        var e0 = Eval(bind, p, device, token);
        HashSet<string> err0 = e0.Issues.Where(i => i.Level == "error").Select(i => i.Proto).ToHashSet(StringComparer.Ordinal);
        // Reads a numeric field; a missing or non-number value gives NaN, which seek treats as
        // having no starting point and Valid rejects as a candidate value.
        double current(string k)
        {
            p.TryGetValue(k, out TemplateParameterValue? x);
            return x is TemplateNumberValue n ? n.Value : double.NaN;
        }
        // Steps field k from its current value by dir*step up to lim times and returns the first
        // value that works. For example, h.e at 2.0 with step 0.1 tries 2.1, 2.2 and so on, up to
        // 14.0. It returns null if the value would leave FieldRange or no step succeeds.
        double? seek(string k, int dir, int lim, double step)
        {
            double x0 = current(k);
            if (!double.IsFinite(x0))
            {
                return null;
            }
            (double lo, double hi) = HolidayPendantTemplateDefinition.FieldRange(k);
            double x = x0;
            for (int i = 0; i < lim; i++)
            {
                token.ThrowIfCancellationRequested();
                // Rounding to six places stops repeated 0.1 steps from drifting, so 2.0 plus three
                // steps reads 2.3 instead of 2.3000000000000003.
                x = Math.Round(x + dir * step, 6);
                // The 1e-9 slack keeps a value that lands on a range bound after rounding from
                // being rejected.
                if (x < lo - 1e-9 || x > hi + 1e-9)
                {
                    return null;
                }
                List<HolidayPendantIssue> r = Eval(bind, HolidayPendantParameterResolver.ApplyLinked(p, Num(k, x)), device, token).Issues;
                List<HolidayPendantIssue> same = r.Where(y => y.Level == "error" || y.Proto == issue.Proto).ToList();
                // Accepts x only when no issue of the target Proto remains at any level and no
                // error of a Proto missing from the baseline appears; errors already present are
                // tolerated.
                if (!same.Any(y => y.Proto == issue.Proto) && !same.Any(y => y.Level == "error" && !err0.Contains(y.Proto)))
                {
                    return x;
                }
            }
            return null;
        }
        // Each candidate holds a label, the field changes and a flag marking bridge additions.
        // Valid checks them in this insertion order, which also becomes the tie-break order.
        var cands = new List<(string Label, Dictionary<string, TemplateParameterValue> Set, bool Bridge)>();
        void addCandidate(string label, Dictionary<string, TemplateParameterValue> set, bool bridge = false) => cands.Add((label, set, bridge));
        // Adds a seek result only when one is found; the label falls back to the field's resolved
        // label.
        void addSeek(string k, int dir, int lim, double step, string? label = null)
        {
            double? x = seek(k, dir, lim, step);
            if (x is double v)
            {
                addCandidate(
                    HolidayPendantParameterResolver.Phrase("Fix.seek", [label ?? HolidayPendantParameterResolver.Label(k, p), HolidayPendantParameterResolver.R(v, 3)]),
                    Num(k, v));
            }
        }

        bool textOn = HolidayPendantParameterResolver.TextOn(p);
        switch (issue.Proto)
        {
            case "holeEdge":
            case "holeOpen":
                if (!HolidayPendantParameterResolver.HoleOn(p))
                {
                    break;
                }
                // Hole edge or opening: tries raising h.e by up to 120 steps of 0.1, then
                // shrinking h.d by up to 60 steps of 0.1, each as a separate candidate.
                addSeek("h.e", 1, 120, 0.1, HolidayPendantTemplateDefinition.FieldLabel("h.e"));
                addSeek("h.d", -1, 60, 0.1);
                break;
            case "holeOut":
                if (!HolidayPendantParameterResolver.HoleOn(p) || e0.Body is null)
                {
                    break;
                }
                // Proposes a fixed h.e, e.g. W 40, L 50 and h.d 4 give 40*0.1 + 2 + 1.2 = 7.2.
                // Without a body there is nothing to base it on.
                double q = Math.Round(Math.Min(e0.Body.W, e0.Body.L) * 0.1 + current("h.d") / 2d + 1.2, 2);
                addCandidate(HolidayPendantParameterResolver.Phrase("Fix.holeOut", [HolidayPendantParameterResolver.R(q, 2)]), Num("h.e", q));
                break;
            case "floorThin":
            case "engraveDeep":
                // Suggests an engraving depth leaving 1.2 of floor, e.g. b.t 3 gives c.dp 1.8.
                // Below 0.05 the depth is not offered, and thickening b.t is tried either way.
                double ft = Math.Round(current("b.t") - 1.2, 3);
                if (ft >= 0.05)
                {
                    addCandidate(HolidayPendantParameterResolver.Phrase("Fix.floor", [HolidayPendantParameterResolver.R(ft, 3)]), Num("c.dp", ft));
                }
                addSeek("b.t", 1, 100, 0.1);
                break;
            case "neckThin":
            case "bridgeLoose":
                // The issue must name a bridge field, and that slot must exist among the current
                // bridges. bridgeLoose issues stop after this lookup, so they get no candidates.
                if (issue.Field is null || HolidayPendantTemplateDefinition.BridgeFieldOf(issue.Field) is not (int slot, _))
                {
                    break;
                }
                HolidayPendantBridge? b = HolidayPendantParameterResolver.Bridges(p).FirstOrDefault(x => x.Slot == slot);
                if (b is null || issue.Proto != "neckThin")
                {
                    break;
                }
                double bw = b.Value("w");
                string bk = HolidayPendantTemplateDefinition.BridgeFieldKey(b.Slot, "w");
                // Widens the bridge in 0.1 steps up to 100 times, e.g. 1.2 grows to at most 11.2.
                // Unlike seek, it ignores the field range and counts only errors. The neckThin
                // error on this field must go, and no error of a new Proto may appear.
                for (int tries = 0; tries < 100 && double.IsFinite(bw); tries++)
                {
                    bw = Math.Round(bw + 0.1, 2);
                    Dictionary<string, TemplateParameterValue> with = HolidayPendantParameterResolver.Apply(p, Num(bk, bw));
                    var iw = Eval(bind, with, device, token).Issues.Where(x => x.Level == "error").ToList();
                    if (!iw.Any(x => x.Proto == "neckThin" && x.Field == issue.Field) && !iw.Any(x => !err0.Contains(x.Proto)))
                    {
                        addCandidate(HolidayPendantParameterResolver.Phrase("Fix.bridgeW", [b.Name, HolidayPendantParameterResolver.R(bw, 2)]), Num(bk, bw));
                        break;
                    }
                }
                break;
            case "spokeThin":
                addSeek("sn.w", 1, 60, 0.1);
                addSeek("sn.ov0", 1, 60, 0.1);
                addSeek("sn.ov1", 1, 60, 0.1);
                break;
            case "island":
                // Island: bridge suggestions come first and are flagged as bridges. Turning cut
                // text or a cut pattern into engraving is also offered.
                foreach ((string? lb, Dictionary<string, TemplateParameterValue>? st) in BridgeSuggest(e0, issue))
                {
                    addCandidate(lb, st, true);
                }
                if (textOn && HolidayPendantParameterResolver.E(p, "tx.role") == "cut")
                {
                    addCandidate(
                        HolidayPendantParameterResolver.Phrase("Fix.textEngrave", []),
                        new(StringComparer.Ordinal) { ["tx.role"] = new TemplateEnumValue("engrave") });
                }
                if (HolidayPendantParameterResolver.PatternSource(p) != "none" && HolidayPendantParameterResolver.E(p, "pt.role") == "cut")
                {
                    addCandidate(
                        HolidayPendantParameterResolver.Phrase("Fix.patternEngrave", []),
                        new(StringComparer.Ordinal) { ["pt.role"] = new TemplateEnumValue("engrave") });
                }
                break;
            case "embossFloat":
                // Text is only switched when text is on, while the pattern role is switched
                // whenever it is emboss, whatever the pattern source.
                if (textOn && HolidayPendantParameterResolver.E(p, "tx.role") == "emboss")
                {
                    addCandidate(
                        HolidayPendantParameterResolver.Phrase("Fix.textEngrave.2", []),
                        new(StringComparer.Ordinal) { ["tx.role"] = new TemplateEnumValue("engrave") });
                }
                if (HolidayPendantParameterResolver.E(p, "pt.role") == "emboss")
                {
                    addCandidate(
                        HolidayPendantParameterResolver.Phrase("Fix.patternEngrave", []),
                        new(StringComparer.Ordinal) { ["pt.role"] = new TemplateEnumValue("engrave") });
                }
                break;
            case "contentHole":
                if (textOn)
                {
                    // Moves content down by whole units and the hole edge inward by 0.5 steps,
                    // each up to 60 steps.
                    addSeek("tx.y", -1, 60, 1);
                }
                addSeek("pt.y", -1, 60, 1);
                addSeek("h.e", -1, 60, 0.5, HolidayPendantTemplateDefinition.FieldLabel("h.e"));
                break;
            case "bodyW":
                // Sets width equal to length; if b.L is not a number, the NaN value is later
                // dropped by Valid.
                addCandidate(HolidayPendantParameterResolver.Phrase("Fix.bodyW", [HolidayPendantParameterResolver.R(current("b.L"), 3)]), Num("b.W", current("b.L")));
                break;
            case "bodyR":
                // Sets the corner radius to half the width, e.g. W 25 gives R 12.5.
                addCandidate(HolidayPendantParameterResolver.Phrase("Fix.bodyR", [HolidayPendantParameterResolver.R(current("b.W") / 2d, 3)]), Num("b.R", Math.Round(current("b.W") / 2d, 3)));
                break;
            case "ringW":
                addSeek("o.w", -1, 100, 1);
                break;
            case "snowSolid":
                addCandidate(
                    HolidayPendantParameterResolver.Phrase("Fix.toOpen", []),
                    new(StringComparer.Ordinal) { ["st"] = new TemplateEnumValue("open") });
                addCandidate(
                    HolidayPendantParameterResolver.Phrase("Fix.toStar", []),
                    new(StringComparer.Ordinal)
                    {
                        ["pt.src"] = new TemplateEnumValue("star"),
                        ["pt.role"] = new TemplateEnumValue("engrave"),
                    });
                break;
            case "roleBad":
                // When the issue names no field, the pattern role is the one changed.
                addCandidate(
                    HolidayPendantParameterResolver.Phrase(issue.Field == "tx.role" ? "Fix.textEngrave.2" : "Fix.patternEngrave", []),
                    new(StringComparer.Ordinal) { [issue.Field ?? "pt.role"] = new TemplateEnumValue("engrave") });
                break;
            case "ropeFit":
            case "pathHit":
                // SuggestHole reports Ok only when the diameter actually changes, so an unchanged
                // hole adds no candidate; turning the rope off is always offered.
                HolidayPendantHoleSuggestion? h = SuggestHole(inputs, bind, device, token);
                if (h?.Ok == true)
                {
                    addCandidate(
                        HolidayPendantParameterResolver.Phrase("Fix.suggest", []),
                        new(h.Changes, StringComparer.Ordinal));
                }
                addCandidate(
                    HolidayPendantParameterResolver.Phrase("Fix.unuse", []),
                    new(StringComparer.Ordinal) { ["r.use"] = new TemplateBooleanValue(false) });
                break;
            case "glyph":
                addCandidate(
                    HolidayPendantParameterResolver.Phrase("Fix.font", []),
                    new(StringComparer.Ordinal)
                    {
                        ["tx.f"] = new TemplateEnumValue(HolidayPendantParameterResolver.E(p, "tx.f") == "sans" ? "serif" : "sans"),
                    });
                break;
        }
        return Valid(e0, issue, cands, bind, device, token);
    }

    /// <summary>
    /// Re-evaluates each candidate on the baseline values and keeps it only if the issue is gone
    /// and no new error kind appears. Kept fixes are ordered fully clean first, then by candidate
    /// order, and at most four are returned.
    /// </summary>
    private static List<HolidayPendantFix> Valid(
        HolidayPendantModel e0,
        HolidayPendantIssue issue,
        List<(string Label, Dictionary<string, TemplateParameterValue> Set, bool Bridge)> cands,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, HolidayPendantInputs> bind,
        HolidayPendantDevice? device,
        CancellationToken token)
    {
        HashSet<string> before = e0.Issues.Where(i => i.Level == "error").Select(i => i.Proto).ToHashSet(StringComparer.Ordinal);
        HashSet<string> wBefore = e0.Issues.Where(i => i.Level == "warn").Select(i => i.Proto).ToHashSet(StringComparer.Ordinal);
        var outp = new List<(HolidayPendantFix Fix, int Tie)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int tie = 0;
        // Empty change sets are skipped before any evaluation.
        foreach ((string label, Dictionary<string, TemplateParameterValue> set, bool bridge) in cands.Where(x => x.Set.Count > 0))
        {
            token.ThrowIfCancellationRequested();
            string key = HolidayPendantParameterResolver.Canonical(set);
            // Duplicates are matched by canonical form, so the same edit reached by two routes is
            // checked once; non-finite numbers, such as NaN from a missing field, are dropped.
            if (!seen.Add(key) || set.Values.Any(x => x is TemplateNumberValue n && !double.IsFinite(n.Value)))
            {
                continue;
            }
            Dictionary<string, TemplateParameterValue> with = HolidayPendantParameterResolver.ApplyLinked(e0.Values, set);
            HolidayPendantModel e1 = Eval(bind, with, device, token);
            List<HolidayPendantIssue> e1i = e1.Issues.Where(i => i.Level == "error").ToList();
            (double Ax, double Ay)? at = issue.Proto == "island" ? issue.At : null;
            // For an island, the fix counts only if no island lies within 0.001 of the original
            // point, at any level. Otherwise no issue of the same Proto may remain at error or the
            // issue's own level. Field must match only for range, neckThin and bridgeLoose, and
            // Proc must match when the issue has one.
            bool ok = at is not null
                ? !e1.Issues.Any(i => i.Proto == "island" && i.At is (double ax, double ay)
                    && Math.Sqrt(Math.Pow(ax - at.Value.Ax, 2) + Math.Pow(ay - at.Value.Ay, 2)) < 0.001)
                : !e1.Issues.Any(i =>
                    ((i.Level == "error" || i.Level == issue.Level) && i.Proto == issue.Proto)
                    && (i.Field == issue.Field || i.Proto is not ("range" or "neckThin" or "bridgeLoose"))
                    && (issue.Proc is null || i.Proc == issue.Proc));
            // When fixing an island, new island errors are not held against the candidate, since a
            // bridge can shift where islands are reported.
            List<HolidayPendantIssue> newErr = e1i.Where(i => !before.Contains(i.Proto) && !(issue.Proto == "island" && i.Proto == "island")).ToList();
            List<HolidayPendantIssue> newWarn = e1.Issues.Where(i => i.Level == "warn" && !wBefore.Contains(i.Proto)).ToList();
            // Rejected candidates still advance tie, so kept fixes keep their original candidate
            // order.
            if (!ok || newErr.Count > 0)
            {
                tie++;
                continue;
            }
            string msg = e1i.Count > 0 ? HolidayPendantParameterResolver.Phrase("fix.rest", [e1i.Count]) : HolidayPendantParameterResolver.Phrase("fix.verified", []);
            if (newWarn.Count > 0)
            {
                // Up to two new warning headings are appended so the user sees side effects of an
                // otherwise verified fix.
                msg += HolidayPendantParameterResolver.Phrase("fix.newNotes", [string.Join("、", newWarn.Take(2).Select(i => i.Head))]);
            }
            outp.Add(((new HolidayPendantFix(label, set, msg, e1i.Count, bridge), tie++)));
        }
        // A fix with Rest 0 sorts ahead of any with remaining errors; e.g. ties 3 (Rest 0), 0
        // (Rest 2), 1 (Rest 0) come out as 1, 3, 0.
        return outp.OrderBy(x => x.Fix.Rest > 0 ? 1 : 0).ThenBy(x => x.Tie).Select(x => x.Fix).Take(4).ToList();
    }

    /// <summary>
    /// Suggest up to two bridges that tie an island back to the body.
    /// </summary>
    public static List<(string Label, Dictionary<string, TemplateParameterValue> Set)> BridgeSuggest(
        HolidayPendantModel model,
        HolidayPendantIssue issue)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(issue);
        var outp = new List<(string Label, Dictionary<string, TemplateParameterValue> Set)>();
        // A position, a domain and at least one component are all needed; otherwise the list is
        // empty.
        if (issue.At is not ({ } ax, { } ay) || model.Domain is null || model.Components.Count == 0)
        {
            return outp;
        }
        // Directions tried: from the first component's Q toward the island, the two perpendiculars
        // of the island point's own coordinates, and straight down (0, -1). Each is normalised,
        // and a zero vector stays zero.
        HolidayPendantComponent cc = model.Components[0];
        (double X, double Y)[] dirs = new (double X, double Y)[]
        {
            (ax - cc.Q.X, ay - cc.Q.Y), (-ay, ax), (ay, -ax), (0d, -1d),
        }.Select(d => { double m = Math.Sqrt(d.X * d.X + d.Y * d.Y); if (m == 0) { m = 1; } return (d.X / m, d.Y / m); }).ToArray();
        IReadOnlyDictionary<string, TemplateParameterValue> pp = model.Values;
        int nb = HolidayPendantParameterResolver.NextBridgeNumber(pp);
        foreach ((double ux0, double uy0) in dirs)
        {
            foreach (int sign in new[] { 1, -1 })
            {
                (double ux, double uy) = (ux0 * sign, uy0 * sign);
                double? c1 = null, c2 = null;
                // Marches along the ray in 0.05 steps up to 60. c2 is the first distance outside
                // the domain and c1 the first point back inside after it, so a gap must be
                // crossed; a ray that never leaves or never returns is skipped.
                for (int i = 0; i * 0.05 < 60; i++)
                {
                    double t = i * 0.05;
                    bool inIn = HolidayPendantDomain.InDomain(model.Domain, (ax + ux * t, ay + uy * t));
                    if (c2 is null && !inIn)
                    {
                        c2 = t;
                    }
                    if (c2 is not null && inIn)
                    {
                        c1 = t;
                        break;
                    }
                }
                // Anchors sit 1.5 before the gap and 1.5 past it, e.g. leaving at 2.0 and
                // re-entering at 3.5 from (10, 0) along (1, 0) gives (10.5, 0) and (15, 0).
                if (c1 is not double T1 || c2 is not double T2)
                {
                    continue;
                }
                (double a1x, double a1y) = (Math.Round(ax + ux * Math.Max(0, T2 - 1.5), 3), Math.Round(ay + uy * Math.Max(0, T2 - 1.5), 3));
                (double a2x, double a2y) = (Math.Round(ax + ux * (T1 + 1.5), 3), Math.Round(ay + uy * (T1 + 1.5), 3));
                // A null from AddBridge ends the search and returns what was already found,
                // without trying further directions.
                Dictionary<string, TemplateParameterValue>? bset = HolidayPendantParameterResolver.AddBridge(pp, a1x, a1y, a2x, a2y, 1.6);
                if (bset is null)
                {
                    return outp;
                }
                // Both suggestions share the same next bridge number because each is an
                // alternative, not applied together.
                outp.Add((HolidayPendantParameterResolver.Phrase("Fix.bridge", ["B" + nb.ToString(CultureInfo.InvariantCulture), HolidayPendantParameterResolver.R(a1x, 2), HolidayPendantParameterResolver.R(a1y, 2), HolidayPendantParameterResolver.R(a2x, 2), HolidayPendantParameterResolver.R(a2y, 2)]), bset));
                if (outp.Count >= 2)
                {
                    return outp;
                }
            }
        }
        return outp;
    }

    /// <summary>Suggest a hanging-hole diameter that fits the chosen rope.</summary>
    public static HolidayPendantHoleSuggestion SuggestHole(
        HolidayPendantInputs inputs,
        Func<IReadOnlyDictionary<string, TemplateParameterValue>, HolidayPendantInputs>? bind = null,
        HolidayPendantDevice? device = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        bind ??= SameResources(inputs);
        IReadOnlyDictionary<string, TemplateParameterValue>? p = inputs.Values;
        // Fields with validation errors are passed on as blocked to the rope resolution.
        List<string> blocked = HolidayPendantParameterResolver.FieldErrors(p).Select(e => e.Key).ToList();
        HolidayPendantRope rope = HolidayPendantPaths.Rope(p, blocked);
        var changes = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        // No diameter is suggested unless the rope is used and known with a diameter, and any cap
        // is known with its own diameter.
        if (!rope.Use || rope.Known is not true || rope.D is null
            || (rope.CapKind == "known" && rope.CapD is null) || rope.CapKind == "unk")
        {
            return new(false, changes, [HolidayPendantParameterResolver.Phrase("sug.none", [])]);
        }
        // Takes the larger of rope and cap size plus their extras, adds 0.4 and twice OffsetR, and
        // rounds up to 0.1. For example D 2, ED 0.3, no cap and OffsetR 0.5 give 3.7. The 1e-9
        // keeps an exact tenth from being bumped up by float error.
        double raw = Math.Ceiling((Math.Max(rope.D.Value + (rope.ED ?? 0), rope.CapKind == "known" ? rope.CapD!.Value + (rope.EC ?? 0) : 0) + 0.4 + 2 * rope.OffsetR) * 10 - 1e-9) / 10;
        if (!HolidayPendantParameterResolver.HoleOn(p))
        {
            return new(false, changes, [HolidayPendantParameterResolver.Phrase("sug.noHole", [])]);
        }
        changes = new(StringComparer.Ordinal);
        var lines = new List<string>();
        double dNow = HolidayPendantParameterResolver.N(p, "h.d");
        // An unchanged diameter gives empty changes, so the result reports Ok false.
        if (Math.Abs(dNow - raw) > 1e-9)
        {
            changes["h.d"] = new TemplateNumberValue(raw);
            lines.Add(HolidayPendantParameterResolver.Phrase("sug.d", [HolidayPendantParameterResolver.R(dNow, 3), HolidayPendantParameterResolver.R(raw, 3)]));
        }
        else
        {
            lines.Add(HolidayPendantParameterResolver.Phrase("sug.same", []));
        }
        // Before and after are both evaluated so the first hole check's net value can be shown
        // side by side.
        HolidayPendantModel before = Eval(bind, p, device, token);
        HolidayPendantModel after = Eval(bind, HolidayPendantParameterResolver.ApplyLinked(p, changes), device, token);
        if (before.HoleChecks.Count > 0 && after.HoleChecks.Count > 0)
        {
            lines.Add(HolidayPendantParameterResolver.Phrase("sug.edge", [HolidayPendantParameterResolver.G(before.HoleChecks[0].Net), HolidayPendantParameterResolver.G(after.HoleChecks[0].Net)]));
        }
        List<HolidayPendantIssue> rest = after.Issues.Where(i => i.Level == "error").ToList();
        lines.Add(rest.Count > 0
            ? HolidayPendantParameterResolver.Phrase("sug.todo", [string.Join("；", rest.Take(2).Select(i => i.Head))])
            : HolidayPendantParameterResolver.Phrase("sug.ok", []));
        // Ok depends only on whether h.d changes; remaining errors are listed but do not clear Ok.
        return new HolidayPendantHoleSuggestion(changes.Count > 0, changes, lines);
    }

    /// <summary>
    /// Builds a plan for switching structure to the given value. The switched values are evaluated
    /// against the current ones to show envelope sizes and leftover errors, and the last flag is
    /// true only when no error remains after the switch.
    /// </summary>
    public static HolidayPendantSwitchPlan StructureSwitch(
        HolidayPendantInputs inputs,
        string to,
        HolidayPendantDevice? device = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        IReadOnlyDictionary<string, TemplateParameterValue>? p = inputs.Values;
        // The switched value set replaces Values as a whole in the after evaluation.
        Dictionary<string, TemplateParameterValue> changes = HolidayPendantParameterResolver.SwitchedValues(p, to);
        HolidayPendantModel before = HolidayPendantEvaluator.EvaluateCached(inputs, device, token);
        HolidayPendantModel after = HolidayPendantEvaluator.EvaluateCached(inputs with { Values = changes }, device, token);
        var plan = HolidayPendantParameterResolver.SwitchLines(p, to);
        // Envelope sizes are compared only when both models can be drawn.
        if (before.Drawable && after.Drawable)
        {
            plan.Add(HolidayPendantParameterResolver.Phrase("switch.envelope", [HolidayPendantParameterResolver.Size(before.EnvelopeSize), HolidayPendantParameterResolver.Size(after.EnvelopeSize)]));
        }
        List<HolidayPendantIssue> rest = after.Issues.Where(i => i.Level == "error").ToList();
        // Each remaining error is shortened to its message text before the first '；', and at most
        // two are listed.
        plan.Add(rest.Count > 0
            ? HolidayPendantParameterResolver.Phrase("switch.todo", [string.Join("；", rest.Take(2).Select(i => i.Message.Split('；')[0]))])
            : HolidayPendantParameterResolver.Phrase("switch.ok", []));
        return new HolidayPendantSwitchPlan(
            HolidayPendantParameterResolver.SwitchTitle(HolidayPendantParameterResolver.Structure(p), to),
            plan,
            changes,
            rest.Count == 0);
    }
}
