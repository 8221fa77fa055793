/*
 * Handles three view-model operations: signing out of the desktop account, slicing every workspace
 * plate in one batch, and recording a failed dispatch in the job ledger. Sign-out saves a
 * signed-out profile cache from the pre-sign-out snapshot, drops a cloud print target, enters
 * local mode, then refreshes account, gallery, profile and diagnostics presentation. Batch slicing
 * checks readiness, freezes its inputs into a stamp and context, and runs the batch service with a
 * per-plate request builder and the slicing service. Results are discarded if the inputs changed
 * while slicing ran.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using PriraFen.Core.Printers.Legacy.Belraren;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
	[RelayCommand]
	private async Task SignOutDesktopAccountAsync(CancellationToken cancellationToken)
	{
		_profileAccountGeneration = _profileAccountGeneration + 1;
		// Captured before SignOut so the cache save below works from the account state as it was
		// while signed in.
		var signedInSnapshot = _accountSession.Snapshot;
		bool signedOut = _accountService.SignOut();
		// The cache is saved only for an authenticated snapshot with a region and a non-blank user
		// id; otherwise this step is skipped.
		if (signedInSnapshot is not null && signedInSnapshot.IsAuthenticated && signedInSnapshot.Region is DesktopAccountRegion region && !string.IsNullOrWhiteSpace(signedInSnapshot.UserId))
		{
			await SaveCacheSafelyAsync(() => SaveSignedOutProfileCacheAsync(signedInSnapshot, region, cancellationToken));
		}

		PrintDispatchTarget lockedTarget = LockedPrintTarget;
		// Only cloud IoT targets are cleared; a locked target on any other protocol stays in place
		// after sign-out.
		if (lockedTarget is not null && lockedTarget.Selection.Protocol == BelrarenProtocolKind.CloudIot)
		{
			LockedPrintTarget = null;
			SetSendTargetSummaryText("Send.Runtime.Target.SignedOut");
			SetProtocolStatus("Device.Protocol.AccessCleared");
		}

		await _appModeService.EnterLocalModeAsync(cancellationToken);
		DesktopLoginPassword = string.Empty;
		// Local mode is entered whatever SignOut returned; the boolean only picks between the
		// completion message and the cleanup-failed warning.
		SetDesktopLoginMessage(DesktopDisplayMessage.Resource(signedOut ? "Account.Runtime.SignOutComplete" : "Account.Runtime.SignOutCleanupFailed"), signedOut ? PpLoginNoticeKind.Info : PpLoginNoticeKind.Danger);
		RefreshDesktopAccountPresentation();
		InvalidateGalleryAccountState();
		ClearProfileData();
		RefreshDesktopDiagnostics();
		RefreshAppModePresentation();
		string currentPage = CurrentPage;
		// Library and profile pages go back to home; any other page that still reports
		// IsLibraryPage has its gallery refreshed instead.
		if (currentPage == "library" || currentPage == "profile")
		{
			await NavigateAsync("home", cancellationToken);
		}
		else if (IsLibraryPage)
		{
			await RefreshGalleryAsync(cancellationToken);
		}
	}

	/// <summary>
	/// IncludeCancelCommand generates a companion cancel command that signals the token passed
	/// here.
	/// </summary>
	[RelayCommand(IncludeCancelCommand = true)]
	private async Task SliceAllPlatesAsync(CancellationToken cancellationToken)
	{
		ClearSlicingFailurePresentation();
		// Every input below is required; any missing one stops the batch with an error status
		// before any state is touched.
		if (_installation is null || SelectedPrinter is null || SelectedMaterial is null || SelectedQuality is null || string.IsNullOrWhiteSpace(ModelPath))
		{
			SetLocalizedStatus("Slice.Status.NotReady", true);
			return;
		}

		if (!SelectedPrinter.IsSlicingApproved)
		{
			SetLocalizedStatus("Slice.Status.BatchProfileBlocked", true);
			SetLocalizedResultSummary("Slice.Readiness.Profile.Review");
			return;
		}

		var workspace = GetCurrentDisplaySnapshot();
		// With zero or one plate there is nothing to batch, so this returns with a non-error
		// status.
		if (workspace.Plates.Count <= 1)
		{
			SetLocalizedStatus("Slice.Status.SinglePlate", false);
			return;
		}

		if (_invalidSettingKeys.Count > 0 || _invalidObjectSettingKeys.Count > 0 || _invalidModifierSettingKeys.Count > 0)
		{
			// The three invalid-key sets are summed, e.g. 2 global, 1 object and 0 modifier keys
			// give a count of 3.
			int invalidCount = _invalidSettingKeys.Count + _invalidObjectSettingKeys.Count + _invalidModifierSettingKeys.Count;
			SetLocalizedStatus("Slice.Status.InvalidParameters", true, invalidCount);
			SetLocalizedResultSummary("Slice.Result.BatchInvalidParameters");
			return;
		}

		IReadOnlyList<WorkspacePlateSummary> plates = workspace.Plates;
		// Plate numbers are 1-based positions in the plate list, e.g. three plates become 1, 2 and
		// 3.
		PlateSliceTarget[] targets = plates
			.Select((plate, index) => new PlateSliceTarget(plate.Id, plate.Name, index + 1, plate.ObjectCount))
			.ToArray();
		Dictionary<string, string> slicingOverrides = CreateCurrentSlicingOverrides(SelectedPrinter);
		// Copies are taken so later edits to the live override fields cannot alter what this batch
		// slices.
		Dictionary<string, string> printerOverrides = new Dictionary<string, string>(_orcaPrinterOverrides, StringComparer.Ordinal);
		Dictionary<string, string> filamentOverrides = new Dictionary<string, string>(_orcaFilamentOverrides, StringComparer.Ordinal);
		// The stamp freezes revision, active plate, model and all settings; it is compared against
		// the current state once slicing ends.
		SlicingInputStamp inputStamp = SlicingInputStamp.Capture(_workspaceService.Revision, workspace.ActivePlateId, ModelPath, _installation, SelectedPrinter, SelectedMaterial, SelectedQuality, slicingOverrides, printerOverrides, filamentOverrides, CaptureFilamentProfiles(), CaptureFilamentColors());
		// Only settings that can be set per mesh are handed to the batch context.
		var context = new PlateBatchSliceContext(_installation, SelectedPrinter, SelectedMaterial, SelectedQuality, ModelPath, slicingOverrides, printerOverrides, filamentOverrides, CaptureFilamentProfiles(), CaptureFilamentColors(), _resolvedSettings.Where(setting => setting.SettablePerMesh).ToArray(), inputStamp)
		{ ModelDisplayName = SliceOutputPathFactory.GetEffectiveTaskName(ModelName) };
		// Remembered so the result for the plate active at start can be selected afterwards.
		var activePlateId = workspace.ActivePlateId;
		ClearPlateBatchSliceResults(DesktopDisplayMessage.Resource("Slice.Batch.Clear.Preparing"));
		ClearArtifact(DesktopDisplayMessage.Resource("Slice.Batch.Clear.Preparing"));
		IsBusy = true;
		IsBatchSlicing = true;
		ProgressPercent = 0;
		SetPlateBatchStatus(DesktopDisplayMessage.Resource("Slice.Batch.Preparing", targets.Length));
		SetStatusMessage(_plateBatchMessage, false);

		try
		{
			// Prepared models older than one day are removed before new ones are prepared.
			await _preparedModelStorage.CleanupStaleAsync(DateTimeOffset.UtcNow, TimeSpan.FromDays(1), cancellationToken);
			var slicingService = CreateSlicingService(context.Installation);
			PlateBatchSlicingService batchSlicingService = new PlateBatchSlicingService();
			// Progress<T> raises its callback on the synchronization context captured when it is
			// constructed.
			Progress<PlateBatchSliceProgress> progress = new Progress<PlateBatchSliceProgress>(batchProgress => ReportPlateBatchSliceProgress(batchProgress, context));
			PlateBatchSliceResult batchResult = await batchSlicingService.SliceAsync(
				targets,
				(target, token) => PreparePlateSliceRequestAsync(target, context, token),
				(request, sliceProgress, token) => slicingService.SliceAsync(request, sliceProgress, token),
				progress,
				cancellationToken);
			// If anything changed during slicing, every result is thrown away and the artifact is
			// marked stale rather than shown.
			if (!SliceInputsMatchCurrent(context.InputStamp, false))
			{
				ClearPlateBatchSliceResults(DesktopDisplayMessage.Resource("Slice.Batch.Clear.InputChanged"));
				ClearArtifact(DesktopDisplayMessage.Resource("Slice.Batch.Clear.InputChanged"));
				IsArtifactStale = true;
				SetLocalizedStatus("Slice.Status.BatchInputChanged", true);
				SetLocalizedResultSummary("Slice.Result.BatchInputChanged");
				return;
			}

			// The stamp is recorded only when the results match the current inputs.
			_plateBatchInputStamp = context.InputStamp;
			foreach (PlateBatchSliceItem item in batchResult.Items)
			{
				PlateBatchSliceResults.Add(item);
			}

			OnPropertyChanged(nameof(HasPlateBatchSliceResults));
			// A cancelled result keeps the items finished so far and selects the first one without
			// applying it.
			if (batchResult.Cancelled)
			{
				SetPlateBatchStatus(DesktopDisplayMessage.Resource("Slice.Batch.Cancelled"));
				ClearSlicingFailurePresentation();
				ClearArtifact(DesktopDisplayMessage.Resource("Slice.Batch.Cancelled"));
				SetStatusMessage(_plateBatchMessage, false);
				SetLocalizedResultSummary(batchResult.Items.Any(static item => item.IsReady) ? "Slice.Batch.Result.CancelledReady" : "Slice.Batch.Result.CancelledEmpty");
				SelectedPlateBatchSliceResult = batchResult.Items.FirstOrDefault();
				return;
			}

			DesktopDisplayMessage summary = DesktopDisplayMessage.Resource("Slice.Batch.Summary.Completed", batchResult.ReadyCount, batchResult.FailedCount, batchResult.SkippedCount);
			SetPlateBatchStatus(summary);
			// The status is flagged as an error only when at least one item failed.
			SetStatusMessage(summary, batchResult.Items.Any(static item => item.State == PlateBatchSliceState.Failed));
			SetResultMessage(summary);
			PlateBatchSliceItem failedItem = batchResult.Items.FirstOrDefault(static item => item.State == PlateBatchSliceState.Failed);
			// Takes the first error-severity issue of the first failed item; the null-conditional
			// chain yields null when there is no failed item or result.
			SliceIssue failureIssue = failedItem?.Result?.Issues.FirstOrDefault(static issue => issue.Severity == SliceIssueSeverity.Error);
			if (failureIssue is not null)
			{
				SetSlicingFailureMessage(DesktopDisplayMessage.Resource("Slice.Batch.Failure.Title"));
				SlicingFailureTechnicalDetails = failureIssue.TechnicalDetails ?? string.Empty;
				OnPropertyChanged(nameof(HasSlicingFailureTechnicalDetails));
				OnPropertyChanged(nameof(SliceStatusNotificationTitle));
			}

			// Prefers the item for the plate active at start, then the first ready item; if
			// neither exists, the first item is still selected but the artifact is cleared.
			PlateBatchSliceItem selectedItem = batchResult.Items.FirstOrDefault(item => IsPlateBatchItemForPlate(item, activePlateId)) ?? batchResult.Items.FirstOrDefault(static item => item.IsReady);
			SelectedPlateBatchSliceResult = selectedItem ?? batchResult.Items.FirstOrDefault();
			if (selectedItem is null)
			{
				ClearArtifact(DesktopDisplayMessage.Resource("Slice.Batch.NoValidResult"));
			}
			else
			{
				await ApplyPlateBatchSliceResultAsync(selectedItem, cancellationToken);
				SetPlateBatchStatus(summary);
			}
		}
		catch (OperationCanceledException)
		{
			// Cancellation thrown as an exception gets the same batch status and artifact clearing
			// as a result flagged Cancelled.
			SetPlateBatchStatus(DesktopDisplayMessage.Resource("Slice.Batch.Cancelled"));
			ClearSlicingFailurePresentation();
			ClearArtifact(DesktopDisplayMessage.Resource("Slice.Batch.Cancelled"));
			SetLocalizedStatus("Slice.Batch.Cancelled", false);
			SetLocalizedResultSummary("Slice.Result.BatchCancelled");
		}
		catch (Exception ex)
		{
			// Any other exception is translated into the shared slicing-failure presentation,
			// whose message also becomes the batch status.
			SlicerFailurePresentation failure = SlicerFailureTranslator.TranslateException(ex);
			SetSlicingFailurePresentation(failure);
			SetPlateBatchStatus(_slicingFailureMessage);
		}
		finally
		{
			// Runs on every path, including the early input-changed and cancelled returns.
			IsBatchSlicing = false;
			IsBusy = false;
		}
	}

	private async Task RecordDispatchFailureAsync(string jobId, string message, string messageCode)
	{
		try
		{
			// An empty protocol is recorded when no target is locked, and CancellationToken.None
			// keeps the ledger write from being cancelled. An InvalidOperationException from the
			// store is ignored, while any other exception propagates to the caller.
			await _jobLedgerStore.CompleteDispatchAsync(jobId, false, LockedPrintTarget?.Selection.Protocol.ToString() ?? string.Empty, null, message, CancellationToken.None, messageCode);
		}
		catch (InvalidOperationException)
		{
		}
	}
}
