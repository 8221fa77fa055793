using System.Diagnostics;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// The selected template's current parameter values, keyed by parameter id, in the contract
    /// form the validator, exporter and CAD preview take.
    /// </summary>
    private IReadOnlyDictionary<string, TemplateParameterValue> GetDesignTemplateParameterValues() =>
        DesignTemplateParameters.ToDictionary(parameter => parameter.Id, parameter => parameter.ToContractValue(), StringComparer.Ordinal);

    /// <summary>
    /// Rebuilds the filtered library list from the loaded items whose name contains the search
    /// text (ignoring case); a blank search shows every item.
    /// </summary>
    private void ApplyLibraryFilter()
    {
        var search = LibrarySearch.Trim();
        FilteredLibraryItems.Clear();
        foreach (var item in LibraryItems)
        {
            if (search.Length == 0 || item.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
            {
                FilteredLibraryItems.Add(item);
            }
        }
    }

    /// <summary>
    /// Reloads the local job ledger: active jobs (queued or submitting) fill the queue list, all
    /// others the history list, newest first as the store returns them; their counts and the
    /// device-scoped lists follow.
    /// </summary>
    private async Task RefreshJobLedgerAsync(CancellationToken cancellationToken)
    {
        var jobs = await _jobLedgerStore.LoadAsync(cancellationToken);
        QueueJobs.Clear();
        HistoryJobs.Clear();
        foreach (var job in jobs)
        {
            (job.IsActive ? QueueJobs : HistoryJobs).Add(job);
        }

        RefreshJobTextPresentation();
        RefreshDeviceScopedJobs();
    }

    /// <summary>
    /// USB print timer tick: the elapsed time since the print started, as hours, minutes and
    /// seconds.
    /// </summary>
    private void UpdateUsbPrintDuration(object? sender, EventArgs e) =>
        UsbPrintElapsed = (DateTimeOffset.UtcNow - _usbPrintStarted).ToString(@"hh\:mm\:ss");

    private void ClearManagedPrinterMutationStatus()
    {
        _managedPrinterMutationMessage = DesktopDisplayMessage.Raw(string.Empty);
        ManagedPrinterMutationStatus = string.Empty;
    }

    /// <summary>
    /// Marks a USB ledger job failed with the given message and code; a ledger that cannot be
    /// written is only traced, so the print result shown to the user is kept.
    /// </summary>
    private async Task TryFailLedgerJobAsync(string jobId, string message, string messageCode)
    {
        try
        {
            await _jobLedgerStore.CompleteDispatchAsync(
                jobId, false, "LegacyRepRapUsb", null, message, CancellationToken.None, messageCode);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Trace.TraceWarning("Print job ledger update failed: {0}", exception.Message);
        }
    }

    private void ReportAutoSaveFailure(Exception exception, string source) =>
        DesktopCrashTelemetryReporter.ReportBestEffort(_crashTelemetryService, source, exception);

    /// <summary>Deletes the selected workspace objects, in the form of DeleteSelectedModifier.</summary>
    private void DeleteSelectedWorkspaceObjects() =>
        ApplyWorkspaceOperation(() => _workspaceService.DeleteSelected(), "Workspace.Operation.Deleted");
}
