/*
 * Sends slicing successes, slicing failures and desktop crashes to a Countly server, and starts
 * SDK setup in the background as soon as the service is constructed. Until setup finishes, each
 * report is held as a deferred delegate in a bounded queue, which InitializeAsync drains once the
 * session has begun. After that, reports start immediately and are tracked until they complete.
 * StopAsync gives setup, the outstanding reports and the session end a few seconds each, and it
 * swallows every error so telemetry cannot break shutdown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CountlySDK;
using CountlySDK.CountlyCommon;
using CountlySDK.Entities;
using Countly = CountlySDK.Countly;
using Brinelor.Desktop.Update.Core;

namespace Brinelor.Desktop.App.Services;

internal sealed class CountlySlicingTelemetryService : ISlicingTelemetryService, IDesktopCrashTelemetryService
{
    /// <summary>
    /// Cap on reports held while setup is pending. Reports beyond it are dropped rather than
    /// blocking the caller.
    /// </summary>
    private const int MaximumPendingReports = 64;
    private static readonly TimeSpan ShutdownFlushTimeout = TimeSpan.FromSeconds(3);
    private readonly string _installRoot;
    private readonly SlicingTelemetryOptions? _options;
    private readonly ConcurrentQueue<Func<Task>> _pendingReports = new();
    /// <summary>
    /// Holds reports started after setup, keyed by an increasing id, so StopAsync can wait for
    /// them. Each entry removes itself when its task completes.
    /// </summary>
    private readonly ConcurrentDictionary<long, Task> _inFlightReports = new();
    private readonly Task<bool> _initializationTask;
    /// <summary>
    /// Read without a lock on reporting threads. It is set only after the session has begun.
    /// </summary>
    private volatile bool _isInitialized;
    /// <summary>
    /// Reserves queue slots. It can briefly exceed the cap inside EnqueueOrRun before being rolled
    /// back.
    /// </summary>
    private int _pendingReportCount;
    private long _nextReportId;

    public CountlySlicingTelemetryService(UpdatePaths updatePaths)
        : this(updatePaths, SlicingTelemetryOptions.FromEnvironment())
    {
    }

    internal CountlySlicingTelemetryService(UpdatePaths updatePaths, SlicingTelemetryOptions? options)
    {
        _installRoot = updatePaths.Root;
        _options = options;
        // Started here but not awaited, so construction returns at once. With null options the
        // task completes with false, and queued reports are never sent.
        _initializationTask = InitializeAsync();
    }

    internal Task<bool> InitializationTask => _initializationTask;

    public void ReportSuccess(SlicingTelemetryReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // The payload is built on the caller's thread at report time, before any queuing, so its
        // values reflect the moment of the report.
        var values = SlicingTelemetryPayloadBuilder.Build(report, _installRoot);

        EnqueueOrRun(async () =>
        {
            var segmentation = CreateSegmentation(values);
            await CountlyBase.RecordEvent("Slicing Success", 1, segmentation).ConfigureAwait(false);
        });
    }

    public void ReportFailure(SlicingTelemetryReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var values = SlicingTelemetryPayloadBuilder.Build(report, _installRoot);

        EnqueueOrRun(async () =>
        {
            // Example: stage "Export" with no failure_type gives the name
            // "SlicingFailure/Export/SliceFailure".
            var failureType = values.GetValueOrDefault("failure_type", "SliceFailure");
            var stage = values.GetValueOrDefault("stage", "Unknown");
            var errorName = "SlicingFailure/" + stage + "/" + failureType;
            var detail = SlicingTelemetryPayloadBuilder.BuildFailureDetail(report);
            var segmentation = new Dictionary<string, string>(values, StringComparer.Ordinal);
            // Failures are recorded as exceptions rather than events, with false as the last
            // argument; ReportCrash passes report.IsFatal in that position.
            await CountlyBase.RecordException(
                    SlicingTelemetryPayloadBuilder.SanitizeValue(errorName),
                    detail,
                    segmentation,
                    false)
                .ConfigureAwait(false);
        });
    }

    public void ReportCrash(DesktopCrashTelemetryReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Checked up front because both the payload builder and the exception detail dereference
        // it.
        ArgumentNullException.ThrowIfNull(report.Exception);
        var values = DesktopCrashTelemetryPayloadBuilder.Build(report, _installRoot);

        EnqueueOrRun(async () =>
        {
            var exceptionType = values.GetValueOrDefault("exception_type", "Exception");
            var source = values.GetValueOrDefault("source", "Unknown");
            var errorName = "DesktopCrash/" + source + "/" + exceptionType;
            var detail = DesktopCrashTelemetryPayloadBuilder.BuildExceptionDetail(report.Exception);
            var segmentation = new Dictionary<string, string>(values, StringComparer.Ordinal);
            await CountlyBase.RecordException(
                    SlicingTelemetryPayloadBuilder.SanitizeValue(errorName),
                    detail,
                    segmentation,
                    report.IsFatal)
                .ConfigureAwait(false);
        });
    }

    public async Task StopAsync()
    {
        try
        {
            // Each of the three waits has its own 3-second budget, so shutdown can take up to
            // about nine seconds.
            await _initializationTask.WaitAsync(ShutdownFlushTimeout).ConfigureAwait(false);
            // Setup failed or options were absent, so there is no session to end.
            if (!_isInitialized)
            {
                return;
            }

            // Snapshot of the reports started so far. Reports started after this line are not
            // waited for.
            var inFlightReports = _inFlightReports.Values.ToArray();
            if (inFlightReports.Length > 0)
            {
                await Task.WhenAll(inFlightReports).WaitAsync(ShutdownFlushTimeout).ConfigureAwait(false);
            }

            await Countly.Instance.SessionEnd().WaitAsync(ShutdownFlushTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    private async Task<bool> InitializeAsync()
    {
        if (_options is null)
        {
            return false;
        }

        try
        {
            CountlyBase.IsLoggingEnabled = false;
            CountlyConfig config = new CountlyConfig
            {
                serverUrl = _options.ServerUrl,
                appKey = _options.AppKey,
                appVersion = GetAppVersion(),
                developerProvidedDeviceId = GetOrCreateAnonymousDeviceId(),
                givenConsent = new Dictionary<CountlyBase.ConsentFeatures, bool>
                {
                    [CountlyBase.ConsentFeatures.Sessions] = true,
                    [CountlyBase.ConsentFeatures.Events] = true,
                    [CountlyBase.ConsentFeatures.Crashes] = true,
                    [CountlyBase.ConsentFeatures.Location] = false,
                    [CountlyBase.ConsentFeatures.Users] = false
                }
            };
            config.DisableLocation();

            await Countly.Instance.Init(config).ConfigureAwait(false);
            await Countly.Instance.SessionBegin().ConfigureAwait(false);
            _isInitialized = true;

            // _isInitialized is already true, so new reports bypass the queue while this loop
            // drains the earlier ones in order, one at a time.
            while (_pendingReports.TryDequeue(out var pendingReport))
            {
                Interlocked.Decrement(ref _pendingReportCount);
                await RunSafelyAsync(pendingReport).ConfigureAwait(false);
            }

            return true;
        }
        catch
        {
            // Any SDK or device-id failure leaves _isInitialized false, so later reports keep
            // filling the queue up to the cap.
            return false;
        }
    }

    private void EnqueueOrRun(Func<Task> report)
    {
        if (_isInitialized)
        {
            TrackReport(report);
            return;
        }

        // The increment comes first so a slot is reserved atomically. With 64 reports queued, a
        // 65th caller sees 65, rolls the count back to 64 and its report is dropped.
        if (Interlocked.Increment(ref _pendingReportCount) <= MaximumPendingReports)
        {
            _pendingReports.Enqueue(report);
            return;
        }

        Interlocked.Decrement(ref _pendingReportCount);
    }

    private void TrackReport(Func<Task> report)
    {
        var reportId = Interlocked.Increment(ref _nextReportId);
        var task = RunSafelyAsync(report);
        // The task is stored before the continuation is attached, so even a task that has already
        // finished is removed only after it was added.
        _inFlightReports[reportId] = task;
        // The dictionary and the id are passed as state instead of being captured in a closure.
        task.ContinueWith(
            (completedTask, state) =>
            {
                var (reports, id) = ((ConcurrentDictionary<long, Task> Reports, long ReportId))state!;
                reports.TryRemove(id, out _);
            },
            (_inFlightReports, reportId),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Swallows every exception, so one failing report cannot fault the drain loop or the
    /// Task.WhenAll in StopAsync.
    /// </summary>
    private static async Task RunSafelyAsync(Func<Task> report)
    {
        try
        {
            await report().ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private static Segmentation CreateSegmentation(IReadOnlyDictionary<string, string> values)
    {
        var segmentation = new Segmentation();
        foreach (var (key, value) in values)
        {
            segmentation.Add(key, value);
        }

        return segmentation;
    }

    private static string GetAppVersion()
    {
        var assemblyName = typeof(CountlySlicingTelemetryService).Assembly.GetName();
        var informationalVersion = typeof(CountlySlicingTelemetryService).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        return informationalVersion ?? assemblyName.Version?.ToString() ?? "unknown";
    }

    /// <summary>
    /// Reuses a GUID stored under local application data so the device id stays the same across
    /// runs. A missing or unparsable file is replaced with a new GUID. Exceptions other than the
    /// two caught here reach InitializeAsync and make setup fail.
    /// </summary>
    private static string GetOrCreateAnonymousDeviceId()
    {
        var telemetryDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brinelor Desktop Global",
            "telemetry");
        var idPath = Path.Combine(telemetryDirectory, "device-id.txt");

        try
        {
            if (File.Exists(idPath))
            {
                var existing = File.ReadAllText(idPath).Trim();
                if (Guid.TryParse(existing, out _))
                {
                    return existing;
                }
            }

            Directory.CreateDirectory(telemetryDirectory);
            var id = Guid.NewGuid().ToString("D");
            File.WriteAllText(idPath, id);
            return id;
        }
        catch (IOException)
        {
            // If the file cannot be read or written, a fresh GUID is used for this run only, so
            // the device appears new each time.
            return Guid.NewGuid().ToString("D");
        }
        catch (UnauthorizedAccessException)
        {
            return Guid.NewGuid().ToString("D");
        }
    }
}
