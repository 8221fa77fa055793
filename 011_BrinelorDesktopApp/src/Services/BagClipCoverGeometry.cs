/*
 * Builds flat nameplate-face cover outlines for bag-clip templates by evaluating the template
 * model, projecting each part to a 2D silhouette and unioning them. Get caches one DoorSignCover
 * per template id, with a separate bag-band region included in its bounds. Outline runs the same
 * projection for arbitrary parameter values and returns domain vectors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>书包扣模板的名牌面覆盖轮廓，按模板编号缓存。</summary>
internal static class BagClipCoverGeometry
{
    /// <summary>
    /// Null results are cached too, so non-bag-clip ids and invalid presets are evaluated only
    /// once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache = new(StringComparer.Ordinal);

    public static DoorSignCover? Get(string templateId) => Cache.GetOrAdd(templateId, Create);

    private static DoorSignCover? Create(string templateId)
    {
        if (!templateId.StartsWith("kitchen-bath.bag-clip.", StringComparison.Ordinal))
            return null;
        var preset = Brinelor.Desktop.Content.DesignTemplates.BuiltInLocalTemplateProvider
            .BagClipStart(templateId);
        if (preset is null)
            return null;
        var model = BagClipParameterResolver.EvaluateCached(
            BagClipTemplateDefinition.CreatePreset(preset));
        if (!model.IsValid || !model.HasGeometry) return null;
        var body = NameplatePlanarGeometry.Union(
            model.Parts.Select(Silhouette));
        // An empty union yields null, so a returned cover never has an empty body.
        if (body.Length == 0) return null;
        var band = NameplatePlanarGeometry.Union(BagBand(model));
        // The bounds span both body and band, so a band wider than the body enlarges the cover
        // frame.
        var bounds = NameplatePlanarGeometry.Bounds(body.Concat(band));
        return new DoorSignCover(
            body, band, null,
            bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }

    public static CadVector2[][] Outline(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var model = BagClipParameterResolver.EvaluateCached(values);
        if (!model.IsValid || !model.HasGeometry)
            return Array.Empty<CadVector2[]>();
        var body = NameplatePlanarGeometry.Union(
            model.Parts.Select(Silhouette));
        return body.Length == 0
            ? Array.Empty<CadVector2[]>()
            : NameplatePlanarGeometry.ToDomain(body);
    }

    /// <summary>名牌面截面：x 轴部件取 A0/A1 与轮廓 Y 范围，z 轴部件取轮廓 X 范围与 A0/A1，y 轴部件取原轮廓，其余部件取首末环半径。</summary>
    public static Vector2[] Silhouette(BagClipPart part)
    {
        ArgumentNullException.ThrowIfNull(part);
        if (part.Axis == 'x')
        {
            // Outline must be non-empty here, or Min and Max throw.
            var y0 = part.Outline.Min(q => q.Y);
            var y1 = part.Outline.Max(q => q.Y);
            return Rect(part.A0, y0, part.A1, y1);
        }
        if (part.Axis == 'z')
        {
            var x0 = part.Outline.Min(q => q.X);
            var x1 = part.Outline.Max(q => q.X);
            return Rect(x0, part.A0, x1, part.A1);
        }
        if (part.Axis == 'y')
        {
            return part.Outline
                .Select(q => V(q.X, q.Y))
                .ToArray();
        }
        // Other axes use the first and last rings as (x, half-height) pairs mirrored about y = 0.
        // For example, rings (0,3) and (10,5) give the trapezoid (0,-3),(10,-5),(10,5),(0,3).
        // Rings must be non-empty.
        var first = part.Rings[0];
        var last = part.Rings[part.Rings.Count - 1];
        return [V(first.Item1, -first.Item2), V(last.Item1, -last.Item2), V(last.Item1, last.Item2), V(first.Item1, first.Item2)];
    }

    public static IEnumerable<Vector2[]> BagBand(BagClipModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // The negated test also skips a NaN thickness.
        if (!model.Bag.Use || model.BagSpan is not { } span || !(model.Bag.T > 0))
            yield break;
        // For example, T = 1.5 gives a depth of 3.4, so the band runs from -3.4 to 3.4 across the
        // span.
        var depth = model.Bag.T * 2 + 0.4;
        yield return Rect(span.Item1, -depth, span.Item2, depth);
    }

    /// <summary>
    /// Coordinates are narrowed from double to float here.
    /// </summary>
    private static Vector2 V(double x, double y) => new((float)x, (float)y);

    private static Vector2[] Rect(double x0, double y0, double x1, double y1) =>
        [V(x0, y0), V(x1, y0), V(x1, y1), V(x0, y1)];
}
