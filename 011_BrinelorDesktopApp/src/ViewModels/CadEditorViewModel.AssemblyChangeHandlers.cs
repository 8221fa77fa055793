/*
 * Handles the generated property-change hooks for the CAD editor's advanced geometry command,
 * assembly editing and B-rep editing. Each handler raises change notifications for the computed
 * properties that depend on the changed value, cancels or clears drafts tied to the old value, and
 * then schedules a preview refresh, preflight or inspection. Two reentrancy flags,
 * _selectingAssembly and _restoringAssemblySection, let a handler set the property back to its old
 * value while uncommitted input exists. The nested call then skips the handler's side effects.
 * Assembly part selection, tab changes and source selection all go through these flags, so they
 * interact when one handler sets another's property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;
using TorviNia.Importing;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    partial void OnSelectedAdvancedCommandChanged(NativeChoice<CadAdvancedGeometryKind>? value)
    {
        // Raised before the language-refresh check, so the appearance flag still updates while
        // _refreshingAdvancedLanguage is set. The parameter and slot lists are then left
        // untouched.
        OnPropertyChanged(nameof(IsAppearanceMeshCommand));
        if (_refreshingAdvancedLanguage) return;
        ResetTopologySelection();
        // Both lists are emptied before repopulating, so a null command leaves no parameters and
        // no slots.
        AdvancedParameters.Clear(); AdvancedAssetSlots.Clear();
        if (value is not null)
            foreach (var field in CadAdvancedCommandInputs.Describe(value.Value))
                AdvancedParameters.Add(new CadAdvancedParameterItem(field, CadTexts, OnAdvancedInputChanged, "Design.Advanced.Parameter."));
        // Local helper that builds one slot from the available assets whose Kind matches. For
        // example, a Sweep's "path" slot lists only Path assets.
        void AddSlot(string slot, CadProceduralInputKind kind)
        {
            AdvancedAssetSlots.Add(new(slot, _advancedAvailableAssets.Where(asset => asset.Kind == kind).ToArray(), CadTexts, OnAdvancedInputChanged));
        }
        // Extrude and Revolve get a single "section1" slot. Loft gets "section1" and "section2",
        // and Sweep gets "section1" and "path". Any other command gets no asset slots.
        if (value?.Value is CadAdvancedGeometryKind.Extrude or CadAdvancedGeometryKind.Revolve
            or CadAdvancedGeometryKind.Loft or CadAdvancedGeometryKind.Sweep)
        {
            AddSlot("section1", CadProceduralInputKind.Section);
            if (value.Value is CadAdvancedGeometryKind.Loft) AddSlot("section2", CadProceduralInputKind.Section);
            if (value.Value is CadAdvancedGeometryKind.Sweep) AddSlot("path", CadProceduralInputKind.Path);
        }
        // Runs only after both lists are rebuilt, so visibility, manual input invalidation and
        // preflight all see the new command's inputs.
        RefreshAdvancedFieldVisibility();
        InvalidateManualCommandInput();
        ScheduleAdvancedPreflight();
    }
    partial void OnAdvancedPreflightMessageChanged(string? value) => OnPropertyChanged(nameof(HasAdvancedPreflightMessage));
    partial void OnAssemblyPurposeChanged(CadPartPurpose value) => OnPropertyChanged(nameof(SelectedAssemblyPurpose));
    partial void OnAssemblyPartsChanged(IReadOnlyList<AssemblyPartChoice> value)
    {
        // Nulls the cached filtered list and reads VisibleAssemblyParts once before raising its
        // change notification for the new parts.
        _visibleAssemblyParts = null;
        _ = VisibleAssemblyParts;
        OnPropertyChanged(nameof(VisibleAssemblyParts));
    }
    partial void OnSelectedAssemblyPartChanged(AssemblyPartChoice? oldValue, AssemblyPartChoice? newValue)
    {
        var part = newValue;
        // Ids are compared rather than instances, so only a change to a different part cancels a
        // pending pose reset.
        if (oldValue?.Id != newValue?.Id && _assemblyResetPlan is not null) CancelAssemblyPoseReset();
        // With an inline draft or uncommitted field input, the selection is set back to oldValue
        // under _selectingAssembly and an error is shown. In that nested call the guard is skipped
        // and the block at the end does not run. The notifications in between still fire.
        if (!_selectingAssembly && (HasAssemblyInlineDraft || AssemblyValues.Any(v => v.HasUncommittedInput)))
        {
            _selectingAssembly = true;
            try { SelectedAssemblyPart = oldValue; }
            finally { _selectingAssembly = false; }
            AssemblyError = CadTexts["Design.Assembly.Ui.Error.FinishInputBeforePartChange"];
            return;
        }
        OnPropertyChanged(nameof(AssemblyShowRegistration));
        NotifyAssemblyCompact(); OnPropertyChanged(nameof(CanOutputAssemblyPart));
        OnPropertyChanged(nameof(CanUseManufacturingOutput)); OnPropertyChanged(nameof(AssemblyOutputCardHint));
        // The output preview goes stale when the selected part no longer matches the part it was
        // produced for. Clearing the selection to null also counts as a mismatch.
        if (IsCadOutputPreviewOpen && _assemblyOutputPartId is { } outputPart && part?.Id != outputPart) MarkCadOutputStale();
        // This block is skipped during programmatic selection, such as the rollback above or
        // OnSelectedAssemblySourceChanged clearing the part. In those cases drafts, mates and
        // faces are kept.
        if (!_selectingAssembly)
        {
            if (HasAssemblyAnchorDraft) CancelAssemblyAnchorDraft();
            CancelAssemblyMate(); ClearAssemblyFaces();
            // With no part selected, handling stops after the drafts are cleared.
            if (part is null) return;
            // When TryChooseAssemblyParent returns true, the name, purpose, move fields, placement
            // and source outputs are not loaded from the part.
            if (TryChooseAssemblyParent(part)) return;
            AssemblyName = part.Name;
            AssemblyPurpose = part.Purpose;
            InitializeAssemblyMoveFields();
            RefreshAssemblyPlacement();
            SelectAssemblySourceOutputs(part.Id);
        }
    }
    partial void OnAssemblyStepChanged(AssemblyStepChoice? value)
    {
        // Step fields load only in the display section. A null step, a document without an
        // assembly, or an unknown step Id leaves them unchanged.
        if (!AssemblyDisplaySection) return;
        var step = _session.Document.Assembly?.ExplosionSteps.FirstOrDefault(x => x.Id == value?.Id);
        if (step is null) return;
        AssemblyName = step.Name;
        AssemblyStepDescription = step.Description;
        AssemblyStepDuration = step.DurationSeconds;
    }
    partial void OnAssemblyExplosionTimeChanged(double value)
    {
        RefreshAssemblyPlaybackStep();
        OnPropertyChanged(nameof(AssemblyTimelinePosition)); OnPropertyChanged(nameof(AssemblyTimelineText));
        NotifyAssemblyPresentation();
        InvalidateAssemblyInspection();
        AssemblyViewActive = true;
        // Fast path used when sectioning is off and the cached source preview belongs to the same
        // project, Objects and Groups instances. The comparison is by reference, so a replaced
        // collection falls back to a full scheduled refresh. Otherwise the projection is applied
        // directly at the new time.
        if (!AssemblySectionEnabled && _assemblySourcePreview is not null
            && _assemblySourcePreviewDocument?.ProjectId == _session.Document.ProjectId
            && ReferenceEquals(_assemblySourcePreviewDocument.Objects, _session.Document.Objects)
            && ReferenceEquals(_assemblySourcePreviewDocument.Groups, _session.Document.Groups))
        {
            PreviewSnapshot = DesktopAssemblyProjection.Apply(_session.Document, _assemblySourcePreview, value);
            return;
        }
        SchedulePreviewRefresh();
    }
    partial void OnAssemblyNearDistanceChanged(double value)
    {
        // Changing the near distance invalidates earlier inspection results. The running
        // inspection is cancelled, its revision and project keys are cleared and the rows are
        // emptied. This keeps pairs found at the old distance from showing.
        _assemblyInspectionCancellation?.Cancel();
        _assemblyInspectionRevision = null;
        _assemblyInspectionProject = null;
        AssemblyInspectionRows = [];
        OnPropertyChanged(nameof(AssemblyInspectionStale));
        SetAssemblyInspectionSummary("Design.Assembly.Ui.Status.InspectionSummaryInitial");
    }
    partial void OnAssemblyInspectionRowsChanged(IReadOnlyList<AssemblyPairRow> value) => OnPropertyChanged(nameof(HasAssemblyInspectionRows));
    partial void OnAssemblyInspectionSelectionChanged(AssemblyPairRow? value)
    {
        // Ignored while results are stale, and also when either part Id is no longer among
        // AssemblyParts.
        if (value is null || AssemblyInspectionStale) return;
        var first = AssemblyParts.FirstOrDefault(p => p.Id == value.First);
        var second = AssemblyParts.FirstOrDefault(p => p.Id == value.Second);
        if (first is null || second is null) return;
        // Keeps the current part if it is the row's second member, otherwise selects the first,
        // and measures against the other one. Example: for row (A,B), with B selected the current
        // part is B and the target is A. With C selected, A is selected and B becomes the target.
        var current = SelectedAssemblyPart?.Id == second.Id ? second : first;
        var other = current == first ? second : first;
        if (SelectedAssemblyPart?.Id != current.Id) SelectedAssemblyPart = current;
        // Checked again because the assignment above can be reverted by the uncommitted-input
        // guard. In that case no measurement target is set.
        if (SelectedAssemblyPart?.Id == current.Id) AssemblyMeasureTarget = AssemblyMeasureTargets.FirstOrDefault(p => p.Id == other.Id);
        AssemblyViewActive = true;
        SchedulePreviewRefresh();
    }
    partial void OnIsAssemblyInspectingChanged(bool value) => NotifyAssemblyInspectionAvailability();
    partial void OnAssemblyMeasureTargetChanged(AssemblyPartChoice? value) => ScheduleAssemblyPartMeasurement();
    /// <summary>
    /// Section toggles and height changes pause playback before refreshing the preview.
    /// </summary>
    partial void OnAssemblySectionEnabledChanged(bool value) { PauseAssembly(); SchedulePreviewRefresh(); }
    partial void OnAssemblySectionHeightChanged(double value) { PauseAssembly(); SchedulePreviewRefresh(); }
    partial void OnSelectedAssemblyBatchChanged(AssemblyBatchChoice? value) => MarkCadOutputStaleIfOpen();

    partial void OnAssemblyViewActiveChanged(bool value)
    {
        NotifyStateProperties();
        SchedulePreviewRefresh();
    }

    partial void OnAssemblyActionChanged(AssemblyActionChoice? value)
    {
        // Switching action discards an anchor draft and closes the advanced panel. The name field
        // is reset to the part name for every action except "anchor".
        if (HasAssemblyAnchorDraft) CancelAssemblyAnchorDraft();
        AssemblyAdvancedOpen = false;
        if (AssemblyPartsSection && value?.Id != "anchor" && SelectedAssemblyPart is { } part) AssemblyName = part.Name;
        OnPropertyChanged(nameof(AssemblyAnchorTask)); OnPropertyChanged(nameof(AssemblyShowValues));
        OnPropertyChanged(nameof(AssemblyShowRegistration)); OnPropertyChanged(nameof(AssemblyNameLabel));
        OnPropertyChanged(nameof(AssemblyShowName)); CancelAssemblyMate(); OnPropertyChanged(nameof(AssemblyParametersSection));
        OnPropertyChanged(nameof(AssemblyActionApplyText)); OnPropertyChanged(nameof(AssemblyActionHeading));
        OnPropertyChanged(nameof(AssemblyNeedsParent)); OnPropertyChanged(nameof(AssemblyNeedsAnchors));
        OnPropertyChanged(nameof(AssemblyMateVisuals));
        // Defaults by action. "translate-step" gives Z = 30 mm. "rotate-step" gives AZ = 1 and
        // ANGLE = 90°. "move" and "mate" give six zero fields labelled with raw names. "anchor"
        // gives AZ = 1 and BX = 1. A null or unknown Id gives an empty list.
        AssemblyValues = value?.Id switch
        {
            "translate-step" => [
                new("X","Design.Assembly.Ui.Field.AssemblyPlacement.X.4","mm",0),new("Y","Design.Assembly.Ui.Field.AssemblyPlacement.Y.4","mm",0),new("Z","Design.Assembly.Ui.Field.AssemblyPlacement.Z.4","mm",30)],
            "rotate-step" => [
                new("X","Design.Assembly.Ui.Field.AssemblyPlacement.X.5","mm",0),new("Y","Design.Assembly.Ui.Field.AssemblyPlacement.Y.5","mm",0),new("Z","Design.Assembly.Ui.Field.AssemblyPlacement.Z.5","mm",0),new("AX","Design.Assembly.Ui.Field.AssemblyPlacement.AX.5","",0),
                new("AY","Design.Assembly.Ui.Field.AssemblyPlacement.AY.5","",0),new("AZ","Design.Assembly.Ui.Field.AssemblyPlacement.AZ.5","",1),new("ANGLE","Design.Assembly.Ui.Field.AssemblyPlacement.ANGLE.6","°",90)],
            "move" or "mate" => [new("X","X","mm",0),new("Y","Y","mm",0),new("Z","Z","mm",0),new("RX","RX","°",0),new("RY","RY","°",0),new("RZ","RZ","°",0)],
            "anchor" => [new("X","Design.Assembly.Ui.Field.AssemblyPlacement.X.4","mm",0),new("Y","Design.Assembly.Ui.Field.AssemblyPlacement.Y.4","mm",0),new("Z","Design.Assembly.Ui.Field.AssemblyPlacement.Z.4","mm",0),new("AX","Design.Assembly.Ui.Field.AssemblyPlacement.AX.4","",0),
                new("AY","Design.Assembly.Ui.Field.AssemblyPlacement.AY.4","",0),new("AZ","Design.Assembly.Ui.Field.AssemblyPlacement.AZ.4","",1),new("BX","Design.Assembly.Ui.Field.AssemblyPlacement.BX.4","",1),new("BY","Design.Assembly.Ui.Field.AssemblyPlacement.BY.4","",0),
                new("BZ","Design.Assembly.Ui.Field.AssemblyPlacement.BZ.4","",0)],
            _ => []
        };
        // Runs after AssemblyValues is replaced, so the move fields are initialized against the
        // new field list.
        InitializeAssemblyMoveFields();
        NotifyAssemblyCompact();
    }
    partial void OnAssemblyValuesChanged(IReadOnlyList<AssemblyNumberField> value)
    {
        // Each new field receives the current language texts before the vector and scalar views
        // are notified.
        foreach (var field in value) field.RefreshLanguage(CadTexts);
        OnPropertyChanged(nameof(AssemblyVectorRows)); OnPropertyChanged(nameof(AssemblyScalarValues));
    }
    partial void OnAssemblyRegistrationExpandedChanged(bool value)
    {
        NotifyAssemblyCompact(); OnPropertyChanged(nameof(AssemblyShowRegistration)); OnPropertyChanged(nameof(AssemblyRegistrationToggleText));
        OnPropertyChanged(nameof(AssemblyShowName));
    }
    partial void OnAssemblyAdvancedOpenChanged(bool value) { OnPropertyChanged(nameof(AssemblyShowValues)); OnPropertyChanged(nameof(AssemblyAdvancedText)); }
    partial void OnAssemblyStepParametersOpenChanged(bool value)
    {
        OnPropertyChanged(nameof(AssemblyParametersSection));
        OnPropertyChanged(nameof(AssemblyShowName));
        OnPropertyChanged(nameof(AssemblyStepParametersText));
    }
    /// <summary>
    /// Set while AssemblySection is being restored to its old value, so the nested change call
    /// returns at once.
    /// </summary>
    private bool _restoringAssemblySection;

    partial void OnAssemblySectionChanged(PpTabItem? oldValue, PpTabItem? newValue)
    {
        if (_restoringAssemblySection) return;
        // A tab change is refused while an inline draft or uncommitted field input exists. The
        // previous tab is restored under the guard and an error is shown.
        if (HasAssemblyInlineDraft || AssemblyValues.Any(v => v.HasUncommittedInput))
        {
            _restoringAssemblySection = true;
            try { AssemblySection = oldValue; }
            finally { _restoringAssemblySection = false; }
            AssemblyError = CadTexts["Design.Assembly.Ui.Error.FinishInputBeforeTab"];
            return;
        }
        PauseAssembly();
        OnPropertyChanged(nameof(AssemblyShowRegistration));
        if (HasAssemblyAnchorDraft) CancelAssemblyAnchorDraft();
        CancelAssemblyGesture();
        // Leaving a tab resets transient state: the gesture, mate, faces, step draft, explosion
        // time (back to 0), gizmo mode (back to Select) and any pending child connection.
        CancelAssemblyMate(); ClearAssemblyFaces(); CancelAssemblyStepDraft(); AssemblyExplosionTime = 0; GizmoMode = WorkspaceGizmoMode.Select; _assemblyChildToConnect = null;
        foreach (var property in new[] { nameof(AssemblyPartsSection), nameof(AssemblyPlacementSection), nameof(AssemblyInspectionSection),
            nameof(AssemblyDisplaySection), nameof(AssemblyPrintSection), nameof(AssemblyParametersSection),
            nameof(AssemblyAvailableActions), nameof(AssemblyShowName), nameof(AssemblyNameLabel), nameof(CanRegisterAssembly) }) OnPropertyChanged(property);
        // Picks the first action of the new section after AssemblyAvailableActions has been
        // notified. The display section then reloads the step fields, and other sections reload
        // the selected part's name and purpose.
        AssemblyAction = AssemblyAvailableActions.FirstOrDefault();
        if (AssemblyDisplaySection) OnAssemblyStepChanged(AssemblyStep);
        else if (SelectedAssemblyPart is { } part) { AssemblyName = part.Name; AssemblyPurpose = part.Purpose; }
    }
    partial void OnAssemblyStepRowsChanged(IReadOnlyList<AssemblyStepRow>? oldValue, IReadOnlyList<AssemblyStepRow>? newValue)
    {
        // The change handler moves from the old rows to the new ones, so edits in the current rows
        // reach AssemblyInlineChanged. The new list must be non-null.
        foreach (var row in oldValue ?? []) row.PropertyChanged -= AssemblyInlineChanged;
        foreach (var row in newValue!) { row.RefreshLanguage(CadTexts); row.PropertyChanged += AssemblyInlineChanged; }
        OnPropertyChanged(nameof(HasAssemblyInlineDraft));
    }
    partial void OnSelectedAssemblySourceChanged(AssemblySourceChoice? value)
    {
        NotifyAssemblyCompact();
        // Setting _selectingAssembly makes clearing SelectedAssemblyPart skip the part side
        // effects. The session is re-selected only when the expanded set differs from the current
        // selection.
        if (value is null || _selectingAssembly) return;
        _selectingAssembly = true;
        try
        {
            SelectedAssemblyPart = null;
            var set = ExpandAssemblySelection([value.Id]);
            if (!_session.Document.SelectedObjectIds.SetEquals(set)) _session.Select(set);
            AssemblyName = value.Name;
            // Switching to the first section still goes through OnAssemblySectionChanged, which
            // can refuse the change if uncommitted input exists.
            AssemblySection = AssemblySections[0];
        }
        finally { _selectingAssembly = false; }
        RefreshObjectTree();
        SchedulePreviewRefresh();
    }
    partial void OnAssemblyIneligibleExpandedChanged(bool value) => OnPropertyChanged(nameof(AssemblyIneligibleText));
    partial void OnBrepBusyChanged(bool value)
    {
        UpdateBrepElapsed(value);
        // When the B-rep operation finishes, the editor is synchronized. The can-execute state of
        // each dependent command is refreshed both when the operation starts and when it ends.
        if (!value) SynchronizeBrepEditor();
        NotifyBrepLocalTrim(); NotifyBrepPathSweep();
        ApplyBrepCommand.NotifyCanExecuteChanged(); ApplyBrepToolCommand.NotifyCanExecuteChanged();
        NotifyBrepEdges(); AddBrepSketchConstraintCommand.NotifyCanExecuteChanged(); RemoveBrepSketchConstraintCommand.NotifyCanExecuteChanged();
    }
    partial void OnSelectedBrepNodeChanged(NativeChoice<string>? value)
    {
        // A pending local trim preview or rebinding query belongs to the previous node. The input
        // generation is bumped and the running operation is cancelled before that state is
        // cleared.
        if (HasBrepLocalTrimPreview) { _brepInputGeneration++; _brepCancellation?.Cancel(); ClearBrepLocalTrim(); }
        if (HasBrepRebinding || _brepQueryingRebind) { _brepInputGeneration++; _brepCancellation?.Cancel(); ClearBrepEdges(); }
        PopulateBrepFields(); NotifyBrepRebinding(); NotifyBrepConstruction(); NotifyBrepFaceRound();
        OnPropertyChanged(nameof(IsBrepProcessedNodeSelected)); OnPropertyChanged(nameof(IsBrepProgramNodeSelected)); OnPropertyChanged(nameof(BrepToolTitle));
    }
    partial void OnSelectedBrepPatchPointChanged(NativeChoice<DesktopCadBrepPatchPoint>? value)
    { PopulateBrepPatchPointFields(); OnPropertyChanged(nameof(HasSelectedBrepPatchBoundary)); SetBrepPatchOrderCommand.NotifyCanExecuteChanged(); }
    partial void OnSelectedBrepShellFaceChanged(NativeChoice<DesktopCadBrepFaceReference>? value)
    {
        AppendBrepShellCommand.NotifyCanExecuteChanged();
        ApplyBrepToolCommand.NotifyCanExecuteChanged();
        // The shell append and tool commands depend on the chosen face, so both are re-evaluated
        // before the face rows are synced.
        SyncBrepFaceRows();
    }
    partial void OnSelectedBrepControlPointChanged(NativeChoice<DesktopCadBrepControlPoint>? value) => PopulateBrepPointFields();
    partial void OnBrepDatumNameChanged(string? value) => RenameBrepDatumCommand.NotifyCanExecuteChanged();
    partial void OnSelectedBrepDatumReferenceChanged(NativeChoice<string>? value) => BindBrepDatumCommand.NotifyCanExecuteChanged();
    partial void OnBrepFlipReferenceChanged(bool value) => BrepSelectionChanged();
    partial void OnBrepEdgeCoverageChanged(string? value)
    {
        OnPropertyChanged(nameof(ShowBrepEdgeCoverage));
        OnPropertyChanged(nameof(ShowBrepSelectionCard));
    }
    partial void OnSelectedBrepEngineeringFaceChanged(NativeChoice<DesktopCadBrepFaceReference>? value) => NotifyBrepEngineering();
    /// <summary>
    /// Changes to the thickness, offset, direction or axis inputs invalidate the engineering
    /// results.
    /// </summary>
    partial void OnBrepMinimumThicknessChanged(double value) => InvalidateBrepEngineering();
    partial void OnBrepSectionOffsetChanged(double value) => InvalidateBrepEngineering();
    partial void OnBrepThicknessDirectionChanged(string? value) => InvalidateBrepEngineering();
    partial void OnBrepSectionAxisChanged(string? value) => InvalidateBrepEngineering();
}
