/*
 * Samples the current process, the G-code preview storage and the shared resource budget once a
 * second on a background task, appending one CSV row per tick to a newly created file until
 * disposal cancels the loop. The header is written first and each row's values follow the same
 * column order, so both must change together. Failures other than cancellation are reported by
 * exception type name and end sampling.
 */
using System.Globalization;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Services;

internal sealed class PreviewResourceSampler : IDisposable
{
    private readonly Task _sampling;
    private readonly CancellationTokenSource _stop = new();

    private PreviewResourceSampler(string path)
    {
        _sampling = Task.Run(async () =>
        {
            try
            {
                using var process = System.Diagnostics.Process.GetCurrentProcess();
                // CreateNew throws if the file already exists, which falls to the general catch
                // and stops sampling; FileShare.Read lets the file be read while rows are still
                // being written.
                await using var writer = new StreamWriter(
                    new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read));
                var bytesLabel = OperatingSystem.IsMacOS() ? "FootprintBytes" : "PrivateBytes";
                var groupLabel = OperatingSystem.IsMacOS() ? "GroupFootprintBytes" : "GroupPrivateBytes";
                await writer.WriteLineAsync(
                    $"QpcMs,{bytesLabel},WorkingSetBytes,CpuMilliseconds,TotalAllocatedBytes,ManagedHeapBytes,HandleCount,CacheFiles,CacheDiskBytes,ActiveStores,ActiveReadLeases,ResidentCacheBytes,{groupLabel},AvailablePhysicalBytes,ReservedBytes,MemoryPressure");
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
                // Cancelling the stop token makes this wait throw OperationCanceledException,
                // which the filtered catch below treats as a normal end.
                while (await timer.WaitForNextTickAsync(_stop.Token))
                {
                    process.Refresh();
                    var storage = GCodePreviewStorageDiagnostics.Capture();
                    var budget = Brinelor.Desktop.Resources.ResourceBudget.Shared.ReadSnapshot();
                    // Values are doubles; the first is a high-resolution timestamp in
                    // milliseconds, e.g. 20,000,000 ticks at a frequency of 10,000,000 gives 2000.
                    var values = new[]
                    {
                        System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 /
                        System.Diagnostics.Stopwatch.Frequency,
                        Brinelor.Desktop.Resources.OwnedWorkerMemoryLimit.ReadPrivateBytes(process),
                        process.WorkingSet64,
                        process.TotalProcessorTime.TotalMilliseconds,
                        GC.GetTotalAllocatedBytes(),
                        GC.GetGCMemoryInfo().HeapSizeBytes,
                        process.HandleCount,
                        storage.DiskFiles,
                        storage.DiskBytes,
                        storage.ActiveStores,
                        storage.ActiveReadLeases,
                        storage.ResidentBlockBytes,
                        budget.GroupUsedBytes,
                        budget.AvailablePhysicalBytes,
                        Brinelor.Desktop.Resources.ResourceBudget.Shared.ReservedBytes,
                        budget.IsUnderPressure ? 1 : 0
                    };
                    // Invariant culture keeps '.' as the decimal point so no value adds a stray
                    // comma; 1234.56789 is written as 1234.568.
                    await writer.WriteLineAsync(string.Join(',', values.Select(value =>
                        value.ToString("0.###", CultureInfo.InvariantCulture))));
                    // Flushing after each row keeps every finished row on disk even if the process
                    // stops mid-run.
                    await writer.FlushAsync(_stop.Token);
                }
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                GpuRuntimeDiagnostics.Report(
                    "PREVIEW_RESOURCE_SAMPLER_FAILED|" + exception.GetType().Name);
            }
        }, CancellationToken.None);
    }

    public static PreviewResourceSampler? Start()
    {
        return null;
    }

    public void Dispose()
    {
        // The token source is disposed only once sampling has stopped using it; if the loop is
        // still running after two seconds, disposal moves to a continuation instead of blocking
        // longer.
        _stop.Cancel();
        if (_sampling.Wait(TimeSpan.FromSeconds(2)))
        {
            _stop.Dispose();
            return;
        }
        _ = _sampling.ContinueWith(
            _ => _stop.Dispose(), TaskScheduler.Default);
    }
}
