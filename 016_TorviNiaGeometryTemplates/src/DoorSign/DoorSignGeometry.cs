/*
 * Turns door-sign template values into planar geometry: the plate outline, mounting holes or ears
 * or a ring, deco ornaments, border bands, a safe content region, and a dictionary of named
 * measurements. Build resolves the plate and calls Outline, then runs one mount routine;
 * ScrewHoles, CordHoles and Ring all append into the shared holes, extras and measures collections
 * that Build later unions and cuts. Failed checks throw DoorSignGenerationException carrying a
 * field, a code, a message and, where one is found, a "set:field=value" suggestion. GrowFix and
 * BorderGapFix find their suggestions by rebuilding through Build with searchCorrections false, so
 * those rebuilds never start a search of their own. The low-level helpers (Inside, Distance,
 * Crossings, Fillet, Stroke) work directly on Vector2 rings.
 */
using System.Globalization;
using System.Numerics;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.DoorSign;

/// <summary>门牌 3D 几何（spec/05 §11、§18 步骤 6-12）：附录 A 外形、孔位自动/固定求解器、
/// 绳孔/耳圈/侧饰/边框条纹公式与校验；所有留量与间距均在距离/相交检查中约束。</summary>
public static class DoorSignGeometry
{
    /// <summary>边框环带与孔缘最小间隙（spec/05 §5.7）。</summary>
    public const double BorderHoleClearance = 0.45;
    /// <summary>边框带内缘到内容边界的视觉间距（spec/05 §5.7）。</summary>
    public const double BorderContentGap = 1.5;
    /// <summary>无边框时内容到外缘的最小距离（spec/05 §5.2）。</summary>
    public const double PlainContentMargin = 2.5;
    /// <summary>内容区离安装孔缘的最小间距（spec/05 §4.5）。</summary>
    public const double HoleContentGap = 0.5;
    /// <summary>装饰与牌面的统一最小抗断面搭接（spec/05 §7）。</summary>
    public const double DecoOverlap = 3.0;

    /// <summary>
    /// Runs every step in a fixed order: outline, mount, deco, border, safe region, then solid. The
    /// border and safe steps measure against the deco inner frame, while the solid uses the full
    /// plate outline. When searchCorrections is false, MarginShrinkFix, GrowFix and BorderGapFix
    /// are skipped and their suggestions come back null. The suggestions from CordHoles, Ring,
    /// SideOrnaments and BorderFitFix are computed either way.
    /// </summary>
    public static DoorSignStructure Build(
        IReadOnlyDictionary<string, TemplateParameterValue> values, bool searchCorrections = true)
    {
        var plate = DoorSignParameterResolver.Plate(values);
        var shape = plate.Shape;
        var mount = DoorSignParameterResolver.E(values, "mount");
        // W and H are the nominal plate size used by the ornament formulas, while the plate.*
        // measures below come from the real polygon bounds.
        double W = plate.Width, H = plate.Height;
        var measures = new Dictionary<string, double>(StringComparer.Ordinal);
        var plateOutline = Outline(values, plate);
        var plateBounds = NameplatePlanarGeometry.Bounds(plateOutline);
        measures["plate.w"] = plateBounds.Width;
        measures["plate.h"] = plateBounds.Height;
        measures["plate.minX"] = plateBounds.Left;
        measures["plate.maxX"] = plateBounds.Right;
        measures["plate.minY"] = plateBounds.Bottom;
        measures["plate.maxY"] = plateBounds.Top;
        measures["plate.t"] = DoorSignParameterResolver.N(values, "thickness");
        // A circle records its diameter as W, since Outline builds it from W alone.
        if (shape == "circle") measures["plate.d"] = W;
        // extras gathers extra solid pieces (ears, ring, top ornament) that are merged into the
        // body; holes gathers every kind of opening; decoRelief stays separate from the solid.
        var extras = new List<Vector2[]>();
        var holes = new List<DoorSignHole>();
        var decoRelief = new List<Vector2[]>();
        // Exactly one mount branch runs; any other mount value leaves holes and extras empty.
        if (mount == "screw")
        {
            ScrewHoles(values, plateOutline, holes, measures, searchCorrections);
        }
        else if (mount == "cord")
        {
            CordHoles(values, plateOutline, extras, holes, measures);
        }
        else if (mount == "knob")
        {
            Ring(values, plateOutline, extras, holes, measures);
        }
        // 扇饰（spec/05 §7）：顶饰、内框裁切与侧饰；顶饰与孔/绳耳冲突即报错
        var outline = plateOutline;
        if (shape == "deco")
        {
            if (DoorSignParameterResolver.B(values, "decoTopOn") && DoorSignParameterResolver.N(values, "decoTopHeight") > 1e-9)
            {
                var tw = DoorSignParameterResolver.N(values, "decoTopWidth");
                var th = DoorSignParameterResolver.N(values, "decoTopHeight");
                // The top ornament must leave 2 mm per side: for W = 100, a width of 97 fails. The
                // suggested width is W − 4 rounded down to a 0.5 step, so W = 100.7 suggests 96.5.
                if (tw > W - 2 * 2 + 1e-9)
                    throw new DoorSignGenerationException("decoTopWidth", "C-DECO-TOPW", $"顶饰宽度 {DoorSignParameterResolver.F(tw)} mm 须不大于主板宽 − 4 mm（{DoorSignParameterResolver.F(W - 4)} mm）。", "set:decoTopWidth=" + DoorSignParameterResolver.Invariant(Math.Floor((W - 4) * 2) / 2));
                var top = TopOrnament(H, tw, th);
                // This snapshot is taken before the ornament is appended to extras, so for a cord
                // mount it holds only the ear circles. For a knob mount it stays empty, so the
                // ring is never tested against the ornament.
                Vector2[][] ears = mount == "cord" ? extras.ToArray() : Array.Empty<Vector2[]>();
                extras.AddRange(top);
                decoRelief.AddRange(TopRays(top, H, th));
                measures["deco.topH"] = th;
                measures["deco.topW"] = tw;
                // Matches TopOrnament, whose apex sits th above the nominal top edge H/2.
                measures["deco.topMaxY"] = H / 2 + th;
                // Only screw and cord holes are checked, each widened by holeMargin; ear and ring
                // holes are excluded.
                foreach (var hole in holes.Where(x => x.Kind is "screw" or "cord"))
                    if (NameplatePlanarGeometry.Intersects(top, new[] { Circle(hole.X, hole.Y, hole.Radius + DoorSignParameterResolver.N(values, "holeMargin")) }))
                        throw new DoorSignGenerationException("decoTopWidth", "C-DECO-TOP-HOLE", $"顶饰进入孔 {hole.Index + 1} 的安装余量区：请减小顶饰宽度或调整安装；不自动挪孔。");
                foreach (var ear in ears)
                    if (NameplatePlanarGeometry.Intersects(top, new[] { ear }))
                        throw new DoorSignGenerationException("cordPitch", "C-DECO-TOP-EAR", "绳耳与顶饰相交：请调整绳孔中心距或关闭顶饰。");
            }
            // Each side ornament reserves its width plus 0.6 mm from the inner frame.
            double sideW = DoorSignParameterResolver.B(values, "decoSideOn") ? DoorSignParameterResolver.N(values, "decoSideWidth") + 0.6 : 0;
            double halfW = W / 2 - sideW;
            // Each screw hole pulls the frame edge inward to |x| − r − holeMargin. For example, W
            // = 120 with no sides and a hole at x = 50, r = 2, m = 3 gives halfW = min(60, 45) =
            // 45.
            foreach (var hole in holes.Where(x => x.Kind == "screw"))
                halfW = Math.Min(halfW, Math.Abs(hole.X) - hole.Radius - DoorSignParameterResolver.N(values, "holeMargin"));
            if (halfW < 10)
                throw new DoorSignGenerationException(DoorSignParameterResolver.B(values, "decoSideOn") ? "decoSideWidth" : "pitchX", "C-DECO-FRAME", $"扇饰内框让出侧饰与孔余量后半宽只有 {DoorSignParameterResolver.F(halfW)} mm（下限 10 mm）：请减小侧饰宽度或调整孔距。");
            // From here on, outline is the inner frame, used only for the border and the safe
            // region. The corner radius is at least 0.8 and stays just under min(halfW, H/2).
            outline = NameplatePlanarGeometry.Shape("rounded-rectangle", 2 * halfW, H, Math.Min(Math.Max(0.8, plate.Corner), Math.Min(halfW, H / 2) - 0.01), 3);
            measures["deco.frameHalfWidth"] = halfW;
            if (DoorSignParameterResolver.B(values, "decoSideOn"))
            {
                var side = SideOrnaments(values, W, H, holes);
                decoRelief.AddRange(side);
                measures["deco.sideW"] = DoorSignParameterResolver.N(values, "decoSideWidth");
            }
            measures["deco.relief"] = DoorSignParameterResolver.N(values, "decoRelief");
        }
        // 边框条纹（spec/05 §4.7）：条纹带不得侵入孔体（最近间隙 ≥ 0.45 mm）
        var border = DoorSignParameterResolver.E(values, "border");
        // With no border, frame is the outline and no band polygons are produced.
        Vector2[][] bands = Array.Empty<Vector2[]>(), frame = outline;
        Vector2[]? roundBorderLine = null;
        var gap = DoorSignParameterResolver.N(values, "borderGap");
        var width = DoorSignParameterResolver.N(values, "borderWidth");
        var band = DoorSignParameterResolver.BorderBand(border, width);
        if (border != "none")
        {
            // Both rings are offset inward from the working outline. Each offset must yield
            // exactly one ring; if it splits into pieces or vanishes, no continuous border fits.
            frame = NameplatePlanarGeometry.Offset(outline, -gap);
            var frameInner = NameplatePlanarGeometry.Offset(outline, -(gap + band));
            if (frame.Length != 1 || frameInner.Length != 1)
                throw new DoorSignGenerationException(
                    "borderGap",
                    "C-BORDER-FIT",
                    $"边框离边 {DoorSignParameterResolver.F(gap)} mm + 带宽 {DoorSignParameterResolver.F(band)} mm 在当前外形内无法形成完整环带：请减小离边或边框宽，或改为单道边。",
                    BorderFitFix(values, outline, band));
            // "flat" is the single ring from gap to gap + band. "double" has an outer stripe from
            // gap to gap + width and an inner stripe from gap + 1.8·width to gap + band. "round"
            // produces no band polygon and instead keeps the frame line.
            bands = border switch
            {
                "flat" => NameplatePlanarGeometry.Difference(frame, frameInner),
                "double" => NameplatePlanarGeometry.Difference(frame, NameplatePlanarGeometry.Offset(outline, -(gap + width)))
                    .Concat(NameplatePlanarGeometry.Difference(NameplatePlanarGeometry.Offset(outline, -(gap + 1.8 * width)), frameInner)).ToArray(),
                _ => Array.Empty<Vector2[]>()
            };
            if (border == "round") roundBorderLine = frame[0];
            // The hole check uses the full ring from gap to gap + band for every style, so for
            // "double" the space between the stripes also counts as border.
            var borderFrame = NameplatePlanarGeometry.Difference(frame, frameInner);
            foreach (var hole in holes.Where(x => x.Kind is "screw" or "cord"))
                if (NameplatePlanarGeometry.Intersects(borderFrame, new[] { Circle(hole.X, hole.Y, hole.Radius + BorderHoleClearance) }))
                    throw new DoorSignGenerationException("borderGap", "C-BORDER-HOLE", $"边框环带进入孔 {hole.Index + 1}（孔缘到环带需 ≥ {DoorSignParameterResolver.F(BorderHoleClearance)} mm）：请调整边框离边/宽度或关闭边框；孔位不变。",
                        searchCorrections ? BorderGapFix(values) : null);
            measures["border.gap"] = gap;
            measures["border.band"] = band;
            measures["border.height"] = DoorSignParameterResolver.N(values, "borderHeight");
        }
        // 安全工作区 = 边框内缘内扩 1.5 mm（spec/05 §5.1）；扣除孔余量与侧饰区（扇饰）
        double inset = border != "none"
            ? gap + band + BorderContentGap
            : PlainContentMargin;
        var safe = NameplatePlanarGeometry.Offset(outline, -inset);
        // Content keeps holeMargin + 0.5 mm beyond the edge of each screw or cord hole.
        var holeKeepout = holes.Where(x => x.Kind is "screw" or "cord")
            .Select(x => Circle(x.X, x.Y, x.Radius + DoorSignParameterResolver.N(values, "holeMargin") + HoleContentGap))
            .ToList();
        if (shape == "deco" && DoorSignParameterResolver.B(values, "decoSideOn"))
        {
            // Each side strip is removed from x = ±(W/2 − decoSideWidth − 1) outward. The
            // rectangles run to ±W and ±H so they cover the plate fully.
            var halfW = W / 2 - DoorSignParameterResolver.N(values, "decoSideWidth") - 1;
            holeKeepout.Add(Rect(halfW, -H, W, H));
            holeKeepout.Add(Rect(-W, -H, -halfW, H));
        }
        if (holeKeepout.Count > 0)
            safe = NameplatePlanarGeometry.Difference(safe, holeKeepout);
        // The field named in the error depends on shape and mount: diameter for circles, knobWidth
        // for knob mounts, width otherwise.
        if (safe.Length == 0)
            throw new DoorSignGenerationException(shape == "circle" ? "diameter" : mount == "knob" ? "knobWidth" : "width", "C-SAFE-EMPTY", "主板扣除边框、孔余量和装饰后没有可放内容的区域：请增大主板或减小边框/留量。");
        // The plate outline (not the deco inner frame) plus ears, ring and top ornament are merged
        // before holes are cut, so holes in ears and rings are cut too.
        var body = NameplatePlanarGeometry.Union(plateOutline.Concat(extras));
        // Every hole kind, including ear and ring holes, is cut at its exact radius, with no
        // margin.
        var holeCircles = holes.Select(x => Circle(x.X, x.Y, x.Radius)).ToArray();
        var solid = NameplatePlanarGeometry.Difference(body, holeCircles);
        if (solid.Length == 0) throw new DoorSignGenerationException("thickness", "C-SOLID-EMPTY", "主板实体为空。");
        // The envelope is taken from the merged body, so ears, the ring and the top ornament widen
        // it beyond plate.*.
        var envelope = NameplatePlanarGeometry.Bounds(body);
        measures["env.w"] = envelope.Width;
        measures["env.h"] = envelope.Height;
        measures["env.minX"] = envelope.Left;
        measures["env.maxX"] = envelope.Right;
        measures["env.minY"] = envelope.Bottom;
        measures["env.maxY"] = envelope.Top;
        return new DoorSignStructure
        {
            Shape = shape, Plate = plateOutline, Solid = solid, FrameBase = outline,
            Holes = holes, DecoRelief = decoRelief.ToArray(), BorderBands = bands,
            RoundBorderLine = roundBorderLine, Safe = safe, PlateBounds = plateBounds,
            Envelope = envelope, Measures = measures
        };
    }

    // ---- 附录 A 外形 ----
    public static Vector2[][] Outline(IReadOnlyDictionary<string, TemplateParameterValue> values, DoorSignPlate plate)
    {
        // Every branch returns a closed outline centred on the origin, spanning about ±W/2 by ±H/2
        // (plus the arch rise). Rounded radii are kept 1e-4 below half the shorter side so that
        // opposite corners never meet.
        double W = plate.Width, H = plate.Height, c = plate.Corner;
        switch (plate.Shape)
        {
            case "circle":
                return new[] { NameplatePlanarGeometry.Ellipse(W / 2, W / 2, 0, 0) };
            case "ellipse":
                return new[] { NameplatePlanarGeometry.Ellipse(W / 2, H / 2, 0, 0) };
            case "capsule":
                return NameplatePlanarGeometry.Shape("rounded-rectangle", W, H, Math.Min(W, H) / 2 - 1e-4, 3);
            case "rrect":
            case "deco":
                return NameplatePlanarGeometry.Shape("rounded-rectangle", W, H, Math.Min(c, Math.Min(W, H) / 2 - 1e-4), 3);
            case "arch":
                {
                    // The arch rise rs is archRatio·H, so the straight sides end at h0 = H/2 − rs.
                    // For W = 100, H = 120, ratio 0.25: rs = 30, h0 = 30.
                    double rs = DoorSignParameterResolver.N(values, "archRatio") * H;
                    double h0 = H / 2 - rs;
                    // A rise larger than half the width would need more than a semicircle, which
                    // reaches wider than W.
                    if (rs > W / 2 + 1e-6)
                        throw new DoorSignGenerationException("archRatio", "C-ARCH-WIDTH", "拱高超过主板半宽，圆弧会超出主板宽。");
                    // R is the radius of the circle through (±W/2, h0) and (0, H/2). In the
                    // example, R = (2500 + 900)/60 ≈ 56.67 and cy ≈ 3.33. Then a0 = atan2(26.67,
                    // 50) ≈ 28.1°, and R·cos a0 ≈ 50 lands on the shoulder.
                    double R = (W * W / 4 + rs * rs) / (2 * rs);
                    double cy = H / 2 - R;
                    double a0 = Math.Atan2(h0 - cy, W / 2), a1 = Math.PI - a0;
                    // Each angular step is chosen so the sagitta stays at 0.004 mm. At least 24
                    // segments are used, and the count is then made even.
                    int n = Math.Max(24, (int)Math.Ceiling((a1 - a0) / (2 * Math.Acos(1 - Math.Min(0.99, 0.004 / R)))));
                    n += n % 2;
                    // The two bottom corners take the corner radius; every arc point gets radius
                    // 0, so Fillet passes it through unchanged.
                    var arc = new List<(double x, double y)> { (-W / 2, -H / 2), (W / 2, -H / 2) };
                    var radii = new List<double> { c, c };
                    for (int i = 0; i <= n; i++)
                    {
                        double a = a0 + (a1 - a0) * i / n;
                        arc.Add((R * Math.Cos(a), cy + R * Math.Sin(a)));
                        radii.Add(0);
                    }
                    // arc[2] is the first arc point and arc[^1] the last; both are overwritten
                    // with the exact shoulder points to remove trigonometric drift.
                    arc[2] = (W / 2, h0);
                    arc[^1] = (-W / 2, h0);
                    return NameplatePlanarGeometry.Union(new[] { Fillet(arc, radii) });
                }
            case "house":
                {
                    // The house is a pentagon whose roof rises hr = roofRatio·H from the eaves to
                    // an apex at H/2. Only the two bottom corners are rounded.
                    var hr = DoorSignParameterResolver.N(values, "roofRatio") * H;
                    return NameplatePlanarGeometry.Union(new[] { Fillet(
                        new[] { (-W / 2, -H / 2), (W / 2, -H / 2), (W / 2, H / 2 - hr), (0.0, H / 2), (-W / 2, H / 2 - hr) },
                        new[] { c, c, 0, 0, 0 }) });
                }
            case "ticket":
                {
                    // A twelve-point cross: the body is 2·ax = W − 2·stepInset wide at full
                    // height, and tabs reach ±W/2 over height th. For W = 100, inset 5, th = 20,
                    // the body spans x = ±45 and the tabs reach ±50 between y = ±10.
                    var inset = DoorSignParameterResolver.N(values, "stepInset");
                    var th = DoorSignParameterResolver.StepHeight(values);
                    var round = DoorSignParameterResolver.N(values, "stepRound");
                    double ax = W / 2 - inset;
                    var poly = new[] {
                        (-ax, -H / 2), (ax, -H / 2), (ax, -th / 2), (W / 2, -th / 2), (W / 2, th / 2),
                        (ax, th / 2), (ax, H / 2), (-ax, H / 2), (-ax, th / 2), (-W / 2, th / 2), (-W / 2, -th / 2), (-ax, -th / 2) };
                    return NameplatePlanarGeometry.Union(new[] { Fillet(poly, poly.Select(_ => round).ToArray()) });
                }
            // Any shape not listed here throws InvalidDataException rather than
            // DoorSignGenerationException.
            default: throw new InvalidDataException("未注册的门牌外形。");
        }
    }

    // ---- 安装孔（spec/05 §8.3-8.4） ----
    private static void ScrewHoles(IReadOnlyDictionary<string, TemplateParameterValue> values, Vector2[][] outline,
        List<DoorSignHole> holes, Dictionary<string, double> measures, bool search)
    {
        // Supports two holes on the horizontal axis or four mirrored at (±px, ±py), with positions
        // either solved automatically or taken from the pitch values.
        bool four = DoorSignParameterResolver.E(values, "holeCount") == "4", auto = DoorSignParameterResolver.E(values, "holeMode") == "auto";
        double d = DoorSignParameterResolver.N(values, "holeDiameter"), r = d / 2, m = DoorSignParameterResolver.N(values, "holeMargin");
        double px, py;
        if (auto)
        {
            // The automatic solver gets holeMargin as its minimum edge clearance; the Y margin is
            // only passed for four holes.
            var s = SolveAuto(outline, four, r, DoorSignParameterResolver.N(values, "autoMarginX"), four ? DoorSignParameterResolver.N(values, "autoMarginY") : 0, m);
            if (s is null)
                throw new DoorSignGenerationException(four ? "autoMarginY" : "autoMarginX", "C-HOLE-AUTO", "按当前目标留量与最小余量在真实轮廓内得不到合法孔位：请减小留量或增大主板。",
                    search ? MarginShrinkFix(values, outline, four, r, m) : null);
            (px, py) = s.Value;
        }
        else
        {
            // Fixed mode halves the pitches to get centre offsets; with two holes py stays 0.
            px = DoorSignParameterResolver.N(values, "pitchX") / 2;
            py = four ? DoorSignParameterResolver.N(values, "pitchY") / 2 : 0;
        }
        // Index order is left, right for two holes, and top-left, top-right, bottom-left,
        // bottom-right for four; the hole{i}.* keys follow it.
        var centers = four ? new[] { (-px, py), (px, py), (-px, -py), (px, -py) } : new[] { (-px, 0.0), (px, 0.0) };
        for (int i = 0; i < centers.Length; i++)
        {
            holes.Add(new DoorSignHole("screw", i, centers[i].Item1, centers[i].Item2, r));
            measures[$"hole{i}.x"] = centers[i].Item1;
            measures[$"hole{i}.y"] = centers[i].Item2;
        }
        measures["hole.count"] = centers.Length;
        measures["hole.d"] = d;
        measures["hole.m"] = m;
        measures["pitch.x"] = 2 * px;
        measures["pitch.y"] = 2 * py;
        if (auto)
        {
            measures["auto.mx"] = DoorSignParameterResolver.N(values, "autoMarginX");
            if (four)
                measures["auto.my"] = DoorSignParameterResolver.N(values, "autoMarginY");
        }
        // Pitch must leave 2 mm of material between hole edges: with d = 4, each pitch must be at
        // least 6.
        if (2 * px < d + 2 || (four && 2 * py < d + 2))
            throw new DoorSignGenerationException(auto ? "autoMarginX" : 2 * px < d + 2 ? "pitchX" : "pitchY", "C-HOLE-PITCH", "孔距过小：两孔之间至少需要 2 mm 实体。");
        // Holes that fall outside the outline lower minClear to −1, so a negative value marks an
        // outside hole.
        double minClear = double.MaxValue;
        foreach (var hole in holes)
        {
            bool inside = DoorSignGeometry.Inside(outline, hole.X, hole.Y);
            double clear = DoorSignGeometry.Distance(outline, hole.X, hole.Y) - r;
            minClear = Math.Min(minClear, inside ? clear : -1);
            // Each hole must lie inside the real outline with an edge clearance of at least m,
            // within a 1e-6 tolerance.
            if (!inside || clear < m - 1e-6)
            {
                string why = inside
                    ? $"孔 {hole.Index + 1} 孔缘到真实轮廓最近 {DoorSignParameterResolver.F(Math.Max(0, clear))} mm，小于最小余量 m = {DoorSignParameterResolver.F(m)} mm"
                    : $"孔 {hole.Index + 1} 落在{ShapeName(DoorSignParameterResolver.EffectiveShape(values))}轮廓之外";
                // In auto mode the pitch is derived, so the error points at the margin fields and
                // the suggestion comes from MarginShrinkFix.
                if (auto)
                    throw new DoorSignGenerationException(four ? "autoMarginY" : "autoMarginX", "C-HOLE-AUTO", why + "：请增大留量或增大主板；孔距为派生值。",
                        search ? MarginShrinkFix(values, outline, four, r, m) : null);
                string shape = DoorSignParameterResolver.EffectiveShape(values);
                // Only four-hole layouts can be blamed on the vertical direction; two-hole
                // failures always report pitchX.
                bool vertical = four && VerticalShort(outline, hole, r, m);
                string field = vertical ? "pitchY" : "pitchX";
                string? fix = search ? GrowFix(values, shape, vertical) : null;
                // Straight-edged shapes get a budget message such as W ≥ 2·px + d + 2·m. Other
                // shapes, or a vertical failure on a ticket, fall back to the clearance or outside
                // text.
                string message = (shape is "rrect" or "deco" or "ticket") && !vertical
                    ? $"孔距 {DoorSignParameterResolver.F(2 * px)} mm 与当前牌宽 {DoorSignParameterResolver.F(DoorSignParameterResolver.Plate(values).Width)} mm 不兼容：直边预算需 W ≥ {DoorSignParameterResolver.F(2 * px + d + 2 * m)} mm，最终按真实轮廓与边框检查。"
                    : (shape is "rrect" or "deco") && vertical
                        ? $"竖向孔距 {DoorSignParameterResolver.F(2 * py)} mm 与当前牌高 {DoorSignParameterResolver.F(DoorSignParameterResolver.Plate(values).Height)} mm 不兼容：直边预算需 H ≥ {DoorSignParameterResolver.F(2 * py + d + 2 * m)} mm。"
                        : why + "（按真实轮廓检查，非包围盒）。";
                throw new DoorSignGenerationException(field, "C-HOLE-FIXED", message + " 孔距保持不变，未自动挪孔。", fix);
            }
        }
        measures["hole.minClear"] = minClear;
        // At the hole row y = py: the nearer horizontal outline edge minus px minus the full
        // diameter d.
        measures["hole.clearX"] = Math.Min(DoorSignGeometry.Right(outline, py), -DoorSignGeometry.Left(outline, py)) - px - d;
        if (four) measures["hole.clearY"] = Math.Min(DoorSignGeometry.Top(outline, px), -DoorSignGeometry.Bottom(outline, px)) - py - d;
        // Solving again with minimum 0 shows whether the minimum clearance pulled the holes
        // inward. The flag is 1 when the unclamped result differs from the used position, and 0
        // when they match or no unclamped solution exists.
        if (auto)
        {
            var unclamped = SolveAuto(
                outline, four, r,
                DoorSignParameterResolver.N(values, "autoMarginX"),
                four ? DoorSignParameterResolver.N(values, "autoMarginY") : 0,
                0);
            measures["auto.limitedByMinimum"] = unclamped is { } original &&
                                               (Math.Abs(original.X - px) > 1e-6 || Math.Abs(original.Y - py) > 1e-6)
                ? 1.0
                : 0.0;
        }
    }

    /// <summary>竖向余量是否为直边伸出限制因素（spec/05 §8.7 可行修复）。</summary>
    private static bool VerticalShort(Vector2[][] outline, DoorSignHole hole, double r, double m)
        => DoorSignGeometry.Top(outline, hole.X) - Math.Abs(hole.Y) - r < m - 1e-6
           && DoorSignGeometry.Right(outline, hole.Y) - Math.Abs(hole.X) - r >= m - 1e-6;

    /// <summary>求多边形内可用的孔位：角点缩放 + 标量二分（spec/05 §6 12 行骨架）。</summary>
    public static (double X, double Y)? SolveAuto(Vector2[][] outline, bool four, double radius, double marginX, double marginY, double minimum = 0)
    {
        // 先把各方向独立推到真实边界；要求最小余量时再沿该解等比缩放并二分。
        if (SolveDirectional(outline, four, radius, marginX, marginY) is { } directional)
        {
            // With no minimum clearance, the directional solution is returned as is.
            if (minimum <= 0) return directional;
            if (DirectionalSatisfies(outline, four, radius, directional, 1.0, minimum))
                return directional;
            // Scaling moves every centre along its ray toward the origin. At scale 0 all centres
            // sit at the origin, so if even that fails, no scale works.
            double lo = 0.0, hi = 1.0;
            if (!DirectionalSatisfies(outline, four, radius, directional, lo, minimum))
                return null;
            // Invariant: scale lo passes and scale hi fails. Sixty halvings narrow the interval
            // far below any useful tolerance, and lo is kept as the largest scale found to pass.
            for (int iteration = 0; iteration < 60; iteration++)
            {
                double mid = (lo + hi) / 2;
                if (DirectionalSatisfies(outline, four, radius, directional, mid, minimum))
                    lo = mid;
                else
                    hi = mid;
            }
            (double PX, double PY) weighted = (directional.X * lo, directional.Y * lo);
            // Each coordinate must exceed radius + 1, which is the same d + 2 pitch floor that
            // ScrewHoles enforces.
            return weighted.PX > radius + 1 && (!four || weighted.PY > radius + 1)
                ? weighted
                : null;
        }
        return null;
    }

    /// <summary>按比例缩放后的全部孔心是否都在轮廓内且满足最小余量。</summary>
    private static bool DirectionalSatisfies(Vector2[][] outline, bool four, double radius, (double X, double Y) point, double scale, double minimum)
    {
        // Mirrored centres are tested on both sides, so an outline that is not symmetric is still
        // checked everywhere.
        double x = point.X * scale, y = point.Y * scale;
        var centers = four ? new[] { (x, y), (x, -y), (-x, y), (-x, -y) } : new[] { (x, 0.0), (-x, 0.0) };
        return centers.All(c => Inside(outline, c.Item1, c.Item2) && Distance(outline, c.Item1, c.Item2) - radius >= minimum - 1e-9);
    }

    private static (double X, double Y)? SolveDirectional(
        Vector2[][] outline, bool four, double radius, double marginX, double marginY)
    {
        // With two holes, the centre is taken from the right crossing of y = 0 minus radius and
        // marginX; the left centre is its mirror. A result not larger than radius gives null.
        if (!four)
        {
            double limited = DoorSignGeometry.Right(outline, 0) - radius - marginX;
            return limited > radius ? (limited, 0) : null;
        }

        // Four holes start from the bounding-box corner and alternate: y from the vertical extent
        // at column x, then x from the horizontal extent at row y, taking the tighter side each
        // time. For a 100 × 60 rectangle with r = 2 and margins of 5, the start (43, 23) is
        // already a fixed point.
        var bounds = NameplatePlanarGeometry.Bounds(outline);
        double x = bounds.Right - radius - marginX;
        double y = bounds.Top - radius - marginY;
        for (int iteration = 0; iteration < 200; iteration++)
        {
            double nextY = Math.Min(
                DoorSignGeometry.Top(outline, x) - radius - marginY,
                -DoorSignGeometry.Bottom(outline, x) - radius - marginY);
            double nextX = Math.Min(
                DoorSignGeometry.Right(outline, nextY) - radius - marginX,
                -DoorSignGeometry.Left(outline, nextY) - radius - marginX);
            // Top/Bottom/Left/Right return NaN when the line misses the outline, so a missed line
            // and a collapse to radius or below both end with null.
            if (!double.IsFinite(nextX) || !double.IsFinite(nextY) || nextX <= radius || nextY <= radius)
                return null;
            // The fixed-point test compares against the previous pair before overwriting it; after
            // 200 rounds the last pair is returned even if it never settled.
            bool same = Math.Abs(nextX - x) < 1e-9 && Math.Abs(nextY - y) < 1e-9;
            x = nextX;
            y = nextY;
            if (same) break;
        }

        return (x, y);
    }

    /// <summary>
    /// Each step scales both target margins down by another 5% (0.95, 0.90, …), rounds them down to
    /// 0.1 mm, and never lets them fall below max(2, m). For example, 8 becomes 7.6, then 7.2. The
    /// first pair whose solution keeps a pitch of at least d + 2 is suggested; the loop stops once
    /// both margins sit at the floor.
    /// </summary>
    private static string? MarginShrinkFix(IReadOnlyDictionary<string, TemplateParameterValue> values, Vector2[][] outline, bool four, double r, double m)
    {
        double ox = DoorSignParameterResolver.N(values, "autoMarginX");
        double oy = four ? DoorSignParameterResolver.N(values, "autoMarginY") : 0;
        double floor = Math.Max(2, m);
        for (double f = 0.95; f > 0; f -= 0.05)
        {
            double mx = Math.Max(floor, Math.Floor(ox * f * 10) / 10);
            double my = four ? Math.Max(floor, Math.Floor(oy * f * 10) / 10) : 0;
            var solved = SolveAuto(outline, four, r, mx, my, minimum: m);
            if (solved is { } p && 2 * p.X >= 2 * r + 2 && (!four || 2 * p.Y >= 2 * r + 2))
                return "set:autoMarginX=" + DoorSignParameterResolver.Invariant(mx) + (four ? ";autoMarginY=" + DoorSignParameterResolver.Invariant(my) : "");
            if (mx <= floor && (!four || my <= floor)) break;
        }
        return null;
    }

    /// <summary>指定孔距下本轮廓允许的最大留量（spec/05 §8.4.1：仅逆向诊断）。</summary>
    public static (double X, double Y) ReverseMargins(Vector2[][] outline, bool four, double radius, double pitchX, double pitchY)
    {
        // Reverses the solver: given pitches, it returns the largest margins that still fit. mx is
        // the tighter horizontal room at rows ±py minus px and radius; my is the vertical room at
        // column +px only.
        double px = pitchX / 2, py = four ? pitchY / 2 : 0;
        double mx = Math.Min(DoorSignGeometry.Right(outline, py), -DoorSignGeometry.Left(outline, py)) - px - radius;
        if (four) mx = Math.Min(mx, Math.Min(DoorSignGeometry.Right(outline, -py), -DoorSignGeometry.Left(outline, -py)) - px - radius);
        double my = four ? Math.Min(DoorSignGeometry.Top(outline, px), -DoorSignGeometry.Bottom(outline, px)) - py - radius : 0;
        return (mx, my);
    }

    // ---- 绳孔（spec/05 §8.5） ----
    private static void CordHoles(IReadOnlyDictionary<string, TemplateParameterValue> values, Vector2[][] outline,
        List<Vector2[]> extras, List<DoorSignHole> holes, Dictionary<string, double> measures)
    {
        // spec/05 §8.5 绳孔中心距是独立必填孔距（§9.2 pitchX 内孔中心 X 间距）。
        double d = DoorSignParameterResolver.N(values, "cordDiameter"), r = d / 2, pitch = DoorSignParameterResolver.N(values, "cordPitch"), m = DoorSignParameterResolver.N(values, "holeMargin");
        // "ears" puts each hole in a circle added above the plate; any other cordType drills the
        // holes into the plate below its top edge.
        bool ears = DoorSignParameterResolver.E(values, "cordType") == "ears";
        if (pitch < d + 2)
            throw new DoorSignGenerationException("cordPitch", "C-CORD-PITCH", "绳孔中心距过小：两孔之间至少需要 2 mm 实体。");
        var bounds = NameplatePlanarGeometry.Bounds(outline);
        // The half pitch must stay 0.5 mm inside the right bound. The suggestion is width − 2(r +
        // m + 2), rounded down to 0.5 and at least d + 2; for width 100, d = 4, m = 2 that is 88.
        if (pitch / 2 >= bounds.Right - 0.5)
            throw new DoorSignGenerationException("cordPitch", "C-CORD-OUT", $"绳孔中心距 {DoorSignParameterResolver.F(pitch)} mm 超出主板宽度范围。",
                "set:cordPitch=" + DoorSignParameterResolver.Invariant(Math.Max(d + 2, Math.Floor((bounds.Width - 2 * (r + m + 2)) * 2) / 2)));
        measures["cord.d"] = d;
        measures["cord.pitch"] = pitch;
        measures["hole.count"] = 2;
        measures["hole.d"] = d;
        measures["pitch.x"] = pitch;
        for (int i = 0; i < 2; i++)
        {
            // Hole 0 is on the left, hole 1 on the right; outer is the highest outline point above
            // each hole's x.
            double x = (i == 0 ? -1 : 1) * pitch / 2;
            double outer = DoorSignGeometry.Top(outline, x);
            if (!ears)
            {
                // 内孔：孔心离开上边缘的距离 = h（spec/05 §8.5）
                double cy = outer - DoorSignParameterResolver.N(values, "cordDrop");
                holes.Add(new DoorSignHole("cord", i, x, cy, r));
                double clear = DoorSignGeometry.Distance(outline, x, cy) - r;
                if (!DoorSignGeometry.Inside(outline, x, cy) || clear < m - 1e-6)
                {
                    // 可行修复：逐步增大下移直至两孔余量达标
                    string? fix = null;
                    // Search starts at the drop rounded up to 0.5 plus 0.5 (4.2 gives 5.0) and
                    // stops at 30 mm. Both holes must pass, and fix stays null if no drop does.
                    for (double h = Math.Ceiling(DoorSignParameterResolver.N(values, "cordDrop") * 2) / 2 + 0.5; h <= 30.000000001; h += 0.5)
                        if (Enumerable.Range(0, 2).All(k =>
                        {
                            double xx = (k == 0 ? -1 : 1) * pitch / 2;
                            double yy = DoorSignGeometry.Top(outline, xx) - h;
                            return DoorSignGeometry.Inside(outline, xx, yy) && DoorSignGeometry.Distance(outline, xx, yy) - r >= m - 1e-6;
                        }))
                        {
                            fix = "set:cordDrop=" + DoorSignParameterResolver.Invariant(h);
                            break;
                        }
                    throw new DoorSignGenerationException("cordDrop", "C-CORD-INNER", $"绳孔 {i + 1} 孔缘到真实轮廓最近 {DoorSignParameterResolver.F(Math.Max(0, clear))} mm，小于最小余量 m = {DoorSignParameterResolver.F(m)} mm：请增大内孔下移或调整孔距。", fix);
                }
                measures["cord.drop"] = DoorSignParameterResolver.N(values, "cordDrop");
            }
            else
            {
                // The ear's outer radius is r + earWall, and its centre is placed so the ear's
                // lowest point dips ov below the outline top. With outer 30, r 2, wall 3, ov 2:
                // earWall = 5, ecy = 33, and the bottom sits at 28.
                double earWall = r + DoorSignParameterResolver.N(values, "earWall"), ov = DoorSignParameterResolver.N(values, "earOverlap");
                double ecy = outer + earWall - ov;
                var ear = Circle(x, ecy, earWall);
                extras.Add(ear);
                holes.Add(new DoorSignHole("ear", i, x, ecy, r));
                // The plate must stay at least 0.3 mm clear of the ear hole; this catches outlines
                // that bulge upward under the ear.
                if (NameplatePlanarGeometry.Intersects(outline, new[] { Circle(x, ecy, r + 0.3) }))
                    throw new DoorSignGenerationException("earOverlap", "C-EAR-FILL", $"耳孔 {i + 1} 净空被主板填入（按真实轮廓，外形在该处上凸）：请减小重叠或增大耳圈壁宽。");
                var body = NameplatePlanarGeometry.Union(outline.Concat(new[] { ear }));
                // ear − (ear − outline) is the overlap of ear and plate, and its bounding width is
                // used as the joint width. The union must also stay one piece.
                var neckArea = NameplatePlanarGeometry.Union(NameplatePlanarGeometry.Difference(new[] { ear }, NameplatePlanarGeometry.Difference(new[] { ear }, outline)));
                double neck = neckArea.Length == 0 ? 0 : NameplatePlanarGeometry.Bounds(neckArea).Width;
                if (body.Length != 1 || neck < 2)
                    throw new DoorSignGenerationException("earOverlap", "C-EAR-JOINT", $"挂耳 {i + 1} 与主板连接宽只有 {DoorSignParameterResolver.F(neck)} mm（下限 2 mm），不能只靠相切：请增大重叠量。");
                measures[$"ear{i}.x"] = x;
                measures[$"ear{i}.y"] = ecy;
                measures[$"ear{i}.r"] = earWall;
                // ear.joint keeps the narrower joint of the two ears.
                measures["ear.joint"] = measures.TryGetValue("ear.joint", out var j0) ? Math.Min(j0, neck) : neck;
            }
        }
        // Hole positions are written after the loop so both cord kinds record them under the same
        // keys.
        foreach (var hole in holes)
        {
            measures[$"hole{hole.Index}.x"] = hole.X;
            measures[$"hole{hole.Index}.y"] = hole.Y;
        }
    }

    // ---- 耳圈 / 绳构件（spec/05 §8.6、§3.2） ----
    private static void Ring(IReadOnlyDictionary<string, TemplateParameterValue> values, Vector2[][] outline,
        List<Vector2[]> extras, List<DoorSignHole> holes, Dictionary<string, double> measures)
    {
        // The ring's outer radius is half the clear hole plus the wall. Its centre sits above the
        // outline top at x = 0, so the ring sinks ov into the plate.
        double dh = DoorSignParameterResolver.N(values, "knobHole"), wall = DoorSignParameterResolver.N(values, "ringWall"), ov = DoorSignParameterResolver.N(values, "ringOverlap");
        double R = dh / 2 + wall;
        double outer = DoorSignGeometry.Top(outline, 0);
        double cy = outer + R - ov;
        var ring = Circle(0, cy, R);
        extras.Add(ring);
        holes.Add(new DoorSignHole("ring", 0, 0, cy, dh / 2));
        // The plate must not reach into the clear hole; the suggestion is overlap = wall − 1,
        // rounded to 0.1, with a floor of 1.
        if (NameplatePlanarGeometry.Intersects(outline, new[] { Circle(0, cy, dh / 2) }))
            throw new DoorSignGenerationException("ringOverlap", "C-RING-INTRUDE", "下牌面侵入门把净孔（按真实轮廓）：请减小重叠 g；净孔 Dh 保持不变。",
                "set:ringOverlap=" + DoorSignParameterResolver.Invariant(Math.Max(1.0, Math.Round(wall - 1, 1))));
        // The neck is the horizontal distance between the two lowest crossings of the ring polygon
        // and the plate outline.
        double neck = Chord(ring, outline);
        measures["ring.cx"] = 0;
        measures["ring.cy"] = cy;
        measures["ring.R"] = R;
        measures["ring.r"] = dh / 2;
        measures["ring.neck"] = neck;
        measures["ring.top"] = cy + R;
        measures["ring.wall"] = wall;
        measures["ring.overlap"] = ov;
        double minNeck = DoorSignParameterResolver.N(values, "neckMin");
        if (neck < minNeck - 1e-6)
        {
            // 可行修复：提高重叠量 g
            string? fix = null;
            // The overlap rises in 0.1 steps from ov rounded up plus 0.1 (1.23 starts at 1.4)
            // while it stays under wall − 0.05. The first value that reaches the minimum neck with
            // the hole still clear is suggested.
            for (double g = Math.Ceiling(ov * 10) / 10 + 0.1; g < wall - 0.05; g += 0.1)
            {
                var rr = Circle(0, outer + R - g, R);
                if (Chord(rr, outline) >= minNeck && !NameplatePlanarGeometry.Intersects(outline, new[] { Circle(0, outer + R - g, dh / 2) }))
                {
                    fix = "set:ringOverlap=" + DoorSignParameterResolver.Invariant(Math.Round(g, 1));
                    break;
                }
            }
            throw new DoorSignGenerationException("neckMin", "C-RING-NECK", $"挂环与下牌面连接最窄实体 {DoorSignParameterResolver.F(neck)} mm，小于要求 {DoorSignParameterResolver.F(minNeck)} mm：请增大重叠 g 或环壁；净孔 Dh 保持不变。", fix);
        }
    }

    /// <summary>外圆与多边形边界最低两处交点的水平距离（挂环与下牌面连接实体，spec/05 §8.6）。</summary>
    private static double Chord(Vector2[] circle, Vector2[][] outline)
    {
        // Walks the circle's edges and bisects 40 times on each edge whose ends differ in Inside,
        // locating each boundary crossing.
        var hits = new List<Vector2>();
        for (int i = 0; i < circle.Length; i++)
        {
            var a = circle[i]; var b = circle[(i + 1) % circle.Length];
            bool ina = DoorSignGeometry.Inside(outline, a.X, a.Y), inb = DoorSignGeometry.Inside(outline, b.X, b.Y);
            if (ina != inb)
            {
                double lo = 0, hi = 1;
                for (int k = 0; k < 40; k++)
                {
                    double m = (lo + hi) / 2;
                    var p = a + (b - a) * (float)m;
                    if (DoorSignGeometry.Inside(outline, p.X, p.Y) == ina) lo = m; else hi = m;
                }
                hits.Add(a + (b - a) * (float)((lo + hi) / 2));
            }
        }
        // Fewer than two crossings means the ring and plate do not cross, and the neck counts as
        // 0.
        if (hits.Count < 2) return 0;
        // Ascending Y order keeps the two lowest crossings.
        var top2 = hits.OrderBy(p => p.Y).Take(2).ToArray();
        return Math.Abs(top2[0].X - top2[1].X);
    }

    // ---- 装饰贴层 ----
    private static Vector2[][] TopOrnament(double h, double tw, double th)
    {
        // The base line lies 3 mm below the top edge so the ornament overlaps the plate. The fan
        // climbs to the apex at h/2 + th through shoulders at 0.32, 0.6 and 0.86 of th.
        double wd = tw / 2, yB = h / 2 - 3, apex = h / 2;
        var poly = new[] {
            (-wd, yB), (wd, yB), (wd, apex + 0.32 * th), (wd * 0.62, apex + 0.6 * th), (wd * 0.34, apex + 0.86 * th),
            (0.0, apex + th), (-wd * 0.34, apex + 0.86 * th), (-wd * 0.62, apex + 0.6 * th), (-wd, apex + 0.32 * th) };
        // The shoulders are rounded by up to 0.6 mm, or th/10 on small ornaments; the base corners
        // and the apex stay sharp.
        double rr = Math.Min(0.6, th / 10);
        var radii = new[] { 0, 0, rr, rr, rr, 0, rr, rr, rr };
        return NameplatePlanarGeometry.Union(new[] { Fillet(poly, radii) });
    }

    private static Vector2[][] TopRays(Vector2[][] ornament, double h, double th)
    {
        // Rays are only drawn when the ornament is at least 4 mm tall, and only while a 0.9 mm
        // inset of the ornament still exists.
        if (th < 4) return Array.Empty<Vector2[]>();
        double apex = h / 2;
        var clip = NameplatePlanarGeometry.Offset(ornament, -0.9);
        if (clip.Length == 0) return Array.Empty<Vector2[]>();
        var raw = new List<Vector2[]> { NameplatePlanarGeometry.Ellipse(Math.Min(3, th / 3), Math.Min(3, th / 3), 0, apex) };
        for (int i = 1; i <= 7; i++)
        {
            // Seven rays at multiples of 22.5° fan out from (0, apex). Each is a quad 0.8 mm wide,
            // offset ±0.4 along the perpendicular (−sin a, cos a), and 3·th long so it overshoots
            // the ornament.
            double a = Math.PI * i / 8, cx = Math.Cos(a), cy = Math.Sin(a), len = th * 3, px = -cy * 0.4, py = cx * 0.4;
            raw.Add(new[] { new Vector2((float)px, (float)(apex + py)), new Vector2((float)(cx * len + px), (float)(apex + cy * len + py)), new Vector2((float)(cx * len - px), (float)(apex + cy * len - py)), new Vector2((float)-px, (float)(apex - py)) });
        }
        // Removing everything below apex + 0.6 drops the lower half of the hub disc. L − (L −
        // clip) then keeps only the part inside the inset ornament.
        var lower = NameplatePlanarGeometry.Difference(NameplatePlanarGeometry.Union(raw), new[] { Rect(-1000, -1000, 1000, apex + 0.6) });
        return NameplatePlanarGeometry.Union(NameplatePlanarGeometry.Difference(lower, NameplatePlanarGeometry.Difference(lower, clip)));
    }

    private static Vector2[][] SideOrnaments(IReadOnlyDictionary<string, TemplateParameterValue> values, double w, double h, List<DoorSignHole> holes)
    {
        // hb is the half-height of the side band, normally 3 mm short of the top. With four screw
        // holes it is capped at the highest hole row minus radius, margin and 0.5.
        double sw = DoorSignParameterResolver.N(values, "decoSideWidth"), hb = h / 2 - 3;
        if (DoorSignParameterResolver.E(values, "mount") == "screw" && DoorSignParameterResolver.E(values, "holeCount") == "4")
            hb = Math.Min(hb, holes.Max(x => Math.Abs(x.Y)) - DoorSignParameterResolver.N(values, "holeDiameter") / 2 - DoorSignParameterResolver.N(values, "holeMargin") - 0.5);
        if (hb < 2)
            throw new DoorSignGenerationException("decoSideWidth", "C-DECO-SIDE-BAND", $"侧饰可用带不足（孔间净高 {DoorSignParameterResolver.F(2 * Math.Max(0, hb))} mm）：请关闭侧饰或调整安装孔。", "set:decoSideOn=false");
        var region = SideBand(w, sw, hb);
        var hit = SideHoleHit(values, region, holes);
        if (hit is not null)
        {
            // 可行修复：窄化侧饰直至不碰孔
            string? fix = "set:decoSideOn=false";
            // Tries widths 0.5 mm narrower at a time, from sw rounded up to 0.5 minus 0.5 (6.3
            // starts at 6.0), down to 4. If none clears the holes, the suggestion stays "turn
            // sides off".
            for (double ws = Math.Ceiling(sw * 2) / 2 - 0.5; ws >= 3.999999999; ws -= 0.5)
                if (SideHoleHit(values, SideBand(w, ws, hb), holes) is null) { fix = "set:decoSideWidth=" + DoorSignParameterResolver.Invariant(ws); break; }
            throw new DoorSignGenerationException("decoSideWidth", "C-DECO-SIDE-HOLE", $"侧饰进入孔 {hit.Index + 1} 的安装余量区：请减小侧饰宽度或关闭侧饰；不自动挪孔。", fix);
        }
        return region;
    }

    private static Vector2[][] SideBand(double w, double sw, double hb)
    {
        var parts = new List<Vector2[]>();
        foreach (int sgn in new[] { -1, 1 })
        {
            // Each side gets two nested chevrons, full-size and 0.55-scaled, pointing outward from
            // x = ±(w/2 − sw) toward ±(w/2 − 0.8). For w = 100, sw = 8, the smaller chevron's arms
            // start at 43.62 and its tip sits at 48.876.
            double inner = sgn * (w / 2 - sw), outerX = sgn * (w / 2 - 0.8);
            foreach (double sc in new[] { 1.0, 0.55 })
            {
                double bi = inner + (outerX - inner) * (1 - sc) * 0.5, bo = outerX - (outerX - inner) * (1 - sc) * 0.1, b1 = hb * sc;
                parts.AddRange(DoorSignGeometry.Stroke(new[] { (bi, b1), (bo, 0.0), (bi, -b1) }, 0.9));
            }
        }
        var band = NameplatePlanarGeometry.Union(parts);
        // band − (band − rect) clips the strokes to 0.8 mm inside the plate sides and 0.5 mm
        // beyond ±hb.
        return NameplatePlanarGeometry.Difference(band, NameplatePlanarGeometry.Difference(band, new[] { Rect(-w / 2 + 0.8, -hb - 0.5, w / 2 - 0.8, hb + 0.5) }));
    }

    /// <summary>
    /// Returns the first screw hole whose margin circle touches the region, or null if none does.
    /// </summary>
    private static DoorSignHole? SideHoleHit(IReadOnlyDictionary<string, TemplateParameterValue> values, Vector2[][] region, List<DoorSignHole> holes)
        => holes.Where(x => x.Kind == "screw")
            .FirstOrDefault(hole => NameplatePlanarGeometry.Intersects(region, new[] { Circle(hole.X, hole.Y, hole.Radius + DoorSignParameterResolver.N(values, "holeMargin")) }));

    private static string? GrowFix(IReadOnlyDictionary<string, TemplateParameterValue> values, string shape, bool vertical)
    {
        // The field to grow follows the mount and shape: knob size for knob mounts, diameter for
        // circles, otherwise width or height.
        string field = DoorSignParameterResolver.E(values, "mount") == "knob" ? (vertical ? "knobHeight" : "knobWidth") : shape == "circle" ? "diameter" : (vertical ? "height" : "width");
        // 轮廓数值上限取参数定义的 max，缺省 220（spec/05 §8.7）
        var desc = DoorSignTemplateDefinition.Definition.Parameters.Single(p => p.Id == field);
        // The upper limit is the parameter's declared maximum, or 220 when none is declared.
        double cur = DoorSignParameterResolver.N(values, field), cap = desc.Maximum ?? 220;
        var trial = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // A trial value counts as a fix when a search-free rebuild succeeds or fails with an error
        // other than the three size-related codes. Exceptions of other types propagate out.
        bool Fixes(double value)
        {
            trial[field] = new TemplateNumberValue(value);
            try { Build(trial, false); return true; }
            // 尺寸不足仍会命中的错误不是可行修复。
            catch (DoorSignGenerationException ex) when (ex.Code is "C-HOLE-FIXED" or "C-BORDER-HOLE" or "C-SAFE-EMPTY") { return false; }
            // 其余错误与尺寸无关，视为可修。
            catch (DoorSignGenerationException) { return true; }
        }
        double? workable = null;
        // A coarse pass on even values strictly above the current one; for cur = 87 it tries 88,
        // 90, and so on.
        for (double v = Math.Ceiling(cur / 2) * 2; v <= cap + 1e-9 && workable is null; v += 2)
            if (v > cur && Fixes(v)) workable = v;
        if (workable is not { } ok) return null;
        // 以 0.5 mm 向下回退，取“仍可修且最小”的修复值（避免 2 mm 栅格的过冲）
        double best = ok;
        // Steps back by 0.5 from the first working value while rebuilds keep passing. If 92 works,
        // 91.5, 91 and so on are tried, and the last passing value before the first failure is
        // kept.
        for (double v = ok - 0.5; v > cur + 1e-9; v -= 0.5)
        {
            if (!Fixes(v)) break;
            best = v;
        }
        return "set:" + field + "=" + DoorSignParameterResolver.Invariant(best);
    }

    /// <summary>英文名 → 中文外形名（建议文案用，spec/05 §2.1.1）。</summary>
    public static string ShapeName(string shape) => shape switch
    {
        "rrect" => "圆角矩形",
        "capsule" => "胶囊",
        "ellipse" => "椭圆",
        "circle" => "圆形",
        "arch" => "拱顶",
        "house" => "房屋",
        "deco" => "扇饰复古",
        "ticket" => "阶梯票券",
        _ => shape
    };

    /// <summary>边框离边试搜：0.8–8.0 mm 每 0.1 mm 试构建一次，取第一个通过的值（spec/05 §5.7）。</summary>
    private static string? BorderGapFix(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var trial = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // The 73 candidates cover 0.8 to 8.0 mm in 0.1 steps, skipping the current gap; any
        // generation error just moves on to the next value.
        foreach (var candidate in Enumerable.Range(0, 73).Select(i => 0.8 + i * 0.1))
        {
            if (Math.Abs(candidate - DoorSignParameterResolver.N(values, "borderGap")) < 1e-9) continue;
            trial["borderGap"] = new TemplateNumberValue(Math.Round(candidate, 1));
            try { Build(trial, false); return "set:borderGap=" + DoorSignParameterResolver.Invariant(Math.Round(candidate, 1)); }
            catch (DoorSignGenerationException) { }
        }
        return null;
    }

    private static string? BorderFitFix(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        Vector2[][] frame,
        double band)
    {
        double current = DoorSignParameterResolver.N(values, "borderGap");
        // Only shrinks the gap, starting 0.1 below the current value rounded down to 0.1 (2.35
        // starts at 2.2) and stopping at 0.8. It is a pure geometry test with no rebuild.
        for (double gap = Math.Floor(current * 10) / 10 - 0.1; gap >= 0.8 - 1e-9; gap -= 0.1)
        {
            if (NameplatePlanarGeometry.Offset(frame, -(gap + band)).Length == 1 &&
                NameplatePlanarGeometry.Offset(frame, -gap).Length == 1)
            {
                return "set:borderGap=" + DoorSignParameterResolver.Invariant(Math.Round(gap, 1));
            }
        }
        return null;
    }

    // ---- 几何底层 ----
    public static Vector2[] Circle(double x, double y, double r) => NameplatePlanarGeometry.Ellipse(r, r, x, y);

    /// <summary>
    /// Corners run bottom-left, bottom-right, top-right, top-left, narrowed to float.
    /// </summary>
    public static Vector2[] Rect(double left, double bottom, double right, double top)
        => new[] { new Vector2((float)left, (float)bottom), new Vector2((float)right, (float)bottom),
            new Vector2((float)right, (float)top), new Vector2((float)left, (float)top) };

    /// <summary>折线外扩为实心面域：按给定宽度生成圆头条带（spec/05 §7）。</summary>
    public static Vector2[][] Stroke(IReadOnlyList<(double X, double Y)> points, double width, bool closed = false)
    {
        // Coordinates are scaled by 100000 into Clipper2's integer space, giving a 0.00001 mm
        // grid. The half-width offset uses round joins and, for open paths, round ends.
        var path = new Clipper2Lib.Path64(points.Select(p => new Clipper2Lib.Point64(p.X * 100000, p.Y * 100000)));
        var delta = new Clipper2Lib.Paths64 { path };
        var inflated = Clipper2Lib.Clipper.InflatePaths(delta, width / 2 * 100000, Clipper2Lib.JoinType.Round, closed ? Clipper2Lib.EndType.Joined : Clipper2Lib.EndType.Round, 2, 200);
        // Pieces with an absolute area of 1 scaled unit² or less are dropped before scaling back.
        return inflated.Where(p => Math.Abs(Clipper2Lib.Clipper.Area(p)) > 1).Select(p => p.Select(v => new Vector2((float)(v.X / 100000), (float)(v.Y / 100000))).ToArray()).ToArray();
    }

    /// <summary>每顶点独立圆角。</summary>
    public static Vector2[] Fillet(IReadOnlyList<(double X, double Y)> points, IReadOnlyList<double> radii)
    {
        // Each vertex is rounded on its own. For example, a 90° corner with radius 2 gets tangent
        // points 2 along each edge and an arc centre 2.83 along the bisector.
        var result = new List<Vector2>();
        int n = points.Count;
        for (int i = 0; i < n; i++)
        {
            var p = points[i]; var pp = points[(i - 1 + n) % n]; var np = points[(i + 1) % n];
            double radius = radii[i], v1x = pp.X - p.X, v1y = pp.Y - p.Y, v2x = np.X - p.X, v2y = np.Y - p.Y;
            double l1 = Math.Sqrt(v1x * v1x + v1y * v1y), l2 = Math.Sqrt(v2x * v2x + v2y * v2y);
            // A zero radius or a zero-length neighbouring edge keeps the vertex as it is.
            if (radius <= 1e-6 || l1 < 1e-9 || l2 < 1e-9) { result.Add(new Vector2((float)p.X, (float)p.Y)); continue; }
            v1x /= l1; v1y /= l1; v2x /= l2; v2y /= l2;
            double ang = Math.Acos(Math.Clamp(v1x * v2x + v1y * v2y, -1.0, 1.0));
            double tan = Math.Tan(ang / 2);
            // Nearly straight or fully folded corners cannot take an arc and are kept as they are.
            if (tan < 1e-9 || ang > Math.PI - 1e-6) { result.Add(new Vector2((float)p.X, (float)p.Y)); continue; }
            // The tangent length is capped at half the shorter edge so fillets from neighbouring
            // corners cannot overlap; the radius is then reduced to match.
            double maxR = Math.Min(l1, l2) / 2;
            double effective = Math.Min(radius / tan, maxR);
            radius = effective * tan;
            double bx = v1x + v2x, by = v1y + v2y, bl = Math.Sqrt(bx * bx + by * by);
            bx /= bl; by /= bl;
            double dist = radius / Math.Sin(ang / 2);
            double tx = p.X + bx * dist, ty = p.Y + by * dist;
            double a1 = Math.Atan2(p.Y + v1y * effective - ty, p.X + v1x * effective - tx);
            double a2 = Math.Atan2(p.Y + v2y * effective - ty, p.X + v2x * effective - tx);
            double delta = a2 - a1;
            while (delta > Math.PI) delta -= 2 * Math.PI;
            while (delta < -Math.PI) delta += 2 * Math.PI;
            // At least two segments, with the same 0.004 mm sagitta rule as the arch.
            int arc = Math.Max(2, (int)Math.Ceiling(Math.Abs(delta) / (2 * Math.Acos(1 - Math.Min(0.99, 0.004 / radius)))));
            for (int k = 0; k <= arc; k++)
            {
                double a = a1 + delta * k / arc;
                result.Add(new Vector2((float)(tx + radius * Math.Cos(a)), (float)(ty + radius * Math.Sin(a))));
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Even-odd ray test over all rings together, so a point inside an inner ring counts as
    /// outside.
    /// </summary>
    public static bool Inside(Vector2[][] rings, double x, double y)
    {
        bool inside = false;
        foreach (var ring in rings)
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
                if ((ring[i].Y > y) != (ring[j].Y > y) && x < (ring[j].X - ring[i].X) * (y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                    inside = !inside;
        return inside;
    }

    /// <summary>
    /// Unsigned distance to the nearest segment of any ring; zero-length segments measure to their
    /// start point.
    /// </summary>
    public static double Distance(Vector2[][] rings, double x, double y)
    {
        double best = double.MaxValue;
        foreach (var ring in rings)
            for (int i = 0; i < ring.Length; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Length];
                double dx = b.X - a.X, dy = b.Y - a.Y, l = dx * dx + dy * dy;
                double t = l < 1e-18 ? 0 : Math.Clamp(((x - a.X) * dx + (y - a.Y) * dy) / l, 0, 1);
                double ex = a.X + t * dx - x, ey = a.Y + t * dy - y;
                best = Math.Min(best, ex * ex + ey * ey);
            }
        return Math.Sqrt(best);
    }

    /// <summary>
    /// Across all rings, Top and Bottom are the highest and lowest crossings with the vertical line
    /// x, and Right and Left the extreme crossings with the horizontal line y. They return NaN when
    /// there is none.
    /// </summary>
    public static double Top(Vector2[][] rings, double x) => Crossings(rings, x, true).DefaultIfEmpty(double.NaN).Max();
    public static double Bottom(Vector2[][] rings, double x) => Crossings(rings, x, true).DefaultIfEmpty(double.NaN).Min();
    public static double Right(Vector2[][] rings, double y) => Crossings(rings, y, false).DefaultIfEmpty(double.NaN).Max();
    public static double Left(Vector2[][] rings, double y) => Crossings(rings, y, false).DefaultIfEmpty(double.NaN).Min();

    /// <summary><paramref name="vertical"/> 时求轮廓与竖线 x = value 交点的 y；否则求与横线 y = value 交点的 x。</summary>
    private static IEnumerable<double> Crossings(Vector2[][] rings, double value, bool vertical)
    {
        // The half-open test counts a vertex lying exactly on the line once and skips edges
        // parallel to it.
        foreach (var ring in rings)
            for (int i = 0; i < ring.Length; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Length];
                double pv = vertical ? a.X : a.Y, nv = vertical ? b.X : b.Y, pa = vertical ? a.Y : a.X, na = vertical ? b.Y : b.X;
                if ((pv > value) != (nv > value))
                    yield return pa + (value - pv) * (na - pa) / (nv - pv);
            }
    }

    /// <summary>
    /// The "R" format with invariant culture gives a round-trippable string with "." as the decimal
    /// separator.
    /// </summary>
    internal static string Invariant(double value) => value.ToString("R", CultureInfo.InvariantCulture);
}
