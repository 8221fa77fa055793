/*
 * Measures a mesh's axis-aligned bounds, how many separate shells it has and its total enclosed
 * volume. Triangle corners are matched by rounded position, so vertices at the same point count as
 * one. A union-find over those matched positions groups triangles that share a corner into shells.
 * Each triangle's signed tetrahedron volume is summed per shell, and the absolute values of those
 * shell sums are then added together.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Exporting;

/// <summary>
/// Provides deterministic topology and size measurements for inspecting generated printable meshes.
/// </summary>
public static class StlMeshInspector
{
    /// <summary>
    /// Coordinates are multiplied by this and rounded, so positions within about half a millionth
    /// of a unit share one key.
    /// </summary>
    private const double Quantization = 1_000_000;

    /// <summary>
    /// Inspects a validated immutable mesh and returns its bounds, connected components, and signed volume.
    /// </summary>
    public static StlMeshInspectionResult Inspect(CadMeshData mesh)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        mesh.Validate();

        // The bounds come from every vertex, including any vertex that no triangle uses.
        var positions = mesh.Vertices.Select(vertex => vertex.Position).ToArray();
        var minimum = new CadVector3(positions.Min(position => position.X), positions.Min(position => position.Y), positions.Min(position => position.Z));
        var maximum = new CadVector3(positions.Max(position => position.X), positions.Max(position => position.Y), positions.Max(position => position.Z));
        var uniquePositions = new List<CadVector3>();
        var positionIndices = new Dictionary<PositionKey, int>();
        // Slots are handed out in first-seen order, so no more than one slot per vertex is ever
        // needed.
        var parent = new int[mesh.Vertices.Length];
        var uniqueCount = 0;

        int GetUniqueIndex(CadVector3 position)
        {
            var key = PositionKey.Create(position);
            if (positionIndices.TryGetValue(key, out var existing))
            {
                return existing;
            }

            var index = uniqueCount++;
            positionIndices[key] = index;
            uniquePositions.Add(position);
            parent[index] = index;
            return index;
        }

        int Find(int index)
        {
            // Path halving points each visited node at its grandparent, which shortens later
            // lookups.
            while (parent[index] != index)
            {
                parent[index] = parent[parent[index]];
                index = parent[index];
            }

            return index;
        }

        void Union(int first, int second)
        {
            var firstRoot = Find(first);
            var secondRoot = Find(second);
            if (firstRoot != secondRoot)
            {
                parent[secondRoot] = firstRoot;
            }
        }

        var triangleIndices = new List<(int First, int Second, int Third)>(mesh.TriangleIndices.Length / 3);
        var signedVolumes = new List<double>(mesh.TriangleIndices.Length / 3);

        for (var index = 0; index < mesh.TriangleIndices.Length; index += 3)
        {
            var first = GetUniqueIndex(mesh.Vertices[mesh.TriangleIndices[index]].Position);
            var second = GetUniqueIndex(mesh.Vertices[mesh.TriangleIndices[index + 1]].Position);
            var third = GetUniqueIndex(mesh.Vertices[mesh.TriangleIndices[index + 2]].Position);
            // Two unions are enough to join all three corners, so triangles that share any matched
            // corner end up in the same set.
            Union(first, second);
            Union(second, third);
            triangleIndices.Add((first, second, third));
            // The volume uses the first-seen position for each matched corner, not each vertex's
            // own coordinates.
            signedVolumes.Add(GetSignedTetrahedronVolume(uniquePositions[first], uniquePositions[second], uniquePositions[third]));
        }

        var shellVolumes = new Dictionary<int, double>();
        for (var index = 0; index < triangleIndices.Count; index++)
        {
            // This runs only after every union is done, so any corner's root identifies the shell.
            var root = Find(triangleIndices[index].First);
            shellVolumes[root] = shellVolumes.GetValueOrDefault(root) + signedVolumes[index];
        }

        // Each shell's sum is made absolute before adding, so an inward-wound shell of -4 plus a
        // shell of 10 gives 14, not 6.
        return new StlMeshInspectionResult(minimum, maximum, shellVolumes.Count, shellVolumes.Values.Sum(Math.Abs));
    }

    /// <summary>
    /// This is the scalar triple product over six, which is the signed volume of the tetrahedron
    /// with the origin whose sign follows winding. For example, (1,0,0), (0,1,0), (0,0,1) gives
    /// 1/6.
    /// </summary>
    private static double GetSignedTetrahedronVolume(CadVector3 first, CadVector3 second, CadVector3 third) =>
        ((first.X * ((second.Y * third.Z) - (second.Z * third.Y))) -
         (first.Y * ((second.X * third.Z) - (second.Z * third.X))) +
         (first.Z * ((second.X * third.Y) - (second.Y * third.X)))) / 6.0;

    private readonly record struct PositionKey(long X, long Y, long Z)
    {
        /// <summary>
        /// The checked context makes a coordinate beyond about 9.2e12 in magnitude throw
        /// OverflowException instead of wrapping.
        /// </summary>
        public static PositionKey Create(CadVector3 value) => checked(new PositionKey(
            (long)Math.Round(value.X * Quantization),
            (long)Math.Round(value.Y * Quantization),
            (long)Math.Round(value.Z * Quantization)));
    }
}
