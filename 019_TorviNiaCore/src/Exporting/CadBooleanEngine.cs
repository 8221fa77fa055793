/*
 * Sends a mesh boolean operation to one of two kernels, chosen by a mode that can be changed, and
 * checks inputs before the call and the result after it. The engine validates every operand and
 * picks the manifold or managed kernel from Mode. It uses the interactive default options when
 * none are given, then validates the output both as mesh data and as an STL mesh. The managed
 * kernel rejects inputs above a fixed triangle total, then sends each operation kind to the
 * matching many-operand routine in CadMeshBoolean.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Exporting;

/// <summary>
/// 应用当前生效的布尔内核。
/// </summary>
public sealed class CadBooleanEngine
{
    private readonly ICadBooleanKernel _manifoldKernel;
    private readonly ICadBooleanKernel _managedKernel;

    public CadBooleanEngine(ICadBooleanKernel manifoldKernel, ICadBooleanKernel? managedKernel = null)
    {
        _manifoldKernel = manifoldKernel ?? throw new ArgumentNullException(nameof(manifoldKernel));
        // With no second kernel given, the engine builds a ManagedBspBooleanKernel, so
        // ManagedLimited mode always has a kernel to use.
        _managedKernel = managedKernel ?? new ManagedBspBooleanKernel();
    }

    /// <summary>
    /// Mode is read again on every Execute call, so changing it switches kernels for later calls
    /// only.
    /// </summary>
    public CadBooleanKernelMode Mode { get; set; }

    public CadMeshData Execute(
        BooleanOperationKind operation,
        IReadOnlyList<CadMeshData> operands,
        CadBooleanExecutionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(operands);
        // Fewer than two operands are rejected before any operand is validated or any kernel is
        // chosen.
        if (operands.Count < 2) throw new ArgumentException("布尔运算至少需要两个网格。", nameof(operands));
        foreach (CadMeshData mesh in operands) mesh.Validate();

        // Disabled throws CadBooleanOperationDisabledException, a distinct subtype, while any
        // undefined mode value throws a plain InvalidOperationException. Both happen only after
        // every operand has passed validation.
        ICadBooleanKernel kernel = Mode switch
        {
            CadBooleanKernelMode.Manifold => _manifoldKernel,
            CadBooleanKernelMode.ManagedLimited => _managedKernel,
            CadBooleanKernelMode.Disabled => throw new CadBooleanOperationDisabledException(
                "当前版本已临时关闭复杂布尔运算，请稍后重试或直接导出多壳体 STL。"),
            _ => throw new InvalidOperationException("布尔内核模式无效。"),
        };
        CadMeshData result = kernel.Execute(
            operation,
            operands,
            options ?? CadBooleanExecutionOptions.InteractiveDefault);
        // The result is checked twice before it is returned, first by its own Validate and then by
        // StlMeshValidator.
        result.Validate();
        StlMeshValidator.Validate(result);
        return result;
    }
}

public sealed class CadBooleanOperationDisabledException : InvalidOperationException
{
    public CadBooleanOperationDisabledException(string message) : base(message) { }
}

/// <summary>
/// 有界的托管 BSP 回退。
/// </summary>
public sealed class ManagedBspBooleanKernel : ICadBooleanKernel
{
    /// <summary>
    /// This fixed cap is separate from options.MaximumInputTriangles and is enforced before the
    /// options are passed on.
    /// </summary>
    private const int ManagedMaximumInputTriangles = 180_000;

    public string Id => "managed-bsp-limited-v1";

    public CadMeshData Execute(
        BooleanOperationKind operation,
        IReadOnlyList<CadMeshData> operands,
        CadBooleanExecutionOptions options)
    {
        // Each mesh contributes its index count divided by 3 as a long. Example: meshes with
        // 300,000 and 240,000 indices give 100,000 + 80,000 = 180,000 triangles, which passes the
        // check, while one more triangle would throw.
        long totalTriangles = operands.Sum(mesh => mesh.TriangleIndices.Length / 3L);
        if (totalTriangles > ManagedMaximumInputTriangles)
        {
            throw new CadBooleanComplexityException(
                $"托管回滚内核最多处理 {ManagedMaximumInputTriangles:N0} 个输入三角面，" +
                $"当前为 {totalTriangles:N0} 个。请减少对象或简化模型。");
        }

        // An undefined operation kind throws ArgumentOutOfRangeException, but only after the
        // triangle check has passed.
        return operation switch
        {
            BooleanOperationKind.Union => CadMeshBoolean.UnionMany(operands, options),
            BooleanOperationKind.Subtract => CadMeshBoolean.SubtractMany(operands, options),
            BooleanOperationKind.Intersect => CadMeshBoolean.IntersectMany(operands, options),
            _ => throw new ArgumentOutOfRangeException(nameof(operation)),
        };
    }
}
