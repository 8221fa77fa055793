/*
 * Edits a B-rep construction input held as a JSON object in `_brepInput`. It covers control points
 * and weights of the selected node, datum planes and binding sketches to them, and loading,
 * measuring, drawing and turning selected edges into fillet or chamfer features. Each successful
 * edit changes or replaces `_brepInput`, bumps `_brepInputGeneration`, cancels the running
 * evaluation and clears the edges. An edge load started before an edit checks the generation after
 * its await and drops its now-stale result. Edge features are appended to the source JSON and then
 * applied at once.
 */
using System.Globalization;
using System.Buffers.Binary;
using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Avalonia.Media;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Ai;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using PriraFen.Modeling;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Rebuilds the point choices for the selected node, then rebuilds the fields for whichever
    /// point ends up selected.
    /// </summary>
    void PopulateBrepControlPoints()
    {
        // Read before the list is cleared, so the same point can be found again by node, U and V;
        // if it is gone, the first point is taken, or null when the list is empty.
        var previous = SelectedBrepControlPoint?.Value;
        BrepControlPoints.Clear();
        if (_brepInput is not null && SelectedBrepNode is not null)
            foreach (var point in EditableBrepPoints(_brepInput).Where(x => x.Node == SelectedBrepNode.Value))
                BrepControlPoints.Add(new NativeChoice<DesktopCadBrepControlPoint>(point, $"U{point.U} / V{point.V}"));
        SelectedBrepControlPoint = BrepControlPoints.FirstOrDefault(x =>
            previous is not null && x.Value.Node == previous.Node && x.Value.U == previous.U && x.Value.V == previous.V)
            ?? BrepControlPoints.FirstOrDefault();
        PopulateBrepPointFields();
        OnPropertyChanged(nameof(HasBrepControlPoints));
    }
    /// <summary>
    /// The fields rebuilt here feed edits back through `SetBrepControlPoint`, which captures this
    /// call's input, selection and point.
    /// </summary>
    void PopulateBrepPointFields()
    {
        BrepPointFields.Clear();
        if (_brepInput is not { } input || SelectedBrepControlPoint is not { } selected) return;
        // `Single` throws if the selected point no longer exists in the input or matches more than
        // once.
        var point = EditableBrepPoints(input).Single(x => x.Node == selected.Value.Node && x.U == selected.Value.U && x.V == selected.Value.V);
        bool localRegion = input["nodes"]!.AsArray().Single(x => x!["id"]!.GetValue<string>() == point.Node)["kind"]!.GetValue<string>() == "localRegionPatch";
        // For a `localRegionPatch` node the loop starts at 2, so only one field is added, labelled
        // "Z" with key `Design.Brep.ControlPoint.2`; other nodes get X, Y and Z.
        for (int i = localRegion ? 2 : 0; i < 3; i++)
        {
            // Copied so each callback keeps its own component instead of the shared loop variable.
            int component = i;
            double value = i == 0 ? point.Position.X : i == 1 ? point.Position.Y : point.Position.Z;
            BrepPointFields.Add(new BrepNumberField("XYZ"[i].ToString(), $"Design.Brep.ControlPoint.{i}", "mm", value,
                nextValue => SetBrepControlPoint(component, nextValue)));
        }

        var node = input["nodes"]!.AsArray().Single(x => x!["id"]!.GetValue<string>() == point.Node)!;
        // A weight field is added for `nurbsFace` and `nurbsCurve` nodes and for version 2 local
        // region patches, limited to 0.000001–1000000 with six decimals.
        if (node["kind"]!.GetValue<string>() is "nurbsFace" or "nurbsCurve" ||
            (localRegion && node["version"]!.GetValue<int>() == 2))
        {
            double weight = DesktopCadBrepControlPoints.ReadWeight(input, point.Node, point.U, point.V);
            BrepPointFields.Add(new BrepNumberField(CadTexts["Brep.ControlPoint.Weight"], "Design.Brep.ControlPoint.Weight", "", weight,
                value => SetBrepControlPoint(3, value))
            { Minimum = 0.000001, Maximum = 1000000, DecimalPlaces = 6 });
        }

        // Edits that arrive after the input, the selected point or the node moved on are dropped;
        // component 3 is the weight.
        void SetBrepControlPoint(int component, double changed)
        {
            if (input != _brepInput || selected != SelectedBrepControlPoint
                || SelectedBrepNode?.Value != point.Node) return;
            if (component == 3)
            {
                // An unchanged weight returns before the generation bump, so re-entering the same
                // value keeps the loaded edges.
                if (DesktopCadBrepControlPoints.ReadWeight(input, point.Node, point.U, point.V) == changed) return;
                try
                {
                    DesktopCadBrepControlPoints.SetWeight(input, point.Node, point.U, point.V, changed);
                }
                catch (InvalidDataException e)
                {
                    BrepStatus = BrepFailedText("", BrepFailureReason(e.Message));
                    return;
                }
            }
            else
            {
                // The position is read again instead of using the captured `point`, so earlier
                // edits to the other axes are kept; for example (1, 2, 3) with component 1 set to
                // 5 gives (1, 5, 3).
                var original = EditableBrepPoints(input).Single(x => x.Node == point.Node && x.U == point.U && x.V == point.V).Position;
                var updated = new CadVector3(
                    component == 0 ? changed : original.X,
                    component == 1 ? changed : original.Y,
                    component == 2 ? changed : original.Z);
                if (updated == original) return;
                try
                {
                    // Region points take only the new height, which is the Z value, because
                    // component 2 is the only field a region node gets.
                    if (localRegion)
                        DesktopCadBrepRegionControlPoints.SetHeight(input, point.Node, point.U, point.V, changed);
                    else
                        DesktopCadBrepControlPoints.SetValue(input, point.Node, point.U, point.V, updated);
                }
                catch (InvalidDataException e)
                {
                    BrepStatus = BrepFailedText("", BrepFailureReason(e.Message));
                    return;
                }
            }
            // Reached only after a successful change: the generation bump makes any in-flight
            // `LoadBrepEdgesAsync` discard its result, and the apply commands re-check their
            // state.
            _brepInputGeneration++;
            _brepCancellation?.Cancel();
            ClearBrepEdges();
            ApplyBrepCommand.NotifyCanExecuteChanged();
            ApplyBrepToolCommand.NotifyCanExecuteChanged();
        }
    }
    /// <summary>
    /// Plain control points come first, then region control points; callers match points by node, U
    /// and V across both lists.
    /// </summary>
    static IEnumerable<DesktopCadBrepControlPoint> EditableBrepPoints(JsonObject input) =>
        DesktopCadBrepControlPoints.List(input)
            .Concat(DesktopCadBrepRegionControlPoints.List(input));

    /// <summary>
    /// Null when there is no input, no `nodes` array or no matching id; `SingleOrDefault` throws if
    /// two nodes share the selected id.
    /// </summary>
    JsonObject? SelectedDatumEditorNode
    {
        get
        {
            var input = _brepInput;
            var nodes = input?["nodes"];
            return nodes is null ? null : nodes.AsArray().OfType<JsonObject>().SingleOrDefault(n => n["id"]!.GetValue<string>() == SelectedBrepNode?.Value);
        }
    }
    public bool HasBrepDatum => SelectedDatumEditorNode?["kind"]?.GetValue<string>() == "datumPlane";
    public bool ShowBrepDatumEditor => ActiveBrepTool == "Datum" || HasBrepDatum || HasBrepSketch;
    public string BrepSketchDatumSummary
    {
        get
        {
            var node = SelectedDatumEditorNode;
            if (node?["kind"]?.GetValue<string>() is not "constrainedSketch") return "";
            // A version 2 constrained sketch is bound to a datum whose id is its first input;
            // other versions are shown as using world coordinates.
            return node["version"]!.GetValue<int>() != 2
                ? CadTexts["Brep.Datum.WorldCoordinates"]
                : CadTexts.Format("Brep.Datum.LocalCoordinates", node["inputs"]![0]!.GetValue<string>());
        }
    }
    /// <summary>
    /// Only datum planes listed before the selected node are offered, because the loop stops at
    /// that node. A version 2 sketch preselects the datum it is bound to.
    /// </summary>
    void PopulateBrepDatum()
    {
        var selected = SelectedBrepDatumReference?.Value;
        BrepDatumReferences.Clear();
        if (_brepInput is { } input && SelectedDatumEditorNode is { } selectedNode)
        {
            foreach (var node in input["nodes"]!.AsArray().OfType<JsonObject>())
            {
                if (node == selectedNode) break;
                if (node["kind"]!.GetValue<string>() == "datumPlane")
                    BrepDatumReferences.Add(new NativeChoice<string>(node["id"]!.GetValue<string>(), node["parameters"]!["name"]!.GetValue<string>() + " · " + node["id"]!.GetValue<string>()));
            }
            if (selectedNode["kind"]!.GetValue<string>() == "constrainedSketch" && selectedNode["version"]!.GetValue<int>() == 2)
                selected = selectedNode["inputs"]![0]!.GetValue<string>();
        }
        // Falls back to the first datum when the earlier choice is not in the new list, or to null
        // when the list is empty.
        SelectedBrepDatumReference = BrepDatumReferences.FirstOrDefault(x => x.Value == selected)
            ?? BrepDatumReferences.FirstOrDefault();
        BrepDatumName = HasBrepDatum ? SelectedDatumEditorNode!["parameters"]!["name"]!.GetValue<string>() : "";
        OnPropertyChanged(nameof(HasBrepDatum));
        OnPropertyChanged(nameof(ShowBrepDatumEditor));
        OnPropertyChanged(nameof(BrepSketchDatumSummary));
        NotifyBrepDatum();
    }
    bool CanAddBrepDatum() => CanApplyBrep;
    bool CanRenameBrepDatum() => CanApplyBrep && HasBrepDatum && !string.IsNullOrWhiteSpace(BrepDatumName);
    bool CanBindBrepDatum() => CanApplyBrep && HasBrepSketch && SelectedBrepDatumReference is not null;
    /// <summary>
    /// Unbinding applies only to version 2 sketches, the bound form that `BrepSketchDatumSummary`
    /// reports in local coordinates.
    /// </summary>
    bool CanUnbindBrepDatum() => CanApplyBrep && HasBrepSketch && SelectedDatumEditorNode?["version"]?.GetValue<int>() == 2;
    void NotifyBrepDatum()
    {
        AddBrepDatumCommand.NotifyCanExecuteChanged();
        RenameBrepDatumCommand.NotifyCanExecuteChanged();
        BindBrepDatumCommand.NotifyCanExecuteChanged();
        UnbindBrepDatumCommand.NotifyCanExecuteChanged();
    }
    [RelayCommand(CanExecute = nameof(CanAddBrepDatum))]
    void AddBrepDatum()
    {
        if (!CanAddBrepDatum()) return;
        // The new datum is named with the localized tool text and built from the vectors (0,0,0),
        // (1,0,0) and (0,1,0); after the nodes are repopulated, the first node is selected.
        EditBrepDatum(source => DesktopCadBrepDatums.Add(source,
            new CadDatumPlaneDefinition(CadTexts["Brep.Tool.Datum"], new[] { 0.0, 0, 0 }, new[] { 1.0, 0, 0 }, new[] { 0.0, 1, 0 })), selectAdded: true);
    }

    [RelayCommand(CanExecute = nameof(CanRenameBrepDatum))]
    void RenameBrepDatum()
    {
        if (!CanRenameBrepDatum()) return;
        // The current parameters are round-tripped through JSON into a definition, and only `Name`
        // is replaced; the other values stay as stored.
        var definition = CadDatumPlaneDefinition.Read(JsonSerializer.SerializeToElement(SelectedDatumEditorNode!["parameters"], BrepOptions)) with { Name = BrepDatumName };
        EditBrepDatum(source => DesktopCadBrepDatums.Change(source, SelectedBrepNode!.Value, definition));
    }

    [RelayCommand(CanExecute = nameof(CanBindBrepDatum))]
    void BindBrepDatum() { if (CanBindBrepDatum()) EditBrepDatum(source => DesktopCadBrepDatums.BindPreservingWorld(source, SelectedBrepNode!.Value, SelectedBrepDatumReference!.Value)); }
    [RelayCommand(CanExecute = nameof(CanUnbindBrepDatum))]
    void UnbindBrepDatum() { if (CanUnbindBrepDatum()) EditBrepDatum(source => DesktopCadBrepDatums.UnbindPreservingWorld(source, SelectedBrepNode!.Value)); }

    /// <summary>
    /// Runs a text-to-text edit on the serialized input. An unchanged result returns without side
    /// effects. An `InvalidDataException` is shown in the status, while other exceptions propagate.
    /// The datum commands are re-checked whichever path the edit takes.
    /// </summary>
    void EditBrepDatum(Func<string, string> edit, bool selectAdded = false)
    {
        if (_brepInput is null) return;
        try
        {
            string source = _brepInput.ToJsonString(BrepOptions);
            string edited = edit(source);
            if (source == edited) return;
            var input = JsonNode.Parse(edited)!.AsObject();
            // The old revision is carried over onto the reparsed object; `DeepClone` is needed
            // because a `JsonNode` can belong to only one parent.
            input["revision"] = _brepInput["revision"]!.DeepClone();
            _brepInput = input;
            _brepInputGeneration++;
            _brepCancellation?.Cancel();
            ClearBrepEdges();
            PopulateBrepNodes();
            if (selectAdded) SelectedBrepNode = BrepNodes.First();
            BrepStatus = CadTexts["Brep.Construction.EditParameters"];
        }
        catch (InvalidDataException failure)
        {
            BrepStatus = BrepFailedText(FriendlyBrepNode(SelectedBrepNode?.Value), BrepFailureReason(failure.Message));
        }
        NotifyBrepDatum();
    }

    /// <summary>
    /// Empty unless the edges are current and either rebinding or queryable. A prompt is shown
    /// unless exactly one edge is selected, and "unknown" unless the status is Measured with a
    /// length. Otherwise the spline form needs both bounds and full-domain coverage, the circle
    /// form needs a radius and sweep, and anything else is shown as a line.
    /// </summary>
    public string BrepEdgeMeasurement
    {
        get
        {
            if (!HasCurrentBrepEdges || (!HasBrepRebinding && !CanQueryBrepEdges)) return "";
            var selected = BrepEdges.Where(x => x.IsSelected).ToArray();
            if (selected.Length != 1) return CadTexts["Brep.Measure.SelectOne"];
            DesktopCadBrepEdgeMeasurement? measured = selected[0].Edge.Measurement;
            if (measured is not { Status: "Measured", Length: { } length }) return CadTexts["Brep.Measure.Unknown"];
            if (measured is { LowerBound: { } start, UpperBound: { } end } &&
                measured.Coverage == "complete-edge-parameter-domain")
                return CadTexts.Format("Brep.Measure.Spline", length.ToString("0.######", CultureInfo.CurrentCulture),
                    start.ToString("G17", CultureInfo.CurrentCulture), end.ToString("G17", CultureInfo.CurrentCulture));
            if (measured is { Radius: { } radius, SweepDegrees: { } sweep })
                return CadTexts.Format("Brep.Measure.Circle", length.ToString("0.######", CultureInfo.CurrentCulture),
                    radius.ToString("0.######", CultureInfo.CurrentCulture), sweep.ToString("0.######", CultureInfo.CurrentCulture));
            return CadTexts.Format("Brep.Measure.Line", length.ToString("0.######", CultureInfo.CurrentCulture));
        }
    }
    public string BrepEdgeMeasurementReading =>
        BrepEdges.Count(x => x.IsSelected) != 1 ? "" : BrepEdgeMeasurement;
    /// <summary>
    /// Besides the UI state, the working input must match the stored source's fingerprint and JSON
    /// exactly, so any unapplied local edit blocks edge queries.
    /// </summary>
    public bool CanQueryBrepEdges =>
        IsBrepEditorOpen && !BrepBusy && !HasBrepRebinding && !HasPendingBrepSketch && !HasPendingBrepParameters && !_brepHasDraftText &&
        BrepKernelAvailable && CurrentBrepSource is { Error: null, NeedsRebuild: false } &&
        _brepInput is not null && CurrentBrepSource.SourceFingerprint == _brepLoadedFingerprint &&
        JsonNode.DeepEquals(_brepInput, JsonNode.Parse(CurrentBrepSource.SourceJson));

    TorviNia.Core.Procedural.CadBrepObjectSource? CurrentBrepSource =>
        _session.Document.Brep?.Sources.SingleOrDefault(x => x.ObjectId == _brepObjectId);
    /// <summary>
    /// Edges count as current in one of two ways. Without rebinding, the selection fingerprint must
    /// match the stored source. While rebinding, the scope must be current, no replacement pending,
    /// and the fingerprint must match the rebind query JSON.
    /// </summary>
    bool HasCurrentBrepEdges =>
        IsBrepEditorOpen && !BrepBusy && _brepSelection is { } selection && !HasBrepRebinding && CurrentBrepSource is { Error: null, NeedsRebuild: false } source && selection.SourceFingerprint == source.SourceFingerprint ||
        IsBrepEditorOpen && !BrepBusy && _brepSelection is { } rebindingSelection && HasBrepRebinding && RebindingScopeCurrent && _brepReplacement is null && rebindingSelection.SourceFingerprint == TorviNia.Core.Procedural.CadBrepDocumentState.Fingerprint(_brepRebindQuery!.SourceJson);
    /// <summary>
    /// Between one and `SplitCollarFrozenScopeLimit` edges must be selected.
    /// </summary>
    bool CanCreateBrepEdgeFeature => CanQueryBrepEdges && HasCurrentBrepEdges
        && BrepEdges.Count(x => x.IsSelected) is var selected
        && selected >= 1 && selected <= SplitCollarFrozenScopeLimit;
    public IReadOnlyList<BrepTopologySelectionVisual> BrepEdgeVisuals
    {
        get
        {
            // Visuals are only drawn for a visible object with a built transform that can be
            // inverted (TryGetBrepDisplayMatrix, the BrepFaceVisuals form); edge polylines go from
            // built space through that display matrix.
            if (!HasCurrentBrepEdges || _brepSelection is not { } selection || !TryGetBrepDisplayMatrix(out var objectId, out var matrix))
                return Array.Empty<BrepTopologySelectionVisual>();
            // Numbers (one-based, pick order) label the selected edges while the edge picker is open.
            var numbers = ActiveBrepPicker == "edges"
                ? BrepSelectedEdgeRows.ToDictionary(x => x.Edge.Edge.Key, x => x.Number)
                : new Dictionary<string, int>();
            return BrepEdges.Select(x => new BrepTopologySelectionVisual(objectId, selection.SourceFingerprint, x.Edge.Key,
                [.. x.Edge.DisplayPolyline.Select(point => Vector3.Transform(ToNumericsVector(point), matrix))], x.IsSelected)
            {
                Number = numbers.TryGetValue(x.Edge.Key, out var number) ? number : null
            }).ToArray();
        }
    }
    [RelayCommand(CanExecute = nameof(CanQueryBrepEdges))]
    async Task LoadBrepEdgesAsync()
    {
        if (CurrentBrepSource is not { } source) return;
        using var cancellation = new CancellationTokenSource();
        // Stored so that edits elsewhere can cancel this load through `_brepCancellation`.
        _brepCancellation = cancellation;
        var generation = _brepInputGeneration;
        BrepBusy = true;
        BrepStatus = CadTexts["Brep.Working"];
        try
        {
            var result = await _brepEvaluator.EvaluateAsync(source.SourceJson, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // The result is dropped if the editor closed, an edit bumped the generation or the
            // stored source changed during the await.
            if (!IsBrepEditorOpen || generation != _brepInputGeneration || CurrentBrepSource?.SourceFingerprint != source.SourceFingerprint) return;
            SetBrepEdges(result.Selection);
            BrepStatus = CadTexts["Brep.Ready"];
        }
        catch (OperationCanceledException)
        {
            if (IsBrepEditorOpen && generation == _brepInputGeneration)
                BrepStatus = CadTexts["Brep.Canceled"];
        }
        catch (Exception failure) when (failure is InvalidOperationException or IOException or InvalidDataException or
            System.Text.Json.JsonException or TimeoutException or NotSupportedException)
        {
            if (IsBrepEditorOpen && generation == _brepInputGeneration)
            {
                ClearBrepEdges();
                BrepStatus = BrepFailedText("", BrepFailureReason(failure.Message));
            }
        }
        finally
        {
            // Busy is cleared only if no later load has replaced this token source; otherwise that
            // newer load owns the busy state.
            if (ReferenceEquals(_brepCancellation, cancellation))
            {
                _brepCancellation = null;
                BrepBusy = false;
            }
            NotifyBrepEdges();
        }
    }
    [RelayCommand(CanExecute = nameof(CanCreateBrepEdgeFeature))]
    async Task CreateBrepEdgeFeatureAsync(string mode)
    {
        if (!CanCreateBrepEdgeFeature || CurrentBrepSource is not { } source || _brepSelection is null) return;
        // An unknown mode throws instead of creating a feature.
        var kind = mode switch
        {
            "fillet" => DesktopCadBrepEdgeFeatureKind.Fillet,
            "equal" => DesktopCadBrepEdgeFeatureKind.EqualChamfer,
            "distances" => DesktopCadBrepEdgeFeatureKind.TwoDistanceChamfer,
            "distanceAngle" => DesktopCadBrepEdgeFeatureKind.DistanceAngleChamfer,
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };
        // The second value is the angle for `distanceAngle`, the second distance for `distances`,
        // and null for `fillet` and `equal`.
        string edited = DesktopCadBrepEditing.AppendEdgeFeature(source.SourceJson, _brepSelection,
            BrepEdges.Where(x => x.IsSelected).Select(x => x.Edge.Key).ToArray(), kind, BrepEdgeFirst,
            mode == "distanceAngle" ? BrepEdgeAngle : mode == "distances" ? BrepEdgeSecondDistance : null,
            BrepFlipReference, 2);
        // The edited JSON becomes the working input and the node selection is cleared before
        // applying, so no editor stays bound to a node from the old input.
        _brepInput = JsonNode.Parse(edited)!.AsObject();
        _brepInputGeneration++;
        ClearBrepEdges();
        SelectedBrepNode = null;
        PopulateBrepNodes();
        await ApplyBrepAsync();
    }
    /// <summary>
    /// Clicks from the view are ignored unless the edges are current and the object id and
    /// fingerprint match the loaded selection; an unknown key is ignored too.
    /// </summary>
    public void ToggleBrepEdge(Guid objectId, string fingerprint, string key)
    {
        if (!HasCurrentBrepEdges || _brepObjectId != objectId || _brepSelection?.SourceFingerprint != fingerprint)
            return;
        var edge = BrepEdges.SingleOrDefault(x => x.Edge.Key == key);
        if (edge is not null) edge.IsSelected = !edge.IsSelected;
    }
}
