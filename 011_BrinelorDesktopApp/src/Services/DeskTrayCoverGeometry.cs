/*
 * Builds and memoises the flat cover shapes for desk-tray templates. Get looks up a process-wide
 * concurrent cache, and on a miss Create resolves the built-in preset and evaluates the parametric
 * model. From the outline's rings it derives the solid area (outer ring minus the union of all
 * zone polygons), the openings (outer ring minus the open-section ring) and the outer ring's
 * bounding box.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.Services;

/// <summary>
///     桌牌盖章专用几何：由参数化 <see cref="DeskTrayModel" /> 求得外框、开放区
///     与盖章实体区的平面布尔结果，按模板标识缓存。
/// </summary>
internal static class DeskTrayCoverGeometry
{
    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Null results are cached too, so an id that is not a valid desk-tray template is not
    /// evaluated again.
    /// </summary>
    public static DoorSignCover? Get(string templateId) => Cache.GetOrAdd(templateId, Create);

    private static DoorSignCover? Create(string templateId)
    {
        if (!templateId.StartsWith("containers.desk-tray.", StringComparison.Ordinal)
            || BuiltInLocalTemplateProvider.DeskTrayStart(templateId) is not { } preset)
        {
            return null;
        }

        var model = DeskTrayParameterResolver.Evaluate(DeskTrayTemplateDefinition.CreatePreset(preset));
        if (!model.IsValid || model.Outline is not { } outline)
        {
            return null;
        }

        // Ring 0 of the outline is treated as the outer boundary for all three results.
        var outerRing = Ring(outline.Ring(0));
        var solids = NameplatePlanarGeometry.Difference(
            new[] { outerRing },
            NameplatePlanarGeometry.Union(model.Zones.Select(z => Ring(z.Polygon))));
        // The section's NOpen value selects which outline ring marks the open area.
        var openings = NameplatePlanarGeometry.Difference(new[] { outerRing }, new[] { Ring(outline.Ring(model.Section.NOpen)) });
        var bounds = NameplatePlanarGeometry.Bounds(new[] { outerRing });
        return new DoorSignCover(solids, openings, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }

    /// <summary>
    /// Narrows CAD double coordinates to float so the planar boolean helpers can take them.
    /// </summary>
    internal static Vector2[] Ring(CadVector2[] ring) =>
        ring.Select(static p => new Vector2((float)p.X, (float)p.Y)).ToArray();
}
