using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;

namespace Brinelor.Desktop.App.Services;

/// <summary>Cover geometry for the pen holder: the rim is the outline minus the cells,
/// the opening is the outline minus the wall-inset ring. The third layer stays null.</summary>
internal static class PenHolderCoverGeometry
{
    /// <summary>
    /// Null results are cached too, so an id that is not a built-in pen holder is never evaluated
    /// again; ordinal comparison keeps ids case-sensitive.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// GetOrAdd may run Create more than once under contention, but only one result is stored per
    /// id.
    /// </summary>
    public static DoorSignCover? Get(string templateId) => Cache.GetOrAdd(templateId, Create);

    private static DoorSignCover? Create(string templateId)
    {
        // Only built-in pen-holder templates get a cover.
        if (!templateId.StartsWith("containers.pen-holder.", StringComparison.Ordinal)
            || BuiltInLocalTemplateProvider.PenHolderStart(templateId) is not { } start)
            return null;

        var model = PenHolderParameterResolver.Evaluate(PenHolderTemplateDefinition.CreatePreset(start));
        if (!model.IsValid || model.Outline is not { } outline) return null;

        static Vector2[] ToVectors(CadVector2[] ring) => ring.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray();

        var body = ToVectors(outline.Ring(0d));
        // The union of all cell polygons is removed from the body to leave the rim.
        var thickness = NameplatePlanarGeometry.Union(model.Cells.Select(c => ToVectors(c.Polygon)));
        var rim = NameplatePlanarGeometry.Difference([body], thickness);
        // The opening is the body minus the outline offset by the wall thickness Tw.
        var inset = NameplatePlanarGeometry.Difference([body], [ToVectors(outline.Ring(model.Tw))]);
        var bounds = NameplatePlanarGeometry.Bounds([body]);
        return new DoorSignCover(rim, inset, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }
}
