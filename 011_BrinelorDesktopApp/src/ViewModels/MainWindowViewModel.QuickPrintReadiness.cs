/*
 * Builds the quick-print wizard's readiness view. It turns a geometry analysis into check rows and
 * decides whether the current workspace can be sliced. It also exposes the computed properties the
 * wizard binds to. RebuildQuickPrintChecks reads _quickPrintGeometry and
 * _quickPrintGeometryFailed, and CancelQuickPrintChecks clears both along with the check list and
 * the checking flag. EvaluateCurrentSliceReadiness returns one item per area plus the first
 * blocking reason in a fixed order. Selection changes must be accepted by the wizard's
 * ReturnToSelection before state is cleared and NotifyQuickPrintPresentation re-announces the
 * bound properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Regenerates the confirm-step check rows from the latest geometry analysis. It must run after
    /// _quickPrintGeometry or _quickPrintGeometryFailed changes, because the rows are not bound to
    /// those fields directly.
    /// </summary>
    private void RebuildQuickPrintChecks()
    {
        // Outside the confirm step, or while an analysis is still running, the current rows are
        // left untouched rather than cleared.
        if (!IsQuickPrintConfirmStep || IsQuickPrintChecking)
        {
            return;
        }

        QuickPrintChecks.Clear();
        // A failed analysis replaces all three rows with one geometry row whose two flags are both
        // false.
        if (_quickPrintGeometryFailed)
        {
            QuickPrintChecks.Add(new QuickPrintCheckItem(
                Texts["Slice.Readiness.Title.Geometry"],
                Texts["QuickPrint.Geometry.FailedHint"],
                false,
                false));
            OnPropertyChanged(nameof(QuickPrintChecksAutomationText));
            return;
        }

        // No analysis and no failure yields an empty list, but the automation text is still raised
        // so screen readers see the cleared rows.
        var geometry = _quickPrintGeometry;
        if (geometry is null)
        {
            OnPropertyChanged(nameof(QuickPrintChecksAutomationText));
            return;
        }

        // The build-volume row passes only when the model fits; the fits message formats the
        // volume as width, depth, height.
        QuickPrintChecks.Add(new QuickPrintCheckItem(
            Texts["Slice.Readiness.Title.BuildVolume"],
            geometry.FitsBuildVolume
                ? Texts.Format(
                    "Slice.Readiness.BuildVolume.Fits",
                    geometry.BuildVolume.Width,
                    geometry.BuildVolume.Depth,
                    geometry.BuildVolume.Height)
                : Texts["Slice.Readiness.BuildVolume.Outside"],
            geometry.FitsBuildVolume,
            false));
        // A damaged mesh reports boundary, non-manifold and inconsistent-winding edge counts plus
        // reversed shells, in that order of format arguments.
        QuickPrintChecks.Add(new QuickPrintCheckItem(
            Texts["Slice.Readiness.Title.Mesh"],
            geometry.IsMeshComplete
                ? Texts.Format("Slice.Readiness.Mesh.Complete", geometry.Topology.TriangleCount)
                : Texts.Format(
                    "Slice.Readiness.Mesh.Damaged",
                    geometry.Topology.BoundaryEdgeCount,
                    geometry.Topology.NonManifoldEdgeCount,
                    geometry.Topology.InconsistentWindingEdgeCount,
                    geometry.ReversedShellCount),
            geometry.IsMeshComplete,
            false));
        // Overhangs never turn the row's third flag false; the fourth flag is set only when at
        // least one region was counted (2 regions sets it, 0 clears it). The message key then
        // depends on whether supports are already on.
        var overhang = geometry.OverhangRegionCount > 0;
        QuickPrintChecks.Add(new QuickPrintCheckItem(
            Texts["Slice.Readiness.Title.Overhang"],
            overhang
                ? Texts.Format(SupportEnabled ? "QuickPrint.Geometry.OverhangWithSupport" : "Slice.Readiness.Overhang.SupportNeeded", geometry.OverhangRegionCount, geometry.OverhangArea)
                : Texts["Slice.Readiness.Overhang.None"],
            true,
            overhang));
        OnPropertyChanged(nameof(QuickPrintChecksAutomationText));
    }

    /// <summary>
    /// Tone for a step badge. Earlier steps are Success, the current step is Brand and later steps
    /// are Neutral. With QuickPrintStepNumber 3, steps 1 and 2 are Success, 3 is Brand and 4 is
    /// Neutral. On the done step, step 4 is Success because that test comes first.
    /// </summary>
    private PpSemanticTone BuildStepTone(int step) => step < QuickPrintStepNumber || (IsQuickPrintDoneStep && step == 4)
        ? PpSemanticTone.Success
        : step == QuickPrintStepNumber
            ? PpSemanticTone.Brand
            : PpSemanticTone.Neutral;

    /// <summary>
    /// The wizard's derived properties are computed getters with no backing fields, so this raises
    /// a change for each of them after any wizard transition, setting change or language change. A
    /// property added to the wizard view must also be listed here, or its binding will go stale.
    /// </summary>
    private void NotifyQuickPrintPresentation()
    {
        OnPropertyChanged(nameof(IsQuickPrintSampleSelected));
        // The printer-selection command's can-execute state is refreshed together with the
        // properties.
        SelectQuickPrintPrinterCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsQuickPrintActive));
        OnPropertyChanged(nameof(IsQuickPrintPickPrinterStep));
        OnPropertyChanged(nameof(IsQuickPrintPickModelStep));
        OnPropertyChanged(nameof(IsQuickPrintConfirmStep));
        OnPropertyChanged(nameof(IsQuickPrintSendStep));
        OnPropertyChanged(nameof(IsQuickPrintDoneStep));
        OnPropertyChanged(nameof(IsQuickPrintSubmitting));
        OnPropertyChanged(nameof(QuickPrintStepNumber));
        OnPropertyChanged(nameof(QuickPrintPageTitle));
        OnPropertyChanged(nameof(QuickPrintPageSubtitle));
        OnPropertyChanged(nameof(HomeQuickPrintActionText));
        OnPropertyChanged(nameof(HomeHeroSubtitle));
        OnPropertyChanged(nameof(CanExitQuickPrint));
        OnPropertyChanged(nameof(HasNoQuickPrintPrinters));
        OnPropertyChanged(nameof(QuickPrintRecentModels));
        OnPropertyChanged(nameof(HasQuickPrintRecentModels));
        OnPropertyChanged(nameof(QuickPrintGalleryModels));
        OnPropertyChanged(nameof(HasQuickPrintGalleryModels));
        OnPropertyChanged(nameof(CanQuickPrintSlice));
        OnPropertyChanged(nameof(CanQuickPrintSend));
        OnPropertyChanged(nameof(QuickPrintSendButtonText));
        OnPropertyChanged(nameof(QuickPrintPrinterSummary));
        OnPropertyChanged(nameof(QuickPrintProfileSummary));
        OnPropertyChanged(nameof(QuickPrintSliceSummary));
        OnPropertyChanged(nameof(QuickPrintSlicePreviewTitle));
        OnPropertyChanged(nameof(QuickPrintPreflightSummary));
        OnPropertyChanged(nameof(QuickPrintChecksAutomationText));
        OnPropertyChanged(nameof(QuickPrintStep1Text));
        OnPropertyChanged(nameof(QuickPrintStep2Text));
        OnPropertyChanged(nameof(QuickPrintStep3Text));
        OnPropertyChanged(nameof(QuickPrintStep4Text));
        OnPropertyChanged(nameof(QuickPrintStep1Tone));
        OnPropertyChanged(nameof(QuickPrintStep2Tone));
        OnPropertyChanged(nameof(QuickPrintStep3Tone));
        OnPropertyChanged(nameof(QuickPrintStep4Tone));
        OnPropertyChanged(nameof(CanEditQuickPrintSettings));
        OnPropertyChanged(nameof(CanChangeQuickPrintSelection));
        OnPropertyChanged(nameof(QuickPrintQualityChoices));
        OnPropertyChanged(nameof(QuickPrintSupportEnabled));
        OnPropertyChanged(nameof(QuickPrintSupportText));
        OnPropertyChanged(nameof(QuickPrintMaterialText));
        OnPropertyChanged(nameof(QuickPrintBlockingReason));
        OnPropertyChanged(nameof(IsQuickPrintSlicingProgressVisible));
        OnPropertyChanged(nameof(QuickPrintSubmittedModel));
        OnPropertyChanged(nameof(QuickPrintSubmittedPrinter));
    }

    /// <summary>
    /// Checks model, profile, runtime, build volume and capabilities, and always returns all five
    /// items. The blocking status and summary come from the first failing condition in a fixed
    /// order: missing pieces, unapproved profile, stale validation, invalid settings, unsupported
    /// features, then material channels.
    /// </summary>
    private SlicingReadinessResult EvaluateCurrentSliceReadiness()
    {
        // One snapshot is taken so every check below sees the same workspace state.
        var workspace = GetCurrentDisplaySnapshot();
        // A model counts only when objects are loaded and a non-blank model path is set.
        var hasModel = WorkspaceObjects.Count > 0 && !string.IsNullOrWhiteSpace(ModelPath);
        var hasProfile = SelectedPrinter is not null && SelectedMaterial is not null && SelectedQuality is not null;
        var hasRuntime = _installation is not null;
        var profileApproved = SelectedPrinter?.IsSlicingApproved == true;
        // Invalid keys from global, per-object and modifier settings are summed into one count
        // shown to the user.
        var invalidCapabilityCount = _invalidSettingKeys.Count + _invalidObjectSettingKeys.Count + _invalidModifierSettingKeys.Count;
        // Ids of objects that carry material face paint, used below to decide whether a material
        // surface mark on that object is acceptable for Orca.
        var objectsWithMaterialFacePaint = workspace.FacePaints
            .Where(paint => paint.Kind == WorkspaceFacePaintKind.MaterialExtruder)
            .Select(paint => paint.ParentObjectId)
            .ToHashSet();
        // Applies only to the Orca engine. Any modifier, seam anchor or seam face paint makes it
        // true. So does a material surface mark on an object without material face paint.
        var usesUnsupportedModifiersOrSeamFacePaint = SelectedPrinter?.Engine == SlicerEngineKind.Orca
            && (workspace.Modifiers.Count > 0
                || workspace.SeamAnchors.Count > 0
                || workspace.SurfaceMarks.Any(mark =>
                    mark.Kind == WorkspaceSurfaceMarkKind.MaterialExtruder
                    && !objectsWithMaterialFacePaint.Contains(mark.ParentObjectId))
                || workspace.FacePaints.Any(paint => paint.Kind == WorkspaceFacePaintKind.Seam));
        // Highest extruder index requested by material marks or paints, or 0 when there are none.
        // Indexes are zero-based, so the user-facing channel count is this value plus one.
        var requestedMaterialChannelCount = workspace.SurfaceMarks
                .Where(mark => mark.Kind == WorkspaceSurfaceMarkKind.MaterialExtruder)
                .Select(mark => mark.ExtruderIndex)
                .Concat(workspace.FacePaints.Where(paint => paint.Kind == WorkspaceFacePaintKind.MaterialExtruder)
                    .Select(paint => paint.ExtruderIndex))
                .DefaultIfEmpty(0)
                .Max();
        // With no printer one channel is assumed. Single-extruder multi-material printers use
        // their slot count, others their extruder count, each floored at 1.
        var availableMaterialChannels = SelectedPrinter is null
            ? 1
            : SelectedPrinter.IsSingleExtruderMultiMaterial
                ? Math.Max(1, SelectedPrinter.MaterialSlotCount)
                : Math.Max(1, SelectedPrinter.ExtruderCount);
        // Example: a paint on index 2 needs 3 channels. On a 2-extruder printer 2 < 2 is false, so
        // slicing is blocked and the message shows 3 and 2.
        var materialChannelsAvailable = requestedMaterialChannelCount < availableMaterialChannels;
        // Items are built before any early return, so a blocked result still shows the state of
        // every area.
        var items = new List<SlicingReadinessItem>
        {
            CreateReadinessItem(
                SlicingReadinessKind.Workspace,
                "Slice.Readiness.Title.Workspace",
                hasModel,
                hasModel ? Texts.Format("Slice.Readiness.Workspace.Selected", ModelName) : Texts["Slice.Readiness.Workspace.AddModel"]),
            CreateReadinessItem(
                SlicingReadinessKind.PrintProfile,
                "Slice.Readiness.Title.Profile",
                hasProfile && profileApproved,
                !hasProfile
                    ? Texts["Slice.Readiness.Profile.Select"]
                    : profileApproved
                        ? $"{SelectedPrinter!.DisplayName} · {SelectedMaterial!.DisplayName} · {SelectedQuality!.DisplayName}"
                        : Texts["Slice.Readiness.Profile.Review"]),
            CreateReadinessItem(
                SlicingReadinessKind.SlicerRuntime,
                "Slice.Readiness.Title.Runtime",
                hasRuntime,
                hasRuntime ? EngineStatus : Texts["Slice.Readiness.Runtime.NotReady"]),
            CreateReadinessItem(
                SlicingReadinessKind.BuildVolume,
                "Slice.Readiness.Title.BuildVolume",
                workspace.Validation.Fits,
                workspace.Validation.Fits
                    ? Texts.Format("Slice.Readiness.BuildVolume.Fits", workspace.BuildVolume.Width, workspace.BuildVolume.Depth, workspace.BuildVolume.Height)
                    : Texts["Slice.Readiness.BuildVolume.Outside"]),
            CreateReadinessItem(
                SlicingReadinessKind.ObjectCapabilities,
                "Slice.Readiness.Title.Capabilities",
                invalidCapabilityCount == 0 && !usesUnsupportedModifiersOrSeamFacePaint && materialChannelsAvailable,
                invalidCapabilityCount > 0
                    ? Texts.Format("Slice.Readiness.Capabilities.Invalid", invalidCapabilityCount)
                    : usesUnsupportedModifiersOrSeamFacePaint
                        ? Texts["Slice.Readiness.Capabilities.Unsupported"]
                        : materialChannelsAvailable
                            ? Texts["Slice.Readiness.Capabilities.Ready"]
                            : Texts.Format(
                                "Slice.Readiness.Capabilities.Channels",
                                requestedMaterialChannelCount + 1,
                                availableMaterialChannels))
        };
        // Missing runtime, profile or model share one status and summary; the items tell which
        // piece is missing.
        if (!hasRuntime || !hasProfile || !hasModel)
        {
            return BlockReadiness("Slice.Readiness.Block.MissingStatus", "Slice.Readiness.Block.MissingSummary", workspace, items);
        }

        if (!profileApproved)
        {
            return BlockReadiness(
                "Slice.Readiness.Block.ProfileStatus",
                "Slice.Readiness.Block.ProfileSummary",
                workspace,
                items);
        }

        // When validation is not current, pending or checking and insufficient resources get their
        // own key. Any other status falls back to the outside-build-volume text, used for both
        // status and summary.
        if (!workspace.HasCurrentValidation)
        {
            var statusKey = workspace.CheckStatus is WorkspaceCheckStatus.Pending or WorkspaceCheckStatus.Checking
                ? "Workspace.Check.Pending"
                : workspace.CheckStatus == WorkspaceCheckStatus.ResourceInsufficient
                    ? "Workspace.Check.ResourceInsufficient"
                    : "Slice.Readiness.BuildVolume.Outside";
            return BlockReadiness(statusKey, statusKey, workspace, items);
        }

        // Built directly rather than through BlockReadiness because the status text needs the
        // invalid count as a format argument.
        if (invalidCapabilityCount > 0)
        {
            return new SlicingReadinessResult(
                false,
                DesktopDisplayMessage.Resource("Slice.Readiness.Capabilities.Invalid", invalidCapabilityCount),
                DesktopDisplayMessage.Resource("Slice.Readiness.Block.InvalidSummary"),
                workspace,
                items);
        }

        if (usesUnsupportedModifiersOrSeamFacePaint)
        {
            return BlockReadiness(
                "Slice.Readiness.Capabilities.Unsupported",
                "Slice.Readiness.Block.UnsupportedSummary",
                workspace,
                items);
        }

        // The summary carries the needed and available channel counts, computed the same way as in
        // the capabilities item.
        if (!materialChannelsAvailable)
        {
            return new SlicingReadinessResult(
                false,
                DesktopDisplayMessage.Resource("Slice.Readiness.Block.ChannelsStatus"),
                DesktopDisplayMessage.Resource(
                    "Slice.Readiness.Block.ChannelsSummary",
                    requestedMaterialChannelCount + 1,
                    availableMaterialChannels),
                workspace,
                items);
        }

        // The only passing result; both messages are empty raw text.
        return new SlicingReadinessResult(
            true,
            DesktopDisplayMessage.Raw(string.Empty),
            DesktopDisplayMessage.Raw(string.Empty),
            workspace,
            items);
    }

    /// <summary>
    /// Maps the pass flag to the localized pass/action status text and to Success or Warning tone.
    /// The title key is resolved here, while the message arrives already localized.
    /// </summary>
    private SlicingReadinessItem CreateReadinessItem(
        SlicingReadinessKind kind,
        string titleKey,
        bool passed,
        string message)
    {
        return new SlicingReadinessItem(
            kind,
            Texts[titleKey],
            Texts[passed ? "Slice.Readiness.Status.Pass" : "Slice.Readiness.Status.Action"],
            message,
            passed ? PpSemanticTone.Success : PpSemanticTone.Warning,
            passed);
    }

    /// <summary>
    /// Shortcut for blocked results whose status and summary need no format arguments.
    /// </summary>
    private static SlicingReadinessResult BlockReadiness(
        string statusKey,
        string summaryKey,
        ModelWorkspaceSnapshot workspace,
        IReadOnlyList<SlicingReadinessItem> items)
    {
        return new SlicingReadinessResult(
            false,
            DesktopDisplayMessage.Resource(statusKey),
            DesktopDisplayMessage.Resource(summaryKey),
            workspace,
            items);
    }
    /// <summary>
    /// Scripted self-test of the quick-print flow against this live view model. It runs only with
    /// debug test features on and nothing busy or submitting. The result is written to
    /// DebugQuickPrintAuditResult as JSON whether the audit passes or throws.
    /// </summary>
    [RelayCommand]
    private async Task DebugRunQuickPrintAuditAsync(CancellationToken cancellationToken)
    {
        if (!IsDebugTestFeatureEnabled || IsBusy || IsPrintSubmissionInProgress)
        {
            return;
        }

        // Language, support setting and the dispatch counter are captured so the finally block can
        // restore them and report how many dispatches happened during the audit.
        var language = LanguageSettings.SelectedOption.Code;
        var support = SupportEnabled;
        var dispatchBefore = Interlocked.Read(ref _printDispatchCalls);
        var passed = new List<string>();
        string? failure = null;
        DebugQuickPrintAuditResult = "Running";
        try
        {
            ResetDebugPresentationState(false);
            IsDebugPresentationActive = true;
            DebugPresentationName = "quick-print-v6-audit";
            // The wizard is forced straight to the confirm step without a real printer or model.
            _quickPrintWizard.Start();
            _quickPrintWizard.PrinterSelected();
            _quickPrintWizard.ModelSelected();

            // The first analysis waits on a gate that is never completed here. Starting close
            // preparation while it runs, then ending it, must stop the check and unlock settings.
            var oldGate = new TaskCompletionSource<QuickPrintGeometryAnalysis>();
            _debugQuickPrintAnalysis = _ => oldGate.Task;
            var oldTask = RunQuickPrintChecksAsync(cancellationToken);
            Assert(IsQuickPrintChecking, "checking-started");
            Assert(BeginClosePreparation(), "close-preparation-started");
            EndClosePreparation();
            Assert(!IsQuickPrintChecking && CanEditQuickPrintSettings,
                "close-failure-unlocks-settings");
            // A retry starts before the stale analysis resolves. When the old result then arrives,
            // checking must stay on and only the current result may be published.
            var currentGate = new TaskCompletionSource<QuickPrintGeometryAnalysis>();
            _debugQuickPrintAnalysis = _ => currentGate.Task;
            var currentTask = RunQuickPrintChecksAsync(cancellationToken);
            oldGate.SetResult(CreateQuickPrintGeometryFixture("old"));
            await oldTask;
            Assert(IsQuickPrintChecking, "late-old-result-does-not-unlock-current-check");
            var currentAnalysis = CreateQuickPrintGeometryFixture("current");
            currentGate.SetResult(currentAnalysis);
            await currentTask;
            Assert(!IsQuickPrintChecking && ReferenceEquals(_quickPrintGeometry, currentAnalysis),
                "retry-publishes-current-result");

            // Switching language must change texts without starting a new analysis or replacing
            // the stored geometry.
            var runs = _quickPrintAnalysisRuns;
            await LanguageSettings.SetPreferenceAsync("en-US", cancellationToken);
            var english = QuickPrintPageTitle;
            await LanguageSettings.SetPreferenceAsync("zh-CN", cancellationToken);
            Assert(english != QuickPrintPageTitle
                   && _quickPrintAnalysisRuns == runs
                   && ReferenceEquals(_quickPrintGeometry, currentAnalysis),
                "language-refresh-without-analysis");

            // Setting SupportEnabled directly must not count as a user choice. Going through
            // QuickPrintSupportEnabled records one, which ShouldEnable then honours.
            _quickPrintSupportPreference.BeginModel();
            SupportEnabled = true;
            SupportEnabled = false;
            Assert(_quickPrintSupportPreference.ShouldEnable(true, false),
                "programmatic-support-is-not-user-choice");
            SupportEnabled = true;
            QuickPrintSupportEnabled = false;
            Assert(!_quickPrintSupportPreference.ShouldEnable(true, false),
                "explicit-support-choice-is-preserved");

            // Loading a path under a fresh GUID in the temp folder must throw
            // FileNotFoundException, leave the wizard on the pick-model step and leave the
            // workspace revision unchanged.
            ChangeQuickPrintModel();
            var revision = _workspaceService.Revision;
            var loadFailed = false;
            try
            {
                await LoadQuickPrintModelsAsync(
                    [Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".stl")],
                    cancellationToken);
            }
            catch (FileNotFoundException)
            {
                loadFailed = true;
            }
            Assert(loadFailed && IsQuickPrintPickModelStep && _workspaceService.Revision == revision,
                "failed-load-does-not-advance-or-replace-model");

            // Drives the wizard into the send step after a failed submission, once with a failure
            // text and once with a not-confirmed text.
            foreach (var outcome in new[] { "failed", "unknown" })
            {
                _quickPrintWizard.ModelSelected();
                _quickPrintWizard.SliceCompleted("debug-audit-ready-id");
                _quickPrintWizard.BeginSubmitting("debug-audit-ready-id");
                _quickPrintWizard.SubmissionFailed();
                SendDialogPhase = SendDialogPhase.Failure;
                SetDispatchStatusText(outcome == "unknown"
                    ? "Send.Runtime.Result.NotConfirmed"
                    : "Send.Runtime.Debug.Failure");
                NotifyQuickPrintPresentation();
                RefreshQuickPrintTextPresentation();
                // Yielding at background priority lets queued UI work run before checking that
                // nothing was dispatched on its own.
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
                Assert(IsQuickPrintSendStep && !IsQuickPrintSubmitting && !IsQuickPrintDoneStep
                       && Interlocked.Read(ref _printDispatchCalls) == dispatchBefore,
                    $"{outcome}-presentation-does-not-auto-dispatch");
                _quickPrintWizard.ReturnToSelection(false);
            }

            // Resetting presentation must also clear a suspended quick print.
            _quickPrintSuspended = true;
            ResetDebugPresentationState(false);
            Assert(!_quickPrintSuspended && !IsQuickPrintActive, "debug-reset-clears-suspension");
        }
        catch (Exception exception)
        {
            // A failed Assert throws with the check's name, so the reason names the first failing
            // check; other exceptions are reported the same way.
            failure = exception.GetType().Name + ": " + exception.Message;
        }
        finally
        {
            // Cleanup runs even after a failure: it removes the analysis hook, cancels checks and
            // restores support and language. The language is restored with CancellationToken.None
            // so a cancelled audit still restores it.
            _debugQuickPrintAnalysis = null;
            CancelQuickPrintChecks();
            EndClosePreparation();
            ResetDebugPresentationState(true);
            SupportEnabled = support;
            _quickPrintSupportPreference.BeginModel();
            await LanguageSettings.SetPreferenceAsync(language, CancellationToken.None);
            DebugQuickPrintAuditResult = JsonSerializer.Serialize(new
            {
                passed = failure is null,
                checks = passed,
                reason = failure,
                dispatchEntriesDelta = Interlocked.Read(ref _printDispatchCalls) - dispatchBefore,
                method = "Real ViewModel; controlled analysis and terminal-state fixtures; dispatch entry count, not transport measurement"
            });
        }

        // Throws on the first false condition; otherwise records the name in the passed list
        // reported in the JSON.
        void Assert(bool condition, string name)
        {
            if (!condition)
            {
                throw new InvalidOperationException(name);
            }
            passed.Add(name);
        }
    }

    /// <summary>
    /// The close-blocked flag only has effect while a print submission is still in progress.
    /// </summary>
    public bool IsQuickPrintCloseBlocked => _quickPrintCloseBlocked && IsPrintSubmissionInProgress;

    /// <summary>
    /// An active USB print takes precedence: its own blocked flag and details are shown, and the
    /// quick-print flag is left unchanged.
    /// </summary>
    internal void ReportQuickPrintCloseBlocked()
    {
        if (IsUsbPrintActive)
        {
            IsUsbCloseBlocked = true;
            ShowUsbPrintDetails();
            return;
        }
        _quickPrintCloseBlocked = true;
        OnPropertyChanged(nameof(IsQuickPrintCloseBlocked));
    }

    /// <summary>
    /// UI-facing view of SupportEnabled. Writes are ignored while settings are locked or when the
    /// value is unchanged, so only real toggles are recorded as a user choice.
    /// </summary>
    public bool QuickPrintSupportEnabled
    {
        get => SupportEnabled;
        set
        {
            if (!CanEditQuickPrintSettings || value == SupportEnabled)
            {
                return;
            }
            _quickPrintSupportPreference.RecordUserChoice();
            SupportEnabled = value;
        }
    }

    /// <summary>
    /// True while the interlocked print-operation flag is non-zero or the wizard is submitting.
    /// </summary>
    public bool IsPrintSubmissionInProgress => Volatile.Read(ref _printOperationActive) != 0 || IsQuickPrintSubmitting;
    public IReadOnlyList<string> QuickPrintStepLabels => [
        Texts["QuickPrint.Step.Printer"],
        Texts["QuickPrint.Step.Model"],
        Texts["QuickPrint.Step.Slice"],
        Texts["QuickPrint.Step.Send"]
    ];
    /// <summary>
    /// Zero-based index for the step shell: step number 1 maps to 0, and the done step maps to 4,
    /// one past the last label.
    /// </summary>
    public int QuickPrintShellStep => IsQuickPrintDoneStep ? 4 : QuickPrintStepNumber - 1;
    /// <summary>
    /// The last preview layer, or null when no preview is loaded.
    /// </summary>
    public GCodePreviewLayer? QuickPrintPreviewLayer =>
        PreviewDocument?.Layers.LastOrDefault();
    public bool CanEditQuickPrintSettings =>
        IsQuickPrintConfirmStep && !IsBusy && !IsQuickPrintChecking;
    public bool CanChangeQuickPrintSelection =>
        IsQuickPrintActive && !IsBusy && !IsQuickPrintSubmitting && !IsQuickPrintDoneStep;
    /// <summary>
    /// Quick print shows its own progress only when it started the slice and the wizard is active;
    /// the global bar is hidden in that case.
    /// </summary>
    public bool IsQuickPrintSlicingProgressVisible =>
        _quickPrintSlicingHost && IsQuickPrintActive && IsSlicingOperationRunning;
    public bool IsGlobalSlicingProgressVisible =>
        IsSlicingOperationRunning && !IsQuickPrintSlicingProgressVisible;
    public bool HasQuickPrintFooter => IsQuickPrintConfirmStep || IsQuickPrintSendStep;
    /// <summary>
    /// After submission, the submitted job's names take precedence over the live selection.
    /// </summary>
    public string QuickPrintSubmittedModel =>
        _quickPrintSubmittedJob?.ModelName ?? LocalizedModelName;
    public string QuickPrintSubmittedPrinter =>
        _quickPrintSubmittedJob?.TargetName ?? QuickPrintPrinterSummary;
    public string QuickPrintSupportText =>
        Texts[SupportEnabled ? "QuickPrint.SupportOn" : "QuickPrint.SupportOff"];
    public string QuickPrintMaterialText =>
        Texts.Format("QuickPrint.MaterialConfirmation", SelectedMaterial?.DisplayName ?? Texts["Common.NoMaterialSelected"]);
    /// <summary>
    /// Chips are used only for two or three quality profiles.
    /// </summary>
    public bool UseQuickPrintQualityChips => Qualities.Count is >= 2 and <= 3;
    /// <summary>
    /// A new list is built on each get; a choice is marked selected by matching profile id.
    /// </summary>
    public IReadOnlyList<QuickPrintQualityChoice> QuickPrintQualityChoices =>
        [.. Qualities.Select(profile => new QuickPrintQualityChoice(
            profile,
            QuickPrintQualityLabel(profile),
            profile.Id == SelectedQuality?.Id))];

    private string QuickPrintQualityLabel(SlicerPresetOption profile) =>
        QuickPrintQualityLabel(profile, Texts);

    /// <summary>
    /// Keyword order matters: "Ultra" is tested before "Fast", so an id containing both gets the
    /// ultra-fast label. Without a keyword, the display name before any '@' is used. Example: id
    /// "Normal" with layer height "0.2" gives the standard label plus " · 0.2 mm".
    /// </summary>
    internal static string QuickPrintQualityLabel(
        SlicerPresetOption profile,
        IDesktopLocalizationService texts)
    {
        // Match against the stable profile id, not the translated display name —
        // otherwise the keyword check silently fails in every non-English
        // locale and the label copy-pastes the verbose profile name verbatim.
        var label = profile.Id.Contains("Ultra", StringComparison.OrdinalIgnoreCase)
            ? texts["QuickPrint.Quality.UltraFast"]
            : profile.Id.Contains("Quick", StringComparison.OrdinalIgnoreCase)
                || profile.Id.Contains("Fast", StringComparison.OrdinalIgnoreCase)
                ? texts["QuickPrint.Quality.Fast"]
                : profile.Id.Contains("Normal", StringComparison.OrdinalIgnoreCase)
                  || profile.Id.Contains("Standard", StringComparison.OrdinalIgnoreCase)
                    ? texts["QuickPrint.Quality.Standard"]
                    : profile.Id.Contains("Slow", StringComparison.OrdinalIgnoreCase)
                      || profile.Id.Contains("Fine", StringComparison.OrdinalIgnoreCase)
                        ? texts["QuickPrint.Quality.Fine"]
                        : profile.DisplayName.Split('@')[0].Trim();
        return string.IsNullOrWhiteSpace(profile.LayerHeight)
            ? label
            : label + " · " + profile.LayerHeight + " mm";
    }

    /// <summary>
    /// Ignores a choice whose profile is not in the current quality list, for example one built
    /// from an earlier list. Otherwise it applies the choice and refreshes the wizard properties.
    /// </summary>
    [RelayCommand]
    private void SelectQuickPrintQuality(QuickPrintQualityChoice? choice)
    {
        if (!CanEditQuickPrintSettings || choice is null || !Qualities.Contains(choice.Profile))
        {
            return;
        }
        SelectedQuality = choice.Profile;
        NotifyQuickPrintPresentation();
    }

    /// <summary>
    /// Empty when settings can't be edited or slicing is allowed. Otherwise readiness is evaluated
    /// again on every read and its summary is localized.
    /// </summary>
    public string QuickPrintBlockingReason =>
        !CanEditQuickPrintSettings || CanQuickPrintSlice
            ? string.Empty
            : EvaluateCurrentSliceReadiness().BlockingSummary.Format(Texts);
    /// <summary>
    /// Connection status is shown only once a quick-print printer is chosen.
    /// </summary>
    public string QuickPrintConnectionStatus =>
        _selectedQuickPrintPrinter is null ? string.Empty : ProtocolStatus;

    /// <summary>
    /// Goes back to printer selection only if the wizard accepts it. It then drops the chosen
    /// printer, target lock, connection confirmation and preview review, and reloads the printer
    /// list.
    /// </summary>
    [RelayCommand]
    private async Task ChangeQuickPrintPrinterAsync(CancellationToken cancellationToken)
    {
        if (!CanChangeQuickPrintSelection || !_quickPrintWizard.ReturnToSelection(true))
        {
            return;
        }
        CancelQuickPrintChecks();
        _selectedQuickPrintPrinter = null;
        LockedPrintTarget = null;
        IsPrinterConnectionConfirmed = false;
        IsPreviewReviewed = false;
        NotifyQuickPrintPresentation();
        await RefreshQuickPrintPrintersAsync(cancellationToken);
    }

    /// <summary>
    /// Goes back to model selection while keeping the printer; only checks and the preview review
    /// are reset.
    /// </summary>
    [RelayCommand]
    private void ChangeQuickPrintModel()
    {
        if (!CanChangeQuickPrintSelection || !_quickPrintWizard.ReturnToSelection(false))
        {
            return;
        }
        CancelQuickPrintChecks();
        IsPreviewReviewed = false;
        NotifyQuickPrintPresentation();
    }

    /// <summary>
    /// Clears every piece of state RebuildQuickPrintChecks reads, so the next rebuild starts empty.
    /// Before that, the geometry session is invalidated and the running check command cancelled.
    /// </summary>
    private void CancelQuickPrintChecks()
    {
        _quickPrintGeometrySession.Invalidate();
        RunQuickPrintChecksCommand.Cancel();
        _quickPrintGeometry = null;
        _quickPrintGeometryFailed = false;
        IsQuickPrintChecking = false;
        QuickPrintChecks.Clear();
    }
}
