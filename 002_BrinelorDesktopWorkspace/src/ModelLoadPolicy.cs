/*
 * Checks model loads against a memory budget. ModelLoadPolicy uses the shared ResourceBudget, or
 * it wraps a caller-supplied ModelMemorySnapshot sampler in its own budget. Requested byte totals
 * are then checked against it under the label "Model". EstimateDisplayStagingBytes works out to
 * 216 bytes per triangle. At the 10,000,000-triangle limit that is 2,160,000,000 bytes.
 */
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.Workspace;

/// <summary>系统内存快照，供模型加载的资源入场判断使用。</summary>
public sealed record ModelMemorySnapshot(
    long AvailablePhysicalBytes,
    long? AvailableCommitBytes,
    string Source)
{
    /// <summary>
    /// Defaults to 8 GiB (8,589,934,592 bytes) when the sampler leaves it unset.
    /// </summary>
    public long InstalledBytes { get; init; } = 8L * 1024 * 1024 * 1024;
    public long GroupUsedBytes { get; init; }
    public MemoryPressureLevel MemoryPressure { get; init; }
    public bool UsesVirtualMemoryAdmission { get; init; }
}

public sealed class ModelLoadPolicy
{
    private readonly ResourceBudget _budget;

    public ModelLoadPolicy(Func<ModelMemorySnapshot>? readMemory = null)
    {
        // The sampler is not called here. It is called from the budget's snapshot delegate, and
        // each sample's fields are copied onto a ResourceBudgetSnapshot.
        _budget = readMemory is null
            ? ResourceBudget.Shared
            : new ResourceBudget(() =>
            {
                var sample = readMemory();
                return new ResourceBudgetSnapshot(
                    sample.InstalledBytes,
                    sample.AvailablePhysicalBytes,
                    sample.GroupUsedBytes,
                    sample.AvailableCommitBytes)
                {
                    MemoryPressure = sample.MemoryPressure,
                    UsesVirtualMemoryAdmission = sample.UsesVirtualMemoryAdmission
                };
            });
    }

    /// <summary>三角面数量上限：10,000,000。</summary>
    public int MaximumTriangleCount => 10_000_000;

    public void EnsureAvailable(long allocationBytes, long futureDisplayBytes = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(allocationBytes);
        ArgumentOutOfRangeException.ThrowIfNegative(futureDisplayBytes);
        // checked turns an overflowing sum of the two byte counts into an OverflowException
        // instead of a negative request.
        _budget.EnsureAvailable(checked(allocationBytes + futureDisplayBytes), "Model");
    }

    /// <summary>资源入场检查；失败时 failure 为预算失败原因。</summary>
    public bool TryEnsureAvailable(
        long allocationBytes,
        out string? failure,
        long futureDisplayBytes = 0)
    {
        var ok = TryEnsureResources(allocationBytes, out var budgetFailure, futureDisplayBytes);
        // Only the text of the budget reason is exposed, and it stays null on success.
        failure = budgetFailure?.Reason.ToString();
        return ok;
    }

    /// <summary>资源入场检查；失败时返回原始的预算异常。</summary>
    public bool TryEnsureResources(
        long allocationBytes,
        out ResourceBudgetException? failure,
        long futureDisplayBytes = 0)
    {
        try
        {
            // Only ResourceBudgetException becomes a false result. Negative arguments and overflow
            // still throw.
            EnsureAvailable(allocationBytes, futureDisplayBytes);
            failure = null;
            return true;
        }
        catch (ResourceBudgetException exception)
        {
            failure = exception;
            return false;
        }
    }

    /// <summary>显示暂存字节估算：每个三角面 3 个顶点、每顶点 36 B、两份拷贝。</summary>
    public static long EstimateDisplayStagingBytes(int triangles) =>
        checked((long)triangles * 3L * 36L * 2L);
}
