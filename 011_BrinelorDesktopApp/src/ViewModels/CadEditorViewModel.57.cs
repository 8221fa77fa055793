using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Procedural;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private JsonObject? _brepInput;
    private bool _brepHasDraftText;

    private void PopulateBrepFields()
    {
        OnPropertyChanged(nameof(HasBrepSurfaceExtension));
        OnPropertyChanged(nameof(HasBrepClosedBoundary));
        OnPropertyChanged(nameof(BrepClosedBoundaryHelp));
        OnPropertyChanged(nameof(HasBrepSurfaceIntersection));
        OnPropertyChanged(nameof(HasBrepTrimLoops));
        NotifyBrepPathSweep();
        PopulateBrepProjection();
        PopulateBrepControlPoints();
        PopulateBrepPatchPoints();
        PopulateBrepSketch();
        PopulateBrepSketchCorner();
        PopulateBrepLoft();
        PopulateBrepSurfaceAssembly();
        PopulateBrepDatum();
        PopulateBrepPattern();
        PopulateBrepFilletControls();
        PopulateBrepLocalTrim();
        BrepFields.Clear();
        // The fields were just rebuilt, so no draft text is pending. CanSetBrepPatchOrder depends
        // on this flag.
        _brepHasDraftText = false;

        if (_brepInput is null || SelectedBrepNode is null)
            return;

        // Single throws unless exactly one node carries the selected id. This also needs "nodes"
        // and "instance" to be present, since the null-forgiving operators do not guard against
        // their absence.
        var node = _brepInput["nodes"]!.AsArray().Single(x => (string)x!["id"]! == SelectedBrepNode.Value)!;
        var instance = node["instance"]!.GetValue<string>();
        var input = _brepInput;
        var nodeId = SelectedBrepNode.Value;

        // Lists the node's own parameters plus those of any node whose id is prefixed by
        // "instance.". The trailing dot keeps "a" from matching "ab.x". An empty instance adds no
        // prefixed parameters.
        foreach (var parameter in DesktopCadBrepParameters.List(input)
            .Where(x => x.Node == nodeId || (instance is not "" && x.Node.StartsWith(instance + ".", StringComparison.Ordinal))))
            BrepFields.Add(new BrepParameterField(parameter, CanApplyBrep));
    }

    internal string ProgramFailureReason(DesktopCadBrepException error)
    {
        // Only script failures ("PYTHON_ERROR") carrying an object in details get a program
        // reason. Every other code returns null so the caller can fall back.
        if (error.Code != "PYTHON_ERROR" || error.Details is not { ValueKind: JsonValueKind.Object } details)
            return null;
        var type = details.TryGetProperty("type", out var typeValue) && typeValue.ValueKind == JsonValueKind.String ? typeValue.GetString() : null;
        var message = details.TryGetProperty("message", out var messageValue) && messageValue.ValueKind == JsonValueKind.String ? messageValue.GetString() : null;
        // These script error types are shown as rejections of the user's values. Their message is
        // flattened to one line and cut to 200 characters plus an ellipsis.
        if ((type is "ValueError" or "AssertionError" or "ZeroDivisionError")
            && !string.IsNullOrWhiteSpace(message))
        {
            var clean = string.Join(' ', message.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();
            if (clean.Length > 200)
                clean = clean[..200] + "…";
            return CadTexts.Format("Brep.Program.Rejected", clean);
        }
        var line = details.TryGetProperty("sourceLine", out var lineValue) && lineValue.ValueKind == JsonValueKind.Number ? lineValue.GetInt32() : (int?)null;
        // The source text comes from the first "externalSolid" node. It is looked up only when a
        // line number was reported.
        var source = line is null ? null : _brepInput?["nodes"]?.AsArray().FirstOrDefault(x => (string)x?["kind"] == "externalSolid")?["parameters"]?["programSource"]?.GetValue<string>();
        // sourceLine is 1-based, so line 3 reads index 2. A line of 0, a negative line or one past
        // the end gives null, and the generic kernel message is used.
        var sourceLine = line is { } value && source is not null ? source.Split('\n').ElementAtOrDefault(value - 1)?.Trim() : null;
        if (line is { } location && !string.IsNullOrWhiteSpace(sourceLine))
        {
            // Builds "Type: message", or just the message when there is no type, joined onto one
            // line.
            var clean = string.Join(' ', $"{(type is null ? "" : $"{type}: ")}{message}".Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();
            if (sourceLine.Length > 120)
                sourceLine = sourceLine[..120] + "…";
            if (clean.Length > 200)
                clean = clean[..200] + "…";
            return CadTexts.Format("Brep.Program.FailedAtLine", CadTexts["Brep.Program.KernelFailed"], location, sourceLine, clean);
        }
        // Script failures with no usable line fall back to the generic kernel failure text.
        return CadTexts["Brep.Program.KernelFailed"];
    }

    /// <summary>
    /// Arms are tried in order, so each guarded or prefix arm must come before any broader match.
    /// For example, "LOCAL_PATCH_EDIT_DISPLACEMENT" precedes the LOCAL_PATCH_ prefix. Also,
    /// "GUIDE_MISSES_SECTION" maps to the loft mismatch text only while a version-2
    /// guidedSketchLoft exists; otherwise it reaches the later guide-miss arm.
    /// </summary>
    internal string BrepFailureReason(string code) => code switch
    {
        "DATUM_FRAME_INVALID" => CadTexts["Brep.Datum.FrameReason"],
        "RequiresRebinding" => CadTexts["Brep.Rebind.Required"],
        "DATUM_NAME_INVALID" => CadTexts["Brep.Datum.NameReason"],
        "DATUM_COORDINATE_RANGE" => CadTexts["Brep.Datum.CoordinateReason"],
        "DATUM_NOT_LISTED" or "DATUM_SKETCH_REFERENCE_REQUIRED" => CadTexts["Brep.Datum.ReferenceReason"],
        "SURFACE_RESULT_TOLERANCE_EXCEEDED" => CadTexts["Brep.Assembly.ToleranceReason"],
        "ORDERED_SEW_PREFIX_NOT_MANIFOLD" or "ORDERED_SEW_FACE_LOSS" or "ORDERED_SEW_INPUTS_INVALID" => CadTexts["Brep.Assembly.OrderReason"],
        "LOCAL_PATCH_BOUNDARY_LOCKED" => CadTexts["Brep.LocalTrim.BoundaryReason"],
        "LOCAL_PATCH_PARAMETERS" or "LOCAL_PATCH_MANUAL_RANGE" => CadTexts["Brep.LocalTrim.RangeReason"],
        "LOCAL_PATCH_EDIT_DISPLACEMENT" => CadTexts["Brep.LocalTrim.DisplacementReason"],
        var local when local.StartsWith("LOCAL_PATCH_", StringComparison.Ordinal) => CadTexts["Brep.LocalTrim.ProofReason"],
        "PARAMETER_RANGE" or "SWEEP_LAW_CONTROLS" when _brepInput?["nodes"]?.AsArray().Any(n => n?["id"]?.GetValue<string>() == SelectedBrepNode?.Value && n?["kind"]?.GetValue<string>() == "arcRectSweep" && n?["version"]?.GetValue<int>() == 2) == true => CadTexts["Brep.Arc.Range"],
        "SWEEP_INNER_RADIUS" => CadTexts["Brep.Arc.InnerRadius"],
        "SKETCH_FRAME_ROTATION_RANGE" => CadTexts["Brep.Loft.RotationRange"],
        "GUIDE_END_TANGENT_MISMATCH" => CadTexts["Brep.Loft.GuideMismatch"],
        "GUIDE_MISSES_SECTION" when _brepInput?["nodes"]?.AsArray().Any(n => n?["kind"]?.GetValue<string>() == "guidedSketchLoft" && n?["version"]?.GetValue<int>() == 2) == true => CadTexts["Brep.Loft.GuideMismatch"],
        "LOFT_SECTION_SLABS_OVERLAP" or "LOFT_FRAME_ORIENTATION" or "LOFT_FORWARD_DERIVATIVE_UNPROVEN" => CadTexts["Brep.Loft.FrameSupport"],
        "LOFT_SELF_INTERSECTION" or "LOFT_SELF_INTERSECTION_UNKNOWN" => CadTexts["Brep.Loft.SelfIntersection"],
        "THICKNESS_INVALID" => CadTexts["Brep.Surface.ThicknessReason"],
        "JOINED_THICKEN_SINGLE_FACE_REQUIRED" => CadTexts["Brep.Surface.JoinedInputReason"],
        "JOINED_THICKEN_FACE_HISTORY" or "JOINED_THICKEN_EDGE_HISTORY" or "JOINED_THICKEN_VERTEX_HISTORY" => CadTexts["Brep.Surface.JoinedHistoryReason"],
        "JOINED_THICKEN_WALL_INVALID" or "INVALID_SOLID" or "JOINED_THICKEN_OFFSET_FAILED" or "JOINED_THICKEN_INVALID_SOLID" => CadTexts["Brep.Surface.InvalidSolidReason"],
        "OPERATOR_FAILED" or "NATIVE_OPERATOR_FAILED" => CadTexts["Brep.Preview.KernelRejected"],
        "SEWING_NOT_ONE_MANIFOLD_SHELL" => CadTexts["Brep.Surface.SewingReason"],
        "JOINED_THICKEN_NOT_CLOSED" => CadTexts["Brep.Surface.JoinedClosureReason"],
        "PROJECTION_MULTIPLE_HITS" => CadTexts["Brep.Projection.MultipleReason"],
        "PROJECTION_MISS" => CadTexts["Brep.Projection.MissReason"],
        "PATCH_BOUNDARY_CONFLICT" => CadTexts["Brep.Patch.ConflictReason"],
        var variable when variable.StartsWith("VARIABLE_FILLET_", StringComparison.Ordinal) => CadTexts["Brep.Variable.Help"],
        "FACE_ROUND_BRIDGE_NOT_REMOVED" => CadTexts["Brep.FaceRound.SmallRadius"],
        "FACE_ROUND_RADIUS_RANGE" => CadTexts["Brep.FaceRound.Depth"],
        var face when face.StartsWith("FACE_ROUND_", StringComparison.Ordinal) => CadTexts["Brep.FaceRound.Unsupported"],
        "CORNER_SETBACK_MACHINING_CHANGED" => CadTexts["Brep.Processed.MachiningChanged"],
        "CORNER_SETBACK_DISTANCE_RANGE" => CadTexts["Brep.CornerSetback.DistanceRange"],
        "CORNER_SETBACK_RADIUS_ORDER" => CadTexts["Brep.CornerSetback.RadiusOrder"],
        var corner when corner.StartsWith("CORNER_SETBACK_", StringComparison.Ordinal) => CadTexts["Brep.CornerSetback.Unsupported"],
        "LOCAL_REGION_BOUNDARY_LOCKED" or "LOCAL_REGION_BOUNDARY_WEIGHT_LOCKED" => CadTexts["Brep.Region.BoundaryReason"],
        "LOCAL_REGION_GRAPH_REQUIRED" or "LOCAL_REGION_GRAPH_CERTIFICATE" or "LOCAL_REGION_SINGLE_SPAN_REQUIRED" => CadTexts["Brep.Region.GraphReason"],
        var cornerProof when cornerProof.StartsWith("SKETCH_CORNER_", StringComparison.Ordinal) => CadTexts["Brep.SketchCorner.Failure"],
        var certificate when certificate.StartsWith("INTERSECTION_CERTIFICATE_", StringComparison.Ordinal) => CadTexts["Brep.Intersection.AccuracyReason"],
        var trim when trim.StartsWith("TRIM_LOOP_", StringComparison.Ordinal) => CadTexts["Brep.Trim.Reason"],
        "INTERSECTION_EMPTY" or "INTERSECTION_CONTACT_ONLY" or "INTERSECTION_COINCIDENT" => CadTexts["Brep.Intersection.EmptyReason"],
        "INTERSECTION_KEEP_POINT" => CadTexts["Brep.Intersection.KeepReason"],
        "INTERSECTION_TOLERANCE" => CadTexts["Brep.Intersection.AccuracyReason"],
        "INTERSECTION_FACE_UNSUPPORTED" or "INTERSECTION_TRIM_UNSUPPORTED" or "INTERSECTION_BRANCHES_UNSUPPORTED" or "INTERSECTION_SOURCE_BOUNDARY_UNSUPPORTED" => CadTexts["Brep.Intersection.SupportReason"],
        "INTERSECTION_BUILD_FAILED" or "INTERSECTION_SPLIT_FAILED" or "INTERSECTION_SPLIT_HISTORY" or "INTERSECTION_INVALID" or "INTERSECTION_PCURVE_MISSING" or "INTERSECTION_SOURCE_MISMATCH" => CadTexts["Brep.Intersection.BuildReason"],
        "GUIDE_MISSES_SECTION" => CadTexts["Brep.Guide.MissReason"],
        "GUIDE_CROSSING_UNPROVEN" => CadTexts["Brep.Guide.CrossingReason"],
        "EXTENSION_RANGE" or "EXTENSION_EMPTY" => CadTexts["Brep.Extension.RangeHelp"],
        "EXTENSION_TRIM_UNSUPPORTED" or "EXTENSION_INPUT_UNSUPPORTED" or "EXTENSION_MULTISPAN_UNSUPPORTED" => CadTexts["Brep.Extension.InputReason"],
        "EXTENSION_WEIGHT_INVALID" => CadTexts["Brep.Extension.WeightReason"],
        "EXTENSION_DEGENERATE" or "EXTENSION_BUILD_FAILED" => CadTexts["Brep.Extension.BuildReason"],
        "FILL_BOUNDARY_INPUTS" or "FILL_BOUNDARY_DIRECTIONS" => CadTexts["Brep.ClosedFill.InputsReason"],
        "FILL_BOUNDARY_METHOD" or "FILL_BOUNDARY_QUADRATIC_RANK" or "FILL_BOUNDARY_QUADRATIC_DOMAIN" => CadTexts["Brep.QuadraticFill.DomainReason"],
        "FILL_BOUNDARY_OPEN" => CadTexts["Brep.ClosedFill.OpenReason"],
        "FILL_BOUNDARY_INTERSECTION" => CadTexts["Brep.ClosedFill.IntersectionReason"],
        "FILL_BOUNDARY_TOLERANCE" or "FILL_BOUNDARY_CERTIFICATE_UNSUPPORTED" => CadTexts["Brep.ClosedFill.AccuracyReason"],
        "FILL_BOUNDARY_CONTROL_LIMIT" or "FILL_BOUNDARY_CERTIFICATE_BUDGET" => CadTexts["Brep.ClosedFill.LimitReason"],
        "FILL_BOUNDARY_BUILD_FAILED" or "FILL_BOUNDARY_HISTORY_LOST" or "FILL_BOUNDARY_INVALID" => CadTexts["Brep.ClosedFill.BuildReason"],
        "SWEEP_PATH_REGULARITY_UNPROVEN" => CadTexts["Brep.Path.RegularityReason"],
        "SWEEP_FRAME_DEGENERATE" or "SWEEP_TRANSPORT_BUDGET_EXHAUSTED" or "SWEEP_FIXED_FRAME_PARALLEL_UNPROVEN" => CadTexts["Brep.Path.FrameReason"],
        "SWEEP_BUILD_FAILED" or "SWEEP_SOLID_INVALID" => CadTexts["Brep.Path.BuildReason"],
        "SWEEP_ROLE_AMBIGUOUS" or "SWEEP_ROLE_COVERAGE" => CadTexts["Brep.Path.HistoryReason"],
        "LOFT_STATIONS_NOT_MONOTONIC" => CadTexts["Brep.Loft.OrderReason"],
        "SKETCH_WORLD_RANGE" => CadTexts["Brep.Sketch.WorldRangeReason"],
        "LOFT_GUIDE_PARAMETERS" => CadTexts["Brep.Guide.RangeReason"],
        "EXTERNAL_SOLID_DATA_MISSING" => CadTexts["Brep.External.DataMissingReason"],
        "PROGRAM_OUTPUTS_CHANGED" => CadTexts["Brep.ProgramGroup.OutputsChanged"],
        _ => UnmappedBrepFailure(code)
    };

    internal string BrepFailedText(string node, string reason)
    {
        // Strips trailing ASCII, fullwidth and CJK sentence punctuation so the "Brep.Failed"
        // format can supply its own. For example, "Too small。 " becomes "Too small".
        var clean = reason.TrimEnd().TrimEnd('。', '.', '．', '！', '!', '？', '?');
        return CadTexts.Format("Brep.Failed", node ?? "", clean);
    }

    private string UnmappedBrepFailure(string code)
    {
        // Only codes of the form UPPER_SNAKE are treated as kernel codes and logged. Any other
        // string is returned as is, as an already readable reason.
        if (!Regex.IsMatch(code, "^[A-Z][A-Z0-9_]*$"))
            return code;

        System.Diagnostics.Trace.TraceWarning(
            "CAD brep failure code not mapped to presentation text; code={0}",
            code);
        return CadTexts["Brep.Failure.Unknown"];
    }

    private string FriendlyBrepNode(string nodeId)
    {
        if (string.IsNullOrEmpty(nodeId))
            return "";

        var kind = _brepInput?["nodes"]?.AsArray()
            .FirstOrDefault(n => n?["id"]?.GetValue<string>() == nodeId)
            ?["kind"]?.GetValue<string>();
        // Node ids that are absent from the input, or have no kind, are shown raw.
        return kind is null ? nodeId : DescribeBrepNode(nodeId, kind);
    }

    private string FormatBrepFailure(CadBrepBuildError error)
    {
        var message = BrepFailedText(FriendlyBrepNode(error.Node), BrepFailureReason(error.Code));
        var location = error.EdgeFailure;
        if (location is null)
            return message;
        if (location.Edges.Count > 0)
        {
            // Each edge key is "face|face", and each face is "guid/rest". Only the first 3 edges
            // are listed, and the total is appended when there are more; for example, 5 edges show
            // 3 followed by " … (5)".
            var edges = string.Join("; ", location.Edges.Take(3).Select(key => string.Join(" ↔ ",
                key.Split('|').Select(face =>
                {
                    // A face part without '/' makes IndexOf return -1, and the slice would then
                    // throw. Parts whose prefix is not a Guid are shown verbatim.
                    var slash = face.IndexOf('/');
                    return Guid.TryParse(face[..slash], out var id)
                        ? DescribeBrepRoundFace(new DesktopCadBrepFaceReference(id, face[(slash + 1)..]))
                        : face;
                }))));
            if (location.Edges.Count > 3)
                edges += " … (" + location.Edges.Count + ")";
            message += "\n" + CadTexts.Format("Brep.FailedEdges", edges,
                string.Join(", ", location.Causes.Select(code => code switch
                {
                    "ChFiDS_StartsolFailure" => CadTexts["Brep.FilletStartFailure"],
                    "ChFiDS_TwistedSurface" => CadTexts["Brep.FilletTwistFailure"],
                    "ChFiDS_WalkingFailure" => CadTexts["Brep.FilletWalkingFailure"],
                    _ => CadTexts["Brep.FilletOtherFailure"]
                }).Distinct()));
        }
        // Marks the edge list as partial when the kernel did not report every failing location.
        if (!location.Complete)
            message += "\n" + CadTexts["Brep.FailureLocationIncomplete"];
        return message;
    }

    private async Task RecordBrepFailureAsync(CadBrepEditTicket ticket, string raw, long generation, CadBrepBuildError error)
    {
        // A null ticket or null raw payload records nothing and does not touch the UI thread.
        if (ticket is null || raw is null)
            return;
        try
        {
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Only a ticket still open for this generation, sequence and busy id may replace
                // the input with the unproved state. A stale ticket falls through and keeps the
                // current input.
                if (ticket.IsOpen(generation, _brepSequence, _brepBusyId))
                    _brepInput = InspectionEvidenceProjection.LeaveUnproved(_brepPatch, _brepSewing, raw, DesktopCadBrepErrorCodes.TargetPreparationFailed);
                // The patch and sewing are re-derived from whatever input is now current, whether
                // or not it was just replaced. RetainState then rebuilds the input from those two.
                _brepPatch = InspectionEvidenceProjection.PreparePatch(_brepPatch, _brepInput);
                _brepSewing = InspectionEvidenceProjection.PrepareSewing(_brepSewing, _brepInput);
                _brepInput = InspectionEvidenceProjection.RetainState(_brepPatch, _brepSewing);
                // Fail reports whether this call ended the edit. The follow-up recording runs only
                // when it did, so a second failure for the same ticket adds no evidence record.
                // The operation id is cut to its first 8 characters in the message.
                var ended = ticket.Fail(generation, _brepSequence, _brepBusyId,
                    DesktopSpatialOperationError.Create(error.Code, $"Operation {ticket.OperationId.ToString()[..8]}: {BrepFailureReason(error.Code)}.", ["Keep the current body and edit a highlighted parameter."], DesktopSpatialFailureScope.CurrentDocument));
                if (ended)
                {
                    var current = BrepProofBacktrackSession.CheckpointForEdit(_brepInput);
                    var id = InspectionEvidenceProjection.Record(ticket.Snapshot, ticket.OperationId, raw, DesktopCadBrepErrorCodes.TargetPreparationFailed, current.Target, current.Sewing, current.BoundaryPatch, changed: false, DesktopBrepFailureProjection.Create(error));
                    InspectionEvidenceProjection.AttachFailureProjection(WorkspaceCadTarget.Machining, id, DesktopBrepFailureProjection.Create(error));
                    // Patch and sewing are derived again after the checkpoint and record.
                    // RetainOnly then keeps only the addresses these two still reference.
                    _brepPatch = InspectionEvidenceProjection.PreparePatch(_brepPatch, _brepInput);
                    _brepSewing = InspectionEvidenceProjection.PrepareSewing(_brepSewing, _brepInput);
                    InspectionEvidenceProjection.RetainOnly(InspectionEvidenceProjection.RetainedAddresses(_brepPatch).Concat(InspectionEvidenceProjection.RetainedAddresses(_brepSewing)));
                    replaceInspectionAssessmentSession(InspectionAssessmentSession);
                    clearInspectionAssessmentChanged();
                    ressetCadViewerToWorkspaceBounds(show: true);
                    InspectionRestart.RefreshIfLatestRequest(this, ticket.Snapshot);
                }
            });
        }
        catch (InvalidOperationException)
        {
        }
    }

    public bool HasBrepPatchPoints => BrepPatchPoints.Count > 0;
    /// <summary>
    /// Any side other than "interior" counts as a boundary, and only boundary points can be
    /// reordered.
    /// </summary>
    public bool HasSelectedBrepPatchBoundary => SelectedBrepPatchPoint?.Value is { Side: not "interior" };
    private bool CanSetBrepPatchOrder => IsBrepEditorOpen && !BrepBusy && !HasBrepRebinding && !_brepHasDraftText && HasSelectedBrepPatchBoundary;

    private void PopulateBrepPatchPoints()
    {
        var previous = SelectedBrepPatchPoint?.Value;
        BrepPatchPoints.Clear();
        if (_brepInput is not null && SelectedBrepNode is not null)
        {
            foreach (var point in DesktopCadBrepBoundaryPatch.List(_brepInput).Where(p => p.Node == SelectedBrepNode.Value))
            {
                var label = point.Side == "interior"
                    ? CadTexts.Format("Brep.Patch.Interior", point.U, point.V)
                    : CadTexts.Format("Brep.Patch.Boundary", point.Side.ToUpperInvariant(), CadTexts["Brep.Patch." + point.Jet], point.Index);
                BrepPatchPoints.Add(new NativeChoice<DesktopCadBrepPatchPoint>(point, label));
            }
        }
        // Keeps the previous selection across a rebuild. The order is: the same address first,
        // then the "points" jet on the same side, then the first entry. With no points this yields
        // null.
        SelectedBrepPatchPoint =
            BrepPatchPoints.FirstOrDefault(p => previous is not null && DesktopCadBrepBoundaryPatch.SameAddress(p.Value, previous)) ??
            BrepPatchPoints.FirstOrDefault(p => p.Value.Side == previous?.Side && p.Value.Jet == "points") ??
            BrepPatchPoints.FirstOrDefault();
        PopulateBrepPatchPointFields();
        OnPropertyChanged(nameof(HasBrepPatchPoints));
    }
}
