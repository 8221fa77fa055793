/*
 * Builds and caches a cover for lidded-box templates: a side view made of the body rectangle and
 * lid parts, and a top view of the rim shifted to the right of it. Template ids without the prefix
 * or a start preset, and invalid evaluations, yield null, which is cached as well. Create
 * evaluates the preset, derives planar rings, and returns opaque layers, a drawing clip and the
 * visible bounds.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Derives a lid cover for lidded-box templates from the selected lid type,
/// together with the clip region used for drawing paths.
/// </summary>
internal static class LiddedBoxCoverGeometry
{
    /// <summary>
    /// Caches results per id, including null; under concurrency GetOrAdd may run Create more than
    /// once for one id.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache = new(StringComparer.Ordinal);

    public static DoorSignCover? Get(string templateId) =>
        Cache.GetOrAdd(templateId, Create);

    private static DoorSignCover? Create(string templateId)
    {
        if (!templateId.StartsWith("containers.lidded-box.", StringComparison.Ordinal) ||
            Brinelor.Desktop.Content.DesignTemplates.BuiltInLocalTemplateProvider.LiddedBoxStart(templateId) is not { } start)
        {
            return null;
        }

        var result = LiddedBoxParameterResolver.Evaluate(LiddedBoxTemplateDefinition.CreatePreset(start));
        if (!result.IsValid || result.Outline is not LiddedBoxOutline outline) return null;

        Vector2[] Ring(CadVector2[] ring) => ring.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray();
        Vector2[] Rect(double x0, double y0, double x1, double y1) => new[]
        {
            new Vector2((float)x0, (float)y0), new Vector2((float)x1, (float)y0),
            new Vector2((float)x1, (float)y1), new Vector2((float)x0, (float)y1)
        };

        var body = Ring(outline.Ring(0));
        // Uses per-cell polygons when present, otherwise the single cavity ring.
        var cavities = result.Cells.Count > 0
            ? result.Cells.Select(c => Ring(c.Polygon)).ToArray()
            : new[] { Ring(result.CavityRing) };
        // The top view is the body minus all cavities, i.e. the rim seen from above.
        var top = NameplatePlanarGeometry.Difference([body], NameplatePlanarGeometry.Union(cavities));
        // Clip region for the top view: the band between the outer ring and the ring at offset
        // result.Tw.
        var clip = NameplatePlanarGeometry.Difference([body], [Ring(outline.Ring(result.Tw))]);
        var sourceBounds = NameplatePlanarGeometry.Bounds([body]);
        var deskBounds = outline.Bounds(0);

        // Side-view lid shapes use x for width and y for height values such as ZLidBottom and
        // ZTop; unmatched lid codes add nothing.
        var opaque = new List<Vector2[]>();
        switch (result.Lid)
        {
            case "C01":
                if (result.Skirt is { } skirt)
                    opaque.Add(Rect(skirt.Outer.X0, result.ZLidBottom, skirt.Outer.X1, result.ZTop));
                break;
            case "C02":
                opaque.Add(Rect(deskBounds.X0, result.H, deskBounds.X1, result.ZTop));
                break;
            case "C03" when result.Slide is { } slide:
                opaque.Add(Rect(-slide.Wp / 2, slide.ZPlate, slide.Wp / 2, slide.ZPlate + slide.Ts));
                break;
            case "C04" when result.Thread is { } thread:
                opaque.Add(Rect(-thread.Dlid / 2, result.ZLidBottom, thread.Dlid / 2, result.ZTop));
                break;
        }
        if (result.Knob is { } knob)
            opaque.Add(Rect(-knob.D / 2, result.ZTop, knob.D / 2, result.ZTop + knob.H));

        var boundsRing = Rect(deskBounds.X0, 0, deskBounds.X1, result.H);
        var bounds = NameplatePlanarGeometry.Bounds([boundsRing, .. opaque]);
        // Places the top view to the right of the side view with a gap of at least 4 units or 12%
        // of width. Example: bounds right 50, width 100, source left -50 gives dx = 50 + 12 + 50 =
        // 112.
        var dx = (float)(bounds.Right + Math.Max(4d, bounds.Width * 0.12) - sourceBounds.Left);
        // Aligns the vertical centres of the top view and the side view.
        var dy = (float)(bounds.Bottom + bounds.Height / 2 - (sourceBounds.Bottom + sourceBounds.Height / 2));
        var fillBoundsRing = Rect(deskBounds.X0, 0, deskBounds.X1, result.H);
        // Example: desk width 100 gives an inset of 4; below 37.5 width the 1.5 minimum applies.
        var inset = Math.Max(1.5, deskBounds.Width * .04);
        var clipBoundsRing = Rect(deskBounds.X0 + inset, inset, deskBounds.X1 - inset, result.H - inset);
        Vector2[][] Translate(Vector2[][] rings) =>
            rings.Select(r => r.Select(q => new Vector2(q.X + dx, q.Y + dy)).ToArray()).ToArray();
        var visibleBounds = NameplatePlanarGeometry.Bounds([fillBoundsRing, .. opaque, .. Translate(top)]);
        Vector2[][] opaqueLayers = [.. NameplatePlanarGeometry.Union([fillBoundsRing, .. opaque]), .. Translate(top)];
        Vector2[][] drawingClip = [clipBoundsRing, .. Translate(clip)];
        return new DoorSignCover(
            opaqueLayers,
            drawingClip,
            (Vector2[]?)null,
            visibleBounds.Left, visibleBounds.Bottom,
            visibleBounds.Width, visibleBounds.Height);
    }
}
