/*
 * Turns numeric fit data into trial-record condition tokens, builds or rebuilds the link patches
 * for the trial ("ft") and use ("ev") records, and proposes parameter fixes for checker findings.
 * TrialConditions flattens a fit dictionary into ordered tokens. TrialRecordLink adds two finish
 * tokens and a summary string and passes them to LinkPatch. RecordRelink checks the current
 * RecordState and then goes through that path or UseRecordLink. RecordUnlink and RecordsForCopy
 * return patches that reset record fields, and CheckRecords stores both record states on the model
 * and raises notices. Candidates maps a generator key to labelled patches, using a bisection
 * search on join margins for the harder cases.
 */
using System.Globalization;

namespace TorviNia.Core.Templates;

public static partial class TubeCapParameterResolver
{
    /// <summary>
    /// Returns 17 ordered pairs: 11 fixed entries, then the six tube tokens. Position matters,
    /// because TrialRecordLink reads index 2 (x.fit) directly. Missing or non-finite numbers become
    /// EvidenceUnknown through q, and entries whose feature is off become EvidenceNotApplied.
    /// </summary>
    public static IReadOnlyList<(string Token, string Value)> TrialConditions(IReadOnlyDictionary<string, double> fit)
    {
        ArgumentNullException.ThrowIfNull(fit);
        string q(string w) => !fit.TryGetValue(w, out var x) || !double.IsFinite(x) ? EvidenceUnknown : TubeCapProfile.Q3(x);
        // The style is stored as a double and rounded, and only 1..4 index Styles. A missing
        // value, 0 or 5 all fall back to "S01"; for example 2.4 rounds to 2 and picks Styles[1].
        var style = fit.TryGetValue("style", out var stv) ? (int)Math.Round(stv) : 0;
        var s = style is >= 1 and <= 4 ? TubeCapTemplateDefinition.Styles[style - 1] : "S01";
        // The fit counts as derived unless "by" is present and at least 0.5, so a missing flag
        // means derived.
        var der = !fit.TryGetValue("by", out var byv) || byv < 0.5;
        var sq = TubeCapTemplateDefinition.IsSquare(s);
        var ldn = fit.TryGetValue("ldOn", out var l) && l > 0.5;
        var usn = fit.TryGetValue("use", out var t) && t > 0.5;
        // The source index is rounded; a missing value or one outside 0..3 gives "unrec".
        var src = fit.TryGetValue("src", out var sv) && (int)Math.Round(sv) is >= 0 and <= 3
            ? TubeCapTemplateDefinition.Sources[(int)Math.Round(sv)] : "unrec";
        // Square styles record main size and corner radius as "s:main/radius", and round styles
        // only "c:main". A missing fitM makes the whole entry unknown, not just part of it.
        var x = !fit.TryGetValue("fitM", out var fm) ? EvidenceUnknown : sq ? "s:" + TubeCapProfile.Q3(fm) + "/" + q("fitR") : "c:" + TubeCapProfile.Q3(fm);
        var mk = TubeCapTemplateDefinition.MatingKeys(s);
        // x.clr carries a value only when the tube is used and tK is above 0.5.
        var list = new List<(string Token, string Value)> { ("style", s), ("fit.by", der ? "der" : "free"), ("x.fit", x), ("k.c", der ? q("c") : EvidenceNotApplied),
            ("x.clr", usn && fit.TryGetValue("tK", out var k) && k > 0.5 ? q("clr") : EvidenceNotApplied), ("k.w", q("w")),
            ("ld.on", ldn ? "true" : "false"), ("ld.a", ldn ? q("ldA") : EvidenceNotApplied), ("ld.r", ldn ? q("ldR") : EvidenceNotApplied),
            ("t.use", usn ? "true" : "false"), ("t.src", src) };
        foreach (var tk in new[]
                 {
                     "t.D", "t.d",
                     "t.A", "t.RA",
                     "t.a", "t.ra"
                 })
        {
            // A tube token is not applied when the tube is off or the token isn't one of the
            // style's mating keys. The first mating key takes tM, and any other listed key takes
            // tR.
            if (!usn || !mk.Contains(tk))
            {
                list.Add((tk, EvidenceNotApplied));
            }
            else
            {
                list.Add((tk, mk[0] == tk ? q("tM") : q("tR")));
            }
        }

        return list;
    }

    /// <summary>
    /// Returns null when style or fitM is missing. Otherwise it appends ft.mat and ft.dir, builds
    /// the raw summary, hands both to LinkPatch under "ft", and then stores the full trial id in
    /// ft.trial.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue>? TrialRecordLink(
        IReadOnlyDictionary<string, TemplateParameterValue> values, Guid trialItemId, IReadOnlyDictionary<string, double> fit, string info = "")
    {
        ArgumentNullException.ThrowIfNull(values); ArgumentNullException.ThrowIfNull(fit);
        if (!fit.ContainsKey("style") || !fit.ContainsKey("fitM")) return null;
        // Missing summary numbers show as "—" rather than EvidenceUnknown, and unlike q there is
        // no finiteness check.
        string V(string k) => !fit.TryGetValue(k, out var x) ? "—" : TubeCapProfile.Q3(x);
        var conditions = TrialConditions(fit).ToList();
        conditions.Add(("ft.mat", RecordToken(values, "ft.mat", null, "ft")));
        conditions.Add(("ft.dir", RecordToken(values, "ft.dir", null, "ft")));
        // In the summary, n counts the conditions including the two finish tokens (19 here). trial
        // keeps only the first 8 of the 32 hex digits of the "N" form, and fit repeats
        // conditions[2], the x.fit value. info is appended only when non-empty, giving for example
        // "fmt=1;n=19;trial=…;delta=…;fit=c:…".
        var raw = "fmt=" + 1.ToString(CultureInfo.InvariantCulture) +
                  ";n=" + conditions.Count.ToString(CultureInfo.InvariantCulture) + ";trial=" + trialItemId.ToString("N")[..8] +
                  ";delta=" + V("delta") + ";cNom=" + V("cNom") + ";Lt=" + V("Lt") + ";fit=" + conditions[2].Value + (info.Length > 0 ? ";" + info : "");
        var link = LinkPatch("ft", conditions, raw);
        link["ft.trial"] = new TemplateTextValue(trialItemId.ToString("N"));
        return link;
    }

    /// <summary>
    /// Returns null in four cases: the state is already "record" or "unverified"; the link builder
    /// returns null; trialFit is null on the trial path; or ft.trial doesn't parse as a 32-digit
    /// Guid. On success, the old state, the old link and its reason are kept in kind.prev.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue>? RecordRelink(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string kind,
        string info = "", IReadOnlyDictionary<string, double>? trialFit = null, IReadOnlyDictionary<string, string>? raw = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var model = EvaluateCached(values, CancellationToken.None);
        var state = RecordState(values, model, kind, raw);
        if (state.State is "record" or "unverified") return null;
        Dictionary<string, TemplateParameterValue>? link;
        if (kind == "ev") link = UseRecordLink(values, info, raw);
        else
        {
            // The trial path rebuilds the link from the stored ft.trial id rather than creating a
            // new one.
            link = trialFit != null && Guid.TryParseExact(T(values, "ft.trial"), "N", out var id)
                ? TrialRecordLink(values, id, trialFit, info) : null;
        }

        if (link == null) return null;
        var previous = state.State + "|" + T(values, kind + ".lk") + "|" + RecordWhy(state);
        // The previous-state text is capped at 4000 characters.
        link[kind + ".prev"] = new TemplateTextValue(previous.Length > 4000 ? previous[..4000] : previous);
        return link;
    }

    /// <summary>
    /// Only the status field is in this patch; link and hidden fields keep their values.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> RecordUnlink(string kind) => new(StringComparer.Ordinal) { [kind + ".st"] = new TemplateEnumValue("none") };

    /// <summary>
    /// Sets both record statuses to "none", empties ft.trial and id.log, and blanks every hidden
    /// suffix for both "ft" and "ev". A copy therefore doesn't keep the source's values in any of
    /// these fields.
    /// </summary>
    public static Dictionary<string, TemplateParameterValue> RecordsForCopy()
    {
        var result = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
        {
            ["ft.st"] = new TemplateEnumValue("none"), ["ev.st"] = new TemplateEnumValue("none"),
            ["ft.trial"] = new TemplateTextValue(""), ["id.log"] = new TemplateTextValue("")
        };
        foreach (var kind in new[]
                 {
                     "ft",
                     "ev"
                 })
        {
            foreach (var suffix in TubeCapTemplateDefinition.RecordHiddenSuffixes)
            {
                result[
                    kind + "." +
                    suffix] =
                    new TemplateTextValue(
                        "");
            }
        }

        return result;
    }

    /// <summary>
    /// Both record states are stored on the model before any notice is raised. A stale or
    /// incomplete use record gives a warning, the same states on the trial record give only info
    /// notices, and other states raise nothing.
    /// </summary>
    private static void CheckRecords(IReadOnlyDictionary<string, TemplateParameterValue> values, TubeCapModel m, Collector w)
    {
        m.UseRecord = RecordState(values, m, "ev");
        m.TrialRecord = RecordState(values, m, "ft");
        if (m.UseRecord.State == "stale") w.Warn("C-TCAP-EV-STALE", Phrase("C-TCAP-EV-STALE", RecordWhy(m.UseRecord)), "ev.st", "trial");
        if (m.UseRecord.State == "incomplete") w.Warn("C-TCAP-EV-INCOMPLETE", Phrase("C-TCAP-EV-INCOMPLETE", RecordWhy(m.UseRecord)), "ev.st", "trial");
        if (m.TrialRecord.State == "stale") w.Info("N-TCAP-FT-STALE", Phrase("N-TCAP-FT-STALE", RecordWhy(m.TrialRecord)), "ft.st", "trial");
        if (m.TrialRecord.State == "incomplete") w.Info("N-TCAP-FT-INCOMPLETE", Phrase("N-TCAP-FT-INCOMPLETE", RecordWhy(m.TrialRecord)), "ft.st", "trial");
    }

    /// <summary>
    /// Up and Dn round to steps of 1/s: 0.1 by default, or 0.01 with s=100. Eps keeps a value
    /// already on the grid from moving a step through floating error. Up(1.2) stays 1.2, while
    /// Up(1.21) gives 1.3 and Dn(2.39) gives 2.3.
    /// </summary>
    private static double Up(double v, double s = 10) => Math.Ceiling(v * s - Eps) / s;
    private static double Dn(double v, double s = 10) => Math.Floor(v * s + Eps) / s;
    private static TemplateNumberValue Num(double v) => new(v);

    /// <summary>
    /// Each entry is a message id, its message arguments and the patch to apply. An unknown gen or
    /// an unmet precondition leaves the list empty, and field is read only by "cornerBig".
    /// </summary>
    private static List<(string Gen, string[] Args, Dictionary<string, TemplateParameterValue> Patch)>
        Candidates(IReadOnlyDictionary<string, TemplateParameterValue> values, TubeCapModel m, string gen, string field)
    {
        double F(string k) => N(values, k);
        var list = new List<(string, string[], Dictionary<string, TemplateParameterValue>)>();
        var style = m.Style;
        bool cap = m.Cap, squared = m.Squared;
        var tube = m.Tube;
        var outer = cap ? tube.Out : tube.In;
        TubeCapProfile? fp = m.Fit;
        void add(string id, string[] args, params (string Key, TemplateParameterValue Value)[] pairs) =>
            list.Add((id, args, pairs.ToDictionary(p => p.Key, p => p.Value)));
        // Runs 60 halvings against the 0.31 threshold. When increasing is true, it returns the
        // smallest value in [lo, hi] whose margin reaches 0.31; otherwise it returns the largest
        // value that still does. If nothing passes in the increasing case, hi never moves and the
        // range end is returned. It relies on f being monotone over the range.
        double Bisect(Func<double, double> f, double lo, double hi, bool increasing)
        {
            for (var i = 0; i < 60; i++)
            {
                var mid = (lo + hi) / 2;
                if (f(mid) >= 0.31 == increasing) hi = mid;
                else lo = mid;
            }

            return increasing ? hi : lo;
        }
        // Join margin of a plug (CheckJoin's N): the hollow's clearance inside the chamfered seat
        // plate and inside the fit, for chamfer ch, wall w and plate p.
        double Lb(double ch, double w, TubeCapProfile p)
        {
            if (fp?.Offset(-w) is not { } hollow || p.Offset(-ch) is not { } seat) return double.NegativeInfinity;
            return Math.Min(TubeCapGeometry2D.Clearance(hollow, seat).Value, TubeCapGeometry2D.Clearance(hollow, fp).Value);
        }
        // The same margin for a seat plate reaching d beyond the tube's outside, current wall.
        double La(double d) => tube.Out?.Offset(d) is { } seat ? Lb(0, m.W, seat) : double.NegativeInfinity;
        switch (gen)
        {
            case "cNeg":
                // Clearance options are offered in order: 0.25, then 0.1, then 0.
                add("Fix.C-TCAP-C-NEG", [R(0.25, 2)], ("k.c", Num(0.25)));
                add("Fix.C-TCAP-C-NEG.3", [R(0.1, 2)], ("k.c", Num(0.1)));
                add("Fix.C-TCAP-C-NEG.2", [], ("k.c", Num(0)));
                break;
            case "plugDegen":
                add("Fix.C-TCAP-PLUG-DEGEN", [R(0.25, 2)], ("k.c", Num(0.25)));
                break;
            case "fitInterf":
                if (outer == null) break;
                // The cap's cavity grows by 0.25 and the plug's insert shrinks by 0.25 around the
                // tube outline, offered together with a derived fit and clearance 0.25.
                var shifted = outer.Offset(cap ? 0.25 : -0.25);
                if (shifted != null)
                    add("Fix.C-TCAP-FIT-INTERF", [Phrase(cap ? "part.cavity" : "part.insert"), shifted.Text()],
                        ("fit.by", new TemplateEnumValue("der")), ("k.c", Num(0.25)));

                // Round fits set cap diameter 2H+0.5 rounded up, or plug diameter 2H−0.5 rounded
                // down; H=10 gives 20.5 or 19.5. Round styles stop here.
                if (!squared)
                {
                    if (cap)
                        add("Fix.C-TCAP-FIT-INTERF.2", [R(Up(2 * outer.H + 0.5), 2)], ("fc.D", Num(Up(2 * outer.H + 0.5))));
                    else
                        add("Fix.C-TCAP-FIT-INTERF.3", [R(Dn(2 * outer.H - 0.5), 2)], ("fp.d", Num(Dn(2 * outer.H - 0.5))));
                    break;
                }

                if (fp == null) break;
                var d = Root2 - 1;
                if (!cap)
                {
                    // l is how far the fit's H sits inside the tube's, and n is l clamped to
                    // 0.05..0.25. r is solved from both H values, the outer R and n. With outer
                    // H=10, R=1 and fit H=9.9, n=0.1 and r=1+(−0.1414+0.1)/0.4142≈0.9 before
                    // rounding up to 0.01. It is offered only if l>0 and r is at most the fit's H.
                    var l = outer.H - fp.H;
                    var n = Math.Max(0.05, Math.Min(l, 0.25));
                    var r = outer.R + (Root2 * (fp.H - outer.H) + n) / d;
                    if (l > 0 && r <= fp.H) add("Fix.C-TCAP-FIT-INTERF.4", [R(Up(r, 100), 2), R(n, 2)], ("fp.r", Num(Up(r, 100))));
                    // The second plug option is a side size taken from hh, capped at outer H−0.25,
                    // doubled and rounded down to 0.01. It is offered only when larger than twice
                    // the fit's corner radius.
                    var hh = outer.H - outer.R + fp.R + (outer.R - fp.R - 0.25) / Root2;
                    var cc = Dn(2 * Math.Min(hh, outer.H - 0.25), 100);
                    if (cc > 2 * fp.R) add("Fix.C-TCAP-FIT-INTERF.5", [R(cc, 2), R(fp.R, 2)], ("fp.a", Num(cc)));
                }
                else
                {
                    // For the cap, l is how far the fit's H exceeds the tube's, and R2 is a corner
                    // radius offered when l>0 and R2≥0. The next option copies size and radius
                    // from the tube outline grown by 0.25.
                    var l = fp.H - outer.H;
                    var n = Math.Max(0.05, Math.Min(l, 0.25));
                    var R2 = (Root2 * fp.H - (outer.H - outer.R) * Root2 - outer.R - n) / d;
                    if (l > 0 && R2 >= 0) add("Fix.C-TCAP-FIT-INTERF.6", [R(Dn(R2, 100), 2), R(n, 2)], ("fc.R", Num(Dn(R2, 100))));
                    var p = outer.Offset(0.25);
                    add("Fix.C-TCAP-FIT-INTERF.7", [p!.Text()], ("fc.A", Num(Q10(p.Main))), ("fc.R", Num(Q10(p.R))));
                }
                break;
            case "cornerBig":
            {
                // The suggested radius is half the matching side: fc.R uses fc.A, fp.r uses fp.a,
                // and any other field uses pl.A. For example, fc.A=12.345 gives 6.17.
                var m2 = field == "fc.R" ? F("fc.A") / 2 : field == "fp.r" ? F("fp.a") / 2 : F("pl.A") / 2;
                add("Fix.C-TCAP-CORNER-BIG", [Label(field), R(Dn(m2, 100), 2)], (field, Num(Dn(m2, 100))));
                break;
            }
            case "deriveNeedTube":
            {
                // Either turn the tube on, or switch to a free fit built from the style's two free
                // keys. Square styles use half the first key and the second key; round styles use
                // a circle of half the first.
                if (!tube.Use) add("Fix.C-TCAP-DERIVE-NEED-TUBE", [], ("t.use", new TemplateBooleanValue(true)));
                var fk = TubeCapTemplateDefinition.FreeKeys(style);
                var pr = squared ? TubeCapProfile.Rounded(F(fk[0]) / 2, F(fk[1])) : TubeCapProfile.Circle(F(fk[0]) / 2);
                add("Fix.C-TCAP-DERIVE-NEED-TUBE.2", [pr.Text()], ("fit.by", new TemplateEnumValue("free")));
                break;
            }
            case "plateNeedTube":
                if (!tube.Use) add("Fix.C-TCAP-PLATE-NEED-TUBE", [], ("t.use", new TemplateBooleanValue(true)));
                // Freezes the plate as fixed at its current size, quoted as A and R for square
                // styles or D for round ones.
                add("Fix.C-TCAP-PLATE-NEED-TUBE.2", [squared ? R(F("pl.A"), 2) + "／R" + R(F("pl.R"), 2) : "Ø" + R(F("pl.D"), 2)],
                    ("pl.by", new TemplateEnumValue("fix")));
                break;
            case "wallThin":
                add("Fix.C-TCAP-WALL-THIN", [R(1.2, 2)], ("k.w", Num(1.2)));
                add("Fix.C-TCAP-WALL-THIN.2", [R(2, 2)], ("k.w", Num(2)));
                break;
            case "endThin":
                add("Fix.C-TCAP-END-THIN", [R(1.2, 2)], ("k.tb", Num(1.2)));
                add("Fix.C-TCAP-END-THIN.2", [R(2, 2)], ("k.tb", Num(2)));
                break;
            case "leadLong":
                // The lead length is a quarter of k.L rounded down to 0.1, so k.L=10 gives 2.5.
                add("Fix.C-TCAP-LEAD-LONG", [R(Dn(F("k.L") / 4), 2)], ("ld.a", Num(Dn(F("k.L") / 4))));
                break;
            case "leadThin":
            {
                // The lead radius must leave 0.8 of wall, so k.w=2 gives rmax=1.2. Below 0.02 only
                // the other two options are offered: lead off, or wall raised to ld.r+0.8 rounded
                // up.
                double rmax = Dn(F("k.w") - 0.8, 100);
                if (rmax >= 0.02) add("Fix.C-TCAP-LEAD-THIN", [R(rmax, 2), R(0.8, 2)], ("ld.r", Num(rmax)));
                add("Fix.C-TCAP-LEAD-THIN.2", [], ("ld.on", new TemplateBooleanValue(false)));
                add("Fix.C-TCAP-LEAD-THIN.3", [R(Up(F("ld.r") + 0.8), 2)], ("k.w", Num(Up(F("ld.r") + 0.8))));
                break;
            }
            case "roundOver":
                // On a cap, the edge radius is capped at the end thickness. On a plug, the edge
                // radius and the chamfer are each offered as k.tb minus the other, floored at 0.
                // The last option raises k.tb to their sum. For example, tb=2, ch=0.5 and er=1.8
                // give er 1.5, ch 0.2 and tb 2.3.
                if (cap) add("Fix.C-TCAP-ROUND-OVER", [R(Dn(F("k.tb"), 100), 2)], ("k.er", Num(Dn(F("k.tb"), 100))));
                else
                {
                    var er = Math.Max(0, Dn(F("k.tb") - F("pl.ch"), 100));
                    var cc = Math.Max(0, Dn(F("k.tb") - F("k.er"), 100));
                    add("Fix.C-TCAP-ROUND-OVER.2", [R(er, 2)], ("k.er", Num(er)));
                    add("Fix.C-TCAP-ROUND-OVER.3", [R(cc, 2)], ("pl.ch", Num(cc)));
                }

                add("Fix.C-TCAP-ROUND-OVER.4", [R(Up(F("k.er") + (cap ? 0 : F("pl.ch"))), 2)], ("k.tb", Num(Up(F("k.er") + (cap ? 0 : F("pl.ch"))))));
                break;
            case "noCavity":
                if (fp == null) break;
                // The wall is set to the fit's H−1 rounded down to 0.1, offered only from 1.2 up;
                // the negated test also drops NaN.
                var cv = Dn(fp.H - 1);
                if (!(cv >= 1.2)) break;
                add("Fix.C-TCAP-NO-CAVITY", [R(cv, 1)], ("k.w", Num(cv)));
                break;
            case "noSeat":
            {
                // Without a tube outline, only the chamfer option below can appear. A fixed plate
                // is grown 1 past the outline (2H+2 rounded up when round), or switched to an
                // extension of 1; an extended plate gets its extension set to 1.
                var o = tube.Out;
                if (o != null)
                {
                    if (E(values, "pl.by") == "fix")
                    {
                        if (squared)
                        {
                            var q = o.Offset(1);
                            add("Fix.C-TCAP-SEAT-NONE", [q!.Text()], ("pl.A", Num(Q10(q.Main))), ("pl.R", Num(Q10(q.R))));
                        }
                        else
                        {
                            add("Fix.C-TCAP-SEAT-NONE.2", [R(Up(2 * o.H + 2), 2)], ("pl.D", Num(Up(2 * o.H + 2))));
                        }

                        add("Fix.C-TCAP-SEAT-NONE.3", [R(1, 2)], ("pl.by", new TemplateEnumValue("ext")), ("pl.e", Num(1)));
                    }
                    else
                    {
                        add("Fix.C-TCAP-SEAT-NONE.4", [R(1, 2)], ("pl.e", Num(1)));
                    }
                }

                if (!cap && F("pl.ch") > 0)
                    add("Fix.C-TCAP-SEAT-NONE.5", [], ("pl.ch", Num(0)));
                break;
            }
            case "join":
            {
                // The join fixes apply only to plugs and need both a plate and a fit profile.
                // Every search compares Lb or La with 0.31.
                if (cap) break;
                var p = m.Plate;
                if (p == null || fp == null) break;
                // If the joint passes with no chamfer, two options follow: the largest chamfer up
                // to the current one that keeps the margin (rounded down to 0.1), and chamfer 0.
                bool fits = m.Ch > Eps && Lb(0, m.W, p) >= 0.31;
                if (fits)
                {
                    var kk = Dn(Bisect(x => Lb(x, m.W, p), 0, m.Ch, false));
                    add("Fix.C-TCAP-JOIN-NONE", [R(kk, 2), R(Lb(kk, m.W, p), 2)], ("pl.ch", Num(kk)));
                    add("Fix.C-TCAP-JOIN-NONE.2", [], ("pl.ch", Num(0)));
                }

                // The wall search runs from the current wall up to the fit's H−0.05, only when
                // that upper end passes. It returns the smallest passing wall, rounded up.
                var ub = fp.H - 0.05;
                if (Lb(m.Ch, ub, p) >= 0.31)
                {
                    var ww = Up(Bisect(x => Lb(m.Ch, x, p), m.W, ub, true));
                    add("Fix.C-TCAP-JOIN-NONE.3", [R(ww, 2)], ("k.w", Num(ww)));
                }

                // A fixed plate searches a value in a span of 60 above the plate's H and doubles
                // it into pl.A or pl.D. An extended plate searches upward from pl.e, with the
                // chamfer subtracted before La is checked.
                if (E(values, "pl.by") == "fix")
                {
                    if (squared)
                    {
                        var lb = Bisect(x => La(2 * p.R + 2 * x), p.H, p.H + 60, true);
                        add("Fix.C-TCAP-JOIN-NONE.5", [R(Up(2 * lb), 2), R(p.R, 2)], ("pl.A", Num(Up(2 * lb))));
                    }
                    else
                    {
                        var dd = Up(2 * Bisect(x => La(x + 2), p.H, p.H + 60, true));
                        add("Fix.C-TCAP-JOIN-NONE.4", [R(dd, 2)], ("pl.D", Num(dd)));
                    }
                }
                else
                {
                    var o = tube.Out;
                    if (o == null) break;
                    var r = Bisect(x => La(Math.Max(0, x - F("pl.ch"))), F("pl.e"), F("pl.e") + 60, true);
                    add("Fix.C-TCAP-JOIN-NONE.6", [R(Up(r), 2)], ("pl.e", Num(Up(r))));
                }

                break;
            }
            case "notSeated":
            {
                // With a known t.ls, k.L becomes ls−k.ax rounded down, offered only above the lead
                // length (if the lead is on) plus 0.5. For example, ls=20, ax=5 and a lead of 2
                // give 15, which is above 2.5 and so offered.
                if (Known(values, "t.ls"))
                {
                    var ls = F("t.ls");
                    var lr = Dn(ls - F("k.ax"));
                    if (double.IsFinite(lr) && lr > (B(values, "ld.on") ? F("ld.a") : 0) + 0.5)
                        add("Fix.C-TCAP-NOT-SEATED", [R(lr, 1), R(ls, 2), R(F("k.ax"), 2)], ("k.L", Num(lr)));
                }

                // Turns the tube off and replaces what depended on it with current values. A
                // derived fit becomes free keys from the current profile, and a plug's extended
                // plate becomes fixed at its current size.
                var pairs = new List<(string, TemplateParameterValue)> { ("t.use", new TemplateBooleanValue(false)) };
                if (E(values, "fit.by") == "der" && fp != null)
                {
                    pairs.Add(("fit.by", new TemplateEnumValue("free")));
                    pairs.AddRange(FreeSet(style, fp).Select(p => (p.Key, p.Value)));
                }

                if (!cap && E(values, "pl.by") == "ext")
                {
                    var p = m.Plate;
                    if (p != null)
                    {
                        pairs.Add(("pl.by", new TemplateEnumValue("fix")));
                        if (squared)
                        {
                            pairs.Add(("pl.A", Num(Q10(p.Main))));
                            pairs.Add(("pl.R", Num(Q10(p.R))));
                        }
                        else
                        {
                            pairs.Add(("pl.D", Num(Q10(p.Main))));
                        }
                    }
                }

                add("Fix.C-TCAP-NOT-SEATED.2", [fp?.Text() ?? "—"], pairs.ToArray());
                break;
            }
        }

        return list;
    }
}
