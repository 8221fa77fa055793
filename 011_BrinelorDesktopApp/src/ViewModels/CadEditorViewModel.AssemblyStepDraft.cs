/*
 * Manages the assembly editor's explosion-step draft, the inline step table and the part and
 * source lists. A draft step comes either from a gizmo gesture or from the numeric fields. It is
 * checked against a document snapshot held in _assemblyStepDraftSource and previewed there before
 * ConfirmAssemblyStepDraft writes it to the session, provided that snapshot's project and revision
 * still match. Timeline properties map AssemblyExplosionTime onto the step rows by their summed
 * durations. The selection helpers widen a picked object to every output of its definition and to
 * its hole groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using PpGestureAxis = Brinelor.Desktop.Workspace.WorkspaceTransformAxis;
using PpGizmoMode = Brinelor.Desktop.Workspace.WorkspaceGizmoMode;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Draft state: the uncommitted step, the id of the stored step being edited (null for a new
    /// step), and the document the draft was built on. CancelAssemblyStepDraft clears all three
    /// together.
    /// </summary>
    CadExplosionStep? _assemblyStepDraft;
    Guid? _assemblyEditingStepId;
    CadDocument? _assemblyStepDraftSource;
    CadVector3 _assemblyStepPivot;
    /// <summary>
    /// Re-entrancy guard for SelectAssemblySourceOutputs, whose session selection may call back
    /// into it.
    /// </summary>
    bool _selectingAssembly;

    /// <summary>
    /// Gestures are ignored until a draft source exists. Axis X gives (1,0,0), Y gives (0,1,0), and
    /// any other axis gives (0,0,1). Each call builds a fresh step with a new id, which replaces
    /// the previous draft wholesale.
    /// </summary>
    void UpdateAssemblyStepGesture(WorkspaceGizmoMode mode, WorkspaceTransformAxis axis, double primary, double secondary)
    {
        if (_assemblyStepDraftSource is null) return;
        var a = axis switch { PpGestureAxis.X => new CadVector3(1, 0, 0), PpGestureAxis.Y => new CadVector3(0, 1, 0), _ => new CadVector3(0, 0, 1) };
        SetAssemblyStepDraft(new(Guid.NewGuid(), AssemblyName, AssemblyStepDescription, _assemblyStepTargets, mode == PpGizmoMode.Move ? CadExplosionOperation.Translation : CadExplosionOperation.Rotation,
            mode == PpGizmoMode.Move ? CreateMoveDelta(axis, primary, secondary) : CadVector3.Zero, _assemblyStepPivot, a, mode == PpGizmoMode.Rotate ? primary : 0, AssemblyStepDuration));
    }

    /// <summary>
    /// The base document is captured only once per draft. Repeated gesture updates are therefore
    /// applied to the same original and never stack on a document that already holds the previous
    /// draft.
    /// </summary>
    void SetAssemblyStepDraft(CadExplosionStep step)
    {
        _assemblyStepDraftSource ??= _session.Document;
        var baseDoc = _assemblyStepDraftSource;
        var next = baseDoc with { Assembly = baseDoc.Assembly! with { ExplosionSteps = WithAssemblyStep(baseDoc.Assembly!.ExplosionSteps, step) } };
        // Validation runs before the draft is stored, so a step that throws leaves the previous
        // draft and preview untouched.
        CadAssemblyService.Validate(next);
        _assemblyStepDraft = step;
        OnPropertyChanged(nameof(HasAssemblyStepDraft));
        OnPropertyChanged(nameof(AssemblyActionHeading));
        NotifyStateProperties();
        if (_assemblySourcePreview is not null)
            PreviewSnapshot = Brinelor.Desktop.Cad.DesktopAssemblyProjection.Apply(next, _assemblySourcePreview, next.Assembly!.ExplosionSteps.Sum(x => x.DurationSeconds));
        SetAssemblyHint("Design.Assembly.Ui.Hint.StepDraft");
    }

    void PreviewAssemblyStepFromFields()
    {
        // Values still being typed must be committed first, or the step would be built from stale
        // numbers.
        if (AssemblyValues.Any(v => v.HasUncommittedInput)) throw AssemblyFailure("Design.Assembly.Ui.Error.FinishInput");
        var rotate = AssemblyAction?.Id == "rotate-step";
        var editingId = _assemblyEditingStepId;
        // When editing an existing step, its own targets are kept. Single throws if that step was
        // removed meanwhile.
        var targets = editingId is { } id
            ? _session.Document.Assembly!.ExplosionSteps.Single(x => x.Id == id).Targets
            : SelectedAssemblyStepTargets(_session.Document.Assembly);
        // CancelAssemblyStepDraft clears the editing id, so it is saved beforehand and restored on
        // the next line.
        CancelAssemblyStepDraft();
        PauseAssembly();
        _assemblyEditingStepId = editingId;
        // In rotate mode the X/Y/Z fields fill the pivot argument instead of the translation,
        // AX/AY/AZ give the axis and ANGLE gives the degrees. A translation gets a zero pivot, a Z
        // axis and angle 0.
        SetAssemblyStepDraft(new(_assemblyEditingStepId ?? Guid.NewGuid(), AssemblyName, AssemblyStepDescription, targets,
            rotate ? CadExplosionOperation.Rotation : CadExplosionOperation.Translation,
            rotate ? CadVector3.Zero : new(AssemblyValue("X"), AssemblyValue("Y"), AssemblyValue("Z")), rotate ? new(AssemblyValue("X"), AssemblyValue("Y"), AssemblyValue("Z")) : CadVector3.Zero,
            rotate ? new(AssemblyValue("AX"), AssemblyValue("AY"), AssemblyValue("AZ")) : new(0, 0, 1), rotate ? AssemblyValue("ANGLE") : 0, AssemblyStepDuration));
    }

    [RelayCommand]
    void ConfirmAssemblyStepDraft() => RunAssemblyEdit(() =>
    {
        if (AssemblyValues.Any(v => v.HasUncommittedInput)) throw AssemblyFailure("Design.Assembly.Ui.Error.FinishInput");
        var document = _session.Document;
        var step = _assemblyStepDraft ?? throw new InvalidOperationException("请先拖动操纵轴或预览数值。");
        // A draft whose base project or revision no longer matches the session document is
        // rejected, since the session changed after it was previewed.
        if (_assemblyStepDraftSource?.ProjectId != document.ProjectId || _assemblyStepDraftSource.Revision != document.Revision) throw new InvalidOperationException("步骤源工程已改变，请取消并重新预览。");
        // Name, description and duration are re-read from the fields, so edits made after the
        // preview are still saved.
        step = step with { Name = AssemblyName, Description = AssemblyStepDescription, DurationSeconds = AssemblyStepDuration };
        // A new step whose movement is negligible (summed absolute translation, or absolute angle,
        // at most 1e-8) is dropped without saving. An edited existing step is saved even if it is
        // zero.
        if (_assemblyEditingStepId is null && (step.Operation == CadExplosionOperation.Translation
            ? Math.Abs(step.Translation.X) + Math.Abs(step.Translation.Y) + Math.Abs(step.Translation.Z) <= 1e-8
            : Math.Abs(step.AngleDegrees) <= 1e-8))
        { CancelAssemblyStepDraft(); return; }
        _session.UpdateAssemblyPlacement(d => d with { Assembly = d.Assembly! with { ExplosionSteps = WithAssemblyStep(d.Assembly!.ExplosionSteps, step) } });
        CancelAssemblyStepDraft();
        // After committing, the timeline jumps to the end so the new step's effect is visible.
        AssemblyExplosionTime = AssemblyExplosionDuration;
    }, false);

    [RelayCommand]
    void CancelAssemblyStepDraft()
    {
        _assemblyStepDraft = null; _assemblyStepDraftSource = null; _assemblyEditingStepId = null; AssemblyStepParametersOpen = false; SetAssemblyHint("Design.Assembly.Ui.Hint.Select");
        // The preview refresh swaps the draft preview back for the plain document preview.
        OnPropertyChanged(nameof(HasAssemblyStepDraft)); SchedulePreviewRefresh(false); OnPropertyChanged(nameof(AssemblyActionHeading)); NotifyStateProperties();
    }

    void AssemblyInlineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only IsDirty changes can alter HasAssemblyInlineDraft, so other row property changes are
        // ignored.
        if (e.PropertyName != nameof(IsDirty)) return;
        OnPropertyChanged(nameof(HasAssemblyInlineDraft)); NotifyStateProperties();
    }
    public bool HasAssemblyInlineDraft => AssemblyStepRows.Any(row => row.IsDirty);
    public void BeginAssemblyInlineEdit() => PauseAssembly();
    public string AssemblyTimelineText => CadTexts.Format("Design.Assembly.Ui.Timeline", AssemblyExplosionTime, AssemblyExplosionDuration);
    /// <summary>
    /// This walks cumulative durations and returns the first row whose end lies after the current
    /// time. With durations 2 and 3 and a time of 2, the first end (2) is not greater, so the
    /// second row (end 5) is chosen. Times at or past the end give the last row, and an empty list
    /// gives null.
    /// </summary>
    public AssemblyStepRow? AssemblyPlaybackStep
    {
        get
        {
            double consumed = 0;
            foreach (var row in AssemblyStepRows)
            {
                consumed += row.Source.DurationSeconds;
                if (AssemblyExplosionTime < consumed) return row;
            }
            return AssemblyStepRows.LastOrDefault();
        }
    }
    /// <summary>
    /// The displayed step number is 1-based.
    /// </summary>
    public string AssemblyPlaybackStepText => AssemblyPlaybackStep is { } row
        ? CadTexts.Format("Design.Assembly.Ui.CurrentPlaybackStep", Array.IndexOf(AssemblyStepRows.ToArray(), row) + 1, AssemblyStepRows.Count, row.Source.Name)
        : CadTexts["Design.Ui.EmptySteps"];
    void RefreshAssemblyPlaybackStep()
    {
        var current = AssemblyPlaybackStep?.Id;
        foreach (var row in AssemblyStepRows) row.IsPlaybackCurrent = row.Id == current;
        OnPropertyChanged(nameof(AssemblyPlaybackStep)); OnPropertyChanged(nameof(AssemblyPlaybackStepText));
    }
    public double AssemblyTimelinePosition
    {
        get => AssemblyExplosionTime;
        set
        {
            PauseAssembly();
            // Scrubbing is refused while any draft or uncommitted input exists. Raising the change
            // without setting a value pushes the unchanged time back to the bound control.
            if (HasAssemblyStepDraft || HasAssemblyInlineDraft || AssemblyValues.Any(v => v.HasUncommittedInput))
            { AssemblyError = CadTexts["Design.Assembly.Ui.Error.FinishStepBeforeTimeline"]; OnPropertyChanged(); return; }
            // The value is clamped to 0..AssemblyExplosionDuration.
            AssemblyExplosionTime = Math.Clamp(value, 0, AssemblyExplosionDuration);
        }
    }
    public void CommitAssemblyStepRow(AssemblyStepRow row)
    {
        // Only the matching step receives the row's name and duration; the other steps pass
        // through unchanged.
        EditAssemblySteps(list => list.Select(x => x.Id != row.Id ? x : x with { Name = row.Name, DurationSeconds = row.Duration.Value }).ToArray(), true);
    }
    public void ReorderAssemblyStep(Guid sourceId, Guid targetId, long revision)
    {
        EditAssemblySteps(list =>
        {
            // The revision check runs inside the edit, so a drag that began on an older document,
            // or during a draft, fails.
            if (revision != _session.Document.Revision || HasAssemblyStepDraft || HasAssemblyInlineDraft) throw new InvalidOperationException("排序来源已过期或存在步骤草稿。");
            var result = list.ToList();
            var source = result.FindIndex(s => s.Id == sourceId); var target = result.FindIndex(s => s.Id == targetId);
            if (source < 0 || target < 0) throw new InvalidOperationException("步骤已不存在。");
            if (source == target) return list;
            // The step is removed and then inserted at the target's index. [A,B,C] moving A onto C
            // gives [B,C,A], and moving C onto A gives [C,A,B].
            var moved = result[source]; result.RemoveAt(source); result.Insert(target, moved); return result;
        }, false);
    }
    public void ToggleAssemblyRowVisibility(AssemblyPartChoice row) => RunAssemblyEdit(() => _session.SetAssemblyPartVisible(row.Id, !row.IsVisible), false);
    /// <summary>
    /// The part is looked up again by id, and nothing happens if it is missing or already has that
    /// purpose.
    /// </summary>
    public void SetAssemblyRowPurpose(AssemblyPartChoice row, CadPartPurpose purpose) { var current = AssemblyParts.FirstOrDefault(p => p.Id == row.Id); if (current is null || current.Purpose == purpose) return; RunAssemblyEdit(() => _session.EditAssemblyPart(current.Id, current.Name, purpose), false); }
    public void ToggleAssemblyRowGround(AssemblyPartChoice row)
    {
        var choice = AssemblyParts.FirstOrDefault(part => part.Id == row.Id);
        if (choice is null || !choice.CanToggleGround) return;
        // The grounded flag to invert is read from the document inside the edit, not from the
        // possibly stale row.
        RunAssemblyEdit(() => _session.UpdateAssemblyPlacement(d => CadAssemblyPlacement.Ground(d, row.Id, !d.Assembly!.Occurrences.Single(p=>p.Id==row.Id).IsGrounded)), false);
    }
    /// <summary>
    /// A part that is already the child of a connection opens the disconnect tool; otherwise it
    /// opens the connect tool.
    /// </summary>
    public void ConnectAssemblyRow(AssemblyPartChoice row) { SelectedAssemblyPart = AssemblyParts.Single(p => p.Id == row.Id); ChooseAssemblyTool(_session.Document.Assembly!.Connections.Any(c => c.ChildId == row.Id) ? "disconnect" : "connect"); }
    public void RegisterAssemblyRow(AssemblySourceChoice row) { SelectedAssemblySource = row; AssemblyPurpose = CadPartPurpose.Printed; RegisterAssembly(); }
    public string AssemblySelectionHint => _assemblySelectionMessage.Format(CadTexts);
    void SetAssemblyHint(string key, params object?[] args)
    {
        _assemblySelectionMessage = DesktopDisplayMessage.Resource(key, args);
        OnPropertyChanged(nameof(AssemblySelectionHint));
    }
    public string AssemblyIneligibleText => CadTexts.Format(AssemblyIneligibleExpanded ? "Design.Assembly.Ui.IneligibleClose" : "Design.Assembly.Ui.IneligibleOpen", AssemblyIneligible.Count);
    public string AssemblyTreeSummary => CadTexts.Format("Design.Assembly.Ui.TreeSummary", AssemblyParts.Count, _session.Document.Assembly?.Connections.Count ?? 0);
    public bool AssemblyUnassignedEmpty => AssemblyUnassigned.Count == 0;
    public bool AssemblyCanBatchRegister => AssemblyUnassigned.Count > 1;
    public string AssemblyUnassignedEmptyText => CadTexts["Design.Assembly.Ui.UnassignedEmptyText1"];
    public string AssemblyBatchEntryText => CadTexts["Design.Assembly.Ui.BatchEntryText1"];
    [RelayCommand] void ToggleAssemblyIneligible() => AssemblyIneligibleExpanded = !AssemblyIneligibleExpanded;
    [RelayCommand] void OpenAssemblyBatchRegistration() { AssemblySection = AssemblySections[0]; AssemblyRegistrationExpanded = true; AssemblyPurpose = CadPartPurpose.Printed; PreviewAssemblyRegistrationCommand.Execute(null); }
    public PpTabItem SelectedAssemblyPurpose
    {
        // This indexes the options by the enum's integer value, so AssemblyPurposeOptions must
        // follow the enum order. The setter ignores items whose Value is not a CadPartPurpose.
        get => AssemblyPurposeOptions[(int)AssemblyPurpose];
        set { if (value.Value is CadPartPurpose purpose) AssemblyPurpose = purpose; }
    }

    void RefreshAssemblySourceChoices()
    {
        // Outputs already claimed by a definition are excluded from the unassigned list.
        var owned = _session.Document.Assembly?.Definitions.SelectMany(x => x.OutputIds).ToHashSet() ?? [];
        var choices = CadAssemblyService.OutputRoots(_session.Document).Where(id => !owned.Contains(id)).Select(id => new AssemblySourceChoice(id, _session.Document.GetRequiredObject(id).Name)).ToArray();
        // The list is reassigned only when its contents differ, which avoids needless change
        // notifications.
        if (!AssemblyUnassigned.SequenceEqual(choices)) AssemblyUnassigned = choices;
        var roots = CadAssemblyService.OutputRoots(_session.Document).ToHashSet();
        // Objects that are not output roots are listed as ineligible and labelled either as a hole
        // input or as an owned input.
        AssemblyIneligible = _session.Document.Objects.Where(o => !roots.Contains(o.Id)).Select(o => new AssemblySourceChoice(o.Id, $"{o.Name}：{(o.Role == CadObjectRole.Hole ? CadTexts["Design.Assembly.Ui.HoleInput"] : CadTexts["Design.Assembly.Ui.OwnedInput"])}")).ToArray();
        OnPropertyChanged(nameof(AssemblyTreeSummary)); OnPropertyChanged(nameof(AssemblyUnassignedEmpty)); OnPropertyChanged(nameof(AssemblyCanBatchRegister)); OnPropertyChanged(nameof(AssemblyIneligibleText));
    }
    void SelectAssemblySourceOutputs(Guid partId)
    {
        if (_selectingAssembly || !IsAssemblyEditor || _session.Document.Assembly is not { } assembly) return;
        _selectingAssembly = true;
        try
        {
            SelectedAssemblySource = null;
            var part = assembly.Occurrences.Single(x => x.Id == partId);
            var outputs = assembly.Definitions.Single(x => x.Id == part.DefinitionId).OutputIds;
            // The session is reselected only when its selection differs, which limits the change
            // events it can raise. The first output becomes the primary selection, or the default
            // id if there are none.
            if (!_session.Document.SelectedObjectIds.SetEquals(outputs)) _session.Select(outputs);
            _primarySelectedObjectId = outputs.FirstOrDefault();
        }
        finally { _selectingAssembly = false; }
        // Refreshing happens after the guard is released, so the refresh is not suppressed.
        RefreshObjectTree(); SchedulePreviewRefresh(false);
    }

    IReadOnlySet<Guid> ExpandAssemblySelection(IEnumerable<Guid> selected)
    {
        var document = _session.Document;
        var roots = CadAssemblyService.OutputRoots(document).ToHashSet();
        // Only output roots can be selected; other ids are dropped.
        var ids = selected.Where(roots.Contains).ToHashSet();
        // Picking one output of a definition pulls in all of that definition's outputs.
        foreach (var definition in document.Assembly?.Definitions ?? [])
            if (definition.OutputIds.Any(ids.Contains)) ids.UnionWith(definition.OutputIds);
        var membership = CadGroupHierarchy.CreateDirectMembership(document);
        // In any boolean-enabled group that holds a hole, selecting one member selects all of that
        // group's root objects. Membership here is direct, and ids added at this stage are not
        // expanded through definitions again.
        foreach (var group in document.Groups.Where(x => !x.IsBooleanDisabled))
        {
            var objects = document.Objects.Where(x => membership.TryGetValue(x.Id, out var g) && g == group.Id).ToArray();
            if (objects.Any(x => ids.Contains(x.Id)) && objects.Any(x => x.Role == CadObjectRole.Hole))
                ids.UnionWith(objects.Where(x => roots.Contains(x.Id)).Select(x => x.Id));
        }
        return ids;
    }
}
