/*
 * Maintains the B-rep edge and face pick lists for the CAD editor and runs a thickness inspection
 * over faces the user has chosen. SetBrepEdges rebuilds the edge, shell-face and round-face lists
 * from a selection catalog, and ClearBrepEdges empties them along with every piece of state that
 * depends on them. Faces are registered into outer and inner scopes, EngineeringRequest turns
 * those scopes and the current settings into a request, and InspectBrepEngineeringAsync runs it in
 * the background. Results are dropped once a generation counter or the input generation has moved
 * on, and they are only drawn or summarized while the report's fingerprint matches the current
 * source. Every change reaches the view through NotifyBrepEdges and NotifyBrepEngineering.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private void SetBrepEdges(DesktopCadBrepSelection? catalog)
    {
        // Clearing comes first so that a null catalog still leaves every list and every piece of
        // dependent state empty.
        ClearBrepEdges();
        _brepSelection = catalog;
        if (catalog is null) return;
        _brepOffsetFaceNumbers.Clear();
        // Numbers offset faces per instance: each new (Instance, Role) key gets the count of keys
        // already held for that instance plus one. For example, two offset faces on one instance
        // get 1 and then 2.
        foreach (var face in catalog.Edges.Where(x => x.Selectable).SelectMany(x => x.Faces).Distinct().Where(x => x.Role.StartsWith("Offset-", StringComparison.Ordinal)))
            _brepOffsetFaceNumbers[(face.Instance, face.Role)] = _brepOffsetFaceNumbers.Keys.Count(k => k.Instance == face.Instance) + 1;
        // Only selectable edges are listed. Each label joins the descriptions of the edge's faces
        // with a double arrow.
        foreach (var edge in catalog.Edges.Where(x => x.Selectable))
            BrepEdges.Add(new BrepEdgeChoice(edge, string.Join(" ↔ ", edge.Faces.Select(DescribeBrepRoundFace)), BrepSelectionChanged));
        // Both face lists get the same distinct faces, taken from selectable edges only. A face
        // that sits only on non-selectable edges is never offered.
        foreach (var face in catalog.Edges.Where(x => x.Selectable).SelectMany(x => x.Faces).Distinct())
        {
            BrepShellFaces.Add(new(face, DescribeBrepRoundFace(face)));
            BrepRoundFaces.Add(new(face, DescribeBrepRoundFace(face)));
        }
        // The coverage text reports three counts: listed edges, edges the catalog could not
        // represent, and edges that are present but not selectable.
        BrepEdgeCoverage = CadTexts.Format(
            "Brep.Edges.Coverage",
            BrepEdges.Count,
            catalog.UnrepresentedEdgeCount,
            catalog.Edges.Count(x => !x.Selectable));
        // The selection order is synced only after the lists are rebuilt, because it is checked
        // against the new rows.
        SyncBrepEdgeSelectionOrder();
        NotifyBrepEdges();
    }

    private void ClearBrepEdges()
    {
        // The dependent state is cleared before the lists, so no trim, scope or rebinding can keep
        // pointing at faces that are gone.
        ClearBrepLocalTrim();
        ClearBrepEngineeringScope();
        ClearBrepRebinding();
        _brepContinuity = null;
        _brepSurfaceDiagnostic = null;
        SelectedBrepDiagnosticFace = null;
        _brepSelection = null;
        BrepEdges.Clear(); BrepShellFaces.Clear(); BrepRoundFaces.Clear();
        SelectedBrepShellFace = null; SelectedBrepRoundFirst = null; SelectedBrepRoundMiddle = null; SelectedBrepRoundLast = null;
        BrepEdgeCoverage = "";
        _brepEdgeSelectionOrder.Clear();
        SyncBrepEdgeSelectionOrder();
        // The fillet controls are repopulated from the lists, which are now empty.
        PopulateBrepFilletControls();
        NotifyBrepEdges();
    }

    /// <summary>
    /// The length is added only for a measured edge that has a value, with at most two decimals.
    /// For example, 12.5 shows as 12.5 and 3 shows as 3; any other edge keeps its plain label.
    /// </summary>
    private string DescribeBrepEdgeForPick(BrepEdgeChoice row) => row.Edge.Measurement is { Status: "Measured", Length: { } length }
        ? CadTexts.Format("Brep.Pick.EdgeLabel", row.Label, length.ToString("0.##")) : row.Label;

    /// <summary>
    /// Central fan-out after any edge-list change: it refreshes every B-rep tool's bindings and
    /// command states.
    /// </summary>
    private void NotifyBrepEdges()
    {
        NotifyBrepEngineering();
        NotifyBrepPick();
        OnPropertyChanged(nameof(CanQueryBrepEdges));
        OnPropertyChanged(nameof(BrepEdgeVisuals));
        OnPropertyChanged(nameof(BrepEdgeMeasurement));
        OnPropertyChanged(nameof(BrepEdgeMeasurementReading));
        OnPropertyChanged(nameof(ShowBrepEdgeQuery));
        OnPropertyChanged(nameof(ShowBrepEdgeCoverage));
        OnPropertyChanged(nameof(IsBrepFaceSelectionPage));
        OnPropertyChanged(nameof(ShowBrepSelectionCard));
        InspectBrepContinuityCommand.NotifyCanExecuteChanged();
        NotifyBrepComb();
        NotifyBrepSurfaceDiagnostic();
        LoadBrepEdgesCommand.NotifyCanExecuteChanged();
        CreateBrepEdgeFeatureCommand.NotifyCanExecuteChanged();
        NotifyBrepRebinding();
        NotifyBrepConstruction();
        NotifyBrepLoft();
        NotifyBrepSurfaceAssembly();
        NotifyBrepDatum();
        NotifyBrepPattern();
        NotifyBrepFilletControls();
        NotifyBrepVariableFillet();
        NotifyBrepFaceRound();
        NotifyBrepSketchCorner();
        ApplyBrepToolCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The face must still be among the current shell faces, so a selection left over from an
    /// earlier catalog cannot be registered.
    /// </summary>
    private bool CanRegisterBrepEngineeringFace => CanQueryBrepEdges && HasCurrentBrepEdges &&
        SelectedBrepEngineeringFace is { } face && BrepShellFaces.Contains(face);

    /// <summary>
    /// Each scope needs 1 to 16 faces. The thickness must be finite and lie between .001 and 10000,
    /// and the offset must be finite with a magnitude of at most 10000. The direction and axis must
    /// come from the offered lists, and every scoped face value must still match a current shell
    /// face.
    /// </summary>
    private bool CanInspectBrepEngineering
        => CanQueryBrepEdges && HasCurrentBrepEdges && _brepEngineeringOuter.Count is >= 1 and <= 16 &&
            _brepEngineeringInner.Count is >= 1 and <= 16 &&
            double.IsFinite(BrepMinimumThickness) && BrepMinimumThickness is >= .001 and <= 10000 &&
            double.IsFinite(BrepSectionOffset) && Math.Abs(BrepSectionOffset) <= 10000 &&
            BrepThicknessDirections.Contains(BrepThicknessDirection) && BrepSectionAxes.Contains(BrepSectionAxis) &&
            _brepEngineeringOuter.Concat(_brepEngineeringInner).All(f => BrepShellFaces.Any(p => p.Value == f.Value));

    public IReadOnlyList<BrepEngineeringVisual> BrepEngineeringVisuals
    {
        get
        {
            // Nothing is drawn unless the report matches the current source fingerprint, the part
            // exists and is visible, and the built transform can be inverted.
            if (!CanInspectBrepEngineering || _brepEngineeringInspection?.Engineering is not { } report ||
                CurrentBrepSource is not { } source || source.BuiltTransform is not { } transform ||
                report.SourceFingerprint != source.SourceFingerprint ||
                _session.Document.Objects.SingleOrDefault(x => x.Id == source.ObjectId) is not { IsVisible: true } target ||
                !Matrix4x4.Invert(transform.CreateMatrix(), out var toPreview))
            {
                return Array.Empty<BrepEngineeringVisual>();
            }
            // With the row-vector matrices of System.Numerics, points first undo the built body
            // transform and then take the part's current transform.
            var actualToPreview = toPreview * target.Transform.CreateMatrix();
            var data = report.ReadData();
            var visuals = new List<BrepEngineeringVisual>();
            // The section is optional; its edges are drawn only when the report holds an object
            // there.
            if (data.GetProperty("section") is { ValueKind: JsonValueKind.Object } section)
            {
                foreach (var edge in section.GetProperty("edges").EnumerateArray())
                    visuals.Add(new(source.ObjectId, source.SourceFingerprint,
                        edge.GetProperty("displayPolyline").EnumerateArray().Select(Point).ToArray()));
            }
            // Only the three witnesses with the smallest upper bound are drawn, each as a
            // two-point segment with the flag set.
            foreach (var witness in data.GetProperty("witnesses").EnumerateArray()
                .OrderBy(p => p.GetProperty("upperBound").GetDouble()).Take(3))
            {
                visuals.Add(new(source.ObjectId, source.SourceFingerprint,
                    new[] { Point(witness.GetProperty("start")), Point(witness.GetProperty("end")) }, true));
            }
            return visuals;

            Vector3 Point(JsonElement point)
            {
                // Reads the first three numbers of a JSON array as x, y and z, narrowed to float.
                var p = point.EnumerateArray().Select(v => (float)v.GetDouble()).ToArray();
                return Vector3.Transform(new(p[0], p[1], p[2]), actualToPreview);
            }
        }
    }

    public string BrepEngineeringSummary
    {
        get
        {
            // The same fingerprint guard as the visuals, so an outdated report yields an empty
            // summary.
            if (!CanInspectBrepEngineering || _brepEngineeringInspection?.Engineering is not { } report ||
                report.SourceFingerprint != CurrentBrepSource?.SourceFingerprint)
                return "";
            var data = report.ReadData();
            var status = CadTexts["Brep.Engineering." + report.Status];
            // The lower bound may be absent, in which case a dash is shown.
            var lowerBound = data.TryGetProperty("lowerBound", out var lower) ? FormatBrepNumber(lower.GetDouble()) : "—";
            var witnesses = data.GetProperty("witnesses").EnumerateArray().ToArray();
            var result = CadTexts.Format("Brep.Engineering.Result", status, FormatBrepNumber(report.MinimumThickness),
                lowerBound, data.GetProperty("pairs").GetArrayLength(), witnesses.Length);
            // The same three lowest-bound witnesses as the visuals, each listed with its length
            // and its end points.
            foreach (var witness in witnesses
                .OrderBy(p => p.GetProperty("upperBound").GetDouble()).Take(3))
            {
                result += "\n" + CadTexts.Format("Brep.Engineering.Path", FormatBrepNumber(witness.GetProperty("length").GetDouble()),
                    string.Join(", ", witness.GetProperty("start").EnumerateArray().Select(p => FormatBrepNumber(p.GetDouble()))),
                    string.Join(", ", witness.GetProperty("end").EnumerateArray().Select(p => FormatBrepNumber(p.GetDouble()))));
            }
            if (data.GetProperty("section") is { ValueKind: not JsonValueKind.Null } section)
                result += "\n" + CadTexts.Format("Brep.Engineering.SectionResult", section.GetProperty("edges").GetArrayLength());
            // Expects exactly one self-intersection finding in the inspection; its verdict fills
            // the limits line.
            var verdict = _brepEngineeringInspection.Inspection.Findings
                .Single(f => f.Id == "preview-self-intersection").Verdict;
            return result + "\n" + CadTexts.Format("Brep.Engineering.Limits",
                CadTexts["Brep.Engineering." + verdict]) + "\n" + CadTexts["Brep.Engineering.VisualHint"];
        }
    }

    [RelayCommand(CanExecute = nameof(CanRegisterBrepEngineeringFace))]
    private void RegisterBrepEngineeringFace(string side)
    {
        // Only the literal sides "outer" and "inner" are accepted.
        if (!CanRegisterBrepEngineeringFace || side is not ("outer" or "inner")) return;
        var scope = side == "outer" ? _brepEngineeringOuter : _brepEngineeringInner;
        // The 16-face cap matches the limit in CanInspectBrepEngineering. A face whose value is
        // already in the scope is ignored.
        if (scope.Count >= 16 || scope.Any(f => f.Value == SelectedBrepEngineeringFace!.Value)) return;
        scope.Add(SelectedBrepEngineeringFace!);
        // Any scope change discards the previous report.
        InvalidateBrepEngineering();
    }

    [RelayCommand]
    private void ClearBrepEngineeringScope()
    {
        _brepEngineeringOuter.Clear(); _brepEngineeringInner.Clear();
        SelectedBrepEngineeringFace = null;
        InvalidateBrepEngineering();
    }

    private DesktopCadBrepEngineeringRequest EngineeringRequest()
    {
        // Maps an axis letter to a unit vector; any other letter throws.
        static double[] Axis(string axis) => axis switch { "X" => new[] { 1d, 0, 0 }, "Y" => new[] { 0d, 1, 0 }, "Z" => new[] { 0d, 0, 1 }, _ => throw new InvalidDataException("ENGINEERING_AXIS") };
        // "N" sends no direction. Otherwise the first character is the sign and the rest the axis,
        // so "-Y" gives (0, -1, 0).
        double[]? direction = BrepThicknessDirection == "N"
            ? null : [.. Axis(BrepThicknessDirection[1..]).Select(v => BrepThicknessDirection[0] == '-' ? -v : v)];
        return new(1, BrepMinimumThickness, [.. _brepEngineeringOuter.Select(f => f.Value)],
            [.. _brepEngineeringInner.Select(f => f.Value)], direction, new(Axis(BrepSectionAxis), BrepSectionOffset));
    }

    [RelayCommand(CanExecute = nameof(CanInspectBrepEngineering))]
    private async Task InspectBrepEngineeringAsync()
    {
        if (!CanInspectBrepEngineering || CurrentBrepSource is not { } source) return;
        var target = _session.Document.Objects.Single(x => x.Id == source.ObjectId);
        var request = EngineeringRequest();
        using var cancellation = new CancellationTokenSource();
        try
        {
            // The source is stored so that a newer run, or a cancel, can tell whose work is
            // current.
            _brepCancellation = cancellation;
            // Both generations are captured to detect scope edits or input changes made during the
            // await.
            var generation = ++_brepEngineeringGeneration; var inputGeneration = _brepInputGeneration;
            _brepEngineeringInspection = null;
            BrepBusy = true;
            BrepStatus = CadTexts["Brep.Working"];
            try
            {
                var inspection = await DesktopCadBrepEngineeringInspection.InspectAsync(_brepEvaluator, source, target, request, cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                // A result that arrives after a newer run or an input change is dropped unseen.
                if (!IsCurrentBrepWork(cancellation, inputGeneration) || generation != _brepEngineeringGeneration) return;
                _brepEngineeringInspection = inspection;
                BrepStatus = CadTexts["Brep.Ready"];
            }
            catch (OperationCanceledException)
            {
                // Errors and cancellations report status only if this run is still the current
                // work.
                if (IsCurrentBrepWork(cancellation, inputGeneration)) BrepStatus = CadTexts["Brep.Canceled"];
            }
            catch (Exception exception) when (exception is InvalidOperationException or IOException or JsonException or TimeoutException or NotSupportedException)
            {
                if (IsCurrentBrepWork(cancellation, inputGeneration)) BrepStatus = BrepFailedText("", BrepFailureReason(exception.Message));
            }
        }
        finally
        {
            // Only the run that still owns the cancellation source clears busy, so a finished
            // older run cannot hide a newer run's progress.
            if (ReferenceEquals(_brepCancellation, cancellation))
            {
                _brepCancellation = null;
                BrepBusy = false;
            }
            // Notifies in every case, so the commands and views pick up the cleared or new report.
            NotifyBrepEdges();
        }
    }

    private void InvalidateBrepEngineering()
    {
        // Bumping the generation makes any in-flight inspection discard its result.
        _brepEngineeringGeneration++;
        _brepEngineeringInspection = null;
        NotifyBrepEngineering();
    }

    private void NotifyBrepEngineering()
    {
        NotifyBrepExportInspection();
        RegisterBrepEngineeringFaceCommand.NotifyCanExecuteChanged();
        InspectBrepEngineeringCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(BrepEngineeringScope));
        OnPropertyChanged(nameof(BrepEngineeringSummary));
        OnPropertyChanged(nameof(BrepEngineeringVisuals));
    }

    /// <summary>
    /// The deviation threshold must be finite and between .0001 and 10.
    /// </summary>
    public bool CanInspectBrepExport => CanQueryBrepEdges &&
        double.IsFinite(BrepExportDeviationThreshold) &&
        BrepExportDeviationThreshold is >= .0001 and <= 10;

    /// <summary>
    /// JSON snapshot of the source identity, both transforms, the input generation and the
    /// threshold. It is empty when there is no source or the object is gone.
    /// </summary>
    public string BrepExportBaseline => CurrentBrepSource is not { } source ? ""
        : _session.Document.Objects.SingleOrDefault(x => x.Id == source.ObjectId) is { } target
            ? JsonSerializer.Serialize(new
            {
                source.ObjectId,
                SourceFingerprint = source.SourceFingerprint,
                source.MeshHash,
                BodyTransform = source.BuiltTransform,
                PartTransform = target.Transform,
                Generation = _brepInputGeneration,
                Threshold = BrepExportDeviationThreshold
            })
            : "";

    /// <summary>
    /// Up to six decimals in the current culture, so 0.1234567 shows as 0.123457.
    /// </summary>
    private static string FormatBrepNumber(double value) => value.ToString("0.######", System.Globalization.CultureInfo.CurrentCulture);
}
