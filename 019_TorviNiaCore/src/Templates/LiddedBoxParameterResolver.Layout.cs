/*
 * Lays out the decorated surfaces of a lidded box and returns updated copies of the model.
 * LayoutTop places the lid-top decoration first: a bow, a ribbon or a pattern, with a knob if the
 * model has one. The text zone is whatever space that decoration leaves. Along the way it raises
 * fit and residual-thickness issues and builds the raised features and optional border.
 * LayoutFront does the same for the front face, sizing its usable area from either a flat face or
 * a bisection over the curved outline. SupportCheck then reports which features are not fully
 * carried by the top outline. Inside LayoutTop, the keeps list is the shared exclusion set: each
 * placed item adds a margin around itself, and later placements test against it.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>装饰 / 文字 / 边框的布局：装饰先定位，文字再吃剩余区。</summary>
public static partial class LiddedBoxParameterResolver
{
    // ===== 装饰 / 文字 / 边框布局 =====

    private static LiddedBoxModel LayoutTop(
        IReadOnlyDictionary<string, TemplateParameterValue> values, LiddedBoxModel model,
        Action<string, string, string, LiddedBoxIssueContext?> issue, Action<string, string, string> note)
    {
        // Reads a top-decoration parameter by suffix. Used for the string-valued settings (kind,
        // axis, composition, relief).
        string S(string suffix) => E(values, LiddedBoxTemplateDefinition.DecoId("top", suffix));
        string kind = S("kind"), lid = model.Lid;
        bool borderOn = B(values, "border.on");
        // With the border on, decorations stay clear of inset + width + 1 extra. For example,
        // inset 2 and width 1.5 give an indent of 4.5; with the border off the indent is 0.
        double indent = borderOn ? N(values, "border.inset") + N(values, "border.w") + 1 : 0;

        var topRingAt = (double offset) => TopOuterAt(model, offset);
        var outline = topRingAt(0);
        // For lid C03 both the pick outline and the usable region come from the slide's safe
        // rectangle. Other lids use the top outer ring, and their region is shrunk by 3 plus the
        // indent.
        var pickOuter = lid == "C03" ? SafeRect(model.Slide, 0) : outline;
        var region = lid == "C03" ? SafeRect(model.Slide, indent) : topRingAt(3 + indent);
        var keeps = new List<LiddedBoxKeep>();
        // The knob keep passes true with a radius of D/2 + 2 around the origin. Rectangle keeps
        // pass false with corner coordinates instead.
        if (model.Knob is { } knobT) keeps.Add(new LiddedBoxKeep(true, 0, 0, 0, 0, knobT.D / 2 + 2, "knob"));

        // A bow carries a ribbon only when its bowRib flag is set. The ribbon kind always has one.
        bool hasRibbon = kind == "ribbon" || (kind == "bow" && B(values, LiddedBoxTemplateDefinition.DecoId("top", "bowRib")));
        double ribW = N(values, LiddedBoxTemplateDefinition.DecoId("top", "ribbonW"));
        // A bow forces the ribbon axis to x, so its ribbon always runs as a horizontal band.
        string ax = kind == "bow" ? "x" : S("ribAx");
        double bowL = N(values, LiddedBoxTemplateDefinition.DecoId("top", "bowL"));
        // Bow height is fixed at 62% of its long side, e.g. bowL 30 gives bowH 18.6.
        double bowH = bowL * 0.62;
        string comp = kind == "none" ? "center" : S("comp");
        // A composition that does not belong to the chosen kind is replaced by that kind's
        // default, e.g. "patLeft" with kind "bow" becomes "bowTop".
        if (!CompositionValid(kind, comp)) comp = DefaultComposition(kind);

        double bowCy = 0;
        DeskTrayBounds B0 = PenHolderPlanar.Bounds(region);
        DeskTrayBounds outerB = model.Outer;
        (double X, double Y)? bow = null;
        var centroid = PenHolderPlanar.Centroid(region);
        if (kind == "bow")
        {
            // bowLeft hugs the left edge, taking the larger of the region's left and outer left +
            // 3, then adding 1 and half the bow length. Otherwise the bow is centred on the outer
            // box in x.
            double desiredCx = comp == "bowLeft" ? Math.Max(B0.X0, outerB.X0 + 3) + 1 + bowL / 2 : (outerB.X0 + outerB.X1) / 2;
            // bowLeft is centred vertically on the outer box. Otherwise the bow sits near the top
            // edge: the smaller of region top and outer top − 3, minus half the bow height, minus
            // 1.
            double desiredCy = comp == "bowLeft" ? (outerB.Y0 + outerB.Y1) / 2 : Math.Min(B0.Y1, outerB.Y1 - 3) - bowH / 2 - 1;
            // At this point keeps holds only the knob, so the bow is not tested against the ribbon
            // bands added later.
            for (int step = 0; step <= 25 && bow == null; step++)
            {
                // Slides the candidate from the desired point toward the region centroid in 4%
                // steps. Step 0 is the desired point and step 25 (t = 1) is the centroid itself.
                double t = step * 0.04, cx = desiredCx + (centroid.X - desiredCx) * t, cy = desiredCy + (centroid.Y - desiredCy) * t;
                // RectIn returns null when the rectangle fits inside the region and clears every
                // keep. A non-null value is the reason it failed.
                if (LiddedBoxPlanar.RectIn(region, cx - bowL / 2, cy - bowH / 2, cx + bowL / 2, cy + bowH / 2, keeps) is null)
                    bow = (cx, cy);
            }
            // If no step fits, the bow falls back to its desired position. The later check at the
            // bow zone then reports why it does not fit.
            bowCy = bow?.Y ?? desiredCy;
            bow ??= (desiredCx, desiredCy);
        }

        LiddedBoxRibbon? ribbon = null;
        if (hasRibbon)
        {
            // A cover stop is set only for a ribbon running along y on a lid with a notch. C02
            // gets its own stop name and every other lid gets "c01-above".
            string? coverStop = ax != "x" && model.Notch is not null ? (lid == "C02" ? "c02-stop" : "c01-above") : null;
            ribbon = new LiddedBoxRibbon(ribW, ax, kind == "bow" ? bowCy : 0, N(values, LiddedBoxTemplateDefinition.DecoId("top", "drel")), coverStop);
            // A ribbon along x reserves a horizontal band of ribW/2 + 2 either side of its Yb. The
            // ±1000 extents make the band span the whole lid.
            if (ax != "y") keeps.Add(new LiddedBoxKeep(false, -1000, ribbon.Yb - ribW / 2 - 2, 1000, ribbon.Yb + ribW / 2 + 2, 0, "ribbon"));
            // A ribbon along y reserves the matching vertical band centred on x = 0.
            if (ax != "x") keeps.Add(new LiddedBoxKeep(false, -ribW / 2 - 2, -1000, ribW / 2 + 2, 1000, 0, "ribbon"));
        }

        double centerX = (B0.X0 + B0.X1) / 2, centerY = (B0.Y0 + B0.Y1) / 2;
        LiddedBoxZone textZone = new(B0.X0, B0.X1, B0.Y0, B0.Y1);
        LiddedBoxZone? deco = null;
        // With no decoration and a knob present, text is limited to the part below the knob's keep
        // radius, and the composition becomes "front".
        if (kind == "none" && model.Knob is { } knob) { textZone = new LiddedBoxZone(B0.X0, B0.X1, B0.Y0, -knob.D / 2 - 2); comp = "front"; }
        bool patternActive = kind == "pattern" && PatternActive(values, "top");
        if (kind == "pattern")
        {
            // The default pattern size is 26% (corner) or 30% of the smaller region side. For
            // example, a 50 × 40 region gives 10.4 for a corner pattern and 12 otherwise.
            double size = E(values, LiddedBoxTemplateDefinition.DecoId("top", "psz")) == "custom"
                ? N(values, LiddedBoxTemplateDefinition.DecoId("top", "ps"))
                : Math.Min(B0.Width, B0.Depth) * (comp == "cornerPat" ? 0.26 : 0.30);
            // This only reserves a deco zone and trims text away from it. The actual pattern
            // position is searched for further down.
            switch (comp)
            {
                case "cornerPat":
                    deco = new LiddedBoxZone(B0.X1 - size - 1, B0.X1 - 1, B0.Y1 - size - 1, B0.Y1 - 1);
                    break;
                case "patLeft":
                    deco = new LiddedBoxZone(B0.X0 + 1, B0.X0 + 1 + size, centerY - size / 2, centerY + size / 2);
                    textZone = new LiddedBoxZone(B0.X0 + size + 4, B0.X1, B0.Y0, B0.Y1);
                    break;
                default:
                    deco = new LiddedBoxZone(centerX - size / 2, centerX + size / 2, B0.Y1 - size - 1, B0.Y1 - 1);
                    textZone = new LiddedBoxZone(B0.X0, B0.X1, B0.Y0, B0.Y1 - size - 4);
                    break;
            }
            // A corner pattern cannot share the centre with a knob, so text again moves below the
            // knob.
            if (model.Knob is { } knob2 && comp == "cornerPat") textZone = new LiddedBoxZone(B0.X0, B0.X1, B0.Y0, -knob2.D / 2 - 2);
        }
        LiddedBoxZone? bowZone = null;
        if (kind == "bow" && bow is not null)
        {
            var c = bow.Value;
            bowZone = new LiddedBoxZone(c.X - bowL / 2, c.X + bowL / 2, bowCy - bowH / 2, bowCy + bowH / 2);
            // With bowLeft, text takes the area to the right of the bow plus 2. With bowTop, it
            // takes the area below the bow minus 2.
            textZone = comp == "bowLeft"
                ? new LiddedBoxZone(c.X + bowL / 2 + 2, B0.X1, B0.Y0, B0.Y1)
                : new LiddedBoxZone(B0.X0, B0.X1, B0.Y0, bowCy - bowH / 2 - 2);
        }
        if (kind == "ribbon")
        {
            double half = ribW / 2 + 2;
            // Candidate text zones are the two sides of the ribbon band for each axis. For a
            // cross-shaped ribbon they are the two lower quadrants.
            LiddedBoxZone[] cands = ax switch
            {
                "x" => [new(B0.X0, B0.X1, B0.Y0, -half), new(B0.X0, B0.X1, half, B0.Y1)],
                "y" => [new(B0.X0, -half, B0.Y0, B0.Y1), new(half, B0.X1, B0.Y0, B0.Y1)],
                _ => [new(B0.X0, -half, B0.Y0, -half), new(half, B0.X1, B0.Y0, -half)],
            };
            // Picks the candidate with the largest area, clamping negative widths and heights to
            // zero so inverted zones score 0.
            textZone = cands.OrderByDescending(z => Math.Max(0, z.Width) * Math.Max(0, z.Height)).First();
        }

        var blocks = new List<LiddedBoxBlock>();
        double releifDepth = N(values, LiddedBoxTemplateDefinition.TextId("top", "rel")), engraveDepth = N(values, LiddedBoxTemplateDefinition.TextId("top", "dep"));
        // A pattern is placed only when the kind is pattern and PatternActive holds. Otherwise the
        // reserved deco zone stays empty.
        if (deco is { } dz && patternActive)
        {
            double size = Math.Min(dz.Width, dz.Height);
            double centerXValue = (dz.X0 + dz.X1) / 2, centerYValue = (dz.Y0 + dz.Y1) / 2;
            (double X, double Y)? placePattern(double candidateSize)
            {
                // Uses the same 26-step slide toward the centroid as the bow search. This time it
                // checks the knob and any earlier keeps.
                for (int step = 0; step <= 25; step++)
                {
                    double t = step * 0.04;
                    double cx = centerXValue + (centroid.X - centerXValue) * t, cy = centerYValue + (centroid.Y - centerYValue) * t;
                    if (LiddedBoxPlanar.RectIn(region, cx - candidateSize / 2, cy - candidateSize / 2, cx + candidateSize / 2, cy + candidateSize / 2, keeps) is null)
                        return (cx, cy);
                }
                return null;
            }
            double chosen = size;
            var center = placePattern(chosen);
            if (center is null && E(values, LiddedBoxTemplateDefinition.DecoId("top", "psz")) != "custom")
                while (center is null && chosen > 6) { chosen -= 0.5; center = placePattern(chosen); }
            if (center is { } patternCenter)
            {
                // Any relief value other than "engraved" counts as raised, and the block takes the
                // relief height instead of the engrave depth.
                bool relief = E(values, LiddedBoxTemplateDefinition.DecoId("top", "prelief")) != "engraved";
                blocks.Add(new LiddedBoxBlock("pattern", patternCenter.X, patternCenter.Y, chosen, chosen, relief, relief ? releifDepth : engraveDepth));
                // The placed pattern adds a 2 mm keep so the bow check below cannot overlap it.
                keeps.Add(new LiddedBoxKeep(false, patternCenter.X - chosen / 2 - 2, patternCenter.Y - chosen / 2 - 2, patternCenter.X + chosen / 2 + 2, patternCenter.Y + chosen / 2 + 2, 0, "pattern"));
                // Text zones are recomputed from the real pattern centre, because the search may
                // have moved it away from the reserved zone.
                if (comp == "patTop") textZone = new LiddedBoxZone(B0.X0, B0.X1, B0.Y0, patternCenter.Y - chosen / 2 - 2);
                if (comp == "patLeft") textZone = new LiddedBoxZone(patternCenter.X + chosen / 2 + 2, B0.X1, B0.Y0, B0.Y1);
            }
            else
                issue(LiddedBoxTemplateDefinition.DecoId("top", "ps"), "C-LID-DECO-FIT", $"盖顶图案（{F(Math.Round(chosen, 1))} mm）放不下：{(model.Knob is not null ? "与圆钮避让区或" : "")}超出盖顶可用区。", new LiddedBoxIssueContext("top", null, chosen, 0, null));
        }
        if (kind == "pattern" && !patternActive)
            note(LiddedBoxTemplateDefinition.DecoId("top", "pat"), "N-LID-PAT-OFF", "盖顶图案未选择：不参与生成（设置保留）。");

        if (bowZone is { } bz)
        {
            // Ribbon keeps are left out so the bow may sit on its own ribbon. The knob and pattern
            // still block it.
            var cands = keeps.Where(k => k.Why != "ribbon").ToArray();
            var why = LiddedBoxPlanar.RectIn(region, bz.X0, bz.Y0, bz.X1, bz.Y1, cands);
            // "edge" means the bow leaves the region. Any other reason is a keep name, shown
            // through KeepName.
            if (why is not null) issue(LiddedBoxTemplateDefinition.DecoId("top", "bowL"), "C-LID-DECO-FIT", $"蝴蝶结（长边 {F(bowL)}）放不下：{(why == "edge" ? $"超出盖顶可用区{(lid == "C03" ? "（滑片导轨安全区）" : "")}" : $"与{KeepName(why)}重叠")}。", new LiddedBoxIssueContext("top", null, bowL, 0, null));
            else { blocks.Add(new LiddedBoxBlock("bow", (bz.X0 + bz.X1) / 2, (bz.Y0 + bz.Y1) / 2, bowL, bowH, true, N(values, LiddedBoxTemplateDefinition.DecoId("top", "drel")))); keeps.Add(new LiddedBoxKeep(false, bz.X0 - 2, bz.Y0 - 2, bz.X1 + 2, bz.Y1 + 2, 0, "bow")); }
        }

        bool textActive = TextActive(values, "top");
        if (B(values, LiddedBoxTemplateDefinition.TextId("top", "on")) && !textActive)
            note(LiddedBoxTemplateDefinition.TextId("top", "text"), "N-LID-TXT-EMPTY", "盖顶祝福已启用但内容为空：不生成。");
        // Text needs at least 4 mm of width and 3 mm of height. A zone squeezed negative by the
        // decorations also fails here.
        if (textActive && (textZone.Width < 4 || textZone.Height < 3))
            issue(LiddedBoxTemplateDefinition.TextId("top", "text"), "C-LID-TEXT-FIT", $"盖顶没有可用排版区（{F(Math.Round(Math.Max(0, textZone.Width), 1))}×{F(Math.Round(Math.Max(0, textZone.Height), 1))} mm）。", new LiddedBoxIssueContext("top", null, 0, 0, null));

        double ttTop = model.TT;
        // The deepest engraving wins, whether from engraved text or an engraved pattern. The value
        // is 0 when neither is engraved.
        double engraveDepthAmount = Math.Max(textActive && E(values, LiddedBoxTemplateDefinition.TextId("top", "relief")) == "engraved" ? engraveDepth : 0,
            patternActive && S("prelief") == "engraved" ? engraveDepth : 0);
        // Residual thickness is the top thickness minus that depth. With no engraving there is no
        // residual to check.
        double? @residual = engraveDepthAmount > 0 ? ttTop - engraveDepthAmount : null;
        // Residual thickness must be at least 1 mm, with 0.9995 absorbing rounding. For example,
        // TT 2 with depth 1.2 leaves 0.8 and raises the issue.
        if (@residual is { } r && r < 0.9995)
            issue(LiddedBoxTemplateDefinition.TextId("top", "dep"), "C-LID-RESIDUAL", $"盖顶凹刻后残厚 {F(r)} mm < {F(1)}（{(lid == "C03" ? "滑片厚" : "盖顶厚")} {F(ttTop)} − 凹字深 {F(engraveDepthAmount)}）。", new LiddedBoxIssueContext("top", null, r, 1, null));

        var topFeatures = new List<LiddedBoxFeature>();
        // Bow and pattern blocks become rectangular features centred on their block centre.
        foreach (var b in blocks)
            topFeatures.Add(new LiddedBoxFeature(b.Kind, b.Kind == "bow" ? Fragments["feature.bow"] : Fragments["feature.pattern"], LiddedBoxPlanar.Rect(b.Cx - b.W / 2, b.Cy - b.H / 2, b.Cx + b.W / 2, b.Cy + b.H / 2), null, b.Raised, b.Height));
        if (ribbon is { } rb)
        {
            // The ribbon band is cut from the pick outline and cleaned. It becomes a feature only
            // if the result has more than two points.
            if (ax != "y" && PenHolderPlanar.Clean(PenHolderPlanar.YBand(pickOuter, rb.Yb - ribW / 2, rb.Yb + ribW / 2)) is { } tube && tube.Length > 2)
                topFeatures.Add(new LiddedBoxFeature("ribbon", Fragments["feature.ribbonX"], tube, null, true, rb.Height));
            if (ax != "x" && PenHolderPlanar.Clean(PenHolderPlanar.XBand(pickOuter, -ribW / 2, ribW / 2)) is { } tube2 && tube2.Length > 2)
                topFeatures.Add(new LiddedBoxFeature("ribbon", Fragments["feature.ribbonY"], tube2, null, true, rb.Height));
        }

        LiddedBoxBorder? finalBorder = null;
        if (borderOn)
        {
            double indentValue = N(values, "border.inset"), width = N(values, "border.w");
            TorviNia.Core.Models.CadVector2[] oo, oi;
            if (lid == "C03")
            {
                var b = PenHolderPlanar.Bounds(pickOuter);
                // The C03 border is a rectangular frame inset from the slide rectangle: the outer
                // ring sits at the inset and the inner ring a further width in.
                oo = LiddedBoxPlanar.Rect(b.X0 + indentValue, b.Y0 + indentValue, b.X1 - indentValue, b.Y1 - indentValue);
                oi = LiddedBoxPlanar.Rect(b.X0 + indentValue + width, b.Y0 + indentValue + width, b.X1 - indentValue - width, b.Y1 - indentValue - width);
            }
            else
            {
                oo = TopOuterAt(model, indentValue);
                oi = TopOuterAt(model, indentValue + width);
            }
            // The border is skipped if either ring collapses below three points, e.g. when the
            // inset consumes a small lid.
            if (oo.Length >= 3 && oi.Length >= 3)
            {
                // The border mode string records which outline the border follows: the slide
                // rectangle, the notch, or the plain outline.
                finalBorder = new LiddedBoxBorder(oo, oi, width, indentValue, lid == "C03" ? "slide-safe" : lid == "C02" && model.Notch is not null ? "notch-follow" : "outline");
                topFeatures.Add(new LiddedBoxFeature("border", Fragments["feature.border"], oo, oi, true, 0.6));
            }
        }
        if (model.Knob is { } knobF)
            topFeatures.Add(new LiddedBoxFeature("knob", Fragments["feature.knob"], LiddedBoxPlanar.Circle(0, 0, knobF.D / 2, 72), null, true, knobF.H));

        var top = new LiddedBoxTop { Outline = outline, Region = region, DecoOuter = pickOuter, Keeps = keeps, Composition = comp, TextZone = textZone, Blocks = blocks, Ribbon = ribbon, Border = finalBorder, Features = topFeatures, Residual = @residual, TextActive = textActive };
        // TopRelief is the tallest raised feature other than the knob. It is 0 when there are
        // none.
        double reliefHeight = topFeatures.Where(f => f.Raised && f.Kind != "knob").Select(f => f.Height).DefaultIfEmpty(0).Max();
        // Raised top text can raise TopRelief to the text relief height.
        if (textActive && E(values, LiddedBoxTemplateDefinition.TextId("top", "relief")) == "raised") reliefHeight = Math.Max(reliefHeight, releifDepth);
        return model with { Top = top, TopRelief = reliefHeight };
    }

    /// <summary>
    /// Valid compositions per kind. Unknown kinds, including "none", only accept "center".
    /// </summary>
    public static bool CompositionValid(string kind, string comp) => kind switch
    {
        "pattern" => comp is "cornerPat" or "patLeft" or "patTop",
        "ribbon" => comp is "ribText",
        "bow" => comp is "bowTop" or "bowLeft",
        _ => comp is "center",
    };

    /// <summary>
    /// Default composition for each kind, chosen from the valid set above.
    /// </summary>
    public static string DefaultComposition(string kind) => kind switch
    {
        "pattern" => "cornerPat",
        "ribbon" => "ribText",
        "bow" => "bowTop",
        _ => "center",
    };

    /// <summary>
    /// Maps a keep reason to its display fragment, falling back to the raw reason when there is
    /// none.
    /// </summary>
    private static string KeepName(string why) => Fragments.TryGetValue("feature." + why, out var t) ? t : why;

    private static LiddedBoxModel LayoutFront(
        IReadOnlyDictionary<string, TemplateParameterValue> values, LiddedBoxModel model,
        Action<string, string, string, LiddedBoxIssueContext?> issue, Action<string, string, string> note)
    {
        bool textOn = TextActive(values, "front");
        bool patternActive = PatternActive(values, "front");
        // The front kind depends only on the model shape. "face" is a flat wall, and the other
        // kind is treated as a pad on a curved edge.
        string kind = LiddedBoxTemplateDefinition.FrontKind(model.Shape);
        if (B(values, LiddedBoxTemplateDefinition.TextId("front", "on")) && !textOn)
            note(LiddedBoxTemplateDefinition.TextId("front", "text"), "N-LID-TXT-EMPTY", "盒身前侧祝福已启用但内容为空：不生成。");
        // With neither text nor pattern active, the front keeps only its kind and no area.
        if (!textOn && !patternActive) return model with { Front = new LiddedBoxFront { Kind = kind } };

        // The top limit is the lower of Forbid and H − 2, less 2 more. For example, Forbid 30 and
        // H 40 give 28; the bottom is fixed at 4.
        double maxTop = Math.Min(model.Forbid, model.H - 2) - 2, bottom = 4, left, right, yPlane;
        double padHalf = 0;
        if (kind == "face")
        {
            // The flat face is narrowed by the corner radius plus 2 on each side.
            double half = model.W / 2 - model.R - 2;
            left = -half;
            right = half;
            yPlane = model.Outer.Y0;
        }
        else
        {
            var ringOnly = model.Outline.FineRing(0);
            double yMin = model.Outer.Y0;
            // gapAt measures how far the outline at a given x lies behind the front-most y. A
            // missing hit counts as 99, so it fails the 3 mm test.
            double gapAt(double x) { var h = PenHolderPlanar.Hits(ringOnly, false, x); return h.Length == 0 ? 99 : h.Min() - yMin; }
            double lo = 0, hi = model.Outer.Width / 2;
            // Bisects 40 times for the widest half-width at which both ±x stay within 3 mm of the
            // front. That half-width becomes the pad, trimmed 2.5 per side.
            for (int i = 0; i < 40; i++) { double mid = (lo + hi) / 2; if (gapAt(mid) <= 3 && gapAt(-mid) <= 3) lo = mid; else hi = mid; }
            padHalf = lo;
            left = -lo + 2.5;
            right = lo - 2.5;
            // The pad plane sits 0.8 in front of the box's front-most y.
            yPlane = yMin - 0.8;
        }
        var frontArea = new LiddedBoxZone(left, right, bottom, maxTop);
        var front = new LiddedBoxFront { Kind = kind, Area = frontArea, YPlane = yPlane, PadHalf = padHalf, TextActive = textOn, Active = true, TextZone = frontArea };

        // At least 8 mm of width and 6 mm of height are needed. Otherwise the front returns its
        // area without blocks.
        if (right - left < 8 || maxTop - bottom < 6)
        {
            issue(LiddedBoxTemplateDefinition.TextId("front", "on"), "C-LID-FRONT-ROOM", $"盒身前侧可用区只有 {F(Math.Round(Math.Max(0, right - left), 1))}×{F(Math.Round(Math.Max(0, maxTop - bottom), 1))} mm（{(kind == "pad" ? $"曲面前缘平面标识台受边缘附加厚 ≤ {F(3)} 限制" : "前平面")}{(model.Lid == "C01" ? $"；上沿让出盖裙覆盖区＋留边 {F(2)}" : model.Lid == "C04" ? "；上沿让出螺纹颈部" : "")}）：请关闭盒身前侧标识或改在盖顶。", new LiddedBoxIssueContext("front", null, 0, 0, null));
            return model with { Front = front };
        }
        var frontPoly = LiddedBoxPlanar.Rect(left, bottom, right, maxTop);
        var blocks = new List<LiddedBoxBlock>(); var textZone = frontArea;
        double rel = N(values, LiddedBoxTemplateDefinition.TextId("front", "rel")), dep = N(values, LiddedBoxTemplateDefinition.TextId("front", "dep"));
        // With text off, the pattern is always raised. With text on, it follows the text relief
        // setting.
        bool relief = !textOn || E(values, LiddedBoxTemplateDefinition.TextId("front", "relief")) != "engraved";
        if (patternActive)
        {
            double size = E(values, LiddedBoxTemplateDefinition.DecoId("front", "psz")) == "custom"
                ? N(values, LiddedBoxTemplateDefinition.DecoId("front", "ps"))
                : textOn ? Math.Min(maxTop - bottom, (right - left) * 0.4) * 0.85 : Math.Min(maxTop - bottom - 1, (right - left) * 0.4);
            double placeX, placeY;
            if (textOn)
            {
                // text and decoration share the front zone: side by side by default; in column layout the text
                // keeps the full zone width but stays below the decoration (they don't overlap).
                if (E(values, LiddedBoxTemplateDefinition.DecoId("front", "lay")) == "col")
                {
                    placeX = (frontArea.X0 + frontArea.X1) / 2; placeY = frontArea.Y1 - size / 2 - 0.5;
                    textZone = new LiddedBoxZone(frontArea.X0, frontArea.X1, frontArea.Y0, frontArea.Y1 - size - 2);
                }
                else
                {
                    placeX = frontArea.X0 + size / 2 + 0.5; placeY = (frontArea.Y0 + frontArea.Y1) / 2;
                    textZone = new LiddedBoxZone(frontArea.X0 + size + 2, frontArea.X1, frontArea.Y0, frontArea.Y1);
                }
            }
            else { placeX = (frontArea.X0 + frontArea.X1) / 2; placeY = (frontArea.Y0 + frontArea.Y1) / 2; }
            // Checks only against the front rectangle; the front has no keeps.
            if (LiddedBoxPlanar.RectIn(frontPoly, placeX - size / 2, placeY - size / 2, placeX + size / 2, placeY + size / 2, null) is not null)
                issue(LiddedBoxTemplateDefinition.DecoId("front", "ps"), "C-LID-DECO-FIT", $"盒身前侧图案（{F(Math.Round(size, 1))} mm）放不下。", new LiddedBoxIssueContext("front", null, size, 0, null));
            else blocks.Add(new LiddedBoxBlock("pattern", placeX, placeY, size, size, relief, relief ? rel : dep));
        }
        if (textOn && (textZone.Width < 4 || textZone.Height < 3))
            issue(LiddedBoxTemplateDefinition.TextId("front", "text"), "C-LID-TEXT-FIT", $"盒身前侧没有可用排版区（{F(Math.Round(Math.Max(0, textZone.Width), 1))}×{F(Math.Round(Math.Max(0, textZone.Height), 1))} mm）。", new LiddedBoxIssueContext("front", null, 0, 0, null));
        // Only an engraved front uses its depth here. Raised fronts skip the residual check.
        double reliefHeight = !relief ? dep : 0;
        // Only a flat face has a wall thickness to test. The threshold is the same 1 mm with
        // rounding tolerance as on the top.
        if (reliefHeight > 0 && kind == "face" && model.Tw - reliefHeight < 0.9995)
            issue(LiddedBoxTemplateDefinition.TextId("front", "dep"), "C-LID-RESIDUAL", $"盒身前壁凹刻后残厚 {F(model.Tw - reliefHeight)} < {F(1)}。", new LiddedBoxIssueContext("front", null, model.Tw - reliefHeight, 1, null));
        return model with
        {
            Front = front with { Blocks = blocks, TextZone = textZone },
        };
    }

    /// <summary>支撑体检：未完全落在盖顶实体轮廓内的特征列为悬空风险。</summary>
    public static IReadOnlyList<LiddedBoxOverhang> SupportCheck(LiddedBoxModel model, IReadOnlyList<LiddedBoxFeature> features)
    {
        // Uses a slight negative offset instead of the 0 used for the outline. A feature counts as
        // supported only if Support finds it inside this ring.
        var flat = TopOuterAt(model, -0.01);
        var infos = new List<LiddedBoxOverhang>();
        foreach (var f in features)
        {
            var s = LiddedBoxPlanar.Support(f.Outer, f.Hole, flat);
            if (s.Inside) continue;
            var p = s.At;
            // An unsupported point within notch radius + 1 of a C02 notch circle is tagged
            // "notch".
            bool inNotch = model.Lid == "C02" && model.Notch?.Circle is { } b && Math.Sqrt((p.X - b.Cx) * (p.X - b.Cx) + (p.Y - b.Cy) * (p.Y - b.Cy)) < b.R + 1;
            // On C03, a point within half the slot's first value + 1 of x = 0, and below YF plus
            // its second value + 1, is tagged "slot". Anything else is "edge".
            bool inSlot = model.Lid == "C03" && model.Slide.SlotCut is { } c && Math.Abs(p.X) < c.Item1 / 2 + 1 && p.Y < model.Slide.YF + c.Item2 + 1;
            infos.Add(new LiddedBoxOverhang(f.Kind, f.Name, s.Area, p, inNotch ? "notch" : inSlot ? "slot" : "edge"));
        }
        return infos;
    }
}
