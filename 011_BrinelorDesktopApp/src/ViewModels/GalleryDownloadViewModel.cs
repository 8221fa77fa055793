/*
 * Runs a gallery download inside a dialog and maps its outcome to localized text. RunAsync opens
 * the dialog, calls a caller-supplied download delegate with a progress reporter and a
 * cancellation token, then calls a completion delegate, and shows the result as a stage message.
 * Progress reports can arrive on any thread, so they are moved to the UI thread. There they update
 * the percent, the stage and a throughput line, which a half-second timer also refreshes. A
 * generation counter and a local flag drop reports that come from a finished or superseded run.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class GalleryDownloadViewModel : ObservableObject
{
    private readonly IDesktopLocalizationService _texts;
    private readonly TimeProvider _time;
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Incremented by each RunAsync. A queued report whose captured generation no longer matches
    /// this value is ignored.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Set by the first "Receiving" report, so the rate and remaining-time figures leave out the
    /// authorizing phase.
    /// </summary>
    private long? _transferStarted;
    /// <summary>
    /// Latest progress. ApplyProgress, the timer tick and the end of a successful download all
    /// refresh the statistics from it.
    /// </summary>
    private DesktopGalleryDownloadProgress? _latest;

    public GalleryDownloadViewModel(
        IDesktopLocalizationService? texts = null,
        TimeProvider? time = null)
    {
        _texts = texts ?? ControlLanguageSubscription.ResolveTexts();
        _time = time ?? TimeProvider.System;
    }

    [ObservableProperty]
    private bool _isOpen;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isCancelling;

    [ObservableProperty]
    private bool _isIndeterminate;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private string _itemName = "";

    [ObservableProperty]
    private string _summary = "";

    [ObservableProperty]
    private string _stage = "";

    [ObservableProperty]
    private string _statistics = "";

    [ObservableProperty]
    private string _progressText = "";

    /// <summary>
    /// This property is computed, so every change to IsBusy is followed by an explicit
    /// OnPropertyChanged for it.
    /// </summary>
    public string ActionText => _texts[IsBusy ? "Common.Cancel" : "Common.Close"];

    public async Task RunAsync(
        DesktopGalleryItem item,
        bool openForSlicing,
        Func<IProgress<DesktopGalleryDownloadProgress>, CancellationToken, Task<DesktopGalleryDownloadResult>> download,
        Func<DesktopGalleryDownloadResult, CancellationToken, Task> completed,
        CancellationToken cancellationToken = default,
        string? openingSummaryKey = null)
    {
        // A call while the dialog is open returns silently. An idle dialog must be closed through
        // CancelOrClose before another run can start.
        if (IsOpen || IsBusy) return;
        long generation = ++_generation;
        // The linked source lets both the caller's token and Cancel() stop the run. The finally
        // block clears _cancellation before the source is disposed.
        using var outer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _cancellation = outer;
        IsOpen = IsBusy = true; IsCancelling = false; IsIndeterminate = true; Progress = 0;
        ProgressText = Statistics = "";
        ItemName = item.Name;
        Summary = _texts[openingSummaryKey ?? (openForSlicing ? "Gallery.Download.Slice" : "Gallery.Download.Save")];
        Stage = _texts["Gallery.Download.Authorizing"];
        _latest = null; _transferStarted = null;
        OnPropertyChanged(nameof(ActionText));
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) => RefreshStatistics();
        timer.Start();
        bool acceptingProgress = true;
        void AcceptProgress(DesktopGalleryDownloadProgress value)
        {
            // A posted call can run after the download has ended, which is why ApplyProgress
            // checks its guards again.
            if (Dispatcher.UIThread.CheckAccess()) ApplyProgress(value);
            else Dispatcher.UIThread.Post(() => ApplyProgress(value));
        }
        void ApplyProgress(DesktopGalleryDownloadProgress value)
        {
            if (!acceptingProgress || generation != _generation || !IsBusy) return;
            _latest = value;
            // The ??= keeps only the first receiving timestamp.
            if (value.Stage == "Receiving") _transferStarted ??= _time.GetTimestamp();
            Stage = _texts["Gallery.Download." + value.Stage];
            // For example, 3 MiB received of 12 MiB gives Progress 25 and "25%". A missing or zero
            // total shows an indeterminate bar with empty text.
            IsIndeterminate = value.TotalBytes is null or <= 0;
            Progress = value.TotalBytes is > 0 ? Math.Clamp(100.0 * value.BytesReceived / value.TotalBytes.Value, 0, 100) : 0;
            ProgressText = IsIndeterminate ? "" : $"{Progress:0}%";
            RefreshStatistics();
        }
        var reporter = new DownloadReporter(AcceptProgress);
        bool downloaded = false;
        try
        {
            var result = await download(reporter, outer.Token);
            // Late reports are shut off before _latest is overwritten, so a queued report cannot
            // replace the final figures.
            acceptingProgress = false;
            // Received equals total here, so the remaining time shows 00:00:00, provided a
            // receiving report set the start time.
            _latest = new DesktopGalleryDownloadProgress("Verifying", result.SizeBytes, result.SizeBytes);
            RefreshStatistics();
            timer.Stop();
            // From this point on, any cancellation or exception is reported as an import problem
            // rather than a download problem.
            downloaded = true;
            // A cancel that races with the end of the download still counts as a cancel.
            outer.Token.ThrowIfCancellationRequested();
            Progress = 100; ProgressText = "100%"; IsIndeterminate = openForSlicing;
            Summary = _texts.Format("Gallery.Download.Saved", result.Path);
            Stage = _texts[openForSlicing ? "Gallery.Download.Importing" : "Gallery.Download.Completed"];
            await completed(result, outer.Token);
            outer.Token.ThrowIfCancellationRequested();
            // Only slicing closes the dialog on success. Saving leaves it open, showing the saved
            // path.
            if (openForSlicing) IsOpen = false;
        }
        catch (OperationCanceledException) when (outer.IsCancellationRequested)
        {
            // This catch only applies when the linked token was actually cancelled. Any other
            // OperationCanceledException, such as a request timeout, reaches the general catch,
            // where it becomes the timeout message.
            Stage = _texts[downloaded ? "Gallery.Download.ImportCancelled" : "Gallery.Download.Cancelled"];
        }
        catch (Exception ex)
        {
            Stage = _texts.Format(downloaded ? "Gallery.Download.ImportFailed" : "Gallery.Download.Failed", FailureReason(ex));
        }
        finally
        {
            // Runs for every outcome. IsOpen is left as it is, so the final stage stays visible
            // until the user closes the dialog.
            acceptingProgress = false;
            timer.Stop();
            IsIndeterminate = IsCancelling = IsBusy = false;
            _cancellation = null; OnPropertyChanged(nameof(ActionText));
        }
    }

    private sealed class DownloadReporter(Action<DesktopGalleryDownloadProgress> report) : IProgress<DesktopGalleryDownloadProgress>
    {
        public void Report(DesktopGalleryDownloadProgress value) => report(value);
    }

    /// <summary>
    /// Does nothing when no run is active.
    /// </summary>
    public void Cancel() => _cancellation?.Cancel();

    [RelayCommand]
    private void CancelOrClose()
    {
        if (!IsBusy) { IsOpen = false; return; }
        // Repeated clicks while a cancel is in progress are ignored.
        if (IsCancelling) return;
        IsCancelling = true;
        Cancel();
    }

    private void RefreshStatistics()
    {
        var value = _latest;
        // Needs a known positive total and a transfer start time. Otherwise the previous
        // statistics text stays.
        if (value?.TotalBytes is not > 0 || _transferStarted is not { } started)
            return;
        double elapsedSeconds = _time.GetElapsedTime(started).TotalSeconds;
        double bytesPerSecond = elapsedSeconds > 0 ? value.BytesReceived / elapsedSeconds : 0;
        // The remaining time is capped at 31,536,000 seconds, which is 365 days.
        double remainingSeconds = bytesPerSecond > 0
            ? Math.Clamp((value.TotalBytes.Value - value.BytesReceived) / bytesPerSecond, 0, 31_536_000)
            : 0;
        var remaining = TimeSpan.FromSeconds(remainingSeconds);
        // For example, 30 MiB left at 1 MiB/s gives 30 s, shown as "00:00:30". Hours come from
        // TotalHours, so a value above 24 is shown in full.
        string estimatedRemaining = bytesPerSecond > 0
            ? $"{(int)remaining.TotalHours:00}:{remaining.Minutes:00}:{remaining.Seconds:00}"
            : "—";
        // Sizes are passed in MiB and the rate in KiB per second.
        Statistics = _texts.Format(
            "Gallery.Download.Statistics",
            value.BytesReceived / 1_048_576.0,
            value.TotalBytes.Value / 1_048_576.0,
            bytesPerSecond / 1024.0,
            estimatedRemaining);
    }

    /// <summary>
    /// HTTP patterns run from specific status codes to the generic case, and an
    /// HttpRequestException without a status becomes a network error. An InvalidOperationException
    /// is treated as denied only when its message contains the given text.
    /// </summary>
    private string FailureReason(Exception exception) => exception switch
    {
        HttpRequestException { StatusCode: HttpStatusCode.NotFound } => _texts["Gallery.Download.NotFound"],
        HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } => _texts["Gallery.Download.Denied"],
        HttpRequestException { StatusCode: { } status } => _texts.Format("Gallery.Download.HttpError", (int)status),
        HttpRequestException => _texts["Gallery.Download.NetworkError"],
        OperationCanceledException or TimeoutException => _texts["Gallery.Download.Timeout"],
        System.IO.InvalidDataException => _texts["Gallery.Download.InvalidData"],
        UnauthorizedAccessException => _texts["Gallery.Download.Permission"],
        System.IO.IOException => _texts["Gallery.Download.DiskError"],
        InvalidOperationException invalidOperation
            when invalidOperation.Message.Contains("服务器未提供有效的文件访问授权", StringComparison.Ordinal) =>
            _texts["Gallery.Download.Denied"],
        _ => DesktopErrorPresentation.Format(exception, _texts)
    };
}
