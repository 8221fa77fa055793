/*
 * Builds the 2D geometry for a storage label: a plate face with optional mounting holes and an
 * optional border, and an insert face clipped to what a holder leaves visible. BuildLabelFace and
 * BuildInsertFace each take the outer outline, shrink it inward to get a safe content area, and
 * hand the border outline to Bands to make ring bands. Each face writes its key dimensions into
 * the caller's measures dictionary. When a rule fails, it throws StorageLabelGenerationException
 * with a field, a code and, where a search finds one, a suggested "set:field=value" fix.
 */
using TorviNia.Core.Templates;
using System.Numerics;

namespace TorviNia.Geometry.Templates.StorageLabel;

public static class StorageLabelGeometry
{
    /// <summary>
    /// All values are millimetres: plate padding is the larger of 10% of plate height and 1.6, and
    /// the visible border starts 1.0 inside the plate edge.
    /// </summary>
    public const double PadRatio = 0.1, PadMinimum = 1.6, BorderInset = 1.0, VisibleBorderInset = 0.6;
    /// <summary>
    /// On the insert face, VisiblePad is the content inset when there is no border;
    /// VisibleBorderInset is used on both sides of the border band.
    /// </summary>
    public const double VisiblePad = 0.8;
    public const double BorderContentGap = 0.8;
    /// <summary>
    /// Added to the declared margin plus the hole diameter to size the strip kept clear beside the
    /// holes.
    /// </summary>
    public const double HoleZoneExtra = 1.2;

    /// <summary>
    /// Uses A ∩ B = A − (A − B), so only Difference is needed; a is materialised once because it is
    /// read twice.
    /// </summary>
    public static Vector2[][] Intersect(IEnumerable<Vector2[]> a, IEnumerable<Vector2[]> b) { var first = a.ToArray(); return NameplatePlanarGeometry.Difference(first, NameplatePlanarGeometry.Difference(first, b)); }
    /// <summary>
    /// Chamfer is capped at min(w,h)/2 − 0.01 and corner at min(w,h)/2 − 0.000001; for 60×20 a
    /// chamfer of 15 becomes 9.99. Any unrecognised shape falls to the rounded rectangle.
    /// </summary>
    public static Vector2[][] PlateOutline(IReadOnlyDictionary<string, TemplateParameterValue> values)
    { double w = StorageLabelParameterResolver.N(values, "width"), h = StorageLabelParameterResolver.N(values, "height"); return StorageLabelParameterResolver.E(values, "shape") switch { "rect" => new[] { DoorSign.DoorSignGeometry.Rect(-w / 2, -h / 2, w / 2, h / 2) }, "chamfer" => NameplatePlanarGeometry.Shape("chamfered", w, h, 0, Math.Min(StorageLabelParameterResolver.N(values, "chamfer"), Math.Min(w, h) / 2 - .01)), "capsule" => NameplatePlanarGeometry.Shape("capsule", w, h, 3, 3), _ => NameplatePlanarGeometry.Shape("rounded-rectangle", w, h, Math.Min(StorageLabelParameterResolver.N(values, "corner"), Math.Min(w, h) / 2 - .000001), 3) }; }
    /// <summary>
    /// Any insertShape other than "rrect" gives a plain centred rectangle.
    /// </summary>
    public static Vector2[][] InsertOutline(IReadOnlyDictionary<string, TemplateParameterValue> values)
    { double w = StorageLabelParameterResolver.N(values, "insertWidth"), h = StorageLabelParameterResolver.N(values, "insertHeight"); return StorageLabelParameterResolver.E(values, "insertShape") == "rrect" ? NameplatePlanarGeometry.Shape("rounded-rectangle", w, h, Math.Min(StorageLabelParameterResolver.N(values, "insertCorner"), Math.Min(w, h) / 2 - .000001), 3) : new[] { DoorSign.DoorSignGeometry.Rect(-w / 2, -h / 2, w / 2, h / 2) }; }
    /// <summary>
    /// A corner radius at or below 0.000001 gives a sharp rectangle of the fitted holder size.
    /// </summary>
    public static Vector2[][] HolderOutline(IReadOnlyDictionary<string, TemplateParameterValue> values, StorageLabelHolderFit fit)
    { double r = StorageLabelParameterResolver.N(values, "holderCorner"); return r <= .000001 ? new[] { DoorSign.DoorSignGeometry.Rect(-fit.HolderWidth / 2, -fit.HolderHeight / 2, fit.HolderWidth / 2, fit.HolderHeight / 2) } : NameplatePlanarGeometry.Shape("rounded-rectangle", fit.HolderWidth, fit.HolderHeight, r, 3); }

    /// <summary>
    /// Hole centres are in plate coordinates centred on the origin. Side holes sit on v = 0 with
    /// their edge m from the plate side, so w=60, m=2, d=4 gives u = −26. Any other position places
    /// two holes pitch apart, with their edges m below the top.
    /// </summary>
    public static IReadOnlyList<(double U, double V)> HoleCenters(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        double w = StorageLabelParameterResolver.N(values, "width"), h = StorageLabelParameterResolver.N(values, "height"), d = StorageLabelParameterResolver.N(values, "holeDiameter"), m = StorageLabelParameterResolver.N(values, "holeMargin");
        return StorageLabelParameterResolver.E(values, "holePosition") switch
        {
            "left" => [(-w / 2 + m + d / 2, 0)],
            "right" => [(w / 2 - m - d / 2, 0)],
            _ => [(-StorageLabelParameterResolver.N(values, "holePitch") / 2, h / 2 - m - d / 2), (StorageLabelParameterResolver.N(values, "holePitch") / 2, h / 2 - m - d / 2)]
        };
    }
    /// <summary>
    /// A centre outside the outline scores −radius, so it always fails the 1.5 mm margin check. A
    /// centre inside scores the value from DoorSignGeometry.Distance minus the radius.
    /// </summary>
    public static double HoleMargin(Vector2[][] outline, double u, double v, double radius) => DoorSign.DoorSignGeometry.Inside(outline, u, v) ? DoorSign.DoorSignGeometry.Distance(outline, u, v) - radius : -radius;
    /// <summary>
    /// The public entry always allows fix searches; HoleAreaFix calls the private overload with
    /// false, so its trial builds do not start searches of their own.
    /// </summary>
    public static StorageLabelFace BuildLabelFace(IReadOnlyDictionary<string, TemplateParameterValue> values, IDictionary<string, double> measures, List<string> notes) => BuildLabelFace(values, measures, notes, true);
    private static StorageLabelFace BuildLabelFace(IReadOnlyDictionary<string, TemplateParameterValue> values, IDictionary<string, double> measures, List<string> notes, bool searchFixes)
    {
        double w = StorageLabelParameterResolver.N(values, "width"), h = StorageLabelParameterResolver.N(values, "height");
        var outline = PlateOutline(values); var plate = NameplatePlanarGeometry.Bounds(outline); measures["plate.w"] = plate.Width; measures["plate.h"] = plate.Height; measures["plate.t"] = StorageLabelParameterResolver.N(values, "thickness");
        var holes = new List<StorageLabelHole>();
        var solid = outline;
        bool content = StorageLabelParameterResolver.ContentActive(values) && StorageLabelParameterResolver.E(values, "border") != "none"; double surface = content ? StorageLabelParameterResolver.N(values, "borderWidth") : 0;
        // With h=20 and a 0.6 border, pad = max(1.6, 2) + 1.0 + 0.6 + 0.8 = 4.4.
        double pad = Math.Max(PadMinimum, PadRatio * h) + (content ? BorderInset + surface + BorderContentGap : 0);
        var safe = NameplatePlanarGeometry.Offset(outline, -pad);
        var visible = content ? NameplatePlanarGeometry.Offset(outline, -BorderInset) : Array.Empty<Vector2[]>();
        // Only structure S02 has holes; other structures keep the full outline as solid and skip
        // the hole-zone clipping.
        if (StorageLabelParameterResolver.Structure(values) == "S02")
        {
            double d = StorageLabelParameterResolver.N(values, "holeDiameter"), declaredMargin = StorageLabelParameterResolver.N(values, "holeMargin"), radius = d / 2;
            string position = StorageLabelParameterResolver.E(values, "holePosition");
            foreach (var c in HoleCenters(values)) holes.Add(new StorageLabelHole(c.U, c.V, radius, HoleMargin(outline, c.U, c.V, radius)));
            // Uses the worst hole, because the outline may narrow near one hole more than near
            // another.
            double realMargin = holes.Min(x => x.Margin);
            measures["hole.count"] = holes.Count;
            measures["hole.d"] = d;
            measures["hole.margin"] = realMargin;
            measures["hole.setMargin"] = declaredMargin;
            for (int hi = 0; hi < holes.Count; hi++) { measures[$"hole{hi}.u"] = holes[hi].U; measures[$"hole{hi}.v"] = holes[hi].V; measures[$"hole{hi}.margin"] = holes[hi].Margin; }
            if (position == "top2") { measures["hole.pitch"] = StorageLabelParameterResolver.N(values, "holePitch"); measures["hole.gap"] = StorageLabelParameterResolver.N(values, "holePitch") - d; }
            // The 1.5 mm limit is tested with a small tolerance so values that round to 1.5 still
            // pass. The suggested field is holePitch for top2 and holeMargin for side holes.
            if (realMargin < 1.499999)
            {
                string field = position == "top2" ? "holePitch" : "holeMargin";
                string why = $"孔边实体余量不足：按真实轮廓实测 {StorageLabelParameterResolver.F(realMargin)} mm < 下限 {StorageLabelParameterResolver.F(1.5)} mm" + (StorageLabelParameterResolver.E(values, "shape") is "capsule" or "chamfer" ? "（外形在孔附近收窄）" : "") + "。";
                throw new StorageLabelGenerationException(field, "C-HOLE-MARGIN", why, HoleMarginFix(values));
            }
            // A real margin only slightly below the declared one adds just a note; the 0.05
            // tolerance ignores tiny differences.
            if (realMargin < declaredMargin - 0.05) notes.Add($"实际孔边余量 {StorageLabelParameterResolver.F(realMargin)} mm 小于设定 {StorageLabelParameterResolver.F(declaredMargin)} mm（外形轮廓在孔附近收窄）。");
            solid = NameplatePlanarGeometry.Difference(outline, holes.Select(x => DoorSign.DoorSignGeometry.Circle(x.U, x.V, x.Radius)));
            // For margin 2 and diameter 4 the zone is 7.2 mm from the hole-side edge.
            double zone = declaredMargin + d + HoleZoneExtra;
            // The border keeps to 0.4 mm inside the zone line. Text is pushed past the zone by the
            // border width plus 0.4, so it stays clear of the clipped border. Both rectangles
            // reach past the plate on their other sides.
            var keep = position switch { "left" => DoorSign.DoorSignGeometry.Rect(-w / 2 + zone - .4, -h, w, h), "right" => DoorSign.DoorSignGeometry.Rect(-w, -h, w / 2 - zone + .4, h), _ => DoorSign.DoorSignGeometry.Rect(-w, -h, w, h / 2 - zone + .4) };
            var textRect = position switch { "left" => DoorSign.DoorSignGeometry.Rect(-w / 2 + zone + (content ? surface + .4 : 0), -h, w, h), "right" => DoorSign.DoorSignGeometry.Rect(-w, -h, w / 2 - zone - (content ? surface + .4 : 0), h), _ => DoorSign.DoorSignGeometry.Rect(-w, -h, w, h / 2 - zone - (content ? surface + .4 : 0)) };
            if (content) visible = Intersect(visible, new[] { keep });
            safe = Intersect(safe, new[] { textRect });
            // Both checks use the bounding box of the clipped safe area, which must be at least 6
            // mm in each direction.
            double area = safe.Length == 0 ? 0 : NameplatePlanarGeometry.Bounds(safe).Height, width = safe.Length == 0 ? 0 : NameplatePlanarGeometry.Bounds(safe).Width;
            measures["hole.zone"] = zone;
            if (area < 5.999999999 || width < 5.999999999)
            {
                string field = position == "top2" ? "height" : "width", code = "C-HOLE-AREA";
                throw new StorageLabelGenerationException(field, code, $"孔位保护区之外的内容区仅 {StorageLabelParameterResolver.F(width)} × {StorageLabelParameterResolver.F(area)} mm（需 ≥ 6 mm）：增大牌面或改用{(position == "top2" ? "侧孔" : "顶部双孔")}。", searchFixes ? HoleAreaFix(values) : null);
            }
        }
        // Also covers unholed plates whose padding consumes the whole outline.
        if (safe.Length == 0) throw new StorageLabelGenerationException("height", "C-AREA", "可用内容区为空：请增大牌面或减小边框线宽。", null);
        var (inner, outer) = Bands(values, visible, surface);
        measures["content.pad"] = pad;
        return new() { Outline = outline, Solid = solid, Holes = holes, Safe = safe, BorderOuter = outer, BorderBands = inner, AreaName = "可用内容区" };
    }

    public static StorageLabelFace BuildInsertFace(IReadOnlyDictionary<string, TemplateParameterValue> values, StorageLabelHolderFit fit, IDictionary<string, double> measures)
    {
        // The visible window spans ±LipInner horizontally and runs from stopLip above the bottom
        // edge to the top.
        double h = StorageLabelParameterResolver.N(values, "insertHeight"), lip = StorageLabelParameterResolver.N(values, "stopLip");
        var outline = InsertOutline(values);
        var visible = Intersect(outline, new[] { DoorSign.DoorSignGeometry.Rect(-fit.LipInner, -h / 2 + lip, fit.LipInner, h / 2) });
        bool content = StorageLabelParameterResolver.ContentActive(values) && StorageLabelParameterResolver.E(values, "border") != "none";
        // With a 0.6 border, inset = 0.8 + 0.6 + 0.6 + 0.6 = 2.6.
        double border = content ? StorageLabelParameterResolver.N(values, "borderWidth") : 0, inset = VisiblePad + (content ? VisibleBorderInset + border + VisibleBorderInset : 0);
        var safe = NameplatePlanarGeometry.Offset(visible, -inset);
        if (safe.Length == 0) throw new StorageLabelGenerationException("lipWidth", "C-AREA", "可见区内没有可用内容区：请减小压边宽/止挡高或边框线宽。", null);
        var (inner, outer) = Bands(values, content ? NameplatePlanarGeometry.Offset(visible, -VisibleBorderInset) : Array.Empty<Vector2[]>(), border);
        measures["content.pad"] = inset;
        return new() { Outline = outline, Solid = outline, Holes = Array.Empty<StorageLabelHole>(), Safe = safe, BorderOuter = outer, BorderBands = inner, Visible = visible, AreaName = "可见区" };
    }
    /// <summary>
    /// An empty border outline means no border: both results are empty.
    /// </summary>
    private static (Vector2[][] InnerBand, Vector2[][] Outer) Bands(IReadOnlyDictionary<string, TemplateParameterValue> values, Vector2[][] outer, double bw)
    {
        if (outer.Length == 0) return ([], []);
        string mode = StorageLabelParameterResolver.E(values, "border");
        var inner = NameplatePlanarGeometry.Offset(outer, -bw);
        // Requires exactly one outer and one inner contour. If the inward offset splits or
        // vanishes, the suggested fix is 0.8 mm when the width exceeds that, otherwise removing
        // the border.
        if (inner.Length == 0 || outer.Length != 1 || inner.Length != 1) throw new StorageLabelGenerationException("borderWidth", "C-BORDER", "边框线宽 " + StorageLabelParameterResolver.F(bw) + " mm 无法沿当前外形形成连续环带：请减小线宽或增大牌面。", bw > .800000001 ? "set:borderWidth=0.8" : "set:border=none");
        // "flat" fills the whole ring. "double" takes 0.42 of the width at each edge, so a 1 mm
        // border gives two 0.42 mm rings with a 0.16 mm gap. Other modes return only the outer
        // outline.
        return mode switch { "flat" => (NameplatePlanarGeometry.Difference(outer, inner), outer), "double" => (NameplatePlanarGeometry.Union(NameplatePlanarGeometry.Difference(outer, NameplatePlanarGeometry.Offset(outer, -.42 * bw)).Concat(NameplatePlanarGeometry.Difference(NameplatePlanarGeometry.Offset(inner, .42 * bw), inner))), outer), _ => ([], outer) };
    }

    private static string? HoleMarginFix(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The outline stays built from the original values; only hole positions change in trial.
        var trial = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var outline = PlateOutline(values); double d = StorageLabelParameterResolver.N(values, "holeDiameter");
        bool MarginsHold() => HoleCenters(trial).All(c => HoleMargin(outline, c.U, c.V, d / 2) >= 1.499999);
        if (StorageLabelParameterResolver.E(values, "holePosition") == "top2")
        {
            // Pitch starts one half-step below the current value rounded down to 0.5, so 40.3
            // tries 39.5, 39.0 and so on, down to max(10, d+3). It returns the first pitch where
            // both holes meet 1.5 mm.
            for (double p = Math.Floor(StorageLabelParameterResolver.N(values, "holePitch") * 2) / 2 - .5; p >= Math.Max(10, d + 3) - 1e-9; p -= .5)
            { trial["holePitch"] = new TemplateNumberValue(p); if (MarginsHold()) return "set:holePitch=" + StorageLabelParameterResolver.Invariant(p); }
            return null;
        }
        // The side margin grows in 0.1 steps, rounded to one decimal to avoid drift, up to 6 mm.
        for (double m = Math.Round(StorageLabelParameterResolver.N(values, "holeMargin") + PadRatio, 1); m <= 6 + 1e-9; m = Math.Round(m + PadRatio, 1))
        { trial["holeMargin"] = new TemplateNumberValue(m); if (MarginsHold()) return "set:holeMargin=" + StorageLabelParameterResolver.Invariant(m); }
        return null;
    }

    private static string? HoleAreaFix(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        bool top2 = StorageLabelParameterResolver.E(values, "holePosition") == "top2";
        // top2 grows height up to 50; side holes grow width up to 120.
        string field = top2 ? "height" : "width"; double limit = top2 ? 50 : 120;
        var trial = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        double cur = StorageLabelParameterResolver.N(values, field);
        // Starts at the next half-millimetre above the current value, so 37.2 and 37.0 both start
        // at 37.5.
        for (double c = Math.Floor(cur * 2) / 2 + .5; c <= limit + 1e-9; c += .5)
        {
            trial[field] = new TemplateNumberValue(c);
            // Rebuilds the whole face with throwaway measures and notes. A failure from any rule,
            // hole margin included, moves on to the next size.
            try { BuildLabelFace(trial, new Dictionary<string, double>(), [], false); return "set:" + field + "=" + StorageLabelParameterResolver.Invariant(c); }
            catch (StorageLabelGenerationException) { }
        }
        return null;
    }
}
