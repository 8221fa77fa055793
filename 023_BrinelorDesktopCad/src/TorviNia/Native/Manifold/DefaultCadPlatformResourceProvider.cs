/*
 * Reports the machine's memory size, core count and a coarse performance tier, and captures a
 * point-in-time snapshot of process and managed-heap memory use. Each method queries the GC, the
 * runtime environment or the current process afresh on every call, so the class keeps no state and
 * needs no call order.
 */
using TorviNia.Core.Exporting;
using System;
using System.Diagnostics;

namespace TorviNia.Native.Manifold;

/// <summary>
/// Providuje informace o zařízení a aktuální spotřebě paměti procesu.
/// </summary>
public sealed class DefaultCadPlatformResourceProvider : ICadPlatformResourceProvider
{
    public CadDeviceProfile GetDeviceProfile()
    {
        // Only Android and iOS count as mobile; every other platform is reported as the Desktop
        // tier.
        bool isLikelyMobileDevice = OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();

        // Total memory is floored at 256 MiB. If the GC reports 100 MiB, the profile still says
        // 268435456 bytes. Mobile devices with 8 or more logical cores rank High, and fewer rank
        // Medium.
        return new CadDeviceProfile(
            TotalMemoryBytes: Math.Max(
                GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
                256L * 1024L * 1024L),
            CpuLogicalCores: Environment.ProcessorCount,
            PerformanceTier: isLikelyMobileDevice
                ? Environment.ProcessorCount >= 8
                    ? CadPerformanceTier.High
                    : CadPerformanceTier.Medium
                : CadPerformanceTier.Desktop,
            IsMobile: isLikelyMobileDevice);
    }

    public CadRuntimeResourceSnapshot CaptureRuntimeSnapshot()
    {
        // Process holds an OS handle, so the using declaration disposes it when the method
        // returns.
        using var currentProcess = Process.GetCurrentProcess();

        long processWorkingSet =
            currentProcess.WorkingSet64;

        long managedHeapBytes =
            GC.GetTotalMemory(forceFullCollection: false);

        GCMemoryInfo gcInfo = GC.GetGCMemoryInfo();
        // This estimates free memory as the GC's available total minus the working set, clamped at
        // zero. For example, 8 GiB minus 3 GiB gives 5 GiB, and a working set larger than the
        // total gives 0.
        long approximateAvailableBytes =
            Math.Max(gcInfo.TotalAvailableMemoryBytes - processWorkingSet, 0L);

        // Allocation headroom is always null here, and the low-memory flag is always false.
        return new CadRuntimeResourceSnapshot(
            ProcessAllocationHeadroomBytes: null,
            SystemAvailableMemoryBytes:
                approximateAvailableBytes,
            ProcessFootprintBytes: processWorkingSet,
            ManagedHeapBytes: managedHeapBytes,
            IsSystemLowMemory: false,
            CapturedAtUtc: DateTimeOffset.UtcNow);
    }
}
