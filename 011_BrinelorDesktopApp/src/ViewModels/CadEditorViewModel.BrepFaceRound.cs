/*
 * Handles three B-rep editing jobs on the shared `_brepInput` program JSON and selection state.
 * First, it inspects an exported artifact against a deviation threshold and summarizes the stored
 * report. Second, it builds face-fillet, full-round and corner-setback nodes from three chosen
 * faces, then reapplies the program. Third, it fills the controlled-fillet chain controls, either
 * from a recorded node or from one selected edge. Async inspection results count only while the
 * export baseline they were started for is still current. Edits that change the input bump
 * `_brepInputGeneration`, and during rebinding they cancel work and drop any pending replacement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Returns empty unless inspection is allowed, a report exists, and that report was produced
    /// for the current baseline, so a report from an older export is never shown.
    /// </summary>
    public string BrepExportInspectionSummary
    {
        get
        {
            // G8 in the current culture, e.g. 0.0125 gives "0.0125" and 123456789 gives
            // "1.2345679E+08".
            static string Number(double v) => v.ToString("G8", CultureInfo.CurrentCulture);
            string summary()
            {
                var report = _brepExportInspection;
                if (!CanInspectBrepExport || report is null || BrepExportBaseline != _brepExportInspectionBaseline)
                    return "";
                var data = report.ReadData();
                // A Pass report shows its upper bound and a Fail report shows the witness lower
                // bound; any other status shows a dash.
                var value = report.Status == "Pass"
                    ? Number(data.GetProperty("upperBound").GetDouble())
                    : report.Status == "Fail"
                        ? Number(data.GetProperty("witness").GetProperty("lowerBound").GetDouble())
                        : "—";
                // `faceCount` is optional in the report data and falls back to 0, while
                // `triangleCount` and `artifactSha256` must be present or `GetProperty` throws.
                return CadTexts.Format("Brep.ExportInspection.Result", CadTexts["Brep.Engineering." + report.Status],
                    Number(BrepExportDeviationThreshold), value,
                    data.TryGetProperty("faceCount", out var faces) ? faces.GetInt32() : 0,
                    data.GetProperty("triangleCount").GetInt32(), data.GetProperty("artifactSha256").GetString()) + "\n" +
                    CadTexts["Brep.ExportInspection.Limits"];
            }
            return summary();
        }
    }
    /// <summary>
    /// Failures for a baseline that is no longer current are ignored; otherwise the stored report
    /// is cleared, so the summary goes empty and shows the failure status instead.
    /// </summary>
    public void ReportBrepExportReadFailure(string baseline, Exception error)
    {
        if (BrepExportBaseline != baseline)
            return;
        _brepExportInspection = null;
        _brepExportInspectionBaseline = null;
        BrepStatus = BrepFailedText("", BrepFailureReason(error.Message));
        NotifyBrepExportInspection();
    }
    /// <summary>
    /// Runs only when inspection is allowed, the baseline is current and a B-rep source exists. It
    /// registers its own token source as `_brepCancellation`, so other B-rep actions can cancel it.
    /// </summary>
    public async Task InspectBrepExportAsync(byte[] artifact, string baseline)
    {
        if (!CanInspectBrepExport || baseline != BrepExportBaseline || CurrentBrepSource is not { } source)
            return;
        // Single throws unless exactly one document object is the current B-rep source's object.
        var solid = _session.Document.Objects.Single(x => x.Id == source.ObjectId);
        // Captured before the await, so a threshold edit during inspection does not change this
        // run.
        var threshold = BrepExportDeviationThreshold;
        var cancellation = new CancellationTokenSource();
        try
        {
            _brepCancellation = cancellation;
            // The previous report is cleared before work starts, so the summary is empty while
            // busy or after a failure.
            _brepExportInspection = null;
            _brepExportInspectionBaseline = null;
            BrepBusy = true;
            BrepStatus = CadTexts["Brep.Working"];
            try
            {
                var report = await DesktopCadBrepActualExportInspection.InspectAsync(
                    _brepEvaluator, source, solid, artifact, threshold, cancellation.Token);
                // A cancel that arrives after the inspection finished still discards the result
                // and reaches the canceled branch.
                cancellation.Token.ThrowIfCancellationRequested();
                // The export changed while awaiting, so the result is dropped without touching the
                // status.
                if (baseline != BrepExportBaseline)
                    return;
                // A report built from a different source is thrown as `InvalidDataException`,
                // which the handler below reports as a read failure.
                if (report.SourceFingerprint != source.SourceFingerprint)
                    throw new InvalidDataException("EXPORT_BASELINE_MISMATCH");
                _brepExportInspection = report;
                _brepExportInspectionBaseline = baseline;
                BrepStatus = CadTexts["Brep.Ready"];
            }
            catch (OperationCanceledException)
            {
                if (baseline == BrepExportBaseline)
                    BrepStatus = CadTexts["Brep.Canceled"];
            }
            catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or IOException or JsonException or TimeoutException or NotSupportedException)
            {
                if (baseline == BrepExportBaseline)
                    ReportBrepExportReadFailure(baseline, exception);
            }
            finally
            {
                // If a newer operation has replaced `_brepCancellation`, that operation owns the
                // busy flag, so it is left alone here.
                if (ReferenceEquals(_brepCancellation, cancellation))
                {
                    _brepCancellation = null;
                    BrepBusy = false;
                }
                NotifyBrepEdges();
            }
        }
        finally
        {
            // Also runs on the early return after a baseline change, so the token source is always
            // disposed.
            cancellation.Dispose();
        }
    }
    private void NotifyBrepExportInspection()
    {
        OnPropertyChanged(nameof(CanInspectBrepExport));
        OnPropertyChanged(nameof(BrepExportInspectionSummary));
    }
    /// <summary>
    /// True when the selected node's kind is faceFillet, fullRound or cornerSetback.
    /// </summary>
    public bool HasBrepFaceRound =>
        _brepInput is not null &&
        _brepInput["nodes"]?.AsArray().Any(n =>
            n?["id"]?.GetValue<string>() == SelectedBrepNode?.Value &&
            n?["kind"]?.GetValue<string>() is "faceFillet" or "fullRound" or "cornerSetback") == true;
    /// <summary>
    /// Faces are editable either from a live edge query with current edges, or while rebinding in
    /// scope when the selection was taken from the rebind query's own source.
    /// </summary>
    public bool CanEditBrepRoundFaces =>
        !BrepBusy && !_brepHasDraftText &&
        (CanQueryBrepEdges && HasCurrentBrepEdges ||
         RebindingScopeCurrent && _brepSelection?.SourceFingerprint == CadBrepDocumentState.Fingerprint(_brepRebindQuery.SourceJson));
    /// <summary>
    /// Keeps slot order first, middle, last, and drops empty slots and faces no longer listed in
    /// `BrepRoundFaces`, so fewer than three entries means some slot is unusable.
    /// </summary>
    public IReadOnlyList<DesktopCadBrepFaceReference> SelectedBrepRoundFaces =>
        new[]{SelectedBrepRoundFirst,SelectedBrepRoundMiddle,SelectedBrepRoundLast}
            .Where(x => x is not null && BrepRoundFaces.Any(face => face.Value == x.Value)).Select(x => x!.Value).ToArray();
    public string BrepRoundSourceSummary
    {
        get
        {
            if (!HasBrepFaceRound)
                return "";
            // `HasBrepFaceRound` guarantees at least one match; `Single` still throws if two nodes
            // share the selected id.
            var node = _brepInput!["nodes"]!.AsArray().Single(n => n!["id"]!.GetValue<string>() == SelectedBrepNode!.Value)!;
            return string.Join(" → ", node["parameters"]!["faces"]!.AsArray().Select(f => DescribeBrepRoundFace(new(
                Guid.Parse(f!["instance"]!.GetValue<string>()), f["role"]!.GetValue<string>()))));
        }
    }
    /// <summary>
    /// The owning node is found by instance id, with a placeholder text when it is missing.
    /// Canonical roles are described directly, and generated roles (Blend-, Offset-, Round,
    /// Corner-) are mapped to readable labels.
    /// </summary>
    private string DescribeBrepRoundFace(DesktopCadBrepFaceReference face)
    {
        var node = _brepInput?["nodes"]?.AsArray().FirstOrDefault(n => n?["instance"]?.GetValue<string>() == face.Instance.ToString("D"));
        var owner = node?["id"]?.GetValue<string>() is { } id ? DescribeBrepNode(id, node?["kind"]?.GetValue<string>() ?? "") : CadTexts["Brep.Rebind.MissingSource"];
        var role = face.Role;
        if (DescribeBrepRole(role) is { } canonical)
            return $"{owner} / {canonical}";
        if (role.StartsWith("Blend-", StringComparison.Ordinal))
        {
            // Corner setbacks take their candidate face sets from `SelectionPairs`; other nodes
            // use `chainEdges`, or `edges` when there is no chain.
            var branch = node?["kind"]?.GetValue<string>() == "cornerSetback"
                ? DesktopCadBrepCornerSetback.SelectionPairs(node["parameters"]!["faces"]!)
                : (node?["parameters"]?["chainEdges"] ?? node?["parameters"]?["edges"]) as JsonArray;
            if (branch is not null)
                for (var i=0;i<branch.Count;i++)
                {
                    // Each face becomes "instance/role", sorted ordinally and joined by '|', e.g.
                    // faces b/Top and a/Side give "a/Side|b/Top". The first 56 lowercase hex
                    // characters of its SHA-256 are compared with the Blend- suffix, and a match
                    // is numbered by its 1-based position in the list.
                    var required = string.Join('|',branch[i]!.AsArray().Select(f=>$"{f!["instance"]!.GetValue<string>()}/{f["role"]!.GetValue<string>()}").Order(StringComparer.Ordinal));
                    var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(required))).ToLowerInvariant()[..56];
                    if (role == $"Blend-{digest}")
                    {
                        role = CadTexts["Brep.Edges.TransitionFace"] + " " + (i + 1);
                        break;
                    }
                }
        }
        // Offset faces are numbered by the original instance and role, not by the possibly
        // relabeled role.
        if (role.StartsWith("Offset-", StringComparison.Ordinal) && _brepOffsetFaceNumbers.TryGetValue((face.Instance,face.Role), out var number))
            role = CadTexts.Format("Brep.Face.Offset", number);
        // A Blend- role that matched no entry above gets the generic transition label without a
        // number.
        if (role.StartsWith("Blend-", StringComparison.Ordinal))
            role = CadTexts["Brep.Edges.TransitionFace"];
        if (role == "Round")
            role = CadTexts["Brep.Edges.TransitionFace"];
        if (role.StartsWith("Corner-", StringComparison.Ordinal))
            role = CadTexts["Brep.CornerSetback.CornerFace"];
        return $"{owner} / {role}";
    }
    /// <summary>
    /// Exactly three faces, all different.
    /// </summary>
    private bool HasValidBrepRoundFaces => SelectedBrepRoundFaces.Count == 3 && SelectedBrepRoundFaces.Distinct().Count() == 3;
    /// <summary>
    /// Also requires the current program to have at most 252 logical bodies.
    /// </summary>
    private bool CanCreateBrepFaceRound =>
        CanApplyBrep && CanQueryBrepEdges && CanEditBrepRoundFaces && HasValidBrepRoundFaces &&
        CurrentBrepSource.ReadProgram().CountLogicalBodies() <= 252;
    /// <summary>
    /// Each face pair (0,1), (0,2), (1,2) must share a selectable edge; the inner range yields
    /// seconds 1 and 2 for first 0, 2 for first 1, and nothing for first 2.
    /// </summary>
    private bool CanCreateBrepCornerSetback =>
        CanCreateBrepFaceRound && _brepSelection is not null && BrepCornerSetbackProblem.Length == 0 &&
        Enumerable.Range(0,3).All(first=>Enumerable.Range(first+1,2-first).All(second=>
            _brepSelection.Edges.Any(edge=>edge.Selectable&&edge.Faces.Contains(SelectedBrepRoundFaces[first])&&edge.Faces.Contains(SelectedBrepRoundFaces[second]))));
    /// <summary>
    /// During rebinding, any change of round faces cancels running work and invalidates the pending
    /// replacement and its snapshot, because they were computed for the old selection.
    /// </summary>
    private void RoundSelectionChanged()
    {
        ApplyBrepToolCommand.NotifyCanExecuteChanged();
        if (HasBrepRebinding)
        {
            _brepCancellation?.Cancel();
            _brepInputGeneration++;
            _brepReplacement = null;
            _brepReplacementResult = null;
            _brepRebindResultSnapshot = null;
        }
        NotifyBrepFaceRound();
        NotifyBrepRebinding();
        OnPropertyChanged(nameof(BrepEdgeVisuals));
        SyncBrepFaceRows();
    }
    private void NotifyBrepFaceRound()
    {
        OnPropertyChanged(nameof(HasBrepFaceRound));
        OnPropertyChanged(nameof(BrepRoundSourceSummary));
        OnPropertyChanged(nameof(CanEditBrepRoundFaces));
        OnPropertyChanged(nameof(SelectedBrepRoundFaces));
        CreateBrepFaceFilletCommand.NotifyCanExecuteChanged();
        CreateBrepFullRoundCommand.NotifyCanExecuteChanged();
        CreateBrepCornerSetbackCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// The fillet and full-round commands share one guard and one helper, differing only in the
    /// `full` flag.
    /// </summary>
    [RelayCommand(CanExecute=nameof(CanCreateBrepFaceRound))]
    private Task CreateBrepFaceFilletAsync()=>CreateBrepFaceRoundAsync(false);
    [RelayCommand(CanExecute=nameof(CanCreateBrepFaceRound))]
    private Task CreateBrepFullRoundAsync()=>CreateBrepFaceRoundAsync(true);
    [RelayCommand(CanExecute=nameof(CanCreateBrepCornerSetback))]
    private async Task CreateBrepCornerSetbackAsync()
    {
        // The guard is checked again because the command can run after the state changed since
        // `CanExecute` was last evaluated.
        if (!CanCreateBrepCornerSetback || _brepInput is null) return;
        try
        {
            // `Append` returns a new program JSON with the corner-setback node added to the
            // current source.
            var command=DesktopCadBrepCornerSetback.Append(CurrentBrepSource.SourceJson,_brepSelection,SelectedBrepRoundFaces,BrepCornerRadius,CornerEdgeRadii,CornerDistances,true);
            var next=JsonNode.Parse(command)!.AsObject();
            // The current revision is carried over; `DeepClone` is needed because a `JsonNode` can
            // have only one parent.
            next["revision"]=_brepInput["revision"]!.DeepClone();
            // The edges belong to the old program and the old node selection may not exist
            // anymore, so both are cleared before the node list is rebuilt and the program is
            // applied.
            _brepInput=next;_brepInputGeneration++;ClearBrepEdges();SelectedBrepNode=null;PopulateBrepNodes();await ApplyBrepAsync();
        }
        catch(Exception exception) when(exception is InvalidDataException or InvalidOperationException)
        {
            BrepStatus=BrepFailedText(FriendlyBrepNode(SelectedBrepNode?.Value),BrepFailureReason(exception.Message));
        }
    }
    private async Task CreateBrepFaceRoundAsync(bool full)
    {
        if (!CanCreateBrepFaceRound||_brepInput is null) return;
        try
        {
            // Same flow as the corner setback, with `full` choosing full round over face fillet.
            var command=DesktopCadBrepFaceRound.Append(CurrentBrepSource.SourceJson,_brepSelection,SelectedBrepRoundFaces,full,BrepFaceRoundRadius);
            var next=JsonNode.Parse(command)!.AsObject();
            next["revision"]=_brepInput["revision"]!.DeepClone();
            _brepInput=next;_brepInputGeneration++;ClearBrepEdges();SelectedBrepNode=null;PopulateBrepNodes();await ApplyBrepAsync();
        }
        catch(Exception exception) when(exception is InvalidDataException or InvalidOperationException)
        {
            BrepStatus=BrepFailedText(FriendlyBrepNode(SelectedBrepNode?.Value),BrepFailureReason(exception.Message));
        }
    }
    /// <summary>
    /// `SingleOrDefault` throws if two controlledFillet nodes share the selected id.
    /// </summary>
    private JsonObject? SelectedControlledFillet =>
        _brepInput?["nodes"]?.AsArray().OfType<JsonObject>().SingleOrDefault(n =>
            n["id"]?.GetValue<string>() == SelectedBrepNode?.Value && n["kind"]?.GetValue<string>() == "controlledFillet");
    /// <summary>
    /// Only while not rebinding and with no edge selected, so a fresh edge selection takes
    /// precedence over the recorded fillet.
    /// </summary>
    public bool HasBrepFilletControl => SelectedControlledFillet is not null && !HasBrepRebinding && BrepEdges.All(x=>!x.IsSelected);
    public bool HasBrepFilletChain => BrepFilletStops.Count > 0;
    /// <summary>
    /// While rebinding, choices need a selected controlled fillet and edge editing; otherwise they
    /// need apply rights plus either the recorded fillet or a live edge query.
    /// </summary>
    public bool CanEditFilletChoices =>
        HasBrepRebinding ? SelectedControlledFillet is not null && CanEditBrepEdges :
        CanApplyBrep && (HasBrepFilletControl || CanQueryBrepEdges);
    public bool CanChangeFilletPropagation => CanEditFilletChoices && !HasBrepRebinding;
    public string BrepFilletPreviewText => HasBrepFilletChain
        ? CadTexts.Format("Brep.Fillet.ChainSummary",BrepFilletStops.Count,ActiveFilletKeys.Count)+"\n"+
          string.Join('\n',BrepFilletStops.Where(x=>ActiveFilletKeys.Contains(x.Key)).Select(x=>x.Label))
        : CadTexts["Brep.Fillet.SelectSeed"];
    /// <summary>
    /// Empty until a seed edge is known; otherwise the active keys come from the chain, seed,
    /// propagation flag, stop keys and closed flag.
    /// </summary>
    private IReadOnlyList<string> ActiveFilletKeys => _brepFilletSeed is null
        ? Array.Empty<string>()
        : DesktopCadBrepFilletControl.ActiveKeys(BrepFilletStops.Select(x=>x.Key).ToArray(),_brepFilletSeed,
            BrepFilletPropagate,BrepFilletStops.Where(x=>x.IsStop).Select(x=>x.Key).ToArray(),_brepFilletClosed);
    /// <summary>
    /// A new fillet from one selected edge additionally needs at most 248 logical bodies in
    /// `_brepInput`.
    /// </summary>
    private bool CanUseFilletControls => CanApplyBrep && HasBrepFilletChain && !HasBrepRebinding &&
        (HasBrepFilletControl || CanQueryBrepEdges && HasCurrentBrepEdges &&
         BrepEdges.Count(x=>x.IsSelected)==1 && JsonSerializer.Deserialize<CadBrepProgram>(_brepInput,BrepOptions)!.CountLogicalBodies()<=248);
    private void PopulateBrepFilletControls()
    {
        // Setting `BrepFilletPropagate` and adding stop rows fires `FilletControlsChanged`; this
        // flag makes those calls return early until population ends.
        _brepPopulatingFillet=true;
        try
        {
            _brepFilletSeed=null;_brepFilletClosed=false;_brepFilletPreview=false;BrepFilletStops.Clear();
            if (HasBrepFilletControl&&SelectedControlledFillet is { } node)
            {
                var p=node["parameters"]!;
                _brepFilletClosed=p["closed"]?.GetValue<bool>()==true;
                // The first recorded edge is the seed, and its key gets false in the row's third
                // argument.
                _brepFilletSeed=BrepEdgeKey(p["edges"]![0]!);
                BrepFilletPropagate=p["propagate"]!.GetValue<bool>();
                var recorded=p["stopEdges"]!.AsArray().Select(x=>BrepEdgeKey(x)!).ToHashSet(StringComparer.Ordinal);
                // Maps instance to node id for labels; it throws if two nodes share an instance,
                // while unknown instances label as "?".
                var names=_brepInput!["nodes"]!.AsArray().ToDictionary(x=>x!["instance"]!.GetValue<string>(),x=>x!["id"]!.GetValue<string>());
                foreach(var item in p["chainEdges"]!.AsArray())
                {
                    var key=BrepEdgeKey(item)!;
                    var label=string.Join(" ↔ ",item!.AsArray().Select(x=>$"{names.GetValueOrDefault(x!["instance"]!.GetValue<string>(),"?")} / {x["role"]!.GetValue<string>()}"));
                    BrepFilletStops.Add(new(key,label,key!=_brepFilletSeed,FilletControlsChanged){IsStop=recorded.Contains(key)});
                }
            }
            else
            {
                var selected=BrepEdges.Where(x=>x.IsSelected).ToArray();
                // A chain is offered only for exactly one selected edge whose chain is complete.
                if (selected is { Length:1}&&_brepSelection?.FindFilletChain(selected[0].Edge.Key) is { Complete:true} chain)
                {
                    _brepFilletSeed=selected[0].Edge.Key;_brepFilletClosed=chain.Closed;
                    // Propagation defaults to true, except when rebinding a controlled fillet,
                    // where the recorded value is kept.
                    BrepFilletPropagate=!HasBrepRebinding||SelectedControlledFillet is not { } fillet||fillet["parameters"]!["propagate"]!.GetValue<bool>();
                    foreach(var key in chain.Keys)
                        BrepFilletStops.Add(new(key,BrepEdges.Single(x=>x.Edge.Key==key).Label,key!=_brepFilletSeed,FilletControlsChanged));
                }
            }
        }
        finally{_brepPopulatingFillet=false;}
        // Runs after the flag is reset, so these notifications reflect the finished state.
        NotifyBrepFilletControls();PopulateBrepVariableFillet();
    }
    /// <summary>
    /// Ignored during population. Any user change makes the old preview stale, and during rebinding
    /// it also invalidates the pending replacement, as a round-face change does.
    /// </summary>
    private void FilletControlsChanged()
    {
        if (_brepPopulatingFillet)
            return;
        _brepFilletPreview=false;
        if (HasBrepRebinding)
        {
            _brepCancellation?.Cancel();
            _brepInputGeneration++;_brepReplacement=null;_brepReplacementResult=null;_brepRebindResultSnapshot=null;
            NotifyBrepRebinding();
        }
        NotifyBrepFilletControls();
    }
    private void NotifyBrepFilletControls()
    {
        OnPropertyChanged(nameof(HasBrepFilletControl));
        OnPropertyChanged(nameof(HasBrepFilletChain));
        OnPropertyChanged(nameof(CanEditFilletChoices));
        OnPropertyChanged(nameof(CanChangeFilletPropagation));
        OnPropertyChanged(nameof(BrepFilletPreviewText));
        OnPropertyChanged(nameof(BrepEdgeVisuals));
        PreviewBrepFilletCommand.NotifyCanExecuteChanged();
        ApplyBrepFilletControlCommand.NotifyCanExecuteChanged();
        ApplyBrepToolCommand.NotifyCanExecuteChanged();
    }
}
