/*
 * Evaluates a headphone stand end to end on one shared model `m` and one issue collector `w`. It
 * runs in stages: a structural guard, per-field range errors, saddle-profile rules, the style's
 * own build, then the saddle, headphone checks, obstacle gathering and the style-specific checks.
 * Each stage that raises blocking errors returns early. Every exit passes through Finish, so
 * envelopes, notes and the status triple are always filled in. Status is derived afterwards from
 * the set of issue codes raised, not from flags set along the way.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class HeadphoneStandParameterResolver
{
    /// <summary>
    /// Exact evaluation: reads the values through the definition, validates the fields, builds the
    /// style's structure and the saddle with its lips, then checks stability, the headphone and the
    /// wall tool paths, and finishes with envelopes and status. Every problem is collected.
    /// </summary>
    public static HeadphoneStandModel Evaluate(IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        var definition = HeadphoneStandTemplateDefinition.Definition;
        // Structural problems stop here; plain range problems are reported per field below.
        var generic = TemplateParameterValidator.Validate(definition, values).Issues;
        // A missing parameter, or any generic issue with a structural code, produces a stub model
        // instead of a build. Plain "range" issues do not trigger this path.
        if (definition.Parameters.Any(p => !values.ContainsKey(p.Id)) || generic.Any(i => i.Code is "type" or "unknown" or "allowlist" or "required" or "finite"))
        {
            // The stub keeps a usable style: a missing or unlisted style value falls back to
            // "S02".
            var bad = new HeadphoneStandModel
            {
                Style = values.GetValueOrDefault("style") is TemplateEnumValue s && HeadphoneStandTemplateDefinition.Styles.Contains(s.Value) ? s.Value : "S02",
            };
            var badCollector = new Collector(bad);
            // Range issues are left out here, so only the structural causes are reported.
            foreach (var issue in generic.Where(i => i.Code != "range")) badCollector.Error(issue.Code, issue.Message, issue.ParameterId);
            // A missing key can leave the generic list empty. This error guarantees the stub
            // carries at least one code, and that code lies outside both status lists, so Finish
            // marks the structure "blocked".
            if (bad.Issues.Count == 0) badCollector.Error("C-HPH-INCOMPLETE", Phrase("C-HPH-INCOMPLETE"), "style");
            Finish(values, bad, badCollector);
            return bad;
        }

        var style = E(values, "style");
        var m = new HeadphoneStandModel { Style = style };
        var w = new Collector(m);
        var active = ActiveKeys(values);
        foreach (var (key, message) in FieldErrors(values, active))
            w.Error("C-FIELD", "「" + Label(key) + "」" + message, key);
        // Out-of-range values in hidden fields only become dormant notes.
        foreach (var (key, message) in FieldErrors(values, HeadphoneStandTemplateDefinition.NumberKeys.Where(k => !active.Contains(k))))
        {
            // Inactive fields are recorded twice, as an entry in m.Dormant and as an info note.
            m.Dormant.Add(new TemplateValidationIssue(key, "C-FIELD", "「" + Label(key) + "」" + message));
            w.Info("N-HPH-DORMANT-FIELD", Phrase("N-HPH-DORMANT-FIELD", Label(key), message), key);
        }
        // Any collected field error ends evaluation here, before geometry is attempted.
        if (w.Any) { Finish(values, m, w); return m; }
        // Cancellation is checked between stages and throws OperationCanceledException.
        token.ThrowIfCancellationRequested();

        // ---- saddle rules: the profile cannot be built past these ----
        var form = E(values, "form");
        double sc = N(values, "sd.c"), sr = N(values, "sd.R"), st = N(values, "sd.t"), sre = N(values, "sd.re");
        double sw = N(values, "sd.w"), sh = N(values, "sd.h"), slt = N(values, "sd.lt");
        if (form == "convex")
        {
            // Example: a chord of 60 with R 30 gives 30 ≥ 28.5, so an error. A chord of 50 with R
            // 30 gives 25, which passes.
            if (sc / 2 >= 0.95 * sr - Eps)
                w.Error("C-HPH-ARC-CHORD", Phrase("C-HPH-ARC-CHORD", R(sc, 2), R(sr, 2)), "sd.R", new HeadphoneStandIssueContext(["sd.c"], "arcChord"));
            // Example: R 12 with t 8 leaves 4, which is under 5, so an error.
            if (sr - st < 5 - Eps)
                w.Error("C-HPH-ARC-THICK", Phrase("C-HPH-ARC-THICK", R(sr, 2), R(st, 2)), "sd.t", new HeadphoneStandIssueContext(["sd.R"]));
        }
        if (sre > st + Eps)
            w.Error("C-HPH-ROUND-BIG", Phrase("C-HPH-ROUND-BIG", R(sre, 2), R(st, 2)), "sd.re", new HeadphoneStandIssueContext(["sd.t"], "roundBig"));
        // These three rules gate the build; past them the saddle profile can be constructed.
        if (w.Any) { Finish(values, m, w); return m; }

        var c = new Build(values, m, w, form, sc, sr, st, sre, sw, sh, slt);
        // Any style other than S01 or S02 takes the wall build. Only the clamp build receives the
        // token.
        switch (style)
        {
            case "S01": BuildDesk(c); break;
            case "S02": BuildClamp(c, token); break;
            default: BuildWall(c); break;
        }
        token.ThrowIfCancellationRequested();
        // BuildSaddle reads m.Saddle, m.Ys0, m.SupportTop and m.SupportHalf, so it runs after the
        // style build.
        BuildSaddle(c);

        // ---- headphone inputs ----
        bool bK = c.K("hb.b"), tK = c.K("hb.t"), rbK = c.K("hb.R"), lK = c.K("hp.L");
        // The cup checks need the length and all four cup measures together.
        bool cupsK = lK && c.K("hp.Sx") && c.K("hp.Cx") && c.K("hp.Cy") && c.K("hp.Cz");
        double b = c.V("hb.b"), tb = c.V("hb.t"), rb = c.V("hb.R"), l = c.V("hp.L");
        double sx = c.V("hp.Sx"), cx = c.V("hp.Cx"), cy = c.V("hp.Cy"), cz = c.V("hp.Cz");
        var saddle = m.Saddle!;
        m.BandKnown = bK && tK;
        // An unknown length is stored as NaN rather than a value.
        m.L = lK ? l : double.NaN;

        // The band rests where an arc of its inner radius first touches the saddle top; without the
        // radius it is taken at the support surface.
        if (rbK)
        {
            m.Rest = HeadphoneStandBandRest.Solve(saddle, rb);
            // A null rest means no arc of this radius settles on the saddle. m.BandArchBad records
            // that for later code.
            if (m.Rest is null)
            {
                m.BandArchBad = true;
                w.Error("C-HPH-BAND-ARCH", Phrase("C-HPH-BAND-ARCH", R(rb, 2), R(saddle.Xmax, 2), R(sc, 2)), "hb.R",
                    new HeadphoneStandIssueContext(["sd.c"], "bandArch"));
            }
            else if (m.Rest.Where == "ends")
                w.Warn("N-HPH-EDGE-CONTACT", form == "convex"
                    ? Phrase("N-HPH-EDGE-CONTACT.2", R(rb, 2), R(m.Rest.Length, 1), R(sr, 2))
                    : Phrase("N-HPH-EDGE-CONTACT", R(rb, 2), R(m.Rest.Length, 1)), "form");
        }
        else
            w.Info("N-HPH-CONTACT-UNKNOWN", Phrase("N-HPH-CONTACT-UNKNOWN", R(sc, 1), R(bK ? b : sw, 1)), "hb.R");
        // Without a rest, Zr is the saddle's Zs. Since LipTop is Zs + sd.h, EffectiveLip then
        // equals sd.h exactly.
        m.Zr = m.Rest?.Zr ?? saddle.Zs;
        m.EffectiveLip = m.LipTop - m.Zr;

        if (bK)
        {
            // Clearance may be negative when the band is wider, and ShiftMax clamps at 0. Example:
            // sd.w 40 with band 36 gives clearance 4 and ShiftMax 2.
            m.BandClearance = sw - b;
            m.ShiftMax = Math.Max(0, (sw - b) / 2);
            if (b > sw + Eps)
                w.Error("C-HPH-BAND-WIDE", Phrase("C-HPH-BAND-WIDE", R(b, 2), R(sw, 2)), "sd.w", new HeadphoneStandIssueContext(["hb.b"], "bandWide"));
            else if (sw - b < 2 * HeadphoneStandTemplateDefinition.BandClearance - Eps)
                w.Warn("N-HPH-BAND-TIGHT", Phrase("N-HPH-BAND-TIGHT", R(b, 2), R(sw, 2), R(sw - b, 2), R((sw - b) / 2, 2)), "sd.w");
        }
        // The lip must reach the larger of LipMinimum and half the band thickness. For example, a
        // thickness of 10 requires at least max(LipMinimum, 5).
        if (tK && m.EffectiveLip < Math.Max(HeadphoneStandTemplateDefinition.LipMinimum, tb / 2) - Eps)
            w.Warn("N-HPH-LIP-LOW", Phrase("N-HPH-LIP-LOW", R(m.EffectiveLip, 2), R(tb, 2)), "sd.h");

        // ---- measured headphone shape: contradictions stop the reference headphone ----
        if (cupsK)
        {
            // xs is half of (Sx − Cx). drop is the sagitta of a band arc of radius rb at that
            // offset. Example: rb 100 and xs 60 give 100 − 80 = 20.
            double xs = sx / 2 - cx / 2;
            // When xs reaches rb the arc cannot span it, so drop is infinite. With no radius, drop
            // is 0.
            double drop = rbK ? (xs < rb ? rb - Math.Sqrt(rb * rb - xs * xs) : double.PositiveInfinity) : 0;
            m.Cups = (cz, l, rb, drop);
            if (cz >= l - Eps)
            {
                m.HeadphoneConflict = true;
                w.Error("C-HPH-CUP-TALL", Phrase("C-HPH-CUP-TALL", R(cz, 2), R(l, 2)), "hp.Cz", new HeadphoneStandIssueContext(["hp.L"]));
            }
            // The span between the cups, Sx − 2·Cx, must cover the saddle's full width of 2·Xmax.
            if (sx - 2 * cx < 2 * saddle.Xmax - Eps)
            {
                m.HeadphoneConflict = true;
                w.Error("C-HPH-CUP-NARROW", Phrase("C-HPH-CUP-NARROW", R(sx - 2 * cx, 2), R(2 * saddle.Xmax, 2)), "hp.Sx", new HeadphoneStandIssueContext(["hp.Cx"]));
            }
            // The negated test also fails for an infinite or NaN drop, so those raise the error
            // too.
            if (rbK && !(drop <= l - cz + Eps))
            {
                m.HeadphoneConflict = true;
                w.Error("C-HPH-HP-SHAPE", Phrase("C-HPH-HP-SHAPE", R(rb, 2), R(xs, 2), R(drop, 2), R(l - cz, 2)), "hb.R", new HeadphoneStandIssueContext(["hp.L", "hp.Cz"]));
            }
        }

        bool accOn = B(values, "acc.on");
        // The accessory length and depth are read only when the accessory is on; otherwise they
        // are 0.
        m.Inputs = new HeadphoneStandModelInputs(b, tb, rb, bK, tK, rbK, cupsK, l, sx, cx, cy, cz,
            accOn, E(values, "acc.side"), E(values, "acc.dir"), accOn ? c.V("acc.l") : 0, accOn ? c.V("acc.d") : 0, sw, slt);
        // The reference headphone sits at zero offsets. Its envelope is stored only when it
        // produced parts.
        var reference = m.HeadphoneModel(0, 0, 0);
        if (m.HeadphoneNonFinite)
            w.Error("C-HPH-HP-CALC", Phrase("C-HPH-HP-CALC"), "hb.R");
        if (reference.Parts.Count > 0)
            m.HeadphoneEnvelope = HeadphoneStandEnvelope.Of(HeadphoneStandSolid.BoundsOf(reference.Parts.Select(p => p.Solid)));

        // ---- obstacles: the placed hardware and surroundings plus every printed part ----
        if (style == "S01")
            m.Obstacles.Add(new HeadphoneStandReference(Fragment("ref.top"), "desk", HeadphoneStandSolid.AxisBox(-300, 300, -300, 300, -40, 0)));
        // AllObstacles holds the placed references first, then every printed piece tagged by kind.
        m.AllObstacles.AddRange(m.Obstacles);
        foreach (var part in m.Parts)
        {
            // Kind precedence is saddle, then lip, then base (by tag), then pad (by role),
            // otherwise body.
            var kind = part.Saddle ? "saddle" : part.Lip ? "lip" : part.Tag == "base" ? "base" : part.Role == HeadphoneStandTemplateDefinition.PadRole ? "pad" : "body";
            foreach (var piece in part.Pieces) m.AllObstacles.Add(new HeadphoneStandReference(part.Name, kind, piece));
        }
        token.ThrowIfCancellationRequested();

        // Stability is checked only for S01 and tool paths only for S03. The headphone check
        // substitutes sd.w for an unknown band width and 0 for an unknown thickness.
        if (style == "S01") CheckStability(c, lK, l, cupsK);
        CheckHeadphone(c, bK ? b : sw, tK ? tb : 0, lK, l, cupsK, token);
        if (style == "S03") CheckToolPaths(c);
        CheckConnected(m, w);
        Finish(values, m, w);
        return m;
    }

    /// <summary>
    /// The saddle between two lips, on a web that joins it to the support below. The saddle spans
    /// both lips in y; the lips rise to <c>Zs + sd.h</c>.
    /// </summary>
    private static void BuildSaddle(Build c)
    {
        var m = c.Model;
        var s = m.Saddle!;
        // y0..y1 spans the saddle width plus one lip thickness on each side. YA and YB are the
        // inner faces of the lips.
        double y0 = m.Ys0 - c.Sw / 2 - c.Slt, y1 = m.Ys0 + c.Sw / 2 + c.Slt;
        m.YA = m.Ys0 - c.Sw / 2;
        m.YB = m.Ys0 + c.Sw / 2;
        m.LipTop = s.Zs + c.Sh;
        // The saddle is extruded through both lips, across the full y0..y1.
        AddPart(m, "body", "saddle", Fragment("part.saddle"), 'y', s.Polygon, Array.Empty<CadVector2[]>(), y0, y1, saddle: true);
        // The web fills from 0.6 into the support up to 0.6 into the saddle underside, so the blocks
        // overlap instead of touching.
        double h = Math.Min(m.SupportHalf, s.Xmax);
        // The web's bottom edge runs from −h to h at 0.6 below SupportTop. Seventeen samples of
        // the saddle underside then return from h to −h, each raised by 0.6.
        var web = new List<CadVector2> { new(-h, m.SupportTop - 0.6), new(h, m.SupportTop - 0.6) };
        for (var i = 0; i <= 16; i++)
        {
            var x = h - 2 * h * i / 16;
            web.Add(new CadVector2(x, s.BottomAt(x) + 0.6));
        }
        AddPart(m, "body", "web", Fragment("part.web"), 'y', HeadphoneStandPlanar.Clean(web), Array.Empty<CadVector2[]>(), y0, y1);
        // Both lips share one rectangle, from ZMinBottom to LipTop across the whole saddle in x.
        // Each lip is sd.lt thick in y.
        var lip = Rect(-s.Xmax, s.Xmax, s.ZMinBottom, m.LipTop);
        AddPart(m, "body", "lipOut", Fragment("part.lipOut"), 'y', lip, Array.Empty<CadVector2[]>(), y0, m.YA, lip: true);
        AddPart(m, "body", "lipIn", Fragment("part.lipIn"), 'y', lip, Array.Empty<CadVector2[]>(), m.YB, y1, lip: true);
    }

    /// <summary>Every printed member must be one block: each part overlaps the rest by at least the overlap minimum.</summary>
    private static void CheckConnected(HeadphoneStandModel m, Collector w)
    {
        // For each member, a breadth-first search starts at part 0. Part j joins when any pair of
        // pieces overlaps by at least OverlapMinimum. Members with fewer than two parts are
        // skipped.
        foreach (var role in m.Members)
        {
            var parts = m.MemberParts(role).ToList();
            if (parts.Count < 2) continue;
            var reached = new HashSet<int> { 0 };
            var queue = new Queue<int>([0]);
            while (queue.Count > 0)
            {
                var i = queue.Dequeue();
                for (var j = 0; j < parts.Count; j++)
                    if (!reached.Contains(j) && parts[i].Pieces.Any(p => parts[j].Pieces.Any(q => HeadphoneStandSolid.Hit(p, q) >= HeadphoneStandTemplateDefinition.OverlapMinimum - Eps)))
                    { reached.Add(j); queue.Enqueue(j); }
            }
            // Unreached parts are reported once per name, against a style-specific parameter.
            var loose = parts.Where((_, i) => !reached.Contains(i)).Select(p => p.Name).Distinct().ToList();
            if (loose.Count > 0)
                w.Error("C-HPH-DISCONNECTED", Phrase("C-HPH-DISCONNECTED", HeadphoneStandTemplateDefinition.RoleName(role, m.Style), string.Join(ListSeparator, loose), R(HeadphoneStandTemplateDefinition.OverlapMinimum, 2)),
                    m.Style == "S02" ? "c.ta" : m.Style == "S03" ? "w.ta" : "d.Hp");
        }
    }

    /// <summary>
    /// Both lists are scanned in array order, so list position, not the order raised, picks the
    /// reported code.
    /// </summary>
    private static readonly string[] FitErrorCodes = ["C-HPH-HP-HIT", "C-HPH-HP-GAP", "C-HPH-HP-LOW", "C-HPH-PATH-HIT", "C-HPH-BAND-WIDE", "C-HPH-BAND-ARCH", "C-HPH-CUP-TALL", "C-HPH-CUP-NARROW", "C-HPH-HP-SHAPE", "C-HPH-HP-CALC"];
    private static readonly string[] InstallErrorCodes = ["C-HPH-INSTALL-PATH", "C-HPH-OBST-HIT", "C-HPH-DESK-DEPTH", "C-HPH-PAD-INSERT", "C-HPH-CLAMP-TIGHT", "C-HPH-STROKE", "C-HPH-PAD-SPINE", "C-HPH-TOOL-PATH", "C-HPH-TOOL-HEAD", "C-HPH-HEADS-OVERLAP", "C-HPH-HOLE-ARM"];

    /// <summary>Last step: envelopes and the default-90 note, the fit notes, and the status read from the codes raised.</summary>
    private static void Finish(IReadOnlyDictionary<string, TemplateParameterValue> values, HeadphoneStandModel m, Collector w)
    {
        // The stub model has no parts, so it gets no envelopes and no size note.
        if (m.Parts.Count > 0)
        {
            m.Envelope = HeadphoneStandEnvelope.Of(HeadphoneStandSolid.BoundsOf(m.Parts.SelectMany(p => p.Pieces)));
            foreach (var role in m.Members)
            {
                var pieces = m.MemberParts(role).SelectMany(p => p.Pieces).ToList();
                if (pieces.Count > 0) m.MemberEnvelopes[role] = HeadphoneStandEnvelope.Of(HeadphoneStandSolid.BoundsOf(pieces));
            }
            // The installed envelope adds every non-placeholder reference solid to the printed
            // pieces.
            m.InstalledEnvelope = HeadphoneStandEnvelope.Of(HeadphoneStandSolid.BoundsOf(
                m.Parts.SelectMany(p => p.Pieces).Concat(m.References.Where(r => !r.Placeholder).Select(r => r.Solid))));
            // Default90 marks a stand or member that goes past the default 90 on any axis.
            m.Default90 = m.Envelope.Size.Concat(m.MemberEnvelopes.Values.SelectMany(e => e.Size))
                .Any(v => v > HeadphoneStandTemplateDefinition.DefaultEnvelopeMaximum + 1e-9);
            var size = string.Join("×", m.Envelope.Size.Select(v => R(v, 1)));
            w.Info("N-HPH-DEF90", Phrase(m.Default90 ? "N-HPH-DEF90.2" : "N-HPH-DEF90", size, R(HeadphoneStandTemplateDefinition.DefaultEnvelopeMaximum, 0)), "style");
        }

        // Known headphone measurements decide the headphone state and the fit notes.
        var known = FitKeys.Where(k => values.ContainsKey(k) && Known(values, k)).ToList();
        m.HeadphoneState = known.Count == 0 ? "none" : known.Count == FitKeys.Length ? "full" : "partial";
        if (m.HeadphoneState == "none")
            w.Info("N-HPH-FIT-UNCHECKED", Phrase("N-HPH-FIT-UNCHECKED"), "hb.b");
        else if (m.HeadphoneConflict)
            w.Info("N-HPH-FIT-PARTIAL", Phrase("N-HPH-FIT-PARTIAL.2"), "hp.L");
        else if (m.HeadphoneState == "partial")
            w.Info("N-HPH-FIT-PARTIAL", Phrase("N-HPH-FIT-PARTIAL", string.Join(ListSeparator, FitKeys.Except(known).Select(Label))), FitKeys.Except(known).First());
        w.Info("N-HPH-LOAD-UNVERIFIED", Phrase("N-HPH-LOAD-UNVERIFIED"), "style");

        var codes = m.Issues.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        var fitCode = FitErrorCodes.FirstOrDefault(codes.Contains);
        var installCode = InstallErrorCodes.FirstOrDefault(codes.Contains);
        // Any raised code outside both lists blocks the structure.
        var structure = codes.Any(k => !FitErrorCodes.Contains(k) && !InstallErrorCodes.Contains(k)) ? "blocked" : "ok";
        // installWhy stays null for "ok" and "na".
        string install, installWhy = null!;
        // The desk style is always "na" for installation. Otherwise precedence is an install
        // error, then an edge note, then an unknown wall head.
        if (m.Style == "S01") install = "na";
        else if (installCode is not null) { install = "blocked"; installWhy = installCode; }
        else if (m.Notes.Any(n => n.Code == "N-HPH-EDGE-OTHER")) { install = "partial"; installWhy = "edge"; }
        else if (m.Style == "S03" && m.Wall is { } wall && !(wall.HeadKnown && wall.HeadHeightKnown)) { install = "partial"; installWhy = "head"; }
        else install = "ok";
        // Fit precedence is blocked, then unchecked, then partial (which a conflict also forces),
        // then ok. The reason is the fit code, or else the state string.
        var fit = fitCode is not null ? "blocked" : m.HeadphoneState == "none" ? "unchecked" : m.HeadphoneState == "partial" || m.HeadphoneConflict ? "partial" : "ok";
        m.Status = new HeadphoneStandStatus(structure, install, installWhy, fit, fitCode ?? m.HeadphoneState);
    }
}
