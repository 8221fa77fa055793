/*
 * Drives rebinding of a rounding-style BREP node to a new edge or face selection in three steps.
 * The start command evaluates a query form of the source to list selectable edges and holds a
 * session edit ticket. The preview command builds and evaluates a replacement proposal from the
 * current selection. The confirm command gives the ticket, proposal and result to the session and
 * reloads the source. Each async step stores its CancellationTokenSource in _brepCancellation and
 * captures _brepInputGeneration, so cancels, selection changes or parameter edits discard late
 * results. Pending projection, parameter and sketch edits are also tracked here, and these block
 * starting a rebind.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Update.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using SkiaSharp;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private static readonly JsonSerializerOptions BrepOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
    /// <summary>
    /// The _brepInput instance that _brepParameterEdit was built for. It is compared by reference
    /// so that a new input object gets a fresh edit object.
    /// </summary>
    private JsonObject _brepParameterRoot;
    private DesktopCadBrepParameterEdit _brepParameterEdit;
    /// <summary>
    /// True only while PopulateBrepProjection assigns SelectedBrepProjectionRegion, so that
    /// assignment can be told apart from a user choice.
    /// </summary>
    private bool _brepPopulatingProjection;
    /// <summary>
    /// Non-null for the whole life of a rebind, from a successful start until it is cleared;
    /// HasBrepRebinding reads it.
    /// </summary>
    private CadBrepEditTicket _brepRebindTicket;
    private bool _brepQueryingRebind;
    private DesktopCadBrepInputQuery _brepRebindQuery;
    private DesktopCadBrepRebindingProposal _brepReplacement;
    private DesktopCadBrepResult _brepReplacementResult;
    /// <summary>
    /// Preview of the query evaluation shown while choosing edges; the result snapshot from a
    /// preview takes precedence over it.
    /// </summary>
    private ModelWorkspaceSnapshot _brepRebindInputSnapshot;
    private ModelWorkspaceSnapshot _brepRebindResultSnapshot;
    private JsonObject _brepSketchRoot;
    /// <summary>
    /// Shows the preview result once one exists and otherwise the query input, but shows nothing
    /// when the rebind scope is stale.
    /// </summary>
    private ModelWorkspaceSnapshot BrepRebindingViewport => RebindingScopeCurrent
        ? _brepRebindResultSnapshot ?? _brepRebindInputSnapshot
        : null;
    /// <summary>
    /// The rebind state counts only while the session still honours the ticket and the current
    /// source fingerprint equals the one the query was built from, so an outside source change
    /// silently invalidates it.
    /// </summary>
    private bool RebindingScopeCurrent => IsBrepEditorOpen
        && _brepRebindTicket is { } ticket
        && _session.IsBrepSelectionCurrent(ticket)
        && CurrentBrepSource?.SourceFingerprint == _brepRebindQuery?.OriginalFingerprint;
    /// <summary>
    /// Starting requires no active rebind and no pending text, parameter or sketch edits. The
    /// loaded source must be unchanged, by fingerprint and by deep JSON equality with _brepInput.
    /// The selected node must be one of the seven listed rounding kinds.
    /// </summary>
    private bool CanStartBrepRebinding => IsBrepEditorOpen
        && !BrepBusy
        && !_brepHasDraftText
        && !HasPendingBrepParameters
        && !HasPendingBrepSketch
        && BrepKernelAvailable
        && _brepRebindTicket is null
        && CurrentBrepSource is { } source
        && source.SourceFingerprint == _brepLoadedFingerprint
        && JsonNode.DeepEquals(_brepInput, JsonNode.Parse(source.SourceJson))
        && source.ReadProgram().Nodes.Any(x => x.Id == SelectedBrepNode?.Value
            && x.Kind is "fillet" or "chamfer"
                or "controlledFillet" or "variableFillet"
                or "faceFillet" or "fullRound"
                or "cornerSetback");
    /// <summary>
    /// Face rounds need a valid face set; otherwise 1 to SplitCollarFrozenScopeLimit edges must be
    /// selected. Controlled fillets need exactly one edge with a fillet chain, and variable fillets
    /// need exactly one edge plus a start that is still in BrepVariableStarts.
    /// </summary>
    private bool CanPreviewBrepRebinding => !BrepBusy
        && !_brepHasDraftText
        && RebindingScopeCurrent
        && (HasBrepFaceRound
            ? HasValidBrepRoundFaces
            : BrepEdges.Count(x => x.IsSelected) is >= 1 and <= SplitCollarFrozenScopeLimit
                && (SelectedControlledFillet is null
                    || (BrepEdges.Count(x => x.IsSelected) == 1 && HasBrepFilletChain))
                && (!HasBrepVariableFillet
                    || (BrepEdges.Count(x => x.IsSelected) == 1
                        && SelectedBrepVariableStart is not null
                        && BrepVariableStarts.Contains(SelectedBrepVariableStart))));
    private bool CanConfirmBrepRebinding => !BrepBusy && !_brepHasDraftText && RebindingScopeCurrent
        && _brepReplacement is not null && _brepReplacementResult is not null;
    /// <summary>
    /// Edges stay editable during a rebind only until a proposal exists, which keeps a reviewed
    /// preview from drifting away from its selection.
    /// </summary>
    public bool CanEditBrepEdges => CanQueryBrepEdges
        || (!BrepBusy && RebindingScopeCurrent && _brepReplacement is null);
    public bool HasBrepRebinding => _brepRebindTicket is not null;
    [RelayCommand(CanExecute = nameof(CanStartBrepRebinding))]
    private async Task StartBrepRebindingAsync()
    {
        if (!CanStartBrepRebinding
            || CurrentBrepSource is not { } source)
        {
            return;
        }

        ClearBrepEdges();
        var target = source.ReadProgram().Nodes.Single(x => x.Id == SelectedBrepNode.Value);
        var query = DesktopCadBrepRebinding.CreateInputQuery(source.SourceJson, target.Instance);
        // Stays null until BeginBrepEdit succeeds, so the finally block knows whether there is a
        // session edit to release.
        CadBrepEditTicket ticket = null;
        using var cancellation = new CancellationTokenSource();
        _brepCancellation = cancellation;
        // Captured so that a cancel or edit made while this method awaits can be detected
        // afterwards.
        var generation = _brepInputGeneration;
        _brepQueryingRebind = true;
        BrepBusy = true;
        BrepStatus = CadTexts["Brep.Working"];
        try
        {
            ticket = _session.BeginBrepEdit(source.ObjectId);
            var queryResult = await _brepEvaluator.EvaluateAsync(query.SourceJson, cancellation.Token);
            var queryDocument = DesktopCadBrepRebinding.CreateDisplayDocument(_session.Document, source.ObjectId, queryResult);
            var queryPreview = await _meshCompiler.CreatePreviewSnapshotAsync(queryDocument, _previewBuildVolume, cancellation.Token,
                coordinateOriginMode: GetPreviewCoordinateOriginMode());
            cancellation.Token.ThrowIfCancellationRequested();
            // Late results are dropped if the editor closed, the generation moved on or the ticket
            // was superseded. The ticket was never adopted, so finally cancels it.
            if (!IsBrepEditorOpen || generation != _brepInputGeneration || !_session.IsBrepSelectionCurrent(ticket))
            {
                return;
            }

            // The result must belong to exactly the query JSON and must carry a selection.
            // Otherwise an InvalidDataException is thrown, which the failure filter turns into a
            // status message.
            if (queryResult.SourceFingerprint != CadBrepDocumentState.Fingerprint(query.SourceJson)
                || queryResult.Selection is null)
            {
                throw new InvalidDataException("BREP_REBIND_QUERY_RESULT");
            }

            SetBrepEdges(queryResult.Selection);
            // Storing the ticket transfers ownership to the rebind state, so finally no longer
            // cancels it.
            _brepRebindTicket = ticket;
            _brepRebindQuery = query;
            _brepRebindInputSnapshot = queryPreview;
            PopulateBrepFilletControls();
            BrepStatus = CadTexts["Brep.Rebind.Select"];
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error) when (IsBrepRebindingFailure(error))
        {
            if (IsBrepEditorOpen && generation == _brepInputGeneration)
            {
                BrepStatus = BrepFailedText(FriendlyBrepNode(target.Id), BrepFailureReason(error.Message));
            }
        }
        finally
        {
            _brepQueryingRebind = false;
            // A ticket that was begun but not adopted (early return, failure or cancellation) is
            // released here.
            if (ticket is not null && ticket != _brepRebindTicket)
            {
                _session.CancelBrepEdit(ticket);
            }
            // Only the run that still owns _brepCancellation clears busy; a newer operation may
            // already have replaced it.
            if (ReferenceEquals(_brepCancellation, cancellation))
            {
                _brepCancellation = null;
                BrepBusy = false;
            }
            NotifyBrepRebinding();
            NotifyBrepEdges();
        }
    }
    [RelayCommand(CanExecute = nameof(CanPreviewBrepRebinding))]
    private async Task PreviewBrepRebindingAsync()
    {
        if (!CanPreviewBrepRebinding
            || CurrentBrepSource is not { } source
            || _brepRebindQuery is null
            || _brepSelection is null)
        {
            return;
        }

        using var cancellation = new CancellationTokenSource();
        _brepCancellation = cancellation;
        var generation = _brepInputGeneration;
        BrepBusy = true;
        BrepStatus = CadTexts["Brep.Working"];
        try
        {
            // Face rounds send no edge keys and never flip. Stop keys are sent only for controlled
            // fillets and a start only for variable fillets, so other node kinds get null for
            // both.
            var proposal = DesktopCadBrepRebinding.PrepareReplacement(source.SourceJson, _brepRebindQuery,
                _brepSelection,
                HasBrepFaceRound
                    ? Array.Empty<string>()
                    : BrepEdges.Where(x => x.IsSelected).Select(x => x.Edge.Key).ToArray(),
                !HasBrepFaceRound && BrepFlipReference,
                stopKeys: SelectedControlledFillet is null
                    ? null
                    : BrepFilletStops.Where(x => x.IsStop).Select(x => x.Key).ToArray(),
                variableStart: HasBrepVariableFillet
                    ? SelectedBrepVariableStart?.Value
                    : null,
                roundFaces: HasBrepFaceRound ? SelectedBrepRoundFaces : null);
            // The proposal is evaluated against the built source, and the result is then checked
            // against that built fingerprint before it is displayed.
            var result = await _brepEvaluator.PreviewReplacementAsync(proposal, source.BuiltSourceJson, cancellation.Token);
            DesktopCadBrepRebinding.ValidatePreview(source.BuiltSourceFingerprint, proposal, result);
            var document = DesktopCadBrepRebinding.CreateDisplayDocument(_session.Document, source.ObjectId, result);
            var preview = await _meshCompiler.CreatePreviewSnapshotAsync(document, _previewBuildVolume, cancellation.Token,
                coordinateOriginMode: GetPreviewCoordinateOriginMode());
            cancellation.Token.ThrowIfCancellationRequested();
            // Same staleness check as at start, but here through RebindingScopeCurrent, which also
            // covers a source change.
            if (!RebindingScopeCurrent || generation != _brepInputGeneration)
            {
                return;
            }

            _brepReplacement = proposal;
            _brepReplacementResult = result;
            _brepRebindResultSnapshot = preview;
            BrepStatus = CadTexts["Brep.Rebind.Review"];
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error) when (IsBrepRebindingFailure(error))
        {
            if (RebindingScopeCurrent && generation == _brepInputGeneration)
            {
                BrepStatus = BrepFailedText("", BrepFailureReason(error.Message));
            }
        }
        finally
        {
            if (ReferenceEquals(_brepCancellation, cancellation))
            {
                _brepCancellation = null;
                BrepBusy = false;
            }
            NotifyBrepRebinding();
            NotifyBrepEdges();
        }
    }
    [RelayCommand(CanExecute = nameof(CanConfirmBrepRebinding))]
    private void ConfirmBrepRebinding()
    {
        if (!CanConfirmBrepRebinding)
        {
            return;
        }

        // Confirm runs synchronously, but busy still disables the other commands until finally.
        BrepBusy = true;
        try
        {
            _session.ConfirmBrepReplacement(_brepRebindTicket, _brepReplacement, _brepReplacementResult);
            ClearBrepEdges();
            // Reloading from the now-updated source replaces the editor input with the confirmed
            // program.
            LoadBrepSource(CurrentBrepSource);
        }
        catch (Exception error) when (IsBrepRebindingFailure(error))
        {
            ClearBrepEdges();
            BrepStatus = BrepFailedText("", BrepFailureReason(error.Message));
        }
        finally
        {
            BrepBusy = false;
            NotifyBrepRebinding();
        }
    }
    [RelayCommand]
    private void CancelBrepRebinding()
    {
        _brepCancellation?.Cancel();
        // Bumping the generation makes any in-flight continuation return without storing its
        // results.
        _brepInputGeneration++;
        ClearBrepEdges();
        if (CurrentBrepSource is { } source)
        {
            LoadBrepSource(source);
        }
    }
    /// <summary>
    /// Releases the session edit if one is held and drops every piece of rebind state, then
    /// refreshes the dependent commands.
    /// </summary>
    private void ClearBrepRebinding()
    {
        if (_brepRebindTicket is not null)
        {
            _session.CancelBrepEdit(_brepRebindTicket);
        }
        _brepRebindTicket = null;
        _brepRebindQuery = null;
        _brepReplacement = null;
        _brepReplacementResult = null;
        _brepRebindInputSnapshot = null;
        _brepRebindResultSnapshot = null;
        NotifyBrepRebinding();
    }
    /// <summary>
    /// During a rebind, any selection change invalidates the reviewed preview. In-flight work is
    /// cancelled and the proposal, result and result snapshot are dropped, while the ticket and
    /// query stay so the user can preview again.
    /// </summary>
    private void BrepSelectionChanged()
    {
        _brepContinuity = null;
        SyncBrepEdgeSelectionOrder();
        PopulateBrepFilletControls();
        if (_brepRebindTicket is not null)
        {
            _brepCancellation?.Cancel();
            _brepInputGeneration++;
            _brepReplacement = null;
            _brepReplacementResult = null;
            _brepRebindResultSnapshot = null;
            BrepStatus = CadTexts["Brep.Rebind.Select"];
        }
        NotifyBrepEdges();
    }
    /// <summary>
    /// These properties and commands all read rebind state, so each change to it must re-raise
    /// them.
    /// </summary>
    private void NotifyBrepRebinding()
    {
        OnPropertyChanged(nameof(TopologyViewportSnapshot));
        OnPropertyChanged(nameof(CanEditBrepEdges));
        OnPropertyChanged(nameof(HasBrepRebinding));
        StartBrepRebindingCommand.NotifyCanExecuteChanged();
        PreviewBrepRebindingCommand.NotifyCanExecuteChanged();
        ConfirmBrepRebindingCommand.NotifyCanExecuteChanged();
        ApplyBrepCommand.NotifyCanExecuteChanged();
        ApplyBrepToolCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// Only these exception types become status messages; any other exception escapes the commands.
    /// </summary>
    private static bool IsBrepRebindingFailure(Exception error) => error is InvalidOperationException
        or IOException or InvalidDataException or JsonException or TimeoutException
        or NotSupportedException or ArgumentException;
    /// <summary>
    /// Matches the selected node only if its kind is projectTrim; SingleOrDefault throws if two
    /// such nodes share the id.
    /// </summary>
    private JsonObject SelectedProjection => _brepInput?["nodes"]?.AsArray().OfType<JsonObject>()
        .SingleOrDefault(n => n["id"]?.GetValue<string>() == SelectedBrepNode?.Value
            && n["kind"]?.GetValue<string>() == "projectTrim");
    private void PopulateBrepProjection()
    {
        if (!ReferenceEquals(_brepParameterRoot, _brepInput))
        {
            _brepParameterRoot = _brepInput;
            _brepParameterEdit = _brepInput is null
                ? null
                : new DesktopCadBrepParameterEdit(_brepInput);
        }
        // Region choices are added once, with "inside" and "outside" as their values.
        if (BrepProjectionRegions.Count == 0)
        {
            BrepProjectionRegions.Add(new("inside", CadTexts["Brep.Projection.Inside"]));
            BrepProjectionRegions.Add(new("outside", CadTexts["Brep.Projection.Outside"]));
        }
        _brepPopulatingProjection = true;
        try
        {
            // Null when the keep parameter is missing or matches neither region.
            SelectedBrepProjectionRegion = BrepProjectionRegions.FirstOrDefault(c =>
                c.Value == SelectedProjection?["parameters"]?["keep"]?.GetValue<string>());
        }
        finally { _brepPopulatingProjection = false; }
        OnPropertyChanged(nameof(HasBrepProjection));
        OnPropertyChanged(nameof(HasPendingBrepParameters));
    }

    private void SetBrepParameter(string node, string path, double value)
    {
        if (_brepParameterEdit is null)
        {
            return;
        }
        // Read before the change, so the status reverts to the edit prompt only when edits were
        // already pending beforehand.
        var hadPending = HasPendingBrepParameters;
        try
        {
            _brepParameterEdit.SetValue(node, path, value);
            if (hadPending)
            {
                BrepStatus = CadTexts["Brep.Construction.EditParameters"];
            }
        }
        catch (InvalidDataException error)
        {
            // One error code gets its own message about the projection direction; all others go
            // through the general failure reason.
            var reason = error.Message == "PROJECTION_DISPLACEMENT_INVALID"
                ? CadTexts["Brep.Projection.InvalidDirection"]
                : BrepFailureReason(error.Message);
            BrepStatus = CadTexts.Format("Brep.Parameter.Pending", reason);
        }
        // Every change, even a rejected one, invalidates in-flight work and clears edges, because
        // the input being edited no longer matches them.
        _brepInputGeneration++;
        _brepCancellation?.Cancel();
        ClearBrepEdges();
        OnPropertyChanged(nameof(HasPendingBrepParameters));
        ApplyBrepCommand.NotifyCanExecuteChanged();
        ApplyBrepToolCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void DiscardBrepParameterInput()
    {
        // After the pending values are dropped, the fields are repopulated from the unchanged
        // input.
        _brepParameterEdit?.DiscardPending();
        PopulateBrepFields();
        BrepStatus = CadTexts["Brep.Construction.EditParameters"];
        ApplyBrepCommand.NotifyCanExecuteChanged();
        ApplyBrepToolCommand.NotifyCanExecuteChanged();
        NotifyBrepEdges();
    }
    public bool HasBrepSketch => CurrentBrepSketchEdit is not null;
    /// <summary>
    /// Sketch edits are keyed by node id and are only valid while _brepSketchRoot is the same
    /// object as the current input.
    /// </summary>
    private DesktopCadBrepSketchEdit CurrentBrepSketchEdit => SelectedBrepNode is { } node
        && _brepSketchRoot == _brepInput
            ? _brepSketchEdits.GetValueOrDefault(node.Value)
            : null;
    /// <summary>
    /// Edits recorded against an earlier input object are ignored rather than counted as pending.
    /// </summary>
    public bool HasPendingBrepSketch => _brepSketchRoot == _brepInput
        && _brepSketchEdits.Values.Any(edit => edit.HasPending);
}
