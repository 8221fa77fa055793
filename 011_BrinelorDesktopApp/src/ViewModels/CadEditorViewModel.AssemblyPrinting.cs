/*
 * Builds assembly print layouts, resolves one printed assembly part into an output snapshot for
 * export, and keeps the assembly move fields and panel state in step with the session document.
 * CreateAssemblyPrintLayoutAsync compiles meshes for all parts, builds a layout on the bounded
 * reference platform, writes it back through the session, and rebuilds the batch list.
 * CreateResolvedOutputDocumentAsync stores its result in _assemblyPrintSnapshot, which
 * ExportAssemblyBatch3mfAsync requires. SynchronizeAssemblyMoveFields turns the selected part's
 * evaluated pose into six editable values and tracks draft conflicts against the last baseline.
 * The remaining properties derive labels, status keys and tool flags from section, action id and
 * gizmo mode.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Both batch gates run first; if either one declines, the command returns without clearing
    /// AssemblyError or touching IsBusy.
    /// </summary>
    [RelayCommand]
    private async Task CreateAssemblyPrintLayoutAsync(CancellationToken cancellationToken)
    {
        if (!await PassNapkinRingBatchGateAsync(
            NkrT("Design.NapkinRing.Target.PrintLayout"),
            true))
        {
            return;
        }

        if (!await PassBookmarkBatchGateAsync(
            BmkT("Design.Bookmark.Target.PrintLayout"),
            true))
        {
            return;
        }

        // Clears the previous failure so a successful run leaves no stale message.
        AssemblyError = "";
        // ownsBusy records whether this call set IsBusy, so the finally block clears only its own
        // flag; when the check below throws because another operation is already busy, that
        // operation's IsBusy stays set.
        var ownsBusy = false;
        try
        {
            if (_session.IsReadOnly || IsBusy || IsAnyPreviewActive)
                throw new InvalidOperationException("请在可写工程中结束预览后创建打印布局。");
            var document = _session.Document;
            var platform = _session.AuthoringContext.ReferenceWorkspace;
            // A layout needs finite platform dimensions, so an unbounded reference workspace is
            // refused before any compile work starts.
            if (!platform.IsBounded)
                throw new InvalidOperationException("请先在设计页选择明确尺寸的目标参考平台。");
            IsBusy = true;
            ownsBusy = true;
            // The document is captured before the await, so the meshes belong to that instance
            // even if the session moves on meanwhile.
            var meshes = await _meshCompiler.CompileAssemblyPartsAsync(document, cancellationToken);
            // ProjectId and Revision are compared after compiling; if either changed, the meshes
            // no longer match the session and the layout is refused rather than built from old
            // geometry.
            if (_session.Document.ProjectId != document.ProjectId ||
                _session.Document.Revision != document.Revision)
            {
                throw new InvalidOperationException("源工程已改变，请重新创建布局。");
            }

            // The default name is numbered from the existing layout count plus one, e.g. two
            // layouts already present gives number 3.
            var next = DesktopAssemblyGeometry.CreateLayout(
                document,
                meshes,
                CadTexts.Format(
                    "Design.Assembly.Ui.DefaultLayoutName",
                    document.Assembly!.PrintLayouts.Count + 1),
                platform);
            // The placement is replaced with the newly built value; the lambda ignores the current
            // one.
            _session.UpdateAssemblyPlacement(_ => next);
            RefreshAssemblyBatches();
            // Selects the final entry of the rebuilt list; on an empty list Last throws
            // InvalidOperationException, which the catch below turns into AssemblyError.
            SelectedAssemblyBatch = AssemblyBatches.Last();
        }
        catch (Exception ex) when (ex is InvalidOperationException or
            InvalidDataException or ArgumentException)
        {
            // Only these three exception types become a message; cancellation and any other
            // exception propagate after the finally block runs.
            AssemblyError = AssemblyFailureText(ex);
        }
        finally
        {
            // Cleared on every path where this command set it, including failures and exceptions
            // not caught above, so the editor never stays busy.
            if (ownsBusy)
                IsBusy = false;
        }
    }

    /// <summary>
    /// Flattens every batch of every print layout into one choice per batch, then restores the
    /// selection only if a choice with the same layout id and batch id still exists; otherwise the
    /// selection becomes null.
    /// </summary>
    private void RefreshAssemblyBatches()
    {
        var selected = SelectedAssemblyBatch;
        // A document without an assembly yields an empty list instead of null.
        AssemblyBatches = _session.Document.Assembly?.PrintLayouts
            .SelectMany(layout => layout.Batches.Select(batch => new AssemblyBatchChoice(
                layout.Id,
                batch.Id,
                batch.Name)
            {
                DisplayMessage = DesktopDisplayMessage.Resource(
                    "Design.Assembly.Ui.Detail.Batch",
                    layout.Name,
                    batch.Name,
                    batch.Placements.Count,
                    batch.Platform.Width,
                    batch.Platform.Depth,
                    batch.Platform.Height)
            }))
            .ToArray() ??
            Array.Empty<AssemblyBatchChoice>();
        SelectedAssemblyBatch = AssemblyBatches.FirstOrDefault(x =>
            x.LayoutId == selected?.LayoutId &&
            x.BatchId == selected.BatchId);
        // Each new choice resolves its display message against the current text set.
        foreach (var batch in AssemblyBatches)
            batch.RefreshLanguage(CadTexts);
    }

    /// <summary>
    /// Resolves the single printed part chosen in assembly mode into an output document; documents
    /// without an assembly fall back to CreateApplicationOutputDocument.
    /// </summary>
    private async Task<CadDocument> CreateResolvedOutputDocumentAsync(
        CancellationToken cancellationToken,
        int generation)
    {
        // Both fields are reset first, so a failed run leaves no snapshot from an earlier run for
        // the 3mf export to use.
        _assemblyPrintSnapshot = null;
        _assemblyOutputPartId = null;
        if (_session.Document.Assembly is null)
            return CreateApplicationOutputDocument();
        var selected = SelectedAssemblyPart ??
            throw new InvalidOperationException("请在装配模式中明确选择一个打印件。");
        if (selected.Purpose != CadPartPurpose.Printed)
            throw new InvalidOperationException("外购件和参考件不能制造输出，请选择打印件。");
        // Single throws when the occurrence or its definition is missing or duplicated.
        var definition = _session.Document.Assembly.Definitions.Single(d =>
            d.Id == _session.Document.Assembly.Occurrences.Single(p => p.Id == selected.Id)
                .DefinitionId);
        // The document selection must equal the definition's output ids as a set, so order does
        // not matter but any extra or missing object is refused.
        if (!_session.Document.SelectedObjectIds.SetEquals(definition.OutputIds))
        {
            throw new InvalidOperationException("本次只输出一个零件，请在零件树明确单选打印件。");
        }

        _assemblyOutputPartId = selected.Id;
        // Work is done on a snapshot taken now; the ProjectId, Revision and selected-id checks
        // after the await detect edits made during compilation.
        var source = _session.Document.CreateDetachedSnapshot();
        // Passing selected.Id limits compilation to that part, and meshes.Single() below requires
        // exactly one mesh back.
        var meshes = await _meshCompiler.CompileAssemblyPartsAsync(
            source,
            cancellationToken,
            selected.Id);
        // Cancellation is checked first, then the output generation, then the session state, each
        // before the part is resolved.
        cancellationToken.ThrowIfCancellationRequested();
        EnsureCadOutputGenerationCurrent(generation, source);
        if (_session.Document.ProjectId != source.ProjectId ||
            _session.Document.Revision != source.Revision ||
            SelectedAssemblyPart?.Id != selected.Id)
        {
            throw new InvalidOperationException("几何或所选零件已改变，旧输出快照已过期。");
        }

        var snapshot = DesktopAssemblyGeometry.ResolvePart(
            source,
            meshes.Single(),
            selected.Id,
            _session.AuthoringContext.ReferenceWorkspace);
        // Stored for ExportAssemblyBatch3mfAsync, which throws when this field is null.
        _assemblyPrintSnapshot = snapshot;
        SetLocalizedMessage(ref _assemblyOutputSummaryMessage,
            AssemblyOutputScopeMessage(selected, snapshot),
            nameof(AssemblyOutputSummary));
        return snapshot.OutputDocument;
    }

    /// <summary>
    /// Builds the localized scope summary: each output object appears as its name plus the first 8
    /// hex digits of its id, where "N" formatting gives 32 digits without hyphens. Unassigned
    /// exclusions show only a count; the other exclusion reasons show a name and the full
    /// occurrence id. Any unknown enum value throws.
    /// </summary>
    internal static DesktopDisplayMessage AssemblyOutputScopeMessage(
        AssemblyPartChoice selected,
        DesktopAssemblyPrintSnapshot snapshot)
    {
        var objects = snapshot.OutputDocument.Objects.Select(x =>
            DesktopDisplayMessage.Raw(
            x.Name + " [" + x.Id.ToString("N").Substring(0, 8) + "]"));
        var exclusions = snapshot.Exclusions
            .Select(x => x.Reason switch
            {
                DesktopAssemblyExclusionReason.Unassigned =>
                    DesktopDisplayMessage.Resource(
                        "Design.Assembly.Ui.Detail.Excluded.Unassigned",
                        x.Count),
                DesktopAssemblyExclusionReason.NotSelected =>
                    DesktopDisplayMessage.Resource(
                        "Design.Assembly.Ui.Detail.Excluded.NotSelected",
                        x.Name,
                        x.OccurrenceId.ToString("N")),
                DesktopAssemblyExclusionReason.Purchased =>
                    DesktopDisplayMessage.Resource(
                        "Design.Assembly.Ui.Detail.Excluded.Purchased",
                        x.Name,
                        x.OccurrenceId.ToString("N")),
                DesktopAssemblyExclusionReason.Reference =>
                    DesktopDisplayMessage.Resource(
                        "Design.Assembly.Ui.Detail.Excluded.Reference",
                        x.Name,
                        x.OccurrenceId.ToString("N")),
                _ => throw new ArgumentOutOfRangeException(nameof(x.Reason), x.Reason, null)
            })
            .ToArray();
        // All three purposes are mapped here even though CreateResolvedOutputDocumentAsync only
        // passes printed parts to this method.
        var purpose = selected.Purpose switch
        {
            CadPartPurpose.Printed => DesktopDisplayMessage.Resource(
                "Design.Assembly.Ui.Printed"),
            CadPartPurpose.Purchased => DesktopDisplayMessage.Resource(
                "Design.Assembly.Ui.Purchased"),
            CadPartPurpose.Reference => DesktopDisplayMessage.Resource(
                "Design.Assembly.Ui.Reference"),
            _ => throw new ArgumentOutOfRangeException(nameof(selected.Purpose), selected.Purpose, null)
        };
        // When nothing was excluded, the OutputScopeNone text replaces an empty joined list.
        return DesktopDisplayMessage.Resource(
            "Design.Assembly.Ui.Detail.OutputScope",
            selected.Name,
            purpose,
            selected.Id.ToString("N").Substring(0, 8),
            DesktopDisplayMessage.Join("Design.Assembly.Ui.Detail.OutputScopeSeparator", objects),
            exclusions.Length == 0
                ? DesktopDisplayMessage.Resource("Design.Assembly.Ui.Detail.OutputScopeNone")
                : DesktopDisplayMessage.Join("Design.Assembly.Ui.Detail.ExcludedSeparator", exclusions));
    }

    /// <summary>
    /// Export goes through preflight: the preview is prepared, and if it cannot be confirmed the
    /// preview's error text is thrown, so confirmation is never reached without a valid preview.
    /// </summary>
    private async Task ExportAssemblyThroughPreflightAsync(
        CadOutputIntent intent,
        string path,
        CancellationToken cancellationToken)
    {
        await PrepareCadOutputPreviewAsync(intent, cancellationToken);
        if (!CanConfirmCadOutputPreview)
            throw new InvalidOperationException(CadOutputPreviewErrorText);
        await ConfirmCadOutputPreviewAsync(path, cancellationToken);
    }

    /// <summary>
    /// Requires the snapshot left by CreateResolvedOutputDocumentAsync and passes
    /// EnsureCadOutputSourceCurrent as a callback to the writer.
    /// </summary>
    private async Task ExportAssemblyBatch3mfAsync(
        string path,
        CancellationToken cancellationToken)
    {
        var snapshot = _assemblyPrintSnapshot ??
            throw new InvalidOperationException("缺少明确的打印批次快照。");
        await DesktopAssemblyExport.WriteAsync(
            _meshCompiler,
            snapshot,
            path,
            "3mf",
            EnsureCadOutputSourceCurrent,
            cancellationToken);
    }

    public string AssemblyActionTitle => CadTexts["Design.Assembly.Ui.ActionTitle1"];
    /// <summary>
    /// The apply label switches on whether the display section is active.
    /// </summary>
    public string AssemblyActionApplyText => AssemblyDisplaySection
        ? CadTexts["Design.Assembly.Ui.ActionApplyText1"]
        : CadTexts["Design.Assembly.Ui.ActionApplyText2"];
    public string AssemblySourceText => CadTexts["Design.Assembly.Ui.SourceText1"];
    public string AssemblyViewText => CadTexts["Design.Assembly.Ui.ViewText1"];
    public string AssemblyReviewAnchorText => CadTexts["Design.Assembly.Ui.ReviewAnchorText1"];

    [RelayCommand]
    private void ReviewAssemblyAnchor()
    {
        RunAssemblyEdit(OverrideAssemblyAnchor);
    }
    public string AssemblyCreateLayoutText =>
        CadTexts["Design.Assembly.Ui.CreateLayoutText1"];

    private void InitializeAssemblyMoveFields()
    {
        SynchronizeAssemblyMoveFields(preserveDraft: false);
    }

    /// <summary>
    /// Runs only for the "move" action with a selected part and an assembly present. With
    /// preserveDraft false, every field is overwritten; with it true, fields the user has changed
    /// keep their values.
    /// </summary>
    private void SynchronizeAssemblyMoveFields(bool preserveDraft)
    {
        var assigned = SelectedAssemblyPart;
        if (AssemblyAction?.Id != "move" ||
            assigned is null ||
            _session.Document.Assembly is not { } assembly)
        {
            return;
        }

        var pose = TorviNia.Core.Editing.CadAssemblyPlacement.Evaluate(assembly)[assigned.Id];
        // The argument is clamped to [-1, 1] so rounding slightly past 1 cannot make Asin return
        // NaN; e.g. X.Z = -1 gives pitch 90°.
        var pitch = Math.Asin(Math.Clamp(-pose.X.Z, -1.0, 1.0));
        var cosPitch = Math.Abs(Math.Cos(pitch));
        // Near ±90° pitch, cos(pitch) is about zero and yaw and roll cannot be separated, so yaw
        // is fixed at 0 and roll is read from the Y axis instead; at exactly 90°, cosPitch is
        // about 6e-17, below 1e-8.
        var yaw = cosPitch > 1e-8
            ? Math.Atan2(pose.Y.Z, pose.Z.Z)
            : 0;
        var roll = cosPitch > 1e-8
            ? Math.Atan2(pose.X.Y, pose.X.X)
            : Math.Atan2(-pose.Y.X, pose.Y.Y);
        // Order is origin X, Y, Z, then yaw, pitch and roll in degrees, matched by index to
        // AssemblyValues.
        var values = new[]
        {
            pose.Origin.X,
            pose.Origin.Y,
            pose.Origin.Z,
            yaw * 180 / Math.PI,
            pitch * 180 / Math.PI,
            roll * 180 / Math.PI
        };
        // A field count other than six leaves the fields, conflicts and baseline unchanged.
        if (AssemblyValues.Count != values.Length)
            return;
        if (!preserveDraft)
            _assemblyMoveConflicts.Clear();
        for (var index = 0; index < values.Length; index++)
        {
            var field = AssemblyValues[index];
            // A field holds a draft when the user has uncommitted input in it or its value differs
            // from the previous baseline by more than 1e-8.
            var hasDraft = preserveDraft &&
                _assemblyMoveBaseline is { Length: 6 } baseline &&
                (field.HasUncommittedInput ||
                Math.Abs(field.Value - baseline[index]) > 1e-8);
            if (!hasDraft)
            {
                field.Value = values[index];
                field.HasUncommittedInput = false;
                _assemblyMoveConflicts.Remove(field.Key);
            }
            else if (Math.Abs(
                values[index] - _assemblyMoveBaseline![index]) > 1e-8)
            {
                _assemblyMoveConflicts.Add(field.Key);
            }
        }

        // The baseline always becomes the current pose, even where drafts were kept, so later
        // checks compare against the latest pose.
        _assemblyMoveBaseline = values;
    }

    /// <summary>
    /// Always drops the uncommitted flag; the value is restored from the baseline only under the
    /// move action and when the field is found within the baseline range, so a field not in
    /// AssemblyValues (index -1) only loses its flag.
    /// </summary>
    public void CancelAssemblyNumberInput(AssemblyNumberField field)
    {
        field.HasUncommittedInput = false;
        var index = AssemblyValues.ToList().IndexOf(field);
        if (AssemblyAction?.Id == "move" &&
            index >= 0 &&
            _assemblyMoveBaseline is { } baseline &&
            index < baseline.Length)
        {
            field.Value = baseline[index];
            _assemblyMoveConflicts.Remove(field.Key);
        }
    }

    [RelayCommand]
    private void ApplyAssemblyAction()
    {
        RunAssemblyEdit(ApplyAssemblyDraft);
    }

    [RelayCommand]
    private void ViewAssembly()
    {
        // Playback is paused and explosion time reset to 0 before view mode starts, so the view
        // opens on the unexploded frame.
        PauseAssembly();
        AssemblyExplosionTime = 0;
        AssemblyViewActive = true;
        IsAssemblyOpen = false;
        SchedulePreviewRefresh(false);
    }

    [RelayCommand]
    private void EditAssemblySource()
    {
        var occurrence = SelectedAssemblyPart;
        if (occurrence is null)
        {
            AssemblyError = CadTexts["Design.Assembly.Ui.Error.SelectPartToEdit"];
            return;
        }
        if (!CanSwitchEditorMode)
        {
            AssemblyError = CadTexts["Design.Assembly.Ui.Error.FinishBeforeSourceEdit"];
            return;
        }
        // Leaves nameplate editing with an empty selection first; if that is refused, nothing
        // below runs.
        if (!TryLeaveNameplateForSelection([], null))
            return;

        _session.ActivateItem(occurrence.Id);
        _itemSelectionContextDocumentId = null;
        ClearDesignItemSelection();
        _assemblySourceEditingId = occurrence.Id;
        // The project id is recorded with the occurrence id so source editing is tied to this
        // project.
        _assemblySourceEditingProject = _session.Document.ProjectId;
        SelectedEditorMode = EditorModeOptions[1];
        OnPropertyChanged(nameof(IsEditingAssemblySource));
        SchedulePreviewRefresh(false);
    }

    /// <summary>
    /// Rebuilds the anchor choices while keeping the chosen child and parent anchors by id; anchors
    /// needing review use a separate message key.
    /// </summary>
    private void RefreshAssemblyPlacement()
    {
        var document = _session.Document;
        var assembly = document.Assembly;
        var childAnchorId = AssemblyChildAnchor?.Id;
        var parentAnchorId = AssemblyParentAnchor?.Id;
        AssemblyAnchorChoices = assembly?.Anchors.Select(anchor => new AssemblyAnchorChoice(
            anchor.Id,
            anchor.Name)
        {
            DisplayMessage = Services.DesktopDisplayMessage.Resource(
                anchor.RequiresReview
                    ? "Design.Assembly.Ui.Detail.AnchorReview"
                    : "Design.Assembly.Ui.Detail.Anchor",
                assembly.Definitions.Single(d =>
                    d.Id == assembly.Occurrences.Single(p => p.Id == anchor.OccurrenceId)
                        .DefinitionId).Name,
                anchor.Name)
        }).ToArray() ?? [];
        SetAssemblyPlacementStatus(
            "Design.Assembly.Ui.Status.Placement",
            assembly?.Occurrences.Count ?? 0,
            assembly?.Connections.Count ?? 0,
            assembly?.Occurrences.Count(x => x.IsGrounded) ?? 0,
            assembly?.Anchors.Count ?? 0);
        foreach (var anchor in AssemblyAnchorChoices)
            anchor.RefreshLanguage(CadTexts);
        // Child and parent lists are re-announced before reselecting, so the restored selections
        // come from the new lists.
        OnPropertyChanged(nameof(AssemblyChildAnchorChoices));
        OnPropertyChanged(nameof(AssemblyParentAnchorChoices));
        AssemblyChildAnchor = AssemblyChildAnchorChoices.FirstOrDefault(c =>
            c.Id == childAnchorId);
        AssemblyParentAnchor = AssemblyParentAnchorChoices.FirstOrDefault(c =>
            c.Id == parentAnchorId);
        OnPropertyChanged(nameof(AssemblyMateVisuals));
        // True only when an assembly exists and at least one anchor needs review.
        _assemblyPlacementReview = assembly?.Anchors.Any(a => a.RequiresReview) == true;
        // The origin text starts empty and is filled only when a part is selected and an assembly
        // exists.
        _assemblyPlacementOrigin = Services.DesktopDisplayMessage.Raw("");
        if (SelectedAssemblyPart is { } occurrence && assembly is not null)
        {
            var pose = TorviNia.Core.Editing.CadAssemblyPlacement.Evaluate(assembly)[
                occurrence.Id];
            _assemblyPlacementOrigin = Services.DesktopDisplayMessage.Resource(
                "Design.Assembly.Ui.Detail.Origin",
                pose.Origin.X, pose.Origin.Y, pose.Origin.Z);
        }
        OnPropertyChanged(nameof(AssemblyPlacementStatus));
    }

    public bool IsAssemblySelectToolActive =>
        GizmoMode == Workspace.WorkspaceGizmoMode.Select &&
        !AssemblyAnchorTask &&
        !AssemblyNeedsAnchors;
    /// <summary>
    /// Move and rotate share the action id "move" and are told apart by gizmo mode.
    /// </summary>
    public bool IsAssemblyMoveToolActive =>
        AssemblyPlacementSection &&
        AssemblyAction?.Id == "move" &&
        GizmoMode == Workspace.WorkspaceGizmoMode.Move;
    public bool IsAssemblyRotateToolActive =>
        AssemblyPlacementSection &&
        AssemblyAction?.Id == "move" &&
        GizmoMode == Workspace.WorkspaceGizmoMode.Rotate;
    public bool IsAssemblyAnchorToolActive => AssemblyPlacementSection && AssemblyAnchorTask;
    public bool IsAssemblyMateToolActive => AssemblyPlacementSection && AssemblyNeedsAnchors;

    public bool IsAssemblyTranslateStepToolActive =>
        AssemblyDisplaySection &&
        AssemblyAction?.Id == "translate-step" &&
        GizmoMode == Workspace.WorkspaceGizmoMode.Move;
    public bool IsAssemblyRotateStepToolActive =>
        AssemblyDisplaySection &&
        AssemblyAction?.Id == "rotate-step" &&
        GizmoMode == Workspace.WorkspaceGizmoMode.Rotate;
    public bool IsAssemblyPlaying => _assemblyPlaybackClock.IsRunning;

    /// <summary>
    /// Builds the status key suffix; e.g. placement section, no drafts, a selected ungrounded part
    /// with Depth 2 gives "Connected", while display section, form hidden, not playing and
    /// explosion time 0.5 gives "PausedFrame".
    /// </summary>
    public string AssemblyTaskStatus => CadTexts[
        "Design.Assembly.Ui." +
        (AssemblyDisplaySection
            ? (!ShowAssemblyStepForm
                ? (IsAssemblyPlaying
                    ? "Playing"
                    : AssemblyExplosionTime > 0d ? "PausedFrame" : "Display")
                : _assemblyEditingStepId is null
                    ? "StepDraft"
                    : "StepEditing")
            : HasAssemblyAnchorDraft
                ? "AnchorDraft"
                : HasAssemblyMatePreview
                    ? "MateDraft"
                    : SelectedAssemblyPart is null
                        ? "Parts"
                        : SelectedAssemblyPart.IsGrounded
                            ? "Grounded"
                            : SelectedAssemblyPart.Depth > 0
                                ? "Connected"
                                : "Root")];

    public string AssemblyCoordinateHint => CadTexts[
        AssemblyDisplaySection
            ? "Design.Assembly.Ui.DisplayCoordinates"
            : "Design.Assembly.Ui.PlacementCoordinates"];
    public string AssemblyInspectorTitle => SelectedAssemblyPart?.Name ??
        AssemblySection?.Label ?? CadTexts["Design.Assembly.Ui.Parts"];
    /// <summary>
    /// Pending when unassigned sources remain or any source is ineligible.
    /// </summary>
    public bool HasAssemblyPendingSources =>
        !AssemblyUnassignedEmpty || AssemblyIneligible.Count > 0;
    public bool HasAssemblyIneligibleSources => AssemblyIneligible.Count > 0;

    /// <summary>
    /// Step form and step list are exclusive inside the display section: the list shows exactly
    /// when the form does not.
    /// </summary>
    public bool ShowAssemblyStepForm =>
        AssemblyDisplaySection &&
        (AssemblyStepParametersOpen || HasAssemblyStepDraft);
    public bool AssemblyShowTaskName =>
        AssemblyAnchorTask || ShowAssemblyStepForm;
    /// <summary>
    /// Task actions are hidden only during a pose task whose values cannot be edited.
    /// </summary>
    public bool ShowAssemblyTaskActions => !AssemblyPoseTask || CanEditAssemblyValues;
    public bool ShowAssemblyEmptySteps =>
        !HasDesignAssemblySteps && !ShowAssemblyStepForm;
    /// <summary>
    /// A draft exists when the purpose or name fields differ from the selected part.
    /// </summary>
    public bool HasAssemblyIdentityDraft =>
        SelectedAssemblyPart is { } part &&
        (AssemblyPurpose != part.Purpose || AssemblyName != part.Name);
    public bool ShowAssemblyStepList =>
        AssemblyDisplaySection && !ShowAssemblyStepForm;

    public string AssemblyOutputRequestHint => CadTexts[
        "Design.Assembly.Ui.OutputRequestHint"];
}
