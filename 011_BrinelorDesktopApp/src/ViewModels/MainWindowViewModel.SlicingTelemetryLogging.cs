/*
 * Main window view model helpers used around slicing: recording a saved project in the
 * recent-projects list, returning a queued job to the ledger after a background reload fails, and
 * writing one telemetry line per slicing report to the application log. Each helper catches only a
 * narrow set of exceptions, so a bookkeeping fault is reported or dropped instead of ending the
 * slicing flow. The two private enums name gallery download destinations and simplified-mode
 * toggles for the class.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Devices;
using TorviNia.HostContracts;
using TorviNia.AiClient;
using TorviNia.Geometry;
using TorviNia.Importing;
using PriraFen.Core.Printers.Calibration;
using PriraFen.Core.Printers.Filament;
using PriraFen.Modeling;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    private enum GalleryDownloadTarget
    {
        LocalLibrary,
        Slicing,
        Design
    }

    private enum SimplifiedToggle
    {
        Infill,
        Support,
        Brim
    }

    private async Task RecordRecentSlicingProjectAsync(string path, CancellationToken cancellationToken = default)
    {
        try
        {
            // Counts objects across all plates, not plates: two plates holding 3 and 1 objects
            // record 4. With no workspace snapshot the count is 0.
            var plateCount = WorkspaceSnapshot?.Plates.Sum(plate => plate.ObjectCount) ?? 0;
            ReplaceRecentSlicingProjects(await _recentSlicingProjectStore.RecordAsync(path, plateCount, cancellationToken));
        }
        catch (Exception ex) when (ex is IOException or
            UnauthorizedAccessException or
            InvalidDataException or
            ArgumentOutOfRangeException)
        {
            // Only I/O, permission, bad-data and out-of-range faults become a localized status,
            // with the current status text and the error description as arguments; any other
            // exception still propagates to the caller.
            SetLocalizedStatus(
                "Notification.RecentSlicingIndexFailed",
                true,
                _statusMessage,
                DesktopErrorPresentation.CreateMessage(ex));
        }
    }

    private async Task ReturnSlicingJobAfterBackgroundReloadFailureAsync(string jobId, string message, string messageCode)
    {
        try
        {
            // CancellationToken.None means the return is attempted even if the caller was
            // cancelled. The locked print target's protocol is sent, or an empty string when no
            // target is locked. An InvalidOperationException from the ledger is swallowed.
            await _jobLedgerStore.ReturnQueuedDispatchAsync(
                jobId,
                LockedPrintTarget?.Selection.Protocol.ToString() ?? string.Empty,
                null,
                message,
                CancellationToken.None,
                messageCode);
        }
        catch (InvalidOperationException)
        {
        }
    }

    private async Task LogSlicingTelemetryAsync(
        SlicingTelemetryReport report,
        string level,
        string eventName)
    {
        try
        {
            // Job id and diagnostic directory come from the result when one exists, otherwise from
            // a SlicingJobException; other exceptions leave both empty. The long cast truncates
            // the duration, so 1534.9 ms logs as durationMs=1534.
            var jobId = report.Result?.JobId ?? (report.Exception as SlicingJobException)?.JobId ?? string.Empty;
            var diagnostics = report.Result?.DiagnosticDirectory ??
                (report.Exception as SlicingJobException)?.DiagnosticDirectory ?? string.Empty;
            var message =
                $"attempt={report.AttemptId}; job={jobId}; stage={report.Stage}; " +
                $"durationMs={(long)report.Duration.TotalMilliseconds}; diagnostics={diagnostics}";
            await _applicationLogService.WriteAsync(level, eventName, message).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Slicing telemetry is best-effort. Never turn a log-file fault into a slicing failure.
        }
    }
}
