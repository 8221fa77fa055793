/*
 * Builds and caches the flat cover outline of a storage box template. The body is the outer
 * rounded rectangle with the cell-covered part of the inner cavity cut away, and an optional rim
 * band surrounds it. Get is the entry point, and Create returns null for ids it cannot handle.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.Services
{
    /// <summary>收纳盒进入标牌式平面摘要的唯一几何入口：盒身 = 外形 − 内腔，口沿叠在外形上方。</summary>
    internal static class StorageBoxCoverGeometry
    {
        /// <summary>
        /// Keys are compared ordinally, so ids must match character for character. Null results are
        /// stored too, so an unsupported id is not evaluated again.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DoorSignCover> Cache = new(StringComparer.Ordinal);

        public static DoorSignCover Get(string templateId) => Cache.GetOrAdd(templateId, Create);

        private static DoorSignCover Create(string templateId)
        {
            // Two things are needed here: the id must carry the storage box prefix, and it must
            // resolve to a start preset. If either is missing, the result is null.
            if (!templateId.StartsWith("containers.storage-box.", StringComparison.Ordinal)
                || BuiltInLocalTemplateProvider.StorageBoxStart(templateId) is not { } start)
            {
                return null;
            }

            var model = StorageBoxParameterResolver.Evaluate(StorageBoxTemplateDefinition.CreatePreset(start));
            if (!model.IsValid)
            {
                return null;
            }

            var outer = NameplatePlanarGeometry.Shape("rounded-rectangle", model.W, model.D, model.R, 3);
            var cells = model.Layout.Regions.Select(r => (Vector2[])new[] { new Vector2((float)r.X0, (float)r.Y0), new Vector2((float)r.X1, (float)r.Y0), new Vector2((float)r.X1, (float)r.Y1), new Vector2((float)r.X0, (float)r.Y1) });
            var inner = NameplatePlanarGeometry.Shape("rounded-rectangle", model.Wi, model.Di, model.Ri, 3);
            // inner − (inner − cells) leaves the part of the cavity that the cells cover. Only
            // cell area inside the cavity is cut from the outer shape. If the cells fill the
            // cavity, the body is the ring outer − inner.
            var body = NameplatePlanarGeometry.Difference(outer, NameplatePlanarGeometry.Difference(inner, NameplatePlanarGeometry.Difference(inner, NameplatePlanarGeometry.Union(cells))));
            // Growing width, depth and radius by RimE gives a band RimE wide around the outer
            // shape. For example, W 100 with RimE 2 gives a width of 104.
            var rim = model.Rim ? NameplatePlanarGeometry.Difference(NameplatePlanarGeometry.Shape("rounded-rectangle", model.W + 2 * model.Body.RimE, model.D + 2 * model.Body.RimE, model.R + model.Body.RimE, 3), outer) : Array.Empty<Vector2[]>();
            var footprint = model.Rim ? NameplatePlanarGeometry.Union([.. outer, .. rim]) : outer;
            var bounds = NameplatePlanarGeometry.Bounds(footprint);
            return new DoorSignCover(body, rim, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
        }
    }
}
