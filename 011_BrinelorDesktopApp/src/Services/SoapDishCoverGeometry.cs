/*
 * Produces 2D cross-sections of soap-dish template models, cut at one X position. Get memoizes
 * Create per template id, and Create returns null for ids that are not soap-dish presets or whose
 * model is invalid or has no geometry. Create cuts at Uo when the model drains and at 0 otherwise,
 * unions the load parts and the "soapSupport" parts separately through Section, and packs both
 * with their shared bounds into a DoorSignCover. The public values overload makes the same cut for
 * live parameters and returns one union in domain form.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;

namespace Brinelor.Desktop.App.Services;

internal static class SoapDishCoverGeometry
{
    /// <summary>
    /// Null results are cached too, so an id that fails is not evaluated again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache = new(StringComparer.Ordinal);

    public static DoorSignCover? Get(string templateId)
    {
        return Cache.GetOrAdd(templateId, Create);
    }

    private static DoorSignCover? Create(string templateId)
    {
        // Both the id prefix and a preset lookup must succeed.
        if (!templateId.StartsWith("kitchen-bath.soap-dish.", StringComparison.Ordinal) ||
            BuiltInLocalTemplateProvider.SoapDishStart(templateId) is not { } preset)
        {
            return null;
        }

        var model = SoapDishParameterResolver.Evaluate(SoapDishTemplateDefinition.CreatePreset(preset), CancellationToken.None);
        if (!model.IsValid || !model.HasGeometry)
        {
            return null;
        }

        var x = model.Drain ? model.Uo : 0;
        // Support parts are left out of the load outline and unioned on their own.
        var load = NameplatePlanarGeometry.Union(model.Parts
            .Where(p => p.Role != "soapSupport")
            .SelectMany(p => Section(p, x)));
        var support = NameplatePlanarGeometry.Union(model.MemberParts("soapSupport")
            .SelectMany(p => Section(p, x)));
        // Without a load section the cover is null, even when support geometry exists.
        if (load.Length == 0)
        {
            return null;
        }

        // Bounds cover load and support together.
        var bounds = NameplatePlanarGeometry.Bounds(load.Concat(support));
        return new(load, support, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }

    public static CadVector2[][] Section(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Only HasGeometry is checked here, not IsValid.
        var model = SoapDishParameterResolver.EvaluateCached(values, CancellationToken.None);
        if (!model.HasGeometry)
        {
            return Array.Empty<CadVector2[]>();
        }

        var x = model.Drain ? model.Uo : 0;
        return NameplatePlanarGeometry.ToDomain(NameplatePlanarGeometry.Union(model.Parts.SelectMany(p => Section(p, x))));
    }

    public static IEnumerable<Vector2[]> Section(SoapDishPart part, double x)
    {
        switch (part.Axis)
        {
            case 'x':
                // An 'x' part contributes its whole outer profile, mirrored in X, when the cut
                // lies within [A0, A1].
                if (part.A0 <= x && part.A1 >= x)
                {
                    yield return part.Outer.Select(q => V(-q.X, q.Y)).ToArray();
                }

                break;
            case 'c':
                var convex = part.Convex;
                var points = new List<(double Y, double Z)>();
                // For a 'c' part, each edge of each face is intersected with the plane X = x.
                foreach (var face in convex.FaceIndices)
                {
                    for (var j = 0; j < face.Length; j++)
                    {
                        var a = convex.Points[face[j]];
                        var b = convex.Points[face[(j + 1) % face.Length]];
                        var da = a.X - x;
                        var db = b.X - x;
                        // An edge counts only when its ends lie on opposite sides of the plane. A
                        // point exactly on the plane counts as non-positive, and near-zero spans
                        // are skipped. For example, da=2 and db=-1 give t=2/3.
                        if ((da > 0) != (db > 0) && Math.Abs(da - db) >= 1e-12)
                        {
                            var t = da / (da - db);
                            points.Add((a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t));
                        }
                    }
                }
                // Fewer than three hits cannot form a polygon.
                if (points.Count < 3)
                {
                    yield break;
                }

                // The hits are ordered by angle around their centroid to form the section outline.
                var cy = points.Average(p => p.Y);
                var cz = points.Average(p => p.Z);
                var side = points.OrderBy(p => Math.Atan2(p.Z - cz, p.Y - cy))
                    .Select(p => V(-p.Y, p.Z)).ToList();
                if (side.Count >= 3)
                {
                    yield return side.ToArray();
                }
                break;
            default:
                // Default parts: each (x0, x1) interval that LineCut returns becomes a rectangle
                // of height A0..A1, mirrored, so (2,5) spans -5..-2.
                foreach (var (x0, x1) in SoapDishPolygons.LineCut(new[] { part.Outer }.Concat(part.Holes), x))
                {
                    yield return Rect(-x1, part.A0, -x0, part.A1);
                }
                break;
        }
    }

    /// <summary>
    /// Narrows doubles to float.
    /// </summary>
    private static Vector2 V(double x, double y) => new((float)x, (float)y);

    private static Vector2[] Rect(double x0, double y0, double x1, double y1) =>
        new[] { V(x0, y0), V(x1, y0), V(x1, y1), V(x0, y1) };
}
