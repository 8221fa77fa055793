/*
 * Checks whether a Boolean operation and the later extraction of its result fit in memory by
 * comparing byte estimates against a budget. Each check fetches a fresh device profile and runtime
 * snapshot from the provider, so nothing is cached between calls. Estimates use saturating
 * arithmetic, so very large inputs stop at long.MaxValue and are refused instead of wrapping
 * around.
 */
namespace TorviNia.Core.Exporting;

public sealed record CadRuntimeResourceSnapshot(long? ProcessAllocationHeadroomBytes, long? SystemAvailableMemoryBytes, long ProcessFootprintBytes, long ManagedHeapBytes, bool IsSystemLowMemory, DateTimeOffset CapturedAtUtc);
public sealed record CadOperationPreflight(CadOperationDecision Decision, long NativeBudgetBytes, long EstimatedPeakBytes, string Reason);

public sealed class CadOperationResourceManager
{
    private const long MobileBudgetCap = 1024L * 1024L * 1024L;
    private const long DesktopBudgetCap = 8L * 1024L * 1024L * 1024L;
    private readonly ICadPlatformResourceProvider _provider;
    public CadOperationResourceManager(ICadPlatformResourceProvider provider) => _provider = provider ?? throw new ArgumentNullException(nameof(provider));

    public CadOperationPreflight CheckBooleanInput(long vertexCount, long triangleCount, int objectCount, double operationFactor)
    {
        var profile = _provider.GetDeviceProfile();
        var snapshot = _provider.CaptureRuntimeSnapshot();
        var budget = CalculateBudget(profile, snapshot);
        // Depth grows with the operation factor and with the log of the object count, and is never
        // below 1. For example, factor 1.5 with 3 objects gives ceil(1.5 + 2) = 4.
        var depth = Math.Max(1, (long)Math.Ceiling(operationFactor + Math.Log2(objectCount + 1)));
        // For example, 10,000 vertices and 20,000 triangles give 960,000 + 3,840,000 = 4,800,000
        // bytes, and depth 4 makes that 19,200,000.
        var estimate = SaturatingMultiply(SaturatingAdd(SaturatingMultiply(vertexCount, 96L), SaturatingMultiply(triangleCount, 192L)), depth);
        // Low system memory, or an estimate at 90% of the budget or more, denies the operation;
        // 70% or more only warns.
        var decision = snapshot.IsSystemLowMemory || estimate >= budget * 9 / 10 ? CadOperationDecision.Denied : estimate >= budget * 7 / 10 ? CadOperationDecision.Warning : CadOperationDecision.Allowed;
        return new(decision, budget, estimate, decision == CadOperationDecision.Denied ? "当前设备可用内存不足以安全执行该布尔运算。" : decision == CadOperationDecision.Warning ? "该操作较复杂，可能需要较长时间。" : "资源预检通过。");
    }
    public void EnsureResultExtractionAllowed(ulong vertexCount, ulong triangleCount)
    {
        var profile = _provider.GetDeviceProfile();
        var snapshot = _provider.CaptureRuntimeSnapshot();
        var budget = CalculateBudget(profile, snapshot);
        // Counts above long.MaxValue are rejected here, before the signed casts below.
        if (vertexCount > long.MaxValue || triangleCount > long.MaxValue) throw new CadBooleanResourceException("布尔结果规模超过当前运行时可安全表示的范围，请简化模型后重试。");
        var vertices = (long)vertexCount;
        var indices = SaturatingMultiply((long)triangleCount, 3L);
        // Counts three index slots per triangle and adds a fixed 64 MiB, so the estimate is never
        // below 64 MiB.
        var estimate = SaturatingAdd(SaturatingAdd(SaturatingMultiply(vertices, 104L), SaturatingMultiply(indices, 16L)), 64L * 1024 * 1024);
        if (snapshot.IsSystemLowMemory || estimate >= budget * 9 / 10)
        {
            throw new CadBooleanResourceException($"布尔结果包含 {triangleCount:N0} 个三角面，当前设备没有足够内存安全提取结果。请简化模型后重试。");
        }
    }
    private static long CalculateBudget(CadDeviceProfile profile, CadRuntimeResourceSnapshot snapshot)
    {
        var cap = profile.IsMobile ? MobileBudgetCap : DesktopBudgetCap;
        // Prefers process headroom, then system available memory, then total memory minus the
        // process footprint, floored at zero.
        var headroom = snapshot.ProcessAllocationHeadroomBytes ?? snapshot.SystemAvailableMemoryBytes ?? Math.Max(profile.TotalMemoryBytes - snapshot.ProcessFootprintBytes, 0L);
        var fraction = profile.IsMobile ? 0.4 : 0.5;
        // For example, 2 GiB of headroom on desktop gives 1 GiB, while 100 MiB on mobile gives 40
        // MiB, which is raised to the 64 MiB floor.
        return Math.Max(64L * 1024L * 1024L, Math.Min(cap, (long)(headroom * fraction)));
    }
    private static long SaturatingMultiply(long value, long factor)
    {
        // Non-positive inputs count as zero bytes.
        if (value <= 0 || factor <= 0) return 0;
        return value <= long.MaxValue / factor ? value * factor : long.MaxValue;
    }
    private static long SaturatingAdd(long first, long second) => first <= long.MaxValue - second ? first + second : long.MaxValue;
}
