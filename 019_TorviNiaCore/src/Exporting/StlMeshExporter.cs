/*
 * Turns one or more CAD meshes into a binary STL byte array and holds the closed-solid checks
 * behind it. The public entry points validate each mesh through StlMeshValidator, then hand the
 * whole list to WriteCheckedMeshes, which builds the 80-byte header, the triangle count and one
 * 50-byte record per triangle in memory. ValidateGeometry matches edges by quantized vertex
 * positions to reject open, over-shared or inconsistently wound edges. It then calls
 * ValidateOutwardWinding, which groups triangles into connected shells and checks each shell's
 * signed volume against how many other shells enclose it. The ray, bounds and vector helpers at
 * the end serve that nesting test.
 */
using System.Text;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;

namespace TorviNia.Core.Exporting;

public static class StlMeshExporter
{
    /// <summary>
    /// Positions are scaled by this and rounded to integer keys, so they are compared on a 1e-6
    /// grid: 0.1234564 and 0.1234561 become 123456.4 and 123456.1, and both round to 123456.
    /// </summary>
    private const double Quantization = 1_000_000d;
    /// <summary>
    /// Shared tolerance for zero shell volume, a near-zero ray determinant, slack on barycentric
    /// coordinates and the minimum hit distance along a ray.
    /// </summary>
    private const double NumericTolerance = 1e-9;
    /// <summary>
    /// Slack applied to every bounding-box comparison, both in BoundsContains and in the early
    /// reject in ContainsInside.
    /// </summary>
    private const double BoundsTolerance = 1e-6;

    /// <summary>
    /// Validation runs before writing, so the writer only receives a mesh that StlMeshValidator
    /// accepted.
    /// </summary>
    public static StlExportResult Export(CadMeshData mesh)
    {
        StlMeshValidator.Validate(mesh);
        return WriteCheckedMeshes([mesh]);
    }

    public static StlExportResult ExportIndependentItems(
        IReadOnlyList<CadMeshData> itemMeshes)
    {
        // A null list throws ArgumentNullException; an empty list or any null entry throws
        // ArgumentException before any mesh is examined.
        ArgumentNullException.ThrowIfNull(itemMeshes);
        if (itemMeshes.Count == 0
            || itemMeshes.Any(static mesh => mesh is null))
        {
            throw new ArgumentException(
                "合并 STL 至少需要一个完整物品。",
                nameof(itemMeshes));
        }

        if (itemMeshes.Count == 1)
        {
            return Export(itemMeshes[0]);
        }

        // The budget is checked on raw index counts before validation, so an oversized request
        // fails cheaply. Two meshes with 1,500,000 indices each give 500,000 + 500,000 = 1,000,000
        // triangles, which still passes because only a total above the limit throws.
        const long combinedTriangleLimit = 1_000_000;
        long totalTriangles = itemMeshes.Sum(
            static mesh => (long)mesh.TriangleIndices.Length / 3);
        if (totalTriangles > combinedTriangleLimit)
        {
            throw new InvalidDataException("合并 STL 超过三角面预算。");
        }

        // Each item is validated on its own and never against the others. Every item is validated
        // before any byte is written, so one bad item rejects the whole combined export.
        foreach (CadMeshData mesh in itemMeshes)
        {
            StlMeshValidator.Validate(mesh);
        }

        return WriteCheckedMeshes(itemMeshes);
    }

    /// <summary>
    /// Expects meshes that were already validated, so each index triple points into the same mesh's
    /// Vertices array.
    /// </summary>
    private static StlExportResult WriteCheckedMeshes(
        IReadOnlyList<CadMeshData> meshes)
    {
        // The sum is taken in long and narrowed under checked, so a total above int.MaxValue
        // throws OverflowException instead of wrapping.
        int triangleCount = checked((int)meshes.Sum(
            static mesh => (long)mesh.TriangleIndices.Length / 3));
        // The capacity is the exact output size. 12 triangles give 84 + 12 × 50 = 684 bytes.
        using var stream = new MemoryStream(
            checked(84 + (triangleCount * 50)));
        // BinaryWriter writes little-endian, the byte order binary STL uses for the count and the
        // float fields.
        using var writer = new BinaryWriter(
            stream,
            Encoding.ASCII,
            leaveOpen: true);

        // The text is shorter than 80 bytes, so the rest of the header stays zero-filled.
        var header = new byte[80];
        Encoding.ASCII.GetBytes("TorviNia watertight STL").CopyTo(header, 0);
        writer.Write(header);
        writer.Write((uint)triangleCount);

        foreach (CadMeshData mesh in meshes)
        {
            for (int index = 0; index < mesh.TriangleIndices.Length; index += 3)
            {
                CadVector3 first = mesh.Vertices[mesh.TriangleIndices[index]].Position;
                CadVector3 second = mesh.Vertices[mesh.TriangleIndices[index + 1]].Position;
                CadVector3 third = mesh.Vertices[mesh.TriangleIndices[index + 2]].Position;
                // The facet normal is recomputed from the three positions and is not read from the
                // vertex data. A triangle with no unit normal aborts the export, and nothing is
                // returned.
                if (!CadTriangleGeometry.TryGetUnitNormal(
                        first,
                        second,
                        third,
                        out CadVector3 normal))
                {
                    throw new InvalidDataException("STL 网格包含退化三角形。");
                }

                // Record layout: normal, then three vertices at 12 bytes each, then a 2-byte
                // attribute of zero, for 50 bytes in total.
                WriteVector(writer, normal);
                WriteVector(writer, first);
                WriteVector(writer, second);
                WriteVector(writer, third);
                writer.Write((ushort)0);
            }
        }

        writer.Flush();
        return new StlExportResult(stream.ToArray(), triangleCount);
    }

    internal static void ValidateGeometry(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        // The mesh's own Validate runs first, so the index lookups below can rely on its checks.
        mesh.Validate();
        // Edges are keyed without direction by their two quantized endpoints. Which way each
        // triangle traversed an edge is tallied separately as Forward or Reverse.
        var edges = new Dictionary<MeshEdge, EdgeUsage>();
        for (int index = 0; index < mesh.TriangleIndices.Length; index += 3)
        {
            CadVector3 first = mesh.Vertices[mesh.TriangleIndices[index]].Position;
            CadVector3 second = mesh.Vertices[mesh.TriangleIndices[index + 1]].Position;
            CadVector3 third = mesh.Vertices[mesh.TriangleIndices[index + 2]].Position;
            if (CadTriangleGeometry.IsDegenerate(first, second, third))
            {
                throw new InvalidDataException("STL 网格包含退化三角形。");
            }

            AddEdge(edges, first, second);
            AddEdge(edges, second, third);
            AddEdge(edges, third, first);
        }

        // Edges are sorted into three kinds. Open edges are used once. Multiple edges are used
        // more than twice. Inconsistent edges are used twice but in the same direction: if two
        // triangles both run A→B, the counts are Forward 2 and Reverse 0.
        int open = edges.Count(static pair => pair.Value.Total == 1);
        int multiple = edges.Count(static pair => pair.Value.Total > 2);
        int inconsistent = edges.Count(static pair =>
            pair.Value.Total == 2
            && (pair.Value.Forward != 1 || pair.Value.Reverse != 1));
        if (open > 0 || multiple > 0 || inconsistent > 0)
        {
            // The message lists at most 8 offending edges as quantized endpoints, total uses and
            // forward/reverse counts.
            string sample = string.Join(
                "; ",
                edges.Where(static pair =>
                        pair.Value.Total == 1
                        || pair.Value.Total > 2
                        || pair.Value.Forward != 1
                        || pair.Value.Reverse != 1)
                    .Take(8)
                    .Select(static pair =>
                        $"{pair.Key.First}-{pair.Key.Second}×{pair.Value.Total}" +
                        $"({pair.Value.Forward}/{pair.Value.Reverse})"));

            throw new InvalidDataException(
                $"STL 网格不是水密实体：{open} 条未闭合边，{multiple} 条重复边，" +
                $"{inconsistent} 条绕序不一致边。边样本：{sample}");
        }

        // The winding check runs only after every edge is shared exactly once in each direction,
        // so each connected shell is closed when its volume is summed.
        ValidateOutwardWinding(mesh);
    }

    /// <summary>
    /// Built by AddEdge with First never greater than Second, so both traversal directions map to
    /// the same key.
    /// </summary>
    private readonly record struct MeshEdge(VertexKey First, VertexKey Second);

    private readonly record struct EdgeUsage(int Forward, int Reverse)
    {
        public int Total => Forward + Reverse;
    }

    /// <summary>
    /// The conversions run under checked, so a NaN or a coordinate too large for long after scaling
    /// throws OverflowException.
    /// </summary>
    private readonly record struct VertexKey(long X, long Y, long Z)
        : System.IComparable<VertexKey>
    {
        public static VertexKey Create(CadVector3 value) =>
            checked(new VertexKey(
                (long)Math.Round(value.X * Quantization),
                (long)Math.Round(value.Y * Quantization),
                (long)Math.Round(value.Z * Quantization)));

        /// <summary>
        /// Orders keys by X, then Y, then Z. AddEdge uses this order only to choose a canonical
        /// direction.
        /// </summary>
        public int CompareTo(VertexKey other)
        {
            int xComparison = X.CompareTo(other.X);
            if (xComparison != 0)
            {
                return xComparison;
            }

            int yComparison = Y.CompareTo(other.Y);
            return yComparison != 0 ? yComparison : Z.CompareTo(other.Z);
        }

        public override string ToString() => $"({X},{Y},{Z})";
    }

    private static void AddEdge(
        IDictionary<MeshEdge, EdgeUsage> edges,
        CadVector3 first,
        CadVector3 second)
    {
        VertexKey firstKey = VertexKey.Create(first);
        VertexKey secondKey = VertexKey.Create(second);
        // Equal keys count as forward, so a zero-length edge always increments Forward.
        bool forward = firstKey.CompareTo(secondKey) <= 0;
        MeshEdge key = forward
            ? new MeshEdge(firstKey, secondKey)
            : new MeshEdge(secondKey, firstKey);
        EdgeUsage usage = edges.TryGetValue(key, out EdgeUsage existing)
            ? existing
            : default;
        edges[key] = forward
            ? usage with { Forward = usage.Forward + 1 }
            : usage with { Reverse = usage.Reverse + 1 };
    }

    /// <summary>
    /// Treats triangles that share quantized positions as one shell. For each shell it needs a
    /// clearly nonzero signed volume, positive for a solid and negative for a cavity, based on how
    /// many other shells contain it.
    /// </summary>
    private static void ValidateOutwardWinding(CadMeshData mesh)
    {
        var positions = new List<CadVector3>();
        var positionIndices = new Dictionary<VertexKey, int>();
        // One slot per mesh vertex is enough, because every unique position comes from some
        // vertex, so there are never more unique positions than vertices.
        int[] vertexShellIds = new int[mesh.Vertices.Length];
        var shellTriangles = new List<(int First, int Second, int Third)>(
            mesh.TriangleIndices.Length / 3);
        for (int index = 0; index < mesh.TriangleIndices.Length; index += 3)
        {
            int first = AddUniquePosition(
                mesh.Vertices[mesh.TriangleIndices[index]].Position);
            int second = AddUniquePosition(
                mesh.Vertices[mesh.TriangleIndices[index + 1]].Position);
            int third = AddUniquePosition(
                mesh.Vertices[mesh.TriangleIndices[index + 2]].Position);
            // Joining the first vertex to the second and the second to the third puts all three
            // corners in one set.
            UnionUniquePositions(first, second);
            UnionUniquePositions(second, third);
            shellTriangles.Add((first, second, third));
        }

        // Each shell's reference point is the first vertex of its first triangle. For a closed
        // shell the volume sum does not depend on this point, and a point on the shell keeps the
        // operands small.
        var representatives = new Dictionary<int, CadVector3>();
        foreach (var (firstTriangle, _, _) in shellTriangles)
        {
            int shellId = FindUniquePosition(firstTriangle);
            representatives.TryAdd(shellId, positions[firstTriangle]);
        }

        var volumes = new Dictionary<int, double>();
        foreach (var (first, second, third) in shellTriangles)
        {
            int shellId = FindUniquePosition(first);
            CadVector3 referencePoint = representatives[shellId];
            CadVector3 a = positions[first] - referencePoint;
            CadVector3 b = positions[second] - referencePoint;
            CadVector3 c = positions[third] - referencePoint;
            // Scalar triple product divided by 6. For a = (1,0,0), b = (0,1,0) and c = (0,0,1) it
            // gives 1/6, positive for this counter-clockwise order seen from outside.
            double signedTetrahedronVolume =
                (a.X * ((b.Y * c.Z) - (b.Z * c.Y))
                 - a.Y * ((b.X * c.Z) - (b.Z * c.X))
                 + a.Z * ((b.X * c.Y) - (b.Y * c.X))) / 6d;
            volumes[shellId] =
                volumes.GetValueOrDefault(shellId) + signedTetrahedronVolume;
        }

        // Flat or self-cancelling shells are counted here and reported together with nesting
        // errors.
        int zeroVolume = volumes.Values.Count(
            static volume => Math.Abs(volume) <= NumericTolerance);

        var trianglesByShell = shellTriangles
            .GroupBy(triangle => FindUniquePosition(triangle.First))
            .ToDictionary(
                static group => group.Key,
                static group => group.ToArray());
        var boundsByShell = trianglesByShell.ToDictionary(
            static pair => pair.Key,
            pair => GetBounds(pair.Value));
        int badlyNested = 0;
        foreach ((int shellId, double signedVolume) in volumes)
        {
            if (Math.Abs(signedVolume) <= NumericTolerance)
            {
                continue;
            }

            // A single vertex of the shell stands in for the whole shell when testing containment.
            CadVector3 sample = positions[trianglesByShell[shellId][0].First];
            // Only shells whose box encloses this shell's box are ray-tested, which skips shells
            // that cannot surround it.
            int containingShellCount = trianglesByShell
                .Where(pair => pair.Key != shellId
                    && BoundsContains(boundsByShell[pair.Key], boundsByShell[shellId]))
                .Count(pair => ContainsInside(sample, pair.Value));
            // Odd nesting depth means a cavity. Inside one solid the count is 1, so the volume
            // must be negative. Inside a cavity within a solid it is 2, so the volume must be
            // positive.
            bool shouldBeHole = containingShellCount % 2 == 1;
            if ((shouldBeHole && signedVolume > NumericTolerance)
                || (!shouldBeHole && signedVolume < -NumericTolerance))
            {
                badlyNested++;
            }
        }

        if (badlyNested > 0 || zeroVolume > 0)
        {
            throw new InvalidDataException(
                $"STL 网格绕序无效：{badlyNested} 个壳体方向与包含层级不符，" +
                $"{zeroVolume} 个壳体体积为零。");
        }

        // New positions start as their own set root in the union-find array.
        int AddUniquePosition(CadVector3 position)
        {
            VertexKey key = VertexKey.Create(position);
            if (positionIndices.TryGetValue(key, out int existing))
            {
                return existing;
            }

            int created = positions.Count;
            positionIndices[key] = created;
            positions.Add(position);
            vertexShellIds[created] = created;
            return created;
        }

        // Each step points a node at its grandparent (path halving), which shortens later lookups.
        int FindUniquePosition(int index)
        {
            while (vertexShellIds[index] != index)
            {
                vertexShellIds[index] = vertexShellIds[vertexShellIds[index]];
                index = vertexShellIds[index];
            }

            return index;
        }

        // Links the second root under the first, with no rank or size balancing.
        void UnionUniquePositions(int first, int second)
        {
            int firstRoot = FindUniquePosition(first);
            int secondRoot = FindUniquePosition(second);
            if (firstRoot != secondRoot)
            {
                vertexShellIds[secondRoot] = firstRoot;
            }
        }

        (CadVector3 Min, CadVector3 Max) GetBounds(
            IReadOnlyList<(int First, int Second, int Third)> shell)
        {
            // Builds an axis-aligned box from every corner of every triangle in the shell, so
            // repeated corners are included more than once.
            CadVector3[] points = shell.SelectMany(triangle =>
                new[]
                {
                    positions[triangle.First],
                    positions[triangle.Second],
                    positions[triangle.Third],
                }).ToArray();
            return (
                new CadVector3(
                    points.Min(static value => value.X),
                    points.Min(static value => value.Y),
                    points.Min(static value => value.Z)),
                new CadVector3(
                    points.Max(static value => value.X),
                    points.Max(static value => value.Y),
                    points.Max(static value => value.Z)));
        }

        // Decides inside or outside by parity: a point inside a closed shell crosses its surface
        // an odd number of times along a ray.
        bool ContainsInside(
            CadVector3 point,
            IReadOnlyList<(int First, int Second, int Third)> shell)
        {
            // A point outside the padded box cannot be inside, so the ray test is skipped.
            var bounds = GetBounds(shell);
            if (point.X < bounds.Min.X - BoundsTolerance
                || point.X > bounds.Max.X + BoundsTolerance
                || point.Y < bounds.Min.Y - BoundsTolerance
                || point.Y > bounds.Max.Y + BoundsTolerance
                || point.Z < bounds.Min.Z - BoundsTolerance
                || point.Z > bounds.Max.Z + BoundsTolerance)
            {
                return false;
            }

            // A fixed direction with all three components nonzero, so it is never parallel to a
            // coordinate axis.
            var direction = new CadVector3(1d, 0.371390676d, 0.173205081d);
            int intersections = shell.Count(triangle =>
                RayIntersectsTriangle(
                    point,
                    direction,
                    positions[triangle.First],
                    positions[triangle.Second],
                    positions[triangle.Third]));
            return intersections % 2 == 1;
        }
    }

    /// <summary>
    /// True when inner lies within outer on every axis, allowing BoundsTolerance of slack on each
    /// face.
    /// </summary>
    internal static bool BoundsContains(
        (CadVector3 Min, CadVector3 Max) outer,
        (CadVector3 Min, CadVector3 Max) inner) =>
        inner.Min.X >= outer.Min.X - BoundsTolerance
        && inner.Min.Y >= outer.Min.Y - BoundsTolerance
        && inner.Min.Z >= outer.Min.Z - BoundsTolerance
        && inner.Max.X <= outer.Max.X + BoundsTolerance
        && inner.Max.Y <= outer.Max.Y + BoundsTolerance
        && inner.Max.Z <= outer.Max.Z + BoundsTolerance;

    /// <summary>
    /// Solves origin + t·direction = first + u·edgeA + v·edgeB for the barycentric coordinates u
    /// and v and the distance t, returning false as soon as a bound fails.
    /// </summary>
    internal static bool RayIntersectsTriangle(
        CadVector3 origin,
        CadVector3 direction,
        CadVector3 first,
        CadVector3 second,
        CadVector3 third)
    {
        CadVector3 edgeA = second - first;
        CadVector3 edgeB = third - first;
        CadVector3 pvec = Cross(direction, edgeB);
        double determinant = Dot(edgeA, pvec);
        // A near-zero determinant means the ray is parallel to the triangle's plane, so it counts
        // as no hit.
        if (Math.Abs(determinant) <= NumericTolerance)
        {
            return false;
        }

        double inverseDeterminant = 1d / determinant;
        CadVector3 tvec = origin - first;
        double u = inverseDeterminant * Dot(tvec, pvec);
        if (u < -NumericTolerance || u > 1d + NumericTolerance)
        {
            return false;
        }

        CadVector3 qvec = Cross(tvec, edgeA);
        double v = inverseDeterminant * Dot(direction, qvec);
        // Small negative u and v, or a sum slightly above 1, are still accepted, so hits just past
        // an edge count.
        if (v < -NumericTolerance || u + v > 1d + NumericTolerance)
        {
            return false;
        }

        // The hit must lie strictly ahead of the origin, so a triangle passing through the sample
        // point itself is not counted.
        return inverseDeterminant * Dot(edgeB, qvec) > NumericTolerance;
    }

    /// <summary>
    /// Right-handed cross product in double precision.
    /// </summary>
    internal static CadVector3 Cross(CadVector3 first, CadVector3 second) =>
        new(
            (first.Y * second.Z) - (first.Z * second.Y),
            (first.Z * second.X) - (first.X * second.Z),
            (first.X * second.Y) - (first.Y * second.X));

    internal static double Dot(CadVector3 first, CadVector3 second) =>
        (first.X * second.X)
        + (first.Y * second.Y)
        + (first.Z * second.Z);

    /// <summary>
    /// Writes the three single-precision components as 12 little-endian bytes.
    /// </summary>
    private static void WriteVector(BinaryWriter writer, System.Numerics.Vector3 value)
    {
        writer.Write(value.X);
        writer.Write(value.Y);
        writer.Write(value.Z);
    }

    /// <summary>
    /// Narrows each double coordinate to float, so positions and normals are stored at single
    /// precision in the STL record.
    /// </summary>
    private static void WriteVector(BinaryWriter writer, CadVector3 value)
    {
        writer.Write((float)value.X);
        writer.Write((float)value.Y);
        writer.Write((float)value.Z);
    }
}
