/*
 * Computes the flat outlines of a storage box: the outer shell, the inner cavity and the rim as
 * rounded rectangles, the divider cells clipped to the cavity, and the placement of the front-wall
 * label. Cells turns the cavity into Clipper integer paths multiplied by Scale, intersects each
 * layout rectangle with it, and converts the result back to millimetres. LayoutLabel sizes the
 * text and pattern against model.FrontArea. When the label does not fit or sits too close to the
 * hole, it throws StorageBoxGenerationException. Where it can, the exception carries a corrective
 * action, found by rerunning the layout on corrected parameters with verification turned off.
 */
using System.Numerics;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DoorSign;

namespace TorviNia.Geometry.Templates.StorageBox;

/// <summary>收纳盒生成器的平面几何计算。</summary>
public static class StorageBoxGeometry
{
    /// <summary>
    /// Millimetre-to-Clipper factor: 1.5 mm becomes 150000 integer units.
    /// </summary>
    private const double Scale = 100_000d;
    /// <summary>
    /// The pattern is a square whose side is 1.15 times the text height h.
    /// </summary>
    private const double PatternRatio = 1.15d;
    /// <summary>
    /// Gap between the pattern and the text, as a fraction of h; it is used only when both are
    /// present.
    /// </summary>
    private const double TextGapRatio = 0.35d;
    /// <summary>
    /// The automatic height uses at most 72% of the usable height, 92% of the usable width and 14
    /// mm.
    /// </summary>
    private const double AutoRatio = 0.72d;
    private const double AutoWidthRatio = 0.92d;
    private const double AutoMaximum = 14d;
    public static Vector2[][] Outer(StorageBoxModel model)
        => NameplatePlanarGeometry.Shape("rounded-rectangle", model.W, model.D, model.R, 3);

    public static Vector2[][] Cavity(StorageBoxModel model)
        => NameplatePlanarGeometry.Shape("rounded-rectangle", model.Wi, model.Di, model.Ri, 3);

    /// <summary>
    /// Grows each side by RimE and the corner radius by the same amount, so the rim corner stays
    /// concentric with the outer corner.
    /// </summary>
    public static Vector2[][] RimOuter(StorageBoxModel model)
        => NameplatePlanarGeometry.Shape("rounded-rectangle",
            model.W + 2 * model.Body.RimE, model.D + 2 * model.Body.RimE,
            model.R + model.Body.RimE, 3);

    /// <summary>返回每个分格与腔体内侧的平面相交环；相交结果不是单一环时拒绝。</summary>
    public static IReadOnlyList<(StorageBoxRegion Region, Vector2[][] Rings)> Cells(StorageBoxModel model)
    {
        // The cavity is converted once and reused for every region.
        var cavity = Paths(Cavity(model));
        var cells = new List<(StorageBoxRegion, Vector2[][])>();
        foreach (var region in model.Layout.Regions)
        {
            // Rings drops near-zero-area pieces first, so the count below reflects real pieces
            // only.
            var rings = Rings(Clipper.Intersect(
                Paths([Rectangle(region.X0, region.Y0, region.X1, region.Y1)]),
                cavity, FillRule.NonZero));
            // The count is zero when the region lies outside the cavity, and more than one when
            // the cavity corner arcs cut it apart.
            if (rings.Length != 1)
                throw new StorageBoxGenerationException("r", "B-CELL-SPLIT",
                    $"区域 {region.Id} 被内角圆弧截断或分裂，隔板无法与腔壁可靠连接；请减小外圆角或调整分格。");
            cells.Add((region, rings));
        }
        return cells;
    }

    /// <summary>
    /// Corners run counter-clockwise when x0 &lt; x1 and y0 &lt; y1.
    /// </summary>
    public static Vector2[] Rectangle(double x0, double y0, double x1, double y1)
        => [new((float)x0, (float)y0), new((float)x1, (float)y0), new((float)x1, (float)y1), new((float)x0, (float)y1)];

    /// <summary>排布前壁标签：自动字高取前壁可用区能容纳的最大值（最多 14 mm，按 0.01 mm 向下取整），低于 3.5 mm 时拒绝；指定字高超出可用区时拒绝，不会自动缩字。</summary>
    public static StorageBoxLabelArt LayoutLabel(
        IReadOnlyDictionary<string, TemplateParameterValue> values, StorageBoxModel model,
        IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns,
        CancellationToken token)
        => LayoutLabel(values, model, texts, patterns, true, token);

    /// <summary>
    /// The public overload passes verify = true; Alternative passes false, so trial layouts never
    /// search for further alternatives.
    /// </summary>
    private static StorageBoxLabelArt LayoutLabel(
        IReadOnlyDictionary<string, TemplateParameterValue> values, StorageBoxModel model,
        IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns, bool verify,
        CancellationToken token)
    {
        var (a0, a1, by0, by1) = model.FrontArea;
        double aw = a1 - a0, ah = by1 - by0;
        TemplateTextOutline? text = null;
        if (StorageBoxParameterResolver.LabelNeedsFont(values))
        {
            // An outline built for different text is treated as missing.
            if (!texts.TryGetValue("lbText", out var f)
                || f.Text != StorageBoxParameterResolver.T(values, "lbText"))
                throw new StorageBoxGenerationException("font", "W-FONT-MISSING",
                    "缺少与当前文字一致的字形轮廓，请选择本机可用字体。");
            if (!f.Clusters.SelectMany(c => c.Contours).Any())
                throw new StorageBoxGenerationException("font", "W-FONT-GLYPH",
                    "所选字体没有这些文字的字形（缺字），请选择覆盖全部文字的字体。");
            text = f;
        }
        Vector2[][]? image = null;
        if (StorageBoxParameterResolver.LabelHasPattern(values))
        {
            if (!patterns.TryGetValue("lbPat", out var resource)
                || resource.AssetId != StorageBoxParameterResolver.E(values, "lbPat"))
                throw new StorageBoxGenerationException("lbPat", "W-PATTERN-MISSING",
                    "图案资源缺失，请重新选择图案。");
            image = DoorSignFaceLayout.Scaled(resource, 1, 0);
        }
        // unit is the line width at height 1, so the width at height h is unit * h.
        double unit = text is null ? 0 : LineWidth(text, 1);
        string label = text is null ? "图案" : $"「{StorageBoxParameterResolver.T(values, "lbText")}」";
        string slot = text is null ? "lbPat" : "lbText";
        // Total content width: text plus pattern plus gap. Example: unit 4, both present, h 10
        // gives 40 + 11.5 + 3.5 = 55.
        double bbox(double h) => unit * h
            + (image is null ? 0 : h * PatternRatio + (text is null ? 0 : h * TextGapRatio));
        // When a pattern is present, its 1.15h square sets the height.
        double glyphHeight(double h) => image is null ? h : h * PatternRatio;
        // In left mode, lbX is measured from the left outer edge and shifted by -W/2 into centred
        // coordinates; otherwise the content is centred in the front area.
        double LeftX(double size) => StorageBoxParameterResolver.E(values, "lbPos") == "left"
            ? -model.W / 2 + StorageBoxParameterResolver.N(values, "lbX")
            : (a0 + a1) / 2 - bbox(size) / 2;
        bool Fits(double size)
        {
            double left = LeftX(size);
            return bbox(size) <= aw + 1e-6 && glyphHeight(size) <= ah + 1e-6
                && left >= a0 - 1e-6 && left + bbox(size) <= a1 + 1e-6;
        }
        // Applies the action and re-evaluates the model, then reruns the whole layout. Returns the
        // action only when that layout succeeds.
        string? Alternative(string action)
        {
            var corrected = StorageBoxParameterResolver.Correct(values, action);
            var evaluated = StorageBoxParameterResolver.Evaluate(corrected);
            if (!evaluated.IsValid) return null;
            try
            {
                LayoutLabel(corrected, evaluated, texts, patterns, false, token);
                return action;
            }
            catch (StorageBoxGenerationException)
            {
                return null;
            }
        }
        // Example without a pattern: ah 20 gives min(14.4, 14) = 14; aw 50 and unit 4 give 50 *
        // 0.92 / 4 = 11.5, so capacity is 11.5.
        double capacity = Math.Min(Math.Min(ah * AutoRatio / (image is null ? 1 : PatternRatio), AutoMaximum),
            aw * AutoWidthRatio / bbox(1));
        // Rounds down to 0.01 mm. The 1e-7 nudge keeps a value stored as 11.4999999 from dropping
        // to 11.49.
        capacity = Math.Floor(capacity * 100 + 1e-7) / 100;
        double h;
        if (StorageBoxParameterResolver.E(values, "lbHm") == "custom")
        {
            h = StorageBoxParameterResolver.N(values, "lbTh");
            // Switching to auto is offered only when the automatic height would itself be valid.
            // It is computed before both checks so that either error can carry it.
            var alternative = verify && capacity >= 3.5 - 1e-9 && Fits(capacity) ? Alternative("set:lbHm=auto") : null;
            if (bbox(h) > aw + 1e-6)
                throw new StorageBoxGenerationException("lbTh", "C-LABEL-WIDE",
                    $"指定字高 {StorageBoxParameterResolver.F(h)} mm 时内容宽 {StorageBoxParameterResolver.F(bbox(h))} mm，超出前壁可用宽 {StorageBoxParameterResolver.F(aw)} mm；不会自动缩字。", alternative);
            if (glyphHeight(h) > ah + 1e-6)
                throw new StorageBoxGenerationException("lbTh", "C-LABEL-TALL",
                    $"指定字高 {StorageBoxParameterResolver.F(h)} mm 超出前壁可用高 {StorageBoxParameterResolver.F(ah)} mm（已扣口沿/缺口带与上下边距）；不会自动缩字。", alternative);
        }
        else
        {
            h = capacity;
            // 3.5 mm is the smallest height allowed in automatic mode.
            if (h < 3.5 - 1e-9)
                throw new StorageBoxGenerationException(slot, "C-LABEL-AUTO-MIN",
                    $"前壁可用区 {StorageBoxParameterResolver.F(aw)} × {StorageBoxParameterResolver.F(ah)} mm 放不下{label}：" +
                    $"自动字高只能到 {StorageBoxParameterResolver.F(h)} mm，低于最小 " +
                    $"{StorageBoxParameterResolver.F(3.5)} mm；不继续缩字。" +
                    "请缩短文字、关闭口沿/缺口或增大盒身。");
        }
        double width = bbox(h);
        double height = glyphHeight(h);
        double x = LeftX(h);
        // In centred mode this only repeats the size checks. A fixed left margin can still push
        // the content past a0 or a1; centring is offered only when the content width fits.
        if (!Fits(h))
            throw new StorageBoxGenerationException("lbX", "C-LABEL-LEFT",
                $"标签固定左边距 {StorageBoxParameterResolver.F(StorageBoxParameterResolver.N(values, "lbX"))} mm：" +
                $"内容占距左外边 {StorageBoxParameterResolver.F(StorageBoxParameterResolver.N(values, "lbX"))}…" +
                $"{StorageBoxParameterResolver.F(StorageBoxParameterResolver.N(values, "lbX") + bbox(h))} mm，" +
                $"超出前壁可用区 {StorageBoxParameterResolver.F(a0 + model.W / 2)}…{StorageBoxParameterResolver.F(a1 + model.W / 2)} mm（自左外边量）。", verify && bbox(h) <= aw + 1e-6 ? Alternative("set:lbPos=center") : null);
        double center = (by0 + by1) / 2;
        // The pattern's centre sits 0.575h to the right of x, on the vertical centre line.
        Vector2[][] art = image is null ? []
            : NameplatePlanarGeometry.Transform(image, h * PatternRatio, 0,
                x + h * PatternRatio / 2, center);
        Vector2[][] labelGeometry = [];
        if (text is not null)
        {
            // The text starts after the pattern and the gap: 1.15h + 0.35h = 1.5h.
            double textLeft = x + (image is null ? 0 : h * 1.5);
            var drawn = Line(text, h);
            var outer = NameplatePlanarGeometry.Bounds(drawn);
            // The shift puts the text's bounding-box left edge at textLeft and its bottom at
            // center - h/2. The glyphs are then unioned and simplified at 0.01.
            labelGeometry = NameplatePlanarGeometry.SimplifyMeasured(
                NameplatePlanarGeometry.Union(NameplatePlanarGeometry.Transform(drawn, 1, 0,
                    textLeft - outer.Left, center - h / 2 - outer.Bottom)), 0.01, token);
        }
        // U0..U1 is the horizontal extent and V0..V1 the vertical extent, both using the box sizes
        // rather than the real outlines.
        var placed = new StorageBoxLabelArt(labelGeometry, art, h, x, x + width,
            center - height / 2, center + height / 2);
        Vector2[][] frontArea = [Rectangle(a0, by0, a1, by1)];
        // The bounding boxes fit, but the real glyph outlines must also lie inside the area.
        if (placed.All.Length > 0 && !NameplatePlanarGeometry.Contains(frontArea, placed.All))
            throw new StorageBoxGenerationException(slot, "C-LABEL-AREA",
                $"{label}的真实轮廓超出前壁可用区，请缩短文字或减小字高。");
        if (model.Hole && placed.All.Length > 0)
        {
            Vector2[][] circle = [NameplatePlanarGeometry.Ellipse(model.HoleD / 2, model.HoleD / 2,
                model.HoleX, model.HoleZ)];
            // Overlapping shapes count as zero clearance; the 1 mm minimum is checked below.
            double measured = NameplatePlanarGeometry.Intersects(circle, placed.All)
                ? 0 : NameplatePlanarGeometry.BoundaryClearance(circle, placed.All, token);
            if (measured < 1 - 1e-6)
            {
                string? hole = null;
                double radius = model.HoleD / 2, half = model.W / 2;
                // Tries moving the hole left of, right of, below or above the label by radius + 1
                // mm + 0.05, rounded outward to 0.1 mm. hoX is measured from the left edge, hence
                // + half. Example: U0 -20, half 50, radius 2: 30 - 3.05 = 26.95, which floors to
                // 26.9.
                var candidates = verify ? new [] { ("hoX", Math.Floor((placed.U0 + half - 1 - radius - .05) * 10.0) / 10.0),
                    ("hoX", Math.Ceiling((placed.U1 + half + 1 + radius + .05) * 10.0) / 10.0),
                    ("hoZ", Math.Floor((placed.V0 - 1 - radius - .05) * 10.0) / 10.0),
                    ("hoZ", Math.Ceiling((placed.V1 + 1 + radius + .05) * 10.0) / 10.0) } : [];
                foreach (var (slotName, value) in candidates)
                {
                    // A negative position lies beyond the left edge or the bottom.
                    if (value < 0) continue;
                    var candidate = StorageBoxParameterResolver.Evaluate(
                        StorageBoxParameterResolver.Correct(values, "set:" + slotName + "=" + StorageBoxParameterResolver.F(value)));
                    if (!candidate.IsValid) continue;
                    Vector2[][] circle2 = [NameplatePlanarGeometry.Ellipse(radius, radius, candidate.HoleX, candidate.HoleZ)];
                    // Cheap checks against the current label come before the full trial layout.
                    if (NameplatePlanarGeometry.Intersects(circle2, placed.All)) continue;
                    if (NameplatePlanarGeometry.BoundaryClearance(circle2, placed.All, token) < 1 - 1e-6) continue;
                    if ((hole = Alternative("set:" + slotName + "=" + StorageBoxParameterResolver.F(value))) is not null) break;
                }
                // Always thrown in this branch; hole is the first candidate whose full layout
                // succeeds, or null.
                throw new StorageBoxGenerationException("hoX", "C-HOLE-LABEL",
                    $"前壁圆孔（距左外边 {StorageBoxParameterResolver.F(model.HoleX + half)}、距外底面 {StorageBoxParameterResolver.F(model.HoleZ)} mm）与前壁文字/图案的" +
                    $"净距 {StorageBoxParameterResolver.F(Math.Round(measured, 2))} mm < 1 mm（标签" +
                    $"占距左外边 {StorageBoxParameterResolver.F(Math.Round(placed.U0 + half, 2))}…{StorageBoxParameterResolver.F(Math.Round(placed.U1 + half, 2))}、" +
                    $"距外底面 {StorageBoxParameterResolver.F(Math.Round(placed.V0, 2))}…{StorageBoxParameterResolver.F(Math.Round(placed.V1, 2))} mm）。", hole);
            }
        }
        return placed;
    }

    /// <summary>
    /// Scales the glyphs so their visible height equals height, with the lowest point at y = 0; x
    /// is scaled only, not shifted.
    /// </summary>
    private static Vector2[][] Line(TemplateTextOutline outline, double height)
    {
        var points = outline.Clusters.SelectMany(c => c.Contours).SelectMany(r => r).ToArray();
        double minY = points.Min(p => p.Y), visibleHeight = points.Max(p => p.Y) - minY;
        if (visibleHeight <= 0)
            throw new StorageBoxGenerationException("font", "W-FONT-GLYPH", "字体可见高度退化。");
        double k = height / visibleHeight;
        return outline.Clusters.SelectMany(c => c.Contours)
            .Select(r => r.Select(p => new Vector2((float)(p.X * k), (float)((p.Y - minY) * k))).ToArray()).ToArray();
    }

    /// <summary>
    /// Visible width scaled by height / visible height. It reads the same points as Line but uses
    /// no degenerate-height guard.
    /// </summary>
    private static double LineWidth(TemplateTextOutline outline, double height)
    {
        var points = outline.Clusters.SelectMany(c => c.Contours).SelectMany(r => r).ToArray();
        double minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
        return (points.Max(p => p.X) - points.Min(p => p.X)) * height / (maxY - minY);
    }
    /// <summary>
    /// Scales millimetre coordinates by Scale into Clipper integer points.
    /// </summary>
    private static Paths64 Paths(IEnumerable<Vector2[]> rings) => new(rings.Select(r => new Path64(r.Select(
        p => new Point64(p.X * Scale, p.Y * Scale)))));
    /// <summary>
    /// Drops paths whose absolute area is at most 1 square scaled unit, then divides the
    /// coordinates back into millimetres.
    /// </summary>
    private static Vector2[][] Rings(Paths64 paths) => paths
        .Where(p => Math.Abs(Clipper.Area(p)) > 1)
        .Select(p => p.Select(v => new Vector2((float)(v.X / Scale), (float)(v.Y / Scale))).ToArray()).ToArray();
}
