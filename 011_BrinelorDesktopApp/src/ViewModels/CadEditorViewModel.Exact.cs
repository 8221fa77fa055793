/*
 * Drives the exact (B-rep) tool panel. It opens a tool, builds that tool's type choices, and turns
 * the chosen type key's prefix into the set of controls and texts shown. It also keeps a preview
 * of the pending candidate model. OpenBrepToolAsync hooks the apply command's CanExecuteChanged to
 * RequestBrepToolPreview. That method keys each candidate and either starts a debounced background
 * build or marks the preview stale for a manual update. The request, update, run and reset paths
 * share one generation counter and one cancellation source. Each path bumps the counter, so a
 * build that finishes after being superseded is dropped. Selection-dependent flags, reasons and
 * tool tips are raised together in NotifyExactSelection.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Cad;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Preview slot (stale → debounce → background build),
    // recomputed only when the candidate model changes.
    private void RequestBrepToolPreview()
    {
        // A call made while another is still running returns at once, and so does any call while
        // _brepToolPreviewStateNotice is set. The finally block clears the flag, so an exception
        // cannot leave it stuck.
        if (_brepToolPreviewRequesting || _brepToolPreviewStateNotice) return;
        _brepToolPreviewRequesting = true;
        try
        {
            // Three outcomes: a candidate text; null with a problem, which becomes a Failed state;
            // or null with no problem, meaning there is nothing to preview.
            string? candidate = TryBuildBrepToolCandidate(out string? problem);
            string? baseFingerprint = CurrentBrepSource?.SourceFingerprint;
            // Identity = base fingerprint + candidate content.
            string? requestKey = candidate == null
                ? (problem == null ? null : "problem|" + problem)
                : (baseFingerprint ?? "new") + "|" + BrepToolTypeKey + "|" + Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(candidate)));
            // The key joins the base fingerprint ("new" when there is no source), the tool type
            // key, and the upper-case hex SHA-256 of the candidate's UTF-8 text. The same text
            // under another type or base is therefore a new request. A problem gives "problem|"
            // plus its text, and no candidate with no problem gives null.
            if (requestKey == _brepToolPreviewRequestKey) return;     // same candidate: keep it
            _brepToolPreviewRequestKey = requestKey;
            _brepToolPreviewCandidate = candidate;
            _brepToolPreviewBase = baseFingerprint;
            _brepToolPreviewGeneration++;                              // invalidate any in-flight apply
            _brepToolPreviewCancellation?.Cancel();
            // Each run creates and stores its own source, so only the cancelled one is dropped
            // here.
            _brepToolPreviewCancellation = null;
            _brepToolPreviewSnapshot = null;                           // shown model becomes stale
            _brepToolPreviewShownKey = null;
            // An empty string means no failure text is shown.
            _brepToolPreviewFailure = problem ?? "";
            // No candidate and no problem gives None, and a problem gives Failed. A candidate
            // gives Working when auto preview builds it now, otherwise Stale until the update
            // button is pressed.
            BrepToolPreviewState = candidate == null
                ? (problem == null ? BrepToolPreviewState.None : BrepToolPreviewState.Failed)
                : IsBrepToolAutoPreview ? BrepToolPreviewState.Working : BrepToolPreviewState.Stale;
            // The task is kept in _brepToolPreviewTask, and BrepToolPreviewDelay acts as the
            // debounce interval before the build starts.
            if (candidate != null && IsBrepToolAutoPreview)
                _brepToolPreviewTask = RunBrepToolPreviewAsync(BrepToolPreviewDelay);
            NotifyBrepToolPreview();
        }
        finally
        {
            _brepToolPreviewRequesting = false;
        }
    }

    /// <summary>
    /// The manual update is offered only when its button is shown, a candidate is stored and the
    /// state is Stale or Failed. None, Working and Ready disable it.
    /// </summary>
    private bool CanUpdateBrepToolPreview => ShowBrepToolPreviewButton
        && _brepToolPreviewCandidate != null
        && BrepToolPreviewState is BrepToolPreviewState.Stale or BrepToolPreviewState.Failed;

    [RelayCommand(CanExecute = nameof(CanUpdateBrepToolPreview))]
    private Task UpdateBrepToolPreviewAsync()
    {
        // This is checked again because the command can be invoked without the view consulting
        // CanExecute first.
        if (!CanUpdateBrepToolPreview) return Task.CompletedTask;
        _brepToolPreviewGeneration++;   // revoke a just-completed result that hasn't been applied yet
        _brepToolPreviewCancellation?.Cancel();
        BrepToolPreviewState = BrepToolPreviewState.Working;
        // A zero delay skips Task.Delay. RunBrepToolPreviewAsync increments the generation once
        // more for its own run.
        return _brepToolPreviewTask = RunBrepToolPreviewAsync(TimeSpan.Zero);
    }

    private async Task RunBrepToolPreviewAsync(TimeSpan delay)
    {
        // Each run takes a fresh generation by pre-increment, and unchecked lets the long wrap
        // instead of throwing. Any later bump from request, update or reset makes this run fail
        // the check after the build.
        long generation = unchecked(++_brepToolPreviewGeneration);
        CancellationTokenSource cancellation = new();
        _brepToolPreviewCancellation = cancellation;
        try
        {
            // During the debounce, a newer request cancels this token. Task.Delay then throws
            // OperationCanceledException, which the outer catch swallows without changing state.
            if (delay > TimeSpan.Zero) await Task.Delay(delay, cancellation.Token);
            // The candidate is read after the delay, so the build uses whatever text is stored at
            // that moment.
            string? candidate = _brepToolPreviewCandidate;
            // With no candidate or no current exact source, the run returns without touching the
            // state or failure text.
            if (candidate == null || CurrentBrepSource is not { } source) return;
            // The candidate is evaluated by the B-rep kernel and shown in place of the source
            // object; a kernel refusal carries its code and node.
            Brinelor.Desktop.Workspace.ModelWorkspaceSnapshot? snapshot = null;
            DesktopCadBrepException? refusal = null;
            try
            {
                // The kernel evaluates the candidate text. The result is rebound into a display
                // copy of the document in place of the source object, and that copy is meshed into
                // a preview snapshot with the current build volume and coordinate origin mode.
                var result = await _brepEvaluator.EvaluateAsync(candidate, cancellation.Token);
                var display = DesktopCadBrepRebinding.CreateDisplayDocument(_session.Document, source.ObjectId, result);
                snapshot = await _meshCompiler.CreatePreviewSnapshotAsync(display, _previewBuildVolume, cancellation.Token,
                    GetPreviewCoordinateOriginMode());
            }
            catch (DesktopCadBrepException error)
            {
                // Only kernel refusals are caught here, so their code and node can be reported.
                // Any other exception reaches the outer catch and is shown as a generic kernel
                // rejection.
                refusal = error;
            }
            if (generation != _brepToolPreviewGeneration) return;   // superseded while building
            if (snapshot != null)
            {
                _brepToolPreviewSnapshot = snapshot;
                // The shown key records which request this snapshot belongs to.
                _brepToolPreviewShownKey = _brepToolPreviewRequestKey;
                _brepToolPreviewFailure = "";
                BrepToolPreviewState = BrepToolPreviewState.Ready;
            }
            else
            {
                // Without a refusal, code, node and program reason are all null, so the text falls
                // back to BrepFailureReason(null).
                _brepToolPreviewFailure = DescribeBrepPreviewFailure(candidate, refusal?.Code, refusal?.Node,
                    refusal is null ? null : ProgramFailureReason(refusal));
                BrepToolPreviewState = BrepToolPreviewState.Failed;
            }
            NotifyBrepToolPreview();
            // The field is cleared only if it still holds this run's source, because a newer run
            // may already have stored its own.
            if (ReferenceEquals(_brepToolPreviewCancellation, cancellation)) _brepToolPreviewCancellation = null;
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // A superseded run reports nothing, so it cannot overwrite the state of the build that
            // replaced it.
            if (generation == _brepToolPreviewGeneration)
            {
                _brepToolPreviewFailure = CadTexts["Brep.Preview.KernelRejected"];
                BrepToolPreviewState = BrepToolPreviewState.Failed;
                NotifyBrepToolPreview();
            }
        }
    }

    /// <summary>
    /// The reason is chosen in order. An explicit program reason comes first. Otherwise the three
    /// generic kernel codes map to the KernelRejected text and any other code goes through
    /// BrepFailureReason. With a node id, the candidate's "nodes" array is searched for that id. If
    /// it has kind "fillet", say, the node is named through DescribeBrepNode. Malformed JSON or an
    /// unmatched id falls back to the raw id.
    /// </summary>
    private string DescribeBrepPreviewFailure(string candidate, string? code, string? nodeId, string? programReason = null)
    {
        string reason = programReason ?? (code is "NATIVE_OPERATOR_FAILED" or "OPERATOR_FAILED" or "INVALID_SOLID"
            ? CadTexts["Brep.Preview.KernelRejected"] : BrepFailureReason(code));
        if (nodeId == null) return reason;
        // Name the failing node the way the node label does.
        string? kind = null;
        try
        {
            kind = (JsonNode.Parse(candidate)?["nodes"]?.AsArray())
                ?.FirstOrDefault(n => n?["id"]?.GetValue<string>() == nodeId)?["kind"]?.GetValue<string>();
        }
        catch (JsonException) { }
        return CadTexts.Format("Brep.Preview.FailedAt", kind == null ? nodeId : DescribeBrepNode(nodeId, kind), reason);
    }

    /// <summary>
    /// Returns the preview to None, clearing both the request key and the shown key. The next
    /// request therefore never matches an earlier key and always rebuilds.
    /// </summary>
    private void ResetBrepToolPreview()
    {
        _brepToolPreviewGeneration++;   // revoke any in-flight build
        _brepToolPreviewCancellation?.Cancel();
        _brepToolPreviewCancellation = null;
        _brepToolPreviewCandidate = null;
        _brepToolPreviewRequestKey = null;
        _brepToolPreviewShownKey = null;
        _brepToolPreviewBase = null;
        _brepToolPreviewSnapshot = null;
        _brepToolPreviewFailure = "";
        BrepToolPreviewState = BrepToolPreviewState.None;
        NotifyBrepToolPreview();
    }

    /// <summary>
    /// Raises every property derived from the preview fields, plus the update command's CanExecute.
    /// Callers change the private fields first and then call this once.
    /// </summary>
    private void NotifyBrepToolPreview()
    {
        OnPropertyChanged(nameof(BrepToolPreviewState));
        OnPropertyChanged(nameof(BrepToolPreviewStatus));
        OnPropertyChanged(nameof(HasBrepToolPreviewStatus));
        OnPropertyChanged(nameof(IsBrepToolAutoPreview));
        OnPropertyChanged(nameof(ShowBrepToolPreviewButton));
        OnPropertyChanged(nameof(ShowBrepToolPreviewRow));
        OnPropertyChanged(nameof(TopologyViewportSnapshot));
        UpdateBrepToolPreviewCommand.NotifyCanExecuteChanged();
    }

    public string? ActiveBrepTool => _activeBrepTool;
    public bool IsBrepToolOpen => _activeBrepTool != null;
    /// <summary>
    /// For the Edit tool with a node selected, the title appends " · " and the node label. The
    /// node's kind is looked up by id in _brepInput, and an empty kind is used when the node is not
    /// found.
    /// </summary>
    public string BrepToolTitle => _activeBrepTool == null ? "" : CadTexts["Brep.Tool." + _activeBrepTool] +
        (_activeBrepTool == "Edit" && SelectedBrepNode is { } selectedEditable
            ? " · " + DescribeBrepNode(selectedEditable.Value,
                _brepInput?["nodes"]?.AsArray().FirstOrDefault(x => x?["id"]?.GetValue<string>() == selectedEditable.Value)?["kind"]?.GetValue<string>() ?? "")
            : "");

    /// <summary>
    /// Type tabs are shown only when a tool offers at least two visible types.
    /// </summary>
    public bool HasBrepToolTypes => BrepToolTypes.Count > 1;
    public string BrepToolTypeKey => SelectedBrepToolType?.Value ?? "";
    public bool IsBrepToolMeshType => BrepToolTypeKey.StartsWith("mesh:", StringComparison.Ordinal);

    /// <summary>The tab being shown: the chosen type, or the Fillet tab for a hidden type.</summary>
    public BrepToolTypeChoice? SelectedBrepToolTab
    {
        get
        {
            // A hidden type such as op:Controlled displays the Fillet tab. If the tool has no
            // Fillet choice, no tab is shown.
            if (SelectedBrepToolType is { Value: var value } && BrepHiddenToolTypes.Contains(value))
            {
                return BrepToolTypes.FirstOrDefault(t => t.Value == "op:Fillet");
            }
            return SelectedBrepToolType;
        }
        set
        {
            // Picking a different tab switches the type. Re-picking the current tab, or a null
            // value, only re-raises the property so a view that moved its selection snaps back.
            if (value != null && !ReferenceEquals(value, SelectedBrepToolTab))
            {
                SelectedBrepToolType = value;
                return;
            }
            OnPropertyChanged(nameof(SelectedBrepToolTab));
        }
    }

    /// <summary>The Fillet tab's along-tangent mode = the op:Controlled operator in place.</summary>
    public bool ShowBrepFilletAlongTangent => BrepToolTypeKey is "op:Fillet" or "op:Controlled";
    public bool BrepFilletAlongTangent
    {
        get => BrepToolTypeKey == "op:Controlled";
        set
        {
            // The toggle exists only on the Fillet and Controlled types. An unchanged or
            // unavailable value just re-raises, so a bound checkbox reverts.
            if (value == BrepFilletAlongTangent || !ShowBrepFilletAlongTangent)
            {
                OnPropertyChanged(nameof(BrepFilletAlongTangent));
                return;
            }
            // The lookup uses _brepAllToolTypes because op:Controlled can be a hidden type absent
            // from the visible tabs. The type setter may still refuse the switch when edits are
            // pending.
            BrepToolTypeChoice? next = _brepAllToolTypes.FirstOrDefault(t => t.Value == (value ? "op:Controlled" : "op:Fillet"));
            if (next != null) SelectedBrepToolType = next;
            OnPropertyChanged(nameof(BrepFilletAlongTangent));
        }
    }
    /// <summary>
    /// The new:, edit and five construction op keys add or edit a visible node. Every other op: key
    /// counts as modifying the existing solid.
    /// </summary>
    public bool IsBrepToolShowingNode => BrepToolTypeKey.StartsWith("new:", StringComparison.Ordinal) || BrepToolTypeKey.StartsWith("edit", StringComparison.Ordinal) || BrepToolTypeKey is "op:CutBox" or "op:UnionBox" or "op:CutCylinder" or "op:CutPattern" or "op:CutSketch";
    public bool IsBrepToolModifying => BrepToolTypeKey.StartsWith("op:", StringComparison.Ordinal) && !IsBrepToolShowingNode;
    public bool IsBrepToolInspecting => BrepToolTypeKey.StartsWith("insp:", StringComparison.Ordinal);
    public bool IsBrepInspectEdge => BrepToolTypeKey == "insp:Edge";
    public bool IsBrepInspectWall => BrepToolTypeKey == "insp:Wall";
    public bool IsBrepInspectStl => BrepToolTypeKey == "insp:Stl";
    public bool IsBrepInspectContinuity => BrepToolTypeKey == "insp:Continuity";
    public bool IsBrepInspectSurface => BrepToolTypeKey == "insp:Surface";
    public bool IsBrepToolEditing => BrepToolTypeKey == "edit:node";
    /// <summary>
    /// An edge entry is shown for the five edge-based operators. Only op:Distances also asks for a
    /// second distance.
    /// </summary>
    public bool ShowBrepEdgeFirst => BrepToolTypeKey is "op:Fillet" or "op:Equal" or "op:Distances" or "op:Angle" or "op:Controlled";
    public bool ShowBrepEdgeSecond => BrepToolTypeKey == "op:Distances";
    public bool ShowBrepEdgeAngle => BrepToolTypeKey == "op:Angle";
    public bool ShowBrepShellThickness => BrepToolTypeKey == "op:Shell";
    public string BrepToolMeshHint => IsBrepToolMeshType
        ? CadTexts.Format("Brep.Tool.MeshHint", CadTexts["Brep.Tool." + _activeBrepTool])
        : "";
    /// <summary>
    /// Mesh types continue into another step, node edits apply the edit, and every other type
    /// applies the model.
    /// </summary>
    public string BrepToolApplyText => CadTexts[IsBrepToolMeshType ? "Brep.Tool.Continue" : IsBrepToolEditing ? "Brep.Tool.ApplyEdit" : "Design.ApplyModel"];
    /// <summary>
    /// For Stitch or LocalTrim, a hint is shown when the model has no ordered sew or local trim to
    /// work on. Other tools never show it.
    /// </summary>
    public string BrepToolEmptyHint => _activeBrepTool is "Stitch" or "LocalTrim" &&
        !(_activeBrepTool == "Stitch" ? HasBrepOrderedSew : HasBrepLocalTrim) ? CadTexts["Brep.Tool.Empty." + _activeBrepTool] : "";

    public bool IsExactSelection => SelectedExactSource != null;
    /// <summary>
    /// A selection counts as mesh when any selected object carries mesh data, even alongside exact
    /// objects.
    /// </summary>
    public bool HasMeshSelection => _session.Document.SelectedObjectIds.Count > 0 && _session.Document.SelectedObjectIds.Any(IsMeshObject);

    // A selected object is a mesh when it carries mesh data (imported or baked meshes) rather than an exact source.
    private bool IsMeshObject(Guid id) => _session.Document.Objects.FirstOrDefault(o => o.Id == id)?.MeshData is not null;

    /// <summary>
    /// Exact selection requires exactly one selected object that has a matching B-rep source.
    /// Multi-selection is never exact.
    /// </summary>
    private CadBrepObjectSource? SelectedExactSource => _session.Document.SelectedObjectIds.Count == 1 ? _session.Document.Brep?.Sources.SingleOrDefault(x => x.ObjectId == _session.Document.SelectedObjectIds.First()) : null;
    public bool CanUseExactTools => CanEditActiveDocument && IsProfessionalEditor && IsExactSelection && !IsManualCommandActive && !_session.IsBrepMixedProgramBlocked;
    /// <summary>
    /// Creating exact geometry needs no mesh object selected, but does not need an exact selection.
    /// </summary>
    public bool CanCreateExactTools => CanEditActiveDocument && IsProfessionalEditor && !HasMeshSelection && !IsManualCommandActive && !_session.IsBrepMixedProgramBlocked;
    public bool CanUseMeshOnlyTools => CanEditActiveDocument && !IsExactSelection;
    public bool CanMirrorSelection => CanEditSelection && !IsExactSelection;

    /// <summary>Localised tooltip map.</summary>
    public BrepToolTipText ToolTips => _toolTips ??= new BrepToolTipText(DescribeToolTip);

    /// <summary>
    /// A fresh instance is created so bindings that index ToolTips re-read every entry after the
    /// selection changes.
    /// </summary>
    private void RefreshToolTips()
    {
        _toolTips = new BrepToolTipText(DescribeToolTip);
        OnPropertyChanged(nameof(ToolTips));
    }

    /// <summary>
    /// An unknown key returns itself. Verb 'c' appends the mixed-program or mesh-selection reason.
    /// Verb 'e' also requires an exact selection. Verb 'm' refuses when an exact object is
    /// selected.
    /// </summary>
    private string DescribeToolTip(string key)
    {
        if (!ToolTipRules.TryGetValue(key, out var rule)) return key;
        string text = CadTexts[rule.Key];
        string blocked = rule.Verb switch
        {
            'c' => _session.IsBrepMixedProgramBlocked ? BrepMixedProgramReason : HasMeshSelection ? CadTexts["Brep.Tool.MeshSelected"] : "",
            'e' => _session.IsBrepMixedProgramBlocked ? BrepMixedProgramReason : HasMeshSelection ? CadTexts["Brep.Tool.MeshSelected"] : IsExactSelection ? "" : CadTexts["Brep.Tool.SelectExact"],
            'm' => IsExactSelection ? CadTexts["Brep.Tool.ExactSelected"] : "",
            _ => "",
        };
        // The blocking reason, when any, goes on a second line under the tool's own text.
        return blocked.Length == 0 ? text : text + "\n" + blocked;
    }

    /// <summary>
    /// A document with CadQuery, an operations source or a local procedural adoption gets the
    /// mixed-program text. Any other blocked document gets the mixed-shapes text.
    /// </summary>
    public string BrepMixedProgramReason => _session.Document is { CadQuery: not null } or { OperationsSource: not null } || _session.Document.Procedural?.LocalAdoption is not null
        ? CadTexts["Brep.Tool.MixedProgram"]
        : CadTexts["Brep.Tool.MixedShapes"];

    /// <summary>True only while an exact BREP-only project still refuses ordinary geometry.</summary>
    public bool IsOrdinaryShapeBlocked => _session.IsOrdinaryGeometryBlockedByBrep;

    /// <summary>A final status guard for legacy callers.</summary>
    public bool RejectOrdinaryGeometry()
    {
        // Returns true and sets an error status when ordinary geometry is refused. Callers are
        // expected to stop when it returns true.
        if (!IsOrdinaryShapeBlocked) return false;
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Shape.ExactProjectBlocked"), true);
        return true;
    }

    public bool CanAddOrdinaryShape => CanModifyFormalDocument && !IsOrdinaryShapeBlocked;
    public string OrdinaryShapeBlockedReason => IsOrdinaryShapeBlocked ? CadTexts["Cad.Shape.ExactProjectBlocked"] : "";

    /// <summary>Names why the selection cannot use the exact tools (a blocked mixed program
    /// first, then a shape selection, then no exact selection); empty on an exact selection.</summary>
    public string ExactToolTip => _session.IsBrepMixedProgramBlocked
        ? BrepMixedProgramReason
        : HasMeshSelection
            ? CadTexts["Brep.Tool.MeshSelected"]
            : IsExactSelection ? "" : CadTexts["Brep.Tool.SelectExact"];

    /// <summary>Names why an exact selection cannot use the shape-only tools; empty otherwise.</summary>
    public string MeshToolTip => IsExactSelection ? CadTexts["Brep.Tool.ExactSelected"] : "";

    /// <summary>Marker shown while an exact object is selected.</summary>
    public bool ShowExactObjectBadge => IsExactSelection;

    private void NotifyExactSelection()
    {
        // Every property derived from the selection is raised together, because the view reads
        // them as one set.
        foreach (string property in new[] { nameof(IsExactSelection), nameof(HasMeshSelection), nameof(CanUseExactTools), nameof(CanCreateExactTools), nameof(CanUseMeshOnlyTools), nameof(ExactToolTip), nameof(MeshToolTip), nameof(ShowExactObjectBadge), nameof(CanMirrorSelection), nameof(IsOrdinaryShapeBlocked), nameof(CanAddOrdinaryShape), nameof(OrdinaryShapeBlockedReason) }) OnPropertyChanged(property);
        RefreshToolTips();
        // An open tool that needs an exact object closes when that object is no longer the single
        // exact selection. This happens only when the draft is clean, so unsaved edits are never
        // discarded.
        if (IsBrepToolOpen && BrepToolsRequiringExact.Contains(_activeBrepTool) && _brepObjectId is { } id && SelectedExactSource?.ObjectId != id && IsBrepDraftClean()) CloseBrepToolCore();
    }

    /// <summary>
    /// Clean means no pending parameters, sketch, draft text, rebinding or local trim preview. It
    /// also means a loaded object whose current input JSON deep-equals the loaded source text. No
    /// loaded object counts as not clean.
    /// </summary>
    private bool IsBrepDraftClean() => !HasPendingBrepParameters && !HasPendingBrepSketch && !_brepHasDraftText &&
        !HasBrepRebinding && !HasBrepLocalTrimPreview && _brepObjectId is { } && _brepInput != null && _brepLoadedSource != null
        && JsonNode.DeepEquals(_brepInput, JsonNode.Parse(_brepLoadedSource));

    /// <summary>One gallery button: exact selections open the tool's type menu,
    /// otherwise Boolean and Array open their panels and the rest run the ordinary call.</summary>
    [RelayCommand]
    private async Task RouteToolAsync(string tool)
    {
        // With an exact selection, any tool that has type keys opens its type menu instead of the
        // ordinary action.
        if (IsExactSelection && BrepToolTypeKeys.ContainsKey(tool)) { await OpenBrepToolAsync(tool); return; }
        switch (tool)
        {
            case "Boolean": OpenBooleanPanel(); break;
            case "Array": OpenArrayInteraction(); break;
            default: await OpenAdvancedKindAsync(tool, CancellationToken.None); break;
        }
    }

    [RelayCommand]
    private async Task OpenBrepToolAsync(string tool)
    {
        if (!BrepToolTypeKeys.TryGetValue(tool, out string[]? keys) || !CanEditActiveDocument || IsManualCommandActive) return;
        // A tool that needs an exact object refuses without one. Other tools refuse a mesh
        // selection unless they offer at least one mesh: type.
        if (BrepToolsRequiringExact.Contains(tool) ? !IsExactSelection : HasMeshSelection && !keys.Any(k => k.StartsWith("mesh:", StringComparison.Ordinal))) return;
        // A different open tool with unapplied edits blocks the switch, and the status asks the
        // user to finish first.
        if (IsBrepToolOpen && !IsBrepDraftClean() && _brepObjectId != null) { BrepStatus = CadTexts["Brep.Tool.FinishFirst"]; return; }
        IsBooleanPanelOpen = false;
        // The handler is attached once for the life of the view model. Adding it on every open
        // would run one preview request per attachment.
        if (!_brepToolPreviewHooked)
        {
            _brepToolPreviewHooked = true;
            // Every change to the pending model raises the apply command's CanExecuteChanged;
            // the preview follows that one signal.
            ApplyBrepToolCommand.CanExecuteChanged += (_, _) => RequestBrepToolPreview();
        }
        // Any preview from the previous tool is dropped before the new tool's types are built.
        ResetBrepToolPreview();
        _activeBrepTool = tool;
        BrepToolTypes.Clear();
        _brepAllToolTypes.Clear();
        var selected = SelectedExactSource;
        bool hasSketch = selected is { Error: null } && HasSketchCorners(selected.SourceJson);
        foreach (string key in keys)
        {
            var choice = new BrepToolTypeChoice(key, CadTexts["Brep.ToolType." + key.Replace(':', '.')]);
            // Sketch-only types are skipped unless the error-free exact source lists sketch
            // corners. Hidden types stay in _brepAllToolTypes but get no visible tab.
            if (BrepSketchOnlyToolTypes.Contains(key) && !hasSketch) continue;
            _brepAllToolTypes.Add(choice);
            if (!BrepHiddenToolTypes.Contains(key)) BrepToolTypes.Add(choice);
        }
        if (!IsBrepEditorOpen) await OpenBrepEditorAsync();
        // Exact tools and op-only tools load the selected object into the editor before a type is
        // chosen.
        if (BrepToolsRequiringExact.Contains(tool) || keys.All(k => k.StartsWith("op:", StringComparison.Ordinal))) LoadBrepSelection();
        // Clearing the field first lets the setter below accept the new type without running its
        // pending-edit refusal.
        _selectedBrepToolType = null;
        // An exact selection starts on the first non-mesh type, and otherwise the first mesh type
        // is used. Either way, the first type in the full list is the fallback.
        SelectedBrepToolType = IsExactSelection
            ? BrepToolTypes.FirstOrDefault(t => !t.Value.StartsWith("mesh:", StringComparison.Ordinal)) ?? _brepAllToolTypes[0]
            : BrepToolTypes.FirstOrDefault(t => t.Value.StartsWith("mesh:", StringComparison.Ordinal)) ?? _brepAllToolTypes[0];
        NotifyBrepTool();
        // Edges are loaded only for types that act on or inspect an existing solid.
        if (CanQueryBrepEdges && (IsBrepToolModifying || IsBrepToolInspecting || IsBrepToolEditing)) await LoadBrepEdgesAsync();
    }

    /// <summary>True when the exact source lists sketch corners; gates the Sketch tab.</summary>
    private static bool HasSketchCorners(string sourceJson)
    {
        // Source text that fails to parse counts as having no sketch, so the Sketch tab stays
        // hidden instead of throwing.
        try { return DesktopCadBrepSketchCorner.List(sourceJson).Count > 0; }
        catch (Exception error) when (error is System.IO.InvalidDataException or InvalidOperationException or JsonException or NotSupportedException) { return false; }
    }

    public BrepToolTypeChoice? SelectedBrepToolType
    {
        get => _selectedBrepToolType;
        set
        {
            if (value == null || ReferenceEquals(value, _selectedBrepToolType)) return;
            // Switching type with pending parameters, sketch or draft text is refused. The status
            // explains why, and both bound properties are re-raised so the view reverts its
            // choice.
            if (_selectedBrepToolType != null && (HasPendingBrepParameters || HasPendingBrepSketch || _brepHasDraftText))
            {
                BrepStatus = CadTexts["Brep.Sketch.Pending"];
                OnPropertyChanged(nameof(SelectedBrepToolType));
                OnPropertyChanged(nameof(SelectedBrepToolTab));
                return;
            }
            _selectedBrepToolType = value;
            if (value.Value.StartsWith("mesh:", StringComparison.Ordinal)) BrepStatus = "";
            PrepareBrepToolType(value.Value);
            NotifyBrepTool();
        }
    }

    private void PrepareBrepToolType(string key)
    {
        // Keys are "prefix:name". For example, "op:CutBox" splits into "op" and "CutBox", selects
        // that operator and appends a "cutBox" construction when allowed.
        string[] parts = key.Split(':');
        switch (parts[0])
        {
            case "new":
                if (parts[1] == "box") NewBrepBox(); else NewBrepPrimitive(parts[1]);
                break;
            case "op":
                // A modified draft is reloaded from the current source, so each operator starts
                // from the unedited model.
                if (_brepObjectId != null && !IsBrepDraftClean() && CurrentBrepSource is { } original) LoadBrepSource(original);
                SelectedBrepOperation = BrepOperations.FirstOrDefault(o => o.Value == parts[1]) ?? SelectedBrepOperation;
                if (parts[1] is "CutBox" or "UnionBox" or "CutCylinder" or "CutPattern")
                {
                    string construction = parts[1] switch
                    {
                        "CutBox" => "cutBox",
                        "UnionBox" => "unionBox",
                        "CutCylinder" => "cutCylinder",
                        _ => "cutPattern",
                    };
                    if (CanAppendBrepConstruction(construction)) AppendBrepConstruction(construction);
                }
                else if (parts[1] == "CutSketch" && CanAppendBrepSketchCut) AppendBrepSketchCut();
                // Distances starts its second distance at 2.
                if (parts[1] == "Distances") BrepEdgeSecondDistance = 2;
                break;
            case "insp":
                // Inspection types reset the operator selection to the first entry.
                SelectedBrepOperation = BrepOperations[0];
                break;
            case "edit":
                // Edit types select the first node of the matching kind and keep the current node
                // when none matches.
                if (parts[1] == "sew") SelectedBrepNode = BrepNodes.FirstOrDefault(IsSewNode) ?? SelectedBrepNode;
                else if (parts[1] == "localTrim") SelectedBrepNode = BrepNodes.FirstOrDefault(IsLocalTrimCandidate) ?? SelectedBrepNode;
                else if (parts[1] == "datum") SelectedBrepNode = BrepNodes.FirstOrDefault(n => NodeKindIs(n, "datumPlane")) ?? SelectedBrepNode;
                break;
        }
    }

    /// <summary>
    /// True when _brepInput has a node with this id whose kind is one of the given kinds. It is
    /// false when no input is loaded.
    /// </summary>
    private bool NodeKindIs(NativeChoice<string> node, params string[] kinds)
        => _brepInput?["nodes"] is JsonArray a && a.Any(n => n?["id"]?.GetValue<string>() == node.Value && kinds.Contains(n?["kind"]?.GetValue<string>()));

    private bool IsSewNode(NativeChoice<string> node) => NodeKindIs(node, "orderedSew", "sewFaces", "orderedSewing");
    private bool IsLocalTrimCandidate(NativeChoice<string> node) => NodeKindIs(node, "trimFace", "localTrimPatch");
}
