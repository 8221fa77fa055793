/*
 * Entry point and shared helpers for the advanced mesh modifiers. Apply checks its arguments and
 * the mesh, validates the definition's selection bindings, then dispatches on the kind to the
 * bevel, shell, subdivision, deform or bridge routine. CheckSupportDomain reruns the shell path
 * only to learn whether it would fail. The helpers give those routines a double-precision vector,
 * a weld from flat-shaded corners to shared vertices, and Emit, which checks the budget and every
 * coordinate before building the output mesh.
 */
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace TorviNia.Geometry;

/// <summary>
/// 对已有实体的世界网格执行高级修改：倒角/圆角与抽壳（闭合凸多面体，见 .Convex）、细分（.Subdivide）、
/// 弯曲/扭转/锥化（.Deform）、桥接两条开放边界环（.Bridge）。输出为平面着色的世界网格，由 CadAdvancedGeometryExecutor 归一化。
/// </summary>
public static partial class CadAdvancedMeshModifier
{
    /// <summary>
    /// Upper bound on output triangles. It is checked before subdivision starts and again in Emit
    /// for every modifier that emits through it.
    /// </summary>
    private const int MaximumTriangles = 1000000;

    public static CadMeshData Apply(
        CadMeshData worldMesh, CadAdvancedGeometryDefinition definition, CadTransform transform,
        Guid sourceId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(worldMesh);
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(transform);
        // Cancellation is checked before the mesh is validated, so a cancelled call does no work.
        cancellationToken.ThrowIfCancellationRequested();
        worldMesh.Validate(cancellationToken);
        definition.ValidateSelectionBindings();
        // Chamfer and both fillet kinds share Bevel and differ only in the rounding flag; any kind
        // not listed throws.
        return definition.Kind switch
        {
            CadAdvancedGeometryKind.Chamfer => Bevel(worldMesh, definition, false, cancellationToken),
            CadAdvancedGeometryKind.Fillet or CadAdvancedGeometryKind.ExactFillet => Bevel(worldMesh, definition, true, cancellationToken),
            CadAdvancedGeometryKind.Shell => Shell(worldMesh, definition, transform, sourceId, cancellationToken),
            CadAdvancedGeometryKind.Subdivide => Subdivide(worldMesh, definition, cancellationToken),
            CadAdvancedGeometryKind.Bend or CadAdvancedGeometryKind.Twist or CadAdvancedGeometryKind.Taper =>
                Deform(worldMesh, definition, cancellationToken),
            CadAdvancedGeometryKind.Bridge => Bridge(worldMesh, definition, cancellationToken),
            _ => throw new InvalidDataException("该算子不作用于已有实体网格。")
        };
    }

    /// <summary>
    /// Runs the domain part of a supported-domain kind (Shell) without keeping its result and
    /// returns the sanitized failure, or null when the input is inside the domain.
    /// </summary>
    public static CadOperationFailure? CheckSupportDomain(
        CadMeshData worldMesh, CadAdvancedGeometryDefinition definition, CadTransform transform,
        Guid sourceId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(worldMesh);
        ArgumentNullException.ThrowIfNull(definition);
        // Kinds other than Shell have no domain check and always report no failure.
        if (definition.Kind is not CadAdvancedGeometryKind.Shell) return null;
        try
        {
            worldMesh.Validate(cancellationToken);
            definition.ValidateSelectionBindings();
            // The shell is built in full and then discarded; only whether it throws matters here.
            _ = Shell(worldMesh, definition, transform, sourceId, cancellationToken);
            return null;
        }
        catch (InvalidDataException error)
        {
            // Only InvalidDataException becomes a failure; cancellation and any other exception
            // propagate out of this method.
            return CadOperationFailure.FromException(error);
        }
    }

    /// <summary>Double-precision point/vector used by the modifiers.</summary>
    private readonly record struct P3(double X, double Y, double Z)
    {
        public static P3 operator +(P3 a, P3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static P3 operator -(P3 a, P3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static P3 operator -(P3 a) => new(-a.X, -a.Y, -a.Z);
        public static P3 operator *(P3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
        public static P3 operator /(P3 a, double s) => new(a.X / s, a.Y / s, a.Z / s);
        public static double Dot(P3 a, P3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static P3 Cross(P3 a, P3 b) =>
            new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public double Length => Math.Sqrt(Dot(this, this));
        /// <summary>
        /// A zero-length vector divides by zero here and gives NaN or infinite components, so
        /// callers check Length first.
        /// </summary>
        public P3 Unit => this / Length;
        public static P3 From(CadVector3 v) => new(v.X, v.Y, v.Z);
        public CadVector3 Cad => new(X, Y, Z);
        /// <summary>
        /// Narrows to float for the surface builder, so any precision finer than float resolution
        /// is lost.
        /// </summary>
        public Vector3 Vector => new((float)X, (float)Y, (float)Z);
    }

    /// <summary>Vertices merged by position (the stored meshes are flat-shaded, one vertex per corner).</summary>
    private sealed record Welded(P3[] Points, int[] Triangles);

    private static Welded Weld(CadMeshData mesh, CancellationToken token)
    {
        var map = new Dictionary<(long, long, long), int>();
        var points = new List<P3>();
        var triangles = new int[mesh.TriangleIndices.Length];
        // remap sends each original corner to its welded point id; the first position seen for a
        // grid key is the one kept.
        var remap = new int[mesh.Vertices.Length];
        for (var index = 0; index < mesh.Vertices.Length; index++)
        {
            if ((index & 0xfff) == 0) token.ThrowIfCancellationRequested();
            var p = P3.From(mesh.Vertices[index].Position);
            // 1e-5 mm grid: corners written from the same float position land on the same key.
            var key = ((long)Math.Round(p.X * 1e5), (long)Math.Round(p.Y * 1e5), (long)Math.Round(p.Z * 1e5));
            if (!map.TryGetValue(key, out var id)) { id = points.Count; map.Add(key, id); points.Add(p); }
            remap[index] = id;
        }
        var count = 0;
        // The triangle array is filled in place at count, which never overtakes offset, and it is
        // trimmed afterwards.
        for (var offset = 0; offset < triangles.Length; offset += 3)
        {
            int a = remap[mesh.TriangleIndices[offset]], b = remap[mesh.TriangleIndices[offset + 1]],
                c = remap[mesh.TriangleIndices[offset + 2]];
            // Triangles collapsed by the weld carry no area and no topology.
            if (a == b || b == c || a == c) continue;
            triangles[count++] = a; triangles[count++] = b; triangles[count++] = c;
        }
        Array.Resize(ref triangles, count);
        // A mesh whose triangles all collapse is rejected rather than passed on empty.
        if (count == 0) throw new InvalidDataException("网格没有有效三角形。");
        return new Welded([.. points], triangles);
    }

    private static CadMeshData Emit(P3[] points, int[] triangles, CancellationToken token)
    {
        // Budget check on the final triangle count, repeated here for modifiers that do not check
        // it up front.
        if (triangles.Length / 3 > MaximumTriangles) throw new InvalidDataException("网格超过三角形预算。");
        var builder = new CadAdvancedSurfaceBuilder.SurfaceMesh(token);
        for (var offset = 0; offset < triangles.Length; offset += 3)
        {
            var a = points[triangles[offset]]; var b = points[triangles[offset + 1]]; var c = points[triangles[offset + 2]];
            // A NaN or infinite corner fails the whole emit before any mesh is returned.
            if (!Finite(a) || !Finite(b) || !Finite(c)) throw new InvalidDataException("参数使网格产生无效坐标。");
            builder.Triangle(a.Vector, b.Vector, c.Vector);
        }
        return builder.Finish();
    }

    private static bool Finite(P3 p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);

    private static (P3 Min, P3 Max) Bounds(IEnumerable<P3> points)
    {
        // The box starts inverted so that the first point sets both corners; with no points it
        // stays at MaxValue and -MaxValue.
        P3 min = new(double.MaxValue, double.MaxValue, double.MaxValue), max = -min;
        foreach (var p in points)
        {
            min = new(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
            max = new(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
        }
        return (min, max);
    }
}
