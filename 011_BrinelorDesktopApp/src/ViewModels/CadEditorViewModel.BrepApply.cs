using System.Text.Json.Nodes;
using Brinelor.Desktop.Cad;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    // Mute the change handlers while the fillet, loft and variable-fillet rows are rebuilt.
    private bool _brepPopulatingFillet, _brepPopulatingLoft, _brepPopulatingVariable;
    // The instance and the source:node identity the local trim fields were built for.
    private Guid _brepLocalTrimTarget;
    private string? _brepLocalTrimFieldIdentity;

    /// <summary>Edge key "instance/role|instance/role" of a recorded edge, its faces in ordinal order.</summary>
    private static string? BrepEdgeKey(JsonNode? reference) => reference is null ? null :
        string.Join("|", reference.AsArray().Select(x => x!["instance"]!.GetValue<string>() + "/" + x!["role"]!.GetValue<string>()).Order(StringComparer.Ordinal));

    /// <summary>A run is current while it still owns the shared cancellation and no input edit came in.</summary>
    private bool IsCurrentBrepWork(CancellationTokenSource cancellation, long inputGeneration) =>
        ReferenceEquals(_brepCancellation, cancellation) && inputGeneration == _brepInputGeneration && IsBrepEditorOpen;

    /// <summary>A request is current while the editor is open, no input edit came in and the source is unchanged.</summary>
    private bool IsBrepRequestCurrent(long generation, CadBrepObjectSource source) =>
        IsBrepEditorOpen && generation == _brepInputGeneration
        && CurrentBrepSource is { } current && current.SourceFingerprint == source.SourceFingerprint;

    [RelayCommand(CanExecute = nameof(CanApplyBrep))]
    private async Task ApplyBrepAsync()
    {
        if (!CanApplyBrep || _brepInput is not { } input) return;
        var raw = input.ToJsonString();
        var previous = _brepLoadedSource;
        CadBrepEditTicket? ticket = null;
        var ended = false;
        using var cancellation = new CancellationTokenSource();
        _brepCancellation = cancellation;
        var generation = _brepInputGeneration;
        BrepBusy = true;
        BrepStatus = CadTexts["Brep.Working"];
        try
        {
            ticket = _session.BeginBrepEdit(_brepObjectId);
            var result = previous is null
                ? await _brepEvaluator.EvaluateAsync(raw, cancellation.Token)
                : await _brepEvaluator.RebuildAsync(raw, previous, cancellation.Token);
            // Cancellation and generation are checked first so a build that finished after a newer
            // edit or after the editor closed is discarded, never committed.
            cancellation.Token.ThrowIfCancellationRequested();
            if (!IsBrepEditorOpen || generation != _brepInputGeneration) return;
            // The session commit comes before the cached fingerprint, source and input are
            // updated, so those caches always describe what was committed.
            _session.CommitBrepResult(ticket, raw, result, CadTexts["Brep.PartName"], null);
            ended = true;
            _brepObjectId = ticket.ObjectId;
            _brepLoadedFingerprint = result.SourceFingerprint;
            _brepLoadedSource = raw;
            _brepInput = input;
            // Nodes are rebuilt from the new input before edges are set from the result selection.
            PopulateBrepNodes();
            BrepStatus = CadTexts["Brep.Ready"];
            SetBrepEdges(result.Selection);
        }
        catch (OperationCanceledException)
        {
        }
        catch (DesktopCadBrepException exception) when (ticket is not null)
        {
            // A stale failure is dropped silently instead of being recorded.
            if (!IsBrepEditorOpen || generation != _brepInputGeneration) return;
            var error = new CadBrepBuildError(exception.Code, exception.Node, exception.EdgeFailure);
            _session.CommitBrepFailure(ticket, raw, error, null);
            ended = true;
            // The fingerprint is re-read from the document after the failure commit; it becomes
            // null when no source matches the ticket object.
            _brepLoadedFingerprint = _session.Document.Brep?.Sources
                .SingleOrDefault(x => x.ObjectId == ticket.ObjectId)?.SourceFingerprint;
            _brepLoadedSource = raw;
            // The input is re-parsed from the raw text, so later edits work on a fresh copy of
            // what failed.
            _brepInput = JsonNode.Parse(raw)!.AsObject();
            PopulateBrepNodes();
            ClearBrepEdges();
            BrepStatus = ProgramFailureReason(exception) is { } program
                ? BrepFailedText(FriendlyBrepNode(exception.Node), program)
                : FormatBrepFailure(error);
        }
        catch (Exception exception) when (IsBrepRebindingFailure(exception))
        {
            if (IsBrepEditorOpen && generation == _brepInputGeneration)
                BrepStatus = BrepFailedText("", BrepFailureReason(exception.Message));
        }
        finally
        {
            // A ticket that was neither committed nor recorded as failed is released here.
            if (ticket is not null && !ended) _session.CancelBrepEdit(ticket);
            // Only the run that still owns the shared token clears it and the busy flag.
            if (ReferenceEquals(_brepCancellation, cancellation)) { _brepCancellation = null; BrepBusy = false; }
            ApplyBrepCommand.NotifyCanExecuteChanged();
            NotifyBrepEdges();
        }
    }
}
