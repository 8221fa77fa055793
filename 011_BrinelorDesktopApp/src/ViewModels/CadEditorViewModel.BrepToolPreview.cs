/*
 * Backs three B-rep panels in the CAD editor: editing a selected sew or thicken assembly node,
 * querying a per-face surface diagnostic with a curvature summary and zebra overlay, and tracking
 * the tool-preview state while building the candidate source a tool would produce. The panels
 * share _brepInput, whose edits bump _brepInputGeneration, and _brepCancellation, which both
 * assembly edits and diagnostic queries cancel or claim. Async diagnostic results are kept only
 * while the input generation, the diagnostic generation, the source fingerprint and the face still
 * match the ones queried. Command availability is refreshed by explicit NotifyCanExecuteChanged
 * calls after each state change.
 */
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// True only for a selected node whose kind is "sewFaces"; a null node gives false through the
    /// null-conditional chain.
    /// </summary>
    public bool HasBrepOrderedSew => SelectedAssemblyNode?["kind"]?.GetValue<string>() == "sewFaces";
    /// <summary>
    /// Requires a thicken node at version 2; the null-forgiving reads mean a node missing "kind" or
    /// "version" throws rather than returning false.
    /// </summary>
    public bool HasBrepTwoSided => SelectedAssemblyNode is { } assembly
        && assembly["kind"]!.GetValue<string>() == "thicken"
        && assembly["version"]!.GetValue<int>() == 2;
    /// <summary>
    /// Rebuilds the ordered input list and the candidate list from the selected node, then restores
    /// the earlier selections by value where they still exist.
    /// </summary>
    private void PopulateBrepSurfaceAssembly()
    {
        // The selected values are captured before Clear, because clearing the lists can drop the
        // selected items.
        var selected = SelectedBrepSewInput?.Value;
        var candidate = SelectedBrepSewCandidate?.Value;
        // The flag stays true while the lists are refilled and the selections reassigned; the
        // finally clears it even if reading the node throws.
        _brepPopulatingAssembly = true;
        try
        {
            // Both lists are cleared even when the node is not a sew, so other node kinds leave
            // them empty.
            BrepSewInputs.Clear(); BrepSewCandidates.Clear();
            if (HasBrepOrderedSew && _brepInput is { } source && SelectedAssemblyNode is { } node)
            {
                // Labels are 1-based: Count is read before Add, so inputs "a" and "b" become "1 ·
                // a" and "2 · b".
                foreach (var input in node["inputs"]!.AsArray().Select(n => n!.GetValue<string>()))
                    BrepSewInputs.Add(new(input, $"{BrepSewInputs.Count + 1} · {input}"));
                // Eligible ids already in the ordered list are skipped, so an id never appears in
                // both lists.
                foreach (var id in DesktopCadBrepSurfaceAssembly.EligibleInputs(
                             source.ToJsonString(BrepOptions), SelectedBrepNode!.Value))
                    if (!BrepSewInputs.Any(x => x.Value == id)) BrepSewCandidates.Add(new(id, id));
            }
            // Falls back to the first entry, or to null when the list is empty.
            SelectedBrepSewInput = BrepSewInputs.FirstOrDefault(x => x.Value == selected) ?? BrepSewInputs.FirstOrDefault();
            SelectedBrepSewCandidate = BrepSewCandidates.FirstOrDefault(x => x.Value == candidate) ?? BrepSewCandidates.FirstOrDefault();
        }
        finally { _brepPopulatingAssembly = false; }
        // Raised after the flag is reset, so listeners see the finished lists.
        OnPropertyChanged(nameof(CanShowBrepTwoSidedConversion)); OnPropertyChanged(nameof(HasBrepOrderedSew));
        OnPropertyChanged(nameof(HasBrepTwoSided)); NotifyBrepSurfaceAssembly();
    }
    private bool CanConvertTwoSided() => CanApplyBrep && CanShowBrepTwoSidedConversion;
    /// <summary>
    /// Adding stops at 16 inputs, since with 16 the command is disabled.
    /// </summary>
    private bool CanAddSewInput() => CanApplyBrep && HasBrepOrderedSew
        && SelectedBrepSewCandidate is not null && BrepSewInputs.Count < 16;
    /// <summary>
    /// Removing keeps at least two inputs: with exactly 2 the command is disabled.
    /// </summary>
    private bool CanRemoveSewInput() => CanApplyBrep && HasBrepOrderedSew
        && SelectedBrepSewInput is not null && BrepSewInputs.Count > 2;
    /// <summary>
    /// Only "up" and "down" are accepted. With three inputs and the last one selected (index 2),
    /// "up" is allowed and "down" is not.
    /// </summary>
    private bool CanMoveSewInput(string? direction) => CanApplyBrep && HasBrepOrderedSew
        && SelectedBrepSewInput is { } input
        && (direction == "up" ? BrepSewInputs.IndexOf(input) > 0
            : direction == "down" && BrepSewInputs.IndexOf(input) < BrepSewInputs.Count - 1);
    /// <summary>
    /// Refreshes the four assembly commands, whose guards depend on the lists, the selections and
    /// CanApplyBrep.
    /// </summary>
    private void NotifyBrepSurfaceAssembly()
    {
        ConvertBrepTwoSidedCommand.NotifyCanExecuteChanged();
        AddBrepSewInputCommand.NotifyCanExecuteChanged(); RemoveBrepSewInputCommand.NotifyCanExecuteChanged();
        MoveBrepSewInputCommand.NotifyCanExecuteChanged();
    }
    [RelayCommand(CanExecute = nameof(CanConvertTwoSided))]
    private void ConvertBrepTwoSided()
    {
        // Rechecked because the command can be invoked after the state has changed.
        if (!CanConvertTwoSided()) return;
        // Half the thickness goes to each side, floored at .0001: thickness -3 gives 1.5 and 1.5,
        // thickness 0 gives .0001.
        var half = Math.Max(.0001, Math.Abs(SelectedAssemblyNode!["parameters"]!["thickness"]!.GetValue<double>()) / 2);
        EditBrepSurfaceAssembly(source => DesktopCadBrepSurfaceAssembly.SetTwoSided(
            source, SelectedBrepNode!.Value, half, half));
    }
    [RelayCommand(CanExecute = nameof(CanAddSewInput))]
    private void AddBrepSewInput() { if (CanAddSewInput()) SetBrepSewOrder(BrepSewInputs.Select(x => x.Value)
        .Append(SelectedBrepSewCandidate!.Value).ToArray()); }
    [RelayCommand(CanExecute = nameof(CanRemoveSewInput))]
    private void RemoveBrepSewInput() { if (CanRemoveSewInput()) SetBrepSewOrder(BrepSewInputs
        .Where(x => x.Value != SelectedBrepSewInput!.Value).Select(x => x.Value).ToArray()); }
    [RelayCommand(CanExecute = nameof(CanMoveSewInput))]
    private void MoveBrepSewInput(string direction)
    {
        // Swaps the selected input with its neighbour. For [a, b, c] with b selected and "up",
        // index 1 and other 0 give [b, a, c].
        if (!CanMoveSewInput(direction)) return;
        var values = BrepSewInputs.Select(x => x.Value).ToArray();
        var index = BrepSewInputs.IndexOf(SelectedBrepSewInput!); var other = index + (direction == "up" ? -1 : 1);
        (values[index], values[other]) = (values[other], values[index]); SetBrepSewOrder(values);
    }
    /// <summary>
    /// All sew edits go through the serialized source of the selected B-rep node.
    /// </summary>
    private void SetBrepSewOrder(string[] order) => EditBrepSurfaceAssembly(source =>
        DesktopCadBrepSurfaceAssembly.SetOrderedInputs(source, SelectedBrepNode!.Value, order));
    /// <summary>
    /// Applies a string-to-string edit to the serialized input and, if the text changed, adopts the
    /// result as the new input.
    /// </summary>
    private void EditBrepSurfaceAssembly(Func<string, string> edit)
    {
        if (_brepInput is null) return;
        try
        {
            var before = _brepInput.ToJsonString(BrepOptions);
            var json = edit(before);
            // An unchanged text returns early, so a no-op edit neither bumps the generation nor
            // cancels running work.
            if (before == json) return;
            var parsed = JsonNode.Parse(json)!.AsObject();
            // The revision is copied from the old input; DeepClone is needed because a JsonNode
            // that already has a parent cannot be attached to a second one.
            parsed["revision"] = _brepInput["revision"]!.DeepClone();
            // Bumping the generation makes results of async work started on the old input fail
            // their currency checks.
            _brepInput = parsed; _brepInputGeneration++;
            // Cancels in-flight B-rep work, drops edges computed for the old input and rebuilds
            // the node list.
            _brepCancellation?.Cancel(); ClearBrepEdges(); PopulateBrepNodes();
            BrepStatus = CadTexts["Brep.Construction.EditParameters"];
        }
        catch (InvalidDataException exception) { BrepStatus = BrepFailedText(FriendlyBrepNode(SelectedBrepNode?.Value), BrepFailureReason(exception.Message)); }
        // Runs after both success and failure, so command guards follow the outcome.
        NotifyBrepSurfaceAssembly();
    }

    /// <summary>
    /// Zebra is offered only when a current diagnostic exists and every vertex was evaluated (023
    /// leaves Reason null only on a vertex with normal and curvatures).
    /// </summary>
    public bool CanShowBrepSurfaceZebra => CurrentSurfaceDiagnostic?.Vertices.All(static vertex => vertex.Reason is null) == true;
    /// <summary>
    /// Querying needs current edges and a chosen face that is still among the shell faces.
    /// </summary>
    private bool CanQueryBrepSurfaceDiagnostic => CanQueryBrepEdges && HasCurrentBrepEdges
        && SelectedBrepDiagnosticFace is not null && BrepShellFaces.Contains(SelectedBrepDiagnosticFace);
    /// <summary>
    /// Clearing is available while a result is stored or a query is still running.
    /// </summary>
    private bool CanClearBrepSurfaceDiagnostic => _brepSurfaceDiagnostic is not null
        || _brepSurfaceDiagnosticCancellation is not null;
    /// <summary>
    /// A stored result is ignored, not discarded, when the source fingerprint or the selected face
    /// differs, so it shows again if both match once more.
    /// </summary>
    private DesktopCadBrepSurfaceDiagnostic? CurrentSurfaceDiagnostic
        => CanQueryBrepSurfaceDiagnostic && _brepSurfaceDiagnostic is { } diagnostic
        && diagnostic.SourceFingerprint == CurrentBrepSource?.SourceFingerprint
        && diagnostic.Face == SelectedBrepDiagnosticFace?.Value ? diagnostic : null;
    public string BrepSurfaceDiagnosticSummary
    {
        get
        {
            var diagnostic = CurrentSurfaceDiagnostic;
            // An empty summary means there is no current diagnostic.
            if (diagnostic is null) return "";
            // Curvature min and max use only evaluated vertices (023 DesktopCadBrepDiagnosticVertex
            // has curvatures, no deviation); the last argument counts the excluded vertices, and
            // "—" stands in when none remain.
            var evaluated = diagnostic.Vertices.Where(static vertex => vertex.Reason is null
                && vertex.MinimumCurvature is not null && vertex.MaximumCurvature is not null).ToArray();
            // The second argument is the triangle count, Indices.Count / 3 (30 indices give 10
            // triangles). The zebra wording is used only when the toggle is on and every vertex
            // was evaluated.
            return CadTexts.Format(ShowBrepSurfaceZebra && CanShowBrepSurfaceZebra
                    ? "Brep.SurfaceDiagnostic.ZebraSummary" : "Brep.SurfaceDiagnostic.Summary",
                diagnostic.Vertices.Count, diagnostic.Indices.Count / 3,
                evaluated.Length == 0 ? "—" : $"{evaluated.Min(static vertex => vertex.MinimumCurvature!.Value):0.###}",
                evaluated.Length == 0 ? "—" : $"{evaluated.Max(static vertex => vertex.MaximumCurvature!.Value):0.###}",
                diagnostic.Vertices.Count - evaluated.Length);
        }
    }
    /// <summary>
    /// Builds the overlay for the viewport, placing the diagnostic with the object's current
    /// transform.
    /// </summary>
    public BrepSurfaceDiagnosticVisual? BrepSurfaceDiagnosticVisual
    {
        get
        {
            var diagnostic = CurrentSurfaceDiagnostic;
            // Requires a current diagnostic and a source that records the transform it was built
            // with.
            if (diagnostic is null || CurrentBrepSource is not { BuiltTransform: { } built } source) return null;
            var target = _session.Document.Objects.SingleOrDefault(x => x.Id == source.ObjectId);
            // A hidden or missing object, or a built matrix that cannot be inverted, yields no
            // overlay.
            if (target is null || !target.IsVisible || !Matrix4x4.Invert(built.CreateMatrix(), out var inverse))
                return null;
            // With System.Numerics row-vector order, inverse * current first undoes the built
            // transform and then applies the current one, so geometry placed at build time follows
            // the object after it moves.
            return new(source.ObjectId, diagnostic, inverse * target.Transform.CreateMatrix(),
                ShowBrepSurfaceZebra && CanShowBrepSurfaceZebra);
        }
    }
    [RelayCommand(CanExecute = nameof(CanQueryBrepSurfaceDiagnostic))]
    private async Task QueryBrepSurfaceDiagnosticAsync()
    {
        // Needs a current source, a selection and a chosen face; otherwise nothing starts.
        if (!CanQueryBrepSurfaceDiagnostic || CurrentBrepSource is not { } source
            || _brepSelection is not { } selection || SelectedBrepDiagnosticFace is not { } face) return;
        using CancellationTokenSource cancellation = new();
        _brepCancellation = cancellation; _brepSurfaceDiagnosticCancellation = cancellation;
        // Both generations are captured so later edits or invalidations can be detected after the
        // await.
        var diagnosticGeneration = ++_brepSurfaceDiagnosticGeneration;
        var generation = _brepInputGeneration;
        // The old result and the zebra toggle are cleared before waiting, so nothing stale is
        // drawn meanwhile.
        _brepSurfaceDiagnostic = null; ShowBrepSurfaceZebra = false;
        BrepBusy = true; BrepStatus = CadTexts["Brep.Working"];
        try
        {
            var diagnostic = await _brepEvaluator.InspectSurfaceDiagnosticAsync(
                source.SourceJson, selection, face.Value, cancellation.Token);
            // Catches a cancellation that arrives after the evaluator has already returned.
            cancellation.Token.ThrowIfCancellationRequested();
            // Stale results are dropped without touching the status, which belongs to whatever
            // superseded them.
            if (!StillCurrent(face, diagnosticGeneration, generation)) return;
            // A result for another source or face is turned into an InvalidDataException and
            // reported by the catch below.
            if (diagnostic.SourceFingerprint != source.SourceFingerprint || diagnostic.Face != face.Value)
                throw new InvalidDataException("SURFACE_DIAGNOSTIC_SOURCE_MISMATCH");
            _brepSurfaceDiagnostic = diagnostic; BrepStatus = CadTexts["Brep.Ready"];
        }
        catch (OperationCanceledException) { if (StillCurrent(face, diagnosticGeneration, generation)) BrepStatus = CadTexts["Brep.Canceled"]; }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or InvalidDataException or JsonException or TimeoutException or NotSupportedException)
        { if (StillCurrent(face, diagnosticGeneration, generation)) BrepStatus = BrepFailedText("", BrepFailureReason(exception.Message)); }
        finally {
            // A newer query may own these fields by now; only this query's own token is cleared,
            // and only then is the busy flag lowered.
            if (ReferenceEquals(_brepSurfaceDiagnosticCancellation, cancellation)) _brepSurfaceDiagnosticCancellation = null;
            if (ReferenceEquals(_brepCancellation, cancellation)) { _brepCancellation = null; BrepBusy = false; }
            // Runs on every exit path so command states and bound properties refresh.
            NotifyBrepEdges();
        }

        // A result counts only while the source, face and both generations are still the ones queried.
        bool StillCurrent(NativeChoice<DesktopCadBrepFaceReference> queried, long diagnosticGen, long inputGen)
            => IsSurfaceDiagnosticCurrent(inputGen, diagnosticGen, source, queried);
    }
    [RelayCommand(CanExecute = nameof(CanClearBrepSurfaceDiagnostic))]
    private void ClearBrepSurfaceDiagnostic() => InvalidateBrepSurfaceDiagnostic();
    /// <summary>
    /// Incrementing the generation makes any in-flight query fail StillCurrent, so a late result is
    /// discarded.
    /// </summary>
    private void InvalidateBrepSurfaceDiagnostic()
    {
        _brepSurfaceDiagnosticGeneration++;
        // Canceled is shown only when a query was actually running.
        if (_brepSurfaceDiagnosticCancellation is { } cancellation) { cancellation.Cancel(); BrepStatus = CadTexts["Brep.Canceled"]; }
        _brepSurfaceDiagnostic = null; ShowBrepSurfaceZebra = false; NotifyBrepSurfaceDiagnostic();
    }
    /// <summary>
    /// Refreshes both diagnostic commands and every bound property derived from the stored result.
    /// </summary>
    private void NotifyBrepSurfaceDiagnostic()
    {
        QueryBrepSurfaceDiagnosticCommand.NotifyCanExecuteChanged();
        ClearBrepSurfaceDiagnosticCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(BrepSurfaceDiagnosticSummary));
        OnPropertyChanged(nameof(BrepSurfaceDiagnosticVisual));
        OnPropertyChanged(nameof(CanShowBrepSurfaceZebra));
    }

    /// <summary>
    /// Exposes the pending preview task to internal callers so they can await it.
    /// </summary>
    internal Task BrepToolPreviewTask => _brepToolPreviewTask;
    /// <summary>
    /// The setter ignores repeated values and restarts or stops the elapsed timer when entering or
    /// leaving Working.
    /// </summary>
    public BrepToolPreviewState BrepToolPreviewState
    {
        get => _brepToolPreviewState;
        private set
        {
            if (_brepToolPreviewState == value) return;
            // Only moves into or out of Failed change actionability: Ready to Failed is true,
            // Working to Ready is false.
            var actionabilityChanged = (_brepToolPreviewState == BrepToolPreviewState.Failed)
                != (value == BrepToolPreviewState.Failed);
            _brepToolPreviewState = value;
            UpdateBrepPreviewElapsed(value == BrepToolPreviewState.Working);
            NotifyBrepToolPreview();
            if (actionabilityChanged)
            {
                // The flag is true only during this notification, and the finally resets it even
                // if a listener throws.
                _brepToolPreviewStateNotice = true;
                try { ApplyBrepToolCommand.NotifyCanExecuteChanged(); }
                finally { _brepToolPreviewStateNotice = false; }
            }
        }
    }
    /// <summary>Visible after a short wait so the first fast success does not flash.</summary>
    private int? BrepPreviewElapsedSeconds => _brepPreviewElapsedTimer is null ? null
        : (int)Stopwatch.GetElapsedTime(_brepPreviewStarted).TotalSeconds is var seconds && seconds >= 3
            ? seconds : null;
    /// <summary>
    /// Starts a one-second ticker when work begins and disposes it when work ends.
    /// </summary>
    private void UpdateBrepPreviewElapsed(bool working)
    {
        // Any state other than Working stops and releases the ticker.
        if (!working) { _brepPreviewElapsedTimer?.Dispose(); _brepPreviewElapsedTimer = null; return; }
        // An already running ticker keeps its original start time.
        if (_brepPreviewElapsedTimer is not null) return;
        _brepPreviewStarted = Stopwatch.GetTimestamp();
        // The callback posts to the UI thread before reading state or raising property changes.
        _brepPreviewElapsedTimer = new(_ => Dispatcher.UIThread.Post(() =>
        {
            // Ticks at 1 and 2 seconds change nothing; from 3 seconds on, the status is refreshed
            // with the elapsed count.
            if (_brepToolPreviewState == BrepToolPreviewState.Working && BrepPreviewElapsedSeconds is not null)
                OnPropertyChanged(nameof(BrepToolPreviewStatus));
        }), null!, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }
    /// <summary>
    /// Auto-preview tools are the types listed in BrepAutoPreviewTypes.
    /// </summary>
    public bool IsBrepToolAutoPreview => BrepAutoPreviewTypes.Contains(BrepToolTypeKey);
    /// <summary>
    /// The manual preview button shows only for open, non-inspecting, non-mesh tools that do not
    /// preview automatically.
    /// </summary>
    public bool ShowBrepToolPreviewButton => IsBrepToolOpen && !IsBrepToolInspecting
        && !IsBrepToolMeshType && !IsBrepToolAutoPreview;
    /// <summary>
    /// The elapsed-seconds wording replaces the plain working text once three seconds have passed.
    /// </summary>
    public string BrepToolPreviewStatus => BrepToolPreviewState switch
    {
        BrepToolPreviewState.Working => BrepPreviewElapsedSeconds is { } s
            ? CadTexts.Format("Brep.Preview.WorkingElapsed", s) : CadTexts["Brep.Preview.Working"],
        BrepToolPreviewState.Stale => CadTexts["Brep.Preview.Stale"],
        BrepToolPreviewState.Ready => CadTexts[IsBrepToolEditing ? "Brep.Preview.ReadyEdit" : "Brep.Preview.Ready"],
        BrepToolPreviewState.Failed => CadTexts.Format("Brep.Preview.Failed", _brepToolPreviewFailure),
        _ => "",
    };
    /// <summary>
    /// Empty status text, as for states not listed, counts as no status.
    /// </summary>
    public bool HasBrepToolPreviewStatus => BrepToolPreviewStatus.Length > 0;
    /// <summary>
    /// Auto-preview tools keep the row visible even while the status is still empty.
    /// </summary>
    public bool ShowBrepToolPreviewRow => HasBrepToolPreviewStatus || ShowBrepToolPreviewButton
        || (IsBrepToolOpen && IsBrepToolAutoPreview && !IsBrepToolInspecting && !IsBrepToolMeshType);
    /// <summary>The retained preview scene for the viewport, only while the tool is open and the preview
    /// still matches the current request and source.</summary>
    private ModelWorkspaceSnapshot? BrepToolPreviewViewport => IsBrepToolOpen
        && _brepToolPreviewSnapshot is not null && _brepToolPreviewShownKey is not null
        && _brepToolPreviewShownKey == _brepToolPreviewRequestKey
        && CurrentBrepSource?.SourceFingerprint == _brepToolPreviewBase
        ? _brepToolPreviewSnapshot : null;
    /// <summary>How the current draft would alter the source, or <c>null</c> when it cannot run right now
    /// (the caller decides whether to report the reason).</summary>
    private string? TryBuildBrepToolCandidate(out string? problem)
    {
        // The problem stays null unless the mixed-program block applies or a handled exception
        // occurs.
        problem = null;
        // A closed, inspecting or mesh tool, a missing input, an apply in progress or busy work
        // all return null silently.
        if (!IsBrepToolOpen || IsBrepToolInspecting || IsBrepToolMeshType || _brepInput is null
            || _brepToolApplying || BrepBusy)
            return null;
        // The only precheck whose reason is passed back to the caller.
        if (_session.IsBrepMixedProgramBlocked) { problem = BrepMixedProgramReason; return null; }
        // Pending parameter, sketch, text, rebinding or trim edits block the preview without a
        // reason.
        if (HasPendingBrepParameters || HasPendingBrepSketch || _brepHasDraftText || HasBrepRebinding
            || HasBrepLocalTrimPreview)
            return null;
        var source = CurrentBrepSource;
        try
        {
            // Each tool key builds its candidate from the current source JSON and the tool's
            // inputs.
            switch (BrepToolTypeKey)
            {
                case "op:Fillet" or "op:Equal" or "op:Angle" or "op:Distances":
                    if (!CanCreateBrepEdgeFeature)
                        return null;
                    // "op:Angle" is the remaining case here, so the default arm gives the
                    // distance-angle chamfer.
                    var feature = BrepToolTypeKey switch
                    {
                        "op:Fillet" => DesktopCadBrepEdgeFeatureKind.Fillet,
                        "op:Equal" => DesktopCadBrepEdgeFeatureKind.EqualChamfer,
                        "op:Distances" => DesktopCadBrepEdgeFeatureKind.TwoDistanceChamfer,
                        _ => DesktopCadBrepEdgeFeatureKind.DistanceAngleChamfer,
                    };
                    // The extra value is the angle for "op:Angle", the second distance for
                    // "op:Distances" and null for fillets and equal chamfers.
                    return DesktopCadBrepEditing.AppendEdgeFeature(
                        source!.SourceJson, _brepSelection!,
                        BrepEdges.Where(x => x.IsSelected).Select(x => x.Edge.Key).ToArray(), feature,
                        BrepEdgeFirst,
                        BrepToolTypeKey == "op:Angle" ? BrepEdgeAngle
                            : BrepToolTypeKey == "op:Distances" ? BrepEdgeSecondDistance
                            : null,
                        BrepFlipReference, 2);
                case "op:Controlled":
                    // An existing fillet control or a missing seed edge blocks this preview.
                    if (!CanUseFilletControls || HasBrepFilletControl || _brepFilletSeed is null)
                        return null;
                    return DesktopCadBrepFilletControl.Append(
                        source!.SourceJson, _brepSelection!, _brepFilletSeed, BrepEdgeFirst, BrepFilletPropagate,
                        BrepFilletStops.Where(x => x.IsStop).Select(x => x.Key).ToArray(), 3);
                case "op:Variable":
                    if (!CanCreateBrepVariableFillet) return null;
                    // Uses the single selected edge with parameter positions 0, .5 and 1 and
                    // BrepVariableRadii.
                    return DesktopCadBrepVariableFillet.Append(source!.SourceJson, _brepSelection!,
                        BrepEdges.Single(x => x.IsSelected).Edge.Key, SelectedBrepVariableStart!.Value,
                        [0, .5, 1], BrepVariableRadii, true);
                case "op:FullRound" or "op:FaceFillet":
                    if (!CanCreateBrepFaceRound) return null;
                    // The same call serves both round tools; the flag is true only for
                    // "op:FullRound".
                    return DesktopCadBrepFaceRound.Append(source!.SourceJson, _brepSelection!,
                        SelectedBrepRoundFaces, BrepToolTypeKey == "op:FullRound", BrepFaceRoundRadius);
                case "op:CornerSetback":
                    if (!CanCreateBrepCornerSetback) return null;
                    return DesktopCadBrepCornerSetback.Append(source!.SourceJson, _brepSelection!,
                        SelectedBrepRoundFaces, BrepCornerRadius, CornerEdgeRadii, CornerDistances, true);
                case "op:SketchChamfer" or "op:SketchFillet":
                    if (!CanInsertBrepSketchCorner)
                        return null;
                    // The flag is true only for "op:SketchChamfer".
                    return DesktopCadBrepSketchCorner.Insert(
                        source!.SourceJson, SelectedBrepSketchCorner!.Value, BrepToolTypeKey == "op:SketchChamfer",
                        BrepSketchCornerFirst, BrepSketchCornerSecond);
                case "op:Mirror":
                    // The mirror builder does its own checks and returns its own candidate.
                    return BrepMirrorCandidate();
                case "op:Shell":
                    if (!CanAppendBrepShell || source is null || _brepSelection is null
                        || SelectedBrepShellFace is null)
                        return null;
                    // The thickness is passed negated.
                    return DesktopCadBrepConstruction.AppendShell(source.SourceJson, _brepSelection,
                        SelectedBrepShellFace.Value, -BrepShellThickness);
                default:
                    if (!IsBrepToolShowingNode)
                        return null;
                    // Node-editing tools preview the edited input only when it differs from the
                    // source, or when the source has an error or needs a rebuild; an identical,
                    // healthy source gives null.
                    return source is { Error: null, NeedsRebuild: false } && JsonNode.DeepEquals(
                               _brepInput, JsonNode.Parse(source.SourceJson))
                        ? null : _brepInput.ToJsonString(BrepOptions);
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException)
        {
            // Handled failures become a reason for the caller, and the candidate is null.
            problem = BrepFailureReason(exception.Message);
            return null;
        }
    }
}
