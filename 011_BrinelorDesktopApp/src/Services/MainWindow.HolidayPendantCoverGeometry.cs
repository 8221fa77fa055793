using System.Collections.Concurrent;
using System.Numerics;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Measured laid-face outline and material solids for the active holiday pendant.
/// </summary>
internal static class HolidayPendantCoverGeometry
{
    /// <summary>
    /// Failures are cached too: a null entry means that variant is never evaluated again for the
    /// lifetime of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache = new(StringComparer.Ordinal);

    /// <summary>Cached bounds cover for the chosen variant; null off-pendant or when the family cannot drape.</summary>
    public static DoorSignCover? Get(string templateId)
    {
        // Key by the full variant id so one design's measured cover is never handed to a different one.
        return Cache.GetOrAdd(templateId, Create);
    }

    private static DoorSignCover? Create(string templateId)
    {
        // The prefix check runs first so that non-pendant ids never reach the starter lookup.
        if (!templateId.StartsWith("decor.holiday-pendant", StringComparison.Ordinal)
            || BuiltInLocalTemplateProvider.HolidayPendantStart(templateId) is not { } starter)
        {
            return null;
        }

        HolidayPendantModel model;
        try
        {
            var values = HolidayPendantTemplateDefinition.CreatePreset(starter);
            // Measure with the text graphic switched off so only the material shape is measured.
            values["tx.on"] = new TemplateBooleanValue(false);
            model = HolidayPendantEvaluator.EvaluateCached(new HolidayPendantInputs(values));
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            return null;
        }

        if (!model.IsValid)
        {
            return null;
        }

        var material = Solids(model).ToArray();
        if (material.Length == 0)
        {
            return null;
        }

        // The engraved and embossed graphics count toward the measured bounds, so the cover spans them too.
        var accents = Accents(model).ToArray();
        // Bounds are taken over material and accents together, so a graphic that reaches past the
        // body widens the cover.
        var bounds = NameplatePlanarGeometry.Bounds([.. material, .. accents]);
        return new DoorSignCover(material, accents, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }

    /// <summary>The model's material footprint as domain multi-polygons.</summary>
    public static CadVector2[][] Outline(HolidayPendantModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        if (!model.Drawable)
        {
            return [];
        }

        var rings = Solids(model).ToArray();
        return rings.Length == 0 ? [] : NameplatePlanarGeometry.ToDomain(rings);
    }

    /// <summary>
    /// The laid-face material footprint. Each material region's holes are removed from its outer ring
    /// through NameplatePlanarGeometry.Difference; regions stay separate polygons.
    /// </summary>
    public static IEnumerable<Vector2[]> Solids(HolidayPendantModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        return model.Material.SelectMany(region => NameplatePlanarGeometry.Difference(
            [Ring(region.OuterMm)],
            region.HolesMm.Select(Ring)));
    }

    /// <summary>
    /// The engraved and embossed graphic footprint as filled multi-polygons: the union of all prims' rings.
    /// </summary>
    public static IEnumerable<Vector2[]> Accents(HolidayPendantModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        var rings = model.EngravePrims.Concat(model.EmbossPrims)
            .SelectMany(p => p.Rings)
            .Where(r => r.Length >= 3)
            .Select(Ring)
            .ToArray();
        // The union is skipped when there are no rings, which yields an empty footprint.
        return rings.Length == 0 ? [] : NameplatePlanarGeometry.Union(rings);
    }

    /// <summary>
    /// Coordinates narrow from double to float here, which is the precision the planar geometry
    /// works in.
    /// </summary>
    private static Vector2[] Ring(IEnumerable<(double X, double Y)> points) =>
        [.. points.Select(p => new Vector2((float)p.X, (float)p.Y))];
}
