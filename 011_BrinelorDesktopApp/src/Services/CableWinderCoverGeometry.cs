/*
 * Builds cover outlines for cable winder templates and caches them by template id, including the
 * null result for ids that yield no outline. Get hands each new id to Create once per stored
 * entry; Create resolves a start value from the id, evaluates the preset model, then draws either
 * the flat loop with its path footprint or the flange, drum and winding-layer rectangles. The
 * cover's bounds always come from the outer outline alone.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>卷线器封面轮廓：由预设参数求得的 CableWinderModel 派生外轮廓与内轮廓；平卷取回路线与路径占位，
/// 其余取法兰、鼓筒与绕线层矩形。结果按模板 ID 缓存。</summary>
internal static class CableWinderCoverGeometry
{
    /// <summary>
    /// Ordinal comparison means ids differing only in case get separate entries; under concurrent
    /// Get calls Create may run more than once for an id, but only one result is kept.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover> Cache = new(System.StringComparer.Ordinal);

    public static DoorSignCover Get(string templateId) =>
        Cache.GetOrAdd(templateId, Create);

    private static DoorSignCover Create(string templateId)
    {
        // Ids without the cable-winder prefix, or with no start value, get null, and that null is
        // cached like any outline.
        if (!templateId.StartsWith("stands-holders.cable-winder.", System.StringComparison.Ordinal)
            || BuiltInLocalTemplateProvider.CableWinderStart(templateId) is not { } start)
        {
            return null;
        }

        var model = CableWinderParameterResolver.Evaluate(
            CableWinderTemplateDefinition.CreatePreset(start));
        if (!model.IsValid || !model.HasGeometry || model.Shape is not { } shape)
        {
            return null;
        }

        Vector2[][] outer;
        Vector2[][] inner;
        // Each footprint entry is read as [x0, x1, y0, y1], so Rect(b[0], b[2], b[1], b[3])
        // receives the corners in x, y order.
        if (model.Flat)
        {
            outer = NameplatePlanarGeometry.Union(new[]
            {
                model.Loop.Select(v => new Vector2((float)v.P.X, (float)v.P.Y)).ToArray()
            });
            var footprint = model.Path?.Footprint ?? System.Array.Empty<double[]>();
            inner = footprint.Count != 0
                ? NameplatePlanarGeometry.Union(footprint.Select(b => Rect(b[0], b[2], b[1], b[3])).ToList())
                : System.Array.Empty<Vector2[]>();
        }
        else
        {
            // The drum rectangle reaches 0.05 into each flange so the union is one outline; with r
            // 20, tw 2, win 10 and dr 8 the flanges span y 0 to 2 and 12 to 14, and the drum spans
            // 1.95 to 12.05.
            var r = shape.FlangeR;
            var dr = shape.DrumR;
            var tw = shape.Tf;
            var win = shape.Win;
            var d = model.D;
            outer = NameplatePlanarGeometry.Union(new[]
            {
                Rect(-r, 0, r, tw), Rect(-r, tw + win, r, 2 * tw + win),
                Rect(-dr, tw - 0.05, dr, tw + win + 0.05)
            });
            // Layers sit on both sides of the drum, layers × d wide and 0.3 clear of each flange;
            // 3 layers of d 1.5 give a band from dr to dr + 4.5, and zero layers give no inner
            // outline.
            var layers = model.Path?.Used?.Layers ?? 0;
            inner = layers == 0 ? System.Array.Empty<Vector2[]>() : NameplatePlanarGeometry.Union(new[]
            {
                Rect(-dr - layers * d, tw + 0.3, -dr, tw + win - 0.3),
                Rect(dr, tw + 0.3, dr + layers * d, tw + win - 0.3)
            });
        }

        var bounds = NameplatePlanarGeometry.Bounds(outer);
        return new DoorSignCover(outer, inner, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }

    /// <summary>
    /// Corners come out in the order (x0,y0), (x1,y0), (x1,y1), (x0,y1), which winds
    /// counter-clockwise in a y-up frame when x1 &gt; x0 and y1 &gt; y0; doubles are narrowed to
    /// float.
    /// </summary>
    internal static Vector2[] Rect(double x0, double y0, double x1, double y1) => new[]
    {
        new Vector2((float)x0, (float)y0), new Vector2((float)x1, (float)y0),
        new Vector2((float)x1, (float)y1), new Vector2((float)x0, (float)y1)
    };
}
