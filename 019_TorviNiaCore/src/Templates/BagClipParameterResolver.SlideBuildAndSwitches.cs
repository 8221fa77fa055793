/*
 * Turns flat parameter values into a slide-style bag-clip model and produces the outcomes of the
 * editor's switches, each with localized log lines. BuildSlide works out the slide geometry from
 * one set of values, writes it and its derived sizes onto the model, raises errors and warnings on
 * the collector, then adds base and slider parts. The switch methods change a copy of the values
 * rather than the input: they compare the state before and after and return a patch plus phrase
 * keys. Phrase resolves every message, so all the other methods depend on its fallback order.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using TorviNia.Core.Models;
using TorviNia.Core.Validation;

namespace TorviNia.Core.Templates;

/// <summary>Active-parameter resolution and the deterministic switches. Static and stateless:
/// the switches take VALUES, never a model.</summary>
public static partial class BagClipParameterResolver
{
    /// <summary>
    /// Always returns true; problems are reported only through w and the model's FinalKeys and
    /// Conflicts, so callers must read those and not the return value.
    /// </summary>
    private static bool BuildSlide(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        BagClipModel m, Collector w)
    {
        BagClipBag bag = m.Bag;
        BagClipLength l = m.Length;
        double bw = N(values, "b.bw"), tb = N(values, "b.tb"), tg = N(values, "b.tg");
        double cw = N(values, "b.cw"), cb = N(values, "b.cb"), ls = N(values, "b.ls");
        double le = N(values, "b.le"), sz = N(values, "b.sz"), rb = N(values, "b.rb");
        double ld = N(values, "l.ld"), h = N(values, "l.h"), cg = N(values, "l.cg");
        double ta = N(values, "l.ta"), tw = N(values, "l.tw"), tl = N(values, "l.tl");
        double ry = N(values, "l.ry"), rw = N(values, "l.rw"), cc = N(values, "l.cc");
        double hb = N(values, "l.hb"), ub = N(values, "l.ub"), r = N(values, "l.r");

        // Cross-section layout. With cg 0.4, cw 3 and tg 0.5, guideH is 0.2 and tongueY is -3.5;
        // with tw 2, backY = -3.5 - 0.2 - 2 = -5.7. The arm starts at whichever is higher, guideH
        // or cb + cc, so with cb 1 and cc 0.5 armBottom is 1.5, and with ta 2 armTop is 3.5.
        double guideH = cg / 2, tongueY = -(cw + tg);
        double backY = tongueY - guideH - tw;
        double armBottom = Math.Max(guideH, cb + cc);
        double armTop = armBottom + ta;
        double lipTop = -(tb + guideH);
        double lipBottom = lipTop - tl;
        // The slider is the effective length plus one ld lead at each end, and the base adds ls
        // before it and le after it. For example, l.Le 40 and ld 1 give 42; with ls 5 and le 3,
        // baseLen is 50.
        double totalLen = l.Le + 2 * ld;
        double baseLen = ls + totalLen + le;
        double inset = 0.3, groove = GrooveWidth;
        double sliderStart = ls;

        m.BandWidth = bw; m.BaseThickness = tb; m.CurbWidth = cw; m.CurbHeight = cb; m.TongueY = tongueY;
        m.BackY = backY; m.ArmBottom = armBottom; m.ArmTop = armTop; m.LipBottom = lipBottom; m.LipTop = lipTop;
        m.GuideHalf = guideH; m.Guide = cg; m.ClampGap = h; m.SliderLength = totalLen; m.BaseLength = baseLen;
        m.SliderStart = sliderStart; m.Lead = ld; m.RibY = ry; m.RibWidth = rw; m.Bump = hb; m.BumpAt = ub;
        m.RibHeight = armBottom - h; m.Travel = baseLen - sliderStart + 2;

        // validation
        foreach (var (key, depth) in new[]
                 { ("l.ta", ta), ("l.tw", tw), ("l.tl", tl), ("b.tb", tb) })
        {
            // Each of the four depths must reach 1.2, less the Eps tolerance; every thin one
            // raises its own error keyed to its own parameter.
            if (depth < 1.2 - Eps)
                w.Error("C-BGC-WALL-THIN",
                    Phrase("C-BGC-WALL-THIN", Label(key), R(depth, 2), R(1.2, 2)),
                    key, new BagClipIssueContext(null, "wallThin", null, double.NaN));
        }
        // Both corner radii are capped at half of the thickness they round: r against the arm
        // depth ta, and rb against the base thickness tb.
        if (r > ta / 2 + Eps)
            w.Error("C-BGC-EDGE-R",
                Phrase("C-BGC-EDGE-R.3", R(r, 2), R(ta / 2, 2)),
                "l.r", new BagClipIssueContext(null, "edgeR", null, double.NaN));
        if (rb > tb / 2 + Eps)
            w.Error("C-BGC-EDGE-R",
                Phrase("C-BGC-EDGE-R.4", R(rb, 2), R(tb / 2, 2)),
                "b.rb", new BagClipIssueContext(null, "edgeR", null, double.NaN));
        // The rib must stand at least 0.3 below armBottom; the message reports the actual margin
        // armBottom - h.
        if (h > armBottom - 0.3 + Eps)
            w.Error("C-BGC-RIB-TINY",
                Phrase("C-BGC-RIB-TINY", R(h, 2), R(armBottom, 2), R(armBottom - h, 2), R(0.3, 2)),
                "l.h");
        // The rib band [ry - rw/2, ry + rw/2] must start at or above 0.2 and end at least max(rb,
        // 0.5) short of bw. For example, ry 5, rw 2, bw 10 and rb 1 give 4..6 against a limit of
        // 9, which passes.
        if (ry - rw / 2 < 0.2 - Eps || ry + rw / 2 > bw - Math.Max(rb, 0.5) + Eps)
            w.Error("C-BGC-RIB-OUT",
                Phrase("C-BGC-RIB-OUT", R(ry - rw / 2, 2), R(ry + rw / 2, 2), R(bw, 2)),
                "l.ry");
        // The detent checks apply only when there is a bump, because hb 0 means no groove.
        if (hb > 0)
        {
            // The groove, centred at ub, must keep 1 clear of both slider ends; when it does not,
            // the "detent" final key is added along with the error.
            if (ub - groove / 2 < 1 || ub + groove / 2 > totalLen - 1)
            {
                m.FinalKeys.Add("detent");
                w.Error("C-BGC-DETENT-OUT",
                    Phrase("C-BGC-DETENT-OUT", R(ub, 2), R(totalLen, 2)),
                    "l.ub");
            }
            double innerY2 = armTop - (guideH + hb + 0.15);
            if (innerY2 < 0.8 - Eps)
                w.Error("C-BGC-GROOVE-THIN",
                    Phrase("C-BGC-GROOVE-THIN", R(innerY2, 2), R(0.8, 2)), "l.hb");
        }
        // A negative guide gap below -0.005 is a hard error that marks the plate rigid and records
        // a "guide" conflict. Gaps just under 0.1 or above 0.8 produce warnings only, and the
        // three branches exclude each other.
        if (cg < -0.005)
        {
            m.FinalKeys.Add("rigid:plate");
            m.Conflicts.Add(new BagClipConflict("guide", null, null, null));
            w.Error("C-BGC-GUIDE-TIGHT",
                Phrase("C-BGC-GUIDE-TIGHT", R(cg, 2), R(-cg, 2)),
                "l.cg", new BagClipIssueContext(null, "guideTight", "rigid:plate", double.NaN));
        }
        else if (cg < 0.1 - Eps)
            w.Warn("N-BGC-GUIDE-SNUG", Phrase("N-BGC-GUIDE-SNUG", R(cg, 3), R(0.1, 2)), "l.cg");
        else if (cg > 0.8 + Eps)
            w.Warn("N-BGC-GUIDE-LOOSE",
                Phrase("N-BGC-GUIDE-LOOSE", R(cg, 2), R(0.8, 2), R(h - guideH, 2), R(h + guideH, 2)),
                "l.cg");
        // A negative clamp gap also marks the plate rigid; the Contains check stops a second
        // "rigid:plate" entry when the guide check has already added one.
        if (h < -0.005)
        {
            if (!m.FinalKeys.Contains("rigid:plate")) m.FinalKeys.Add("rigid:plate");
            m.Conflicts.Add(new BagClipConflict("rib", null, null, null));
            w.Error("C-BGC-CLAMP-RIGID",
                Phrase("C-BGC-CLAMP-RIGID", R(h, 2)),
                "l.h", new BagClipIssueContext(null, "clampRigid", "rigid:plate", double.NaN));
        }

        m.HneedValue = bw + 2;
        m.ClampDepth = ry + rw / 2;
        // The bag comparison runs only when a bag is in use, so Delta keeps whatever value it
        // already had otherwise.
        if (bag.Use)
        {
            double bt = bag.T;
            double delta = bt - h;
            // A delta within 0.0005 counts as touching, a thinner bag leaves a gap, and a thicker
            // one is pressed. For example, bt 0.1 and h 0.08 give delta 0.02, which is "press".
            string gs = Math.Abs(delta) <= 0.0005 ? "touch" : delta < 0 ? "gap" : "press";
            m.Delta = new BagClipDelta(bt, h, delta, gs);
            if (gs == "gap")
                w.Warn("N-BGC-CLAMP-GAP",
                    Phrase("N-BGC-CLAMP-GAP.2", R(bt, 3), R(h, 3), R(-delta, 3)),
                    "l.h");
            else if (gs == "touch")
                w.Info("N-BGC-CLAMP-TOUCH",
                    Phrase("N-BGC-CLAMP-TOUCH.2", R(bt, 3), R(h, 3)),
                    "l.h");
            else
                w.Warn("N-BGC-CLAMP-PRESS",
                    Phrase("N-BGC-CLAMP-PRESS.5", R(bt, 3), R(h, 3), R(delta, 3)),
                    "l.h");
            // Warns when the curb height does not clear the bag thickness by 0.2.
            if (cb < bt + 0.2 - Eps)
                w.Warn("N-BGC-BAG-IN-GUIDE",
                    Phrase("N-BGC-BAG-IN-GUIDE", R(cb, 2), R(bt, 3), R(cb - bt, 2)),
                    "b.cb");
        }

        // assembly geometry
        m.Space = new BagClipSpace(baseLen + totalLen + 2, "slide", null);
        // Base parts are laid along x from 0. The stop fills 0..ls, and the curb and the plate run
        // on to baseLen.
        m.Parts.Add(PartX("base", "plate",
            BagClipPolygons.RectTopRight(tongueY, bw, -tb, 0, rb),
            0, baseLen, null, false, double.NaN, double.NaN, 0));
        m.Parts.Add(PartBox("base", "curb", ls - inset, baseLen, -cw, 0, -inset, cb, false, 0));
        m.Parts.Add(PartBox("base", "stop", 0, ls, backY, bw, -tb, sz, false, 0));
        if (hb > 0)
            m.Parts.Add(PartBox("base", "bump", sliderStart + ub - 1, sliderStart + ub + 1,
                tongueY + 0.5, -cw - 0.5, -inset, hb, false, 0));

        // Slider parts all start at sliderStart (= ls) and carry true as their ninth argument,
        // unlike the base parts.
        double sh = sliderStart;
        // The back wall spans the full height from lipBottom up to armTop, and the lip and pads
        // attach to it.
        m.Parts.Add(PartBox("slider", "back", sh, sh + totalLen, backY, backY + tw, lipBottom, armTop, true, 0));
        m.Parts.Add(PartBox("slider", "lip", sh, sh + totalLen, backY + tw - inset, -cw, lipBottom, lipTop, true, 0));
        double padTop = backY + tw - inset, padOut = -cw - 0.3;
        double pendY = armBottom + inset;
        if (hb > 0)
        {
            // The pad is split around the groove into two pieces, with the trailing 0 and 1
            // telling them apart. The groove box is added only when it is taller than 0.05 after
            // rising to gr.
            double grooveStart = sh + ub - groove / 2, grooveEnd = sh + ub + groove / 2;
            m.Parts.Add(PartBox("slider", "pad", sh, grooveStart, padTop, padOut, guideH, pendY, true, 0));
            m.Parts.Add(PartBox("slider", "pad", grooveEnd, sh + totalLen, padTop, padOut, guideH, pendY, true, 1));
            double gr = guideH + hb + 0.15;
            if (pendY - gr > 0.05)
                m.Parts.Add(PartBox("slider", "groove", grooveStart - inset, grooveEnd + inset, padTop, padOut, gr, pendY, true, 0));
        }
        else
            m.Parts.Add(PartBox("slider", "pad", sh, sh + totalLen, padTop, padOut, guideH, pendY, true, 0));
        // The arm's cross-section comes from RectRight with edge radius r and is extruded over the
        // full slider length.
        m.Parts.Add(PartX("slider", "arm",
            BagClipPolygons.RectRight(backY, bw, armBottom, armTop, r),
            sh, sh + totalLen, null, true, double.NaN, double.NaN, 0));
        double rLo = ry - rw / 2, rHi = ry + rw / 2;
        // The flat rib is shortened by ld at each end, and the lead pieces below fill those ends.
        m.Parts.Add(PartBox("slider", "rib", sh + ld, sh + totalLen - ld, rLo, rHi, h, pendY, true, 0));
        if (ld > Eps)
        {
            // Each lead is a quadrilateral in the x-height plane that ramps from armBottom at the
            // slider end down to the rib height h at ld inward. It is extruded across the rib band
            // rLo..rHi.
            var lead1 = new[] { new CadVector2(sh, pendY), new CadVector2(sh, armBottom),
                                new CadVector2(sh + ld, h), new CadVector2(sh + ld, pendY) };
            var lead2 = new[] { new CadVector2(sh + totalLen - ld, pendY),
                                new CadVector2(sh + totalLen - ld, h),
                                new CadVector2(sh + totalLen, armBottom), new CadVector2(sh + totalLen, pendY) };
            m.Parts.Add(PartY("slider", "ribLead", lead1, rLo, rHi, null, true, 0));
            m.Parts.Add(PartY("slider", "ribLead", lead2, rLo, rHi, null, true, 1));
        }

        // Segment is the x span of the full-height rib, between the two leads.
        m.Segment = (sh + ld, sh + totalLen - ld);
        return true;
    }

    /// <summary>Switching style: lists which parameters the new style owns and which of the old
    /// style's parameters vanish, together with the evaluation after the switch.</summary>
    public static BagClipStyleChange StyleSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        // Works on copies: values itself is never modified, and the after map uses ordinal keys.
        ArgumentNullException.ThrowIfNull(values);
        string from = E(values, "style");
        var after = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        after["style"] = new TemplateEnumValue(to);
        after = SyncDerived(after);
        // Both states are passed through SyncDerived before evaluation, so the before and after
        // comparisons use the same derivation.
        var before = EvaluateCached(SyncDerived(values));
        var next = EvaluateCached(after);
        var fromMembers = BagClipTemplateDefinition.Members(from);
        var toMembers = BagClipTemplateDefinition.Members(to);
        string lenBy = E(values, "len.by");
        return new BagClipStyleChange(
            from,
            to,
            fromMembers,
            toMembers,
            fromMembers.Where(k => !toMembers.Contains(k)).ToList().AsReadOnly(),
            toMembers.Where(k => !fromMembers.Contains(k)).ToList().AsReadOnly(),
            lenBy,
            N(values, lenBy == "total" ? "len.Lt" : "len.Le"),
            from,
            to == "S03",
            before.EnvelopeSize.Length == 3 ? before.EnvelopeSize : null,
            next.EnvelopeSize.Length == 3 ? next.EnvelopeSize : null,
            next.HasGeometry ? next.Leff : double.NaN,
            next.Issues.Take(2).ToList().AsReadOnly(),
            after,
            next.IsValid);
    }

    /// <summary>Switches the length basis between the total and the effective length. Switching to
    /// the current basis is a no-op; a non-finite or non-positive length is rejected.</summary>
    public static BagClipBasisChange LengthBasisSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Switching to the current basis succeeds with an empty patch and empty key and text.
        if (E(values, "len.by") == to)
            return new BagClipBasisChange(true, new Dictionary<string, TemplateParameterValue>(), "", "");
        var l = LengthOf(values);
        // The rejection uses Le and Lt from LengthOf; it does not require a positive Lt.
        if (!Double.IsFinite(l.Le) || l.Le <= 0 || !Double.IsFinite(l.Lt))
            return new BagClipBasisChange(false, new Dictionary<string, TemplateParameterValue>(),
                "S-BGC-LEN-REJECT",
                Phrase("S-BGC-LEN-REJECT", R(l.Le, 2), Phrase("basis." + E(values, "len.by"))));
        if (to == "total")
        {
            // The value is rounded to 10 decimals before it is stored so that floating-point
            // residue from the length calculation does not reach the patch. The patch sets both
            // the basis and its length together.
            var lt = Math.Round(l.Lt, 10);
            return new BagClipBasisChange(
                true,
                new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
                    { ["len.by"] = new TemplateEnumValue("total"), ["len.Lt"] = new TemplateNumberValue(lt) },
                "S-BGC-LEN-TOTAL",
                Phrase("S-BGC-LEN-TOTAL", R(lt, 3), R(l.Le, 3)));
        }
        var le = Math.Round(l.Le, 10);
        return new BagClipBasisChange(
            true,
            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
                { ["len.by"] = new TemplateEnumValue("eff"), ["len.Le"] = new TemplateNumberValue(le) },
            "S-BGC-LEN-EFF",
            Phrase("S-BGC-LEN-EFF", R(le, 3), R(l.Lt, 3)));
    }

    /// <summary>Switches the display unit of the bag thickness between mm and μm. No-op when
    /// <c>bag.tu == to</c>; rejected when <paramref name="rawText"/> is non-null; otherwise the
    /// thickness is converted by ×1000/÷1000.</summary>
    public static BagClipBasisChange ThicknessUnitSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to, string? rawText = null)
    {
        // Maps "um" to μm and any other value to mm, for display only.
        string Unit(string u) => u == "um" ? "μm" : "mm";
        ArgumentNullException.ThrowIfNull(values);
        string cur = E(values, "bag.tu");
        if (cur == to)
            return new BagClipBasisChange(true, new Dictionary<string, TemplateParameterValue>(), "", "");
        // Any raw text, even an empty string, blocks the conversion, and that text is echoed in
        // the rejection.
        if (rawText is not null)
            return new BagClipBasisChange(false, new Dictionary<string, TemplateParameterValue>(),
                "S-BGC-UNIT-REJECT", Phrase("S-BGC-UNIT-REJECT", rawText));
        double t = N(values, "bag.t");
        // The direction comes only from `to`. For example, 0.05 mm becomes 50 μm, and 50 μm
        // becomes 0.05 mm.
        double shown = Math.Round(to == "um" ? t * 1000 : t / 1000, 10);
        return new BagClipBasisChange(
            true,
            new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal)
                { ["bag.tu"] = new TemplateEnumValue(to), ["bag.t"] = new TemplateNumberValue(shown) },
            "S-BGC-UNIT",
            Phrase("S-BGC-UNIT", R(t, 4), Unit(cur), R(shown, 4), Unit(to)));
    }

    /// <summary>Switches the stack basis: the rule line for the new basis, the stack thickness
    /// before and after, and the dormant line.</summary>
    public static BagClipStackChange StackBasisSwitch(IReadOnlyDictionary<string, TemplateParameterValue> values, string to)
    {
        ArgumentNullException.ThrowIfNull(values);
        var patch = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal) { ["bag.by"] = new TemplateEnumValue(to) };
        var preN = BagOf(values);
        // The bag is evaluated again with only "bag.by" replaced; the returned patch holds just
        // that key.
        var postN = BagOf(new Dictionary<string, TemplateParameterValue>(values) { ["bag.by"] = new TemplateEnumValue(to) });
        // A bag that is not in use gives NaN. The stack counts as on only if the new thickness is
        // finite and positive, and it counts as unchanged within Eps.
        double pre = preN.Use ? preN.T : Double.NaN, post = postN.Use ? postN.T : Double.NaN;
        bool bagOn = Double.IsFinite(post) && post > 0, identical = Double.IsFinite(pre) && bagOn && Math.Abs(pre - post) <= Eps;
        var lines = new List<(string Key, string Log)>
        {
            // The rule line is the only entry that depends on the target basis; the dormant line
            // is always appended last.
            to == "meas"
                ? ("S-BGC-STACK-RULE", Phrase("S-BGC-STACK-RULE"))
                : ("S-BGC-STACK-RULE", Phrase("S-BGC-STACK-RULE.2"))
        };
        // The order of the checks matters: a stack that is switched off takes the .3 text with
        // only the old value, whatever `identical` holds.
        if (!bagOn)
            lines.Add(("S-BGC-STACK", Phrase("S-BGC-STACK.3", R(pre, 3))));
        else if (identical)
            lines.Add(("S-BGC-STACK", Phrase("S-BGC-STACK.2", R(pre, 3), R(post, 3))));
        else
            lines.Add(("S-BGC-STACK", Phrase("S-BGC-STACK", R(pre, 3), R(post, 3))));
        lines.Add(("S-BGC-STACK-DORMANT", Phrase("S-BGC-STACK-DORMANT")));
        return new BagClipStackChange(
            pre,
            bagOn ? post : Double.NaN,
            identical,
            patch,
            lines);
    }

    /// <summary>The fold switch's log line.</summary>
    public static (string Key, string Log) FoldSwitch(IReadOnlyDictionary<string, TemplateParameterValue> before, string to)
    {
        ArgumentNullException.ThrowIfNull(before);
        IReadOnlyDictionary<string, TemplateParameterValue> patched = new Dictionary<string, TemplateParameterValue>(before) { ["bag.fold"] = new TemplateEnumValue(to) };
        var preN = BagOf(before);
        var postN = BagOf(patched);
        string word = Phrase("fold." + to);
        // The returned key is always "S-BGC-FOLD", and only the phrase variant changes. When no
        // bag is in use only the fold word is shown.
        if (!preN.Use) return ("S-BGC-FOLD", Phrase("S-BGC-FOLD.5", word));
        bool band = E(before, "bag.by") == "layers";
        // The phrase key depends on the target fold and on the "layers" stack basis: over gives
        // the base key or .2, any other fold gives .3 or .4.
        string key = to == "over"
            ? (band ? "S-BGC-FOLD" : "S-BGC-FOLD.2")
            : (band ? "S-BGC-FOLD.3" : "S-BGC-FOLD.4");
        return ("S-BGC-FOLD", band
            ? Phrase(key, word, R(preN.W, 2), R(postN.W, 2), (int)Math.Round(N(before, "bag.n")))
            : Phrase(key, word, R(preN.W, 2), R(postN.W, 2)));
    }

    /// <summary>Resolve a phrase key, falling back to the older vocabulary, then the BARE KEY.</summary>
    public static string Phrase(string key, params object[] args)
    {
        // A key found in neither table is returned as it is, so a missing phrase shows its key
        // rather than failing.
        string t = Phrases.TryGetValue(key, out var v2) ? v2 : FixPhrases.TryGetValue(key, out var v1) ? v1 : key;
        // Formatting uses the invariant culture. A template whose placeholders do not fit the
        // arguments is returned unformatted rather than throwing.
        try { return args.Length == 0 ? t : String.Format(CultureInfo.InvariantCulture, t, args); }
        catch (FormatException) { return t; }
    }

    public static string PartName(string tag) => Phrase("part." + tag);

    /// <summary>
    /// Each feature kind has a known and an unknown wording, chosen by whether T is set. A known
    /// fold shows twice the bag's N, with a missing N counting as 0, so N 3 gives "6". Any other
    /// kind is named as a band.
    /// </summary>
    public static string FeatureName(BagClipFeature feature, BagClipBag bag) => feature.Kind switch
    {
        "fold" when feature.T is not null => Phrase("feat.fold", (2 * bag.N.GetValueOrDefault()).ToString(CultureInfo.InvariantCulture)),
        "fold" => Phrase("feat.foldUnknown"),
        "seal" when feature.T is not null => Phrase("feat.seal"),
        "seal" => Phrase("feat.sealUnknown"),
        "zip" when feature.T is not null => Phrase("feat.zip"),
        "zip" => Phrase("feat.zipUnknown"),
        _ => Phrase("feat.band"),
    };

    public static string EndName(string end) => Phrase("end." + end);

    /// <summary>
    /// The phrase key joins style and phase, for example "phase.S03.2".
    /// </summary>
    public static string PhaseName(string style, int phase) => Phrase($"phase.{style}.{phase}");
}
