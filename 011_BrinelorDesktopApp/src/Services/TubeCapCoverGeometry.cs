/*
 * Builds cached 2D cover outlines for tube end cap templates: a side cross-section of the cap with
 * its top profile laid beside it, plus the tube walls the cap sits on. Get memoizes Create per
 * template id. Create evaluates the preset model, unions Solids and Tube separately and takes
 * bounds over both. Outline reuses Solids to return contours in domain form.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using System.Collections.Concurrent;
using System.Numerics;
using Brinelor.Desktop.Content.DesignTemplates;
namespace Brinelor.Desktop.App.Services;

internal static class TubeCapCoverGeometry
{
    private const string TubeCapTemplatePrefix = "home-hardware.tube-end-cap";
    private static readonly ConcurrentDictionary<string, DoorSignCover> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids that fail in Create are stored as null too, so later calls for them skip evaluation.
    /// </summary>
    public static DoorSignCover? Get(string templateId) => Cache.GetOrAdd(templateId, Create);
    private static DoorSignCover? Create(string templateId)
    {
        if (!templateId.StartsWith(TubeCapTemplatePrefix, StringComparison.Ordinal) ||
            BuiltInLocalTemplateProvider.TubeCapStart(templateId) is not { } start) return null;
        var m = TubeCapParameterResolver.EvaluateCached(TubeCapTemplateDefinition.CreatePreset(start));
        if (!m.IsValid || !m.HasGeometry) return null;
        var solid = NameplatePlanarGeometry.Union(Solids(m));
        // With no solid there is no cover; an empty tube is allowed, and then bounds cover the
        // solid alone.
        if (solid.Length == 0) return null;
        var tube = NameplatePlanarGeometry.Union(Tube(m));
        var bounds = NameplatePlanarGeometry.Bounds([.. solid, .. tube]);
        return new(solid, tube, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }
    public static CadVector2[][] Outline(TubeCapModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.IsValid || !model.HasGeometry) return [];
        var solids = NameplatePlanarGeometry.Union(Solids(model));
        return solids.Length == 0 ? [] : NameplatePlanarGeometry.ToDomain(solids);
    }
    public static IEnumerable<Vector2[]> Solids(TubeCapModel model)
    {
        ArgumentNullException.ThrowIfNull(model); var fit = model.Fit; if (fit is null) yield break;
        var top = model.Cap ? model.Outer : model.Plate; if (top is null) yield break;
        foreach (var shape in Section(model, fit, top)) yield return shape;
        // The profile sits right of the section at x0 = 2H + gap; for H = 10, gap = 5 and x0 = 25.
        // Its Y shift is the midpoint of the section span from -L to Tb.
        var gap = Math.Max(4, top.H * .5);
        var x0 = top.H + gap + top.H;
        yield return top.CleanPolygon(96, 8).Select(q => V(q.X + x0, q.Y + (model.Tb - model.L) / 2)).ToArray();
    }
    private static Vector2[][] Section(TubeCapModel model, TubeCapProfile fit, TubeCapProfile top)
    {
        if (model.Cap)
        {
            // Cap case: a full block minus the fit socket. The socket starts at -L - 1 so the cut
            // passes through the bottom edge instead of leaving a sliver.
            return NameplatePlanarGeometry.Difference([Rect(-top.H, -model.L, top.H, model.Tb)], [Rect(-fit.H, -model.L - 1, fit.H, 0)]);
        }
        var bottom = model.Void ?? fit;
        // The stem's top at .01 overlaps the plate so the union fuses. The hollow uses Void when
        // set, else the fit width.
        return NameplatePlanarGeometry.Difference(NameplatePlanarGeometry.Union([Rect(-top.H, 0, top.H, model.Tb), Rect(-fit.H, -model.L, fit.H, .01)]), [Rect(-bottom.H, -model.L - 1, bottom.H, 0)]);
    }
    public static IEnumerable<Vector2[]> Tube(TubeCapModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (model.Tube is not { } tube || tube.Out is not { } outer || tube.In is not { } inner) yield break;
        // Walls run from 4 below the cap bottom up to 0, between ±inner.H and ±outer.H.
        var z0 = -model.L - 4;
        yield return Rect(-outer.H, z0, -inner.H, 0);
        yield return Rect(inner.H, z0, outer.H, 0);
    }
    private static Vector2 V(double x, double y) => new((float)x, (float)y);
    private static Vector2[] Rect(double x0, double y0, double x1, double y1) => [V(x0, y0), V(x1, y0), V(x1, y1), V(x0, y1)];
}
