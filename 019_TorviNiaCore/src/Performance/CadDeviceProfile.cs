/*
 * Describes a device by memory, logical cores, performance tier and mobility.
 */
namespace TorviNia.Core.Exporting;

public sealed record CadDeviceProfile(
    long TotalMemoryBytes,
    int CpuLogicalCores,
    CadPerformanceTier PerformanceTier,
    bool IsMobile);
