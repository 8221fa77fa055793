/*
 * Builds the diagnostics, bounding boxes and fit hashes for a lidded box model. SupportIssue turns
 * unsupported top-decoration overhangs into a parameter id, a message and auto-fix strings, and
 * ReportSupport passes that to an issue callback. PathCheck tests whether the lid can go on and
 * come off for the C01, C02 and C03 lid kinds. Envelopes returns a copy of the model with body,
 * lid and closed boxes, print poses and a default-size flag. FitValues builds a canonical string
 * map, which Fingerprint hashes; BaseFingerprint hashes it without the lid's coupon field.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TorviNia.Core.Templates;

public static partial class LiddedBoxParameterResolver
{
    /// <summary>装饰区域的支撑归因，三个信封共用同一条规则。</summary>
    public static (string ParameterId, string Zh, IReadOnlyList<string> AutoFixes) SupportIssue(IReadOnlyDictionary<string, TemplateParameterValue> values, LiddedBoxModel model, IReadOnlyList<LiddedBoxOverhang> bad)
    {
        // Auto-fixes depend on which kinds are present, so one mixed list can yield several fixes.
        var autoFixes = new List<string>();
        if (bad.Any(b => b.Kind == "border")) { autoFixes.Add("set:border.on=false"); }
        // Any kind other than border, knob or text resets the top decoration to none; knob
        // overhangs add no fix.
        if (bad.Any(b => b.Kind is not ("border" or "knob" or "text"))) { autoFixes.Add("set:" + LiddedBoxTemplateDefinition.DecoId("top", "kind") + "=none"); }
        // For C02 with a notch, nW shrinks by 4 but never below 10: nW=20 gives 16, and nW=12
        // gives 10.
        if (model.Lid == "C02" && model.Notch is not null) { autoFixes.Add("set:nW=" + Invariant(Math.Max(10, N(values, "nW") - 4))); }
        // Each overhang is listed with its area and position rounded to 2 decimals, and the
        // entries are joined by a Chinese semicolon.
        string zh = "盖顶装饰没有盖面承托：" + string.Join("；", bad.Select(b => string.Format(CultureInfo.InvariantCulture, OverhangFormat, b.Name, F(Math.Round(b.Area, 2)), ZoneText(b.Where), F(Math.Round(b.At.X, 2)), F(Math.Round(b.At.Y, 2))))) + "。不跨缺口桥接、不静默删除。";
        // The blamed parameter comes from the first overhang only, so bad must not be empty.
        return (bad[0].Kind == "border" ? "border.w" : bad[0].Kind == "text" ? LiddedBoxTemplateDefinition.TextId("top", "text") : LiddedBoxTemplateDefinition.DecoId("top", "kind"), zh, autoFixes);
    }

    private static void ReportSupport(IReadOnlyDictionary<string, TemplateParameterValue> values, LiddedBoxModel model, IReadOnlyList<LiddedBoxOverhang> bad, Action<string, string, string, LiddedBoxIssueContext> issue)
    {
        // The auto-fixes are dropped here; the context carries the total overhang area instead.
        var (parameterId, zh, _) = SupportIssue(values, model, bad);
        issue(parameterId, "C-LID-DECO-SUPPORT", zh,
            new LiddedBoxIssueContext("top", null, bad.Sum(b => b.Area), 0, bad));
    }

    /// <summary>
    /// Returns Ok, a reason, the measured value and the threshold; any lid kind other than C01, C02
    /// or C03 passes with zeros.
    /// </summary>
    public static (bool Ok, string Reason, double Measured, double Threshold) PathCheck(LiddedBoxModel model, IReadOnlyList<LiddedBoxFeature> features)
    {
        if (model.Lid == "C03")
        {
            // The C03 branch assumes Slide is set.
            LiddedBoxSlideFit slide = model.Slide!;
            var cross = new List<string>();
            double worstWidth = 0;
            // Only raised features can block the slide.
            foreach (LiddedBoxFeature feature in features.Where(f => f.Raised))
            {
                DeskTrayBounds bounds = PenHolderPlanar.Bounds(feature.Outer);
                // Travel is the farthest x extent from x=0; bounds X0=-12 and X1=9 give 12, which
                // is then compared with Safe using a 1e-6 tolerance.
                double maximumTravel = Math.Max(Math.Abs(bounds.X0), Math.Abs(bounds.X1));
                if (maximumTravel > slide.Safe + 1e-6)
                {
                    worstWidth = Math.Max(worstWidth, maximumTravel);
                    // Travel past LipInner gets the lip message; travel between Safe and LipInner
                    // gets the safe-zone message.
                    cross.Add(maximumTravel > slide.LipInner - Epsilon
                        ? string.Format(CultureInfo.InvariantCulture, PathLipFormat, feature.Name, F(Math.Round(maximumTravel, 2)), F(Math.Round(slide.LipInner, 2)), F(feature.Height), F(slide.Cn))
                        : string.Format(CultureInfo.InvariantCulture, PathSafeFormat, feature.Name, F(Math.Round(maximumTravel, 2)), F(Math.Round(slide.Safe, 2))));
                }
                // The feature's y range must also stay within YF..YB, even when its x travel is
                // fine.
                if (bounds.Y0 < slide.YF - 1e-6 || bounds.Y1 > slide.YB + 1e-6)
                {
                    cross.Add(string.Format(CultureInfo.InvariantCulture, PathEndsFormat, feature.Name));
                }
            }
            // Measured is the widest offending travel, and it stays 0 when only end violations
            // occurred.
            return cross.Count == 0 ? (true, "", 0, slide.Safe) : (false, "滑入路径冲突：" + string.Join("；", cross) + "。", worstWidth, slide.Safe);
        }
        if (model.Lid == "C01")
        {
            // The highest outer bump is Forbid, raised to the top of the front area when that area
            // is active.
            double height = model.Forbid;
            if (model.Front.Active)
            {
                height = Math.Max(height, model.Front.Area.Y1);
            }
            // The allowed height leaves 2 below the skirt's lower edge: ZSkirt=20 allows 18, so a
            // height of exactly 18 passes.
            double allowed = model.Skirt.ZSkirt - 2;
            return height <= allowed + Epsilon
                ? (true, "", height, allowed)
                : (false, "外套盖竖直套入 / 提起：盒身外部凸起最高 z＝" + F(height) + "，盖裙下沿 " + F(model.Skirt.ZSkirt) + " 以下不足 " + F(2) + "。", height, allowed);
        }
        if (model.Lid != "C02")
        {
            return (true, "", 0, 0);
        }
        // C02 passes when there are no dividers, or when the divider top is at most Plug.ZSkirt −
        // 0.5.
        return model.Dividers.Count == 0 || model.DividerTop <= model.Plug.ZSkirt - 0.5 + Epsilon
            ? (true, "", model.DividerTop, model.Plug.ZSkirt - 0.5)
            : (false, "内塞竖直放入 / 拔出：隔板顶 z＝" + F(model.DividerTop) + " 高于裙边下端 − " + F(0.5) + "。", model.DividerTop, model.Plug.ZSkirt - 0.5);
    }

    /// <summary>
    /// The body box starts as the outer footprint from z 0 to H, and each later step can only widen
    /// it.
    /// </summary>
    private static LiddedBoxModel Envelopes(IReadOnlyDictionary<string, TemplateParameterValue> values, LiddedBoxModel model)
    {
        DeskTrayBounds outer = model.Outer;
        double xMin = outer.X0, xMax = outer.X1, yMin = outer.Y0, yMax = outer.Y1, bodyTop = model.H;
        if (model.Slide is { } slide)
        {
            // A slide lid widens x by Tro on both sides and moves the body top to the slide's
            // ZTop.
            xMin -= slide.Tro;
            xMax += slide.Tro;
            bodyTop = slide.ZTop;
        }
        // A thread widens the box only when Dc exceeds the outer width, as a square centred on the
        // origin: Dc=40 with width 36 gives ±20.
        if (model.Thread is { } threadLayout && threadLayout.Dc > outer.Width)
        {
            xMin = Math.Min(xMin, -threadLayout.Dc / 2);
            xMax = Math.Max(xMax, threadLayout.Dc / 2);
            yMin = Math.Min(yMin, -threadLayout.Dc / 2);
            yMax = Math.Max(yMax, threadLayout.Dc / 2);
        }
        // Surface ribs stand out from the outer footprint by ribE on all four sides.
        if (E(values, "surf") == "ribs")
        {
            double relief = N(values, "ribE");
            xMin = Math.Min(xMin, outer.X0 - relief);
            xMax = Math.Max(xMax, outer.X1 + relief);
            yMin = Math.Min(yMin, outer.Y0 - relief);
            yMax = Math.Max(yMax, outer.Y1 + relief);
        }
        if (model.Top.Ribbon is { } ribbon)
        {
            double height = ribbon.Height;
            // Ribbon axis "y" widens only y and axis "x" only x; any other value widens both.
            if (ribbon.Axis != "y") { xMin = Math.Min(xMin, outer.X0 - height); xMax = Math.Max(xMax, outer.X1 + height); }
            if (ribbon.Axis != "x") { yMin = Math.Min(yMin, outer.Y0 - height); yMax = Math.Max(yMax, outer.Y1 + height); }
        }
        if (model.Front.Active)
        {
            // The front face grows toward −y by the tallest raised block, or by the raised text
            // relief if that is larger; it grows by 0 when neither exists.
            double grow = model.Front.Blocks.Where(b => b.Raised).Select(b => b.Height).DefaultIfEmpty(0).Max();
            if (model.Front.TextActive && E(values, LiddedBoxTemplateDefinition.TextId("front","relief")) == "raised") { grow = Math.Max(grow, N(values, LiddedBoxTemplateDefinition.TextId("front","rel"))); }
            yMin = Math.Min(yMin, model.Front.YPlane - grow);
        }
        var body = new LiddedBoxEnvelope(xMin, xMax, yMin, yMax, 0, bodyTop);
        // The lid top gains the larger of the top relief and the knob height.
        double lidOver = Math.Max(model.TopRelief, model.Knob?.H ?? 0);
        LiddedBoxEnvelope lid;
        switch (model.Lid)
        {
            case "C01":
            {
                DeskTrayBounds skirtOuter = model.Skirt.Outer;
                // C01 starts from the skirt's outer footprint, widened by any ribbon, with its
                // bottom at the skirt's lower edge.
                double cx0 = skirtOuter.X0, cx1 = skirtOuter.X1, cy0 = skirtOuter.Y0, cy1 = skirtOuter.Y1;
                if (model.Top.Ribbon is { } cRibbon)
                {
                    if (cRibbon.Axis != "y") { cx0 -= cRibbon.Height; cx1 += cRibbon.Height; }
                    if (cRibbon.Axis != "x") { cy0 -= cRibbon.Height; cy1 += cRibbon.Height; }
                }
                lid = new LiddedBoxEnvelope(cx0, cx1, cy0, cy1, model.Skirt.ZSkirt, model.ZTop + lidOver);
                break;
            }
            case "C02":
            {
                // C02 starts from the body's outer footprint, widened by any ribbon, with its
                // bottom at the plug skirt.
                double cx0 = outer.X0, cx1 = outer.X1, cy0 = outer.Y0, cy1 = outer.Y1;
                if (model.Top.Ribbon is { } cRibbon)
                {
                    if (cRibbon.Axis != "y") { cx0 -= cRibbon.Height; cx1 += cRibbon.Height; }
                    if (cRibbon.Axis != "x") { cy0 -= cRibbon.Height; cy1 += cRibbon.Height; }
                }
                lid = new LiddedBoxEnvelope(cx0, cx1, cy0, cy1, model.Plug.ZSkirt, model.ZTop + lidOver);
                break;
            }
            case "C03":
            {
                LiddedBoxSlideFit cap = model.Slide!;
                // The C03 plate is Wp wide and centred on x=0, and it extends toward −y by the
                // tab's second value when a tab exists.
                double half = -cap.Wp / 2, cHalf = cap.Wp / 2, yCap = cap.YF;
                lid = new LiddedBoxEnvelope(half, cHalf, yCap - (cap.Tab?.Item2 ?? 0), cap.YB, cap.ZPlate, cap.ZPlate + cap.Ts + model.TopRelief);
                break;
            }
            default:
            {
                // The remaining lid kinds need Thread; the half-width is half of Dlid plus the
                // grip-rib height.
                double half = model.Thread!.Dlid / 2 + (model.GripRibs?.Height ?? 0);
                lid = new LiddedBoxEnvelope(-half, half, -half, half, model.Thread.ZSkirt, model.ZTop + lidOver);
                break;
            }
        }
        // The closed box is the xy union of body and lid, running from z 0 to the higher of the
        // two tops.
        var closed = new LiddedBoxEnvelope(Math.Min(body.X0, lid.X0), Math.Max(body.X1, lid.X1), Math.Min(body.Y0, lid.Y0), Math.Max(body.Y1, lid.Y1), 0, Math.Max(body.Z1, lid.Z1));
        bool topStanding = model.TopRelief > 0 || model.Knob is not null;
        var bodyPose = new LiddedBoxPose("open-up", false, body.Size);
        // A slide lid prints flat; a lid with top relief or a knob prints open side down, with the
        // flag set; otherwise it prints top-down.
        LiddedBoxPose lidPose = model.Lid == "C03" ? new LiddedBoxPose("flat", false, lid.Size) : topStanding ? new LiddedBoxPose("open-down", true, lid.Size) : new LiddedBoxPose("top-down", false, lid.Size);
        // The flag is true only when every axis of all three boxes is 38 within 0.001.
        bool withinIntent = closed.Size.All(v => System.Math.Abs(v - 38) <= 0.001) && body.Size.All(v => System.Math.Abs(v - 38) <= 0.001) && lid.Size.All(v => System.Math.Abs(v - 38) <= 0.001);
        return model with { BodyEnvelope = body, LidEnvelope = lid, Closed = closed, BodyPose = bodyPose, LidPose = lidPose, WithinDefault = withinIntent };
    }

    public static IReadOnlyDictionary<string, string> FitValues(IReadOnlyDictionary<string, TemplateParameterValue> values, LiddedBoxModel model)
    {
        // Values are rounded to 6 decimals, away from zero, without trailing zeros: 1.2500004
        // becomes "1.25".
        string R6(double v) => System.Math.Round(v, 6, System.MidpointRounding.AwayFromZero).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        // Square is stored as rrect, so both shapes hash alike; geo is fixed at 2.
        var d = new SortedDictionary<string, string>(System.StringComparer.Ordinal) { ["lid"] = model.Lid, ["shape"] = model.Shape == "square" ? "rrect" : model.Shape, ["W"] = R6(model.W), ["D"] = R6(model.D), ["r"] = R6(model.R), ["geo"] = 2.ToString(System.Globalization.CultureInfo.InvariantCulture) };
        // The default key set covers C04 and any other lid kind.
        string[] keys = model.Lid switch { "C01" => ["c", "Lo"], "C02" => ["tw", "c", "Li", "ts2"], "C03" => ["tw", "ts", "cn", "cl", "tro", "tp", "tlip"], _ => ["tw", "trw", "P", "thd", "cr", "cf", "Le"] };
        foreach (string key in keys) { d[key] = R6(N(values, key)); }
        // Only C04 adds a family entry.
        if (model.Lid == "C04") { d["family"] = "PP-F08-T1v" + 2; }
        return d;
    }

    public static string Fingerprint(IReadOnlyDictionary<string, string> fit)
    {
        var sb = new StringBuilder();
        // Pairs are sorted ordinally and written as key=value;, so insertion order never changes
        // the lowercase hex SHA-256.
        foreach (var (key, value) in fit.OrderBy(p => p.Key, System.StringComparer.Ordinal)) { sb.Append(key).Append('=').Append(value).Append(';'); }
        return System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }

    public static string BaseFingerprint(IReadOnlyDictionary<string, string> fit)
    {
        // The coupon field depends on the lid kind, which defaults to C01 when absent; leaving it
        // out lets fits that differ only in that field share a hash.
        string field = LiddedBoxTemplateDefinition.CouponField(fit.GetValueOrDefault("lid", "C01"));
        return Fingerprint(fit.Where(p => p.Key != field).ToDictionary(p => p.Key, p => p.Value, System.StringComparer.Ordinal));
    }

    /// <summary>
    /// Unknown ids fall back to the id itself.
    /// </summary>
    public static string Label(string id) => LiddedBoxTemplateDefinition.Definition.Parameters.FirstOrDefault(p => p.Id == id)?.LabelKey ?? id;

    /// <summary>
    /// Returns false for any unpaired high or low surrogate; an empty string returns true.
    /// </summary>
    private static bool ValidUnicode(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            if (char.IsHighSurrogate(text[i]))
            {
                if (i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1])) { return false; }
                // Skips the low surrogate that was just checked.
                i++;
            }
            else if (char.IsLowSurrogate(text[i])) { return false; }
        }
        return true;
    }
}
