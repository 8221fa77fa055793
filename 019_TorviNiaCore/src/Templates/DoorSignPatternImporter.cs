using System.Text;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// Builds and edits the draft of an imported door-sign pattern (<see cref="DoorSignPatternSource"/>).
/// Every edit returns a new draft; the source passed in is not changed.
/// </summary>
public static class DoorSignPatternImporter
{
    /// <summary>Side of a shape added by <see cref="AddShape"/>, in the pattern's units.</summary>
    public const double AddedShapeSize = 10;
    private const int CircleSegments = 48;

    /// <summary>
    /// Reads an SVG with the bounded SVG reader: every closed ring becomes a path (filled items
    /// solid, rings turning against their item's first ring holes, stroke-only items strokes),
    /// every open polyline a stroke; the rings of one item share a group. Named after the file.
    /// </summary>
    public static DoorSignPatternSource FromSvg(byte[] data, string fileName, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length > HolidayPendantSvgReader.MaxBytes) throw new InvalidDataException("SVG 文件过大。");
        var result = HolidayPendantSvgReader.Parse(Encoding.UTF8.GetString(data));
        var paths = new List<DoorSignSourcePath>();
        for (var index = 0; index < result.Items.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            var item = result.Items[index];
            var width = item.StrokeStyle?.Width ?? 0;
            int? group = item.Rings.Count > 1 ? index : null;
            var firstSign = item.Rings.Count > 0 ? Math.Sign(Area(item.Rings[0])) : 0;
            foreach (var ring in item.Rings)
            {
                var role = item.Fill ? (Math.Sign(Area(ring)) == firstSign ? "solid" : "hole")
                    : item.Stroke ? "stroke" : "off";
                paths.Add(new DoorSignSourcePath(NextId(paths), item.Id, true, role, width, Flatten(ring), group));
            }
            foreach (var line in item.Open)
                paths.Add(new DoorSignSourcePath(NextId(paths), item.Id, false, item.Stroke ? "stroke" : "off", width, Flatten(line)));
        }
        // The reader's own refusals (e.g. stroke-only shapes, which it cannot turn into material)
        // do not stop the import, since a stroke is a role here; only an import with no path fails.
        if (paths.Count == 0)
            throw new InvalidDataException(result.Diagnostics.FirstOrDefault(d => d.Level == "error")?.Message ?? "SVG 中没有可用的路径。");
        var source = new DoorSignPatternSource(Path.GetFileNameWithoutExtension(fileName ?? string.Empty), 1, paths);
        source.Validate();
        return source;
    }

    /// <summary>A built-in pattern region as an editable draft: outer contours solid, contours
    /// turning the other way holes.</summary>
    public static DoorSignPatternSource FromRegion(TemplateVectorRegion region, string name)
    {
        ArgumentNullException.ThrowIfNull(region);
        var paths = new List<DoorSignSourcePath>();
        foreach (var contour in region.Contours)
        {
            var ring = contour.Select(p => (p.X, p.Y)).ToArray();
            paths.Add(new DoorSignSourcePath(NextId(paths), region.AssetId, true, Area(ring) >= 0 ? "solid" : "hole", 0, Flatten(ring)));
        }
        return new DoorSignPatternSource(name, 1, paths);
    }

    /// <summary>Sets the role of one path; an open path can only be a stroke or off.</summary>
    public static DoorSignPatternSource SetRole(DoorSignPatternSource source, string pathId, string role)
    {
        var path = Find(source, pathId);
        if (role is not ("solid" or "hole" or "stroke" or "off") || !path.Closed && role is not ("stroke" or "off"))
            throw new InvalidOperationException("该路径不能使用这个角色。");
        return Replace(source, path with { Role = role });
    }

    public static DoorSignPatternSource SetStrokeWidth(DoorSignPatternSource source, string pathId, double width)
    {
        var path = Find(source, pathId);
        if (!double.IsFinite(width) || width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        return Replace(source, path with { StrokeWidth = width });
    }

    /// <summary>Removes one path; the last path cannot be removed.</summary>
    public static DoorSignPatternSource Delete(DoorSignPatternSource source, string pathId)
    {
        var path = Find(source, pathId);
        if (source.Paths.Count == 1) throw new InvalidOperationException("图案至少需要保留一条路径。");
        return source with { Paths = [.. source.Paths.Where(p => !ReferenceEquals(p, path))] };
    }

    /// <summary>Adds a solid circle or square of <see cref="AddedShapeSize"/> at the centre of the
    /// draft's paths.</summary>
    public static DoorSignPatternSource AddShape(DoorSignPatternSource source, string kind, string name)
    {
        ArgumentNullException.ThrowIfNull(source);
        var points = source.Paths.SelectMany(p => p.Points.Chunk(2)).ToArray();
        double cx = points.Length == 0 ? 0 : (points.Min(p => p[0]) + points.Max(p => p[0])) / 2;
        double cy = points.Length == 0 ? 0 : (points.Min(p => p[1]) + points.Max(p => p[1])) / 2;
        const double r = AddedShapeSize / 2;
        (double X, double Y)[] ring = kind switch
        {
            "circle" => [.. Enumerable.Range(0, CircleSegments).Select(i => (cx + r * Math.Cos(2 * Math.PI * i / CircleSegments), cy + r * Math.Sin(2 * Math.PI * i / CircleSegments)))],
            "rect" => [(cx - r, cy - r), (cx + r, cy - r), (cx + r, cy + r), (cx - r, cy + r)],
            _ => throw new InvalidDataException("未知的图形类型：" + kind)
        };
        var paths = source.Paths.ToList();
        paths.Add(new DoorSignSourcePath(NextId(paths), name, true, "solid", 0, Flatten(ring)));
        return source with { Paths = paths };
    }

    private static DoorSignSourcePath Find(DoorSignPatternSource source, string pathId)
    {
        ArgumentNullException.ThrowIfNull(source);
        return source.Paths.FirstOrDefault(p => p.Id == pathId) ?? throw new InvalidOperationException("路径不存在：" + pathId);
    }

    private static DoorSignPatternSource Replace(DoorSignPatternSource source, DoorSignSourcePath path) =>
        source with { Paths = [.. source.Paths.Select(p => p.Id == path.Id ? path : p)] };

    /// <summary>The next free id of the form "p1", "p2", …</summary>
    private static string NextId(IReadOnlyCollection<DoorSignSourcePath> paths)
    {
        var number = paths.Count + 1;
        while (paths.Any(p => p.Id == "p" + number)) number++;
        return "p" + number;
    }

    private static double[] Flatten(IEnumerable<(double X, double Y)> points) => [.. points.SelectMany(p => new[] { p.X, p.Y })];

    private static double Area(IReadOnlyList<(double X, double Y)> ring)
    {
        double area = 0;
        for (var i = 0; i < ring.Count; i++)
        {
            var (x0, y0) = ring[i];
            var (x1, y1) = ring[(i + 1) % ring.Count];
            area += x0 * y1 - x1 * y0;
        }
        return area / 2;
    }
}
