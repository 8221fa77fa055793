using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.ToothbrushRack;
using Brinelor.Desktop.Content.DesignTemplates;

namespace Brinelor.Desktop.App.Services;

/// <summary>Section cover of the port-matched toothbrush rack: the plinth + back wall + lip footprint of
/// lying on the electric-toothbrush assembly. No fillets (mathematically sharp), so it is generated cheaply
/// from the analytic model — no kernel run, hence no native dependency. Mirrors
/// <see cref="PlateHolderCoverGeometry"/> / <see cref="DoorSignCoverGeometry"/>.</summary>
internal static class ToothbrushRackCoverGeometry
{
    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache = new(StringComparer.Ordinal);

    public static DoorSignCover? Get(string templateId)
    {
        // Results are cached per template id for the process lifetime, including a null result, so
        // a template without a cover is not evaluated again.
        return Cache.GetOrAdd(templateId, Create);
    }

    private static DoorSignCover? Create(string templateId)
    {
        if (!templateId.StartsWith("kitchen-bath.toothbrush-rack.", StringComparison.Ordinal)) return null;
        // Preset names only below (generic/other samples sharing the prefix → no cover).
        if (BuiltInLocalTemplateProvider.ToothbrushRackStart(templateId) is not { } start) return null;

        var model = ToothbrushRackParameterResolver.EvaluateCached(
            ToothbrushRackTemplateDefinition.CreatePreset(start));
        if (!model.IsValid || !model.HasGeometry) return null;

        double xs = ToothbrushRackGenerator.SectionX(model, null);
        var body = NameplatePlanarGeometry.Union(model.Parts.SelectMany(p => Section(model, p, xs)));
        var brusheas = NameplatePlanarGeometry.Union(BrushSection(model, xs));
        // With no body outline there is no cover, even when brush sections exist.
        if (body.Length == 0) return null;

        var bounds = NameplatePlanarGeometry.Bounds(body.Concat(brusheas));
        return new DoorSignCover(body, brusheas, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }

    /// <summary>Rect contours of the plinth + wall + lip lying at the section plane.</summary>
    public static CadVector2[][] Section(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var model = ToothbrushRackParameterResolver.EvaluateCached(values);
        if (!model.IsValid || !model.HasGeometry) return [];
        double section = ToothbrushRackGenerator.SectionX(model, null);
        var shapes = NameplatePlanarGeometry.Union(
            model.Parts.SelectMany(part => Section(model, part, section)));
        return shapes.Length == 0 ? [] : NameplatePlanarGeometry.ToDomain(shapes);
    }

    public static IEnumerable<Vector2[]> Section(ToothbrushRackModel model, ToothbrushRackPart part, double xs)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(part);
        // Each run is one (lo, hi) stretch along the section line that lies inside the outer
        // contour and outside every hole, so a part split by holes yields several rectangles.
        var runs = ToothbrushRackPolygons.LineCut([part.Outer, .. part.Holes], xs);
        double front = runs.Count > 0 ? runs.Min(r => r.Item1) : 0.0;
        // The lip cap applies only when the part has a front gap, the section plane lies within
        // that gap of zero, and the model defines a finite lip top.
        bool gap = part.FrontGap > 0.0 && Math.Abs(xs) < part.FrontGap && double.IsFinite(model.LipTop);
        foreach (var (lo, hi) in runs)
        {
            // The MagBase chin widens the pedestal-rear lip slightly: cap just this leftmost band below it
            // (design cl.(16)), so the cover matches the model instead of spilling across the chin seam.
            double top = gap && lo <= front + 1e-9 ? Math.Min(part.Z1, model.LipTop) : part.Z1;
            // A band whose capped top falls to its base (within 1e-9) would give an empty
            // rectangle, so it is skipped.
            if (top <= part.Z0 + 1e-9) continue;
            // The section's horizontal axis is mirrored: the run [lo, hi] maps to x from -hi to
            // -lo, which keeps the corners ordered. For example, a run of 2..10 becomes x -10..-2.
            yield return Rect(-hi, part.Z0, -lo, top);
        }
    }

    /// <summary>Brush-handle cross-sections at the slot rows the section cuts (first stand only — the cover is
    /// stack-agnostic, it ignores Stack count/spacing).</summary>
    public static IEnumerable<Vector2[]> BrushSection(ToothbrushRackModel model, double xs)
    {
        ArgumentNullException.ThrowIfNull(model);
        var layout = model.Layout;
        if (layout is null) yield break;
        foreach (var point in layout.Points)
        {
            // Only layout points lying on the section plane (within 1e-6) are cut, and only when
            // they have a slot in use.
            if (Math.Abs(point.X - xs) > 1e-6
                || !model.Slots.TryGetValue(point.Id, out var slot) || !slot.Use) continue;
            foreach (var segment in slot.Handle.Segments)
            {
                double half = segment.Diameter / 2.0;
                if (half <= 0.0 || segment.Z1 <= segment.Z0) continue;
                // Segment heights are relative to the rest height, so ZRest is added. Y is
                // mirrored the same way as the body runs so that brushes line up with the walls.
                yield return Rect(-(point.Y + half), model.ZRest + segment.Z0,
                    -(point.Y - half), model.ZRest + segment.Z1);
            }
        }
    }

    private static Vector2 V(double x, double y)
    {
        // Narrowing to float is enough for display outlines.
        return new((float)x, (float)y);
    }
    private static Vector2[] Rect(double x0, double y0, double x1, double y1)
    {
        return [V(x0, y0), V(x1, y0), V(x1, y1), V(x0, y1)];
    }
}
