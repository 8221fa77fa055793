/*
 * Tracks live segment stores through weak references in a process-wide table and adds up their
 * resource snapshots for the UI. Track gives each new store an increasing id and prunes collected
 * or closed entries on every 64th call. Capture walks the table, removes entries it cannot read
 * and sums the rest into one record.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// 3D G-code preview 的 UI 可用存储资源快照。
/// </summary>
/// <param name="ActiveStores">仍活跃的 segment store 数。</param>
/// <param name="ActiveReadLeases">当前流式读取租约数。</param>
/// <param name="ResidentBlockBytes">仍驻留内存的 block 字节数。</param>
/// <param name="DiskBytes">本进程拥有磁盘文件的字节数。</param>
/// <param name="DiskFiles">本进程拥有磁盘文件数。</param>
public sealed record GCodePreviewStorageResources(
    int ActiveStores,
    int ActiveReadLeases,
    long ResidentBlockBytes,
    long DiskBytes,
    int DiskFiles);

/// <summary>
/// 聚合当前进程中仍存活的 G-code preview 存储。
/// </summary>
public static class GCodePreviewStorageDiagnostics
{
    /// <summary>
    /// Weak references let stores be collected without the diagnostics table keeping them alive;
    /// keys come from _identity.
    /// </summary>
    private static readonly ConcurrentDictionary<long, WeakReference<GCodeSegmentStore>> Stores = new();
    private static long _identity;

    internal static void Track(GCodeSegmentStore store)
    {
        // Interlocked increment gives each call a unique key even when calls run in parallel, so
        // TryAdd does not collide.
        long identity = System.Threading.Interlocked.Increment(ref _identity);
        Stores.TryAdd(identity, new WeakReference<GCodeSegmentStore>(store));
        // 偶发清理死引用，避免 weak-reference 表持续增长。
        if ((identity & 63) != 0)
            return;

        // Pruning runs only when the id is a multiple of 64, such as 64 or 128;
        // ConcurrentDictionary allows removal while it is being enumerated.
        foreach (KeyValuePair<long, WeakReference<GCodeSegmentStore>> pair in Stores)
        {
            if (!pair.Value.TryGetTarget(out GCodeSegmentStore alive) || alive.IsClosed)
                Stores.TryRemove(pair.Key, out _);
        }
    }

    /// <summary>
    /// 采集当前活跃 store 的摘要快照；无法采集的 store 会从表中移除。
    /// </summary>
    public static GCodePreviewStorageResources Capture()
    {
        int storeCount = 0;
        int activeReadLeases = 0;
        int diskFiles = 0;
        long residentBlockBytes = 0;
        long diskBytes = 0;
        foreach (KeyValuePair<long, WeakReference<GCodeSegmentStore>> pair in Stores)
        {
            // A store that fails TryCaptureResources is treated like a collected one: its entry is
            // removed and it is not counted.
            if (!pair.Value.TryGetTarget(out GCodeSegmentStore store) ||
                !store.TryCaptureResources(out GCodePreviewStorageResources resources))
            {
                Stores.TryRemove(pair.Key, out _);
                continue;
            }

            // ActiveStores counts only stores that produced a snapshot; the per-store ActiveStores
            // value is not summed.
            storeCount++;
            activeReadLeases += resources.ActiveReadLeases;
            diskFiles += resources.DiskFiles;
            residentBlockBytes += resources.ResidentBlockBytes;
            diskBytes += resources.DiskBytes;
        }

        // Arguments follow the record's declared order, with residentBlockBytes before diskBytes
        // and diskFiles last.
        return new GCodePreviewStorageResources(storeCount,
            activeReadLeases, residentBlockBytes, diskBytes, diskFiles);
    }
}

/// <summary>
/// G-code 线段存储资源快照。
/// </summary>
/// <param name="SegmentCount">线段总数。</param>
/// <param name="BlockCount">当前存储块数量。</param>
/// <param name="ResidentBytes">驻留块总字节数。</param>
/// <param name="DiskBytes">磁盘溢出文件字节数。</param>
/// <param name="UsesDisk">是否启用磁盘溢出。</param>
public sealed record GCodeStorageStatistics(
    int SegmentCount,
    int BlockCount,
    long ResidentBytes,
    long DiskBytes,
    bool UsesDisk);
