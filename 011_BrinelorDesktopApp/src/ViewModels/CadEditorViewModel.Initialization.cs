/*
 * Holds the CAD editor view model's fixed option lists, the derived flags that enable or disable
 * commands, display texts, slice hand-off setup, preview environment setup, one-time startup and
 * selection changes. Most properties read `_session` each time they are read, so they hold no
 * state of their own and only stay in step with the view if change notifications are raised
 * elsewhere. The `Can…` gates build on each other; for example, `CanEditSelection` builds on
 * `CanEditActiveDocument` and also checks locks, and the output gates form a chain ending in
 * `CanUseDocumentOutput`. Selection methods first filter ids and run checks that can cancel the
 * change. Only then do they clear the design item selection, set the primary id, push the set to
 * the session and refresh the object tree.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Cleared by `SelectObjects` when the assembly editor receives an empty selection.
    /// </summary>
    private Guid? _assemblyChildToConnect;

    /// <summary>
    /// `SelectBooleanOperation` looks up entries with `Single`, so each `BooleanOperationKind` must
    /// appear here exactly once.
    /// </summary>
    private static readonly IReadOnlyList<CadBooleanOperationOption> s_booleanOperationOptions = new[]
    {
        new CadBooleanOperationOption(BooleanOperationKind.Union, "布尔.联集", "合并主体和布尔体：联集"),
        new CadBooleanOperationOption(BooleanOperationKind.Subtract, "布尔.差集", "主体减去布尔体：差集"),
        new CadBooleanOperationOption(BooleanOperationKind.Intersect, "布尔.交集", "保留主体和布尔体重叠部分：交集")
    };

    // One option per shape catalog entry, so every definition the catalog resolves has its option.
    private static readonly IReadOnlyList<CadShapeOption> s_shapeOptions = CadShapeCatalog.Entries
        .Select(entry => new CadShapeOption(entry.DefinitionId, entry.DefinitionId, "Design.Native.Shape." + entry.DefinitionId))
        .ToArray();

    /// <summary>
    /// Values are in millimetres (the session takes steps in (0, 100]).
    /// </summary>
    private static readonly IReadOnlyList<CadSnapIncrementOption> s_snapIncrementOptions = new[]
    {
        new CadSnapIncrementOption(0.1d, "0.1 mm"),
        new CadSnapIncrementOption(1d, "1 mm"),
        new CadSnapIncrementOption(5d, "5 mm")
    };
    /// <summary>
    /// Set by either configure method; the most recent call replaces any earlier handler.
    /// </summary>
    private Func<CadSliceTransferRequest, CancellationToken, Task>? _sendToSliceHandler;
    private bool _refreshingSelection;
    /// <summary>
    /// Set before the first await in `InitializeAsync`, so a second call returns at once even while
    /// the first is still running. `ConfigurePreviewEnvironment` only schedules a refresh once this
    /// is set.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Counts as a preview in `IsAnyPreviewActive`, so an active gizmo drag blocks formal document
    /// edits.
    /// </summary>
    private bool _isGizmoTransformActive;
    /// <summary>
    /// A null value means no slicing target has been configured yet; `ConfigurePreviewEnvironment`
    /// treats that first configuration as a target change.
    /// </summary>
    private CadReferenceWorkspaceOption? _currentSlicingTarget;

    public ObservableCollection<CadTextFontFamily> Fonts { get; } = new();

    /// <summary>
    /// The "0" format rounds to whole percent, e.g. a progress of 42.6 shows as "43%".
    /// </summary>
    public string BooleanProgressText => $"{BooleanProgress:0}%";
    public IReadOnlyList<CadTemplateInsertModeOption> TemplateInsertModeOptions => s_templateInsertModeOptions;
    public IReadOnlyList<CadBooleanOperationOption> BooleanOperationOptions => s_booleanOperationOptions;
    public IReadOnlyList<CadShapeOption> ShapeOptions => s_shapeOptions;
    public IReadOnlyList<CadObjUnitOption> ObjUnitOptions => s_objUnitOptions;
    public IReadOnlyList<CadSnapIncrementOption> SnapIncrementOptions => s_snapIncrementOptions;
    /// <summary>
    /// A dirty session appends " *", e.g. "Bracket" becomes "Bracket *".
    /// </summary>
    public string ProjectTitle => _session.ProjectName + (_session.IsDirty ? " *" : string.Empty);
    public string EditorTitle => _session.ProjectName;
    public string EditorSubtitle => IsTemplatePreviewActive
        ? CadTexts["Cad.Display.SafePreview"]
        : ProjectPathText;

    /// <summary>
    /// Object count comes from `Objects`, while the group count comes from the session's preview
    /// document.
    /// </summary>
    public string ObjectSummary => CadTexts.Format(
        "Cad.Display.ObjectSummary",
        Objects.Count,
        _session.PreviewDocument.Groups.Count);

    public Guid ProjectId => _session.Document.ProjectId;

    /// <summary>
    /// While a native draft is active, the key depends only on whether the candidate is shown.
    /// Otherwise the preview key is used only when some preview is active and the feature editor is
    /// either closed or using manual preview.
    /// </summary>
    public string ObjectTreeSummary => CadTexts.Format(
        IsNativeDraftActive
            ? (_session.IsShowingNativeCandidate ? "Design.Tree.Candidate" : "Cad.Display.TreeFormal")
            : (IsAnyPreviewActive && (!IsFeatureEditorOpen || UsesFeatureManualPreview)
                ? "Cad.Display.TreePreview"
                : "Cad.Display.TreeFormal"),
        Objects.Count);

    public string TemplateContextName => _activeTemplateName ?? CadTexts["Cad.Display.ParameterTemplate"];

    public string TemplateContextRole => CadTexts[IsTemplatePreviewActive
        ? "Slice.Preview"
        : "ObjectRole.Solid"];

    public bool IsTemplateContextActive => !string.IsNullOrWhiteSpace(_activeTemplateName) && IsTemplatePreviewActive;

    /// <summary>
    /// `NewItem` and `AddToCurrent` use the add banner; any other insert mode uses the replace
    /// banner.
    /// </summary>
    public string TemplatePreviewBannerText => CadTexts.Format(
        _session.TemplateInsertMode is CadTemplateInsertMode.NewItem or CadTemplateInsertMode.AddToCurrent
            ? "Cad.Display.TemplatePreviewBannerAdd"
            : "Cad.Display.TemplatePreviewBannerReplace",
        TemplateContextName);

    /// <summary>
    /// Five sources count as a preview: template proposal, native draft, manual command, gizmo
    /// transform and AI candidate.
    /// </summary>
    public bool IsAnyPreviewActive => IsTemplatePreviewActive || _session.NativeDraft is not null ||
        IsManualCommandActive || _isGizmoTransformActive || _session.AiCandidatePreview is not null;

    public bool IsNativeDraftActive => _session.NativeDraft is not null;

    /// <summary>
    /// Each condition on its own blocks formal edits: assembly view, read-only mode, an open mode
    /// downgrade, busy state, any preview, an open advanced command or unsettled feature input.
    /// </summary>
    public bool CanModifyFormalDocument => !AssemblyViewActive &&
        !IsSimpleReadOnly &&
        !IsModeDowngradeOpen &&
        !IsBusy &&
        !IsAnyPreviewActive &&
        !IsAdvancedCommandOpen &&
        !HasUnsettledFeatureInput;

    /// <summary>
    /// During a native draft, editing is allowed only when the session permits an independent
    /// native selection.
    /// </summary>
    public bool CanEditActiveDocument => !IsAssemblyEditor && !AssemblyViewActive && CanSelectActiveDocument &&
        !IsSimpleReadOnly &&
        (_session.NativeDraft is null || _session.CanEditIndependentNativeSelection);

    /// <summary>
    /// With no active template edit the template check defaults to true. Output also needs the
    /// whole snapshot chain below and at least one object in the formal document.
    /// </summary>
    public bool CanUseDocumentOutput => (ActiveTemplateEdit?.CanOutput ?? true) && CanUseOutputWithoutTemplateDraft;

    /// <summary>
    /// Shared base for the output and snapshot gates; any open draft, preview or advanced command
    /// blocks output.
    /// </summary>
    private bool CanUseOutputContext => !IsModeDowngradeOpen && !IsAnyPreviewActive && !HasAssemblyStepDraft &&
                                        !HasAssemblyMatePreview && !HasAssemblyAnchorDraft && !HasAssemblyInlineDraft &&
                                        !IsAdvancedCommandOpen;
    private bool CanUseSnapshotWithoutFeatureDraft => !IsBusy && CanUseOutputContext;
    /// <summary>
    /// Unlike `CanUseSnapshotWithoutFeatureDraft`, this still allows an item snapshot while busy if
    /// the busy state comes from a feature rebuild.
    /// </summary>
    private bool CanUseItemOutputSnapshot => (!IsBusy || _featureRebuildInProgress) && CanUseOutputContext;
    private bool CanUseFormalDocumentSnapshot => CanUseSnapshotWithoutFeatureDraft && !HasUnsettledFeatureInput;
    private bool CanUseOutputWithoutTemplateDraft => CanUseFormalDocumentSnapshot && _session.Document.Objects.Count > 0;
    public bool CanArrangeSelection => CanEditSelection;

    public int SelectionCount => _session.PreviewDocument.SelectedObjectIds.Count;
    public IReadOnlySet<Guid> SelectedObjectIds => _session.PreviewDocument.SelectedObjectIds;
    public event EventHandler? SelectionChanged;
    public bool IsSynchronizingSelection => _refreshingSelection;
    public bool IsSingleSelection => SelectionCount == 1;
    public bool IsMultiSelection => SelectionCount > 1;
    public string SelectionSummaryText => CadTexts.Format("Cad.Display.SelectionSummary", SelectionCount);
    public string BooleanPrimaryText => SelectedObject is null
        ? CadTexts["Cad.Display.PrimaryNone"]
        : CadTexts.Format("Cad.Display.PrimaryObject", SelectedObject.Name);
    public string BooleanCuttersText
    {
        get
        {
            // The first id in the ordered selection is the primary body, so it is skipped and the
            // rest become cutters, e.g. a selection [A, B, C] lists "B, C".
            var cutters = GetOrderedSelectedObjectIds().Skip(1)
                .Select(id => _session.PreviewDocument.GetRequiredObject(id).Name).ToArray();
            return cutters.Length == 0
                ? CadTexts["Cad.Display.CuttersNone"]
                : CadTexts.Format("Cad.Display.Cutters", string.Join(", ", cutters));
        }
    }
    /// <summary>
    /// Null when there is no active group id or when that id is not among the preview document's
    /// groups.
    /// </summary>
    public CadGroup? ActiveGroup => _session.ActiveGroupId is { } groupId
        ? _session.PreviewDocument.Groups.FirstOrDefault(group => group.Id == groupId)
        : null;
    public bool HasActiveGroup => ActiveGroup is not null;
    public bool CanGroupSelection => CanEditSelection && CadGroupHierarchy.CanGroup(
        _session.PreviewDocument, _session.PreviewDocument.SelectedObjectIds);
    /// <summary>
    /// Enabled when any group has at least one selected object as a member.
    /// </summary>
    public bool CanUngroupSelection => CanEditActiveDocument && _session.PreviewDocument.Groups.Any(group =>
        group.MemberObjectIds.Any(_session.PreviewDocument.SelectedObjectIds.Contains));
    public string GroupLockActionText => CadTexts[ActiveGroup?.IsLocked == true ?
        "Cad.Display.UnlockGroup" : "Cad.Display.LockGroup"];

    public string MeasurementText
    {
        get
        {
            // With no selection a prompt is returned, with one object its size and centre are
            // shown, and with two or more only the first two objects are measured.
            var objects = SelectedObjects.ToArray();
            if (objects.Length == 0)
            {
                return CadTexts["Cad.Measurement.SelectObject"];
            }
            if (objects.Length == 1)
            {
                var measurement = _session.Measure(objects[0]);
                // For a wedge, the local size from `CurrentDimensions` replaces the session
                // measurement when those dimensions are available.
                if (objects[0].ShapeKind == CadShapeKind.Wedge &&
                    CurrentDimensions(objects[0]) is { } dimensions)
                {
                    measurement = measurement with { LocalSize = dimensions.LocalSize };
                }
                return CadTexts.Format(
                    "Cad.Measurement.Single",
                    measurement.LocalSize.X,
                    measurement.LocalSize.Y,
                    measurement.LocalSize.Z,
                    measurement.CenterFromWorkplaneOrigin.X,
                    measurement.CenterFromWorkplaneOrigin.Y,
                    measurement.CenterFromWorkplaneOrigin.Z);
            }

            var pair = CadDesignSession.Measure(objects[0], objects[1]);
            // If either of the first two objects is a wedge, both need current dimensions, or the
            // actual-dimension status is shown instead. The edge distances are recomputed from
            // world bounds, e.g. a first MinX of 0 and a second MinX of 10 give a minimum edge X
            // of 10.
            if (objects.Take(2).Any(item => item.ShapeKind == CadShapeKind.Wedge))
            {
                if (CurrentDimensions(objects[0]) is not { } first ||
                    CurrentDimensions(objects[1]) is not { } second)
                {
                    return ActualDimensionStatus;
                }
                pair = pair with
                {
                    MinimumEdgeDistance = new CadVector3(
                        second.WorldBounds.MinX - first.WorldBounds.MinX,
                        second.WorldBounds.MinY - first.WorldBounds.MinY,
                        second.WorldBounds.MinZ - first.WorldBounds.MinZ),
                    MaximumEdgeDistance = new CadVector3(
                        second.WorldBounds.MaxX - first.WorldBounds.MaxX,
                        second.WorldBounds.MaxY - first.WorldBounds.MaxY,
                        second.WorldBounds.MaxZ - first.WorldBounds.MaxZ)
                };
            }
            return CadTexts.Format(
                "Cad.Measurement.Pair",
                FormatVector(pair.MinimumEdgeDistance),
                FormatVector(pair.CenterDistance),
                FormatVector(pair.MaximumEdgeDistance));
        }
    }

    public string FontPreviewText => string.IsNullOrWhiteSpace(TextContent)
        ? CadTexts["Cad.Font.PreviewSample"]
        : TextContent;

    /// <summary>
    /// Only the Noto Serif CJK option previews in the serif face; every other font previews in the
    /// mono face.
    /// </summary>
    public FontFamily SelectedFontPreviewFamily => SelectedFont == CadTextFontFamily.NotoSerifCjkScRegular
        ? s_notoSerifPreviewFont
        : s_notoSansMonoPreviewFont;

    public string BooleanOperationDescription => CadDisplayText.BooleanText(SelectedBooleanOperationOption, CadTexts);

    /// <summary>
    /// No selected object may be locked, and neither may any item or group that owns a selected
    /// object. The item check is skipped when the preview document has no `Items`.
    /// </summary>
    public bool CanEditSelection => CanEditActiveDocument && !IsTemplateObservation && SelectionCount > 0 &&
        SelectedObjects.All(item => !item.IsLocked) &&
        (_session.PreviewDocument.Items is not { } items || !items.Any(item => item.IsLocked &&
            SelectedObjects.Any(value => value.ItemId == item.Id))) &&
        !_session.PreviewDocument.Groups.Any(group =>
            group.IsLocked && group.MemberObjectIds.Any(_session.PreviewDocument.SelectedObjectIds.Contains));

    /// <summary>
    /// In an item selection context, the design item rule decides instead of the object rules.
    /// </summary>
    public bool CanTransformSelection => IsItemSelectionContext
        ? CanTransformDesignItemSelection
        : CanEditSelection && !IsTemplateObservation;

    /// <summary>
    /// Boolean needs at least two selected objects, all visible, unlocked solids.
    /// </summary>
    public bool CanApplyBoolean => CanEditSelection && SelectionCount >= 2 &&
        SelectedObjects.All(item => item.IsVisible && !item.IsLocked && item.Role == CadObjectRole.Solid);

    public bool CanEditSelected => IsSingleSelection && CanEditSelection;

    public bool CanToggleSelectedLock => SelectedObject is not null && IsSingleSelection && CanEditActiveDocument;

    public bool CanToggleSelectedVisibility => SelectedObject is not null && IsSingleSelection && CanEditActiveDocument;

    public string LockActionText => CadTexts[SelectedObject?.IsLocked == true ? "Cad.Display.Unlock" : "Cad.Display.Lock"];

    public string VisibilityActionText => CadTexts[SelectedObject?.IsVisible == false ? "Cad.Display.Show" : "Cad.Display.Hide"];

    public bool IsTextSelected => SelectedObject?.ShapeKind == CadShapeKind.Text;

    public bool HasPrimitiveParameters => PrimitiveParameterItems.Count > 0;

    public bool CanSaveCustomShape => CanEditSelection;

    public bool HasSelectedCustomShape => SelectedCustomShape is not null;

    public bool IsInspectorVisible => IsSingleSelection && SelectedObject is not null;

    public bool IsSelectToolActive => GizmoMode is WorkspaceGizmoMode.Select;
    public bool IsMoveToolActive => GizmoMode is WorkspaceGizmoMode.Move;
    public bool IsRotateToolActive => GizmoMode is WorkspaceGizmoMode.Rotate;
    public bool IsScaleToolActive => GizmoMode is WorkspaceGizmoMode.Scale;
    public bool IsWorkplaneToolActive => GizmoMode is WorkspaceGizmoMode.Workplane;

    /// <summary>
    /// Session history counts only while the document or an editable assembly view can be edited.
    /// Any of the 2D tool histories enables undo on its own, whatever the state of the document.
    /// </summary>
    public bool CanUndo => (_session.CanUndo && (CanEditActiveDocument || (AssemblyViewActive && CanEditAssembly))) ||
        CookieCutter2DHasHistoryStep(undo: true) ||
        HandStamp2DHasHistoryStep(undo: true) ||
        Stencil2DHasHistoryStep(undo: true) ||
        EmbossTool2DHasHistoryStep(undo: true) ||
        NapkinRing2DHasHistoryStep(undo: true) ||
        Bookmark2DHasHistoryStep(undo: true);
    public bool CanRedo => (_session.CanRedo && (CanEditActiveDocument || (AssemblyViewActive && CanEditAssembly))) ||
        CookieCutter2DHasHistoryStep(undo: false) ||
        HandStamp2DHasHistoryStep(undo: false) ||
        Stencil2DHasHistoryStep(undo: false) ||
        EmbossTool2DHasHistoryStep(undo: false) ||
        NapkinRing2DHasHistoryStep(undo: false) ||
        Bookmark2DHasHistoryStep(undo: false);
    public string ProjectPathText => _session.ProjectPath ?? CadTexts["Cad.Display.Unsaved"];
    public string? ProjectPath => _session.ProjectPath;
    public bool RequiresDesktopMigration => _session.RequiresDesktopMigration;

    public bool IsDirty => _session.IsDirty;
    public bool IsTemplatePreviewActive => _session.TemplateProposal is not null;
    public bool CanChooseTemplateInsertMode => CanModifyFormalDocument;
    public bool CanResolveTemplatePreview => CanCancelTemplatePreview;
    /// <summary>
    /// Stricter than cancel: it also needs a result that is not stale and one the active template
    /// edit allows to be used.
    /// </summary>
    public bool CanApplyTemplatePreview => (ActiveTemplateEdit?.CanUseCurrentResult ?? true) &&
        !IsBusy && !IsBooleanRunning && IsTemplatePreviewActive && !IsTemplatePreviewStale;

    public bool CanCancelTemplatePreview => !IsBusy && !IsBooleanRunning && IsTemplatePreviewActive;

    public event EventHandler? PreviewCameraFitRequested;

    /// <summary>
    /// Wraps a path-only callback. Requests that carry a `Source` are rejected because the string
    /// callback cannot pass it on. The `finally` deletes the export file after success, failure or
    /// that rejection alike.
    /// </summary>
    [Obsolete("Use ConfigureSendToSliceRequestHandler to retain CAD source metadata.")]
    public void ConfigureSendToSliceHandler(Func<string, CancellationToken, Task> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        _sendToSliceHandler = async (request, token) =>
        {
            try
            {
                if (request.Source is not null)
                {
                    throw new NotSupportedException("The legacy slice callback cannot retain CAD item provenance.");
                }
                await handler.Invoke(request.ExportPath, token);
            }
            finally
            {
                CadSliceHandoffFiles.TryDeleteOwned(request.ExportPath);
            }
        };
    }

    public void ConfigureSendToSliceRequestHandler(Func<CadSliceTransferRequest, CancellationToken, Task> handler)
    {
        // Replaces any earlier handler, including one wrapped by the legacy method.
        _sendToSliceHandler = handler ?? throw new ArgumentNullException(nameof(handler));
    }

    public void ConfigurePreviewEnvironment(
        BuildVolume buildVolume,
        string? printerDisplayName,
        bool requestCameraFit = false,
        string? sourceId = null)
    {
        // Rejects NaN, infinite, zero or negative dimensions before any state is changed.
        if (!double.IsFinite(buildVolume.Width) || !double.IsFinite(buildVolume.Depth) ||
            !double.IsFinite(buildVolume.Height) || buildVolume.Width <= 0d ||
            buildVolume.Depth <= 0d || buildVolume.Height <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(buildVolume),
                "The design build volume must have finite positive dimensions.");
        }

        var displayName = string.IsNullOrWhiteSpace(printerDisplayName)
            ? CadTexts["Cad.Display.PrintBed"]
            : printerDisplayName.Trim();
        // Without a source id, one is derived from the display name, e.g. "My Printer" becomes
        // "my-printer".
        var id = string.IsNullOrWhiteSpace(sourceId)
            ? displayName.ToLowerInvariant().Replace(' ', '-')
            : sourceId.Trim();
        // Computed before `NotifySlicingTargetChanged`, so it reflects whether a target existed
        // before this call.
        var targetChanged = _currentSlicingTarget is null;
        NotifySlicingTargetChanged(id, displayName, buildVolume, targetChanged);
        // Only the options in `FollowSlicingTarget` mode are passed to the rebuild.
        RebuildReferenceWorkspaceOptions(ReferenceWorkspaceOptions.Where(option => option.Mode == CadReferenceWorkspaceMode.FollowSlicingTarget));
        UpdateReferencePresentation();
        var shouldFit = HasReferenceMismatch || targetChanged;
        // The `|=` keeps a fit that an earlier call requested, so a later call that needs no fit
        // does not cancel it. Before initialization the flag is only recorded and no refresh is
        // scheduled.
        _fitCameraAfterPreviewRefresh |= shouldFit || requestCameraFit;
        if (_initialized && (shouldFit || requestCameraFit))
        {
            SchedulePreviewRefresh();
        }
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Repeat calls do nothing, so startup work runs once per instance.
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        // Custom shapes are refreshed before the preview is built.
        await RefreshCustomShapesAsync(cancellationToken);
        await RefreshPreviewAsync(cancellationToken);
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Display.Ready"));
    }

    public void SelectObject(Guid objectId, WorkspaceSelectionMode mode = WorkspaceSelectionMode.Replace)
    {
        // Template observation blocks all selection changes.
        if (IsTemplateObservation)
        {
            return;
        }

        // In the assembly editor, selection is handed to the assembly selection path, and the
        // object checks below are not run.
        if (IsAssemblyEditor && CanSelectActiveDocument)
        {
            SelectAssemblyObject(objectId, mode);
            return;
        }

        // Ids that are not in the editable document are ignored without error.
        if (!CanSelectActiveDocument || _session.EditableDocument.Objects.All(candidate => candidate.Id != objectId))
        {
            return;
        }

        var selected = _session.EditableDocument.SelectedObjectIds.ToHashSet();
        // Toggle removes the id if present and adds it otherwise, e.g. {A, B} toggled on B gives
        // {A}. Any mode outside the three listed throws.
        switch (mode)
        {
            case WorkspaceSelectionMode.Replace:
                selected = new HashSet<Guid> { objectId };
                break;
            case WorkspaceSelectionMode.Add:
                selected.Add(objectId);
                break;
            case WorkspaceSelectionMode.Toggle:
                if (!selected.Remove(objectId))
                {
                    selected.Add(objectId);
                }
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(mode));
        }

        // Either check can cancel the change; the selection then stays as it was.
        if (!TryLeaveNameplateForSelection(selected))
        {
            return;
        }

        if (!PrepareInternalItemSelection(selected))
        {
            return;
        }
        ClearDesignItemSelection();
        // The clicked object stays primary if it is still selected. After a toggle-off, the first
        // remaining id in set order becomes primary, or null if none remain.
        _primarySelectedObjectId = selected.Contains(objectId)
            ? objectId
            : selected.Select(id => (Guid?)id).FirstOrDefault();
        _session.Select(selected);
        RefreshObjectTree();
    }

    public void SelectObjects(IEnumerable<Guid> objectIds)
    {
        ArgumentNullException.ThrowIfNull(objectIds);
        if (!CanSelectActiveDocument || IsTemplateObservation)
        {
            return;
        }

        var known = _session.EditableDocument.Objects.Select(item => item.Id).ToHashSet();
        // Ids not in the editable document are dropped and duplicates removed before the checks
        // run.
        var selected = objectIds.Where(known.Contains).Distinct().ToArray();
        if (!TryLeaveNameplateForSelection(selected))
        {
            return;
        }
        if (!PrepareInternalItemSelection(selected))
        {
            return;
        }
        ClearDesignItemSelection();
        // In the assembly editor, a non-empty selection goes to the assembly path. An empty one
        // clears the assembly part, the source and the pending child, then falls through to clear
        // the session selection.
        if (IsAssemblyEditor)
        {
            if (selected.Length > 0)
            {
                SelectAssemblyObjects(selected);
                return;
            }
            SelectedAssemblyPart = null;
            SelectedAssemblySource = null;
            _assemblyChildToConnect = null;
        }

        _primarySelectedObjectId = selected.Select(id => (Guid?)id).FirstOrDefault();
        _session.Select(selected);
        RefreshObjectTree();
    }

    public void ClearSelection()
    {
        // Goes through the same guards as `SelectObjects`, so it does nothing while selection is
        // blocked or during template observation.
        SelectObjects(Array.Empty<Guid>());
    }

    public void SetPrimarySelectedObject(Guid objectId)
    {
        // An id that is not yet selected is selected with Replace mode rather than only being made
        // primary.
        if (!_session.EditableDocument.SelectedObjectIds.Contains(objectId))
        {
            SelectObject(objectId);
            return;
        }

        _primarySelectedObjectId = objectId;
        RefreshObjectTree();
    }

    public void SelectBooleanOperation(BooleanOperationKind operation)
    {
        // `Single` throws unless exactly one option matches the given kind.
        SelectedBooleanOperationOption = BooleanOperationOptions.Single(item => item.Operation == operation);
    }
}
