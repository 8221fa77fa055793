/*
 * Builds the editable parameter fields for the selected brep node and turns brep build failures
 * into localized messages. `PopulateBrepFields` refreshes the dependent panels, clears
 * `BrepFields`, then adds one number field for each parameter that belongs to the selected node or
 * to a dotted child of its instance. Each field's callback writes back through `SetBrepParameter`
 * only while the same input document and node are still current. Failure text is assembled by
 * `FormatBrepFailure`, which joins a friendly node name, a reason looked up from the code (or a
 * generic fallback), and optional fillet edge details. All of these read the shared `_brepInput`
 * document.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Procedural;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Brep document whose "nodes" array holds objects with id, kind, instance, version and
    /// parameters. A null value means nothing is loaded, and the readers below then show nothing or
    /// fall back to defaults.
    /// </summary>
    private JsonObject? _brepInput;
    /// <summary>
    /// Reset to false on every field rebuild. `CanSetBrepPatchOrder` refuses to reorder patch
    /// points while it is true.
    /// </summary>
    private bool _brepHasDraftText;

    /// <summary>
    /// Rebuilds every brep sub-panel and the parameter field list for `SelectedBrepNode`. The
    /// notifications and sub-panel refreshes run before the early return, so they also reflect a
    /// cleared selection or an unloaded document.
    /// </summary>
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
        // Cleared before the null check, so fields from a previously selected node disappear when
        // the selection or document goes away.
        BrepFields.Clear();
        _brepHasDraftText = false;

        if (_brepInput is null || SelectedBrepNode is null)
            return;

        // `Single` throws unless exactly one node carries the selected id, so the selection must
        // always name an existing, unique node.
        var node = _brepInput["nodes"]!.AsArray().Single(x => (string)x!["id"]! == SelectedBrepNode.Value)!;
        var instance = node["instance"]!.GetValue<string>();
        var input = _brepInput;
        // The document and node id are captured here so each field's callback can later detect
        // that it has gone stale.
        var nodeId = SelectedBrepNode.Value;

        // Takes parameters of the node itself plus those of any node whose id starts with
        // "instance.". For example, instance "arm" takes "arm.base" but not "armrest". An empty
        // instance is excluded, because the prefix would then be just "." and would match
        // unrelated ids.
        foreach (var parameter in DesktopCadBrepParameters.List(input)
            .Where(x => x.Node == nodeId || (instance is not "" && x.Node.StartsWith(instance + ".", StringComparison.Ordinal))))
            AddField(parameter);

        void AddField(DesktopCadBrepParameter @field)
        {
            // `elements` is the path before the first bracket and `label` is the bracketed suffix.
            // For example, "size[1]" gives `elements` "size" and `label` "[1]"; a path without
            // brackets gives an empty `label`.
            var path = @field.Path;
            var elements = path.Split('[')[0];
            var label = path.Contains('[') ? path[path.IndexOf('[')..] : "";
            // Single-digit indices 0–2 on vector fields become axis letters. For example,
            // "size[1]" gives `label` " Y", shown after the localized name.
            if (elements is "origin" or "size" or "displacement" or "axisOrigin" or "axisDirection"
                && label.Length == 3
                && label[1] is >= '0' and <= '2')
                label = " " + "XYZ"[label[1] - '0'];
            // Loft guide offsets 0–3 become axis-and-end labels. Index 0 gives " X1", 1 gives "
            // X2", 2 gives " Y1" and 3 gives " Y2", because (i/2) picks the letter and (i%2+1) the
            // number.
            if (elements == "offsets"
                && node["kind"]?.GetValue<string>() == "loftGuide"
                && label.Length == 3
                && label[1] is >= '0' and <= '3')
                label = " " + "XY"[(label[1] - '0') / 2] +
                        ((label[1] - '0') % 2 + 1);
            // Degrees are displayed as "°" and ratios have no unit; any other unit string is shown
            // as it is.
            var unit = @field.Unit == "degrees" ? "°" : @field.Unit == "ratio" ? "" : @field.Unit;
            // Localization key prefix used only by the final fallback name, chosen by node kind.
            var domain = node["kind"]?.GetValue<string>() switch
            {
                "pathRectSweep" => "Brep.Path.Field.",
                "extendFace" => "Brep.Extension.Field.",
                "splitFace" => "Brep.Intersection.Field.",
                _ => "Brep.Field."
            };
            string name;
            if (node["kind"]?.GetValue<string>() == "trimFace")
            {
                // Splits the path on brackets and dots with empty tokens removed. Tokens 1 and 3
                // are zero-based indices shown one-based, and token 5 selects U when it is "0" and
                // V otherwise. For example, "a[0].b[2].c[1]" yields "a,0,b,2,c,1", giving 1, 3 and
                // V.
                var index = path.Split(['[', ']', '.'], StringSplitOptions.RemoveEmptyEntries);
                name = CadTexts.Format("Brep.Trim.Vertex",
                    int.Parse(index[1], CultureInfo.InvariantCulture) + 1,
                    int.Parse(index[3], CultureInfo.InvariantCulture) + 1,
                    index[5] == "0" ? "U" : "V");
            }
            else if (node["kind"]?.GetValue<string>() == "sketchChamfer" && elements == "distances")
            {
                // The chamfer distance number is the one-based bracket digit, so "distances[1]" is
                // shown as distance 2.
                name = CadTexts.Format("Brep.SketchCorner.Distance", label[1] - '0' + 1);
            }
            else if (node["kind"]?.GetValue<string>() == "cornerSetback")
            {
                // "cornerRadius" has its own text. Other setback fields use the bracket digit 0–2
                // to pick the edge pair "1–2", "1–3" or "2–3".
                name = elements == "cornerRadius"
                    ? CadTexts["Brep.CornerSetback.Radius"]
                    : CadTexts.Format(
                        elements == "radii" ? "Brep.CornerSetback.EdgeRadius" : "Brep.CornerSetback.Distance",
                        new[] { "1–2", "1–3", "2–3" }[label[1] - '0']);
            }
            else if (node["kind"]?.GetValue<string>() == "arcRectSweep" && node["version"].GetValue<int>() == 2
                && elements is "widths" or "heights" or "twists")
                name = CadTexts[$"Brep.Arc.Field.{elements}"] + label;
            else if (node["kind"]?.GetValue<string>() == "revolveProfile" && elements == "angle")
                name = CadTexts["Brep.Revolve.Field.angle"];
            else if (node["kind"]?.GetValue<string>() == "localTrimPatch")
                name = CadTexts.Format("Brep.LocalTrim.Displacement",
                    int.Parse(path.AsSpan(6, path.IndexOf(']') - 6), CultureInfo.InvariantCulture) + 1);
            else if (node["kind"]?.GetValue<string>() == "externalSolid")
            {
                // Program parameters take their label from `programParamMeta`, keyed by the path
                // without the "programParams." prefix. When there is no label, the bare key is
                // shown.
                var metadata = node["parameters"]?["programParamMeta"]?[path["programParams.".Length..]];
                var parameter = (string?)metadata?["label"] ?? path["programParams.".Length..];
                name = parameter;
            }
            else
                name = CadTexts[domain + elements] + label;
            // Program parameters get their range, type and hint from the same metadata entry and
            // are added here instead of by the generic branch below.
            if (node["kind"]?.GetValue<string>() == "externalSolid")
            {
                var metadata = node["parameters"]?["programParamMeta"]?[path["programParams.".Length..]];
                var programType = (string?)metadata?["type"] ?? "number";
                var minimum = metadata?["min"]?.GetValue<double>();
                var maximum = metadata?["max"]?.GetValue<double>();
                var reason = ((string?)metadata?["range_reason"] ?? "").Trim();
                // A range hint appears only when both min and max are present and the type is not
                // bool. The localized range reason template is used when a reason is given, and
                // the plain range template otherwise.
                var tip = minimum is double minValue && maximum is double maxValue && programType != "bool"
                    ? reason.Length > 0
                        ? string.Format(CadTexts["Brep.Program.RangeReason"], FormatBrepNumber(minValue), FormatBrepNumber(maxValue), unit.Length > 0 ? " " + unit : "", reason)
                        : string.Format(CadTexts["Brep.Program.Range"], FormatBrepNumber(minValue), FormatBrepNumber(maxValue), unit.Length > 0 ? " " + unit : "")
                    : "";
                // A non-empty basis is appended to the hint on its own line, or becomes the whole
                // hint when no range hint exists.
                var basis = ((string?)metadata?["basis"] ?? "").Trim();
                if (basis.Length > 0)
                    tip = (tip.Length > 0 ? tip + "\n" : "") +
                        string.Format(CadTexts["Brep.Program.Basis"], basis);
                var name2 = path;
                // The raw unit is kept because the step check below compares against "degrees",
                // which `unit` has already turned into "°".
                var unit2 = @field.Unit;
                BrepFields.Add(new BrepNumberField(name,
                        $"Design.Brep.Parameter.{instance}.{path}",
                        programType == "bool" ? "" : unit, _brepParameterEdit.Value(@field),
                        changed =>
                        {
                            // Drops the edit if the document was replaced or another node was
                            // selected after this field was built.
                            if (input != _brepInput || SelectedBrepNode?.Value != nodeId) return;
                            SetBrepParameter(nodeId, name2, changed);
                        })
                { IsToggle = programType == "bool", Minimum = programType == "bool" ? 0 : minimum ?? -10000, Maximum = programType == "bool" ? 1 : maximum ?? 10000, Note = tip, DecimalPlaces = programType is "int" or "bool" ? 0 : 4, Step = programType is "int" or "bool" || unit2 is "mm" or "degrees" ? 1 : Stencil2DBridgeWidthStep });
                // Returns so the generic field below is not added a second time for the same
                // parameter.
                return;
            }
            BrepFields.Add(new BrepNumberField(name,
                $"Design.Brep.Parameter.{instance}.{path}", unit,
                _brepParameterEdit.Value(@field), changed =>
                {
                    if (input != _brepInput || SelectedBrepNode?.Value != nodeId) return;
                    SetBrepParameter(nodeId, path, changed);
                })
            {
                // Tolerance ranges from `SplitCollarAxisRotationTolerance` up to the document's
                // top-level "tolerance" value. Positive and negative distances range from 0.0001
                // to 1000, local trim displacements from −16 to 16, and everything else from
                // −10000 to 10000.
                Minimum = elements == "tolerance" ? SplitCollarAxisRotationTolerance : elements is "positiveDistance" or "negativeDistance" ? .0001 : node["kind"]?.GetValue<string>() == "localTrimPatch" ? -16 : -10000,
                Maximum = elements == "tolerance" ? input["tolerance"].GetValue<double>() : elements is "positiveDistance" or "negativeDistance" ? 1000 : node["kind"]?.GetValue<string>() == "localTrimPatch" ? 16 : 10000,
                DecimalPlaces = elements == "tolerance" ? 9 : 4,
                Step = elements == "tolerance" ? 1e-7 : Stencil2DBridgeWidthStep
            });
        }
    }

    /// <summary>
    /// Returns null for anything other than a "PYTHON_ERROR" whose details are a JSON object, so
    /// callers can tell program errors apart. Otherwise the text comes from the exception type, the
    /// message and the reported source line.
    /// </summary>
    internal string ProgramFailureReason(DesktopCadBrepException error)
    {
        if (error.Code != "PYTHON_ERROR" || error.Details is not { ValueKind: JsonValueKind.Object } details)
            return null;
        var type = details.TryGetProperty("type", out var typeValue) && typeValue.ValueKind == JsonValueKind.String ? typeValue.GetString() : null;
        var message = details.TryGetProperty("message", out var messageValue) && messageValue.ValueKind == JsonValueKind.String ? messageValue.GetString() : null;
        // For these exception types the program's own message is shown as the rejection reason,
        // without a source line.
        if ((type is "ValueError" or "AssertionError" or "ZeroDivisionError")
            && !string.IsNullOrWhiteSpace(message))
        {
            // Line breaks are collapsed to spaces and the result is cut to 200 characters plus
            // "…", keeping the message on one line.
            var clean = string.Join(' ', message.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();
            if (clean.Length > 200)
                clean = clean[..200] + "…";
            return CadTexts.Format("Brep.Program.Rejected", clean);
        }
        // `sourceLine` is one-based. The text is taken from the `programSource` of the first
        // externalSolid node in the document.
        var line = details.TryGetProperty("sourceLine", out var lineValue) && lineValue.ValueKind == JsonValueKind.Number ? lineValue.GetInt32() : (int?)null;
        var source = line is null ? null : _brepInput?["nodes"]?.AsArray().FirstOrDefault(x => (string)x?["kind"] == "externalSolid")?["parameters"]?["programSource"]?.GetValue<string>();
        var sourceLine = line is { } value && source is not null ? source.Split('\n').ElementAtOrDefault(value - 1)?.Trim() : null;
        if (line is { } location && !string.IsNullOrWhiteSpace(sourceLine))
        {
            // Builds "Type: message", or just the message when there is no type, and flattens it
            // to one line.
            var clean = string.Join(' ', $"{(type is null ? "" : $"{type}: ")}{message}".Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();
            if (sourceLine.Length > 120)
                sourceLine = sourceLine[..120] + "…";
            if (clean.Length > 200)
                clean = clean[..200] + "…";
            return CadTexts.Format("Brep.Program.FailedAtLine", CadTexts["Brep.Program.KernelFailed"], location, sourceLine, clean);
        }
        // Used when there is no readable message and no source line can be found.
        return CadTexts["Brep.Program.KernelFailed"];
    }

    /// <summary>
    /// Maps a kernel failure code to localized reason text, and the first matching arm wins. Exact
    /// codes such as "LOCAL_PATCH_EDIT_DISPLACEMENT" therefore come before their prefix arm.
    /// "GUIDE_MISSES_SECTION" gives the guide-mismatch text only when a version-2 guidedSketchLoft
    /// exists; otherwise it reaches the later miss text. "PARAMETER_RANGE" and "SWEEP_LAW_CONTROLS"
    /// are mapped only when the selected node is a version-2 arcRectSweep; otherwise they go to
    /// `UnmappedBrepFailure`.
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
        // Strips trailing whitespace and ASCII or full-width sentence punctuation so the
        // template's own punctuation is not doubled. For example, "Too thin。 " becomes "Too thin".
        // A null node is shown as "".
        var clean = reason.TrimEnd().TrimEnd('。', '.', '．', '！', '!', '？', '?');
        return CadTexts.Format("Brep.Failed", node ?? "", clean);
    }

    /// <summary>
    /// Text that is not an upper-case identifier, such as "bad input", is returned unchanged. An
    /// identifier such as "NEW_CODE" is traced as a warning and replaced by the generic
    /// unknown-failure text.
    /// </summary>
    private string UnmappedBrepFailure(string code)
    {
        if (!Regex.IsMatch(code, "^[A-Z][A-Z0-9_]*$"))
            return code;

        System.Diagnostics.Trace.TraceWarning(
            "CAD brep failure code not mapped to presentation text; code={0}",
            code);
        return CadTexts["Brep.Failure.Unknown"];
    }

    /// <summary>
    /// An empty id gives "", and an id that is not in the document is shown raw. Otherwise the
    /// node's kind is passed to `DescribeBrepNode`.
    /// </summary>
    private string FriendlyBrepNode(string nodeId)
    {
        if (string.IsNullOrEmpty(nodeId))
            return "";

        var kind = _brepInput?["nodes"]?.AsArray()
            .FirstOrDefault(n => n?["id"]?.GetValue<string>() == nodeId)
            ?["kind"]?.GetValue<string>();
        return kind is null ? nodeId : DescribeBrepNode(nodeId, kind);
    }

    /// <summary>
    /// Starts with the node-and-reason sentence, then adds edge and cause lines when the error
    /// carries fillet edge location data.
    /// </summary>
    private string FormatBrepFailure(CadBrepBuildError error)
    {
        var message = BrepFailedText(FriendlyBrepNode(error.Node), BrepFailureReason(error.Code));
        var location = error.EdgeFailure;
        if (location is null)
            return message;
        if (location.Edges.Count > 0)
        {
            // Lists at most three edge keys. Each key is split on '|' into faces of the form
            // "id/name", joined with "↔". A face whose id parses as a Guid is described by
            // `DescribeBrepRoundFace`; other faces are shown as written.
            var edges = string.Join("; ", location.Edges.Take(3).Select(key => string.Join(" ↔ ",
                key.Split('|').Select(face =>
                {
                    var slash = face.IndexOf('/');
                    return Guid.TryParse(face[..slash], out var id)
                        ? DescribeBrepRoundFace(new DesktopCadBrepFaceReference(id, face[(slash + 1)..]))
                        : face;
                }))));
            // With five edges, for example, three are listed followed by " … (5)", the total
            // count.
            if (location.Edges.Count > 3)
                edges += " … (" + location.Edges.Count + ")";
            // Known fillet cause codes get specific texts and all others share one text.
            // `Distinct` ensures that text appears only once.
            message += "\n" + CadTexts.Format("Brep.FailedEdges", edges,
                string.Join(", ", location.Causes.Select(code => code switch
                {
                    "ChFiDS_StartsolFailure" => CadTexts["Brep.FilletStartFailure"],
                    "ChFiDS_TwistedSurface" => CadTexts["Brep.FilletTwistFailure"],
                    "ChFiDS_WalkingFailure" => CadTexts["Brep.FilletWalkingFailure"],
                    _ => CadTexts["Brep.FilletOtherFailure"]
                }).Distinct()));
        }
        // Warns that the reported edge location may not cover every failing edge.
        if (!location.Complete)
            message += "\n" + CadTexts["Brep.FailureLocationIncomplete"];
        return message;
    }

    public bool HasBrepPatchPoints => BrepPatchPoints.Count > 0;
    /// <summary>
    /// True when the selected patch point lies on a side rather than in the interior.
    /// </summary>
    public bool HasSelectedBrepPatchBoundary => SelectedBrepPatchPoint?.Value is { Side: not "interior" };
    /// <summary>
    /// Reordering needs an open, idle editor with no pending rebinding, no draft text and a
    /// boundary point selected.
    /// </summary>
    private bool CanSetBrepPatchOrder => IsBrepEditorOpen && !BrepBusy && !HasBrepRebinding && !_brepHasDraftText && HasSelectedBrepPatchBoundary;

    /// <summary>
    /// Rebuilds the patch point list for the selected node while trying to keep the user's
    /// selection.
    /// </summary>
    private void PopulateBrepPatchPoints()
    {
        var previous = SelectedBrepPatchPoint?.Value;
        BrepPatchPoints.Clear();
        if (_brepInput is not null && SelectedBrepNode is not null)
        {
            foreach (var point in DesktopCadBrepBoundaryPatch.List(_brepInput).Where(p => p.Node == SelectedBrepNode.Value))
            {
                // Interior points are labelled by their U and V values. Boundary points are
                // labelled by upper-cased side, localized jet name and index.
                var label = point.Side == "interior"
                    ? CadTexts.Format("Brep.Patch.Interior", point.U, point.V)
                    : CadTexts.Format("Brep.Patch.Boundary", point.Side.ToUpperInvariant(), CadTexts["Brep.Patch." + point.Jet], point.Index);
                BrepPatchPoints.Add(new NativeChoice<DesktopCadBrepPatchPoint>(point, label));
            }
        }
        // Selection falls back in order: the same address as before, then the "points" entry on
        // the previous side, then the first entry. When the list is empty, the selection becomes
        // null.
        SelectedBrepPatchPoint =
            BrepPatchPoints.FirstOrDefault(p => previous is not null && DesktopCadBrepBoundaryPatch.SameAddress(p.Value, previous)) ??
            BrepPatchPoints.FirstOrDefault(p => p.Value.Side == previous?.Side && p.Value.Jet == "points") ??
            BrepPatchPoints.FirstOrDefault();
        // Runs after the selection is settled, so the point fields match the restored choice.
        PopulateBrepPatchPointFields();
        OnPropertyChanged(nameof(HasBrepPatchPoints));
    }
}
