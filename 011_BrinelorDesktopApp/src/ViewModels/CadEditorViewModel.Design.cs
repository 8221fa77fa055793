/*
 * Drives two editors in this view model: assembly placement and Bag Clip template editing.
 * Assembly picks go through SelectAssemblyObjects, which sets the session selection together with
 * the matching part or unassigned source while _selectingAssembly is raised. ChooseAssemblyTool
 * sets the gizmo mode, section and action that BeginAssemblyGesture checks. A drag then runs
 * Begin, repeated Update calls that rebuild the pose from the document captured at Begin, and
 * finally Commit or Cancel, which clear that gesture state. Bag Clip panel edits are ignored while
 * programmatic writes hold _bgcUpdating; otherwise they start an async handler that reports
 * expected failures on the panel.
 */
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Editing;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private void SelectAssemblyObjects(IEnumerable<Guid> selected)
    {
        // The raw ids are widened first, so every later lookup and the session selection work on
        // the expanded set.
        var ids = ExpandAssemblySelection(selected);
        // Raised only while the part, source and session selection are being set, and lowered in
        // finally even if a lookup throws.
        _selectingAssembly = true;
        try
        {
            // The part is the first definition that produces any selected id. When several
            // definitions match, only the first is reflected in SelectedAssemblyPart.
            var definition = _session.Document.Assembly?.Definitions
                .FirstOrDefault(x => x.OutputIds.Any(ids.Contains));
            // Maps the definition to its occurrence, then to the list entry with that occurrence
            // id. Single throws unless exactly one occurrence uses the definition, and First
            // throws if AssemblyParts has no matching entry.
            SelectedAssemblyPart = definition is null ? null : AssemblyParts
                .First(x => x.Id == _session.Document.Assembly!.Occurrences.Single(
                    p => p.DefinitionId == definition.Id).Id);
            // An unassigned source is chosen only when no definition matched, so a part and a
            // source are never both set by this method.
            SelectedAssemblySource = definition is null
                ? AssemblyUnassigned.FirstOrDefault(x => ids.Contains(x.Id))
                : null;
            _session.Select(ids);
            // The primary object is the first expanded id, or null when the set is empty.
            _primarySelectedObjectId = ids.Select(id => (Guid?)id).FirstOrDefault();
        }
        finally { _selectingAssembly = false; }
        // The tree and preview refresh run after the flag is lowered, so they see the finished
        // selection.
        RefreshObjectTree();
        SchedulePreviewRefresh(false);
    }

    private void SelectAssemblyObject(
        Guid objectId,
        WorkspaceSelectionMode mode = WorkspaceSelectionMode.Replace)
    {
        // Add and Toggle build on the current session selection instead of replacing it. For
        // example, toggling an object whose expanded ids are all selected removes them all; if
        // even one is missing, all are added.
        if (mode is not WorkspaceSelectionMode.Replace)
        {
            var ids = _session.Document.SelectedObjectIds.ToHashSet();
            var expanded = ExpandAssemblySelection(new[] { objectId });
            if (mode is WorkspaceSelectionMode.Toggle && expanded.All(ids.Contains)) ids.ExceptWith(expanded);
            else ids.UnionWith(expanded);
            SelectAssemblyObjects(ids);
            return;
        }
        // Replace mode only sets the part or source property; it does not call
        // SelectAssemblyObjects here.
        var assembly = _session.Document.Assembly;
        var definition = assembly?.Definitions.FirstOrDefault(x => x.OutputIds.Contains(objectId));
        if (definition is null)
        {
            // With no producing definition, the object is looked up among unassigned sources. This
            // sets null when it is not one.
            SelectedAssemblySource = AssemblyUnassigned.FirstOrDefault(x => x.Id == objectId);
            return;
        }
        var part = assembly!.Occurrences.Single(x => x.DefinitionId == definition.Id).Id;
        SelectedAssemblyPart = AssemblyParts.First(x => x.Id == part);
    }

    private bool TryChooseAssemblyParent(AssemblyPartChoice parent)
    {
        // Works only while the connect tool has stored a child; otherwise the pick is not handled
        // here.
        if (_assemblyChildToConnect is not { } child) return false;
        // The pending child is cleared before the edit, so a failed connect still ends connect
        // mode.
        _assemblyChildToConnect = null;
        RunAssemblyEdit(() => _session.UpdateAssemblyPlacement(
            document => CadAssemblyPlacement.Connect(document, parent.Id, child)));
        // The hint is chosen by whether RunAssemblyEdit left AssemblyError empty.
        SetAssemblyHint(string.IsNullOrEmpty(AssemblyError)
            ? "Design.Assembly.Ui.Hint.Connected"
            : "Design.Assembly.Ui.Hint.ConnectFailed");
        return false;
    }

    [RelayCommand]
    private void ChooseAssemblyTool(string tool)
    {
        // Switching tools is refused while typed input is not committed, so the cleanup below
        // cannot discard it.
        if (HasAssemblyInlineDraft || AssemblyValues.Any(v => v.HasUncommittedInput))
        {
            AssemblyError = CadTexts["Design.Assembly.Ui.Error.FinishInputBeforeTool"];
            return;
        }
        if (HasAssemblyAnchorDraft) CancelAssemblyAnchorDraft();
        ClearAssemblyFaces();
        PauseAssembly();
        CancelAssemblyStepDraft();
        AssemblyError = "";
        _assemblyChildToConnect = null;
        // Each branch below returns, so only tools not matched earlier reach the generic gizmo
        // reset at the end.
        if (tool == "select")
        {
            CancelAssemblyMate();
            AssemblyAction = AssemblyPlacementSection ? AssemblyActions.Single(x => x.Id == "move") : null;
            GizmoMode = WorkspaceGizmoMode.Select;
            NotifyAssemblyCompact();
            return;
        }
        if (tool == "connect")
        {
            // Connect needs a selected child first; TryChooseAssemblyParent later links it to the
            // part picked as parent.
            if (SelectedAssemblyPart is null) { AssemblyError = CadTexts["Design.Assembly.Ui.Error.SelectChildBeforeFix"]; return; }
            _assemblyChildToConnect = SelectedAssemblyPart.Id;
            GizmoMode = WorkspaceGizmoMode.Select;
            SetAssemblyHint("Design.Assembly.Ui.Hint.PickParent");
            return;
        }
        // Step tools use the second section and every other tool the first. Rotate shares the move
        // action, and other tools need an action whose id equals the tool name, or Single throws.
        AssemblySection = AssemblySections[tool is "translate-step" or "rotate-step" ? 1 : 0];
        AssemblyAction = AssemblyActions.Single(x => x.Id == (tool == "rotate" ? "move" : tool));
        if (tool is "move" or "rotate")
        {
            // Time 0 shows the parts unexploded while placing them.
            AssemblyExplosionTime = 0;
            GizmoMode = tool == "move" ? WorkspaceGizmoMode.Move : WorkspaceGizmoMode.Rotate;
            SetAssemblyHint("Design.Assembly.Ui.Hint.Move");
            return;
        }
        if (tool is "translate-step" or "rotate-step")
        {
            // Step tools start at the end of the explosion, so a new step is appended after the
            // existing ones. With 3 steps the suggested name uses 4.
            AssemblyExplosionTime = AssemblyExplosionDuration;
            GizmoMode = tool == "translate-step" ? WorkspaceGizmoMode.Move : WorkspaceGizmoMode.Rotate;
            AssemblyName = CadTexts.Format("Design.Assembly.Ui.NewStepName", AssemblySteps.Count + 1);
            AssemblyStepParametersOpen = true;
            SetAssemblyHint("Design.Assembly.Ui.Hint.AppendStep");
            return;
        }
        // These tools act at once through the apply command and need no viewport pick.
        if (tool is "ground" or "free" or "disconnect") { ApplyAssemblyActionCommand.Execute(null); return; }
        GizmoMode = WorkspaceGizmoMode.Select;
        if (tool == "anchor") LoadAssemblyFacesCommand.Execute(null);
        if (tool == "mate") SetAssemblyHint("Design.Assembly.Ui.Hint.PickAnchors");
    }

    private bool BeginAssemblyGesture(Guid objectId)
    {
        // In the display section a drag edits an explosion step instead of a placement.
        if (AssemblyDisplaySection) return BeginAssemblyStepGesture(objectId);
        if (!CanEditAssembly || _assemblySourcePreview is null || AssemblySectionEnabled || !AssemblyPlacementSection) return false;
        // For the move action, a drag is refused when a field has uncommitted input or differs
        // from the baseline by more than 1e-8, so typed coordinates are not lost.
        if (AssemblyAction?.Id == "move" && _assemblyMoveBaseline is { } baseline
            && AssemblyValues.Where((field, i) => field.HasUncommittedInput
                || Math.Abs(field.Value - baseline[i]) > 1e-8).Any())
        {
            AssemblyError = CadTexts["Design.Assembly.Ui.Error.FinishPositionBeforeDrag"];
            return false;
        }
        SelectAssemblyObject(objectId);
        var part = SelectedAssemblyPart;
        if (part is null || _session.Document.Assembly is not { } assembly) return false;
        // Grounded parts and parts that are the child of a connection are fixed and cannot be
        // dragged.
        if (assembly.Occurrences.Single(x => x.Id == part.Id).IsGrounded
            || assembly.Connections.Any(x => x.ChildId == part.Id))
        {
            AssemblyError = CadTexts["Design.Assembly.Ui.Error.PartFixed"];
            return false;
        }
        PauseAssembly();
        AssemblyExplosionTime = 0;
        // The document is captured at the start; updates rebuild from it, and commit checks that
        // it is still current.
        _assemblyGestureSource = _session.Document;
        _assemblyGestureResult = null;
        _assemblyGesturePart = part.Id;
        _isGizmoTransformActive = true;
        NotifyStateProperties();
        return true;
    }

    private void UpdateAssemblyGesture(WorkspaceGizmoMode mode, WorkspaceTransformAxis axis,
                                       double primary, double secondary)
    {
        if (_assemblyStepGesture) { UpdateAssemblyStepGesture(mode, axis, primary, secondary); return; }
        if (_assemblyGestureSource is not { } document || _assemblySourcePreview is null) return;
        // The pose is always read from the captured start document, so primary and secondary act
        // as totals since the drag began, not increments.
        var pose = CadAssemblyPlacement.Evaluate(document.Assembly!)[_assemblyGesturePart];
        if (mode == WorkspaceGizmoMode.Move)
            pose = pose with { Origin = pose.Origin + CreateMoveDelta(axis, primary, secondary) };
        else if (mode == WorkspaceGizmoMode.Rotate)
        {
            // Builds a rotation of primary about the one gizmo axis; any axis other than X or Y
            // rotates about Z.
            var rotation = CadRigidPose.FromEuler(CadVector3.Zero, axis switch
            {
                WorkspaceTransformAxis.X => new CadVector3(primary, 0, 0),
                WorkspaceTransformAxis.Y => new CadVector3(0, primary, 0),
                _ => new CadVector3(0, 0, primary)
            });
            // Rotation pivots on the selection center of the projected start document. The new
            // origin is pivot + R(origin - pivot), so the part swings about the pivot instead of
            // its own origin.
            var pivot = AssemblySelectionCenter(DesktopAssemblyProjection.Apply(document, _assemblySourcePreview));
            pose = rotation.Compose(pose) with { Origin = pivot + rotation.Direction(pose.Origin - pivot) };
        }
        else return;
        // The result is kept but not applied to the session until commit; only the preview
        // snapshot shows it.
        _assemblyGestureResult = CadAssemblyPlacement.Move(document, _assemblyGesturePart, pose);
        PreviewSnapshot = DesktopAssemblyProjection.Apply(_assemblyGestureResult, _assemblySourcePreview);
    }

    private void CommitAssemblyGesture()
    {
        if (_assemblyStepGesture)
        {
            _assemblyStepGesture = false;
            _isGizmoTransformActive = false;
            // A step draft is kept only if it changes something: for translation the sum of
            // absolute X, Y and Z must exceed 1e-8, otherwise the angle must. A zero-length drag
            // is cancelled.
            if (_assemblyStepDraft is { } delta
                && (delta.Operation == CadExplosionOperation.Translation
                    ? Math.Abs(delta.Translation.X) + Math.Abs(delta.Translation.Y) + Math.Abs(delta.Translation.Z) > 1e-8
                    : Math.Abs(delta.AngleDegrees) > 1e-8))
                ConfirmAssemblyStepDraft();
            else CancelAssemblyStepDraft();
            NotifyStateProperties();
            return;
        }
        // Gesture state is captured and cleared before committing, so it is reset whatever the
        // edit does.
        var source = _assemblyGestureSource;
        var result = _assemblyGestureResult;
        _assemblyGestureSource = null;
        _assemblyGestureResult = null;
        _isGizmoTransformActive = false;
        // The result is applied only if the session still holds the same project at the same
        // revision as at drag start; otherwise it is dropped instead of overwriting a newer
        // document.
        if (result is not null &&
            source?.ProjectId == _session.Document.ProjectId &&
            source.Revision == _session.Document.Revision)
        {
            RunAssemblyEdit(() => _session.UpdateAssemblyPlacement(_ => result));
        }
        // The refresh replaces the gesture preview snapshot with the session state, whether or not
        // the result was applied.
        SchedulePreviewRefresh(false);
        NotifyStateProperties();
    }

    private void CancelAssemblyGesture()
    {
        if (_assemblyStepGesture)
        {
            _assemblyStepGesture = false;
            _isGizmoTransformActive = false;
            CancelAssemblyStepDraft();
            NotifyStateProperties();
            return;
        }
        // Without a captured source document, no placement drag is active and nothing is reset.
        if (_assemblyGestureSource is null) return;
        _assemblyGestureSource = null;
        _assemblyGestureResult = null;
        _isGizmoTransformActive = false;
        SchedulePreviewRefresh(false);
        NotifyStateProperties();
    }

    /// <summary>True while a Bag Clip template is loaded for editing.</summary>
    public bool IsBagClipOpen => _bgcEdit is not null;

    /// <summary>The Bag Clip template instance being edited, or null outside Bag Clip editing.</summary>
    public Guid? BagClipInstanceId => _bgcEdit?.InstanceId;

    /// <summary>The role currently focused in the Bag Clip editor, or null outside Bag Clip editing.</summary>
    public string? BagClipFocusRole => _bgcEdit is null ? null : _bgcFocusRole;

    /// <summary>Role-name → item id map of the Bag Clip under edit.</summary>
    internal IReadOnlyDictionary<string, Guid> BagClipItemIds => _bgcItemIds;

    /// <summary>
    /// Starts editing a new Bag Clip built from the named <paramref name="preset"/>, falling back to
    /// the F16-A preset when the name is unknown.
    /// </summary>
    public Task StartBagClipAsync(string preset, CancellationToken token = default) =>
        StartBagClipCoreAsync(BagClipTemplateDefinition.CreatePreset(
            BagClipTemplateDefinition.PresetIds.Contains(preset) ? preset : "F16-A"), null, null, token);

    /// <summary>Reopens an existing Bag Clip instance for editing; <paramref name="role"/> selects its framed member.</summary>
    public Task EditBagClipAsync(
        CadPartSetTemplateInstance instance,
        string? role = null,
        CancellationToken token = default) =>
        StartBagClipCoreAsync(null, instance, role, token);

    /// <summary>
    /// Snapshots every panel field as a contract value keyed by name with ordinal comparison.
    /// Requires an open panel.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> BagClipValues() => _bgcPanel!.Fields
        .ToDictionary(pair => pair.Key, pair => pair.Value.Parameter.ToContractValue(), StringComparer.Ordinal);

    private void SetBagClipValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Suppresses BagClipFieldChanged and BagClipStepChanged, so these programmatic writes do
        // not start another edit.
        _bgcUpdating = true;
        try
        {
            foreach (var (name, value) in values)
            {
                // Names the panel does not have are skipped silently.
                if (!_bgcPanel!.Fields.TryGetValue(name, out var field)) continue;
                var node = field.Parameter;
                // Each value is written only when it differs from the node. Integer values also go
                // to NumericValue.
                if (value is TemplateNumberValue number && node.NumericValue != number.Value) node.NumericValue = number.Value;
                else if (value is TemplateIntegerValue whole && node.NumericValue != whole.Value) node.NumericValue = whole.Value;
                else if (value is TemplateTextValue text && node.TextValue != text.Value) node.TextValue = text.Value;
                else if (value is TemplateEnumValue choice && node.SelectedOption != choice.Value) node.SelectedOption = choice.Value;
                else if (value is TemplateBooleanValue flag && node.BooleanValue != flag.Value) node.BooleanValue = flag.Value;
            }
        }
        finally { _bgcUpdating = false; }
        // Resolution is refreshed once after all values are written, not per field.
        _bgcPanel.RefreshResolution();
    }

    private void FocusBagClipRole(string role)
    {
        // Roles neither mapped to an item nor currently shown are ignored.
        if (_bgcPanel is null || (!_bgcItemIds.ContainsKey(role) && !BagClipShownRoles().Contains(role))) return;
        var reference = _bgcPanel.VisibleTabs.FirstOrDefault(tab => tab.Id == "fit");
        // The fit tab is selected, when visible, even if the role is already focused.
        if (reference is not null && !ReferenceEquals(_bgcPanel.SelectedTab, reference)) _bgcPanel.SelectedTab = reference;
        // Refocusing the same role stops here, skipping the panel, dimension and preview
        // refreshes.
        if (role == _bgcFocusRole) return;
        _bgcFocusRole = role;
        OnPropertyChanged(nameof(BagClipFocusRole));
        RefreshBagClipPanel();
        RefreshViewportDimensions();
        SchedulePreviewRefresh(true);
    }

    /// <summary>
    /// Viewport click on a Bag Clip member: selects the member's design item when the preview
    /// contains it, then focuses the member's role.
    /// </summary>
    public void SelectBagClipMember(string role)
    {
        if (_bgcEdit is null) return;
        // Roles without an item id only change focus.
        if (!_bgcItemIds.TryGetValue(role, out var itemId))
        {
            FocusBagClipRole(role);
            return;
        }
        // The item is selected only when the preview document contains it; the role is focused
        // either way.
        if (_session.PreviewDocument.Items?.Any(item => item.Id == itemId) == true)
        {
            SelectDesignItems([itemId]);
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
        }
        FocusBagClipRole(role);
    }

    private void BagClipFieldChanged(object? sender, string field)
    {
        if (_bgcUpdating || _bgcEdit is null || _bgcPanel is null) return;
        // Fire and forget; the handler catches the expected exception types and reports them on
        // the panel.
        _ = HandleBagClipFieldChangedAsync(field);
    }

    private void BagClipStepChanged(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_bgcUpdating || _bgcEdit is null || _bgcPanel is null) return;
        // Passes the values from before the step so the handler can compare against them.
        _ = HandleBagClipFieldChangedAsync(field, before);
    }

    private async Task HandleBagClipFieldChangedAsync(
        string field,
        IReadOnlyDictionary<string, TemplateParameterValue>? clickBefore = null)
    {
        try { await HandleBagClipFieldCoreAsync(field, clickBefore); }
        catch (Exception exception) when (exception is InvalidOperationException
            or InvalidDataException or ArgumentException or NotSupportedException)
        {
            // Only these four exception types become a panel status; any other exception stays in
            // the discarded task.
            _bgcPanel?.SetFailureStatus(exception, false);
        }
    }

    /// <summary>Fields whose change may confirm the pending step.</summary>
    private static bool BagClipSwitchMayConfirm(string field) =>
        field is "style" or "bag.by" or "len.by" or "bag.tu";

    /// <summary>The field names whose parameter changes alter the bag set structure.</summary>
    internal static bool IsBagClipStructuralField(string field) => field is
        "style" or "bag.use" or "bag.fold" or "edge.zip" or "evidence" or "bag.by" or "bag.tu" or "len.by" or "edge.seal" or "correction";

    /// <summary>
    /// True for five fields, all of which are also structural fields.
    /// </summary>
    private static bool IsBagClipMultiField(string field) => field is "correction" or "style" or "len.by" or "bag.tu" or "evidence";

    private Dictionary<string, TemplateParameterValue> BagClipInputBeforeClick(Dictionary<string, TemplateParameterValue> values)
    {
        // Prior input is preferred over the given values. With no queued steps that same
        // dictionary is returned without a copy.
        var input = _bgcPriorInput ?? values;
        if (_bgcQueuedSteps.Count == 0) return input;
        var result = new Dictionary<string, TemplateParameterValue>(input, StringComparer.Ordinal);
        // Queued steps are overlaid in queue order, so later steps win. For example, a base length
        // of 10 with queued steps setting 12 then 14 yields 14.
        foreach (var queued in _bgcQueuedSteps)
        {
            foreach (var (name, value) in queued.Item4) result[name] = value;
        }
        return result;
    }

    /// <summary>
    /// Busy while steps wait in the queue or the queue task is still running; a null task does not
    /// count as busy.
    /// </summary>
    private bool BagClipQueueBusy =>
        _bgcQueuedSteps.Count > 0 || _bgcStepQueue is { IsCompleted: false };

    /// <summary>
    /// NeedsBagClipPriorCommit is called only when the queue is idle and the last step was
    /// structural.
    /// </summary>
    private bool BagClipStepPending(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before) =>
        BagClipQueueBusy || (_bgcLastStepStructural && NeedsBagClipPriorCommit(edit, before));
}
