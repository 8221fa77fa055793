/*
 * Builds flat cover outlines for plant-clip templates: Get memoizes Create, which evaluates a
 * preset model, unions its body and accent polygons, and measures their combined bounds. Solids,
 * Accents and Outline all draw on Region, which looks up a named region of the model's shape and
 * maps each point through PlanterPlanar.U into float vectors. Outline serves callers that already
 * hold a model and returns domain coordinates instead of a cover.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.Planter;
using TorviNia.Geometry.Templates.PlantClip;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Converts the PlantClip template geometry into planar cover layers (body and
/// accents). Results are cached per template id.
/// </summary>
internal static class PlantClipCoverGeometry
{
    /// <summary>
    /// Null results are stored as well, so an id that fails once is not evaluated again; under
    /// contention GetOrAdd may run Create more than once, but only one value is kept.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover?>
        Cache = new(StringComparer.Ordinal);

    public static DoorSignCover? Get(string templateId) =>
        Cache.GetOrAdd(templateId, Create);

    private static DoorSignCover? Create(string templateId)
    {
        // Ids without this prefix return null before any template lookup or evaluation.
        if (!templateId.StartsWith("garden.plant-clip", StringComparison.Ordinal))
        {
            return null;
        }

        var start = BuiltInLocalTemplateProvider.PlantClipStart(templateId);
        if (start is null)
        {
            return null;
        }

        PlantClipModel model;
        try
        {
            model = TorviNia.Geometry.Templates.PlantClip.PlantClipEvaluator.EvaluateCached(
                PlantClipTemplateDefinition.CreatePreset(start));
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            // Only these two exception types become a null cover; any other exception propagates
            // to the caller of Get.
            return null;
        }

        if (!model.IsValid)
        {
            return null;
        }

        // An empty body means there is nothing to cover, so the cover is dropped even if accents
        // exist.
        var body = NameplatePlanarGeometry.Union(Solids(model));
        if (body.Length == 0)
        {
            return null;
        }

        var accents = NameplatePlanarGeometry.Union(Accents(model));
        var all = body.Concat(accents).ToArray();
        // The bounds span both body and accents, so accent rings lying outside the body widen the
        // cover.
        var bounds = NameplatePlanarGeometry.Bounds(all);
        return new DoorSignCover(
            body,
            accents,
            null,
            bounds.Left,
            bounds.Bottom,
            bounds.Width,
            bounds.Height);
    }

    public static CadVector2[][] Outline(PlantClipModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.Drawable || model.Shape is null)
        {
            return [];
        }

        var outer = new List<Vector2[]>();
        outer.AddRange(Solids(model));
        // Here the closure joins the outer outline, whereas Create treats it as an accent.
        outer.AddRange(model.HasClosure ? Region(model, "closure", false) : []);
        var union = NameplatePlanarGeometry.Union(outer);
        return union.Length == 0 ? [] : NameplatePlanarGeometry.ToDomain(union);
    }

    public static IEnumerable<Vector2[]> Solids(PlantClipModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return Region(model, "body", false);
    }

    public static IEnumerable<Vector2[]> Accents(PlantClipModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var accents = new List<Vector2[]>();
        if (model.HasClosure)
        {
            accents.AddRange(Region(model, "closure", false));
        }

        var body = Region(model, "body", false).ToArray();
        var band = Region(model, "body", true).ToArray();
        // The body-minus-band accent is added only when both rings exist; otherwise the list holds
        // at most the closure.
        if (body.Length != 0 && band.Length != 0)
        {
            accents.AddRange(NameplatePlanarGeometry.Difference(body, band));
        }

        return accents;
    }

    private static IEnumerable<Vector2[]> Region(
        PlantClipModel model,
        string role,
        bool band)
    {
        // A missing shape gives null, which fails the true test, so it returns empty like a
        // missing role.
        if (model.Shape?.Regions.TryGetValue(role, out var pair) != true)
        {
            return [];
        }

        var source = band ? pair.Band : pair.Base;
        // The outer sequence is lazy and is rebuilt on each enumeration, while each ring is
        // materialized as an array.
        return source is null
            ? []
            : source.Select(r => r.Select(p => V(
                PlanterPlanar.U(p.X),
                PlanterPlanar.U(p.Y))).ToArray());
    }

    /// <summary>
    /// Narrowing from double to float drops precision beyond about seven significant digits.
    /// </summary>
    private static Vector2 V(double x, double y) => new((float)x, (float)y);
}
