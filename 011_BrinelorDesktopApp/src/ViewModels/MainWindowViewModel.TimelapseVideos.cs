/*
 * Partial view-model code that stores the main window's status, result, artifact and
 * slicing-failure texts as unformatted display messages and formats them with the current language
 * texts on every read, so a language switch only needs property-change notifications. Slicer
 * failure codes are mapped to resource keys, and design-template cards and options are
 * re-localized in place. The timelapse list is loaded, reset and reloaded through the printer
 * manager, with a generation counter that makes late async results from an earlier state harmless.
 * The selected printer's Wi-Fi status and visible networks are read over the provisioning service,
 * which is available only when the BLE scanner implements it.
 */
using System.Buffers;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using TorviNia.AiClient;
using TorviNia.Core;
using TorviNia.Geometry;
using TorviNia.Importing;
using Clipper2Lib;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Channels;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using System.Numerics;
using PriraFen.Core.Printers;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.Vulkan;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
	/// <summary>
	/// Records the path with the total object count over all plates of the current workspace
	/// snapshot, or 0 when there is none, and replaces the bound list with whatever list the store
	/// returns. Only the listed exception types are logged and swallowed, so recording never fails
	/// the caller for them; any other exception still propagates.
	/// </summary>
	private async Task TryRecordRecentSlicingProjectAsync(string path, CancellationToken cancellationToken)
	{
		try
		{
			// Example: plates holding 2 and 3 objects record a count of 5.
			ReplaceRecentSlicingProjects(await _recentSlicingProjectStore.RecordAsync(path, WorkspaceSnapshot?.Plates.Sum(plate => plate.ObjectCount) ?? 0, cancellationToken).ConfigureAwait(false));
		}
		catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException or PathTooLongException or NotSupportedException or UnauthorizedAccessException)
		{
			Trace.TraceWarning("Recent slicing project record failed for {0}: {1}", path, exception);
		}
	}

	/// <summary>
	/// Clears and refills the existing collection rather than assigning a new one, so views bound
	/// to that instance see the change, then refreshes the home presentation that depends on it.
	/// </summary>
	private void ReplaceRecentSlicingProjects(IReadOnlyList<RecentSlicingProject> projects)
	{
		RecentSlicingProjects.Clear();
		foreach (RecentSlicingProject project in projects) RecentSlicingProjects.Add(project);
		NotifyHomeSlicingProjectPresentation();
	}

	/// <summary>
	/// The getter formats the stored message with the current texts on each read; the setter wraps
	/// the value as raw text, which no later language change will translate.
	/// </summary>
	public string SlicingFailureTitle
	{
		get => FormatDisplayMessage(_slicingFailureMessage);
		set => SetSlicingFailureMessage(DesktopDisplayMessage.Raw(value));
	}

	public string SlicingFailureTechnicalDetails
	{
		get => FormatDisplayMessage(_slicingFailureDetails);
		set => SetSlicingFailureDetails(DesktopDisplayMessage.Raw(value));
	}

	/// <summary>
	/// The notification title and notice state are raised too, since their values are derived from
	/// this message.
	/// </summary>
	private void SetSlicingFailureMessage(DesktopDisplayMessage message)
	{
		_slicingFailureMessage = message;
		OnPropertyChanged(nameof(SlicingFailureTitle));
		OnPropertyChanged(nameof(SliceStatusNotificationTitle));
		OnPropertyChanged(nameof(SliceNoticeState));
	}

	/// <summary>
	/// Raising the Has... property with the text keeps a details section's visibility in step with
	/// its content.
	/// </summary>
	private void SetSlicingFailureDetails(DesktopDisplayMessage message)
	{
		_slicingFailureDetails = message;
		OnPropertyChanged(nameof(SlicingFailureTechnicalDetails));
		OnPropertyChanged(nameof(HasSlicingFailureTechnicalDetails));
	}

	/// <summary>
	/// Builds the whole failure presentation from one code: title, raw technical details, result
	/// message and a failure status. The plate prefix is created only for plate numbers above zero,
	/// and it is passed into the message only when the mapped keys say the message takes a plate.
	/// </summary>
	private void SetSlicingFailurePresentation(SlicerFailurePresentation presentation)
	{
		var keys = SlicingFailureKeys(presentation.Code);
		var plateTitle = presentation.PlateNumber > 0
			? DesktopDisplayMessage.Resource("Slice.Failure.PlatePrefix", presentation.PlateNumber)
			: DesktopDisplayMessage.Raw(string.Empty);

		// The below-minimum-memory title is the only key given a format argument here, the fixed
		// value 8; every other title is formatted without arguments.
		SetSlicingFailureMessage(keys.Title == "Resource.BelowMinimumMemory" ? DesktopDisplayMessage.Resource(keys.Title, 8L) : DesktopDisplayMessage.Resource(keys.Title));
		SetSlicingFailureDetails(DesktopDisplayMessage.Raw(presentation.TechnicalDetails));
		// Example: code "print_area_exceeded" with plate 2 yields the PrintArea message formatted
		// with the plate prefix built from 2; with plate 0 it gets an empty raw argument.
		SetResultMessage(keys.HasPlate ? DesktopDisplayMessage.Resource(keys.Message, plateTitle) : DesktopDisplayMessage.Resource(keys.Message));
		SetStatusMessage(DesktopDisplayMessage.Resource(keys.Title), true);
	}

	/// <summary>
	/// Matching is exact and case-sensitive; any unlisted code, null included, falls through to the
	/// Unknown keys. HasPlate is true for just the print space, area and height codes.
	/// </summary>
	internal static (string Title, string Message, bool HasPlate) SlicingFailureKeys(string code) => code switch
	{
		"resource_MemoryExceeded" => ("Resource.MemoryExceeded", "Resource.MemoryAdvice", false),
		"resource_MemoryPressure" => ("Resource.MemoryPressure.Title", "Resource.MemoryPressure", false),
		"resource_BudgetUnavailable" => ("Resource.BudgetUnavailable.Title", "Resource.BudgetUnavailable", false),
		"resource_AllocationFailed" => ("Resource.AllocationFailed", "Resource.MemoryAdvice", false),
		"resource_ProbeUnavailable" => ("Resource.ProbeUnavailable", "Resource.ProbeUnavailable", false),
		"resource_BelowMinimumMemory" => ("Resource.BelowMinimumMemory", "Resource.MemoryAdvice", false),
		"resource_DiskUnavailable" => ("Resource.DiskUnavailable", "Resource.DiskUnavailable", false),
		"resource_WorkerExited" => ("Resource.WorkerExited", "Resource.WorkerExited", false),
		"filament_temperature_incompatible" => ("Slice.Failure.FilamentTemperature.Title", "Slice.Failure.FilamentTemperature.Message", false),
		"print_space_exceeded" => ("Slice.Failure.PrintSpace.Title", "Slice.Failure.PrintSpace.Message", true),
		"print_area_exceeded" => ("Slice.Failure.PrintArea.Title", "Slice.Failure.PrintArea.Message", true),
		"print_height_exceeded" => ("Slice.Failure.PrintHeight.Title", "Slice.Failure.PrintHeight.Message", true),
		"disconnected_print_layers" => ("Slice.Failure.EmptyLayers.Title", "Slice.Failure.EmptyLayers.Message", false),
		"no_printable_layers" => ("Slice.Failure.NoLayers.Title", "Slice.Failure.NoLayers.Message", false),
		"mesh_invalid" => ("Slice.Failure.Mesh.Title", "Slice.Failure.Mesh.Message", false),
		"storage_full" => ("Slice.Failure.Storage.Title", "Slice.Failure.Storage.Message", false),
		"output_path_access_denied" => ("Slice.Failure.Access.Title", "Slice.Failure.Access.Message", false),
		"slicer_runtime_missing" => ("Slice.Failure.Runtime.Title", "Slice.Failure.Runtime.Message", false),
		"slicing_parameters_invalid" => ("Slice.Failure.Parameters.Title", "Slice.Failure.Parameters.Message", false),
		"slicing_cancelled" => ("Slice.Failure.Cancelled.Title", "Slice.Failure.Cancelled.Message", false),
		"slicing_timeout" => ("Slice.Failure.Timeout.Title", "Slice.Failure.Timeout.Message", false),
		"layer_event_raft" => ("Slice.Failure.PauseRaft.Title", "Slice.Failure.PauseRaft.Message", false),
		"layer_event_by_object" => ("Slice.Failure.PauseByObject.Title", "Slice.Failure.PauseByObject.Message", false),
		"layer_event_same_layer" => ("Slice.Failure.PauseSameLayer.Title", "Slice.Failure.PauseSameLayer.Message", false),
		"layer_event_invalid" => ("Slice.Failure.PauseInvalid.Title", "Slice.Failure.PauseInvalid.Message", false),
		"layer_event_misplaced" => ("Slice.Failure.PauseMisplaced.Title", "Slice.Failure.PauseMisplaced.Message", false),
		_ => ("Slice.Failure.Unknown.Title", "Slice.Failure.Unknown.Message", false)
	};

	/// <summary>
	/// Assigning this property always marks the status as a non-failure; failures go through the
	/// private setters.
	/// </summary>
	public string StatusText
	{
		get => FormatDisplayMessage(_statusMessage);
		set => SetStatusMessage(DesktopDisplayMessage.Raw(value), false);
	}

	public string ResultSummary
	{
		get => FormatDisplayMessage(_resultMessage);
		set => SetResultMessage(DesktopDisplayMessage.Raw(value));
	}

	public string ArtifactStatus
	{
		get => FormatDisplayMessage(_artifactMessage);
		set => SetArtifactMessage(DesktopDisplayMessage.Raw(value));
	}

	/// <summary>
	/// Uses the language settings' texts when they exist and otherwise the texts resolved for
	/// controls, so formatting still works before language settings are available.
	/// </summary>
	private string FormatDisplayMessage(DesktopDisplayMessage message) => message.Format(LanguageSettings?.Texts ?? ControlLanguageSubscription.ResolveTexts());

	private void SetFailureStatusText(string message) => SetStatusMessage(DesktopDisplayMessage.Raw(message), true);

	private void SetLocalizedStatus(string key, bool isFailure = false, params object[] arguments) =>
		SetStatusMessage(DesktopDisplayMessage.Resource(key, arguments), isFailure);

	internal void ShowRecoverableFailure(Exception exception) =>
		SetStatusMessage(DesktopErrorPresentation.CreateMessage(exception), true);

	/// <summary>
	/// Compares the formatted text before and after, so replacing a message with one that renders
	/// identically raises no StatusText change. If only the failure flag flipped and the text is
	/// not blank, the slice notification is shown again instead. Example: the same text set first
	/// as info and then as failure skips OnStatusTextChanged but still calls
	/// ShowSliceStatusNotification. SliceNoticeState is raised on every call.
	/// </summary>
	private void SetStatusMessage(DesktopDisplayMessage message, bool isFailure)
	{
		// Read before the fields change, so the comparison uses the text rendered from the old
		// message.
		var previous = StatusText;
		var failureFlagChanged = _isExplicitStatusFailure != isFailure;
		_statusMessage = message;
		_isExplicitStatusFailure = isFailure;
		var current = StatusText;
		if (!string.Equals(previous, current, StringComparison.Ordinal))
		{
			OnPropertyChanged(nameof(StatusText));
			OnStatusTextChanged(current);
		}
		else if (failureFlagChanged && !string.IsNullOrWhiteSpace(current))
		{
			ShowSliceStatusNotification(IsBusy || IsArtifactStale);
		}
		OnPropertyChanged(nameof(SliceNoticeState));
	}

	private void SetLocalizedResultSummary(string key, params object[] arguments) => SetResultMessage(DesktopDisplayMessage.Resource(key, arguments));

	/// <summary>
	/// As with status, a new message that formats to the same string raises nothing and does not
	/// call OnResultSummaryChanged.
	/// </summary>
	private void SetResultMessage(DesktopDisplayMessage message)
	{
		var previous = ResultSummary;
		_resultMessage = message;
		if (string.Equals(previous, ResultSummary, StringComparison.Ordinal)) return;
		OnPropertyChanged(nameof(ResultSummary));
		OnResultSummaryChanged(ResultSummary);
	}

	private void SetLocalizedArtifactStatus(string key, params object[] arguments) => SetArtifactMessage(DesktopDisplayMessage.Resource(key, arguments));

	/// <summary>
	/// On a real text change the slicing failure title and details are re-raised along with the
	/// artifact status, before the change hook runs.
	/// </summary>
	private void SetArtifactMessage(DesktopDisplayMessage message)
	{
		var previous = ArtifactStatus;
		_artifactMessage = message;
		if (string.Equals(previous, ArtifactStatus, StringComparison.Ordinal)) return;
		OnPropertyChanged(nameof(ArtifactStatus));
		OnPropertyChanged(nameof(SlicingFailureTitle));
		OnPropertyChanged(nameof(SlicingFailureTechnicalDetails));
		OnArtifactStatusChanged(ArtifactStatus);
	}

	/// <summary>
	/// Re-raises the formatted properties without touching the stored messages, so bound views
	/// re-read them in the current language.
	/// </summary>
	private void RefreshStatusTextPresentation()
	{
		OnPropertyChanged(nameof(StatusText));
		OnPropertyChanged(nameof(ResultSummary));
		OnPropertyChanged(nameof(ArtifactStatus));
		OnPropertyChanged(nameof(SliceStatusNotificationTitle));
	}

	/// <summary>
	/// While the debug online-template presentation is active the name is a fixed localized text
	/// regardless of the selection; with no selection it is empty.
	/// </summary>
	public string SelectedDesignTemplateDisplayName =>
		_isDebugOnlineTemplateRuntimePresentationActive
			? Texts["Template.Name.NameTag"]
			: SelectedDesignTemplate is { } template
				? DesignTemplateDisplayText.Name(template, Texts)
				: string.Empty;

	public string SelectedDesignTemplateDisplayDescription =>
		SelectedDesignTemplate is { } template
			? DesignTemplateDisplayText.Description(template, Texts)
			: string.Empty;

	/// <summary>
	/// Each card, parameter and option re-localizes itself in place with the current texts, so
	/// selection and collection identity survive a language change. The static source options are
	/// relabelled as Online or Local from their filter value, and the derived summary and status
	/// properties are raised at the end.
	/// </summary>
	private void RefreshDesignTemplateTextPresentation()
	{
		foreach (var card in FilteredDesignTemplateCards)
		{
			card.RefreshLocalizedText(Texts);
		}

		foreach (var card in QuickTemplateSearchResults)
		{
			card.RefreshLocalizedText(Texts);
		}

		foreach (var parameter in DesignTemplateParameters)
		{
			parameter.RefreshLocalizedText(Texts);
		}

		foreach (var option in DesignTemplateCategoryFilterOptions)
		{
			option.RefreshLocalizedText(Texts);
		}

		foreach (var option in s_designTemplateSourceOptions)
		{
			option.UpdateDisplayLabel(Texts[option.Value is DesignTemplateSourceFilter.Online
				? "Template.Source.Online"
				: "Template.Source.Local"]);
		}

		OnPropertyChanged(nameof(SelectedDesignTemplateDisplayName));
		OnPropertyChanged(nameof(SelectedDesignTemplateDisplayDescription));
		OnPropertyChanged(nameof(DesignHubSummary));
		OnPropertyChanged(nameof(TemplateStylePickerTitle));
		OnPropertyChanged(nameof(DesignTemplateCatalogSummary));
		OnPropertyChanged(nameof(RecentDesignStatus));
		OnPropertyChanged(nameof(DesignCatalogStatus));
		OnPropertyChanged(nameof(DesignStatus));
		OnPropertyChanged(nameof(ModelingTaskStatus));
		RefreshOnlineTemplateTextPresentation();
	}

	/// <summary>
	/// Visibility needs both the device-management section and the printer manager's timelapse
	/// capability.
	/// </summary>
	public bool IsTimelapseCardVisible => IsDeviceManagementSectionVisible && _printerManagerCapabilities.CanManageTimelapseVideos;

	/// <summary>
	/// Refresh is blocked while the app, the timelapse list or a download is busy, during debug
	/// presentation, or without the capability; operating on items additionally needs at least one
	/// video.
	/// </summary>
	public bool CanRefreshTimelapseVideos => !IsBusy && !IsDebugPresentationActive && !IsTimelapseBusy && !IsTimelapseDownloading && _printerManagerCapabilities.CanManageTimelapseVideos;

	public bool CanOperateTimelapseVideos => CanRefreshTimelapseVideos && TimelapseVideos.Count > 0;

	public bool HasTimelapseVideos => TimelapseVideos.Count > 0;

	/// <summary>
	/// True only after a load has completed with no videos, so the empty state is not shown before
	/// the first load.
	/// </summary>
	public bool IsTimelapseEmptyStateVisible => _timelapseVideosLoaded && TimelapseVideos.Count == 0;

	public bool IsTimelapseStatusVisible => TimelapseStatusText.Length > 0;

	/// <summary>
	/// Captures the generation before awaiting; ResetTimelapseVideos increments it, so a read that
	/// finishes after a reset leaves the list, the status and the busy flag alone. Zero videos
	/// clear the status text instead of showing a count.
	/// </summary>
	[RelayCommand]
	private async Task RefreshTimelapseVideosAsync(CancellationToken cancellationToken)
	{
		if (!CanRefreshTimelapseVideos) return;
		var generation = _timelapseGeneration;
		IsTimelapseBusy = true;
		SetTimelapseStatus(PpNoticeKind.Info, DesktopDisplayMessage.Resource("Device.Timelapse.Reading"));
		try
		{
			var videos = await _printerManager.ReadTimelapseVideosAsync(cancellationToken);
			// Returning here still runs the finally block, but that block checks the generation
			// too, so the busy state set by the reset is kept.
			if (generation != _timelapseGeneration) return;
			ApplyTimelapseVideos(videos);
			SetTimelapseStatus(PpNoticeKind.Info, videos.Count == 0
				? null
				: DesktopDisplayMessage.Resource("Device.Timelapse.Refreshed", videos.Count));
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			if (generation == _timelapseGeneration) SetTimelapseStatus(PpNoticeKind.Info, DesktopDisplayMessage.Resource("Device.Timelapse.Cancelled"));
		}
		catch (Exception exception) when (IsTimelapseFailure(exception) || exception is OperationCanceledException)
		{
			Trace.TraceError("延时录像列表读取失败：{0}", exception);
			if (generation == _timelapseGeneration) SetTimelapseStatus(PpNoticeKind.Danger, DesktopDisplayMessage.Resource("Device.Timelapse.ReadFailed"));
		}
		finally
		{
			if (generation == _timelapseGeneration) IsTimelapseBusy = false;
		}
	}

	/// <summary>
	/// Ignores null items, calls while operating is not allowed, and items missing from the current
	/// list, such as ones from a list that was since replaced. The confirmation message is kept
	/// unformatted so RefreshTimelapseLanguage can re-render it.
	/// </summary>
	[RelayCommand]
	private void RequestDeleteTimelapseVideo(TimelapseVideoItemViewModel item)
	{
		if (item is null || !CanOperateTimelapseVideos || !TimelapseVideos.Contains(item)) return;
		_pendingTimelapseDelete = item;
		_timelapseDeleteConfirmationMessage = DesktopDisplayMessage.Resource("Device.Timelapse.DeleteConfirm", item.Name);
		TimelapseDeleteConfirmationText = _timelapseDeleteConfirmationMessage.Format(Texts);
		IsTimelapseDeleteConfirmationOpen = true;
	}

	[RelayCommand]
	private void CancelDeleteTimelapseVideo()
	{
		// Closing is refused while a delete is running, so the pending item and its confirmation
		// stay in place until the delete finishes.
		if (IsTimelapseDeleteBusy) return;
		CloseTimelapseDeleteConfirmation();
	}

	/// <summary>
	/// Reads the list without changing the status text, applies it only if the caller's generation
	/// is still current, and only logs failures. The busy flag is cleared in the finally block for
	/// a matching generation, so the caller is expected to have set it.
	/// </summary>
	private async Task ReloadTimelapseVideosAsync(long generation, CancellationToken cancellationToken)
	{
		try
		{
			var videos = await _printerManager.ReadTimelapseVideosAsync(cancellationToken);
			if (generation == _timelapseGeneration) ApplyTimelapseVideos(videos);
		}
		catch (Exception exception) when (IsTimelapseFailure(exception) || exception is OperationCanceledException)
		{
			Trace.TraceWarning("延时录像删除后重读失败：{0}", exception.Message);
		}
		finally
		{
			if (generation == _timelapseGeneration) IsTimelapseBusy = false;
		}
	}

	/// <summary>
	/// Each item is built with the localized unknown-time text as it stands now; a later language
	/// change does not update items already built. Marking the list loaded stops
	/// LoadTimelapseVideosWhenVisible from starting another read.
	/// </summary>
	private void ApplyTimelapseVideos(IReadOnlyList<PrinterTimelapseVideo> videos)
	{
		TimelapseVideos.Clear();
		foreach (var video in videos) TimelapseVideos.Add(new TimelapseVideoItemViewModel(video, Texts["Device.Timelapse.TimeUnknown"]));
		_timelapseVideosLoaded = true;
		NotifyTimelapseListState();
	}

	/// <summary>
	/// The generation is incremented first so any read still in flight is ignored when it
	/// completes. The download cancellation source is detached before it is cancelled, so other
	/// code already sees no active download. After the state and the hint are reset, a new read may
	/// start at once under the new generation.
	/// </summary>
	private void ResetTimelapseVideos()
	{
		_timelapseGeneration++;
		_timelapseVideosLoaded = false;
		var downloadCancellation = _timelapseDownloadCancellation;
		_timelapseDownloadCancellation = null;
		downloadCancellation?.Cancel();
		TimelapseVideos.Clear();
		IsTimelapseBusy = false;
		IsTimelapseDownloading = false;
		_timelapseDownloadMessage = null;
		TimelapseDownloadText = string.Empty;
		TimelapseDownloadPercent = 0d;
		IsTimelapseDeleteBusy = false;
		CloseTimelapseDeleteConfirmation();
		SetTimelapseStatus(PpNoticeKind.Info, DesktopDisplayMessage.Resource("Device.Timelapse.Hint"));
		NotifyTimelapseListState();
		LoadTimelapseVideosWhenVisible();
	}

	/// <summary>
	/// Acts only when a list had been loaded; clearing the loaded flag lets the delayed load pass
	/// its check, and marks the list stale even if the card is hidden at that moment, so a later
	/// visibility change reloads it.
	/// </summary>
	private void OnPrintEndedForTimelapse()
	{
		if (!_timelapseVideosLoaded) return;
		_timelapseVideosLoaded = false;
		_ = RefreshTimelapseAfterPrintEndedAsync(_timelapseGeneration);
	}

	/// <summary>
	/// Fire-and-forget; after the delay the load is skipped if a reset has happened in the
	/// meantime.
	/// </summary>
	private async Task RefreshTimelapseAfterPrintEndedAsync(long generation)
	{
		await Task.Delay(TimelapseRefreshDelayAfterPrint);
		if (generation == _timelapseGeneration)
		{
			LoadTimelapseVideosWhenVisible();
		}
	}

	private void LoadTimelapseVideosWhenVisible()
	{
		// All three conditions must hold; the command is executed with a null parameter.
		if (IsTimelapseCardVisible && !_timelapseVideosLoaded && CanRefreshTimelapseVideos) RefreshTimelapseVideosCommand.Execute(null);
	}

	private void CloseTimelapseDeleteConfirmation()
	{
		IsTimelapseDeleteConfirmationOpen = false;
		_pendingTimelapseDelete = null;
		_timelapseDeleteConfirmationMessage = null;
		TimelapseDeleteConfirmationText = string.Empty;
	}

	/// <summary>
	/// Uses the reported total as the denominator and falls back to the item's known size when the
	/// total is zero or negative; with neither known the percent stays 0. Updates are throttled to
	/// steps of at least half a point, except when nothing has been received yet and at 100.
	/// Example: total 1000, received 503 gives 50.3; if 50.0 is shown, the 0.3 difference is
	/// skipped, and a shown value is floored, so 50.3 would display as 50.
	/// </summary>
	private void UpdateTimelapseDownloadProgress(TimelapseVideoItemViewModel item, long received, long total)
	{
		var denominator = total > 0L ? total : item.SizeBytes;
		var percent = denominator > 0L ? Math.Clamp(received * 100d / denominator, 0d, 100d) : 0d;
		if (received > 0L && Math.Abs(percent - TimelapseDownloadPercent) < 0.5 && percent < 100d) return;
		TimelapseDownloadPercent = percent;
		_timelapseDownloadMessage = DesktopDisplayMessage.Resource("Device.Timelapse.DownloadProgress", item.Name, Math.Floor(percent));
		TimelapseDownloadText = _timelapseDownloadMessage.Format(Texts);
	}

	/// <summary>
	/// Re-formats the three stored timelapse messages with the current texts; a null message yields
	/// an empty string.
	/// </summary>
	private void RefreshTimelapseLanguage()
	{
		TimelapseStatusText = _timelapseStatusMessage?.Format(Texts) ?? string.Empty;
		TimelapseDownloadText = _timelapseDownloadMessage?.Format(Texts) ?? string.Empty;
		TimelapseDeleteConfirmationText = _timelapseDeleteConfirmationMessage?.Format(Texts) ?? string.Empty;
	}

	private void NotifyTimelapseListState()
	{
		OnPropertyChanged(nameof(HasTimelapseVideos));
		OnPropertyChanged(nameof(IsTimelapseEmptyStateVisible));
		OnPropertyChanged(nameof(CanOperateTimelapseVideos));
	}

	private void NotifyTimelapseState()
	{
		OnPropertyChanged(nameof(IsTimelapseCardVisible));
		OnPropertyChanged(nameof(CanRefreshTimelapseVideos));
		OnPropertyChanged(nameof(CanOperateTimelapseVideos));
	}

	/// <summary>
	/// Accepts a null message, which empties the status text so IsTimelapseStatusVisible reads
	/// false.
	/// </summary>
	private void SetTimelapseStatus(PpNoticeKind kind, DesktopDisplayMessage message)
	{
		_timelapseStatusMessage = message;
		TimelapseStatusKind = kind;
		TimelapseStatusText = message?.Format(Texts) ?? string.Empty;
	}

	/// <summary>
	/// Best-effort removal: IO and access errors are logged and swallowed, while any other
	/// exception reaches the caller.
	/// </summary>
	private static void TryDeleteTimelapseTemporaryFile(string path)
	{
		try
		{
			if (File.Exists(path)) File.Delete(path);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			Trace.TraceWarning("延时录像临时文件清理失败：{0}", exception.Message);
		}
	}

	/// <summary>
	/// The exception types that timelapse operations treat as ordinary failures; the catch filters
	/// that use it let every other type propagate.
	/// </summary>
	private static bool IsTimelapseFailure(Exception exception) =>
		exception is HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or NotSupportedException or JsonException or ArgumentException;

	/// <summary>
	/// Provisioning needs an idle state, a selected peripheral flagged as a potential Brinelor and
	/// a non-blank SSID. Cloud registration also needs a successful provisioning, a signed-in
	/// account and a serial that parses and starts with "WJ", ignoring case.
	/// </summary>
	public bool CanStartTina2cProvisioning => !IsTina2cProvisioningBusy && (SelectedBlePeripheral?.IsPotentialBrinelor ?? false) && !string.IsNullOrWhiteSpace(Tina2cWifiSsid);
	public bool CanScanTina2cWifi => !IsTina2cProvisioningBusy && (SelectedBlePeripheral?.IsPotentialBrinelor ?? false);
	public bool CanRegisterTina2cCloud => !IsTina2cProvisioningBusy && IsTina2cProvisioningSucceeded && IsDesktopAccountAuthenticated
		&& PrinterSerialQrCodeParser.TryParse(Tina2cCloudSerial, out var serial) && serial.Serial.StartsWith("WJ", StringComparison.OrdinalIgnoreCase);

	[RelayCommand]
	private async Task ReadTina2cWifiStatusAsync(CancellationToken cancellationToken)
	{
		// A missing selection or a provisioning flag that has turned false asks the user to select
		// a printer, without setting the busy flag.
		if (!CanScanTina2cWifi || SelectedBlePeripheral is null)
		{
			SetTina2cProvisioningStatus("Tina2c.Status.SelectPrinter");
			return;
		}
		// Provisioning is available only when the BLE scanner also implements the provisioning
		// service; otherwise the read is reported as unsupported.
		if (_blePeripheralScanner is not ITina2cProvisioningService provisioningService)
		{
			SetTina2cProvisioningStatus("Tina2c.Status.ReadUnsupported");
			return;
		}
		IsTina2cProvisioningBusy = true;
		SetTina2cProvisioningStatus("Tina2c.Status.ReadingWifi");
		try
		{
			var status = await provisioningService.ReadWifiStatusAsync(SelectedBlePeripheral.DeviceId, cancellationToken);
			// Reported as connected only when the printer is in station mode and connected; a
			// blank SSID is replaced with the localized unknown text.
			SetTina2cProvisioningStatus(
				status.IsStationMode && status.IsConnected ? "Tina2c.Status.WifiConnected" : "Tina2c.Status.WifiDisconnected",
				string.IsNullOrWhiteSpace(status.Ssid) ? Texts["Tina2c.Status.SsidUnknown"] : status.Ssid);
		}
		catch (OperationCanceledException)
		{
			SetTina2cProvisioningStatus("Tina2c.Status.ReadCancelled");
		}
		catch (Exception exception)
		{
			Trace.TraceWarning("TINA2C Wi-Fi status read failed: {0}", exception);
			SetTina2cProvisioningStatus("Tina2c.Status.ReadFailed");
		}
		finally
		{
			IsTina2cProvisioningBusy = false;
		}
	}

	/// <summary>The add-device dialog's Wi-Fi scan: the networks the selected printer sees, read over BLE.</summary>
	[RelayCommand]
	private async Task ScanTina2cWifiNetworksAsync(CancellationToken cancellationToken)
	{
		// Uses the same guards and status keys as the Wi-Fi status read, so an unsupported scanner
		// is reported with the read-unsupported text.
		if (!CanScanTina2cWifi || SelectedBlePeripheral is null)
		{
			SetTina2cProvisioningStatus("Tina2c.Status.SelectPrinter");
			return;
		}
		if (_blePeripheralScanner is not ITina2cProvisioningService provisioningService)
		{
			SetTina2cProvisioningStatus("Tina2c.Status.ReadUnsupported");
			return;
		}
		IsTina2cProvisioningBusy = true;
		SetTina2cProvisioningStatus("Tina2c.Status.ScanningWifi");
		try
		{
			var networks = await provisioningService.ScanWifiAsync(SelectedBlePeripheral.DeviceId, cancellationToken);
			// The list is cleared only after the scan returns, so a failed or cancelled scan keeps
			// the networks from the previous scan.
			Tina2cWifiNetworks.Clear();
			foreach (var network in networks)
				Tina2cWifiNetworks.Add(network);
			// The status shows how many networks were returned, 0 included.
			SetTina2cProvisioningStatus("Tina2c.Status.WifiScanned", networks.Count);
		}
		catch (OperationCanceledException)
		{
			SetTina2cProvisioningStatus("Tina2c.Status.ReadCancelled");
		}
		catch (Exception exception)
		{
			Trace.TraceWarning("TINA2C Wi-Fi scan failed: {0}", exception);
			SetTina2cProvisioningStatus("Tina2c.Status.ReadFailed");
		}
		finally
		{
			IsTina2cProvisioningBusy = false;
		}
	}
}
