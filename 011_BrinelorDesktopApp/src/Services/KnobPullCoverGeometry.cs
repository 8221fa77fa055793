/*
 * These methods turn built-in knob and pull templates into flat 2D covers: solid outlines, channel
 * outlines and their combined bounds, cached by template id. Get goes through a concurrent ordinal
 * cache to Create. Create keeps only ids with the knob-pull prefix whose start preset the provider
 * resolves, evaluates that preset, and unions the outputs of Solids and Channels. Null results are
 * cached as well, so each unusable id is evaluated only once. Outline shares the solid path and
 * converts the union to domain points. Every polygon passes through Front, which mirrors it across
 * the Y axis.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.Services;

internal static class KnobPullCoverGeometry
{
    /// <summary>
    /// Under contention GetOrAdd may run Create more than once for one id, but only one result is
    /// stored.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover> Cache = new(
        StringComparer.Ordinal);

    public static DoorSignCover? Get(string templateId)
    {
        return Cache.GetOrAdd(templateId, Create);
    }

    private static DoorSignCover? Create(string templateId)
    {
        // The || short-circuits, so the provider is asked only about ids that carry the prefix.
        if (!templateId.StartsWith(
            "home-hardware.furniture-knob-pull.",
            StringComparison.Ordinal) ||
            BuiltInLocalTemplateProvider.KnobPullStart(templateId) is not { } start)
        {
            return null;
        }

        var model = KnobPullParameterResolver.EvaluateCached(
            KnobPullTemplateDefinition.CreatePreset(start));
        if (!model.IsValid || !model.HasGeometry)
        {
            return null;
        }

        // An empty union of solids yields null, even when the model has channels.
        var solids = NameplatePlanarGeometry.Union(Solids(model).ToArray());
        if (solids.Length == 0)
        {
            return null;
        }

        var channels = NameplatePlanarGeometry.Union(Channels(model).ToArray());
        // The bounds cover the channels as well as the solids.
        var bounds = NameplatePlanarGeometry.Bounds(solids.Concat(channels));
        return new DoorSignCover(
            solids,
            channels,
            null,
            bounds.Left,
            bounds.Bottom,
            bounds.Width,
            bounds.Height);
    }

    public static CadVector2[][] Outline(KnobPullModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (!model.IsValid || !model.HasGeometry)
        {
            return Array.Empty<CadVector2[]>();
        }

        var solids = NameplatePlanarGeometry.Union(Solids(model).ToArray());
        return solids.Length == 0
            ? Array.Empty<CadVector2[]>()
            : NameplatePlanarGeometry.ToDomain(solids);
    }

    public static IEnumerable<Vector2[]> Solids(KnobPullModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (model.Knob)
        {
            yield return Front(KnobPullPolygons.HeadPolygon(
                model.Style,
                model.D,
                model.Dm,
                model.Dv,
                model.N));
            // The gap past the head radius is at least 4 units. With HeadRMax 10 it is max(4, 3.5)
            // = 4, so x0 = 14. With HeadRMax 20 it is 7, so x0 = 27.
            var x0 = model.HeadRMax + Math.Max(4, model.HeadRMax * .35);
            yield return Rect(x0, -model.Dn / 2, x0 + model.Hb, model.Dn / 2);
            // This rectangle starts 0.01 before the previous one ends, so the two overlap and can
            // merge in the union.
            yield return Rect(
                x0 + model.Hb - .01,
                -model.HeadRMax,
                x0 + model.Hb + model.Th,
                model.HeadRMax);
            // A knob model stops here and never produces the bar and per-position shapes.
            yield break;
        }

        // For example, P 96 and Fx 12 give edge 54, so the bar spans x from -54 to 54 with height
        // Bz centred on 0.
        var edge = model.P / 2 + model.Fx / 2;
        yield return Rect(-edge, -model.Bz / 2, edge, model.Bz / 2);
        foreach (var position in model.Positions)
        {
            yield return Front(KnobPullPolygons.RoundedRectangle(
                model.Fx / 2,
                model.Fz / 2,
                model.Fr,
                position.X));
        }
    }

    public static IEnumerable<Vector2[]> Channels(KnobPullModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // A model without a pocket has no channels, and the cover then gets an empty channel set.
        if (model.Pocket is not { } pocket)
        {
            yield break;
        }

        foreach (var position in model.Positions)
        {
            // Each position gets a circle of radius Dc / 2 centred at y 0.
            yield return Front(KnobPullPolygons.Circle(
                position.X,
                0,
                pocket.Dc / 2,
                32));
        }
    }

    /// <summary>
    /// Negating X reverses the ring's winding, and reversing the point order restores it.
    /// </summary>
    private static Vector2[] Front(IEnumerable<CadVector2> ring) =>
        ring.Select(q => V(-q.X, q.Y)).Reverse().ToArray();

    /// <summary>
    /// Coordinates narrow from double to float here.
    /// </summary>
    private static Vector2 V(double x, double y) => new((float)x, (float)y);

    /// <summary>
    /// When x0 &lt; x1 and y0 &lt; y1, the corners run counter-clockwise with y pointing up.
    /// </summary>
    private static Vector2[] Rect(double x0, double y0, double x1, double y1) =>
        [V(x0, y0), V(x1, y0), V(x1, y1), V(x0, y1)];
}
