/*
 * Helper objects for the B-rep editor in CadEditorViewModel, each capturing the values that a
 * field callback or a commit step needs later. AddField turns one parameter of a node's JSON into
 * a labelled BrepNumberField with a unit, range and step, and the callbacks route edits back
 * through SetBrepParameter. Every edit callback first checks that its captured input is still
 * _brepInput and that the same node or point is selected, so fields from an older build do
 * nothing. Point edits write into the JSON, bump _brepInputGeneration, cancel the running build
 * and clear the edges. The commit scopes compare that generation before applying a result, and the
 * continuity helpers turn per-edge samples into summary text.
 */
using Avalonia.Media.Imaging;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AvaloniaEdit.Document;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content.ViewModels;
using Brinelor.Desktop.Update.Contracts;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Units;
using TorviNia.Geometry;
using TorviNia.Importing;
using SkiaSharp;
using System.Security.Cryptography;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Numerics;
using System.Text.Json.Nodes;
using System.Threading;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private sealed partial class BrepParameterFieldScope
    {
        /// <summary>
        /// Builds the display name from the path's leading word plus any bracketed suffix, then
        /// picks the unit and range for the field. The result is appended to aktd.BrepFields, with
        /// a callback that writes the edited value back to the node identified by nodeId.
        /// </summary>
        internal void AddField(DesktopCadBrepParameter @field)
        {
            var path = @field.Path;
            // Only the text before the first '[' is used to look up names and ranges, so every
            // index of one array shares a single label key.
            var elements = path.Split('[')[0];
            var label = path.Contains('[') ? path[path.IndexOf('[')..] : "";
            // Three-component vectors show their index as an axis letter. For example, "origin[1]"
            // has the label "[1]", whose digit 1 picks 'Y', so the label becomes " Y".
            if (elements is "origin" or "size" or "displacement" or "axisOrigin" or "axisDirection"
                && label.Length == 3
                && label[1] is >= '0' and <= '2')
                label = " " + "XYZ"[label[1] - '0'];
            // For loftGuide offsets, indexes 0–3 become an axis letter and a number. Index 2 gives
            // "XY"[2/2] = 'Y' and 2%2+1 = 1, so the label is " Y1", while index 1 gives " X2".
            if (elements == "offsets"
                && node["kind"]?.GetValue<string>() == "loftGuide"
                && label.Length == 3
                && label[1] is >= '0' and <= '3')
                label = " " + "XY"[(label[1] - '0') / 2] +
                        ((label[1] - '0') % 2 + 1);
            // Degrees are shown as the ° sign and ratios get no unit. Any other unit string passes
            // through unchanged.
            var unit = @field.Unit == "degrees" ? "°" : @field.Unit == "ratio" ? "" : @field.Unit;
            // Selects the prefix of the text key for the default name, so the same leading word
            // can have different wording per node kind.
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
                // Splitting on brackets and dots leaves the words and indexes as alternating
                // tokens. A path like "a[0].b[2].c[1]" gives tokens 1, 3 and 5 as "0", "2" and
                // "1", which shows as vertex 1, 3, V. int.Parse throws if those tokens are not
                // numbers.
                var index = path.Split(['[', ']', '.'], StringSplitOptions.RemoveEmptyEntries);
                name = aktd.CadTexts.Format("Brep.Trim.Vertex",
                    int.Parse(index[1], CultureInfo.InvariantCulture) + 1,
                    int.Parse(index[3], CultureInfo.InvariantCulture) + 1,
                    index[5] == "0" ? "U" : "V");
            }
            else if (node["kind"]?.GetValue<string>() == "sketchChamfer" && elements == "distances")
            {
                // Uses the single index digit, shifted to count from 1, so "[0]" is shown as
                // corner 1.
                name = aktd.CadTexts.Format("Brep.SketchCorner.Distance", label[1] - '0' + 1);
            }
            else if (node["kind"]?.GetValue<string>() == "cornerSetback")
            {
                // The label's index digit picks one edge pair: 0 is "1–2", 1 is "1–3" and 2 is
                // "2–3". Any other digit is out of range for that array.
                name = elements == "cornerRadius"
                    ? aktd.CadTexts["Brep.CornerSetback.Radius"]
                    : aktd.CadTexts.Format(
                        elements == "radii" ? "Brep.CornerSetback.EdgeRadius" : "Brep.CornerSetback.Distance",
                        new[] { "1–2", "1–3", "2–3" }[label[1] - '0']);
            }
            else if (node["kind"]?.GetValue<string>() == "arcRectSweep" && node["version"].GetValue<int>() == 2
                && elements is "widths" or "heights" or "twists")
                name = aktd.CadTexts[$"Brep.Arc.Field.{elements}"] + label;
            else if (node["kind"]?.GetValue<string>() == "revolveProfile" && elements == "angle")
                name = aktd.CadTexts["Brep.Revolve.Field.angle"];
            else if (node["kind"]?.GetValue<string>() == "localTrimPatch")
                name = aktd.CadTexts.Format("Brep.LocalTrim.Displacement",
                    int.Parse(path.AsSpan(6, path.IndexOf(']') - 6), CultureInfo.InvariantCulture) + 1);
            else if (node["kind"]?.GetValue<string>() == "externalSolid")
            {
                // The metadata is keyed by the path with its "programParams." prefix removed. When
                // the metadata has no label, that bare key is used as the name.
                var metadata = node["parameters"]?["programParamMeta"]?[path["programParams.".Length..]];
                var parameter = (string?)metadata?["label"] ?? path["programParams.".Length..];
                name = parameter;
            }
            else
                name = aktd.CadTexts[domain + elements] + label;
            // External program parameters take their type, range and notes from programParamMeta,
            // and they return before the generic range rules below.
            if (node["kind"]?.GetValue<string>() == "externalSolid")
            {
                var metadata = node["parameters"]?["programParamMeta"]?[path["programParams.".Length..]];
                var programType = (string?)metadata?["type"] ?? "number";
                var minimum = metadata?["min"]?.GetValue<double>();
                var maximum = metadata?["max"]?.GetValue<double>();
                var reason = ((string?)metadata?["range_reason"] ?? "").Trim();
                // The range note appears only when both min and max are present and the type is
                // not bool. For example, min 0, max 10 and unit "mm" pass Num(0), Num(10) and "
                // mm" to the Range text, and the RangeReason text also receives the trimmed
                // reason.
                var tip = minimum is double minValue && maximum is double maxValue && programType != "bool"
                    ? reason.Length > 0
                        ? string.Format(aktd.CadTexts["Brep.Program.RangeReason"], Num(minValue), Num(maxValue), unit.Length > 0 ? " " + unit : "", reason)
                        : string.Format(aktd.CadTexts["Brep.Program.Range"], Num(minValue), Num(maxValue), unit.Length > 0 ? " " + unit : "")
                    : "";
                // A non-empty basis is added on its own line after any range note, or becomes the
                // whole note when there is none.
                var basis = ((string?)metadata?["basis"] ?? "").Trim();
                if (basis.Length > 0)
                    tip = (tip.Length > 0 ? tip + "\n" : "") +
                        string.Format(aktd.CadTexts["Brep.Program.Basis"], basis);
                var name2 = path;
                // unit2 keeps the raw unit ("degrees" rather than "°") because the Step rule below
                // compares against the raw names.
                var unit2 = @field.Unit;
                aktd.BrepFields.Add(new BrepNumberField(name,
                        $"Design.Brep.Parameter.{instance}.{path}",
                        programType == "bool" ? "" : unit, aktd._brepParameterEdit.Value(@field),
                        changed =>
                        {
                            // Drops the edit when the input has been replaced or another node is
                            // selected since this field was built, so a stale field cannot write
                            // into the wrong JSON.
                            if (input != aktd._brepInput || aktd.SelectedBrepNode?.Value != nodeId) return;
                            aktd.SetBrepParameter(nodeId, name2, changed);
                        })
                { IsToggle = programType == "bool", Minimum = programType == "bool" ? 0 : minimum ?? -10000, Maximum = programType == "bool" ? 1 : maximum ?? 10000, Note = tip, DecimalPlaces = programType is "int" or "bool" ? 0 : 4, Step = programType is "int" or "bool" || unit2 is "mm" or "degrees" ? 1 : Stencil2DBridgeWidthStep });
                return;
            }
            // Generic fields default to the range −10000 to 10000 with 4 decimal places.
            aktd.BrepFields.Add(new BrepNumberField(name,
                $"Design.Brep.Parameter.{instance}.{path}", unit,
                aktd._brepParameterEdit.Value(@field), changed =>
                {
                    if (input != aktd._brepInput || aktd.SelectedBrepNode?.Value != nodeId) return;
                    aktd.SetBrepParameter(nodeId, path, changed);
                })
            {
                // A tolerance field is bounded below by SplitCollarAxisRotationTolerance and above
                // by the input's current "tolerance" value, with 9 decimal places and a step of
                // 1e‑7. Positive and negative distances run from 0.0001 to 1000, and
                // localTrimPatch values from −16 to 16.
                Minimum = elements == "tolerance" ? SplitCollarAxisRotationTolerance : elements is "positiveDistance" or "negativeDistance" ? .0001 : node["kind"]?.GetValue<string>() == "localTrimPatch" ? -16 : -10000,
                Maximum = elements == "tolerance" ? input["tolerance"].GetValue<double>() : elements is "positiveDistance" or "negativeDistance" ? 1000 : node["kind"]?.GetValue<string>() == "localTrimPatch" ? 16 : 10000,
                DecimalPlaces = elements == "tolerance" ? 9 : 4,
                Step = elements == "tolerance" ? 1e-7 : Stencil2DBridgeWidthStep
            });
        }
    }
    /// <summary>
    /// A callback object that writes a value to one fixed path, using the same stale-input and
    /// selection guard as the lambdas in AddField.
    /// </summary>
    private sealed class BrepParameterPathScope
    {
        public string path;
        public BrepParameterFieldScope scope;

        internal void SetPath(double changed)
        {
            if (scope.input != scope.aktd._brepInput
                || scope.aktd.SelectedBrepNode?.Value != scope.nodeId) return;
            scope.aktd.SetBrepParameter(scope.nodeId, path, changed);
        }
    }
    /// <summary>
    /// Like BrepParameterPathScope, but sends the value to its own name field as the parameter
    /// path. It takes its input, node and owner from the parent scope.
    /// </summary>
    private sealed class BrepParameterNameScope
    {
        public string name;
        public BrepParameterPathScope pathScope;

        internal void SetName(double changed)
        {
            if (pathScope.scope.input != pathScope.scope.aktd._brepInput
                || pathScope.scope.aktd.SelectedBrepNode?.Value != pathScope.scope.nodeId) return;
            pathScope.scope.aktd.SetBrepParameter(pathScope.scope.nodeId, name, changed);
        }
    }
    /// <summary>
    /// Carries a finished build result to the UI. Commit throws OperationCanceledException when the
    /// token was cancelled, the editor has closed, or the input generation has moved on since the
    /// build started.
    /// </summary>
    private sealed class BrepResultCommitScope
    {
        public CadEditorViewModel owner;
        public CancellationTokenSource cancellation;
        public long generation;
        public CadBrepEditTicket ticket;
        public string raw;
        public Guid objectId;
        public DesktopCadBrepResult result;
        public JsonObject input;

        internal bool MatchesObject(CadBrepObjectSource x) =>
            x.ObjectId == objectId;

        internal void Commit()
        {
            cancellation.Token.ThrowIfCancellationRequested();
            // Any edit after the build started has incremented _brepInputGeneration, so an older
            // result is rejected here rather than overwriting newer input.
            if (!owner.IsBrepEditorOpen || generation != owner._brepInputGeneration)
                throw new OperationCanceledException(cancellation.Token);
            // The session commit runs first, and only then are the loaded id, fingerprint, source
            // and input replaced. Nodes and edges are refreshed last.
            owner._session.CommitBrepResult(ticket, raw, result,
                owner.CadTexts["Brep.PartName"], null);
            owner._brepObjectId = ticket.ObjectId;
            owner._brepLoadedFingerprint = result.SourceFingerprint;
            owner._brepLoadedSource = raw;
            owner._brepInput = input;
            owner.PopulateBrepNodes();
            owner.BrepStatus = owner.CadTexts["Brep.Ready"];
            owner.SetBrepEdges(result.Selection);
        }
    }
    /// <summary>
    /// Matches a JSON node whose "id" equals nodeId. A null node or a missing id compares as null,
    /// so it matches only when nodeId is null too.
    /// </summary>
    private sealed class BrepNodeIdScope
    {
        public string nodeId;

        internal bool Matches(JsonNode n) =>
            n?["id"]?.GetValue<string>() == nodeId;
    }
    /// <summary>
    /// Records a failed build. Unlike the result commit, a stale failure is ignored silently
    /// instead of throwing.
    /// </summary>
    private sealed class BrepFailureCommitScope
    {
        public CadEditorViewModel owner;
        public long generation;
        public CadBrepEditTicket ticket;
        public string raw;
        public CadBrepBuildError error;
        public Func<CadBrepObjectSource, bool> matchTicketObject;

        internal void CommitFailure()
        {
            if (!owner.IsBrepEditorOpen || generation != owner._brepInputGeneration) return;
            owner._session.CommitBrepFailure(ticket, raw, error, null);
            // The fingerprint comes from the session source whose ObjectId matches the ticket, or
            // is null when none does. SingleOrDefault throws if more than one matches.
            owner._brepLoadedFingerprint =
                owner._session.Document.Brep?.Sources
                    .SingleOrDefault(matchTicketObject ??= MatchesTicketObject)?.SourceFingerprint;
            owner._brepLoadedSource = raw;
            // Re-parses the raw source into a new JsonObject, so raw must be a JSON object. Fields
            // bound to the old input then fail their input check.
            owner._brepInput = JsonNode.Parse(raw)!.AsObject();
            owner.PopulateBrepNodes();
            owner.ClearBrepEdges();
        }

        internal bool MatchesTicketObject(CadBrepObjectSource x) => x.ObjectId == ticket.ObjectId;
    }
    /// <summary>
    /// Shared state for editing one boundary patch point. Points are matched by address with
    /// DesktopCadBrepBoundaryPatch.SameAddress.
    /// </summary>
    private sealed class BrepPatchPointScope
    {
        public NativeChoice<DesktopCadBrepPatchPoint> selected;
        public JsonObject input;
        public CadEditorViewModel owner;
        public DesktopCadBrepPatchPoint point;
        public Func<DesktopCadBrepPatchPoint, bool> matchPoint;

        internal bool MatchesSelected(DesktopCadBrepPatchPoint p) =>
            DesktopCadBrepBoundaryPatch.SameAddress(p, selected.Value);

        internal bool MatchesPoint(DesktopCadBrepPatchPoint p) =>
            DesktopCadBrepBoundaryPatch.SameAddress(p, point);
    }
    private sealed class BrepPatchComponentScope
    {
        public int component;
        public BrepPatchPointScope pointScope;

        /// <summary>
        /// Changes one axis of the patch point: component 0, 1 or 2 picks X, Y or Z. For example,
        /// changing component 1 to 5 turns (1, 2, 3) into (1, 5, 3).
        /// </summary>
        internal void SetComponent(double changed)
        {
            if (pointScope.input != pointScope.owner._brepInput
                || pointScope.selected != pointScope.owner.SelectedBrepPatchPoint
                || pointScope.owner.SelectedBrepNode?.Value != pointScope.point.Node) return;
            // Looks the point up again in the current input. Single throws unless exactly one
            // point has that address.
            var original = DesktopCadBrepBoundaryPatch.List(pointScope.input).Single(pointScope.matchPoint ??= p =>
                DesktopCadBrepBoundaryPatch.SameAddress(p, pointScope.point)).Position;
            var updated = new CadVector3(
                component == 0 ? changed : original.X,
                component == 1 ? changed : original.Y,
                component == 2 ? changed : original.Z);
            // An unchanged value returns early, so the generation is not bumped and the running
            // build is not cancelled.
            if (updated == original) return;
            DesktopCadBrepBoundaryPatch.SetValue(pointScope.input, pointScope.point, updated);
            // Bumping the generation makes any in-flight result stale, and cancelling stops that
            // build. The cleared edges and refreshed Apply commands then reflect the pending edit.
            pointScope.owner._brepInputGeneration++;
            pointScope.owner._brepCancellation?.Cancel();
            pointScope.owner.ClearBrepEdges();
            pointScope.owner.ApplyBrepCommand.NotifyCanExecuteChanged();
            pointScope.owner.ApplyBrepToolCommand.NotifyCanExecuteChanged();
        }
    }
    /// <summary>
    /// Geometry helpers for one assembly part. They share the part scope's cancellation token and
    /// map local coordinates through the part's rigid pose into scene space.
    /// </summary>
    private sealed class AssemblyPartGeometryScope
    {
        public DesktopAssemblyPartMesh geometry;
        public CadAssembly assembly;
        public CadRigidPose pose;
        public AssemblyPartScope partScope;
        public Func<CadVector3, Vector3> toPoint;
        public Func<CadVector3, Vector3> toDirection;

        internal IReadOnlyList<AssemblyCylinderSurface> InspectCylinders() =>
            DesktopAssemblyCylinderRecognition.Inspect(geometry.LocalMesh, partScope.token);
        internal IReadOnlyList<CadTopologySelectionCandidate> InspectConvexSelections() =>
            CadAdvancedMeshModifier.InspectConvexSelections(
                geometry.LocalMesh, partScope.part.Id, partScope.token);
        /// <summary>
        /// Finds the occurrence whose Id equals the part's Id and compares its DefinitionId with
        /// the definition's Id. Single throws unless exactly one occurrence has that Id.
        /// </summary>
        internal bool MatchesDefinition(CadPartDefinition d) =>
            d.Id == assembly.Occurrences.Single(partScope.matchOccurrence ??= p =>
                p.Id == partScope.part.Id).DefinitionId;
        internal Vector3 ToPoint(CadVector3 p) => CadEditorViewModel.ToScenePoint(pose.Point(p));
        internal Vector3 ToDirection(CadVector3 p) => CadEditorViewModel.ToSceneDirection(pose.Direction(p));
    }
    private sealed class BrepContinuityEdgeScope
    {
        public DesktopCadBrepContinuityEdge edge;

        internal bool MatchesEdge(BrepEdgeChoice e) =>
            e.Edge.Key == edge.Key;

        /// <summary>
        /// Combines the state of every sample on the edge: any Violated wins, then an empty edge or
        /// any NotMeasured gives NotMeasured, and otherwise the result is Satisfied. For example,
        /// [Satisfied, NotMeasured] gives NotMeasured, and the state name completes the text key.
        /// </summary>
        internal string SampleState(Func<CadSurfaceContinuitySample, CadSurfaceCheckState> read, ref BrepContinuitySummary a)
        {
            var states = edge.Points.Select(p => read(p.Measurement)).ToArray();
            var state = states.Contains(CadSurfaceCheckState.Violated)
                ? CadSurfaceCheckState.Violated
                : states.Length == 0 || states.Contains(CadSurfaceCheckState.NotMeasured)
                    ? CadSurfaceCheckState.NotMeasured
                    : CadSurfaceCheckState.Satisfied;
            return a.owner.CadTexts[$"Brep.Continuity.Sample{state}"];
        }

        /// <summary>
        /// Appends a line about the sample with the largest finite value. OrderByDescending keeps
        /// the original order for ties, so the first of several equal maximum samples is chosen.
        /// </summary>
        internal void AppendWorstSample(string metric, string unit,
            Func<CadSurfaceContinuitySample, double?> read, ref BrepContinuitySummary a)
        {
            var worst = edge.Points
                .Where(p => read(p.Measurement) is { } v && double.IsFinite(v))
                .OrderByDescending(p => read(p.Measurement)).FirstOrDefault();
            // Nothing is appended when no sample has a finite value, when the chosen point has no
            // First data, or when its arc length or any position coordinate is not finite.
            if (worst?.First is not { } jet
                || !double.IsFinite(worst.ArcLength)
                || new[] { jet.Position.X, jet.Position.Y, jet.Position.Z }
                    .Any(v => !double.IsFinite(v))) return;
            // a is passed by ref, so this text is added to the caller's summary.
            a.summary += "\n" + a.owner.CadTexts.Format("Brep.Continuity.WorstSample",
                metric, CadEditorViewModel.FormatMeasurement(worst.ArcLength),
                CadEditorViewModel.FormatMeasurement(jet.Position.X),
                CadEditorViewModel.FormatMeasurement(jet.Position.Y),
                CadEditorViewModel.FormatMeasurement(jet.Position.Z),
                CadEditorViewModel.FormatMeasurement(read(worst.Measurement)!.Value), unit);
        }
    }
    private sealed class BrepContinuityStateReader
    {
        public Func<CadSurfaceContinuitySample, CadSurfaceCheckState> read;

        internal CadSurfaceCheckState Read(DesktopCadBrepContinuityPoint p) =>
            read(p.Measurement);
    }
    /// <summary>
    /// HasFiniteValue rejects null, NaN and infinite readings.
    /// </summary>
    private sealed class BrepContinuityValueReader
    {
        public Func<CadSurfaceContinuitySample, double?> read;

        internal bool HasFiniteValue(DesktopCadBrepContinuityPoint p) =>
            read(p.Measurement) is { } v && double.IsFinite(v);

        internal double? Read(DesktopCadBrepContinuityPoint p) =>
            read(p.Measurement);
    }
    /// <summary>
    /// Shared state for editing one control point. Points are matched by node plus U and V indexes.
    /// </summary>
    private sealed class BrepControlPointScope
    {
        public NativeChoice<DesktopCadBrepControlPoint> selected;
        public DesktopCadBrepControlPoint point;
        public JsonObject input;
        public CadEditorViewModel owner;
        public bool localRegion;
        public Func<DesktopCadBrepControlPoint, bool> matchPoint;

        internal bool MatchesSelected(DesktopCadBrepControlPoint x) =>
            x.Node == selected.Value.Node && x.U == selected.Value.U && x.V == selected.Value.V;

        internal bool MatchesNode(JsonNode n) =>
            n["id"].GetValue<string>() == point.Node;

        internal bool MatchesPoint(DesktopCadBrepControlPoint x) =>
            x.Node == point.Node && x.U == point.U && x.V == point.V;

        internal bool MatchesPointNode(JsonNode n) =>
            n["id"].GetValue<string>() == point.Node;

        /// <summary>
        /// Sets the weight of the control point after the same stale-input and selection guard used
        /// for positions. An equal weight returns early without bumping the generation.
        /// </summary>
        internal void SetWeight(double changed)
        {
            if (input != owner._brepInput
                || selected != owner.SelectedBrepControlPoint
                || owner.SelectedBrepNode?.Value != point.Node) return;
            if (DesktopCadBrepControlPoints.ReadWeight(input, point.Node, point.U, point.V) ==
                changed) return;
            try
            {
                DesktopCadBrepControlPoints.SetWeight(input, point.Node, point.U, point.V, changed);
            }
            catch (InvalidDataException e)
            {
                owner.BrepStatus = owner.BrepFailedText("",
                    owner.BrepFailureReason(e.Message));
                return;
            }
            owner._brepInputGeneration++;
            owner._brepCancellation?.Cancel();
            owner.ClearBrepEdges();
            owner.ApplyBrepCommand.NotifyCanExecuteChanged();
            owner.ApplyBrepToolCommand.NotifyCanExecuteChanged();
        }
    }
    private sealed class BrepControlPointComponentScope
    {
        public int component;
        public BrepControlPointScope pointScope;

        /// <summary>
        /// Changes one axis of a control point, rebuilding the vector from the point's current
        /// position in the input.
        /// </summary>
        internal void SetComponent(double changed)
        {
            if (pointScope.input != pointScope.owner._brepInput
                || pointScope.selected != pointScope.owner.SelectedBrepControlPoint
                || pointScope.owner.SelectedBrepNode?.Value != pointScope.point.Node) return;
            var original = EditableBrepPoints(pointScope.input).Single(pointScope.matchPoint ??= x =>
                x.Node == pointScope.point.Node && x.U == pointScope.point.U && x.V == pointScope.point.V).Position;
            var updated = new CadVector3(
                component == 0 ? changed : original.X,
                component == 1 ? changed : original.Y,
                component == 2 ? changed : original.Z);
            if (updated == original) return;
            try
            {
                // In a local region only the edited value is written, as a height. Otherwise the
                // whole updated vector replaces the point's position.
                if (pointScope.localRegion)
                    DesktopCadBrepRegionControlPoints.SetHeight(
                        pointScope.input, pointScope.point.Node, pointScope.point.U, pointScope.point.V, changed);
                else
                    DesktopCadBrepControlPoints.SetValue(
                        pointScope.input, pointScope.point.Node, pointScope.point.U, pointScope.point.V, updated);
            }
            catch (InvalidDataException e)
            {
                pointScope.owner.BrepStatus = pointScope.owner.BrepFailedText("",
                    pointScope.owner.BrepFailureReason(e.Message));
                return;
            }
            // Runs only after a successful write. It invalidates any running build and refreshes
            // the Apply commands, the same sequence as the patch point edit.
            pointScope.owner._brepInputGeneration++;
            pointScope.owner._brepCancellation?.Cancel();
            pointScope.owner.ClearBrepEdges();
            pointScope.owner.ApplyBrepCommand.NotifyCanExecuteChanged();
            pointScope.owner.ApplyBrepToolCommand.NotifyCanExecuteChanged();
        }
    }
}
