using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Brinelor.Desktop.App.Services;

internal static class LightHookCoverGeometry
{
    /// <summary>
    /// Each template id is built once, and the result, null included, stays cached for the process
    /// lifetime, so the same id always returns the same cover.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover> Cache = new(StringComparer.Ordinal);
    public static DoorSignCover? Get(string templateId) => Cache.GetOrAdd(templateId, Create);

    private static DoorSignCover? Create(string templateId)
    {
        // Ids without the light-hook prefix return null without resolving any template.
        if (!templateId.StartsWith("home-hardware.light-hook.", StringComparison.Ordinal)) return null;
        var style = BuiltInLocalTemplateProvider.LightHookStart(templateId);
        if (style is null) return null;
        var values = LightHookTemplateDefinition.CreatePreset(style);
        var model = LightHookParameterResolver.EvaluateCached(values);
        if (!model.IsValid || !model.HasGeometry) return null;
        // An invalid model, a model without geometry, or parts whose union is empty all yield null
        // rather than a cover.
        var parts = NameplatePlanarGeometry.Union(model.Parts.Select(Silhouette));
        if (parts.Length == 0) return null;
        var references = NameplatePlanarGeometry.Union(References(model));
        // The bounds take in both the parts and the references, so an attached ring or plate
        // widens the cover frame.
        var bounds = NameplatePlanarGeometry.Bounds([.. parts, .. references]);
        return new(parts, references, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }

    /// <summary>
    /// Aussenkontur eines gueltigen Hakens: vereinigte Silhouetten aller Parts, als Domain-Konturen.
    /// Ungueltige Modelle oder Modelle ohne Geometrie liefern nichts.
    /// </summary>
    public static CadVector2[][] Outline(IReadOnlyDictionary<string, TemplateParameterValue> values) =>
        Outline(LightHookParameterResolver.EvaluateCached(values));

    public static CadVector2[][] Outline(LightHookModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.IsValid || !model.HasGeometry) return [];
        var forms = NameplatePlanarGeometry.Union(model.Parts.Select(Silhouette));
        return forms.Length == 0 ? [] : NameplatePlanarGeometry.ToDomain(forms);
    }

    /// <summary>
    /// Silhouette eines Parts: x-achsige Parts liefern ihren Umriss direkt, alle anderen das Rechteck
    /// aus ihrer Achsenspanne (A0 bis A1) und der y-Spanne ihres Umrisses.
    /// </summary>
    public static Vector2[] Silhouette(LightHookPart part)
    {
        ArgumentNullException.ThrowIfNull(part);
        if (part.Axis == 'x') return [.. part.Outline.Select(q => V(q.X, q.Y))];
        var y = part.Outline.Min(q => q.Y);
        var y1 = part.Outline.Max(q => q.Y);
        return Rect(part.A0, y, part.A1, y1);
    }

    /// <summary>
    /// Referenzkonturen des eingesetzten Objekts: beim Ring zwei Kreise mit dem halben Ringdurchmesser,
    /// sonst Rechteck oder Kreis der Objektform. Beim Stil S03 mit endlicher Plattendicke kommt ein
    /// Rechteck fuer die Platte hinzu.
    /// </summary>
    public static IEnumerable<Vector2[]> References(LightHookModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (model.ItemUse && model.Item is { } item && model.Rest is { } rest)
        {
            // Item references sit at the rest offset relative to the model's YF and ZC origin.
            var cy = model.YF + rest.Yc;
            var cz = model.ZC + rest.Zc;
            if (item.Kind == "ring" && model.Ring is { } ring)
                foreach (var dz in (double[])[-ring.Rc, ring.Rc])
                    yield return [.. LightHookPolygons.Circle(cy, cz + dz, ring.Dr / 2, 24).Select(q => V(q.X, q.Y))];
            else if (item.Shape.Kind == "rect")
                yield return Rect(cy - item.Shape.W / 2, cz - item.Shape.T / 2, cy + item.Shape.W / 2, cz + item.Shape.T / 2);
            else yield return [.. LightHookPolygons.Circle(cy, cz, item.Shape.R, 24).Select(q => V(q.X, q.Y))];
        }
        // The plate reference only appears for style S03, and only when the board thickness is
        // finite. It spans x from minus the thickness to 0.
        if (model.Style == "S03" && double.IsFinite(model.BoardThickness))
        {
            // The plate reaches 4 units below the lower of the flap bottom and the negated return
            // depth. Example: Zb 10, FlapLength 30 and ReturnDepth 15 give min(-20, -15) - 4 =
            // -24.
            var low = Math.Min(model.Zb - model.FlapLength, -model.ReturnDepth) - 4;
            yield return Rect(-model.BoardThickness, low, 0, 0);
        }
    }

    /// <summary>
    /// Narrowing to float loses precision for large coordinates.
    /// </summary>
    private static Vector2 V(double x, double y) => new((float)x, (float)y);
    private static Vector2[] Rect(double x0, double y0, double x1, double y1) => [V(x0, y0), V(x1, y0), V(x1, y1), V(x0, y1)];
}
