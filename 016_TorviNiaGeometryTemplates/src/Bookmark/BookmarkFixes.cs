/*
 * Builds, checks and applies suggested parameter changes that target one reported bookmark issue.
 * For evaluates the current inputs once. Candidates turns the issue code into an ordered list of
 * field-change sets, using values from that evaluation. Valid applies each set, evaluates again,
 * and keeps only the sets that clear the target issue without adding new error codes, stopping at
 * MaxCandidates. Adopt uses the same Applied helper that Valid uses, so adopting a fix on
 * unchanged inputs gives the inputs that were checked. GapSuggest works out a single change for
 * the "pg" feature and also serves as a candidate source.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Bookmark;

public static class BookmarkFixes
{
    /// <summary>
    /// Cap on the fixes Valid returns; once it is reached, the remaining candidates are never
    /// evaluated.
    /// </summary>
    public const int MaxCandidates = 4;

    /// <summary>
    /// Throws on null inputs or issue and may return an empty list. The single evaluation e0
    /// supplies both the values that candidate offsets start from and the baseline error set used
    /// in the check.
    /// </summary>
    public static IReadOnlyList<BookmarkFix> For(BookmarkInputs inputs, BookmarkIssue issue,
        BookmarkDevice? device = null, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(issue);
        var e0 = BookmarkEvaluator.EvaluateCached(inputs, device, token);
        return Valid(inputs, e0, issue, Candidates(e0, issue), device, token);
    }

    /// <summary>
    /// Does not check the fix again; it only merges fix.Set into the inputs.
    /// </summary>
    public static BookmarkInputs Adopt(BookmarkInputs inputs, BookmarkFix fix)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(fix);
        return Applied(inputs, fix.Set);
    }

    /// <summary>
    /// Returns null when "pg" is not referenced, its source is unknown, the chain is not Ok, the
    /// required values are not finite, or the computed change falls outside its limits. If room is
    /// omitted it defaults to 0.2.
    /// </summary>
    public static BookmarkGapSuggestion? GapSuggest(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, string>? raw = null, double? room = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var a = room ?? 0.2;
        // Or0 turns NaN or infinity into 0, so an optional term cannot spoil the sum; the main
        // terms g and h are checked for finiteness separately.
        double Or0(double x) => double.IsFinite(x) ? x : 0;
        double V(string k) => BookmarkParameterResolver.Value(values, k, raw);
        if (!BookmarkParameterResolver.RefOn(values, "pg") ||
            !BookmarkParameterResolver.SourceKnown(
                BookmarkParameterResolver.Source(values, "pg")))
            return null;
        var c = BookmarkParameterResolver.Chain(values, raw);
        if (!c.Ok)
            return null;
        var g = V("");
        var h = V("pg.zb");
        if (!double.IsFinite(g) || !double.IsFinite(h))
            return null;
        var g0 = g - Or0(V("")) - h - Or0(V("pg.ez")) - a;
        // For an S01 chain, or when pg.D does not exceed Y0, a thickness change b.ts = g0 (through
        // Fixed with 3) is offered. It is offered only if it is at least the b.ts range minimum
        // and strictly below the chain's current Ts. Otherwise no suggestion is made.
        if (c.IsS01 || V("pg.D") <= c.Y0)
        {
            var ts = BookmarkTemplateDefinition.Fixed(g0, 3);
            if (ts >= BookmarkTemplateDefinition.FieldRange("b.ts").Min && ts < c.Ts)
                return new BookmarkGapSuggestion(
                    BookmarkStatusText.T("bmf.gap.ts", BookmarkParameterResolver.R(ts, 2),
                        BookmarkParameterResolver.R(a, 2)),
                    new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
                    { ["b.ts"] = Num(ts) });
            return null;
        }
        // Depth case: pg.D is set half a unit below Y0. For example, Y0 = 2.0 gives 1.5, while Y0
        // = 0.4 gives -0.1 and so null.
        var d = BookmarkTemplateDefinition.Fixed(c.Y0 - 0.5, 3);
        // Written as !(d > 0) so that a NaN d is rejected as well.
        if (!(d > 0))
            return null;
        return new BookmarkGapSuggestion(
            BookmarkStatusText.T("bmf.gap.depth", BookmarkParameterResolver.R(d, 2)),
            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            { ["pg.D"] = Num(d) });
    }

    private static TemplateNumberValue Num(double x) => new(x);

    /// <summary>
    /// Merges set into Values, then drops every Raw entry whose key the set changes, so old raw
    /// text cannot override the new value. A null Raw stays null, and the result is a new record
    /// built with "with".
    /// </summary>
    private static BookmarkInputs Applied(BookmarkInputs inputs,
        IReadOnlyDictionary<string, TemplateParameterValue> set)
    {
        var v = BookmarkParameterResolver.Apply(inputs.Values, set);
        var raw = inputs.Raw == null ? null
            : inputs.Raw.Where(p => !set.ContainsKey(p.Key))
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        return inputs with { Values = v, Raw = raw };
    }

    /// <summary>
    /// Ask marks a candidate whose fix carries a BookmarkFixAsk; only LineThin sets it.
    /// </summary>
    private sealed record Candidate(string Label, Dictionary<string, TemplateParameterValue> Set, bool Ask = false);

    // Candidates in priority order.  Each carries its field changes and the user-text label.
    // The caller keeps the first MaxCandidates that verify.
    private static List<Candidate> Candidates(BookmarkEvaluation e0, BookmarkIssue issue)
    {
        // A reads values from the baseline evaluation, including its raw text, so every relative
        // candidate below is an offset from the current state.
        var v = e0.Values;
        var spec = e0.Spec;
        double A(string k) => BookmarkParameterResolver.Value(v, k, e0.Raw);
        void Add(List<Candidate> c, string label,
            params (string key, TemplateParameterValue val)[] set)
            => c.Add(new Candidate(label,
                set.ToDictionary(x => x.key, x => x.val, StringComparer.Ordinal)));
        var c = new List<Candidate>();
        var head = spec.HasHead;
        switch (issue.Code)
        {
            case BookmarkIssues.TextFit:
            case BookmarkIssues.TextOut:
            case BookmarkIssues.HoleHit:
            case BookmarkIssues.ContentOut:
            case BookmarkIssues.ContentRod:
                // Manual text height: first switch to auto, then try 90%, 80% and 60% of the
                // current height. For example, h0 = 10 gives 9, 8 and 6.
                if (spec.Name.On && spec.Name.HeightMode == "manual")
                {
                    Add(c, BookmarkStatusText.T("bmf.autoHeight"), ("t1.am", new TemplateEnumValue("auto")));
                    var h0 = A("t1.h");
                    foreach (var f in new[] { 0.9, 0.8, 0.6 })
                        Add(c, BookmarkStatusText.T("bmf.height",
                                BookmarkParameterResolver.R(h0 * f, 1)),
                            ("t1.h", Num(BookmarkTemplateDefinition.Fixed(h0 * f, 1))));
                }

                if (spec.Art.On)
                {
                    // Art scale is tried at 90% and 70%, rounded half up by Floor(x + 0.5). For
                    // example, sc0 = 85 gives 76.5 → 77 and 59.5 → 60.
                    var sc0 = A("i.sc");
                    foreach (var f in new[] { 0.9, 0.7 })
                        Add(c, BookmarkStatusText.T("bmf.artScale",
                                BookmarkParameterResolver.R(sc0 * f, 0)),
                            ("i.sc", Num(Math.Floor(sc0 * f + 0.5))));
                }

                // With a head, the head is widened by 10 or made taller by 6; without one, the
                // slip is widened by 6.
                if (head)
                {
                    Add(c, BookmarkStatusText.T("bmf.headW", BookmarkParameterResolver.R(A("q.W") + 10, 1)),
                        ("q.W", Num(A("q.W") + 10)));
                    Add(c, BookmarkStatusText.T("bmf.headH", BookmarkParameterResolver.R(A("q.H") + 6, 1)),
                        ("q.H", Num(A("q.H") + 6)));
                }
                else
                    Add(c, BookmarkStatusText.T("bmf.slipW", BookmarkParameterResolver.R(A("b.W") + 6, 1)),
                        ("b.W", Num(A("b.W") + 6)));

                // For HoleHit, turning the hole off is added last, so it ranks below the size
                // changes.
                if (issue.Code == BookmarkIssues.HoleHit)
                    Add(c, BookmarkStatusText.T("bmf.holeOff"), ("hl.on", new TemplateBooleanValue(false)));
                break;
            case BookmarkIssues.RcOver:
            {
                // Uses the radius error carried by the issue, or else the first radius error in
                // the spec whose field matches. With neither, this issue gets no candidates.
                var re = issue.Radius
                    ?? BookmarkParameterResolver.RadiusErrors(spec)
                        .FirstOrDefault(x => x.Field == issue.Field);
                if (re != null)
                    foreach (var f in BookmarkParameterResolver.RadiusFixes(v, re, e0.Raw))
                        c.Add(new Candidate(f.Label, new Dictionary<string, TemplateParameterValue>(f.Changes, StringComparer.Ordinal)));
                break;
            }
            case BookmarkIssues.PosZone:
                Add(c, BookmarkStatusText.T("bmf.neg"), ("k.pol", new TemplateEnumValue("neg")));
                Add(c, BookmarkStatusText.T("bmf.top"), ("t1.dir", new TemplateEnumValue("top")));
                break;
            case BookmarkIssues.RootGap:
            case BookmarkIssues.RootTangent:
                Add(c, BookmarkStatusText.T("bmf.ov2"), ("q.ov", Num(2)));
                Add(c, BookmarkStatusText.T("bmf.ov4"), ("q.ov", Num(4)));
                break;
            case BookmarkIssues.RootNarrow:
                Add(c, BookmarkStatusText.T("bmf.rodW18"), ("s.W", Num(18)));
                Add(c, BookmarkStatusText.T("bmf.ov4"), ("q.ov", Num(4)));
                break;
            case BookmarkIssues.RootCut:
                Add(c, BookmarkStatusText.T("bmf.pos"), ("k.pol", new TemplateEnumValue("pos")));
                if (spec.Art.On)
                    Add(c, BookmarkStatusText.T("bmf.artUp"), ("i.dy", Num(A("i.dy") + 3)));
                if (spec.Name.On)
                    Add(c, BookmarkStatusText.T("bmf.textUp"), ("t1.dy", Num(A("t1.dy") + 3)));
                break;
            case BookmarkIssues.ResidZero:
            case BookmarkIssues.ResidThrough:
            case BookmarkIssues.ResidLow:
            {
                // The depth limit is q.th with a head and b.ts without. The first option lowers
                // k.d to depth − rmin, but only when that is above 0.05. The second raises the
                // depth to k.d + rmin. Example: depth 3, rmin 0.8, k.d 2.5 gives k.d = 2.2 or
                // depth 3.3.
                var depthKey = head ? "q.th" : "b.ts";
                var d = A(depthKey);
                var rmin = A("k.rmin");
                if (d - rmin > 0.05)
                    Add(c, BookmarkStatusText.T("bmf.depth",
                            BookmarkParameterResolver.R(d - rmin, 2),
                            BookmarkParameterResolver.R(rmin, 2)),
                        ("k.d", Num(BookmarkTemplateDefinition.Fixed(d - rmin, 3))));
                Add(c, BookmarkStatusText.T(head ? "bmf.th" : "bmf.ts",
                        BookmarkParameterResolver.R(A("k.d") + rmin, 2)),
                    (depthKey, Num(BookmarkTemplateDefinition.Fixed(A("k.d") + rmin, 3))));
                break;
            }
            case BookmarkIssues.StripNone:
            case BookmarkIssues.StripThin:
            {
                var amin = A("u.amin");
                var wr = A("s.W");
                var t = A("u.T");
                var g = A("u.G");
                // Tongue width that leaves amin on each side after both gaps. Example: s.W 18, u.G
                // 0.3, amin 1.2 gives 18 − 0.6 − 2.4 = 15. The other option widens the rod to u.T
                // + 2G + 2·amin.
                var tongue = BookmarkTemplateDefinition.Fixed(wr - 2 * g - 2 * amin, 3);
                if (tongue > 0)
                    Add(c, BookmarkStatusText.T("bmf.tongue",
                            BookmarkParameterResolver.R(tongue, 2),
                            BookmarkParameterResolver.R(amin, 2)),
                        ("u.T", Num(tongue)));
                Add(c, BookmarkStatusText.T("bmf.rodW",
                        BookmarkParameterResolver.R(t + 2 * g + 2 * amin, 2),
                        BookmarkParameterResolver.R(amin, 2)),
                    ("s.W", Num(BookmarkTemplateDefinition.Fixed(t + 2 * g + 2 * amin, 3))));
                break;
            }
            case BookmarkIssues.SlotOver:
            case BookmarkIssues.TailThin:
            {
                var tmin = A("u.tmin");
                var yu = spec.Chain.Yu;
                // Ends the slot tmin before Yu, offered only if the result is longer than u.G. The
                // length option keeps the part of b.L beyond Yu and adds it to u.Ls + tmin.
                var ls = BookmarkTemplateDefinition.Fixed(yu - tmin, 3);
                if (ls > A("u.G"))
                    Add(c, BookmarkStatusText.T("bmf.slotLs",
                            BookmarkParameterResolver.R(ls, 2),
                            BookmarkParameterResolver.R(tmin, 2)),
                        ("u.Ls", Num(ls)));
                var L = A("u.Ls") + tmin + (A("b.L") - yu);
                Add(c, BookmarkStatusText.T("bmf.length", BookmarkParameterResolver.R(L, 2)),
                    ("b.L", Num(BookmarkTemplateDefinition.Fixed(L, 3))));
                break;
            }
            case BookmarkIssues.SlotShort:
            {
                // Resets the slot length to the field's default value.
                var lsd = BookmarkTemplateDefinition.FieldDefault("u.Ls");
                Add(c, BookmarkStatusText.T("bmf.slotLsDefault",
                        BookmarkParameterResolver.R(lsd, 2)),
                    ("u.Ls", Num(lsd)));
                break;
            }
            case BookmarkIssues.SlotRc:
                Add(c, BookmarkStatusText.T("bmf.slotRc0"), ("u.rc", Num(0)));
                Add(c, BookmarkStatusText.T("bmf.tongueRc0"), ("u.tr", Num(0)));
                break;
            case BookmarkIssues.ThickOrder:
                // Sets the head thickness to 1.2 above the slip thickness b.ts.
                Add(c, BookmarkStatusText.T("bmf.th",
                        BookmarkParameterResolver.R(A("b.ts") + 1.2, 2)),
                    ("q.th", Num(BookmarkTemplateDefinition.Fixed(A("b.ts") + 1.2, 3))));
                break;
            case BookmarkIssues.RampOver:
                // Sets the length to the head height plus q.lam plus 30.
                Add(c, BookmarkStatusText.T("bmf.lengthPlain",
                        BookmarkParameterResolver.R(A("q.H") + A("q.lam") + 30, 1)),
                    ("b.L", Num(A("q.H") + A("q.lam") + 30)));
                break;
            case BookmarkIssues.HeadNarrow:
                Add(c, BookmarkStatusText.T("bmf.headW", BookmarkParameterResolver.R(A("s.W") + 10, 1)),
                    ("q.W", Num(A("s.W") + 10)));
                break;
            case BookmarkIssues.OvOver:
                Add(c, BookmarkStatusText.T("bmf.ovHead", BookmarkParameterResolver.R(A("q.H"), 3)),
                    ("q.ov", Num(A("q.H"))));
                break;
            case BookmarkIssues.TextHOrder:
                Add(c, BookmarkStatusText.T("bmf.hcapUp", BookmarkParameterResolver.R(A("t1.hmin"), 2)),
                    ("t1.hcap", Num(A("t1.hmin"))));
                Add(c, BookmarkStatusText.T("bmf.hminDown", BookmarkParameterResolver.R(A("t1.hcap"), 2)),
                    ("t1.hmin", Num(A("t1.hcap"))));
                break;
            case BookmarkIssues.HoleOut:
            {
                // Hole distance = hole radius + 1.5, plus half the slip width for a round end or 2
                // otherwise. Example: hl.d 4 with a round end and b.W 30 gives 2 + 1.5 + 15 =
                // 18.5.
                var r = A("hl.d") / 2 + 1.5 + (spec.Slip?.RoundEnd == true ? A("b.W") / 2 : 2);
                Add(c, BookmarkStatusText.T("bmf.holeY", BookmarkParameterResolver.R(r, 1)),
                    ("hl.y", Num(BookmarkTemplateDefinition.Fixed(r, 2))));
                Add(c, BookmarkStatusText.T("bmf.holeOff"), ("hl.on", new TemplateBooleanValue(false)));
                break;
            }
            case BookmarkIssues.LineThin:
                LineThin(e0, issue, c);
                break;
            case BookmarkIssues.PgPoss:
            case BookmarkIssues.PgHit:
            {
                // GapSuggest's change, if any, ranks ahead of turning the feature off.
                var g = GapSuggest(v, e0.Raw);
                if (g != null)
                    c.Add(new Candidate(g.Label,
                        new Dictionary<string, TemplateParameterValue>(g.Set, StringComparer.Ordinal)));
                Add(c, BookmarkStatusText.T("bmf.pgOff"), ("pg.use", new TemplateBooleanValue(false)));
                break;
            }
        }

        return c;
    }

    /// <summary>
    /// Finds the art item named by issue.Item and does nothing if there is none. It rebuilds the
    /// whole item list with that item's w set to 0.6, ws keeping its source width (or its width),
    /// and wHow set to "user". The list is then serialized into the single i.items field.
    /// </summary>
    private static void LineThin(BookmarkEvaluation e0, BookmarkIssue issue, List<Candidate> c)
    {
        var items = e0.Spec.Art.Items;
        var it = items.FirstOrDefault(x => x.Id == issue.Item);
        if (it == null)
            return;
        var width = BookmarkGraphics.ItemWidth(it, e0.Spec.Art);
        var set = items.Select(x => x.Id == it.Id
            ? x.WithNumber("w", 0.6).WithNumber("ws", x.SourceWidth ?? x.Width).WithText("wHow", "user")
            : x).ToArray();
        c.Add(new Candidate(
            BookmarkStatusText.T("bmf.lineThin", BookmarkParameterResolver.ItemName(it),
                BookmarkParameterResolver.R(width, 3),
                BookmarkParameterResolver.R(0.6, 3)),
            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
            { ["i.items"] = new TemplateTextValue(BookmarkParameterResolver.FormatItems(set)) },
            true));
    }

    /// <summary>
    /// b is the original issue. Range and RcOver match by Field. Otherwise, if b has a RowName,
    /// issues match by RowName. Otherwise they match when b names no item or both name the same
    /// item.
    /// </summary>
    private static bool Same(BookmarkIssue a, BookmarkIssue b) =>
        a.Code == b.Code && (b.Code is BookmarkIssues.Range or BookmarkIssues.RcOver ? a.Field == b.Field
                             : b.RowName != null ? a.RowName == b.RowName
                             : b.Item == null || a.Item == b.Item);

    private static List<BookmarkFix> Valid(BookmarkInputs inputs, BookmarkEvaluation e0,
        BookmarkIssue issue, List<Candidate> cands, BookmarkDevice? device,
        CancellationToken token)
    {
        // Error codes that already exist; a candidate may leave these but must not add new codes.
        var before = e0.Errors.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<BookmarkFix>();
        foreach (var c in cands)
        {
            token.ThrowIfCancellationRequested();
            if (c.Set.Count == 0)
                continue;
            // The key sorts the changes by field, so two candidates with the same changes in a
            // different order count as one; only the first is evaluated.
            var key = string.Join("|",
                c.Set.OrderBy(p => p.Key, StringComparer.Ordinal)
                    .Select(p => p.Key + "=" + p.Value));
            // Candidates with a non-finite number are skipped before any evaluation.
            if (!seen.Add(key)
                || c.Set.Values.Any(x => x is TemplateNumberValue d && !double.IsFinite(d.Value)))
                continue;
            var e1 = BookmarkEvaluator.EvaluateCached(Applied(inputs, c.Set), device, token);
            var fixed0 = e1.Errors.ToList();
            // The target counts as cleared when no matching issue remains. If the original was an
            // error, only matching errors count; if it was not an error, any matching issue, error
            // or not, still blocks.
            var target = !e1.Issues.Any(i => (i.IsError || !issue.IsError) && Same(i, issue));
            // Rejects the candidate if any error code appears that was not present before.
            var rest = fixed0.Any(i => !before.Contains(i.Code));
            if (!target || rest)
                continue;
            // Envelope sizes are compared only when both evaluations are drawable. A difference
            // above 1e-9 in any dimension adds the before/after note to info.
            var env0 = e0.Drawable ? e0.EnvelopeSize : null;
            var env1 = e1.Drawable ? e1.EnvelopeSize : null;
            var info = fixed0.Count > 0
                ? BookmarkStatusText.T("bmf.verifiedRest", fixed0.Count)
                : BookmarkStatusText.T("bmf.verified");
            if (env0 != null && env1 != null
                && env0.Where((x, i) => Math.Abs(x - env1[i]) > 1e-9).Any())
                info += BookmarkStatusText.T("bmf.envelope", BookmarkParameterResolver.Size(env0),
                    BookmarkParameterResolver.Size(env1), e1.Default90 ? BookmarkStatusText.T("bmf.envelope90") : "");
            BookmarkFixAsk? ask = null;
            // For an Ask candidate, records the item's current width, the proposed 0.6 and its
            // source width, read from the baseline evaluation.
            if (c.Ask)
            {
                var it = e0.Spec.Art.Items.FirstOrDefault(x => x.Id == issue.Item);
                if (it != null)
                    ask = new BookmarkFixAsk(it.Id, BookmarkGraphics.ItemWidth(it, e0.Spec.Art), 0.6, it.SourceWidth ?? it.Width);
            }
            list.Add(new BookmarkFix(c.Label,
                c.Set,
                info, fixed0.Count, ask, env0, env1));
            // Stops as soon as MaxCandidates fixes have passed, keeping the candidate priority
            // order.
            if (list.Count >= MaxCandidates)
                break;
        }
        return list;
    }
}
