using Clipper2Lib;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
///     Builds one plate as a solid. The outline is mirrored for production and the
///     texture is clipped to it. Each outline edge is split at the texture vertices
///     that lie on it. The layers are stacked into a <see cref="PlanterSolid" />, sliver
///     triangles are flipped away, and the result is checked.
/// </summary>
public static class EmbossToolPlateSolid
{
    // Grid units a layer vertex may lie off an outline edge and still be inserted into it.
    private const long ConformUnits = 16;

    private const double MinTriangleHeight = 1e-05;

    private const double MinMeshEdge = 1e-05;

    /// <summary>
    ///     The mirror about the template y-axis, with the ring order reversed so that
    ///     the winding is preserved.
    /// </summary>
    public static Paths64 Mirror(Paths64 region)
    {
        ArgumentNullException.ThrowIfNull(region);
        var mirrored = new Paths64(region.Count);
        foreach (var ring in region)
        {
            var flipped = new Path64(ring.Count);
            // Reversing the point order undoes the orientation flip that negating X causes, so
            // outer rings and holes keep their winding.
            for (var i = ring.Count - 1; i >= 0; i--)
                flipped.Add(new Point64(-ring[i].X, ring[i].Y));
            mirrored.Add(flipped);
        }

        return mirrored;
    }

    /// <summary>
    ///     The plate's layers: a base prism, plus a relief prism on top of it for an
    ///     emboss or, for an engraving, a top prism of the plate with the texture cut out.
    /// </summary>
    /// <remarks>
    ///     Both the outline and the texture are mirrored. The texture is intersected
    ///     with the outline, so nothing is built outside the plate.
    /// </remarks>
    public static IReadOnlyList<PlanterLayer> Layers(EmbossToolPlateInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(input.Outer);
        ArgumentNullException.ThrowIfNull(input.Texture);
        // An engraving needs Thickness greater than Depth, or the floor under the recess would
        // have zero or negative height. The negated comparisons also reject NaN.
        if (!(input.Thickness > 0) || !(input.Depth > 0) || input.Engraved && !(input.Thickness - input.Depth > 0))
            throw new ArgumentOutOfRangeException(nameof(input));

        var outer = Mirror(input.Outer);
        var work = input.Texture.Count == 0
            ? new Paths64()
            : Compact(Clipper.Intersect(Mirror(input.Texture), outer, FillRule.NonZero));
        // The base outline takes on the texture vertices that lie along its edges, so the base and
        // upper prisms meet vertex to vertex.
        var plate = Conform(outer, work);
        if (input.Engraved)
        {
            // If the texture covers the whole plate, the floor is empty and only the base prism is
            // built, up to Thickness − Depth.
            var floor = work.Count == 0 ? plate : Clipper.Difference(plate, work, FillRule.NonZero);

            return floor.Count == 0
                ? [PlanterLayer.Prism(EmbossToolParameterResolver.Phrase("layer.base"), "base", 0.0, input.Thickness - input.Depth, plate)]
                :
                [
                    PlanterLayer.Prism(EmbossToolParameterResolver.Phrase("layer.base"), "base", 0.0, input.Thickness - input.Depth, plate),
                    PlanterLayer.Prism(EmbossToolParameterResolver.Phrase("layer.face"), "work", input.Thickness - input.Depth, input.Thickness, floor)
                ];
        }

        return work.Count == 0
            ? [PlanterLayer.Prism(EmbossToolParameterResolver.Phrase("layer.base"), "base", 0.0, input.Thickness, plate)]
            :
            [
                PlanterLayer.Prism(EmbossToolParameterResolver.Phrase("layer.base"), "base", 0.0, input.Thickness, plate),
                PlanterLayer.Prism(EmbossToolParameterResolver.Phrase("layer.relief"), "relief", input.Thickness, input.Thickness + input.Depth, work)
            ];
    }

    /// <summary>
    ///     Drops every ring vertex that lies close to the vertex kept before it, and
    ///     drops rings that are left with fewer than three vertices. The input itself is
    ///     returned when no ring has close neighbours.
    /// </summary>
    private static Paths64 Compact(Paths64 region)
    {
        // Neighbours within this many grid units on both axes, and within this Euclidean distance,
        // count as the same point.
        long limit = 10737;
        bool Near(Point64 p, Point64 q)
        {
            var dx = p.X - q.X;
            var dy = p.Y - q.Y;
            // The per-axis checks come first, so the squared sum is only formed for small
            // differences and cannot overflow a long.
            return Math.Abs(dx) <= limit && Math.Abs(dy) <= limit && dx * dx + dy * dy <= limit * limit;
        }

        Paths64? result = null;
        for (var index = 0; index < region.Count; index++)
        {
            var ring = region[index];
            var near = false;
            for (var i = 0; i < ring.Count && !near; i++)
                near = Near(ring[i], ring[(i + 1) % ring.Count]);

            if (!near)
            {
                result?.Add(ring);
                continue;
            }

            // The copy is started at the first ring that needs compaction, and the earlier,
            // untouched rings are carried over unchanged.
            result ??= new Paths64(region.Take(index));
            var kept = new Path64(ring.Count);
            foreach (var point in ring)
            {
                if (kept.Count == 0 || !Near(kept[^1], point))
                    kept.Add(point);
            }

            // Rings are closed, so trailing vertices that sit close to the first one are dropped
            // as well.
            while (kept.Count > 1 && Near(kept[^1], kept[0]))
                kept.RemoveAt(kept.Count - 1);
            if (kept.Count >= 3)
                result.Add(kept);
        }

        return result ?? region;
    }

    /// <summary>
    ///     Builds the layers into a solid, flips sliver triangles away and returns the
    ///     checked result.
    /// </summary>
    public static PlanterSolid Build(EmbossToolPlateInput input, CancellationToken token = default) =>
        EmbossToolYokeSolid.Checked(WithoutSlivers(PlanterSolid.Build(Layers(input), true, token)));

    /// <summary>
    ///     Flips each sliver triangle with its neighbour across its longest edge. The
    ///     input solid is returned unchanged if it has no slivers, is not closed, or a
    ///     flip is impossible or the flip budget runs out. Otherwise the mesh is rebuilt
    ///     with unshared vertices and its volume is recomputed.
    /// </summary>
    private static PlanterSolid WithoutSlivers(PlanterSolid solid)
    {
        var source = solid.Mesh;
        var triangles = source.TriangleIndices.Length / 3;
        var tri = new (CadVector3 A, CadVector3 B, CadVector3 C, CadVector3 Normal)[triangles];
        var work = new Stack<int>();
        for (var index = 0; index < triangles; index++)
        {
            var first = source.Vertices[source.TriangleIndices[index * 3]];
            tri[index] = (first.Position, source.Vertices[source.TriangleIndices[index * 3 + 1]].Position,
                source.Vertices[source.TriangleIndices[index * 3 + 2]].Position, first.Normal);
            if (Sliver(tri[index].A, tri[index].B, tri[index].C))
                work.Push(index);
        }

        // Flipping needs every edge to have exactly one partner, so open or duplicated edges leave
        // the solid untouched.
        if (work.Count == 0 || solid.OpenEdges != 0 || solid.DuplicateEdges != 0)
            return solid;

        // Edges are keyed by directed position pairs, so on a closed mesh each directed edge has
        // exactly one owner.
        var owner = new Dictionary<(CadVector3, CadVector3), int>(triangles * 3);
        void Link(int index, bool add)
        {
            var (a, b, c, _) = tri[index];
            foreach (var edge in (ReadOnlySpan<(CadVector3, CadVector3)>)[(a, b), (b, c), (c, a)])
            {
                if (add) owner[edge] = index;
                else owner.Remove(edge);
            }
        }

        for (var index = 0; index < triangles; index++) Link(index, true);

        // Every pop spends one unit of the budget, so flips cannot cycle forever.
        var reprieve = 2 * triangles + 8;
        // Each pop re-tests the triangle, because an earlier flip may already have replaced it
        // with one that is no longer a sliver.
        while (work.TryPop(out var index))
        {
            if (reprieve == 0) return solid;
            reprieve--;
            var (a, b, c, _) = tri[index];
            if (!Sliver(a, b, c)) continue;
            var (long0, long1, apex) = LongestFirst(a, b, c);
            // The neighbour across an edge owns the same two positions in reverse order. With no
            // such neighbour, or only the triangle itself, the surface cannot be flipped here and
            // the solid is returned as it was.
            if (!owner.TryGetValue((long1, long0), out var opposite) || opposite == index) return solid;
            var other = tri[opposite];
            var off = other.A != long1 && other.A != long0 ? other.A :
                other.B != long1 && other.B != long0 ? other.B : other.C;
            // If the two apexes coincide, or an edge between them already exists, the flip would
            // create a duplicate edge, so the whole pass is abandoned.
            if (off == apex || owner.ContainsKey((apex, off)) || owner.ContainsKey((off, apex))) return solid;

            Link(index, false);
            Link(opposite, false);
            // The two new triangles split the quad along apex–off in place of the longest edge and
            // keep the winding of the original pair. Both take the neighbour's normal.
            tri[index] = (long1, apex, off, other.Normal);
            tri[opposite] = (apex, long0, off, other.Normal);
            Link(index, true);
            Link(opposite, true);

            // Both rebuilt triangles go back on the stack, because a flip can itself produce a new
            // sliver.
            work.Push(index);
            work.Push(opposite);
        }

        // Each triangle gets three vertices of its own, so flipped faces never share a normal with
        // a face they no longer match.
        var vertices = new CadMeshVertex[triangles * 3];
        var indices = new int[triangles * 3];
        var signedAreaSix = 0.0;
        for (var index = 0; index < triangles; index++)
        {
            var (a, b, c, normal) = tri[index];
            vertices[index * 3] = new CadMeshVertex(a, normal);
            vertices[index * 3 + 1] = new CadMeshVertex(b, normal);
            vertices[index * 3 + 2] = new CadMeshVertex(c, normal);
            indices[index * 3] = index * 3;
            indices[index * 3 + 1] = index * 3 + 1;
            indices[index * 3 + 2] = index * 3 + 2;
            // This is the scalar triple product a·(b×c), six times the signed volume of the
            // tetrahedron from the origin. Summed over a closed mesh it gives six times the
            // enclosed volume.
            signedAreaSix += a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X);
        }

        return new PlanterSolid
        {
            Layers = solid.Layers,
            Walls = solid.Walls,
            Caps = solid.Caps,
            Mesh = new CadMeshData(vertices, indices),
            OpenEdges = 0,
            DuplicateEdges = 0,
            Components = solid.Components,
            Volume = signedAreaSix / 6.0,
            Problems = solid.Problems
        };
    }

    /// <summary>
    ///     A triangle that is degenerate, or whose height over its longest edge is
    ///     below <see cref="MinTriangleHeight" />.
    /// </summary>
    private static bool Sliver(CadVector3 a, CadVector3 b, CadVector3 c)
    {
        if (CadTriangleGeometry.IsDegenerate(a, b, c)) return true;
        var (long0, long1, apex) = LongestFirst(a, b, c);
        var u = long1 - long0;
        var v = apex - long0;
        var crossX = u.Y * v.Z - u.Z * v.Y;
        var crossY = u.Z * v.X - u.X * v.Z;
        var crossZ = u.X * v.Y - u.Y * v.X;
        var area2 = Math.Sqrt(crossX * crossX + crossY * crossY + crossZ * crossZ);
        // The cross-product length is twice the area, which equals the longest edge times the
        // height over it. The test is therefore height < MinTriangleHeight, written without a
        // division.
        if (area2 < MinTriangleHeight * Math.Sqrt(u.X * u.X + u.Y * u.Y + u.Z * u.Z)) return true;

        return false;
    }

    /// <summary>The triangle's vertices rotated so that the first two span its longest edge.</summary>
    private static (CadVector3 A, CadVector3 B, CadVector3 C) LongestFirst(CadVector3 a, CadVector3 b, CadVector3 c)
    {
        double Length2(CadVector3 u, CadVector3 v)
        {
            var dx = u.X - v.X;
            var dy = u.Y - v.Y;
            var dz = u.Z - v.Z;
            return dx * dx + dy * dy + dz * dz;
        }

        var ab = Length2(a, b);
        var bc = Length2(b, c);
        var ca = Length2(c, a);
        return ab >= bc && ab >= ca ? (a, b, c) : bc >= ca ? (b, c, a) : (c, a, b);
    }

    /// <summary>
    ///     Inserts into each outline edge the layer vertices that lie along it, so that
    ///     the outline and the layer share their boundary vertices.
    /// </summary>
    private static Paths64 Conform(Paths64 outer, Paths64 layer)
    {
        if (layer.Count == 0) return outer;

        // Sorting by X lets Along binary-search straight to the first candidate inside an edge's
        // bounding box.
        var sorted = layer.SelectMany(r => r).Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToArray();
        var conformed = new Paths64(outer.Count);
        foreach (var ring in outer)
        {
            var split = new Path64(ring.Count);
            for (var i = 0; i < ring.Count; i++)
            {
                split.Add(ring[i]);
                split.AddRange(Along(sorted, ring[i], ring[(i + 1) % ring.Count]));
            }

            conformed.Add(split);
        }

        return conformed;
    }

    /// <summary>
    ///     The layer vertices strictly between two outline vertices and within
    ///     <see cref="ConformUnits" /> of the segment, in order along it.
    /// </summary>
    private static IEnumerable<Point64> Along(Point64[] sorted, Point64 a, Point64 b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);

        var lower = Math.Min(a.X, b.X) - ConformUnits;
        var upper = Math.Max(a.X, b.X) + ConformUnits;
        var low = Math.Min(a.Y, b.Y) - ConformUnits;
        var high = Math.Max(a.Y, b.Y) + ConformUnits;
        var first = 0;
        var count = sorted.Length;
        while (first < count)
        {
            var middle = (first + count) / 2;
            // This is a lower bound: first ends at the first point whose X is at least lower.
            if (sorted[middle].X < lower) first = middle + 1; else count = middle;
        }

        var hits = new List<(double T, Point64 P)>();
        for (var at = first; at < sorted.Length && sorted[at].X <= upper; at++)
        {
            var point = sorted[at];
            // The endpoints themselves are never inserted again, so the split ring gets no
            // duplicate vertices.
            if (point.Y < low || point.Y > high || point == a || point == b) continue;
            double px = point.X - a.X;
            double py = point.Y - a.Y;
            var t = (px * dx + py * dy) / (length * length);
            // A point is kept only if it projects strictly inside the segment and lies within
            // ConformUnits of it. The cross product divided by the length is its perpendicular
            // distance.
            if (t > 0 && t < 1 && Math.Abs(px * dy - py * dx) <= ConformUnits * length) hits.Add((t, point));
        }

        // Ordering by the projection parameter t inserts the points in walking order from a to b.
        return hits.OrderBy(h => h.T).Select(h => h.P);
    }
}
