/*
 * Handles the assembly editor's registration preview and confirmation, pose-reset preview and
 * confirmation, the visibility and label flags of the assembly panel, viewport isolation for
 * single-item editing, and drafting of explosion steps. Registration and pose reset are two-step
 * flows. A preview command stores its result in fields: the source document, purpose and result,
 * or the reset plan. The matching confirm command then re-checks those fields before applying
 * them, and cancelling clears them. Step editing and step gestures share the editing step id,
 * draft source, targets and pivot fields, which `AssemblyDraftDisplayDocument` reads to overlay
 * the draft step on the displayed document.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Threading;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using PriraFen.Modeling;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>工程、三维对象、主工具和输出状态的桌面视图模型。</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Raises change notifications only for the listed derived properties. Properties outside this
    /// list, such as `AssemblyShowRegistration` or `AssemblyShowOverview`, are not refreshed by
    /// this call.
    /// </summary>
    private void NotifyAssemblyPresentation()
    {
        foreach (var name in new[] { nameof(IsAssemblySelectToolActive), nameof(IsAssemblyMoveToolActive),
            nameof(IsAssemblyRotateToolActive), nameof(IsAssemblyAnchorToolActive), nameof(IsAssemblyMateToolActive),
            nameof(IsAssemblyTranslateStepToolActive), nameof(IsAssemblyRotateStepToolActive), nameof(IsAssemblyPlaying),
            nameof(AssemblyTaskStatus), nameof(AssemblyCoordinateHint), nameof(AssemblyInspectorTitle),
            nameof(HasAssemblyPendingSources), nameof(HasAssemblyIneligibleSources), nameof(ShowAssemblyStepForm),
            nameof(ShowAssemblyStepList), nameof(AssemblyOutputRequestHint), nameof(AssemblyShowTaskName),
            nameof(AssemblyParametersSection), nameof(HasAssemblyIdentityDraft), nameof(ShowAssemblyEmptySteps),
            nameof(ShowAssemblyTaskActions), nameof(DesignContextKind), nameof(DesignScopeHint) })
            OnPropertyChanged(name);
    }

    [RelayCommand]
    private void PreviewAssemblyRegistration()
    {
        RunAssemblyEdit(() =>
        {
            // The document and purpose captured here are what confirmation later compares against,
            // so a preview belongs to one project revision and one purpose.
            _assemblyRegistrationSource = _session.Document;
            _assemblyRegistrationPurpose = AssemblyPurpose;
            _assemblyRegistrationResult = DesktopAssemblyRegistration.PreviewSelection(
                _session.Document, _session.Document.SelectedObjectIds, AssemblyPurpose);
            // The summary reports how many items the preview would register.
            SetAssemblyBatchRegistrationSummary("Design.Assembly.Ui.Status.RegistrationPreview", _assemblyRegistrationResult.Items.Count);
        }, false);
    }

    [RelayCommand]
    private void CancelAssemblyRegistration()
    {
        // Clearing both fields makes a later confirm throw until a new preview is made. The stored
        // purpose is left as is because it is only checked together with them.
        _assemblyRegistrationSource = _assemblyRegistrationResult = null;
        SetAssemblyBatchRegistrationSummary("Design.Assembly.Ui.Status.RegistrationCancelled");
    }

    public string AssemblyCancelRegistrationText => CadTexts["Design.Assembly.Ui.CancelRegistrationText1"];

    [RelayCommand]
    private void ConfirmAssemblyRegistration()
    {
        RunAssemblyEdit(() =>
        {
            // The preview counts as stale if there is none, or if the project id, the document
            // revision or the chosen purpose differs from the values captured at preview time. For
            // example, any edit that raises the revision after previewing forces a new preview.
            if (_assemblyRegistrationResult is null || _assemblyRegistrationSource?.ProjectId != _session.Document.ProjectId
                || _assemblyRegistrationSource.Revision != _session.Document.Revision || _assemblyRegistrationPurpose != AssemblyPurpose)
                throw new InvalidOperationException("登记预览缺失或已过期，请重新预览范围与用途。");
            // The result is copied to a local so the update lambda still holds it after the fields
            // are cleared below. The lambda ignores the current placement and substitutes the
            // previewed result whole.
            var finalized = _assemblyRegistrationResult;
            _session.UpdateAssemblyPlacement(_ => finalized);
            _session.Select(Array.Empty<Guid>());
            _assemblyRegistrationSource = _assemblyRegistrationResult = null;
            SetAssemblyBatchRegistrationSummary("Design.Assembly.Ui.Status.RegistrationDone");
        }, false);
    }


    /// <summary>
    /// Joins the names of the affected items, then lists whichever of the parent and ground sides
    /// apply, or the "none" text if neither does. With `HasParentConnection` true and `IsGrounded`
    /// false, only the parent text appears. `Single` throws if an affected id matches no session
    /// item or matches more than one.
    /// </summary>
    public string AssemblyPoseResetImpactText =>
        _assemblyResetPlan is not { } plan ? string.Empty : CadTexts.Format("Design.Assembly.ResetImpact", string.Join(CadTexts["Design.Assembly.ResetSeparator"],
                plan.AffectedItemIds.Select(id => _session.Items.Single(x => x.Id == id).Name)),
            new[] { plan.HasParentConnection ? CadTexts["Design.Assembly.ResetParent"] : null,
                    plan.IsGrounded ? CadTexts["Design.Assembly.ResetGround"] : null }
                .Where(x => x is not null) is var usedSides && usedSides.Any()
                ? string.Join(CadTexts["Design.Assembly.ResetSeparator"], usedSides!)
                : CadTexts["Design.Assembly.ResetNone"]);

    [RelayCommand]
    private void PreviewAssemblyPoseReset()
    {
        AssemblyError = string.Empty;
        try
        {
            if (!CanEditAssembly || SelectedAssemblyPart is not { } part) throw new InvalidOperationException("请选择可编辑的装配物品。");
            // A reset is refused while inline or per-field assembly input is still uncommitted.
            if (HasAssemblyInlineDraft || AssemblyValues.Any(x => x.HasUncommittedInput))
                throw new InvalidOperationException("请先提交或取消未完成的装配输入。");
            var plan = _session.PreviewAssemblyResetFromEdit(part.Id);
            // A plan that needs no confirmation is applied at once with `false` and the panel
            // refreshed. Otherwise the plan is kept for `ConfirmAssemblyPoseReset`, and the dialog
            // text is re-notified because it reads the stored plan.
            if (!plan.RequiresConfirmation) { _session.ResetAssemblyPoseFromEdit(plan, false); RefreshAssembly(); return; }
            _assemblyResetPlan = plan; IsAssemblyPoseResetOpen = true; OnPropertyChanged(nameof(AssemblyPoseResetImpactText));
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException) { AssemblyError = AssemblyFailureText(ex); }
    }

    [RelayCommand]
    private void ConfirmAssemblyPoseReset()
    {
        AssemblyError = string.Empty;
        try
        {
            // Confirmation depends on the plan stored by the preview and passes `true`, unlike the
            // direct path in the preview.
            if (!CanEditAssembly || _assemblyResetPlan is not { } plan) throw new InvalidOperationException("请重新预览装配摆放重置。");
            _session.ResetAssemblyPoseFromEdit(plan, true);
            CancelAssemblyPoseReset();
            RefreshAssembly();
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException)
        {
            AssemblyError = AssemblyFailureText(ex);
            // On failure the dialog is closed and the plan dropped, so the user has to preview
            // again.
            CancelAssemblyPoseReset();
        }
    }

    [RelayCommand]
    private void CancelAssemblyPoseReset()
    {
        _assemblyResetPlan = null;
        IsAssemblyPoseResetOpen = false;
        // The impact text is derived from the cleared plan, so it must be re-read as empty.
        OnPropertyChanged(nameof(AssemblyPoseResetImpactText));
    }
    /// <summary>
    /// Since `&amp;&amp;` binds tighter than `||`, registration shows when it is expanded, or when
    /// no part is selected, a source is selected and the unassigned list is not empty. Either way
    /// it needs the parts section and neither the anchor action nor the mate action.
    /// </summary>
    public bool AssemblyShowRegistration => AssemblyPartsSection && !AssemblyAnchorTask && !AssemblyNeedsAnchors &&
                                            (AssemblyRegistrationExpanded || SelectedAssemblyPart is null && SelectedAssemblySource is not null && !AssemblyUnassignedEmpty);

    public bool AssemblyShowOverview => AssemblyPartsSection && SelectedAssemblyPart is null && !AssemblyShowRegistration;

    public string AssemblyRegistrationToggleText => CadTexts[AssemblyRegistrationExpanded
        ? "Design.Assembly.Ui.RegistrationToggleText1"
        : "Design.Assembly.Ui.RegistrationToggleText2"];

    [RelayCommand]
    private void ToggleAssemblyRegistration()
        => AssemblyRegistrationExpanded = !AssemblyRegistrationExpanded;

    public string AssemblyStepParametersText => CadTexts[AssemblyStepParametersOpen
        ? "Design.Assembly.Ui.StepParametersText1"
        : "Design.Assembly.Ui.StepParametersText2"];

    [RelayCommand]
    private void ToggleAssemblyStepParameters()
        => AssemblyStepParametersOpen = !AssemblyStepParametersOpen;

    /// <summary>
    /// The value fields are hidden only for the anchor action, and only while the advanced area is
    /// closed.
    /// </summary>
    public bool AssemblyShowValues => AssemblyAction?.Id != "anchor" || AssemblyAdvancedOpen;

    public string AssemblyAdvancedText => CadTexts[AssemblyAdvancedOpen
        ? "Design.Assembly.Ui.AdvancedText1"
        : "Design.Assembly.Ui.AdvancedText2"];

    public bool AssemblyAnchorTask => AssemblyAction?.Id == "anchor";

    [RelayCommand]
    private void ToggleAssemblyAdvanced()
        => AssemblyAdvancedOpen = !AssemblyAdvancedOpen;

    /// <summary>
    /// A null section, or a value that is not a string, counts as the parts section.
    /// </summary>
    public bool AssemblyPartsSection => AssemblySection?.Value as string is null or "parts";
    public bool AssemblyPlacementSection => AssemblyPartsSection;
    public bool AssemblyInspectionSection => AssemblySection?.Value as string == "inspection";
    public bool AssemblyDisplaySection => AssemblySection?.Value as string == "display";
    public bool AssemblyPrintSection => true;
    /// <summary>
    /// The `is` pattern applies only to the action id. Parameters show for these five actions when
    /// the placement section is visible without the overview, or when the step form is shown.
    /// </summary>
    public bool AssemblyParametersSection => (AssemblyPlacementSection && !AssemblyShowOverview || ShowAssemblyStepForm)
                                             && AssemblyAction?.Id is "move" or "mate" or "anchor" or "translate-step" or "rotate-step";

    public bool AssemblyShowName => AssemblyAnchorTask || AssemblyShowRegistration || (AssemblyDisplaySection && AssemblyStepParametersOpen);
    public string AssemblyNameLabel => CadTexts[AssemblyDisplaySection ? "Design.Assembly.Ui.NameLabel1" : AssemblyAnchorTask
        ? "Design.Assembly.Ui.NameLabel2"
        : "Design.Assembly.Ui.NameLabel3"];
    public bool CanRegisterAssembly => AssemblyPartsSection && CanEditAssembly;

    public bool AssemblyNeedsParent => AssemblyAction?.Id == "connect";

    public bool AssemblyNeedsAnchors => AssemblyAction?.Id == "mate";

    /// <summary>
    /// The display section lists only actions whose id ends with "-step", and every other section
    /// lists the rest; "translate-step" appears only in display, "move" everywhere else.
    /// </summary>
    public IReadOnlyList<AssemblyActionChoice> AssemblyAvailableActions => AssemblyActions
        .Where(x => AssemblyDisplaySection == x.Id.EndsWith("-step", StringComparison.Ordinal)).ToArray();
    public string AssemblySourceEditingHint => CadTexts["Design.Item.SourceEditingHint"];
    public string AssemblyReturnText => CadTexts["Design.Item.ReturnAssembly"];

    /// <summary>单物品源码编辑时，仅隔离视图显示所属物品，不改变文档或装配层级。</summary>
    private bool _isolateActiveDesignItem;
    public bool IsolateActiveDesignItem
    {
        get => _isolateActiveDesignItem;
        // A preview refresh is scheduled only when the value actually changes.
        set { if (SetProperty(ref _isolateActiveDesignItem, value)) SchedulePreviewRefresh(true); }
    }

    [RelayCommand]
    private void ReturnToAssembly()
    {
        // Clears the item and project being source-edited, then switches to the third editor mode
        // option and re-notifies the editing flag.
        _assemblySourceEditingId = _assemblySourceEditingProject = null;
        SelectedEditorMode = EditorModeOptions[2];
        OnPropertyChanged(nameof(IsEditingAssemblySource));
    }

    private ModelWorkspaceSnapshot ApplyAssemblySourceIsolation(ModelWorkspaceSnapshot snapshot)
    {
        // Source editing takes precedence. Otherwise the active item is isolated only outside the
        // assembly editor and item selection context, and only while isolation is on. With no
        // owner the snapshot passes through unchanged.
        Guid? owner = IsEditingAssemblySource ? _assemblySourceEditingId
            : !IsAssemblyEditor && !IsItemSelectionContext && IsolateActiveDesignItem
                ? _session.Document.ActiveItemId : null;
        if (owner is null) return snapshot;
        var ids = _session.Document.Objects.Where(x => x.ItemId == owner).Select(x => x.Id).ToHashSet();
        // The current editable selection stays visible even when it lies outside the isolated
        // item.
        ids.UnionWith(_session.EditableDocument.SelectedObjectIds);
        return snapshot with
        {
            Objects = snapshot.Objects.Select(o => o with { IsVisible = o.IsVisible && ids.Contains(o.Id) }).ToArray(),
            PreviewTriangles = snapshot.PreviewTriangles.Where(t => t.ObjectIndex >= 0 && t.ObjectIndex < snapshot.Objects.Count
                && ids.Contains(snapshot.Objects[t.ObjectIndex].Id)).ToArray(),
            RenderMeshes = snapshot.RenderMeshes.Where(m => ids.Contains(m.ObjectId)).ToArray()
        };
    }

    public bool HasAssemblyStepDraft => _assemblyStepDraft is not null;
    public string AssemblyActionHeading => _assemblyEditingStepId is null
        ? AssemblyAction?.Label ?? string.Empty
        : AssemblyAction?.Id == "rotate-step" ? CadTexts["Design.Assembly.Ui.ActionHeading1"] : CadTexts["Design.Assembly.Ui.ActionHeading2"];
    public string AssemblyConfirmStepText => CadTexts["Design.Assembly.Ui.ConfirmStepText1"];
    public string AssemblyCancelStepText => CadTexts["Design.Assembly.Ui.CancelStepText1"];
    public string AssemblyEditStepText => CadTexts["Design.Assembly.Ui.EditStepText1"];
    private IReadOnlyList<CadExplosionStep> WithAssemblyStep(IReadOnlyList<CadExplosionStep> steps, CadExplosionStep step)
    {
        // With no step under edit, the draft is added as a new last step.
        if (_assemblyEditingStepId is not { } id) return steps.Append(step).ToArray();
        // 已登记步骤不得追加为另一个临时分解步骤，否则新建预览会与
        // 其原变换复合并在确认前放大；这里只替换当前正在编辑的步骤。
        return steps.Select(x => x.Id == id ? step with { Id = id } : x).ToArray();
    }
    [RelayCommand]
    private void EditSelectedAssemblyStep() => RunAssemblyEdit(() =>
    {
        // `Single` throws unless exactly one stored step has the required id.
        var step = _session.Document.Assembly.ExplosionSteps.Single(x => x.Id == RequireStep());
        CancelAssemblyStepDraft();
        PauseAssembly();
        GizmoMode = WorkspaceGizmoMode.Select;
        AssemblyAction = AssemblyActions.Single(x => x.Id == (step.Operation == CadExplosionOperation.Translation ? "translate-step" : "rotate-step"));
        // 继续展示数值字段，避免“缺少这些参数入口”被误认为只能拖动。
        AssemblyStepParametersOpen = true;
        // Translation steps fill X, Y and Z from the translation, and rotation steps fill them
        // from the axis origin. AX to ANGLE always come from the axis and angle, and any other
        // field key keeps its value.
        var p = step.Operation == CadExplosionOperation.Translation ? step.Translation : step.AxisOrigin;
        foreach (var field in AssemblyValues) field.Value = field.Key switch
        {
            "X" => p.X, "Y" => p.Y, "Z" => p.Z, "AX" => step.AxisDirection.X, "AY" => step.AxisDirection.Y,
            "AZ" => step.AxisDirection.Z, "ANGLE" => step.AngleDegrees, _ => field.Value
        };
        AssemblyName = step.Name;
        AssemblyStepDescription = step.Description;
        AssemblyStepDuration = step.DurationSeconds;
        _assemblyEditingStepId = step.Id;
        SetAssemblyStepDraft(step);
    }, false);

    private CadDocument AssemblyDraftDisplayDocument(CadDocument source)
    {
        // The draft is overlaid only while the source has the same project and revision as the
        // document the draft was started on; otherwise the source is shown without the stale
        // draft.
        if (_assemblyStepDraft is not { } step || _assemblyStepDraftSource?.ProjectId is not { } project ||
            source.ProjectId != project || source.Revision != _assemblyStepDraftSource.Revision) return source;
        return source with { Assembly = source.Assembly with { ExplosionSteps = WithAssemblyStep(source.Assembly.ExplosionSteps, step) } };
    }

    /// <summary>
    /// Returns the centre of the combined axis-aligned box of the selected objects, or zero if none
    /// are in the snapshot. For boxes spanning X 0..2 and 4..10, the centre X is (0 + 10) / 2 = 5.
    /// </summary>
    private CadVector3 AssemblySelectionCenter(ModelWorkspaceSnapshot snapshot)
    {
        var bounds = snapshot.Objects.Where(x => _session.Document.SelectedObjectIds.Contains(x.Id)).Select(x => x.Bounds).ToArray();
        return bounds.Length == 0 ? CadVector3.Zero : new(
            (bounds.Min(x => x.MinX) + bounds.Max(x => x.MaxX)) / 2, (bounds.Min(x => x.MinY) + bounds.Max(x => x.MaxY)) / 2,
            (bounds.Min(x => x.MinZ) + bounds.Max(x => x.MaxZ)) / 2);
    }

    private IReadOnlyList<Guid> SelectedAssemblyStepTargets(CadAssembly assembly)
    {
        // Selected objects map to the definitions that output them, then to every occurrence of
        // those definitions. Each occurrence is expanded, with descendants if requested, and
        // duplicates are removed.
        var definitions = assembly.Definitions.Where(x => x.OutputIds.Any(_session.Document.SelectedObjectIds.Contains)).Select(x => x.Id).ToHashSet();
        var selected = assembly.Occurrences.Where(x => definitions.Contains(x.DefinitionId)).Select(x => x.Id).ToArray();
        if (selected.Length == 0) throw new InvalidOperationException("请选择要分解展示的零件。");
        return selected.SelectMany(id => CadAssemblyExplosion.ExpandTargets(assembly, id, AssemblyIncludeDescendants)).Distinct().ToArray();
    }

    private bool BeginAssemblyStepGesture(Guid objectId)
    {
        // Returns false without touching any state unless editing is allowed, a source preview
        // exists and the action is a step action.
        if (!CanEditAssembly || _assemblySourcePreview is null || AssemblyAction?.Id is not ("translate-step" or "rotate-step")) return false;
        // Clicking an unselected object replaces the selection, so the targets and pivot follow
        // the clicked object.
        if (!_session.Document.SelectedObjectIds.Contains(objectId)) SelectAssemblyObject(objectId, WorkspaceSelectionMode.Replace);
        // The editing step id is saved before `CancelAssemblyStepDraft` and restored after it, so
        // a gesture started while editing a stored step keeps replacing that step rather than
        // adding one.
        var editing = _assemblyEditingStepId;
        CancelAssemblyStepDraft();
        PauseAssembly();
        _assemblyEditingStepId = editing;
        _assemblyStepDraftSource = _session.Document;
        // A stored step keeps its own targets, while a new step takes them from the current
        // selection.
        _assemblyStepTargets = editing is { } id
            ? _session.Document.Assembly.ExplosionSteps.Single(x => x.Id == id).Targets
            : SelectedAssemblyStepTargets(_session.Document.Assembly);
        AssemblyExplosionTime = AssemblyExplosionDuration;
        // The time is moved to the full duration, and the pivot is taken from the projection at
        // that same duration, so the pivot is measured at the end of the explosion.
        _assemblyStepPivot = AssemblySelectionCenter(DesktopAssemblyProjection.Apply(_session.Document, _assemblySourcePreview, AssemblyExplosionDuration));
        _assemblyStepGesture = true;
        _isGizmoTransformActive = true;
        NotifyStateProperties();
        return true;
    }
}
