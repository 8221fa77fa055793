/*
 * Builds a flat cover for flower-frog templates and caches it by template id. Get returns a cached
 * result or has Create build one, and null results are cached too. Create evaluates the preset
 * model, then combines the plate solids and ring accents, and sets the cover's bounds from both
 * together. Solids and Accents subtract circular holes from polygons. Ring converts each contour
 * to float vectors.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.FlowerFrog;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Геометрия рамки шаблона: сплошная пластина минус отверстия и, если
/// включено, кольцо O минус внутренний контур I. Результат кэшируется по
/// идентификатору шаблона.
/// </summary>
internal static class FlowerFrogCoverGeometry
{
    /// <summary>Число подразделений дуги.</summary>
    private const int StepSegments = 96;

    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache = new(StringComparer.Ordinal);

    public static DoorSignCover? Get(string templateId)
    {
        // A null result is also stored, so an id that failed once keeps returning null without
        // being rebuilt. Under concurrent first calls, Create may run more than once, but only one
        // value is kept.
        return Cache.GetOrAdd(templateId, Create);
    }

    private static DoorSignCover? Create(string templateId)
    {
        // The prefix check runs first, so FlowerFrogStart is only consulted for flower-frog ids.
        if (!templateId.StartsWith("garden.flower-frog", StringComparison.Ordinal)
            || BuiltInLocalTemplateProvider.FlowerFrogStart(templateId) is not { } start)
        {
            return null;
        }

        FlowerFrogModel model;
        try
        {
            model = FlowerFrogEvaluator.EvaluateCached(
                FlowerFrogTemplateDefinition.CreatePreset(start));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Форма не вычисляется: рамки нет.
            return null;
        }

        // An evaluated but invalid model gives no cover, the same as one that failed to evaluate.
        if (!model.IsValid)
        {
            return null;
        }

        var solids = Solids(model).ToArray();
        if (solids.Length == 0)
        {
            return null;
        }

        var accents = Accents(model).ToArray();
        // Bounds span solids and accents together, so a ring reaching past the plate still fits
        // inside the frame.
        var bounds = NameplatePlanarGeometry.Bounds(solids.Concat(accents).ToArray());
        return new DoorSignCover(solids, accents, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }

    /// <summary>Контур тела: ровно детали рамки. Без аксессуаров.</summary>
    public static CadVector2[][] Outline(FlowerFrogModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Unlike Create, this also requires Drawable, so a valid but undrawable model yields an
        // empty outline.
        if (!model.Drawable || model.Plate is null)
        {
            return [];
        }

        var solids = Solids(model).ToArray();
        return solids.Length == 0
            ? []
            : NameplatePlanarGeometry.ToDomain(solids);
    }

    /// <summary>Пластина минус отверстия.</summary>
    public static IEnumerable<Vector2[]> Solids(FlowerFrogModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (model.Plate is not { } plate)
        {
            return [];
        }

        return NameplatePlanarGeometry.Difference(
            [Ring(FlowerFrogShapes.Polygon(plate.Plate, false, StepSegments))],
            Holes(plate));
    }

    /// <summary>Кольцо рамки: внешний контур O минус внутренний контур I,
    /// затем минус отверстия.</summary>
    public static IEnumerable<Vector2[]> Accents(FlowerFrogModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // The pattern requires RingOn plus both contours, so a missing contour means no accents
        // rather than a partial ring.
        if (model.Plate is not { RingOn: true, RingO: { } outer, RingI: { } inner })
        {
            return [];
        }

        // Inner is cut from outer first to form the ring, and then holes are cut through that
        // ring.
        return NameplatePlanarGeometry.Difference(
            NameplatePlanarGeometry.Difference(
                [Ring(FlowerFrogShapes.Polygon(outer, false, StepSegments))],
                [Ring(FlowerFrogShapes.Polygon(inner, false, StepSegments))]),
            Holes(model.Plate));
    }

    private static IEnumerable<Vector2[]> Holes(FlowerFrogPlate m)
    {
        return m.Holes.Select(h =>
            Ring(FlowerFrogShapes.Polygon(FlowerFrogShapes.Circle(h.X, h.Y, h.R), false, StepSegments)));
    }

    private static Vector2[] Ring(IEnumerable<(double X, double Y)> points)
    {
        // Each double coordinate is narrowed to float here, before any boolean operation.
        return points.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray();
    }
}
