/*
 * Drives construction editing of a B-rep program: starting a new primitive, appending fixed-size
 * cut, union, shell and sketch-cut steps to the current source JSON, editing boundary-patch
 * points, and asynchronously inspecting edge continuity to draw curvature combs. Each edit
 * replaces or mutates `_brepInput`, increments `_brepInputGeneration`, cancels any in-flight
 * request and clears the edge list, so results computed for the old input are not applied. A
 * continuity report is shown only while it matches both the current source fingerprint and the
 * exact set of selected edges. Inspection shares `_brepCancellation` and `BrepBusy` with the other
 * evaluation paths, and only the request that still owns the token resets them.
 */
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using System.Numerics;
using System.Threading;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Evaluator used here only for continuity inspection; it receives the source JSON, the
    /// selection and the edge keys.
    /// </summary>
    private readonly IDesktopCadBrepEvaluator _brepEvaluator;
    private string? _brepLoadedFingerprint;
    private string? _brepLoadedSource;
    /// <summary>
    /// Token of the request currently in flight; edits call Cancel on it, and
    /// InspectBrepContinuityAsync installs its own and clears it only if still the owner.
    /// </summary>
    private CancellationTokenSource? _brepCancellation;

    [RelayCommand(CanExecute = nameof(CanSetBrepPatchOrder))]
    private void SetBrepPatchOrder(string order)
    {
        // The order must be exactly "0", "1" or "2"; `order[0] - '0'` then turns the character
        // into 0–2, e.g. "2" becomes 2.
        if (_brepInput is null || SelectedBrepPatchPoint is not { } point || !CanSetBrepPatchOrder || order is not ("0" or "1" or "2")) return;
        try
        {
            // A false result means nothing changed, so the input is not invalidated and the edges
            // are kept.
            if (!DesktopCadBrepBoundaryPatch.SetOrder(_brepInput, point.Value.Node, point.Value.Side, order[0] - '0')) return;
        }
        catch (InvalidDataException error)
        {
            // A rejected order is reported in the status; the input is left as it was and nothing
            // is invalidated.
            BrepStatus = BrepFailedText("", BrepFailureReason(error.Message));
            return;
        }
        // Changing the generation makes any request that captured the old value fail its
        // IsBrepRequestCurrent check, so it drops its result.
        _brepInputGeneration++;
        _brepCancellation?.Cancel();
        ClearBrepEdges();
        // The patch-point list is rebuilt because changing the order can change which points
        // exist.
        PopulateBrepPatchPoints();
        ApplyBrepCommand.NotifyCanExecuteChanged();
        ApplyBrepToolCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// Rebuilds the X, Y and Z fields for the selected patch point; Single throws if the list holds
    /// no matching node and side, or more than one.
    /// </summary>
    private void PopulateBrepPatchPointFields()
    {
        BrepPatchPointFields.Clear();
        if (_brepInput is null || SelectedBrepPatchPoint is not { } selected) return;
        var point = DesktopCadBrepBoundaryPatch.List(_brepInput).Single(point => point.Node == selected.Value.Node && point.Side == selected.Value.Side);
        for (var component = 0; component < 3; component++)
        {
            BrepPatchPointFields.Add(new BrepNumberField(
                "XYZ"[component].ToString(),
                $"Design.Brep.PatchPoint.{component}",
                "mm",
                component switch { 0 => point.Position.X, 1 => point.Position.Y, _ => point.Position.Z },
                value =>
                {
                    // The callback re-reads the selection when the value is edited instead of
                    // using the one captured when the fields were built.
                    if (_brepInput is null || SelectedBrepPatchPoint is not { } active) return;
                    DesktopCadBrepBoundaryPatch.SetPosition(_brepInput, active.Value.Node, active.Value.Side, component, value);
                    // Unlike a change of order, a position edit keeps the patch-point list and
                    // only invalidates the input and its edges.
                    _brepInputGeneration++;
                    _brepCancellation?.Cancel();
                    ClearBrepEdges();
                    ApplyBrepCommand.NotifyCanExecuteChanged();
                    ApplyBrepToolCommand.NotifyCanExecuteChanged();
                }));
        }
    }
    private DesktopCadBrepContinuityReport? _brepContinuity;
    private bool _showBrepCurvatureComb;
    private DesktopCadBrepSelection? _brepSelection;
    /// <summary>
    /// Returns the stored report only if its fingerprint equals the current source and its edge
    /// keys equal the selected ones as sorted sets; a report for edges {a, b} disappears as soon as
    /// c is also selected.
    /// </summary>
    private DesktopCadBrepContinuityReport? CurrentBrepContinuity =>
        CanInspectBrepContinuity
        && _brepContinuity is { } report
        && report.SourceFingerprint == CurrentBrepSource?.SourceFingerprint
        && report.Edges.Select(edge => edge.Key).Order().SequenceEqual(BrepEdges.Where(edge => edge.IsSelected).Select(edge => edge.Edge.Key).Order())
            ? report
            : null;
    public bool HasBrepContinuityDiagnostic => CurrentBrepContinuity is not null;
    public bool ShowBrepCurvatureComb
    {
        get => _showBrepCurvatureComb;
        set
        {
            if (SetProperty(ref _showBrepCurvatureComb, value))
            {
                OnPropertyChanged(nameof(BrepCurvatureCombVisuals));
            }
        }
    }
    public double BrepCurvatureCombGain
    {
        get => _brepCurvatureCombGain;
        set
        {
            // Values that are not finite or lie outside 1–10000 are dropped silently, with no
            // change notification.
            if (!double.IsFinite(value) || value is < 1 or > 10000)
            {
                return;
            }
            if (SetProperty(ref _brepCurvatureCombGain, value))
            {
                OnPropertyChanged(nameof(BrepCurvatureCombVisuals));
            }
        }
    }
    public IReadOnlyList<BrepCurvatureCombVisual> BrepCurvatureCombVisuals
    {
        get
        {
            // No comb is produced unless combs are enabled, a matching report exists and the
            // source records the transform it was built with.
            if (!ShowBrepCurvatureComb
                || CurrentBrepContinuity is not { } report
                || CurrentBrepSource is not { } source
                || source.BuiltTransform is not { } buildTransform)
            {
                return Array.Empty<BrepCurvatureCombVisual>();
            }
            var item = _session.Document.Objects.SingleOrDefault(x => x.Id == source.ObjectId);
            // A hidden or missing object, or a build transform that cannot be inverted, gives an
            // empty list.
            if (item is null || !item.IsVisible || !Matrix4x4.Invert(buildTransform.CreateMatrix(), out var inverseBuild))
            {
                return Array.Empty<BrepCurvatureCombVisual>();
            }
            // With System.Numerics row vectors, Transform applies the inverse build matrix first,
            // then the object's current transform, so teeth computed in build space follow later
            // moves of the object.
            var worldFromBuild = inverseBuild * item.Transform.CreateMatrix();
            return DesktopCadBrepContinuityComb.Create(report, BrepCurvatureCombGain)
                .Select(tooth => new BrepCurvatureCombVisual(
                    tooth.EdgeKey, tooth.SampleIndex, tooth.Side,
                    Vector3.Transform(new Vector3((float)tooth.Origin.X, (float)tooth.Origin.Y, (float)tooth.Origin.Z), worldFromBuild),
                    Vector3.Transform(new Vector3((float)tooth.Tip.X, (float)tooth.Tip.Y, (float)tooth.Tip.Z), worldFromBuild)))
                .ToArray();
        }
    }
    /// <summary>
    /// Raised after the report or the edge selection changes, because both derived properties
    /// depend on them.
    /// </summary>
    private void NotifyBrepComb()
    {
        OnPropertyChanged(nameof(HasBrepContinuityDiagnostic));
        OnPropertyChanged(nameof(BrepCurvatureCombVisuals));
    }

    /// <summary>
    /// A new primitive would discard the current input, so it is blocked while any sketch,
    /// parameter or draft text edit is pending.
    /// </summary>
    private bool CanCreateBrepPrimitive => IsBrepEditorOpen
        && !BrepBusy
        && !HasBrepRebinding
        && !HasPendingBrepSketch
        && !HasPendingBrepParameters
        && !_brepHasDraftText
        && BrepKernelAvailable;
    /// <summary>
    /// Keeps the body count within 256 after the append: cutPattern reserves 4 and the others 2. At
    /// 253 bodies cutBox is still allowed (253 ≤ 254) but cutPattern is not (253 &gt; 252).
    /// </summary>
    private bool CanAppendBrepConstruction(string operation) => CanQueryBrepEdges
        && CurrentBrepSource!.ReadProgram().CountLogicalBodies() <= 256 - (operation == "cutPattern" ? 4 : 2);
    /// <summary>
    /// A sketch cut needs a closed accepted sketch and at most 253 existing bodies.
    /// </summary>
    private bool CanAppendBrepSketchCut => CanQueryBrepEdges
        && HasBrepSketch
        && CurrentBrepSketchEdit.Accepted.Definition.Closed
        && CurrentBrepSource!.ReadProgram().CountLogicalBodies() <= 253;
    /// <summary>
    /// A shell needs a chosen face and leaves room for at least one more body below 256.
    /// </summary>
    private bool CanAppendBrepShell => CanQueryBrepEdges
        && HasCurrentBrepEdges
        && SelectedBrepShellFace is not null
        && CurrentBrepSource!.ReadProgram().CountLogicalBodies() < 256;

    [RelayCommand(CanExecute = nameof(CanCreateBrepPrimitive))]
    private void NewBrepPrimitive(string kind)
    {
        // Checked again at execution time, since a pending edit may have started after CanExecute
        // was last evaluated.
        if (HasPendingBrepParameters || HasPendingBrepSketch) return;
        // Maps the command parameter to a primitive kind; any other string throws
        // ArgumentOutOfRangeException.
        var primitive = kind switch
        {
            "cylinder" => DesktopCadBrepPrimitiveKind.Cylinder,
            "guidedRectLoft" => DesktopCadBrepPrimitiveKind.GuidedRectangle,
            "bezierPlate" => DesktopCadBrepPrimitiveKind.BezierPlate,
            "nurbsPlate" => DesktopCadBrepPrimitiveKind.NurbsPlate,
            "nurbsRuledShell" => DesktopCadBrepPrimitiveKind.NurbsRuledShell,
            "extendedSurfaceShell" => DesktopCadBrepPrimitiveKind.ExtendedSurfaceShell,
            "closedBoundaryShell" => DesktopCadBrepPrimitiveKind.ClosedBoundaryShell,
            "quadraticBoundaryShell" => DesktopCadBrepPrimitiveKind.QuadraticBoundaryShell,
            "trimmedSurfaceShell" => DesktopCadBrepPrimitiveKind.TrimmedSurfaceShell,
            "intersectedSurfaceShell" => DesktopCadBrepPrimitiveKind.IntersectedSurfaceShell,
            "arcRectSweep" => DesktopCadBrepPrimitiveKind.ArcRectangleSweep,
            "pathRectSweep" => DesktopCadBrepPrimitiveKind.PathRectangleSweep,
            "sketchExtrusion" => DesktopCadBrepPrimitiveKind.ConstrainedSketchExtrusion,
            "sketchLoft" => DesktopCadBrepPrimitiveKind.SketchLoft,
            "spatialSketchLoft" => DesktopCadBrepPrimitiveKind.SpatialSketchLoft,
            "spatialGuidedSketchLoft" => DesktopCadBrepPrimitiveKind.SpatialGuidedSketchLoft,
            "guidedSketchLoft" => DesktopCadBrepPrimitiveKind.GuidedSketchLoft,
            "independentGuidedSketchLoft" => DesktopCadBrepPrimitiveKind.IndependentGuidedSketchLoft,
            "projectedPlate" => DesktopCadBrepPrimitiveKind.ProjectedPlate,
            "surfaceWithCutSketch" => DesktopCadBrepPrimitiveKind.SurfaceWithCutSketch,
            "boundaryPatch" => DesktopCadBrepPrimitiveKind.BoundaryPatch,
            "faceRegionShell" => DesktopCadBrepPrimitiveKind.FaceRegionShell,
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
        // The new program is not bound to any document object, so the object id and the loaded
        // fingerprint and source are cleared along with the edges.
        _brepCancellation?.Cancel();
        _brepInputGeneration++;
        _brepObjectId = null;
        _brepLoadedFingerprint = null;
        _brepLoadedSource = null;
        ClearBrepEdges();
        _brepInput = JsonNode.Parse(DesktopCadBrepConstruction.Create(Guid.NewGuid(), Guid.NewGuid(), primitive))!.AsObject();
        SelectedBrepNode = null;
        PopulateBrepNodes();
        BrepStatus = CadTexts["Brep.NewReady"];
    }

    [RelayCommand(CanExecute = nameof(CanAppendBrepConstruction))]
    private void AppendBrepConstruction(string operation)
    {
        // Re-checked because the body count may have changed since CanExecute was last queried.
        if (!CanAppendBrepConstruction(operation) || CurrentBrepSource is null) return;
        // Each operation appends fixed geometry; cutPattern places one 8×8×50 box at two offsets,
        // 0 and 24 mm along X.
        var raw = operation switch
        {
            "cutBox" => DesktopCadBrepConstruction.AppendBox(CurrentBrepSource.SourceJson, false, new(-10, -10, -5), new(20, 20, 50)),
            "unionBox" => DesktopCadBrepConstruction.AppendBox(CurrentBrepSource.SourceJson, true, new(-12, -12, 2), new(24, 24, 2)),
            "cutCylinder" => DesktopCadBrepConstruction.AppendCylinderCut(CurrentBrepSource.SourceJson, new(30, 0, -5), 3, 50),
            "cutPattern" => DesktopCadBrepPattern.AppendBox(CurrentBrepSource.SourceJson, new(4, 8, -5), new(8, 8, 50), [new(0, 0, 0), new(24, 0, 0)]),
            _ => throw new ArgumentOutOfRangeException(nameof(operation))
        };
        PrepareBrepConstruction(raw, true);
    }

    [RelayCommand(CanExecute = nameof(CanAppendBrepShell))]
    private void AppendBrepShell()
    {
        if (!CanAppendBrepShell || CurrentBrepSource is null || _brepSelection is null || SelectedBrepShellFace is not { } face) return;
        // The shell thickness setting is passed negated.
        var raw = DesktopCadBrepConstruction.AppendShell(CurrentBrepSource.SourceJson, _brepSelection, face.Value, -BrepShellThickness);
        PrepareBrepConstruction(raw, false);
    }

    [RelayCommand(CanExecute = nameof(CanAppendBrepSketchCut))]
    private void AppendBrepSketchCut()
    {
        if (!CanAppendBrepSketchCut || CurrentBrepSource is null || SelectedBrepNode is not { } source) return;
        var raw = DesktopCadBrepConstruction.AppendSketchCut(CurrentBrepSource.SourceJson, source.Value, -10);
        PrepareBrepConstruction(raw, true);
    }

    /// <summary>
    /// Replaces the input with the appended program and rebuilds the node list; nothing is
    /// evaluated until the user applies it.
    /// </summary>
    private void PrepareBrepConstruction(string raw, bool toolBeforeOutput)
    {
        _brepInput = JsonNode.Parse(raw)!.AsObject();
        _brepInputGeneration++;
        ClearBrepEdges();
        SelectedBrepNode = null;
        PopulateBrepNodes();
        // When the tool step sits just before the output, the second-to-last node is selected so
        // its parameters can be edited; this needs at least two nodes or the index throws.
        if (toolBeforeOutput)
        {
            var output = BrepNodes;
            SelectedBrepNode = output[output.Count - 2];
        }
        BrepStatus = CadTexts["Brep.Construction.EditParameters"];
    }

    /// <summary>
    /// Refreshes the CanExecute state of every construction command after busy, source or selection
    /// state changes.
    /// </summary>
    private void NotifyBrepConstruction()
    {
        NewBrepBoxCommand.NotifyCanExecuteChanged();
        NewBrepPrimitiveCommand.NotifyCanExecuteChanged();
        AppendBrepConstructionCommand.NotifyCanExecuteChanged();
        AppendBrepShellCommand.NotifyCanExecuteChanged();
        AppendBrepSketchCutCommand.NotifyCanExecuteChanged();
        SetBrepPatchOrderCommand.NotifyCanExecuteChanged();
        NotifyBrepPathSweep();
    }
    /// <summary>
    /// Inspection accepts between 1 and 16 selected edges.
    /// </summary>
    private bool CanInspectBrepContinuity => CanQueryBrepEdges
        && HasCurrentBrepEdges
        && BrepEdges.Count(edge => edge.IsSelected) is >= 1 and <= 16;

    [RelayCommand(CanExecute = nameof(CanInspectBrepContinuity))]
    private async Task InspectBrepContinuityAsync()
    {
        if (!CanInspectBrepContinuity || CurrentBrepSource is not { } source || _brepSelection is not { } selection)
        {
            return;
        }
        // The keys are captured before the await, so later selection changes do not alter the
        // request; the report check then hides a result that no longer matches.
        var keys = BrepEdges.Where(edge => edge.IsSelected).Select(edge => edge.Edge.Key).ToArray();
        using var cancellation = new CancellationTokenSource();
        _brepCancellation = cancellation;
        // The generation captured here is compared after the await to detect edits made meanwhile.
        var generation = _brepInputGeneration;
        // The old report is cleared first so no stale comb is shown while the request runs.
        _brepContinuity = null;
        BrepBusy = true;
        BrepStatus = CadTexts["Brep.Working"];
        try
        {
            var report = await _brepEvaluator.InspectContinuityAsync(source.SourceJson, selection, keys, cancellation.Token);
            // An evaluator that returns after cancellation is treated as canceled, not as a
            // result.
            cancellation.Token.ThrowIfCancellationRequested();
            if (!IsBrepRequestCurrent(generation, source))
            {
                return;
            }
            // A report for a different source is turned into a failure, which the
            // InvalidDataException handler below turns into a status message.
            if (report.SourceFingerprint != source.SourceFingerprint)
            {
                throw new InvalidDataException("CONTINUITY_SOURCE_MISMATCH");
            }
            _brepContinuity = report;
            BrepStatus = CadTexts["Brep.Ready"];
        }
        catch (OperationCanceledException)
        {
            if (IsBrepRequestCurrent(generation, source)) BrepStatus = CadTexts["Brep.Canceled"];
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or InvalidDataException or JsonException or TimeoutException or NotSupportedException)
        {
            if (IsBrepRequestCurrent(generation, source)) BrepStatus = BrepFailedText("", BrepFailureReason(error.Message));
        }
        finally
        {
            // A newer request may have replaced the token, in which case it owns the busy flag and
            // the field, and they are left for it to reset.
            if (ReferenceEquals(_brepCancellation, cancellation))
            {
                _brepCancellation = null;
                BrepBusy = false;
            }
            // Edges are notified on every exit path so dependent commands and the comb refresh
            // after the request ends.
            NotifyBrepEdges();
        }
    }

    public bool HasBrepControlPoints => BrepControlPoints.Count > 0;
}
