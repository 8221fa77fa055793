/*
 * Static entry points for mesh union, subtraction and intersection. Each method forwards the
 * operation kind, its input meshes and the optional options to one shared CadBooleanEngine built
 * over a ManifoldBooleanKernel. The two-mesh overloads pack their operands into a new array in
 * parameter order. The Many variants pass the caller's list as given.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using System.Collections.Generic;

namespace TorviNia.Native.Manifold;

public static class ManifoldCadMeshBoolean
{
    /// <summary>
    /// The engine is created once, when the type initializes, and every call in the class goes
    /// through this single instance.
    /// </summary>
    private static readonly CadBooleanEngine Engine = new(new ManifoldBooleanKernel());

    public static CadMeshData Union(
        CadMeshData first,
        CadMeshData second,
        CadBooleanExecutionOptions? options = null)
    {
        return Engine.Execute(
            BooleanOperationKind.Union,
            new[] { first, second },
            options);
    }

    /// <summary>
    /// No length or null checks happen here, so empty or single-element lists reach the engine
    /// unchanged.
    /// </summary>
    public static CadMeshData UnionMany(
        IReadOnlyList<CadMeshData> meshes,
        CadBooleanExecutionOptions? options = null)
    {
        return Engine.Execute(BooleanOperationKind.Union, meshes, options);
    }

    public static CadMeshData Subtract(
        CadMeshData solid,
        CadMeshData cutter,
        CadBooleanExecutionOptions? options = null)
    {
        // Operand order matters for subtraction: the solid goes first and the cutter second.
        return Engine.Execute(
            BooleanOperationKind.Subtract,
            new[] { solid, cutter },
            options);
    }

    public static CadMeshData SubtractMany(
        IReadOnlyList<CadMeshData> meshes,
        CadBooleanExecutionOptions? options = null)
    {
        return Engine.Execute(BooleanOperationKind.Subtract, meshes, options);
    }

    public static CadMeshData Intersect(
        CadMeshData first,
        CadMeshData second,
        CadBooleanExecutionOptions? options = null)
    {
        return Engine.Execute(
            BooleanOperationKind.Intersect,
            new[] { first, second },
            options);
    }

    public static CadMeshData IntersectMany(
        IReadOnlyList<CadMeshData> meshes,
        CadBooleanExecutionOptions? options = null)
    {
        return Engine.Execute(BooleanOperationKind.Intersect, meshes, options);
    }
}
