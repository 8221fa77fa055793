using System.Collections.Concurrent;
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.SpongeRack;

namespace Brinelor.Desktop.App.Services;

// Focusing-window cover geometry, drawn directly from the generators' own planar
// primitives (NameplatePlanarGeometry). No mesh slicing, no triangulation.
//
// The model is SYMMETRIC in X, so its YZ cross-section does not depend on the
// slider; polygons are computed once per template and cached.
internal static class SpongeRackCoverGeometry
{
    static readonly ConcurrentDictionary<string, DoorSignCover> Cache = new(StringComparer.Ordinal);

    public static DoorSignCover? Get(string templateId)
    {
        // A null result is cached too, so an unsupported or invalid template is evaluated only
        // once. Create may run more than once under a race.
        return Cache.GetOrAdd(templateId, Create);
    }

    static DoorSignCover? Create(string templateId)
    {
        if (!templateId.StartsWith("kitchen-bath.sponge-rack.", StringComparison.Ordinal) ||
            Brinelor.Desktop.Content.DesignTemplates.BuiltInLocalTemplateProvider.SpongeRackStart(templateId) is not { } start)
        {
            return null;
        }

        var model = SpongeRackParameterResolver.Evaluate(SpongeRackTemplateDefinition.CreatePreset(start));
        if (!model.IsValid || !model.HasGeometry)
        {
            return null;
        }

        var sectionX = SpongeRackGenerator.SectionX(model);
        var cover = NameplatePlanarGeometry.Union(model.Parts.SelectMany(p => Section(p, sectionX)));
        var sponge = SpongeSection(model);
        // An empty cover returns null even when a sponge exists, so a sponge is never drawn
        // without its rack.
        if (cover.Length == 0)
        {
            return null;
        }

        // The bounds include the sponge so the preview frame fits both.
        var all = cover.Concat(sponge).ToArray();
        var bounds = NameplatePlanarGeometry.Bounds(all);
        return new DoorSignCover(cover, sponge, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height);
    }

    // Planar section for the given parameter values, converted to domain
    // coordinates via NameplatePlanarGeometry.ToDomain.
    public static CadVector2[][] Section(
        System.Collections.Generic.IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var model = SpongeRackParameterResolver.EvaluateCached(values);
        if (!model.IsValid || !model.HasGeometry)
        {
            return [];
        }

        var sectionX = SpongeRackGenerator.SectionX(model);
        var polygons = NameplatePlanarGeometry.Union(
            model.Parts.SelectMany(p => Section(p, sectionX)));
        return polygons.Length == 0 ? [] : NameplatePlanarGeometry.ToDomain(polygons);
    }

    // Sponge section at the current separation (pure rectangle).
    public static Vector2[][] SpongeSection(SpongeRackModel model)
    {
        if (!model.SpongeOn)
        {
            return [];
        }

        // The sponge is centred on SpongeRestY with total depth SpongeY. For example, rest 40 and
        // depth 20 give Y from 30 to 50, drawn from -50 to -30.
        var a0 = model.SpongeRestY - model.SpongeY / 2;
        var a1 = model.SpongeRestY + model.SpongeY / 2;
        return [Rect(-a1, model.ZSupport, -a0, model.ZSupport + model.SpongeZ)];
    }

    public static IEnumerable<Vector2[]> Section(SpongeRackPart part, double xs)
    {
        switch (part.Axis)
        {
            case 'y':
            {
                IReadOnlyList<CadVector2>[] rings = [part.Outer, .. part.Holes];
                foreach (var (z0, z1) in SpongeRackPolygons.LineCut(rings, xs))
                {
                    // For 'y' parts the cut runs along Z, and A0..A1 is the extent in world Y,
                    // mirrored to -A1..-A0 on the viewer's horizontal axis.
                    yield return Rect(-part.A1, z0, -part.A0, z1);
                }

                break;
            }
            case 'c':
            {
                // Convex solid: the intersection polygon of the solid with the
                // section plane x = xs.
                var solid = part.Convex;
                var pts = new List<(double Y, double Z)>();
                foreach (var face in solid.FaceIndices)
                {
                    for (var i = 0; i < face.Length; i++)
                    {
                        var a = solid.Points[face[i]];
                        var b = solid.Points[face[(i + 1) % face.Length]];
                        var da = a.X - xs;
                        var db = b.X - xs;
                        // Counts an edge only when its endpoints lie strictly on opposite sides of
                        // x = xs; a vertex exactly on the plane counts as the positive side, so no
                        // point is added twice. The 1e-12 guard keeps the division below from
                        // blowing up.
                        if (da > 0 != db > 0 && !(Math.Abs(da - db) < 1e-12))
                        {
                            // Fraction of the way from a to b at which X reaches xs. For example,
                            // da = 2 and db = -6 give u = 0.25.
                            var u = da / (da - db);
                            pts.Add((a.Y + ((b.Y - a.Y) * u),
                                a.Z + ((b.Z - a.Z) * u)));
                        }
                    }
                }

                // A plane that only touches the solid at a vertex or edge yields fewer than three
                // points and no polygon.
                if (pts.Count < 3)
                {
                    yield break;
                }

                // Sorting by angle around the vertex average is only correct because the section
                // of a convex solid is itself convex.
                var cy = pts.Average(p => p.Y);
                var cz = pts.Average(p => p.Z);
                // Viewer plane (-world Y, world Z): ring in the plane's
                // counterclockwise order around the centroid.
                var ring = pts
                    .OrderBy(p => Math.Atan2(p.Z - cz, -(p.Y - cy)))
                    .Select(p => V(-p.Y, p.Z))
                    .ToList();
                if (ring.Count < 3)
                {
                    yield break;
                }

                yield return ring.ToArray();
                break;
            }
            default:
            {
                IReadOnlyList<CadVector2>[] rings = [part.Outer, .. part.Holes];
                foreach (var (y0, y1) in SpongeRackPolygons.LineCut(rings, xs))
                {
                    // viewer plane (-world Y, world Z): yLo' = -y1, yHi' = -y0, z as is
                    yield return Rect(-y1, part.A0, -y0, part.A1);
                }

                break;
            }
        }
    }

    /// <summary>
    /// Narrowing to float loses precision beyond about seven significant digits.
    /// </summary>
    private static Vector2 V(double x, double y) => new((float)x, (float)y);

    private static Vector2[] Rect(double x0, double y0, double x1, double y1) =>
        [V(x0, y0), V(x1, y0), V(x1, y1), V(x0, y1)];
}
