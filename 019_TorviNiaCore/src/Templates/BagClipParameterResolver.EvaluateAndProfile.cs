/*
 * Evaluates bag-clip parameter values into a model in gated stages: a mechanical validation gate,
 * per-field checks, a length gate, a style-specific builder, then a fixed run of checks. Each
 * stage records diagnostics on the model through a collector, and a failing stage returns the
 * model early. For the elastic style, the builder fills loop, jaw and grip dimensions on the
 * model, and those feed the outline, the opening transform and the clamp analysis. A separate
 * evidence part quantizes key values into a snapshot and hashes it, so a stored record can be
 * reported as unverified, current or stale.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// The bag-clip resolver: turns parameter values into a deterministic solid model, with diagnostics.
/// </summary>
public static partial class BagClipParameterResolver
{
    /// <summary>Resolve a value map (as <see cref="TemplateParameterValidator.Validate"/> keys) into
    /// a deterministic model.</summary>
    public static BagClipModel Evaluate(IReadOnlyDictionary<string, TemplateParameterValue> values,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(values);

        // Mechanical validation first: a skeleton carrying Validator codes, no geometry.
        IReadOnlyList<TemplateValidationIssue> local = TemplateParameterValidator.Validate(BagClipTemplateDefinition.Definition, values).Issues;
        // Every unknown key is gathered because the reported issue carries their count as well as
        // the first key.
        TemplateValidationIssue[] unknown = [.. local.Where(i => i.Code == "unknown")];
        // Missing is judged by key presence alone: the first definition parameter with no entry in
        // the map, whatever the validator said.
        TemplateParameterDescriptor? missing = BagClipTemplateDefinition.Definition.Parameters.FirstOrDefault(p => !values.ContainsKey(p.Id));
        // Length issues are not part of this gate; they are handled after the field checks, where
        // the style decides their severity.
        TemplateValidationIssue? mechanical = local.FirstOrDefault(i => i.Code is "type" or "allowlist" or "required" or "finite");
        if (unknown.Length > 0 || missing is not null || mechanical is not null)
        {
            // The early model carries only a style, falling back to S01 when the supplied style is
            // absent, not an enum, or not in Styles.
            BagClipModel broken = new()
            {
                Style = values.GetValueOrDefault("style") is TemplateEnumValue e && BagClipTemplateDefinition.Styles.Contains(e.Value)
                    ? e.Value : "S01",
            };
            // Only one issue is added: unknown keys take precedence over incompleteness.
            if (unknown.Length > 0)
            {
                broken.Issues.Add(new(unknown[0].ParameterId, "C-BGC-TPL-UNKNOWN", Phrase("C-BGC-TPL-UNKNOWN", unknown.Length, unknown[0].ParameterId)));
            }
            else
            {
                // The null-forgiving operator holds because reaching here with no unknowns and no
                // missing parameter means the mechanical issue was found.
                broken.Issues.Add(new(missing?.Id ?? mechanical!.ParameterId, "C-BGC-INCOMPLETE", Phrase("C-BGC-INCOMPLETE")));
            }
            // The context has no geometry to point at, so it carries nulls and NaN.
            broken.Contexts.Add(new BagClipIssueContext(null, null, null, double.NaN));
            return broken;
        }

        string style = E(values, "style");
        BagClipModel m = new() { Style = style };
        // Errors, warnings and infos all go through this collector, which writes into m; later
        // stages read its Any flag.
        BagClipParameterResolver.Collector w = new(m);

        // --- Field-local: every enabled value physically possible (mechanical validation ran in the gate).
        IReadOnlyList<string> activeKeys = BagClipParameterResolver.ActiveKeys(values);
        // Only active fields can produce blocking C-FIELD errors here.
        foreach ((string key, string text) in BagClipParameterResolver.FieldErrors(values, activeKeys))
        {
            w.Error("C-FIELD", "「" + Label(key) + "」" + text, key, null);
        }
        HashSet<string> activeSet = new(activeKeys, StringComparer.Ordinal);
        // Number keys that are inactive and not derived are still checked, but a failure only
        // becomes a dormant record and an info, never an error.
        foreach ((string key, string text) in BagClipParameterResolver.FieldErrors(values,
            BagClipTemplateDefinition.NumberKeys.Where(k => !activeSet.Contains(k)
                && !BagClipTemplateDefinition.DerivedKeys.Contains(k))))
        {
            m.Dormant.Add(new(key, "C-FIELD", "「" + Label(key) + "」" + text));
            w.Info("N-BGC-DORMANT-FIELD", Phrase("N-BGC-DORMANT-FIELD", Label(key), text), key);
        }
        // A length issue blocks only for style S03; for other styles it is reported as dormant.
        // The limit shown falls back to 500 when the descriptor has no MaxLength.
        foreach (var issue in local.Where(i => i.Code == "length"))
        {
            int maxLength = BagClipTemplateDefinition.Definition.Parameters.First(p => p.Id == issue.ParameterId).MaxLength ?? 500;
            string text = Phrase("field.length", maxLength);
            if (style == "S03")
            {
                w.Error("C-FIELD", "「" + Label(issue.ParameterId) + "」" + text, issue.ParameterId, null);
            }
            else
            {
                w.Info("N-BGC-DORMANT-FIELD", Phrase("N-BGC-DORMANT-FIELD", Label(issue.ParameterId), text), issue.ParameterId);
            }
        }
        // When the collector reports anything after the field stage, the model is returned without
        // bag, length or geometry.
        if (w.Any)
        {
            return m;
        }
        token.ThrowIfCancellationRequested();

        // Bag and Length must be stored on m before building, because the builders and checks read
        // m.Bag! and m.Length!.
        BagClipBag bag = BagOf(values);
        m.Bag = bag;
        BagClipLength len = LengthOf(values);
        m.Length = len;
        CheckBag(values, m, w);

        // --- Length geometry gate.
        if (!(len.Le > 0))
        {
            // Reached when the effective length is zero, negative or NaN, since the negated
            // comparison is also true for NaN.
            if (len.By == "total")
            {
                // When the effective length was derived from the total, the message shows total, K
                // and effective length rounded to two places.
                w.Error("C-BGC-LEN-DERIVED", Phrase("C-BGC-LEN-DERIVED", R(len.Lt, 2), R(len.K, 2), R(len.Le, 2)),
                    "len.Lt", null);
            }
            else
            {
                w.Error("C-BGC-LEN-DERIVED", Phrase("C-BGC-LEN-DERIVED.2"), "len.Le", null);
            }
            return m;
        }
        // A positive effective length can still come with a non-finite K or total; such a length
        // is not treated as closed.
        bool closed = double.IsFinite(len.K) && double.IsFinite(len.Lt);
        if (!closed)
        {
            // For S03 a non-finite length is reported as a loop too small, quoting Dl/2 − tl; for
            // example Dl = 10 and tl = 1.5 gives 3.5.
            if (style == "S03")
            {
                w.Error("C-BGC-LOOP-SMALL", Phrase("C-BGC-LOOP-SMALL", R(N(values, "e.Dl") / 2 - N(values, "e.tl"), 2)),
                    "e.Dl", new BagClipIssueContext(null, "loopSmall", null, double.NaN));
                return m;
            }
            w.Error("C-BGC-CALC-NAN", Phrase("C-BGC-CALC-NAN"), "len.Le", null);
            return m;
        }
        // Any style other than S01 and S02 is built as the elastic clip.
        bool built = style switch
        {
            "S01" => BuildRod(values, m, w),
            "S02" => BuildSlide(values, m, w),
            _ => BuildElastic(values, m, w),
        };
        // A failed build has already recorded its errors, and the later checks would need geometry
        // that was not set.
        if (!built)
        {
            return m;
        }
        token.ThrowIfCancellationRequested();
        // The cross check runs only for models flagged Two.
        if (m.Two)
        {
            CheckCross(m, w);
        }
        CheckCover(values, m, w);
        token.ThrowIfCancellationRequested();
        CheckPath(m, w, token);
        CheckSpace(values, m, w);
        // When the finite check fails the parts are cleared, so no non-finite geometry leaves, but
        // the diagnostics stay on the model.
        if (!CheckFinite(m, w))
        {
            m.Parts.Clear();
            return m;
        }
        CheckConnected(m, w);
        Finish(values, m, w);
        return m;
    }

    private static bool BuildElastic(IReadOnlyDictionary<string, TemplateParameterValue> values, BagClipModel m, BagClipParameterResolver.Collector w)
    {
        BagClipBag bag = m.Bag!;
        BagClipLength len = m.Length!;
        double a = N(values, "e.W");
        double g0 = N(values, "e.g0");
        double ta = N(values, "e.ta");
        double tl = N(values, "e.tl");
        double gl = N(values, "e.gl");
        double gf = N(values, "e.gf");
        double go = N(values, "e.go");
        double toe = N(values, "e.toe");
        (double lo, double li, double r, double h, double b, double ox0, bool lok) = Root(values);
        // The jaw starts at the root offset ox0 and is followed by the grip; for example ox0 = 6,
        // Le = 40 and gl = 15 give jaw end 46 and body length 61.
        double jawS = ox0, jawE = jawS + len.Le, body = jawE + gl;
        m.JawWidth = a; m.G0 = g0; m.Toe = toe; m.ArmThickness = ta; m.LoopWall = tl;
        m.GripLength = gl; m.GripFlare = gf; m.DemoOpen = go;
        m.LoopOuter = lo; m.LoopInner = li; m.RootRadius = r; m.RootHalf = h; m.LoopCenter = b;
        m.JawStart = jawS; m.JawEnd = jawE; m.BodyLength = body;
        // The outer loop radius must exceed the root half-width plus the arm thickness by more
        // than 0.2 mm; for example lo = 5, h = 3 and ta = 1.5 passes, since 5 > 4.7.
        if (!lok || !(lo > h + ta + 0.2))
        {
            if (!lok)
            {
                w.Error("C-BGC-LOOP-SMALL", Phrase("C-BGC-LOOP-SMALL", R(li, 2)), "e.Dl", new BagClipIssueContext(null, "loopSmall", null, double.NaN));
            }
            else
            {
                // The message compares diameters: twice the loop radius against twice h + ta.
                w.Error("C-BGC-LOOP-SMALL", Phrase("C-BGC-LOOP-SMALL.2", R(2 * lo, 2), R(2 * (h + ta), 2)), "e.Dl", new BagClipIssueContext(null, "loopSmall", null, double.NaN));
            }
            return false;
        }
        // The thin-wall checks use a 1.2 mm minimum with an Eps tolerance; they record errors but
        // do not stop the build.
        if (tl < 1.2 - Eps)
        {
            w.Error("C-BGC-LOOP-THIN", Phrase("C-BGC-LOOP-THIN", R(tl, 2), R(1.2, 2)), "e.tl", new BagClipIssueContext(null, "wallThin", null, double.NaN));
        }
        if (ta < 1.2 - Eps)
        {
            w.Error("C-BGC-ARM-THIN", Phrase("C-BGC-ARM-THIN", R(ta, 2), R(1.2, 2)), "e.ta", new BagClipIssueContext(null, "wallThin", null, double.NaN));
        }
        (CadVector2[] profile, IReadOnlyList<CadVector2[]> holes) = Profile(m);
        m.Profile = profile;
        m.Parts.Add(PartY("body", "body", profile, 0, a, holes, false, 0));
        m.HneedValue = a + 2;
        m.ClampDepth = a;
        // The opening and clamp analysis runs only when a bag is in use.
        if (bag.Use)
        {
            CheckOpening(m, w);
        }
        // The space height is the larger of the loop diameter and the open height at the
        // demonstrated opening.
        m.Space = new BagClipSpace(Math.Max(2 * lo, m.OpenHeight(go)), "elastic", null);
        m.Segment = (jawS, jawE);
        return true;
    }

    private static void CheckOpening(BagClipModel m, BagClipParameterResolver.Collector w)
    {
        BagClipBag b = m.Bag!;
        double jawS = m.JawStart, jawE = m.JawEnd, cx = m.LoopCenter, go = m.DemoOpen, T = b.T;
        // The bag span is centred on the jaw midpoint; for example a jaw from 6 to 46 with bag
        // width 20 gives 16 to 36.
        double bx0 = (jawS + jawE) / 2 - b.W / 2, bx1 = bx0 + b.W;
        m.BagSpan = new ValueTuple<double, double>(bx0, bx1);
        double j0 = Math.Max(jawS, cx + 1e-6), j1 = jawE;
        // The band spans the whole bag width, zones are offset from the bag start, and the zip
        // counts only when it starts within the jaw width.
        List<BagClipFeature> fs =
        [
            m.Rx(bx0, bx1, T, "band"),
            .. b.Zones.Select(z => m.Rx(bx0 + z.U0, bx0 + z.U1, z.T, z.Kind)),
        ];
        if (b.Zip is { } zip && zip.Y0 < m.JawWidth)
        {
            fs.Add(m.Rx(bx0, bx1, zip.T, "zip"));
        }
        double g = double.NegativeInfinity, h = double.PositiveInfinity;
        BagClipFeatureEnd? gi = null, hi = null;
        List<BagClipFeature> unknown = [];
        foreach (BagClipFeature f in fs)
        {
            // Spans with X1 not above X0 − Eps, including NaN ends, are skipped.
            if (!(f.X1 > f.X0 - Eps))
            {
                continue;
            }
            // Features with no thickness cannot be measured; they are listed as unknown and kept
            // out of both extremes.
            if (!f.T.HasValue)
            {
                unknown.Add(f);
                continue;
            }
            // Both ends of each feature are tried: g keeps the largest required opening and gi its
            // end, while h keeps the smallest free gap minus thickness and hi its end.
            foreach (double x in new[] { f.X0, f.X1 })
            {
                double v = m.Rxn(f, x);
                // The 1e-12 margin means that on a tie the earlier feature end stays the governing
                // one.
                if (v > g + 1e-12)
                {
                    g = v;
                    gi = new(f, x, m.Rxo(x));
                }
                double v2 = m.GFree(x) - f.T!.Value;
                if (v2 < h)
                {
                    h = v2;
                    hi = new(f, x, m.Rxo(x));
                }
            }
        }
        // With no measurable feature g stays −∞ and is reset to zero.
        if (!double.IsFinite(g))
        {
            g = 0;
        }
        // tB is how far the governing feature's thickness exceeds the free gap at its end.
        double tB = gi is { } gg ? gg.T - m.GFree(gg.X) : 0;
        // The conflict key is the governing feature's kind, or open when nothing governs or the
        // band governs.
        string ck = gi is { Feature.Kind: not "band" } gga ? gga.Feature.Kind : "open";
        m.Open = new(Math.Max(0, g), gi, tB, unknown, fs, ck);
        // Shortfall uses a 5e-4 tolerance: a required opening above the demonstrated opening
        // records a conflict and its final key.
        if (g > go + 5e-4 && gi is { } ggo)
        {
            m.Conflicts.Add(new("open", null, null, null));
            m.FinalKeys.Add(ck);
            w.Error("C-BGC-OPEN-SHORT", Phrase("C-BGC-OPEN-SHORT", EndName(ggo.End), R(ggo.X, 1),
                FeatureName(ggo.Feature, b), R(ggo.T, 3), R(m.GFree(ggo.X), 3), R(tB, 3), R(g, 3), R(go, 3), R(g - go, 3)),
                "e.go", new BagClipIssueContext(["e.g0", "e.toe"], "openShort", ck, double.NaN));
        }
        // Any positive required opening is a press; the pass then finds, at that opening, the
        // feature end with the deepest penetration.
        if (g > 5e-4 && gi is { } gg2)
        {
            double mt = double.NegativeInfinity;
            BagClipFeatureEnd? best = null;
            foreach (BagClipFeature f in fs)
            {
                if (!f.T.HasValue || !(f.X1 > f.X0 - Eps))
                {
                    continue;
                }
                foreach (double x in new[] { f.X0, f.X1 })
                {
                    double pen = m.GAt(x, g) - f.T.Value;
                    if (pen > mt)
                    {
                        mt = pen;
                        best = new(f, x, m.Rxo(x));
                    }
                }
            }
            // nom marks that the press fits within the demonstrated opening.
            bool nom = g <= go + 5e-4;
            m.Clamp = new("press", g, gg2, tB, mt, best, double.NaN, null, nom);
            // The penetration end is named only when it exceeds 5e-3; the four phrase keys come
            // from this flag and nom.
            bool atx = mt > 5e-3 && best is not null;
            string ce = atx
                ? (nom ? "N-BGC-CLAMP-PRESS.2" : "N-BGC-CLAMP-PRESS")
                : (nom ? "N-BGC-CLAMP-PRESS.4" : "N-BGC-CLAMP-PRESS.3");
            string cf = atx
                ? Phrase(ce, R(g, 3), EndName(gg2.End), R(gg2.X, 1), FeatureName(gg2.Feature, b), R(tB, 3), R(mt, 3), EndName(best!.End), R(best.X, 1))
                : Phrase(ce, R(g, 3), EndName(gg2.End), R(gg2.X, 1), FeatureName(gg2.Feature, b), R(tB, 3));
            w.Warn("N-BGC-CLAMP-PRESS", cf, "e.g0", null);
        }
        else if (h > 5e-4 && hi is { } choi)
        {
            // With no press but a positive smallest clearance the state is a gap, measured at the
            // tightest end.
            m.Clamp = new("gap", 0, null, 0, h, null, h, choi, true);
            w.Warn("N-BGC-CLAMP-GAP", Phrase("N-BGC-CLAMP-GAP", R(h, 3), EndName(choi.End), R(choi.X, 1)), "e.g0", null);
        }
        else
        {
            // Otherwise the jaws touch; with no measured end the message uses the mid name and a
            // dash.
            m.Clamp = new("touch", 0, null, 0, 0, null, 0, hi, true);
            w.Info("N-BGC-CLAMP-TOUCH", hi is { } choa
                ? Phrase("N-BGC-CLAMP-TOUCH", EndName(choa.End), R(choa.X, 1))
                : Phrase("N-BGC-CLAMP-TOUCH", EndName("mid"), "—"), "e.g0");
        }
        // Unknown features get one label for zips and one for all others, with duplicates removed;
        // the target parameter follows the first unknown feature.
        if (unknown.Count > 0)
        {
            w.Info("N-BGC-OPEN-UNKNOWN", Phrase("N-BGC-OPEN-UNKNOWN", string.Join(
                "、", unknown.Select(f => f.Kind == "zip" ? "滑片挡肩" : "胸片装饰段").Distinct())), unknown[0].Kind == "zip" ? "edge.zT" : "edge.sT");
        }
    }

    /// <summary>Outline in millimetres: the outer contour and the counter-clockwise holes.</summary>
    public static (CadVector2[] Outer, IReadOnlyList<CadVector2[]> Holes) Profile(BagClipModel m)
    {
        double g0 = m.G0, ta = m.ArmThickness, gf = m.GripFlare;
        double lo = m.LoopOuter, li = m.LoopInner, r = m.RootRadius, h = m.RootHalf, b = m.LoopCenter;
        double jawS = m.JawStart, jawE = m.JawEnd, body = m.BodyLength;
        // armO is the outer edge height of each arm above the centreline.
        double armO = h + ta;
        // rxL is where the arm's outer line meets the outer loop circle; for example b = 0, lo = 5
        // and armO = 3 gives 4. The Max(0, …) keeps the root real when armO exceeds lo.
        double rxL = b + Math.Sqrt(Math.Max(0, lo * lo - armO * armO));
        // Clamping to 1 keeps Asin in its domain when the arm is as thick as the loop.
        double roofAnArm = Math.Asin(Math.Min(1, armO / lo));
        CadVector2 rs = new(jawS, h + r);
        double rc = Math.Atan2(rs.Y, rs.X - b);
        // The root fillet is a six-segment quarter arc of radius r centred at (jawS, h + r); with
        // no radius it collapses to the corner point (jawS, h).
        CadVector2[] roofL = r > Eps
            ? BagClipPolygons.Arc(rs.X, rs.Y, r, rc + Math.PI, Math.PI * 1.5, 6)
            : [new(jawS, h)];
        // yAn is the inner-loop angle where the inner contour meets the root, taken from the
        // fillet centre or from h when there is no fillet.
        double yAn = r > Eps ? rc : Math.Asin(Math.Min(1, h / li));
        List<CadVector2> a =
        [
            new(body, g0 / 2 + ta + gf),
            new(jawE, g0 / 2 + ta),
        ];
        // The jaw-start corner is needed only when the outer loop meets the arm line before the
        // jaw starts.
        if (rxL < jawS - 1e-6)
        {
            a.Add(new(jawS, armO));
        }
        a.Add(new(Math.Min(rxL, jawE), armO));
        List<CadVector2> o = [.. a];
        // Thirty-nine interior points sweep the outer circle from the upper arm angle round to the
        // lower one.
        for (int i = 1; i < 40; i++)
        {
            double th = roofAnArm + (Math.PI * 2 - 2 * roofAnArm) * i / 40;
            o.Add(new(b + lo * Math.Cos(th), lo * Math.Sin(th)));
        }
        // The upper arm points, mirrored and reversed, run back along the lower arm's outer edge.
        foreach (CadVector2 p in Enumerable.Reverse(a))
        {
            o.Add(new(p.X, -p.Y));
        }
        // The lower grip and jaw inner edges lead back toward the root.
        o.Add(new(body, -(g0 / 2 + gf)));
        o.Add(new(jawE, -g0 / 2));
        foreach (CadVector2 p in Enumerable.Reverse(roofL))
        {
            o.Add(new(p.X, -p.Y));
        }
        // The inner loop is traversed in the opposite direction, from 2π − yAn down to yAn.
        for (int i = 1; i < 40; i++)
        {
            double th = Math.PI * 2 - yAn - (Math.PI * 2 - 2 * yAn) * i / 40;
            o.Add(new(b + li * Math.Cos(th), li * Math.Sin(th)));
        }
        // The upper fillet and the upper inner jaw and grip points close the contour back at its
        // start.
        o.AddRange(roofL);
        o.Add(new(jawE, g0 / 2));
        o.Add(new(body, g0 / 2 + gf));
        CadVector2[] outer = BagClipPolygons.Clean(o);

        List<CadVector2[]> holes = [];
        // The ring pieces start just past both angles, so they stay clear of the arm junctions.
        double yMax = Math.Max(roofAnArm, yAn) + 1e-6;
        const int n = 18;
        // The ring between inner and outer radius is split into 18 quadrilaterals.
        for (int i = 0; i < n; i++)
        {
            double t0 = yMax + (Math.PI * 2 - 2 * yMax) * i / n;
            double t1 = yMax + (Math.PI * 2 - 2 * yMax) * (i + 1) / n;
            holes.Add(
            [
                new(b + li * Math.Cos(t0), li * Math.Sin(t0)),
                new(b + li * Math.Cos(t1), li * Math.Sin(t1)),
                new(b + lo * Math.Cos(t1), lo * Math.Sin(t1)),
                new(b + lo * Math.Cos(t0), lo * Math.Sin(t0)),
            ]);
        }
        // ra sits 0.4 mm inside the inner circle's x at the starting angle.
        double ra = b + li * Math.Cos(yMax) - 0.4;
        // For each side, one quadrilateral spans the arm from the root to the jaw end, and a
        // second spans the grip from the jaw end to the body end.
        foreach (int s in new[] { 1, -1 })
        {
            holes.Add(
            [
                new(ra, s * h),
                new(jawE, s * g0 / 2),
                new(jawE, s * (g0 / 2 + ta)),
                new(ra, s * (h + ta)),
            ]);
            holes.Add(
            [
                new(jawE, s * g0 / 2),
                new(body, s * (g0 / 2 + gf)),
                new(body, s * (g0 / 2 + ta + gf)),
                new(jawE - 0.4, s * (g0 / 2 + ta)),
            ]);
        }
        // Each hole is passed through CounterClockwise before it is returned.
        return (outer, [.. holes.Select(BagClipPolygons.CounterClockwise)]);
    }

    /// <summary>The demonstrated outline after the dynamic opening transform; static outline remains the complete outline.</summary>
    public static CadVector2[] DeformedProfile(BagClipModel m, double open)
    {
        // A zero, negative or NaN opening, or an empty profile, returns the static outline
        // unchanged.
        if (!(open > Eps) || m.Profile.Length == 0)
        {
            return m.Profile;
        }
        // k is the slope that moves each jaw half by open/2 at the jaw end; for example open = 4,
        // jaw end 46 and centre 6 give k = 0.05.
        double k = open / 2 / (m.JawEnd - m.LoopCenter);
        double cx = m.LoopCenter;
        // Points left of the loop centre stay fixed; upper points move up and lower points down,
        // in proportion to their distance past the centre, and points on y = 0 count as upper.
        return [.. m.Profile.Select(q => q.X <= cx ? q : new CadVector2(q.X, q.Y + ((q.Y >= 0 ? 1 : -1) * k * (q.X - cx))))];
    }

    /// <summary>
    /// Values follow EvidenceKeys order: the style as text, the two lengths from LengthOf, and
    /// every other key as a number.
    /// </summary>
    private static IEnumerable<(string Key, string Text)> EvidenceValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        BagClipLength len = LengthOf(values);
        foreach (string k in EvidenceKeys)
        {
            string f = k switch
            {
                "style" => E(values, "style"),
                "len.eff" => Quantize(len.Le),
                "len.total" => Quantize(len.Lt),
                _ => Quantize(N(values, k)),
            };
            yield return (k, f);
        }
    }

    /// <summary>
    /// Values are rounded to three decimals in invariant culture, so 12.34567 becomes 12.346;
    /// non-finite values become nan.
    /// </summary>
    private static string Quantize(double v) => double.IsFinite(v)
        ? (Math.Round(v * 1000) / 1000).ToString("0.###", CultureInfo.InvariantCulture)
        : "nan";

    /// <summary>The quantized evidence vector as one stable string.</summary>
    public static string EvidenceSnapshot(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        string.Join(';', EvidenceValues(values).Select(p => p.Key + "=" + p.Text));

    /// <summary>SHA-256 over the versioned evidence vector, as lowercase hex.</summary>
    public static string EvidenceSignature(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("F16ev|geo" + 1.ToString(CultureInfo.InvariantCulture) + "|" + EvidenceSnapshot(values))));

    /// <summary>The 3-state evidence projection: `unverified` when nothing is recorded;
    /// `record` when the stored signature matches the live one; `stale` when it does not, with up to
    /// three changed keys.</summary>
    public static BagClipEvidence EvidenceState(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Any stored state other than rec means nothing is recorded.
        if (E(values, "ev.st") != "rec")
        {
            return new("unverified", Array.Empty<string>());
        }
        // A match with the freshly computed signature means the recorded evidence still holds.
        if (T(values, "ev.sig") == EvidenceSignature(values))
        {
            return new("record", Array.Empty<string>());
        }
        // The stored snapshot is parsed back into key/value pairs, and entries without an equals
        // sign are dropped; a repeated key in the stored text makes ToDictionary throw.
        Dictionary<string, string> old = T(values, "ev.geo").Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1], StringComparer.Ordinal);
        // Keys missing from the stored snapshot count as changed, and at most the first three in
        // evidence order are kept. The list can be empty when the signature differs but every
        // value matches, and then the change text falls back to a generic phrase.
        string[] changed = [.. EvidenceValues(values).Where(p => !old.TryGetValue(p.Key, out string? v) || v != p.Text).Select(p => p.Key).Take(3)];
        return new("stale", changed);
    }

    /// <summary>How a stale set of changes is phrased.</summary>
    public static string EvidenceChangeText(BagClipEvidence evidence) => evidence.Changed.Count != 0
        ? string.Join("、", evidence.Changed.Select(EvidenceKeyLabel))
        : Phrase("ev.geometry");

    /// <summary>Shared key→label mapping for changed-parameter lists.</summary>
    public static string EvidenceKeyLabel(string key) => key switch
    {
        "style" => Label("style"),
        "len.eff" => Label("len.Le"),
        "len.total" => Label("len.Lt"),
        _ => Label(key),
    };
}
