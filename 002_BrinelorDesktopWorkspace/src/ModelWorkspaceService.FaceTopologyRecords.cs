/*
 * Declares private records for the workspace service: paint groups, per-extruder mesh partitions,
 * history snapshots of plates, and face topology tables. Also defines value keys that identify
 * mesh vertices and edges by rounded coordinates, with edge keys built from two vertex keys in
 * sorted order.
 */
using System.Numerics;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    private sealed record MaterialPaintGroup(
        int ExtruderIndex,
        int LastPaintIndex,
        IReadOnlyList<WorkspaceSurfaceMark> Marks);

    private sealed record MaterialPaintPartition(
        Guid Id,
        string Name,
        CadMeshData Mesh,
        IReadOnlyDictionary<string, string> SlicingOverrides,
        int ExtruderIndex);

    private sealed record WorkspaceHistoryState(
        IReadOnlyList<WorkspacePlate> Plates,
        Guid ActivePlateId,
        WorkspaceTaskIdentity TaskIdentity);

    private sealed record FaceTopology(
        CompactFaceAdjacency Adjacency,
        Vector3[] First,
        Vector3[] Second,
        Vector3[] Third,
        Vector3[] Normals,
        FaceSpatialIndex SpatialIndex);

    private readonly record struct FaceVertexKey(long X, long Y, long Z)
    {
        /// <summary>
        /// Scales each coordinate by 100000 and rounds, so 1.234564 becomes 123456 and nearby
        /// points share a key. The checked context makes an out-of-range or NaN coordinate throw
        /// OverflowException instead of wrapping.
        /// </summary>
        public static FaceVertexKey Create(Vector3 value)
        {
            return checked(new FaceVertexKey(
                (long)Math.Round(value.X * 100000d),
                (long)Math.Round(value.Y * 100000d),
                (long)Math.Round(value.Z * 100000d)));
        }

        /// <summary>
        /// Orders keys by X, then Y, then Z.
        /// </summary>
        public static int Compare(FaceVertexKey first, FaceVertexKey second)
        {
            int xComparison = first.X.CompareTo(second.X);
            if (xComparison != 0)
            {
                return xComparison;
            }

            int yComparison = first.Y.CompareTo(second.Y);
            if (yComparison != 0)
            {
                return yComparison;
            }

            return first.Z.CompareTo(second.Z);
        }
    }

    private readonly partial record struct FaceEdgeKey(FaceVertexKey First, FaceVertexKey Second)
    {
        public static FaceEdgeKey Create(Vector3 first, Vector3 second)
        {
            FaceVertexKey firstKey = FaceVertexKey.Create(first);
            FaceVertexKey secondKey = FaceVertexKey.Create(second);
            // Putting the smaller key first makes edge a-b equal edge b-a, so faces sharing an
            // edge produce identical keys.
            if (FaceVertexKey.Compare(firstKey, secondKey) > 0)
            {
                return new FaceEdgeKey(secondKey, firstKey);
            }

            return new FaceEdgeKey(firstKey, secondKey);
        }
    }
}
