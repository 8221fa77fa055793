using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Geometry;

public static partial class CadAdvancedMeshModifier
{
    /// <summary>
    /// Shell of a closed convex body: every face plane moves Distance inward (or, with Outward, the
    /// outer planes move out and the body becomes the cavity). Opening planes — the top-most
    /// and/or bottom-most face per Opening, plus faces picked by SelectionBindings — stay in place
    /// on both skins; there both faces are left out and a rim joins the outer and inner outlines.
    /// </summary>
    private static CadMeshData Shell(CadMeshData mesh, CadAdvancedGeometryDefinition definition, CadTransform transform,
        Guid sourceId, CancellationToken token)
    {
        if (!double.IsFinite(definition.Distance) || definition.Distance <= 0 || !Enum.IsDefined(definition.Opening))
            throw new InvalidDataException("参数超出抽壳支持范围。");
        var body = ExtractConvex(mesh, token);
        var openings = new HashSet<int>();
        if (definition.Opening is CadShellOpening.Top or CadShellOpening.Both) openings.Add(Extreme(body, 1));
        if (definition.Opening is CadShellOpening.Bottom or CadShellOpening.Both) openings.Add(Extreme(body, -1));
        if (definition.SelectionBindings is { Count: > 0 } bindings)
            foreach (var id in PickedFaces(mesh, body, bindings, transform, sourceId, token)) openings.Add(id);
        var thickness = definition.Distance;
        Plane Offset(int id, double by) => openings.Contains(id) ? body.Planes[id] : body.Planes[id] with { D = body.Planes[id].D + by };
        var outerPlanes = Enumerable.Range(0, body.Planes.Length).Select(id => definition.Outward ? Offset(id, thickness) : body.Planes[id]).ToArray();
        var innerPlanes = Enumerable.Range(0, body.Planes.Length).Select(id => definition.Outward ? body.Planes[id] : Offset(id, -thickness)).ToArray();
        var (min, max) = (body.Min - new P3(thickness, thickness, thickness), body.Max + new P3(thickness, thickness, thickness));
        var outer = definition.Outward ? Intersect(outerPlanes, min, max, body.Tolerance, token) : body.Faces;
        List<Face> inner;
        try { inner = Intersect(innerPlanes, min, max, body.Tolerance, token); }
        catch (InvalidDataException error) when (error.Message.Contains("坍缩", StringComparison.Ordinal))
        { throw new InvalidDataException("当前壁厚会使模型坍缩。", error); }
        // Every face must survive on the inner skin; a lost one means the wall closed up there.
        for (var id = 0; id < body.Planes.Length; id++)
            if (inner.All(face => face.Id != id)) throw new InvalidDataException("当前壁厚会使模型坍缩。");
        var builder = new CadAdvancedSurfaceBuilder.SurfaceMesh(token);
        EmitFaces(builder, outer.Where(face => !openings.Contains(face.Id)), false);
        EmitFaces(builder, inner.Where(face => !openings.Contains(face.Id)), true);
        foreach (var id in openings)
        {
            var outline = outer.Single(face => face.Id == id).Points;
            var hole = inner.Single(face => face.Id == id).Points;
            Rim(builder, body.Planes[id].N, outline, hole);
        }
        return builder.Finish();
    }

    /// <summary>The face whose normal points most along +Z (sign 1) or −Z (sign −1).</summary>
    private static int Extreme(ConvexBody body, int sign)
    {
        var best = Enumerable.Range(0, body.Planes.Length).MaxBy(id => sign * body.Planes[id].N.Z);
        if (sign * body.Planes[best].N.Z <= 1e-6) throw new InvalidDataException("模型没有可用的抽壳开口面。");
        return best;
    }

    /// <summary>
    /// Maps face bindings (stored against the local mesh) to world face ids: the bound candidate's
    /// outline is carried to world space and matched to the plane that holds it.
    /// </summary>
    private static IEnumerable<int> PickedFaces(CadMeshData worldMesh, ConvexBody body,
        IReadOnlyList<CadTopologySelectionBinding> bindings, CadTransform transform, Guid sourceId, CancellationToken token)
    {
        transform.Validate();
        var world = transform.CreateMatrix();
        if (!Matrix4x4.Invert(world, out var local)) throw new InvalidDataException("对象变换不可逆。");
        var localMesh = worldMesh with
        {
            Vertices = worldMesh.Vertices.Select(vertex => vertex with
            {
                Position = CadAdvancedSurfaceBuilder.Cad(Vector3.Transform(CadAdvancedSurfaceBuilder.Vector(vertex.Position), local))
            }).ToArray()
        };
        var candidates = InspectConvexSelections(localMesh, sourceId, token);
        foreach (var binding in bindings)
        {
            var candidate = RebindSelection(binding, candidates, token);
            var outline = candidate.Boundary.Select(point =>
                P3.From(CadAdvancedSurfaceBuilder.Cad(Vector3.Transform(CadAdvancedSurfaceBuilder.Vector(point), world)))).ToArray();
            yield return Enumerable.Range(0, body.Planes.Length).MinBy(id =>
                outline.Max(point => Math.Abs(P3.Dot(body.Planes[id].N, point) - body.Planes[id].D)));
        }
    }

    /// <summary>
    /// Joins an outer and an inner convex outline lying on one plane with a strip of triangles,
    /// both walked counter-clockwise by angle about the inner outline's centre; faces point along n.
    /// </summary>
    private static void Rim(CadAdvancedSurfaceBuilder.SurfaceMesh builder, P3 n, List<P3> outline, List<P3> hole)
    {
        var centre = hole.Aggregate(new P3(0, 0, 0), (sum, p) => sum + p) / hole.Count;
        var u = Math.Abs(n.X) < .9 ? new P3(1, 0, 0) : new P3(0, 1, 0);
        u = (u - n * P3.Dot(u, n)).Unit; var v = P3.Cross(n, u);
        double Angle(P3 p) => Math.Atan2(P3.Dot(p - centre, v), P3.Dot(p - centre, u));
        var start = Angle(outline[0]);
        double From(P3 p) { var a = Angle(p) - start; while (a < 0) a += 2 * Math.PI; while (a >= 2 * Math.PI) a -= 2 * Math.PI; return a; }
        var o = outline.Select(p => (Point: p, At: From(p))).ToList();
        for (var index = 1; index < o.Count; index++) if (o[index].At <= o[index - 1].At) o[index] = o[index] with { At = o[index].At + 2 * Math.PI };
        o.Add((outline[0], 2 * Math.PI));
        var first = Enumerable.Range(0, hole.Count).MinBy(index => From(hole[index]));
        var h = Enumerable.Range(0, hole.Count).Select(index => hole[(first + index) % hole.Count]).Select(p => (Point: p, At: From(p))).ToList();
        for (var index = 1; index < h.Count; index++) if (h[index].At <= h[index - 1].At) h[index] = h[index] with { At = h[index].At + 2 * Math.PI };
        h.Add((h[0].Point, h[0].At + 2 * Math.PI));
        void Triangle(P3 a, P3 b, P3 c)
        {
            if (P3.Dot(P3.Cross(b - a, c - a), n) < 0) (b, c) = (c, b);
            builder.Triangle(a.Vector, b.Vector, c.Vector);
        }
        int i = 0, j = 0;
        while (i < o.Count - 1 || j < h.Count - 1)
        {
            if (j == h.Count - 1 || i < o.Count - 1 && o[i + 1].At <= h[j + 1].At) { Triangle(o[i].Point, o[i + 1].Point, h[j].Point); i++; }
            else { Triangle(o[i].Point, h[j + 1].Point, h[j].Point); j++; }
        }
    }
}
