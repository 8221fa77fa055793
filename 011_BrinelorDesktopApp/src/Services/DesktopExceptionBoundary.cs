using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Threading;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.App.Services;

/// <summary>
/// Captures unhandled failures from the .NET and Avalonia runtimes as one bounded incident record.
/// </summary>
internal sealed class DesktopExceptionBoundary : IDisposable
{
    /// <summary>
    /// Upper bound for telemetry flushing at fatal exit, so shutdown is never held by delivery.
    /// </summary>
    private static readonly TimeSpan FatalFlushTimeout = TimeSpan.FromSeconds(3);
    private readonly Content.DesktopApplicationLogService _applicationLog;
    private readonly IDesktopCrashTelemetryService _crashTelemetry;
    private readonly Action<string, string, string> _saveIncident;
    /// <summary>
    /// Weak keys let reported exceptions be collected while still preventing one exception from
    /// being reported twice by several hooks.
    /// </summary>
    private readonly ConditionalWeakTable<Exception, object> _reportedExceptions = [];
    private readonly object _reportedGate = new();
    private int _registered;

    /// <param name="applicationLog">Host-owned log stored beside the active desktop installation.</param>
    /// <param name="crashTelemetry">Sender for bounded crash dimensions.</param>
    /// <param name="saveIncident">Test-only incident sink. Production incidents are display-only.</param>
    public DesktopExceptionBoundary(
        Content.DesktopApplicationLogService applicationLog,
        IDesktopCrashTelemetryService crashTelemetry,
        Action<string, string, string>? saveIncident = null)
    {
        _applicationLog = applicationLog ?? throw new ArgumentNullException(nameof(applicationLog));
        _crashTelemetry = crashTelemetry ?? throw new ArgumentNullException(nameof(crashTelemetry));
        // Without a sink, incidents are dropped silently.
        _saveIncident = saveIncident ?? ((_, _, _) => { });
    }

    /// <summary>
    /// Presents a business failure left unobserved by a long-lived view model.
    /// Programming errors remain visible through the global hook instead.
    /// </summary>
    public Action<Exception>? RecoverableFailurePresenter { get; set; }

    /// <summary>Registers the three supported fatal and non-fatal exception surfaces once.</summary>
    public void Register()
    {
        // Exchange makes registration idempotent and safe across threads; a second call adds no
        // duplicate handlers.
        if (Interlocked.Exchange(ref _registered, 1) != 0)
            return;

        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_OnUnhandledException;
        TaskScheduler.UnobservedTaskException += TaskScheduler_OnUnobservedTaskException;
        Dispatcher.UIThread.UnhandledException += Dispatcher_OnUnhandledException;
    }

    /// <summary>Reports a failed critical operation while the application may continue running.</summary>
    public void ReportSevere(
        string source,
        Exception exception,
        IReadOnlyDictionary<string, string>? context = null)
    {
        Report(source, "Error", isFatal: false, exception, context);
    }

    /// <summary>Reports a process-terminating failure before its fixed telemetry batch is flushed.</summary>
    public void ReportFatal(
        string source,
        Exception exception,
        IReadOnlyDictionary<string, string>? context = null)
    {
        Report(source, "Fatal", isFatal: true, exception, context);
    }

    /// <summary>Gives a live Countly sender a bounded chance to flush fixed dimensions.</summary>
    public async Task FlushFatalAsync()
    {
        // Only senders that also implement the slicing telemetry interface can be stopped and
        // flushed; others are skipped.
        if (_crashTelemetry is not ISlicingTelemetryService sender)
            return;

        try
        {
            await sender.StopAsync().WaitAsync(FatalFlushTimeout).ConfigureAwait(false);
        }
        catch
        {
            // Exit must not wait indefinitely for diagnostic delivery.
        }
    }

    /// <summary>Unregisters all hooks so tests and short-lived runtimes do not accumulate handlers.</summary>
    public void Dispose()
    {
        // Only unregisters if registered, so Dispose is safe to call twice or without Register.
        if (Interlocked.Exchange(ref _registered, 0) == 0)
            return;

        AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_OnUnhandledException;
        TaskScheduler.UnobservedTaskException -= TaskScheduler_OnUnobservedTaskException;
        Dispatcher.UIThread.UnhandledException -= Dispatcher_OnUnhandledException;
    }

    private void CurrentDomain_OnUnhandledException(
        object? sender,
        UnhandledExceptionEventArgs eventArgs)
    {
        // The runtime may report a non-Exception object; a substitute keeps reporting uniform.
        var exception = eventArgs.ExceptionObject as Exception
            ?? new InvalidOperationException("CLR reported a non-Exception unhandled failure.");
        Report(
            "AppDomain.UnhandledException",
            eventArgs.IsTerminating ? "Fatal" : "Error",
            eventArgs.IsTerminating,
            exception,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["is_terminating"] = eventArgs.IsTerminating ? "true" : "false"
            });

        // When the process is terminating, the handler blocks here so the telemetry batch gets its
        // bounded chance to flush before exit.
        if (eventArgs.IsTerminating)
            FlushFatalAsync().GetAwaiter().GetResult();
    }

    private void TaskScheduler_OnUnobservedTaskException(
        object? sender,
        UnobservedTaskExceptionEventArgs eventArgs)
    {
        // Faults made only of cancellations are observed without reporting, since cancellation is
        // an expected outcome.
        if (eventArgs.Exception.Flatten().InnerExceptions.All(exception =>
                exception is OperationCanceledException))
        {
            eventArgs.SetObserved();
            return;
        }

        // The task scheduler handler intentionally races normal garbage collection and finalizers,
        // so observing here avoids deferring a non-fatal diagnostic to an arbitrary later GC pass.
        Report(
            "TaskScheduler.UnobservedTaskException",
            "Error",
            isFatal: false,
            eventArgs.Exception,
            context: null);
        eventArgs.SetObserved();
    }

    private void Dispatcher_OnUnhandledException(
        object? sender,
        DispatcherUnhandledExceptionEventArgs eventArgs)
    {
        // Dispatcher cancellations are logged locally and handled, never reported as incidents.
        if (eventArgs.Exception is OperationCanceledException)
        {
            TryWriteLocalLog("Information", "DispatcherOperationCancelled", "Unhandled cancellation was observed.");
            eventArgs.Handled = true;
            return;
        }

        var recoverable = IsRecoverableDispatcherException(eventArgs.Exception);
        Report(
            "Avalonia.Dispatcher.UnhandledException",
            recoverable ? "Error" : "Fatal",
            isFatal: !recoverable,
            eventArgs.Exception,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["dispatcher_recovered"] = recoverable ? "true" : "false"
            });

        // Only recoverable failures are marked handled; others are left to end the application.
        eventArgs.Handled = recoverable;
        // The recovered detached-control case is recorded but not shown, as only business failures
        // reach the presenter.
        if (!recoverable || !IsBusinessFailure(eventArgs.Exception))
            return;

        try
        {
            // A presenter failure is logged by type name only and swallowed, so presenting cannot
            // raise a new dispatcher failure.
            RecoverableFailurePresenter?.Invoke(eventArgs.Exception);
        }
        catch (Exception exception)
        {
            TryWriteLocalLog(
                "Warning",
                "RecoverableFailurePresentationFailed",
                exception.GetType().Name);
        }
    }

    // Programming defects remain fatal even when Dispatcher is the observing surface. Business
    // failures can terminate asynchronous workers silently before Avalonia sees them, so the boundary
    // both records the incident and asks the long-lived view model to present it. Cancellation stays
    // deliberately absent: cancellation means the user or an owner invalidated its own work.
    internal static bool IsRecoverableDispatcherException(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        return IsBusinessFailure(exception) ||
               exception is InvalidOperationException
               {
                   // Matched by exact message text, so a change to that wording in Avalonia stops
                   // this case from being treated as recoverable.
                   Message: "Target control is not attached to the visual tree"
               };
    }

    internal static bool IsBusinessFailure(Exception exception) =>
        exception is ResourceBudgetException or InvalidDataException or IOException or JsonException
            or UnauthorizedAccessException or CadOrdinaryGeometryBlockedException;

    private void Report(
        string source,
        string severity,
        bool isFatal,
        Exception exception,
        IReadOnlyDictionary<string, string>? context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        ArgumentNullException.ThrowIfNull(exception);
        // The first hook to see an exception reports it; later hooks seeing the same instance
        // return without writing.
        if (!TryMarkReported(exception))
            return;

        // The local log records the innermost exception, while the incident sink and telemetry
        // receive the full exception.
        var presented = exception.GetBaseException();
        try
        {
            // Sink failures are swallowed so the log and telemetry steps still run.
            _saveIncident(
            Content.DesktopApplicationLogService.SessionId,
            isFatal ? "FatalException" : "SevereException",
            $"{source}\n{exception}");
        }
        catch
        {
        }

        TryWriteLocalLog(
            severity,
            isFatal ? "FatalException" : "SevereException",
            $"{source} | {presented}");
        DesktopCrashTelemetryReporter.ReportBestEffort(
            _crashTelemetry,
            source,
            exception,
            context,
            severity,
            isFatal);
    }

    private bool TryMarkReported(Exception exception)
    {
        // The lock makes check-and-add atomic, since hooks can fire on different threads at once.
        lock (_reportedGate)
        {
            if (_reportedExceptions.TryGetValue(exception, out _))
                return false;

            _reportedExceptions.Add(exception, new object());
            return true;
        }
    }

    /// <summary>
    /// Records diagnostics before process-wide unhandled handling takes over. The bounded wait prevents
    /// a full log device from preventing fatal shutdown while preserving the normal single-writer path.
    /// </summary>
    private void TryWriteLocalLog(string level, string eventName, string detail)
    {
        try
        {
            // Waits at most 500 ms; a timeout or write failure is swallowed, so the log write may
            // still finish later in the background.
            _applicationLog
                .WriteAsync(level, eventName, detail)
                .WaitAsync(TimeSpan.FromMilliseconds(500))
                .GetAwaiter()
                .GetResult();
        }
        catch
        {
            // Exception reporting must not recurse or obscure the original failure.
        }
    }
}
