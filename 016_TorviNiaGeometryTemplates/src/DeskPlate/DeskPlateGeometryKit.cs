/*
 * Builds and checks the solid geometry of desk plates. Planar rings are merged and inset with
 * Clipper2 at a fixed scale of 100000 per unit, split into sections of one outer ring plus its
 * holes, extruded into prisms and validated as closed meshes. Raised and Engraved differ only in
 * their first inset. Both fall back through ClosedPrisms to 2 µm and 5 µm insets and throw
 * InvalidDataException when no inset gives a closed result. Other helpers build face outlines,
 * stepped beads, boxes and reoriented profiles, and read meshes back for QR module sampling,
 * bounds and overhang checks.
 */
using System.IO;
using System.Numerics;
using Clipper2Lib;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace TorviNia.Geometry.Templates.DeskPlate;

/// <summary>座牌模板共用的几何构造、采样与检查工具。</summary>
public static class DeskPlateGeometryKit
{
    /// <summary>文字或图案截面挤出后不闭合时的固定诊断码。</summary>
    public const string SectionOpenCode = "B-SECTION-OPEN";

    /// <summary>截面不闭合时向用户显示的消息。</summary>
    public const string SectionOpenMessage = "文字或图案截面挤出后不闭合，本次未更新，保持上次有效结果；可更换字体、调整字高或图案后重试。";

    /// <summary>对网格顶点位置和法向执行刚体变换，三角形索引复制保留。</summary>
    public static CadMeshData Transform(CadMeshData mesh, CadRigidPose pose) =>
        new(mesh.Vertices.Select(v =>
        {
            // The with expression rewrites only the position and the normal. The index array is
            // cloned, so the returned mesh never shares it with the input.
            return v with { Position = pose.Point(v.Position), Normal = pose.Direction(v.Normal) };
        }).ToArray(), (int[])mesh.TriangleIndices.Clone());

    /// <summary>按非零规则把轮廓从 z0 挤出到 z1。</summary>
    public static CadMeshData Prism(IReadOnlyList<Vector2[]> rings, double z0, double z1, CancellationToken token) =>
        TemplateMeshOperations.Translate(CadContourExtruder.Extrude(rings, z1 - z0, SvgFillRule.NonZero, token), 0, 0, z0);

    /// <summary>
    /// 凸起内容：先以 2 µm 内收构造截面并挤出；不闭合时再分别尝试 2 µm 和 5 µm 内收。
    /// 两级都失败时拒绝成功导出，防止非流形几何进入后续 STL 流程。
    /// </summary>
    /// <param name="rings">待内收并挤出的平面轮廓环集合。</param>
    /// <param name="z0">挤出体下表面竖直坐标。</param>
    /// <param name="z1">挤出体上表面竖直坐标。</param>
    /// <param name="token">轮廓解析和布尔运算可中止取消令牌。</param>
    /// <returns>每个可打印截面对应一个闭合挤出体零件。</returns>
    /// <exception cref="InvalidDataException">2 µm 和 5 µm 两级内收后仍不能得到闭合流形。</exception>
    public static IReadOnlyList<CadMeshData> Raised(IReadOnlyList<Vector2[]> rings, double z0, double z1, CancellationToken token)
    {
        // An empty ring list returns no parts without going through Clipper or the extruder.
        if (rings.Count == 0) return [];
        // Sections are already inset by 0.002 here. Each section becomes one or more parts, and
        // ClosedPrisms throws for the whole call if any section stays open.
        return Sections(rings, token, 0.002)
            .SelectMany(section => ClosedPrisms(section, z0, z1, token))
            .ToArray();
    }

    /// <summary>
    /// 凹陷内容：截面不预先内收，直接挤出文字腔；不添加底部裕量。
    /// 不闭合时再尝试 2 µm 和 5 µm 内收，仍失败则明确报错。
    /// </summary>
    /// <param name="rings">文字、图案或二维码模块生成的平面轮廓环。</param>
    /// <param name="z0">每个腔体零件下表面的竖直坐标。</param>
    /// <param name="z1">每个腔体零件上表面的竖直坐标。</param>
    /// <param name="token">几何处理可中止取消令牌。</param>
    /// <returns>位于 z0 到 z1 之间的闭合文字腔零件。</returns>
    /// <exception cref="InvalidDataException">2 µm 和 5 µm 内收后挤出体仍不闭合。</exception>
    public static IReadOnlyList<CadMeshData> Engraved(IReadOnlyList<Vector2[]> rings, double z0, double z1, CancellationToken token)
    {
        if (rings.Count == 0) return [];
        // An inset of 0 still runs the union and simplify steps, so overlapping glyph rings are
        // merged before the cavity is extruded.
        return Sections(rings, token, 0)
            .SelectMany(section => ClosedPrisms(section, z0, z1, token))
            .ToArray();
    }

    /// <summary>先直接挤出截面；不闭合时依次以 2 µm、5 µm 内收重建截面并挤出，全部失败时抛出异常。</summary>
    private static CadMeshData[] ClosedPrisms(Vector2[][] section, double z0, double z1, CancellationToken token)
    {
        InvalidDataException? first;
        // The first failure is kept only to be chained into the final exception. Later attempts
        // discard their errors.
        if (TryClosedPrism(section, z0, z1, token, out first) is { } solid) return [solid];
        // Each inset rebuilds the section from its rings, and this can split a thin section into
        // several pieces. Every piece must close for that inset to be accepted.
        foreach (var inset in new[] { 0.002, 0.005 })
        {
            var closed = new List<CadMeshData>();
            foreach (var internalSection in Sections(section, token, inset))
            {
                if (TryClosedPrism(internalSection, z0, z1, token, out _) is not { } part)
                {
                    // Null marks this inset as failed, so the check below falls through to the
                    // next, larger inset.
                    closed = null!;
                    break;
                }
                closed.Add(part);
            }
            if (closed is not null) return closed.ToArray();
        }
        // 严禁把布尔或挤出产生的开放/非流形遮罩当作成功导出的凹陷腔。
        throw new InvalidDataException("文字或图案截面挤出后不闭合（已尝试 2 µm、5 µm 内收）：" + first?.Message, first);
    }

    /// <summary>
    /// Returns the validated prism, or null when anything inside throws InvalidDataException. Other
    /// exceptions, such as cancellation, propagate.
    /// </summary>
    private static CadMeshData? TryClosedPrism(Vector2[][] section, double z0, double z1, CancellationToken token, out InvalidDataException? failure)
    {
        failure = null;
        try
        {
            var solid = Prism(section, z0, z1, token);
            StlMeshValidator.Validate(solid);
            return solid;
        }
        catch (InvalidDataException error)
        {
            failure = error;
            return null;
        }
    }

    /// <summary>先按非零规则合并相交/重叠环，再整体内收、简化并重建环树。</summary>
    /// <param name="rings">原始文字、图案或二维码模块平面环集合。</param>
    /// <param name="token">遍历环树时检查的取消令牌。</param>
    /// <param name="inset">内收距离（毫米）。</param>
    /// <returns>每个外环及其孔洞组成的截面；面积过小的环被舍弃，孔洞内的岛屿作为独立截面。</returns>
    public static IReadOnlyList<Vector2[][]> Sections(IReadOnlyList<Vector2[]> rings, CancellationToken token, double inset = 0.002)
    {
        // Coordinates are scaled by 100000 into Clipper's integer space, so an inset of 0.002
        // becomes 200 units. Ring divides by the same factor, so the two must change together.
        var source = new Paths64(rings.Select(r => new Path64(r.Select(p => new Point64(p.X * 100000d, p.Y * 100000d)))));
        static Vector2[] Ring(Path64 path) => path.Select(v => new Vector2((float)(v.X / 100000d), (float)(v.Y / 100000d))).ToArray();

        // The nonzero union merges overlapping rings before the negative offset shrinks them by
        // inset. Miter joins with a limit of 2 keep corners pointed.
        var joined = Clipper.InflatePaths(Clipper.Union(source, FillRule.NonZero), -inset * 100000d, JoinType.Miter, EndType.Polygon, 2, 0);
        // Simplifying with an epsilon of 100 units (0.001 after scaling back) treats every path as
        // closed.
        joined = Clipper.SimplifyPaths(joined, 100, true);
        // A second union into a PolyTree64 recovers the outer/hole nesting that the flat path list
        // from the offset does not carry.
        var tree = new PolyTree64();
        var clipper = new Clipper64();
        clipper.AddSubject(joined);
        clipper.Execute(ClipType.Union, FillRule.NonZero, tree);

        var sections = new List<Vector2[][]>();
        void Walk(PolyPath64 node)
        {
            for (var i = 0; i < node.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                var child = node[i];
                // Rings of 1e6 square units or less (0.0001 after scaling back) are dropped. A
                // dropped outer ring also drops everything nested inside it.
                if (child.Polygon is null || Math.Abs(Clipper.Area(child.Polygon)) <= 1e6) continue;
                var section = new List<Vector2[]> { Ring(child.Polygon) };
                for (var k = 0; k < child.Count; k++)
                {
                    // Holes pass the same area cut, but recursion runs for every hole. Islands
                    // inside a tiny, dropped hole therefore still become their own sections.
                    if (child[k].Polygon is { } hole && Math.Abs(Clipper.Area(hole)) > 1e6) section.Add(Ring(hole));
                    Walk(child[k]);
                }
                sections.Add(section.ToArray());
            }
        }
        Walk(tree);
        return sections;
    }

    /// <summary>
    /// Approximates a rounded bead along outline with stacked flat layers. The layer count is
    /// height / 0.1 rounded up, with a minimum of 4, so a height of 0.25 gives 4 layers of 0.0625
    /// each.
    /// </summary>
    public static IReadOnlyList<CadMeshData> SteppedBead(Vector2[][] outline, double width, double height, double z, CancellationToken token)
    {
        var sections = Math.Max(4, (int)Math.Ceiling(height / 0.1));
        var parts = new List<CadMeshData>(sections);
        for (var index = 0; index < sections; index++)
        {
            token.ThrowIfCancellationRequested();
            var y0 = index * height / sections;
            var y1 = (index + 1) * height / sections;
            var ny = (y0 + y1) / 2 / height;
            // r follows a quarter circle from near 0 at the bottom toward width / 2 at the top.
            // With width 2 and ny 0.5, r is 1 * (1 - 0.866) ≈ 0.134, so the layer is the band
            // between offsets -0.134 and -1.866.
            var r = width / 2 * (1 - Math.Sqrt(Math.Max(0, 1 - ny * ny)));
            var level = NameplatePlanarGeometry.Difference(NameplatePlanarGeometry.Offset(outline, -r), NameplatePlanarGeometry.Offset(outline, -(width - r)));
            // An empty difference adds no layer, as can happen when r nears width / 2 near the
            // top.
            if (level.Length > 0)
            {
                // The first layer starts 0.02 below its slot and the others 0.01, so each one
                // overlaps the surface or layer below instead of only touching it.
                parts.AddRange(Raised(level, z + y0 - (index == 0 ? 0.02 : 0.01), z + y1, token));
            }
        }
        return parts;
    }

    /// <summary>
    /// Searches for the largest rectangle on a copy of safe whose bounding-box area is brought down
    /// to about 3200, then multiplies the result back up. For a 160 by 80 box, the scale is
    /// sqrt(12800 / 3200) = 2.
    /// </summary>
    public static NameplateRectangle MaximumRectangle(Vector2[][] safe, CancellationToken token)
    {
        var box = NameplatePlanarGeometry.Bounds(safe);
        var scale = Math.Max(1d, Math.Sqrt(box.Width * box.Height / 3200d));
        // Boxes with an area of 3200 or less are searched at full size.
        if (scale <= 1) return NameplatePlanarGeometry.MaximumRectangle(safe, token);
        var result = NameplatePlanarGeometry.MaximumRectangle(NameplatePlanarGeometry.Transform(safe, 1 / scale, 0, 0, 0), token);
        return new(result.Left * scale, result.Bottom * scale, result.Right * scale, result.Top * scale);
    }

    /// <summary>创建从 <paramref name="minZ"/> 挤出到 <paramref name="maxZ"/> 的轴向盒体。</summary>
    public static CadMeshData Box(double minX, double minY, double minZ, double maxX, double maxY, double maxZ, CancellationToken token) =>
        Prism([[new((float)minX, (float)minY), new((float)maxX, (float)minY), new((float)maxX, (float)maxY), new((float)minX, (float)maxY)]], minZ, maxZ, token);

    /// <summary>
    /// The prism is built along Z over x0 to x1. A fixed pose made of three unit axes then
    /// reorients it, and Transform applies that pose to positions and normals alike.
    /// </summary>
    public static CadMeshData ProfileAlongX(IReadOnlyList<Vector2[]> profile, double x0, double x1, CancellationToken token)
    {
        var extruded = Prism(profile, x0, x1, token);
        var pose = new CadRigidPose(CadVector3.Zero, new(0, 1, 0), new(0, 0, 1), new(1, 0, 0));
        return Transform(extruded, pose);
    }

    /// <summary>
    /// Unknown shape names and "rect-soft" fall back to the same rounded rectangle, with a fixed 3
    /// as its last argument.
    /// </summary>
    public static Vector2[][] FaceOutline(string shape, double width, double height, double corner, double chamfer)
    {
        // k is half the width, b is the vertical radius (no more than half the height or k), and s
        // is the height of the straight sides, so the peak sits at s + b = height. Example: width
        // 60 and height 40 give k 30, b 20, s 20, and a curve from (30,20) over (0,40) to
        // (-30,20). There are at least 96 segments, with more added so the chord sag stays near
        // 0.004 on the larger radius.
        static Vector2[][] Arch(double h, double r) { var k = h / 2; var b = Math.Min(r / 2, k); var s = r - b; var n = Math.Max(96, (int)Math.Ceiling(Math.PI / Math.Acos(1 - 0.004 / Math.Max(k, b)))); var p = new List<Vector2> { new((float)-k, 0f), new((float)k, 0f) }; for (var i = 0; i <= n; i++) { var a = Math.PI * i / n; p.Add(new((float)(k * Math.Cos(a)), (float)(s + b * Math.Sin(a)))); } return NameplatePlanarGeometry.Union([p.ToArray()]); }
        var outline = shape switch
        {
            "chamfer" => NameplatePlanarGeometry.Shape("chamfered", width, height, 0, chamfer),
            "arch" => Arch(width, height),
            "rect-soft" => NameplatePlanarGeometry.Shape("rounded-rectangle", width, height, corner, 3d),
            _ => NameplatePlanarGeometry.Shape("rounded-rectangle", width, height, corner, 3d),
        };
        // Only non-arch outlines go through Transform with height / 2. The arch is returned as
        // built, with its base on y = 0.
        return shape == "arch" ? outline : NameplatePlanarGeometry.Transform(outline, 1, 0, 0, height / 2);
    }

    /// <summary>水平线 y 与所有环求交，返回交点 X 的最小与最大值；交点不足两个时返回 (0, 0)。</summary>
    public static (double Low, double High) Span(Vector2[][] rings, double y)
    {
        var xs = new List<double>();
        foreach (var ring in rings)
        {
            for (var i = 0; i < ring.Length; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Length];
                // This half-open test counts a vertex lying exactly on y for only one of its two
                // edges. It also skips horizontal edges, which keeps the division below from
                // dividing by zero.
                if ((a.Y > y) == (b.Y > y)) continue;
                // Linear interpolation along the edge. For example, the edge (0,0)-(4,2) at y = 1
                // gives x = 0 + 1 * 4 / 2 = 2.
                xs.Add(a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y));
            }
        }
        return xs.Count >= 2 ? (xs.Min(), xs.Max()) : (0, 0);
    }

    /// <summary>无需渲染器，按各模块中心处的网格高度读取二维码模块的着色状态（三角形光栅化）。</summary>
    public static bool[][] SampleQrModules(CadMeshData mesh, CadRigidPose faceFrame, double blockX, double blockY, int size, int quiet, double module, bool engraved, double relief)
    {
        // 把网格顶点逆变换到面坐标系。
        var inverse = faceFrame.Inverse();
        var transformed = mesh.Vertices.Select(v => inverse.Point(v.Position)).ToArray();
        // The grid starts after quiet modules of margin on the left and bottom. extent is the side
        // length of the size by size data area.
        var origin = blockX + quiet * module;
        var bottom = blockY + quiet * module;
        var extent = size * module;

        // Pre-bin each triangle into the module cells its x/y bounds overlap, so sampling
        // only visits local triangles rather than every triangle.
        var buckets = new List<int>[size * size];
        var indices = mesh.TriangleIndices;
        for (var tri = 0; tri < indices.Length; tri += 3)
        {
            var a = transformed[indices[tri]];
            var b = transformed[indices[tri + 1]];
            var c = transformed[indices[tri + 2]];
            var left = Math.Min(a.X, Math.Min(b.X, c.X));
            var right = Math.Max(a.X, Math.Max(b.X, c.X));
            var lowY = Math.Min(a.Y, Math.Min(b.Y, c.Y));
            var highY = Math.Max(a.Y, Math.Max(b.Y, c.Y));
            // Triangles whose bounds miss the data area are ignored. The clamps below pull partly
            // outside triangles onto the edge cells.
            if (right < origin || left > origin + extent || highY < bottom || lowY > bottom + extent) continue;
            var column0 = Math.Clamp((int)Math.Floor((left - origin) / module), 0, size - 1);
            var column1 = Math.Clamp((int)Math.Floor((right - origin) / module), 0, size - 1);
            // Rows count downward from the top edge, bottom + extent, so a triangle's highest Y
            // gives row0 and its lowest Y gives row1. With module 1 and extent 21, Y from 18.2 to
            // 19.5 above bottom covers rows 1 to 2.
            var row1 = Math.Clamp((int)Math.Floor((bottom + extent - lowY) / module), 0, size - 1);
            var row0 = Math.Clamp((int)Math.Floor((bottom + extent - highY) / module), 0, size - 1);
            for (var row = row0; row <= row1; row++)
                for (var column = column0; column <= column1; column++)
                    (buckets[row * size + column] ??= []).Add(tri);
        }

        var samples = new bool[size][];
        for (var row = 0; row < size; row++)
        {
            samples[row] = new bool[size];
            for (var column = 0; column < size; column++)
            {
                var x = origin + (column + .5) * module;
                // Samples the cell centre. y is flipped so that row 0 is the top row.
                var y = bottom + extent - (row + .5) * module;
                // Keeps the highest Z among all triangles covering the point, which is the top
                // surface in face coordinates. A cell that no triangle covers stays at negative
                // infinity.
                var depth = double.NegativeInfinity;
                foreach (var tri in buckets[row * size + column] ?? [])
                {
                    var a = transformed[indices[tri]];
                    var b = transformed[indices[tri + 1]];
                    var c = transformed[indices[tri + 2]];
                    // Barycentric weights in the XY plane. Triangles with zero area in XY, such as
                    // vertical walls, are skipped.
                    var denominator = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
                    if (Math.Abs(denominator) < 1e-12) continue;
                    var w1 = ((b.Y - c.Y) * (x - c.X) + (c.X - b.X) * (y - c.Y)) / denominator;
                    var w2 = ((c.Y - a.Y) * (x - c.X) + (a.X - c.X) * (y - c.Y)) / denominator;
                    var w3 = 1 - w1 - w2;
                    // The small negative tolerance keeps points on shared edges inside at least
                    // one triangle.
                    if (w1 < -1e-9 || w2 < -1e-9 || w3 < -1e-9) continue;
                    depth = Math.Max(depth, w1 * a.Z + w2 * b.Z + w3 * c.Z);
                }
                // A module is dark when the surface lies more than half the relief below 0
                // (engraved) or above 0 (raised). With relief 0.6, the cut is at -0.3 or 0.3. An
                // uncovered cell reads dark when engraved and light when raised.
                samples[row][column] = engraved ? depth < -relief / 2 : depth > relief / 2;
            }
        }
        return samples;
    }

    /// <summary>
    /// Axis-aligned bounds over vertex positions. An empty vertex list makes Enumerable.Min throw.
    /// </summary>
    public static (CadVector3 Min, CadVector3 Max) Bounds(CadMeshData mesh) => (new(mesh.Vertices.Min(v => v.Position.X), mesh.Vertices.Min(v => v.Position.Y), mesh.Vertices.Min(v => v.Position.Z)), new(mesh.Vertices.Max(v => v.Position.X), mesh.Vertices.Max(v => v.Position.Y), mesh.Vertices.Max(v => v.Position.Z)));

    /// <summary>返回非底面三角形的最大下倾角，以及下倾角超过 45° 的三角形面积总和；完全落在内容区内的三角形不计。</summary>
    public static (double Angle, double Volume) Overhang(CadMeshData mesh, IReadOnlyList<(CadRigidPose Frame, double Width, double Height)>? contentZones = null)
    {
        // Triangles whose highest vertex is within 0.05 of this lowest Z count as resting on the
        // bed and are skipped below.
        var baseZ = mesh.Vertices.Min(v => v.Position.Z);
        var worst = 0d;
        var volume = 0d;
        var inverses = (contentZones ?? []).Select(z => (Frame: z.Frame.Inverse(), z.Width, z.Height)).ToArray();
        // In a zone's local frame, a point is inside when it lies within the zone width centred on
        // X and between 0 and the zone height on Y, with 0.05 of slack, and when Z is between
        // -0.03 and 2.2.
        bool InContent(CadVector3 point) => inverses.Any(z =>
        {
            var p = z.Frame.Point(point);
            return p.Z >= -0.03 && p.Z <= 2.2 && p.Y >= -0.05 && p.Y <= z.Height + 0.05 && Math.Abs(p.X) <= z.Width / 2 + 0.05;
        });
        var indices = mesh.TriangleIndices;
        for (var i = 0; i < indices.Length; i += 3)
        {
            var a = mesh.Vertices[indices[i]].Position;
            var b = mesh.Vertices[indices[i + 1]].Position;
            var c = mesh.Vertices[indices[i + 2]].Position;
            // Each vertex may fall in a different zone. The triangle is excused as long as all
            // three are in some zone.
            if (inverses.Length > 0 && InContent(a) && InContent(b) && InContent(c)) continue;
            var ab = b - a;
            var ac = c - a;
            // The cross product follows the vertex order, and its length is twice the triangle
            // area.
            var normal = new CadVector3(ab.Y * ac.Z - ab.Z * ac.Y, ab.Z * ac.X - ab.X * ac.Z, ab.X * ac.Y - ab.Y * ac.X);
            var length = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
            if (length < 1e-12) continue;
            // downward is the unit normal's component along -Z, and asin turns it into the tilt
            // below horizontal. A normal pointing straight down gives 90°, a vertical wall gives
            // 0°, and a downward component of 0.5 gives 30°.
            var downward = -normal.Z / length;
            if (downward <= 1e-6 || Math.Max(a.Z, Math.Max(b.Z, c.Z)) <= baseZ + 0.05) continue;
            var angle = Math.Asin(Math.Min(1, downward)) * 180 / Math.PI;
            var area = length / 2;
            // Triangles with an area under 0.05 affect neither result.
            if (area < 0.05) continue;
            worst = Math.Max(worst, angle);
            // The tiny margin above 45 keeps faces at exactly 45° out of the summed area.
            if (angle > 45.000001) volume += area;
        }
        return (worst, volume);
    }
}

/// <summary>二维码内容超出可用容量时抛出。</summary>
public sealed class DeskPlateQrCapacityException(string message, int bytes, int capacity) : InvalidOperationException(message)
{
    /// <summary>
    /// The byte count and capacity passed to the constructor are kept alongside the message.
    /// </summary>
    public int Bytes { get; } = bytes;
    public int Capacity { get; } = capacity;
}
