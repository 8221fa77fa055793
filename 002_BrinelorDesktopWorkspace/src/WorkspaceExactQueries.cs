/*
 * Ray-picks triangles of a CAD mesh exactly, using a per-mesh spatial index that must be built
 * ahead of time. PrepareAsync runs on the thread pool: it copies each triangle's three corners
 * into float arrays, builds a FaceSpatialIndex from them and registers it against the mesh
 * instance. TryHit moves a world ray into the object's local space, asks that index for candidate
 * triangles and runs an exact ray–triangle test on each, keeping the nearest hit. TryHit returns
 * null until PrepareAsync has finished for that same mesh object, and IsReady reports whether that
 * is so.
 */
using System.Runtime.CompilerServices;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

/// <summary>
/// Position and Normal are in world space, and Distance is measured in world units from the ray
/// origin, so it does not depend on the length of the direction vector.
/// </summary>
public sealed record WorkspaceExactHit(
    int TriangleIndex,
    System.Numerics.Vector3 Position,
    System.Numerics.Vector3 Normal,
    float Distance);

public static class WorkspaceExactQueries
{
    /// <summary>
    /// The table is keyed by mesh instance, not by content, and it does not keep the mesh alive;
    /// the weak reference does not keep the index alive either, so the caller must hold the index
    /// returned by PrepareAsync for hits to keep working.
    /// </summary>
    private static readonly ConditionalWeakTable<CadMeshData, WeakReference<FaceSpatialIndex>> Indexes = new();

    public static bool IsReady(CadMeshData source) => Indexes.TryGetValue(source, out var reference) && reference.TryGetTarget(out _);

    public static Task<FaceSpatialIndex> PrepareAsync(CadMeshData source, CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        source.Validate(cancellationToken);
        // Integer division drops any indices left over beyond a multiple of three.
        var count = source.TriangleIndices.Length / 3;
        var first = new System.Numerics.Vector3[count];
        var second = new System.Numerics.Vector3[count];
        var third = new System.Numerics.Vector3[count];
        for (var triangle = 0; triangle < count; triangle++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            first[triangle] = Point(triangle * 3);
            second[triangle] = Point(triangle * 3 + 1);
            third[triangle] = Point(triangle * 3 + 2);
        }
        var index = new FaceSpatialIndex(first, second, third, cancellationToken);
        Register(source, index);
        return index;

        System.Numerics.Vector3 Point(int index)
        {
            var value = source.Vertices[source.TriangleIndices[index]].Position;
            return new System.Numerics.Vector3((float)value.X, (float)value.Y, (float)value.Z);
        }
    }, cancellationToken);

    internal static void Register(CadMeshData source, FaceSpatialIndex index)
    {
        lock (Indexes)
        {
            // Remove runs first because Add rejects a key that is already present; the lock stops
            // two registrations for one mesh from interleaving between the two calls.
            Indexes.Remove(source);
            Indexes.Add(source, new WeakReference<FaceSpatialIndex>(index));
        }
    }

    /// transform：对象变换；origin/direction：选择器世界坐标射线。
    public static WorkspaceExactHit? TryHit(
        CadMeshData source,
        System.Numerics.Matrix4x4 transform,
        System.Numerics.Vector3 origin,
        System.Numerics.Vector3 direction,
        Func<int, bool>? triangleAllowed = null)
    {
        if (!Indexes.TryGetValue(source, out var reference) || !reference.TryGetTarget(out var index)
            || !System.Numerics.Matrix4x4.Invert(transform, out var inverseTransform))
            return null;
        System.Numerics.Vector3 Point(int vertex)
        {
            var value = source.Vertices[vertex].Position;
            return new System.Numerics.Vector3((float)value.X, (float)value.Y, (float)value.Z);
        }
        var localOrigin = System.Numerics.Vector3.Transform(origin, inverseTransform);
        // TransformNormal ignores translation, so the direction is mapped only by the linear part
        // of the inverse.
        var localDirection = System.Numerics.Vector3.TransformNormal(direction, inverseTransform);
        WorkspaceExactHit? best = null;
        foreach (var candidateTriangle in index.QueryRay(localOrigin, localDirection))
        {
            if (triangleAllowed is not null && !triangleAllowed(candidateTriangle)) continue;
            var i = candidateTriangle * 3;
            var first = Point(source.TriangleIndices[i]);
            var second = Point(source.TriangleIndices[i + 1]);
            var third = Point(source.TriangleIndices[i + 2]);
            var edgeOne = second - first;
            var edgeTwo = third - first;
            var p = System.Numerics.Vector3.Cross(localDirection, edgeTwo);
            double determinant = System.Numerics.Vector3.Dot(edgeOne, p);
            // A near-zero determinant means the ray runs parallel to the triangle's plane.
            if (Math.Abs(determinant) < 1e-12) continue;
            var t = localOrigin - first;
            var u = System.Numerics.Vector3.Dot(t, p) / determinant;
            // The small tolerances here and on v let rays that graze an edge or corner still count
            // as hits.
            if (u < -1e-7 || u > 1.0000001) continue;
            var q = System.Numerics.Vector3.Cross(t, edgeOne);
            var v = System.Numerics.Vector3.Dot(localDirection, q) / determinant;
            if (v < -1e-7 || u + v > 1.0000001) continue;
            var distance = System.Numerics.Vector3.Dot(edgeTwo, q) / determinant;
            if (distance < 0) continue;
            var localPosition = localOrigin + localDirection * (float)distance;
            var worldPosition = System.Numerics.Vector3.Transform(localPosition, transform);
            // Candidates are compared by world distance because t is in local units, which a
            // scaling transform would distort.
            var hitDistance = System.Numerics.Vector3.Distance(origin, worldPosition);
            if (best is not null && hitDistance >= best.Distance) continue;
            // The normal follows the winding first→second→third, with both edges mapped through
            // the object transform before the cross product.
            var localNormal = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(
                System.Numerics.Vector3.TransformNormal(edgeOne, transform),
                System.Numerics.Vector3.TransformNormal(edgeTwo, transform)));
            best = new WorkspaceExactHit(candidateTriangle, worldPosition, localNormal, hitDistance);
        }
        return best;
    }
}
