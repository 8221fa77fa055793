/*
 * Builds flat cover drawings for planter templates. Get caches one DoorSignCover per template id.
 * Create evaluates the preset, unions the outer shapes into solids and the rim bands and drainage
 * holes into accents, then frames both in one bounding box. Outline reuses the same solids union
 * for a drawable model that has a tray.
 */
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;
using TorviNia.Geometry.Templates.Planter;

namespace Brinelor.Desktop.App.Services;

internal static class PlanterCoverGeometry
{
    /// <summary>
    /// The ordinal comparer makes ids that differ only in case separate entries. Null results are
    /// stored as well, so a template that fails is not evaluated again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover> Cache = new(StringComparer.Ordinal);
    public static DoorSignCover Get(string templateId) => Cache.GetOrAdd(templateId, Create);
    private static DoorSignCover Create(string templateId)
    {
        // Only ids starting with "garden.planter" that the provider maps to a preset go on; any
        // other id yields null.
        if (!templateId.StartsWith("garden.planter", StringComparison.Ordinal) || Brinelor.Desktop.Content.DesignTemplates.BuiltInLocalTemplateProvider.PlanterStart(templateId) is not { } preset)
        {
            return null;
        }
        PlanterModel model;
        // Invalid-operation and argument failures during evaluation become a null cover; other
        // exceptions propagate to the caller.
        try
        {
            model = TorviNia.Geometry.Templates.Planter.PlanterEvaluator.EvaluateCached(TorviNia.Core.Templates.PlanterTemplateDefinition.CreatePreset(preset), null, default);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            return null;
        }
        if (!model.IsValid)
        {
            return null;
        }
        var solids = TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(Solids(model));
        // With no solid outline there is nothing to draw, so no cover is built.
        if (solids.Length == 0)
        {
            return null;
        }
        var accents = TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(Accents(model));
        // The bounds cover solids and accents together, so an accent lying outside the solids
        // still fits the frame.
        var bounds = TorviNia.Geometry.Templates.NameplatePlanarGeometry.Bounds(solids.Concat(accents));
        return new DoorSignCover(solids, accents, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }
    public static CadVector2[][] Outline(PlanterModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // A model with a pot but no tray still returns no outline.
        if (!model.Drawable || model.Tray is null)
        {
            return [];
        }
        var solids = TorviNia.Geometry.Templates.NameplatePlanarGeometry.Union(Solids(model));
        return solids.Length == 0
            ? []
            : TorviNia.Geometry.Templates.NameplatePlanarGeometry.ToDomain(solids);
    }
    public static IEnumerable<System.Numerics.Vector2[]> Solids(PlanterModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (model.Tray is { } tray)
        {
            // This yields zero, one or two polygons: the tray outline first, then the pot's outer
            // profile at its top height.
            yield return tray.Outer.Select(outerPoint => V(outerPoint.Item1, outerPoint.Item2)).ToArray();
        }
        if (model.Pot is { } pot)
        {
            yield return pot.OuterAt(pot.Top).Select(outerPoint => V(outerPoint.Item1, outerPoint.Item2)).ToArray();
        }
    }
    public static IEnumerable<System.Numerics.Vector2[]> Accents(PlanterModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var result = new List<System.Numerics.Vector2[]>();
        if (model.Pot is { } pot)
        {
            var inner = pot.InnerAt(pot.Top).Select(innerPoint => V(innerPoint.Item1, innerPoint.Item2)).ToArray();
            // Subtracting the inner outline offset by -0.6 leaves a thin rim band. For example, a
            // 10-wide square shrunk by 0.6 on each side becomes 8.8 wide.
            result.AddRange(TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference([inner], TorviNia.Geometry.Templates.NameplatePlanarGeometry.Offset([inner], -0.6)));
            foreach (var hole in pot.Holes)
            {
                result.Add(hole.Polygon.Select(holePoint => V(holePoint.Item1, holePoint.Item2)).ToArray());
            }
        }
        else if (model.Tray?.Inner is { } innerPoly)
        {
            // The tray's inner rim is drawn only when there is no pot, since a pot hides it.
            var inner = innerPoly.Select(innerPoint => V(innerPoint.Item1, innerPoint.Item2)).ToArray();
            result.AddRange(TorviNia.Geometry.Templates.NameplatePlanarGeometry.Difference([inner], TorviNia.Geometry.Templates.NameplatePlanarGeometry.Offset([inner], -0.6)));
        }
        return result;
    }
    /// <summary>
    /// Coordinates are narrowed to float, so precision beyond about seven significant digits is
    /// lost.
    /// </summary>
    private static System.Numerics.Vector2 V(double x, double y) => new((float)x, (float)y);
}
