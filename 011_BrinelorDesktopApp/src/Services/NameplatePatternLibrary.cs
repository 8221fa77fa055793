/*
 * Loads vector patterns stored as embedded JSON resources and turns their SVG path data into
 * validated, hashed regions, caching each by id. Load goes through the concurrent cache to Read.
 * Read checks the id, parses the resource, and flattens the "outer" and "holes" paths into
 * counter-clockwise rings. It unions each set, subtracts holes from outer, and offsets the result.
 * Thumbnail then draws a loaded region as an Avalonia geometry.
 */
using System.Collections.Concurrent;
using System.Linq;
using Avalonia.Media;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using System.Numerics;
using SkiaSharp;
using System.Text.Json;
using Point = Avalonia.Point;

namespace Brinelor.Desktop.App.Services;

/// <summary>Embedded planar topology; TorviNia.Geometry owns all path/boolean operations.</summary>
public static class NameplatePatternLibrary
{
    /// <summary>
    /// Under contention, GetOrAdd can run Read more than once for the same id, but only one region
    /// is kept.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TemplateVectorRegion> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// This only checks the cache or whether the resource exists, not the allowed-id lists, so Load
    /// can still throw for an id that passes here.
    /// </summary>
    public static bool IsAvailable(string id) => id != "none" &&
        (Cache.ContainsKey(id) || typeof(NameplatePatternLibrary).Assembly.GetManifestResourceInfo($"NameplatePatterns.pattern-{id}.json") is not null);
    public static TemplateVectorRegion Load(string id) => Cache.GetOrAdd(id, Read);

    private static TemplateVectorRegion Read(string id)
    {
        // The id must appear in the nameplate "pattern" parameter's allowed values or in the
        // door-sign pattern ids. Single throws unless exactly one "pattern" parameter exists.
        if (id == "none" || (!NameplateTemplateDefinition.Definition.Parameters.Single(p => p.Id == "pattern").AllowedValues.Contains(id)
            && !DoorSignTemplateDefinition.PatternIds.Contains(id)))
            throw new InvalidDataException("图案身份无效。");
        using var stream = typeof(NameplatePatternLibrary).Assembly.GetManifestResourceStream($"NameplatePatterns.pattern-{id}.json") ?? throw new InvalidDataException("图案资源缺失。");
        using var json = JsonDocument.Parse(stream);
        var root = json.RootElement;
        Vector2[][] ReadRegions(string key)
        {
            var output = new List<Vector2[]>();
            var array = root.GetProperty(key);
            foreach (var item in array.EnumerateArray())
            {
                using var source = SKPath.ParseSvgPathData(item.GetString()) ?? throw new InvalidDataException("图案路径无效。");
                foreach (var flat in TemplatePathFlattener.Flatten(source, 0.0005))
                {
                    // Y is negated to turn SVG's downward axis upward. This reverses winding, so
                    // orientation is checked only after the flip.
                    var ring = flat.Select(p => new Vector2((float)p.X, (float)-p.Y)).ToArray();
                    if (SignedArea(ring) < 0) Array.Reverse(ring);
                    output.Add(ring);
                }
            }
            return NameplatePlanarGeometry.Union(output);
        }
        // The requested id must match the id stored inside the resource.
        if (root.GetProperty("id").GetString() != id)
            throw new InvalidDataException("图案资源身份不一致。");
        var contours = NameplatePlanarGeometry.ToDomain(NameplatePlanarGeometry.Offset(
            NameplatePlanarGeometry.Difference(ReadRegions("outer"), ReadRegions("holes")), 0.0005));
        var version = root.GetProperty("version").GetInt32();
        var region = new TemplateVectorRegion(id, version, contours, TemplateVectorRegion.Hash(id, version, contours, 0.001));
        region.Validate();
        return region;
    }

    /// <summary>
    /// Shoelace formula with wrap-around indexing, positive for counter-clockwise rings in y-up
    /// space. The square (0,0),(1,0),(1,1),(0,1) gives (0+1+1+0)/2 = 1, and an empty ring gives 0.
    /// </summary>
    private static double SignedArea(Vector2[] ring)
    {
        return Enumerable.Range(0, ring.Length).Sum(i =>
            (double)ring[i].X * ring[(i + 1) % ring.Length].Y - (double)ring[(i + 1) % ring.Length].X * ring[i].Y) / 2.0;
    }

    /// <summary>
    /// Contours are shifted so the smallest X is 0, and Y is flipped against the largest Y so the
    /// top sits at 0. Min and Max throw if there are no points, and every ring needs at least one
    /// point.
    /// </summary>
    public static Geometry Thumbnail(TemplateVectorRegion region)
    {
        var geometry = new StreamGeometry();
        var minX = region.Contours.SelectMany(r => r).Min(p => p.X);
        var maxY = region.Contours.SelectMany(r => r).Max(p => p.Y);
        using (var c = geometry.Open())
        foreach (var ring in region.Contours)
        {
            c.BeginFigure(new Point(ring[0].X - minX, maxY - ring[0].Y), true);
            foreach (var p in ring.Skip(1)) c.LineTo(new Point(p.X - minX, maxY - p.Y), true);
            c.EndFigure(true);
        }
        return geometry;
    }
}
