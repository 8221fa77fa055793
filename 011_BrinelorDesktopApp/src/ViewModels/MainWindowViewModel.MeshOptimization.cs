/*
 * Drives the main window's mesh optimization dialog, high-density mesh guidance notice, diagnosis
 * cancellation and repair confirmation, plus gallery restoration and academy page activation.
 * Computed properties derive UI state from busy and running flags, the workspace snapshot, and
 * private fields holding the current optimization candidate and the analyzed repair target.
 * Commands change those flags, then call notify helpers that raise PropertyChanged for each
 * derived property. NotifyMeshOptimizationStateChanged chains into NotifyMeshGuidanceStateChanged
 * because guidance visibility also depends on the optimization dialog. Candidate generation runs
 * through the workspace service with its own cancellation source and progress callback, and
 * applying a candidate replaces the mesh, refreshes the snapshot and marks prior artifacts stale.
 */
using Avalonia;
using Avalonia.Input.Platform;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using PriraFen.Modeling;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    private void RestoreLocalizedGallerySelection()
    {
        // Fallback order: the category remembered for the language change if it is still enabled,
        // then the first Recommendation category whether enabled or not, then any enabled one. If
        // nothing matches, null is passed on to SelectGalleryCategoryState.
        var selected = GalleryCategories.FirstOrDefault(item => item.Id == _languageGalleryCategoryId && item.IsEnabled)
            ?? GalleryCategories.FirstOrDefault(item => item.Category.Kind == Brinelor.Desktop.Content.DesktopGalleryCategoryKind.Recommendation)
            ?? GalleryCategories.FirstOrDefault(item => item.IsEnabled);
        SelectGalleryCategoryState(selected);
        // Cleared so the remembered id is used for only one restore.
        _languageGalleryCategoryId = null;
    }

    /// <summary>
    /// Skips the reload when academy content was already loaded for the current language; otherwise
    /// refreshes all desktop content.
    /// </summary>
    internal Task ActivateAcademyPageAsync(CancellationToken cancellationToken)
        => _loadedAcademyLanguage == LanguageCode
            ? Task.CompletedTask
            : RefreshDesktopContentAsync(cancellationToken);

    /// <summary>
    /// Zero when automatic diagnosis is off or there is no snapshot; the threshold is inclusive, so
    /// an object with exactly HighDensityMeshTriangleThreshold triangles counts.
    /// </summary>
    public int HighDensityMeshCount => AutomaticMeshDiagnosisEnabled ? WorkspaceSnapshot?.Objects.Count(item => item.TriangleCount >= HighDensityMeshTriangleThreshold) ?? 0 : 0;

    /// <summary>
    /// Needs exactly one selected id; a multi-selection gives false even when every selected object
    /// is dense.
    /// </summary>
    public bool IsHighDensityMeshSelected =>
        AutomaticMeshDiagnosisEnabled &&
        WorkspaceSnapshot?.SelectedObjectIds.Count == 1 &&
        WorkspaceSnapshot.SelectedObject is { } selectedObject &&
        selectedObject.TriangleCount >= HighDensityMeshTriangleThreshold;

    /// <summary>
    /// Shown only while a diagnosis runs or has left a result or error, and hidden when dismissed
    /// or when the optimization dialog or repair confirmation is open over it.
    /// </summary>
    public bool IsMeshGuidanceNoticeVisible =>
        AutomaticMeshDiagnosisEnabled &&
        !IsMeshGuidanceDismissed &&
        !IsMeshOptimizationOpen &&
        !IsMeshRepairConfirmationOpen &&
        (IsMeshDiagnosisRunning || HasMeshDiagnosisResult || HasMeshDiagnosisError);

    public string MeshGuidanceTitle => Texts[HighDensityMeshCount > 0
        ? "Mesh.Guidance.Title.HighDensity"
        : "Mesh.Guidance.Title.Diagnosis"];

    /// <summary>
    /// With no dense meshes the read-only text is used; otherwise the count is formatted into
    /// either the selected-mesh message or the select-one message.
    /// </summary>
    public string MeshGuidanceDescription => HighDensityMeshCount == 0
        ? Texts["Mesh.Guidance.Description.ReadOnly"]
        : Texts.Format(IsHighDensityMeshSelected
            ? "Mesh.Guidance.Description.Selected"
            : "Mesh.Guidance.Description.SelectOne",
            HighDensityMeshCount);

    /// <summary>
    /// The analysis text is appended only once a result exists, giving "stage · analysis"; before
    /// that only the stage shows.
    /// </summary>
    public string MeshGuidanceAutomationText =>
        HasMeshDiagnosisResult
            ? $"{MeshGuidanceStage} · {MeshRepairAnalysisText}"
            : MeshGuidanceStage;

    /// <summary>
    /// Checked in priority order: an error wins over running, running wins over having no result,
    /// and a result with issues shows as Stale rather than Completed.
    /// </summary>
    public PpWorkbenchNoticeState MeshGuidanceNoticeState =>
        HasMeshDiagnosisError ? PpWorkbenchNoticeState.Failed :
        IsMeshDiagnosisRunning ? PpWorkbenchNoticeState.Running :
        !HasMeshDiagnosisResult ? PpWorkbenchNoticeState.Information :
        HasMeshDiagnosisIssues ? PpWorkbenchNoticeState.Stale :
        PpWorkbenchNoticeState.Completed;

    public bool CanAnalyzeHighDensityMesh =>
        AutomaticMeshDiagnosisEnabled &&
        IsHighDensityMeshSelected &&
        !IsBusy;

    public bool CanCancelMeshDiagnosis => IsMeshDiagnosisRunning && !IsMeshDiagnosisCancelling;

    /// <summary>
    /// Besides a diagnosis with issues, the analyzed mesh must still be the selected one, so a
    /// repair never acts on a mesh replaced since it was analyzed.
    /// </summary>
    public bool CanRepairDiagnosedMesh =>
        HasMeshDiagnosisResult &&
        HasMeshDiagnosisIssues &&
        !IsBusy &&
        IsCurrentMeshRepairAnalysisTarget();

    public bool CanConfirmMeshRepair => IsMeshRepairConfirmationOpen && CanRepairDiagnosedMesh && !IsMeshRepairRunning;

    public string MeshRepairProblemText =>
        _meshRepairAnalysisTopology is null
            ? Texts["Mesh.Repair.NoDiagnosis"]
            : FormatMeshTopology(_meshRepairAnalysisTopology);

    /// <summary>
    /// Weld and normals steps are always listed; hole filling, with its maximum diameter, and
    /// orientation are added only when their options are on, so both on gives four actions joined
    /// by " · ".
    /// </summary>
    public string MeshRepairPlanText
    {
        get
        {
            var actions = new List<string>
            {
                Texts["Mesh.Repair.Action.Weld"],
                Texts["Mesh.Repair.Action.Normals"]
            };
            if (RepairFillPlanarHoles)
            {
                actions.Add(Texts.Format("Mesh.Repair.Action.FillHoles", RepairMaximumHoleDiameter));
            }

            if (RepairOrientClosedComponents)
            {
                actions.Add(Texts["Mesh.Repair.Action.Orient"]);
            }

            return Texts.Format("Mesh.Repair.Plan", string.Join(" · ", actions));
        }
    }

    /// <summary>
    /// Same priority pattern as the guidance notice: error, then running, then an existing
    /// candidate, else information.
    /// </summary>
    public PpWorkbenchNoticeState MeshOptimizationNoticeState =>
        HasMeshOptimizationError ? PpWorkbenchNoticeState.Failed :
        IsMeshOptimizationRunning ? PpWorkbenchNoticeState.Running :
        _meshOptimizationCandidate is not null ? PpWorkbenchNoticeState.Completed :
        PpWorkbenchNoticeState.Information;

    public bool HasMeshOptimizationCandidate => _meshOptimizationCandidate is not null;

    /// <summary>
    /// A candidate that does not lower the triangle count cannot be applied, and nothing can be
    /// applied while generation is still running.
    /// </summary>
    public bool CanApplyMeshOptimizationCandidate =>
        _meshOptimizationCandidate is { } candidate &&
        candidate.OptimizedTriangleCount < candidate.OriginalTriangleCount &&
        !IsMeshOptimizationRunning;

    /// <summary>
    /// The slice status notification is held back whenever loading, a mesh dialog, a diagnosis or a
    /// slicing operation would overlap it.
    /// </summary>
    public bool IsSliceStatusNotificationActuallyVisible =>
        IsSliceStatusNotificationVisible &&
        !IsWorkspaceLoading &&
        !IsMeshOptimizationOpen &&
        !IsMeshDiagnosisRunning &&
        !IsMeshRepairConfirmationOpen &&
        !IsSlicingOperationRunning;

    /// <summary>
    /// Needs one selected object with at least the literal 1000 triangles, which is separate from
    /// HighDensityMeshTriangleThreshold, and no block reason from the workspace service.
    /// </summary>
    public bool CanOpenMeshOptimization =>
        !IsBusy &&
        WorkspaceSnapshot?.SelectedObjectIds.Count == 1 &&
        WorkspaceSnapshot.SelectedObject is { TriangleCount: >= 1000 } &&
        _workspaceService.GetSelectedMeshOptimizationBlockReason() is null;

    /// <summary>
    /// Prefers the candidate's original count, falls back to the current selection's count before
    /// generation, and shows a dash with no selection.
    /// </summary>
    public string MeshOptimizationOriginalTriangleText => _meshOptimizationCandidate?.OriginalTriangleCount is { } triangles
        ? Texts.Format("Mesh.TriangleCount", triangles)
        : WorkspaceSnapshot?.SelectedObject is { } selected
            ? Texts.Format("Mesh.TriangleCount", selected.TriangleCount)
            : "—";

    public string MeshOptimizationCandidateTriangleText => _meshOptimizationCandidate is { } candidate
        ? Texts.Format("Mesh.Optimization.CandidateCount", candidate.OptimizedTriangleCount, candidate.ReductionPercent)
        : Texts["Mesh.Optimization.NotGenerated"];

    /// <summary>
    /// Up to four decimals, so 0.05 gives "0.05 mm" and 0.123456 gives "0.1235 mm".
    /// </summary>
    public string MeshOptimizationMeasuredErrorText => _meshOptimizationCandidate is { } candidate
        ? $"{candidate.MeasuredMaximumErrorMillimeters:0.####} mm"
        : Texts["Mesh.Optimization.NotMeasured"];

    [RelayCommand]
    private void OpenMeshOptimization()
    {
        if (_workspaceService.GetSelectedMeshOptimizationBlockReason() is { } reason)
        {
            SetLocalizedStatus(MeshOptimizationBlockReasonKey(reason), true);
            return;
        }

        _meshOptimizationCandidate = null;
        MeshOptimizationProgress = 0;
        SetMeshOptimizationStage("Mesh.Optimization.Stage.Ready");
        SetMeshOptimizationResult("Mesh.Optimization.Result.Safe");
        HasMeshOptimizationError = false;
        MeshOptimizationErrorText = string.Empty;
        IsMeshOptimizationOpen = true;
        NotifyMeshOptimizationStateChanged();
    }

    [RelayCommand]
    private void DismissMeshGuidance()
    {
        // Ignored while a diagnosis runs, so the notice keeps showing progress and the cancel
        // action.
        if (IsMeshDiagnosisRunning)
        {
            return;
        }

        IsMeshGuidanceDismissed = true;
        NotifyMeshGuidanceStateChanged();
    }

    [RelayCommand(CanExecute = nameof(CanCancelMeshDiagnosis))]
    private void CancelMeshDiagnosis()
    {
        // Repeated here for direct calls that bypass CanExecute.
        if (!CanCancelMeshDiagnosis)
        {
            return;
        }

        // Set before cancelling so UpdateMeshDiagnosisProgress stops overwriting the cancelling
        // stage with late progress stages.
        IsMeshDiagnosisCancelling = true;
        SetMeshGuidanceStage("Mesh.Diagnosis.Stage.Cancelling");
        SetLocalizedStatus("Mesh.Diagnosis.Stage.Cancelling");
        _meshDiagnosisCancellation?.Cancel();
        NotifyMeshDiagnosisDialogStateChanged();
    }

    [RelayCommand]
    private void OpenMeshRepairConfirmation()
    {
        // Guards the same conditions as the confirm button, showing the no-diagnosis status
        // instead of opening an unusable dialog.
        if (!CanRepairDiagnosedMesh)
        {
            SetLocalizedStatus("Mesh.Repair.NoDiagnosis", true);
            return;
        }

        // Clears any error from a previous attempt so the review starts clean.
        HasMeshRepairError = false;
        MeshRepairErrorText = string.Empty;
        SetMeshRepairStage("Mesh.Repair.Stage.Review");
        IsMeshRepairConfirmationOpen = true;
        NotifyMeshGuidanceStateChanged();
    }

    [RelayCommand]
    private void CancelMeshRepairConfirmation()
    {
        // The confirmation cannot be closed while the repair it started is running.
        if (IsMeshRepairRunning)
        {
            return;
        }

        IsMeshRepairConfirmationOpen = false;
        HasMeshRepairError = false;
        MeshRepairErrorText = string.Empty;
        NotifyMeshGuidanceStateChanged();
    }

    [RelayCommand]
    private async Task GenerateMeshOptimizationCandidateAsync()
    {
        // Re-entrancy guard: a second call during a run returns without starting another.
        if (IsMeshOptimizationRunning)
        {
            return;
        }

        _meshOptimizationCandidate = null;
        HasMeshOptimizationError = false;
        MeshOptimizationErrorText = string.Empty;
        MeshOptimizationProgress = 0;
        IsMeshOptimizationRunning = true;
        IsBusy = true;
        // The previous source is disposed before replacement; the token is captured locally so a
        // later cancel affects only this run.
        _meshOptimizationCancellation?.Dispose();
        _meshOptimizationCancellation = new CancellationTokenSource();
        var cancellationToken = _meshOptimizationCancellation.Token;
        // Progress<T> posts callbacks to the synchronization context captured when it is created,
        // so progress updates reach the bound properties on that context.
        var progress = new Progress<WorkspaceMeshOptimizationProgress>(value =>
        {
            MeshOptimizationProgress = value.Percent;
            SetMeshOptimizationStage(MeshOptimizationStageKey(value.Stage));
        });
        // Raised before awaiting so the UI shows the running state and the cleared candidate while
        // generation proceeds.
        NotifyMeshOptimizationStateChanged();
        try
        {
            var options = new WorkspaceMeshOptimizationOptions(MeshOptimizationMaximumError);
            _meshOptimizationCandidate = await _workspaceService.CreateSelectedMeshOptimizationCandidateAsync(
                options,
                progress,
                cancellationToken);
            var candidate = _meshOptimizationCandidate;
            // Equal counts, such as 5000 to 5000, report NoReduction, and
            // CanApplyMeshOptimizationCandidate stays false for that candidate.
            if (candidate.OptimizedTriangleCount < candidate.OriginalTriangleCount)
            {
                SetMeshOptimizationResult(
                    "Mesh.Optimization.Result.Generated",
                    candidate.OriginalTriangleCount,
                    candidate.OptimizedTriangleCount,
                    candidate.ReductionPercent,
                    candidate.MeasuredMaximumErrorMillimeters);
            }
            else
            {
                SetMeshOptimizationResult("Mesh.Optimization.Result.NoReduction");
            }

            SetMeshOptimizationStage("Mesh.Optimization.Stage.Generated");
            MeshOptimizationProgress = 100;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not treated as an error: the flag stays false and the result says
            // the mesh is unchanged.
            SetMeshOptimizationStage("Mesh.Optimization.Stage.Cancelled");
            SetMeshOptimizationResult("Mesh.Optimization.Result.Unchanged");
        }
        catch (Exception exception)
        {
            // The user sees generic localized text; the exception itself goes only to
            // ReportMeshOptimizationFailure.
            HasMeshOptimizationError = true;
            MeshOptimizationErrorText = Texts["Mesh.Optimization.Error.Generate"];
            SetMeshOptimizationStage("Mesh.Optimization.Stage.Failed");
            SetMeshOptimizationResult("Mesh.Optimization.Result.Failed");
            ReportMeshOptimizationFailure(exception, "generate-candidate");
        }
        finally
        {
            // Runs on every outcome, including cancellation and failure, so busy and running flags
            // never stay set.
            IsMeshOptimizationRunning = false;
            IsBusy = false;
            NotifyMeshOptimizationStateChanged();
        }
    }

    [RelayCommand]
    private void ApplyMeshOptimization()
    {
        // Checks CanApplyMeshOptimizationCandidate because this command has no CanExecute; the
        // null test also gives the compiler a non-null candidate.
        if (!CanApplyMeshOptimizationCandidate || _meshOptimizationCandidate is null)
        {
            return;
        }

        try
        {
            // Kept in a local because CloseMeshOptimization clears the field before the status
            // arguments would otherwise be read.
            var candidate = _meshOptimizationCandidate;
            _workspaceService.ApplyMeshOptimizationCandidate(candidate);
            // The snapshot is refreshed right after applying so derived properties read the new
            // mesh; existing artifacts are marked stale since they no longer match it.
            RefreshWorkspaceSnapshot();
            MarkArtifactStale(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource("Mesh.Optimization.ArtifactStale"), true);
            SetLocalizedStatus(
                "Mesh.Optimization.Applied",
                arguments: [candidate.OriginalTriangleCount, candidate.OptimizedTriangleCount]);
            CloseMeshOptimization();
        }
        catch (Exception exception)
        {
            // On failure the dialog stays open with the candidate kept, so applying can be tried
            // again.
            HasMeshOptimizationError = true;
            MeshOptimizationErrorText = Texts["Mesh.Optimization.Error.Apply"];
            SetMeshOptimizationStage("Mesh.Optimization.Stage.ApplyFailed");
            ReportMeshOptimizationFailure(exception, "apply-candidate");
            NotifyMeshOptimizationStateChanged();
        }
    }

    [RelayCommand]
    private void CancelMeshOptimization()
    {
        // While generating, this only requests cancellation and keeps the dialog open; the
        // generation catch block then sets the cancelled stage, and a later call closes the
        // dialog.
        if (IsMeshOptimizationRunning)
        {
            _meshOptimizationCancellation?.Cancel();
            SetMeshOptimizationStage("Mesh.Optimization.Stage.Cancelling");
            return;
        }

        CloseMeshOptimization();
    }

    private void CloseMeshOptimization()
    {
        // Disposes the source and drops the candidate so reopening always starts from nothing.
        _meshOptimizationCancellation?.Dispose();
        _meshOptimizationCancellation = null;
        _meshOptimizationCandidate = null;
        IsMeshOptimizationOpen = false;
        HasMeshOptimizationError = false;
        MeshOptimizationErrorText = string.Empty;
        NotifyMeshOptimizationStateChanged();
    }

    private void NotifyMeshOptimizationStateChanged()
    {
        // These derived properties have no notification of their own, so each is raised by name
        // after any optimization state change.
        OnPropertyChanged(nameof(MeshOptimizationNoticeState));
        OnPropertyChanged(nameof(HasMeshOptimizationCandidate));
        OnPropertyChanged(nameof(CanApplyMeshOptimizationCandidate));
        OnPropertyChanged(nameof(CanOpenMeshOptimization));
        OnPropertyChanged(nameof(IsSliceStatusNotificationActuallyVisible));
        OnPropertyChanged(nameof(MeshOptimizationOriginalTriangleText));
        OnPropertyChanged(nameof(MeshOptimizationCandidateTriangleText));
        OnPropertyChanged(nameof(MeshOptimizationMeasuredErrorText));
        NotifyMeshGuidanceStateChanged();
    }

    private void NotifyMeshGuidanceStateChanged()
    {
        // Every guidance and repair property is raised together because they share inputs; the
        // command must be notified separately so its CanExecute is re-evaluated.
        OnPropertyChanged(nameof(HighDensityMeshCount));
        OnPropertyChanged(nameof(IsHighDensityMeshSelected));
        OnPropertyChanged(nameof(IsMeshGuidanceNoticeVisible));
        OnPropertyChanged(nameof(MeshGuidanceTitle));
        OnPropertyChanged(nameof(MeshGuidanceDescription));
        OnPropertyChanged(nameof(MeshGuidanceAutomationText));
        OnPropertyChanged(nameof(MeshGuidanceNoticeState));
        OnPropertyChanged(nameof(CanAnalyzeHighDensityMesh));
        OnPropertyChanged(nameof(CanRepairDiagnosedMesh));
        OnPropertyChanged(nameof(CanConfirmMeshRepair));
        OnPropertyChanged(nameof(MeshRepairProblemText));
        OnPropertyChanged(nameof(MeshRepairPlanText));
        OnPropertyChanged(nameof(IsSliceStatusNotificationActuallyVisible));
        OnPropertyChanged(nameof(CanCancelMeshDiagnosis));
        CancelMeshDiagnosisCommand.NotifyCanExecuteChanged();
    }

    private void NotifyMeshDiagnosisDialogStateChanged()
    {
        // Used when only the diagnosis dialog state changes, such as entering the cancelling
        // state, then falls through to the full guidance refresh.
        OnPropertyChanged(nameof(CanCancelMeshDiagnosis));
        CancelMeshDiagnosisCommand.NotifyCanExecuteChanged();
        NotifyMeshGuidanceStateChanged();
    }

    private void UpdateMeshDiagnosisProgress(WorkspaceMeshAnalysisProgress value)
    {
        // Progress arriving after completion or a cancel request is ignored, so it cannot
        // overwrite the final or cancelling stage.
        if (!IsMeshDiagnosisRunning || IsMeshDiagnosisCancelling)
        {
            return;
        }

        // Math.Max keeps the bar from moving backwards: 40 followed by a late 35 stays at 40, and
        // the text shows "40%".
        MeshDiagnosisProgress = Math.Max(MeshDiagnosisProgress, value.Percent);
        MeshDiagnosisProgressText = $"{MeshDiagnosisProgress:0}%";
        SetMeshGuidanceStage(MeshDiagnosisStageKey(value.Stage));
        SetMeshDiagnosisElapsed(_meshDiagnosisStopwatch?.Elapsed ?? TimeSpan.Zero);
    }

    /// <summary>
    /// Under a minute passes total seconds as a double; from one minute on, whole minutes plus the
    /// seconds part, so 125 seconds gives 2 and 5.
    /// </summary>
    private void SetMeshDiagnosisElapsed(TimeSpan elapsed) => SetMeshDiagnosisElapsed(
        elapsed.TotalMinutes >= 1
            ? Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource(
                "Mesh.Diagnosis.Elapsed.MinutesSeconds",
                (int)elapsed.TotalMinutes,
                elapsed.Seconds)
            : Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource(
                "Mesh.Diagnosis.Elapsed.Seconds",
                elapsed.TotalSeconds));

    private bool IsCurrentMeshRepairAnalysisTarget()
    {
        // Without a remembered analysis object there is nothing the repair could target.
        if (_meshRepairAnalysisObjectId is not { } objectId)
        {
            return false;
        }

        // Finds the render mesh of the currently selected object, then requires both the
        // remembered id and the very same mesh instance, so a replaced mesh, such as after
        // optimization, fails the ReferenceEquals check.
        var item = WorkspaceSnapshot?.RenderMeshes.FirstOrDefault(item =>
            item.ObjectId == WorkspaceSnapshot.SelectedObjectId);
        return item is not null &&
               item.ObjectId == objectId &&
               ReferenceEquals(item.Mesh, _meshRepairAnalyzedMesh);
    }

    private void ResetMeshDiagnosisResult()
    {
        // Unlike InvalidateMeshDiagnosisResult, this also forgets the analyzed object, mesh and
        // topology and resets the analysis text to running.
        _meshRepairAnalysisObjectId = null;
        _meshRepairAnalyzedMesh = null;
        _meshRepairAnalysisTopology = null;
        HasMeshDiagnosisResult = false;
        HasMeshDiagnosisIssues = false;
        HasMeshDiagnosisError = false;
        MeshDiagnosisErrorText = string.Empty;
        SetMeshRepairAnalysis("Mesh.Repair.Analysis.Running");
        NotifyMeshGuidanceStateChanged();
    }

    private void InvalidateMeshDiagnosisResult()
    {
        // Keeps the analyzed object, mesh and topology fields while clearing the result flags and
        // closing any open repair confirmation.
        HasMeshDiagnosisResult = false;
        HasMeshDiagnosisIssues = false;
        HasMeshDiagnosisError = false;
        MeshDiagnosisErrorText = string.Empty;
        IsMeshRepairConfirmationOpen = false;
        NotifyMeshGuidanceStateChanged();
    }

    private void ReportMeshOptimizationFailure(Exception exception, string phase)
    {
        // Argument, invalid-operation and cancellation exceptions are not sent to telemetry.
        if (exception is ArgumentException or InvalidOperationException or OperationCanceledException)
        {
            return;
        }

        // Other failures are reported with the phase and the selected object's triangle count, or
        // "0" when nothing is selected.
        DesktopCrashTelemetryReporter.ReportBestEffort(
            _crashTelemetryService,
            "Workspace.MeshOptimization",
            exception,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["phase"] = phase,
                ["triangle_count"] = WorkspaceSnapshot?.SelectedObject?.TriangleCount.ToString() ?? "0"
            });
    }

    private void AppendHighDensityMeshNotice()
    {
        // Every call starts from a cleared diagnosis result before deciding the notice stage.
        ResetMeshDiagnosisResult();
        if (!AutomaticMeshDiagnosisEnabled)
        {
            // With automatic diagnosis off, the notice is marked dismissed along with a disabled
            // stage.
            IsMeshGuidanceDismissed = true;
            SetMeshGuidanceStage("Mesh.Guidance.Stage.Disabled");
            NotifyMeshGuidanceStateChanged();
            return;
        }
        // Otherwise the notice is undismissed and its stage depends on whether any dense mesh
        // exists.
        IsMeshGuidanceDismissed = false;
        SetMeshGuidanceStage(HighDensityMeshCount > 0 ? "Mesh.Guidance.Stage.Manual" : "Mesh.Guidance.Stage.NoHighDensity");
        NotifyMeshGuidanceStateChanged();
    }

    private void SetMeshOptimizationStage(string key, params object?[] arguments)
    {
        // Each setter below stores the resource message next to the text formatted through the
        // current Texts.
        _meshOptimizationStageMessage = Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource(key, arguments);
        MeshOptimizationStage = _meshOptimizationStageMessage.Format(Texts);
    }

    private void SetMeshOptimizationResult(string key, params object?[] arguments)
    {
        _meshOptimizationResultMessage = Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource(key, arguments);
        MeshOptimizationResultText = _meshOptimizationResultMessage.Format(Texts);
    }

    private void SetMeshDiagnosisElapsed(Brinelor.Desktop.App.Services.DesktopDisplayMessage message)
    {
        _meshDiagnosisElapsedMessage = message;
        MeshDiagnosisElapsedText = message.Format(Texts);
    }

    private void SetMeshDiagnosisSummary(string key, params object?[] arguments)
    {
        _meshDiagnosisSummaryMessage = Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource(key, arguments);
        MeshDiagnosisSummaryText = _meshDiagnosisSummaryMessage.Format(Texts);
    }

    private void SetMeshDiagnosisObjectName(Brinelor.Desktop.App.Services.DesktopDisplayMessage message)
    {
        _meshDiagnosisObjectNameMessage = message;
        MeshDiagnosisObjectName = message.Format(Texts);
    }

    private void SetMeshGuidanceStage(string key, params object?[] arguments)
    {
        _meshGuidanceStageMessage = Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource(key, arguments);
        MeshGuidanceStage = _meshGuidanceStageMessage.Format(Texts);
    }

    private void SetMeshRepairStage(string key, params object?[] arguments)
    {
        _meshRepairStageMessage = Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource(key, arguments);
        MeshRepairStage = _meshRepairStageMessage.Format(Texts);
    }

    private void SetMeshRepairAnalysis(string key, params object?[] arguments)
    {
        _meshRepairAnalysisMessage = Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource(key, arguments);
        MeshRepairAnalysisText = _meshRepairAnalysisMessage.Format(Texts);
    }

    /// <summary>
    /// Stages without their own key fall back to the generic running text.
    /// </summary>
    private static string MeshOptimizationStageKey(WorkspaceMeshOptimizationStage stage) => stage switch
    {
        WorkspaceMeshOptimizationStage.ReadingSource => "Mesh.Optimization.Stage.Reading",
        WorkspaceMeshOptimizationStage.MergingVertices => "Mesh.Optimization.Stage.Merging",
        WorkspaceMeshOptimizationStage.CalculatingRepresentatives => "Mesh.Optimization.Stage.Calculating",
        WorkspaceMeshOptimizationStage.RemovingTriangles => "Mesh.Optimization.Stage.Removing",
        WorkspaceMeshOptimizationStage.CompactingVertices => "Mesh.Optimization.Stage.Compacting",
        WorkspaceMeshOptimizationStage.CandidateReady => "Mesh.Optimization.Stage.Generated",
        _ => "Mesh.Optimization.Stage.Running"
    };

    /// <summary>
    /// Block reasons without their own key fall back to the generation error text.
    /// </summary>
    private static string MeshOptimizationBlockReasonKey(WorkspaceMeshOptimizationBlockReason reason) => reason switch
    {
        WorkspaceMeshOptimizationBlockReason.SelectOneObject => "Mesh.Optimization.Block.SelectOne",
        WorkspaceMeshOptimizationBlockReason.TriangleCountTooLow => "Mesh.Optimization.Block.TooSmall",
        WorkspaceMeshOptimizationBlockReason.FaceMarksPresent => "Mesh.Optimization.Block.FaceMarks",
        _ => "Mesh.Optimization.Error.Generate"
    };

    /// <summary>
    /// Analysis stages without their own key fall back to the generic running text.
    /// </summary>
    private static string MeshDiagnosisStageKey(TorviNia.Core.Exporting.StlMeshTopologyAnalysisStage stage) => stage switch
    {
        TorviNia.Core.Exporting.StlMeshTopologyAnalysisStage.PreparingVertexIndex => "Mesh.Diagnosis.Stage.Preparing",
        TorviNia.Core.Exporting.StlMeshTopologyAnalysisStage.AnalyzingTriangleEdges => "Mesh.Diagnosis.Stage.Edges",
        TorviNia.Core.Exporting.StlMeshTopologyAnalysisStage.CalculatingVolume => "Mesh.Diagnosis.Stage.Volume",
        TorviNia.Core.Exporting.StlMeshTopologyAnalysisStage.SummarizingTopology => "Mesh.Diagnosis.Stage.Summarizing",
        _ => "Mesh.Diagnosis.Stage.Running"
    };
}
