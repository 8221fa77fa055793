/*
 * Builds and caches a flat cover outline for a bearing-housing template. A template id becomes
 * parameter values, those resolve into members, and each member's cells are projected onto one
 * plane and merged. The merged outline becomes the cover's rings, the non-body members become its
 * accent rings, and a circle becomes its reference line. Get is the public entry point.
 */
using System.Collections.Concurrent;
using System.Numerics;
using Clipper2Lib;
using Brinelor.Desktop.Content.DesignTemplates;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.Services;

internal static class BearingHousingCoverGeometry
{
    /// <summary>
    /// Null results are cached too, so a template that failed once is not rebuilt for the same id.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DoorSignCover?> Cache = new(StringComparer.Ordinal);

    public static DoorSignCover? Get(string templateId) => Cache.GetOrAdd("tpl|" + templateId, _ => Create(templateId));

    private static DoorSignCover? Create(string templateId)
    {
        try
        {
            // A scene key takes priority; the start preset is tried only when no scene key exists.
            var key = BuiltInLocalTemplateProvider.BearingHousingSceneKey(templateId);
            if (key is not null)
                return FromValues(BearingHousingTemplateDefinition.CreateScene(key));
            var start = BuiltInLocalTemplateProvider.BearingHousingStart(templateId);
            return start is null ? null : FromValues(BearingHousingTemplateDefinition.CreatePreset(start));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            return null;
        }
    }

    private static DoorSignCover? FromValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var spec = BearingHousingParameterResolver.Resolve(values);
        // An unsupported structure, blocked geometry or no members at all rejects the whole cover.
        if (!spec.StructureSupported || spec.GeometryBlocked || spec.Members.Count == 0) return null;
        var all = new List<Paths64>();
        var accent = new List<Paths64>();
        foreach (var member in spec.Members)
        {
            var cells = BearingHousingCells.Of(spec.Chain, member);
            // A single member with problems, or with an unsupported or invalid solid, rejects the
            // whole cover rather than being dropped.
            if (cells.Problems.Count > 0) return null;
            var solid = BearingHousingSolid.Build(cells);
            if (!solid.Supported || !solid.Valid) return null;
            var profile = AxialProjection(cells);
            all.Add(profile);
            // The body adds only to the full outline; every other member also adds to the accent
            // region.
            if (member is not "body") accent.Add(profile);
        }
        var chain = spec.Chain;
        if (!double.IsFinite(chain.D) || chain.D <= 0 || !double.IsFinite(chain.AxisX) || !double.IsFinite(chain.AxisZ)) return null;
        var rimRadius = chain.D / 2;
        // Draws the rim as a circle of diameter D around (AxisX, AxisZ); for example, D = 40 gives
        // radius 20.
        var rim = BearingHousingCurves.CircleRing(chain.AxisX, chain.AxisZ, rimRadius, BearingHousingCurves.Segments(rimRadius, 0.01)).Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray();
        return Cover(CookieCutterPlanar.Union(all), CookieCutterPlanar.Union(accent), rim);
    }
    /// <summary>
    /// Each Y segment adds its start and end sections as they are. Each Z layer adds, per piece,
    /// one rectangle spanning the piece's x extent and the layer's quantized z range.
    /// </summary>
    internal static Paths64 AxialProjection(BearingHousingMemberCells cells)
    {
        var result = new List<Paths64>();
        foreach (var segment in cells.YSegments)
        {
            result.Add(segment.StartSection);
            result.Add(segment.EndSection);
        }
        foreach (var block in cells.ZBlocks)
        {
            foreach (var layer in block.Layers)
            {
                var low = CookieCutterPlanar.Q(Math.Min(layer.Z0, layer.Z1));
                var high = CookieCutterPlanar.Q(Math.Max(layer.Z0, layer.Z1));
                // Skips layers whose quantized thickness is zero or negative, including Z0 = Z1.
                if (high <= low) continue;
                foreach (var piece in CookieCutterPlanar.Pieces(layer.Region))
                {
                    // Only the x extent is kept, so gaps inside a piece are filled in the
                    // projection.
                    var left = piece.Region.Min(path => path.Min(p => p.X));
                    var right = piece.Region.Max(path => path.Max(p => p.X));
                    if (right <= left) continue;
                    result.Add(new Paths64 { new Path64 { new Point64(left, low), new Point64(right, low), new Point64(right, high), new Point64(left, high) } });
                }
            }
        }
        return CookieCutterPlanar.Union(result);
    }
    private static DoorSignCover? Cover(Paths64 region, Paths64 accentRegion, Vector2[] reference)
    {
        var rings = Rings(region).ToArray();
        if (rings.Length == 0) return null;
        var accent = Rings(accentRegion).ToArray();
        // The bounds enclose both the rings and the accent rings but not the reference line.
        var bounds = TorviNia.Geometry.Templates.NameplatePlanarGeometry.Bounds([.. rings, .. accent]);
        return new DoorSignCover(rings, accent, null, bounds.Left, bounds.Bottom, bounds.Width, bounds.Height) { ReferenceLine = reference };
    }
    /// <summary>
    /// Each Int64 coordinate is cast to float, which can lose precision for large values.
    /// </summary>
    private static IEnumerable<Vector2[]> Rings(Paths64 region) => CookieCutterPlanar.ToRings(region).Select(r => r.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray());
}
