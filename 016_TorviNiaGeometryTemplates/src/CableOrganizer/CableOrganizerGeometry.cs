/*
 * Builds the cable organiser's solid as triangle meshes and combines them with a boolean kernel.
 * BlockProfile draws the block's cross-section in the X–height plane, with each route's notch
 * spliced into the top edge, and ProfilePrismY sweeps it along Y. FanPrismZ extrudes plan-view
 * polygons along Z for the screw ears, the mount-hole cylinders and the corner cutters. BodySolids
 * sorts these into solids to add and solids to subtract, and Body unions the adds and subtracts
 * the rest through the kernel. Both prism builders give each side face its own four vertices, so
 * flat normals do not blend across edges.
 */
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CableOrganizer;

/// <summary>Computes contiguous geometry for the cable organiser.</summary>
public static class CableOrganizerGeometry
{
    /// <summary>
    /// Distance each screw ear reaches into the block in X, so the union sees shared volume rather
    /// than two faces touching at x = ±BlockHalf.
    /// </summary>
    public const double Overlap = 0.05;
    public const double CutterRelief = 1;

    /// <summary>
    /// Walks the outline counterclockwise in (X, height): the bottom edge left to right, up the
    /// right side, then across the top from right to left. That is why routes are sorted by
    /// descending X before their notch points are appended. Consecutive points within 1e-9 on both
    /// axes are merged, but the last point is not compared with the first.
    /// </summary>
    public static IReadOnlyList<CadVector2> BlockProfile(CableOrganizerModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var b = model.BlockHalf;
        var zt = model.H;
        var points = new List<CadVector2> { new(-b, 0), new(b, 0), new(b, zt) };
        foreach (var route in model.Routes.OrderByDescending(r => r.X)) points.AddRange(route.Section.Notch);
        points.Add(new CadVector2(-b, zt));
        var result = new List<CadVector2>(points.Count);
        foreach (var point in points)
            if (result.Count == 0 || (Math.Abs(point.X - result[^1].X) > 1e-9 || Math.Abs(point.Y - result[^1].Y) > 1e-9))
                result.Add(point);
        return result;
    }

    /// <summary>
    /// Input X stays X and input Y becomes Z. Side-wall normals (dy, 0, -dx) point outward only for
    /// a counterclockwise polygon, as BlockProfile yields. Cap triangles are reoriented one by one
    /// and do not depend on that.
    /// </summary>
    public static CadMeshData ProfilePrismY(IReadOnlyList<CadVector2> polygon, double y0, double y1)
    {
        ArgumentNullException.ThrowIfNull(polygon);
        if (polygon.Count < 3 || !(y1 > y0)) throw new InvalidDataException("截面或拉伸范围无效。");
        // Rounds to a 1/1,048,576 grid. The dictionary keyed on snapped points maps triangulator
        // output back to polygon indices, so two vertices that snap together are rejected rather
        // than merged, and the mesh keeps the unrounded positions.
        static float Snap(double value) => (float)(Math.Round(value * 1_048_576.0) / 1_048_576.0);
        var snapped = new Dictionary<Vector2, int>();
        var points = new Vector2[polygon.Count];
        for (var i = 0; i < polygon.Count; i++)
        {
            points[i] = new(Snap(polygon[i].X), Snap(polygon[i].Y));
            if (!snapped.TryAdd(points[i], i)) throw new InvalidDataException("截面顶点过近，无法生成端面。");
        }
        CadContourExtruder.TriangulatePreservingCoordinates([points], out var cap, out var indices);
        var n = polygon.Count;
        var vertices = new List<CadMeshVertex>(n * 6);
        var triangles = new List<int>(indices.Count * 2 + n * 6);
        var bottom = new CadVector3(0, -1, 0);
        var top = new CadVector3(0, 1, 0);
        var bottomBase = vertices.Count;
        for (var i = 0; i < n; i++) vertices.Add(new CadMeshVertex(new CadVector3(polygon[i].X, y0, polygon[i].Y), bottom));
        var topBase = vertices.Count;
        for (var i = 0; i < n; i++) vertices.Add(new CadMeshVertex(new CadVector3(polygon[i].X, y1, polygon[i].Y), top));
        for (var i = 0; i < indices.Count; i += 3)
        {
            var ia = snapped[cap[indices[i]]]; var ib = snapped[cap[indices[i + 1]]]; var ic = snapped[cap[indices[i + 2]]];
            var pa = polygon[ia]; var pb = polygon[ib]; var pc = polygon[ic];
            // A positive cross means counterclockwise in (X, Z), which gives the bottom triangle a
            // -Y facing. The top copy is wound ia, ic, ib to face +Y. A near-zero cross is a
            // sliver whose facing cannot be told, so it throws.
            var cross = (pb.X - pa.X) * (pc.Y - pa.Y) - (pb.Y - pa.Y) * (pc.X - pa.X);
            if (Math.Abs(cross) < 1e-18) throw new InvalidDataException("截面端面连接退化，无法生成端面。");
            if (cross < 0) (ib, ic) = (ic, ib);
            triangles.AddRange([bottomBase + ia, bottomBase + ib, bottomBase + ic, topBase + ia, topBase + ic, topBase + ib]);
        }
        for (var i = 0; i < n; i++)
        {
            var a = polygon[i]; var b = polygon[(i + 1) % n];
            var dx = b.X - a.X; var dy = b.Y - a.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            if (length < 1e-12) continue;
            var normal = new CadVector3(dy / length, 0, -dx / length);
            var start = vertices.Count;
            vertices.Add(new CadMeshVertex(new CadVector3(a.X, y0, a.Y), normal));
            vertices.Add(new CadMeshVertex(new CadVector3(b.X, y0, b.Y), normal));
            vertices.Add(new CadMeshVertex(new CadVector3(b.X, y1, b.Y), normal));
            vertices.Add(new CadMeshVertex(new CadVector3(a.X, y1, a.Y), normal));
            // Vertices run a0, b0, b1, a1. Winding start, start+2, start+1 makes each triangle's
            // geometric normal agree with the stored outward normal.
            triangles.AddRange([start, start + 2, start + 1, start, start + 3, start + 2]);
        }
        return new CadMeshData(vertices.ToArray(), triangles.ToArray());
    }

    /// <summary>
    /// The shoelace sum is twice the signed area. When it is negative, every vertex after the first
    /// is reversed, giving counterclockwise order while p[0] stays the fan centre. Caps are fans
    /// from p[0], so the polygon must be visible in full from its first vertex, as the rectangles,
    /// circles and corner regions built here are.
    /// </summary>
    public static CadMeshData FanPrismZ(IReadOnlyList<CadVector2> polygon, double z0, double z1)
    {
        ArgumentNullException.ThrowIfNull(polygon);
        var p = polygon.ToArray();
        double area = 0;
        for (var i = 0; i < p.Length; i++) { var a = p[i]; var b = p[(i + 1) % p.Length]; area += a.X * b.Y - b.X * a.Y; }
        if (area < 0) Array.Reverse(p, 1, p.Length - 1);
        var n = p.Length;
        if (n < 3 || !(z1 > z0)) throw new InvalidDataException("棱柱截面或拉伸范围无效。");
        var vertices = new List<CadMeshVertex>(n * 6);
        var triangles = new List<int>(n * 12);
        var top = new CadVector3(0, 0, 1);
        var bottom = new CadVector3(0, 0, -1);
        var topBase = vertices.Count;
        for (var i = 0; i < n; i++) vertices.Add(new CadMeshVertex(new CadVector3(p[i].X, p[i].Y, z1), top));
        for (var i = 1; i < n - 1; i++) triangles.AddRange([topBase, topBase + i, topBase + i + 1]);
        var bottomBase = vertices.Count;
        for (var i = 0; i < n; i++) vertices.Add(new CadMeshVertex(new CadVector3(p[i].X, p[i].Y, z0), bottom));
        for (var i = 1; i < n - 1; i++) triangles.AddRange([bottomBase, bottomBase + i + 1, bottomBase + i]);
        for (var i = 0; i < n; i++)
        {
            var a = p[i]; var b = p[(i + 1) % n]; var dx = b.X - a.X; var dy = b.Y - a.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            if (length < 1e-12) continue;
            var normal = new CadVector3(dy / length, -dx / length, 0);
            var start = vertices.Count;
            vertices.Add(new CadMeshVertex(new CadVector3(a.X, a.Y, z0), normal));
            vertices.Add(new CadMeshVertex(new CadVector3(b.X, b.Y, z0), normal));
            vertices.Add(new CadMeshVertex(new CadVector3(b.X, b.Y, z1), normal));
            vertices.Add(new CadMeshVertex(new CadVector3(a.X, a.Y, z1), normal));
            triangles.AddRange([start, start + 1, start + 2, start, start + 2, start + 3]);
        }
        return new CadMeshData(vertices.ToArray(), triangles.ToArray());
    }

    /// <summary>
    /// Picks the smallest n whose chord gap r(1 - cos(π/n)) stays within 0.002, with a floor of 24,
    /// rounded up to a multiple of 4. Example, r = 1: acos(0.998) ≈ 0.06326, π / 0.06326 ≈ 49.7,
    /// ceiling 50, rounded up to 52. Radii at or below 0.002, or NaN, take 24 and never reach Acos.
    /// </summary>
    public static int CircleSegments(double radius)
    {
        var chord = !(radius > 0.002) ? 24 : Math.Max(24, (int)Math.Ceiling(Math.PI / Math.Acos(1 - (0.002 / radius)) - 1e-9));
        return ((chord + 3) / 4) * 4;
    }

    /// <summary>
    /// Each cutter is the region between one corner of the W × Dp outline and its radius-rb arc. It
    /// is pushed 1 unit past both outer edges and reaches from 1 below zero to 1 above zTop. When
    /// rb is about zero, no cutters are returned.
    /// </summary>
    public static IReadOnlyList<CadMeshData> CornerCutters(CableOrganizerModel model, double zTop)
    {
        ArgumentNullException.ThrowIfNull(model);
        var rb = model.Rb;
        if (rb <= 1e-9) return Array.Empty<CadMeshData>();
        var halfWidth = model.W / 2;
        var halfDepth = model.Dp / 2;
        const double relief = 1.0;
        var quarter = Math.Max(4, (int)Math.Ceiling(CircleSegments(rb) / 4.0));
        var cutters = new List<CadMeshData>(4);
        foreach (var (sx, sy) in new[] { (1, 1), (-1, 1), (-1, -1), (1, -1) })
        {
            var cx = sx * (halfWidth - rb);
            var cy = sy * (halfDepth - rb);
            // The arc runs from the side face (angle 0 or π) to the front or back face (±π/2). For
            // the (-1, -1) corner the end is 3π/2, so the sweep goes π → 3π/2 rather than the long
            // way through π/2 and 0.
            var start = sx > 0 ? 0 : Math.PI;
            var end = sy > 0 ? Math.PI / 2 : -Math.PI / 2;
            if (sx < 0 && sy < 0) end = 3 * Math.PI / 2;
            // Order is outer corner, down the side to the arc start, along the arc, then out to
            // the far edge. For (1, 1) this is clockwise, and FanPrismZ reorders it.
            var polygon = new List<CadVector2>(quarter + 3)
            {
                new(sx * (halfWidth + relief), sy * (halfDepth + relief)),
                new(sx * (halfWidth + relief), cy)
            };
            for (var i = 0; i <= quarter; i++)
            {
                var angle = i == quarter ? end : start + (end - start) * i / quarter;
                // Arc endpoints are set from the edge coordinates rather than through Cos and Sin,
                // so they land exactly on the outline faces.
                if (i == 0) polygon.Add(new CadVector2(sx * halfWidth, cy));
                else if (i == quarter) polygon.Add(new CadVector2(cx, sy * halfDepth));
                else polygon.Add(new CadVector2(cx + rb * Math.Cos(angle), cy + rb * Math.Sin(angle)));
            }
            polygon.Add(new CadVector2(cx, sy * (halfDepth + relief)));
            cutters.Add(FanPrismZ(polygon, -relief, zTop + relief));
        }
        return cutters;
    }

    /// <summary>
    /// With section set, each Y-spanning piece starts at y = 0 instead of -Dp/2, leaving the half
    /// with y ≥ 0. The mount-hole cylinders stay centred on y = 0.
    /// </summary>
    public static (IReadOnlyList<CadMeshData> Adds, IReadOnlyList<CadMeshData> Subs) BodySolids(CableOrganizerModel model, bool section = false)
    {
        ArgumentNullException.ThrowIfNull(model);
        var halfDepth = model.Dp / 2;
        var halfWidth = model.W / 2;
        var b = model.BlockHalf;
        var adds = new List<CadMeshData> { ProfilePrismY(BlockProfile(model), section ? 0 : -halfDepth, halfDepth) };
        var subs = new List<CadMeshData>();
        var zCutters = model.H;
        // Ears are added only when the outline is wider than the block by more than 1e-6. MountX
        // must then have a value, since .Value throws otherwise.
        if (model.IsScrew && halfWidth - b > 1e-6)
        {
            var thickness = model.EarThickness;
            adds.Add(FanPrismZ([new(b - Overlap, section ? 0 : -halfDepth), new(halfWidth, section ? 0 : -halfDepth), new(halfWidth, halfDepth), new(b - Overlap, halfDepth)], 0, thickness));
            adds.Add(FanPrismZ([new(-halfWidth, section ? 0 : -halfDepth), new(-b + Overlap, section ? 0 : -halfDepth), new(-b + Overlap, halfDepth), new(-halfWidth, halfDepth)], 0, thickness));
            var segments = CircleSegments(model.MountHole / 2);
            foreach (var side in new[] { 1.0, -1.0 })
            {
                var cx = side * model.MountX!.Value;
                var radius = model.MountHole / 2;
                var polygon = Enumerable.Range(0, segments).Select(i => new CadVector2(cx + (radius * Math.Cos((Math.PI * 2 * i) / segments)), radius * Math.Sin((Math.PI * 2 * i) / segments))).ToList();
                subs.Add(FanPrismZ(polygon, -1, thickness + 1));
            }
            // Corner cutters must clear the taller of block and ear.
            zCutters = Math.Max(zCutters, thickness);
        }
        subs.AddRange(CornerCutters(model, zCutters));
        return (adds, subs);
    }

    /// <summary>
    /// The kernel is skipped when there is a single add or nothing to subtract. Only
    /// InvalidDataException and InvalidOperationException from the kernel calls become
    /// CableOrganizerGenerationException. Errors from BodySolids lie outside the try, and
    /// OperationCanceledException is neither type, so both propagate unchanged.
    /// </summary>
    public static CadMeshData Body(CableOrganizerModel model, TorviNia.Geometry.Templates.DeskPlate.DeskPlateBooleanKernel kernel, bool section, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(kernel);
        var (adds, subs) = BodySolids(model, section);
        try
        {
            var body = adds.Count == 1 ? adds[0] : kernel.Union(adds, token);
            return subs.Count == 0 ? body : kernel.Subtract(body, subs, token);
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
        {
            throw new CableOrganizerGenerationException("W", "B-CLIP-BOOLEAN", "理线夹主体布尔运算未完成，本次未更新，保持上次有效结果；可调整尺寸、圆角或安装孔后重试。");
        }
    }

    /// <summary>
    /// Same grid as the cap snap in ProfilePrismY. Points equal here would be rejected there as too
    /// close.
    /// </summary>
    internal static float SnapToGrid(double value) => (float)(Math.Round(value * 1_048_576.0) / 1_048_576.0);
}
