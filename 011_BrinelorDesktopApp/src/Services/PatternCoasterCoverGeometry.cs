/*
 * Builds a translucent cover shape for pattern-coaster templates from the evaluated model: filled
 * areas from the first slab, and accent outlines from item rings and an optional groove band. The
 * result is cached per template id. Create returns null for non-matching ids, unknown presets,
 * invalid-operation or argument errors, invalid models, and models with no solid area. Null
 * results are cached too, so later calls for such an id skip evaluation. Outline, Solids and
 * Accents expose the same polygon steps for other callers.
 */
using System.Collections.Concurrent;
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.PatternCoaster;
using TorviNia.Geometry.Templates.HolidayPendant;

namespace Brinelor.Desktop.App.Services;

/// <summary>由真实外形圈pattern、图案区和预设组槽状态生成资料卡半透明封面实体。</summary>
internal static class PatternCoasterCoverGeometry
{
    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Under concurrent first calls GetOrAdd may run Create more than once, but only one result is
    /// stored.
    /// </summary>
    public static DoorSignCover? Get(string templateId) => Cache.GetOrAdd(templateId, Create);

    private static DoorSignCover? Create(string templateId)
    {
        if (!templateId.StartsWith("decor.pattern-coaster", StringComparison.Ordinal)
            || Brinelor.Desktop.Content.DesignTemplates.BuiltInLocalTemplateProvider.PatternCoasterStart(templateId) is not { } preset) return null;
        PatternCoasterModel model;
        // Only these two exception types become a null cover; any other exception propagates to
        // the caller of Get.
        try { model = PatternCoasterEvaluator.EvaluateCached(new PatternCoasterInputs(PatternCoasterTemplateDefinition.CreatePreset(preset)), null); }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException) { return null; }
        if (!model.IsValid) return null;
        var solids = Solids(model).ToArray();
        if (solids.Length == 0) return null;
        var accents = Accents(model).ToArray();
        var all = solids.Concat(accents).ToArray();
        // Bounds cover solids and accents together, so the cover frame encloses both.
        var bounds = NameplatePlanarGeometry.Bounds(all);
        return new DoorSignCover(solids, accents, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }

    /// <summary>首层实心区域的平面轮廓；不可绘制或没有实心区域时为空。</summary>
    public static CadVector2[][] Outline(PatternCoasterModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Outline checks Drawable, while Create checks IsValid.
        if (!model.Drawable) return [];
        var solids = Solids(model).ToArray();
        if (solids.Length > 0) return NameplatePlanarGeometry.ToDomain(solids);
        return [];
    }

    public static IEnumerable<Vector2[]> Solids(PatternCoasterModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // 实心取首层板各区域的外环减去其内孔。
        if (model.Slabs.Count == 0) return [];
        return model.Slabs[0].Regions.SelectMany(r =>
            NameplatePlanarGeometry.Difference([Loop(r.OuterMm)], r.HolesMm.Select(Loop)));
    }

    public static IEnumerable<Vector2[]> Accents(PatternCoasterModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Rings with fewer than three points cannot enclose area and are dropped.
        var accents = model.Items.SelectMany(it => PatternCoasterRegion.Rings(it.S, false, 128)).Where(r => r.Length >= 3).Select(Loop).ToList();
        // Matches only when the section is "groove", a shape is present, and Band is true.
        if (model.Body is { Section: "groove", Is: { } shape, Band: true })
        {
            // 凹槽环带：外环减去缩放至 0.96 倍的同一外环。
            var outer = PatternCoasterRegion.Rings(shape, false, 128).Where(r => r.Length >= 3).Select(Loop).ToArray();
            // Scaling is about the origin (0,0). For example, a point at (50,0) moves to (48,0),
            // leaving a 2 mm band at that point.
            var inner = outer.Select(r => r.Select(p => p * 0.96f).ToArray()).ToArray();
            accents.AddRange(NameplatePlanarGeometry.Difference(outer, inner));
        }
        // The union merges overlapping accents. An empty list returns an empty result without
        // calling Union.
        return accents.Count == 0 ? [] : NameplatePlanarGeometry.Union(accents.ToArray());
    }

    /// <summary>
    /// Coordinates are narrowed from double to float.
    /// </summary>
    private static Vector2[] Loop(IEnumerable<(double X, double Y)> points)
        => points.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray();
}
