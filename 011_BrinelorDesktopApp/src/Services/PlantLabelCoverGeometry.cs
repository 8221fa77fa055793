using System.Collections.Concurrent;
using System.Numerics;
using Clipper2Lib;
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.PlantLabel;

namespace Brinelor.Desktop.App.Services;

/// <summary>The plant labels' planar geometry from the real formula (Clipper union), cached per template for the thumbnail cover (the same pattern as <see cref="DoorSignCover"/>).</summary>
internal static class PlantLabelCoverGeometry
{
    private static readonly ConcurrentDictionary<string, DoorSignCover> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// GetOrAdd may run Create more than once for the same id under concurrent calls, but only one
    /// result is stored.
    /// </summary>
    public static DoorSignCover Get(string templateId) => Cache.GetOrAdd(templateId, Create);

    private static DoorSignCover Create(string templateId)
    {
        // Ids outside the plant-label family get a cached null, so later calls for them also
        // return null without evaluating.
        if (!templateId.StartsWith("garden.plant-label", StringComparison.Ordinal)) return null;
        string preset = BuiltInLocalTemplateProvider.PlantLabelStart(templateId);
        if (preset is null) return null;
        var parameters = PlantLabelTemplateDefinition.CreatePreset(preset);
        // Text is switched off so the cover shows only the label's shapes; any preset text would
        // otherwise be evaluated and drawn.
        parameters["tx.on"] = new TemplateBooleanValue(false);
        parameters["tx.son"] = new TemplateBooleanValue(false);
        PlantLabelModel model;
        try { model = PlantLabelEvaluator.EvaluateCached(parameters, PlantLabelTextInput.None); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { return null; }
        if (!model.IsValid) return null;
        var solids = NameplatePlanarGeometry.Union(Solids(model));
        // No solid outline means no cover, even when an area ring could still be built.
        if (solids.Length == 0) return null;
        var area = NameplatePlanarGeometry.Union(Area(model));
        // The bounds span both solids and the area ring, so a ring reaching past the body still
        // fits the frame.
        var all = solids.Concat(area).ToArray();
        var box = NameplatePlanarGeometry.Bounds(all);
        return new DoorSignCover(solids, area, null, box.Left, box.Bottom, box.Width, box.Height);
    }

    /// <summary>The label's united solid outline in CAD domain coordinates; empty when the model is not drawable, has no body,
    /// or the union is empty.</summary>
    public static CadVector2[][] Outline(PlantLabelModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.Drawable || model.Body is null) return [];
        var union = NameplatePlanarGeometry.Union(Solids(model));
        return union.Length == 0 ? [] : NameplatePlanarGeometry.ToDomain(union);
    }

    /// <summary>The body's and the insert's solid rings in one planar frame, the insert shifted by its shown Y offset; nothing when there is no body.</summary>
    public static IEnumerable<Vector2[]> Solids(PlantLabelModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var body = model.Body;
        if (body is null) yield break;
        foreach (var path in body.Solid.Layers[0].Region)
            yield return path.Select(p => V(PlantLabelPlanar.U(p.X), PlantLabelPlanar.U(p.Y))).ToArray();
        if (model.Insert is not null)
        {
            // Only the insert is shifted; the body stays at its own origin.
            double dy = model.InsertShown?.Y ?? 0.0;
            foreach (var path in model.Insert.Solid.Layers[0].Region)
                yield return path.Select(p => V(PlantLabelPlanar.U(p.X), PlantLabelPlanar.U(p.Y) + dy)).ToArray();
        }
    }

    /// <summary>The label's area outline as a 0.6 mm wide ring inside its border, shifted like the insert when the label is one; empty when the area has fewer than three points.</summary>
    public static IEnumerable<Vector2[]> Area(PlantLabelModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (model.Area.Count < 3) return [];
        double dy = model.IsInsert ? model.InsertShown?.Y ?? 0.0 : 0.0;
        var region = model.Area.Select(p => V(p.X, p.Y + dy)).ToArray();
        // Offsetting inward by 0.6 and subtracting leaves a band 0.6 wide; an area narrower than
        // 1.2 across may lose its hole and stay filled.
        var hole = NameplatePlanarGeometry.Offset([region], -0.6);
        return NameplatePlanarGeometry.Difference([region], hole);
    }

    /// <summary>
    /// The narrowing to float loses precision beyond about seven significant digits.
    /// </summary>
    private static Vector2 V(double x, double y) => new((float)x, (float)y);
}
