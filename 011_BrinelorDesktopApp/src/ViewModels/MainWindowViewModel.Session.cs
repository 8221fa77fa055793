using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// True while an update manager process holds the activation lease taken by
    /// TryBeginUpdateActivation and not yet released by EndUpdateActivation.
    /// </summary>
    public bool IsUpdateActivationPrepared => _updateActivationOwner.HasValue;

    /// <summary>Slicing settings of the current project changed since it was last saved or opened.</summary>
    public bool HasUnsavedSlicingProject => _hasUnsavedSlicingProjectSettings;

    private void ClearSlicingFailurePresentation()
    {
        SetSlicingFailureMessage(DesktopDisplayMessage.Empty);
        SetSlicingFailureDetails(DesktopDisplayMessage.Empty);
    }

    /// <summary>
    /// Writes one application log entry; as the other log writers here, a log-file fault never
    /// turns into a failure of the operation being logged.
    /// </summary>
    private async Task TryWriteApplicationLogAsync(
        string level,
        string eventName,
        string detail,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await _applicationLogService.WriteAsync(level, eventName, detail, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The device page lists only the queue and history jobs sent to the selected managed printer
    /// (matched by its stable id); with no printer selected both lists are empty.
    /// </summary>
    private void RefreshDeviceScopedJobs()
    {
        var stableId = SelectedManagedPrinter?.StableId;
        DeviceQueueJobs.Clear();
        DeviceHistoryJobs.Clear();
        if (stableId is not null)
        {
            foreach (var job in QueueJobs.Where(job => string.Equals(job.TargetStableId, stableId, StringComparison.Ordinal)))
                DeviceQueueJobs.Add(job);
            foreach (var job in HistoryJobs.Where(job => string.Equals(job.TargetStableId, stableId, StringComparison.Ordinal)))
                DeviceHistoryJobs.Add(job);
        }
        OnPropertyChanged(nameof(DeviceQueueCountText));
        OnPropertyChanged(nameof(DeviceHistoryCountText));
    }

    /// <summary>
    /// Logs one slicing attempt: the sanitized telemetry values, and for a failure the redacted
    /// failure detail beneath them.
    /// </summary>
    private Task TryWriteSlicingLogAsync(string eventName, SlicingTelemetryReport report, string level)
    {
        var values = SlicingTelemetryPayloadBuilder.Build(report, AppContext.BaseDirectory);
        var detail = string.Join(";", values.Select(pair => pair.Key + "=" + pair.Value));
        var failure = SlicingTelemetryPayloadBuilder.BuildFailureDetail(report);
        return TryWriteApplicationLogAsync(
            level,
            eventName,
            failure.Length == 0 ? detail : detail + Environment.NewLine + failure);
    }
}
