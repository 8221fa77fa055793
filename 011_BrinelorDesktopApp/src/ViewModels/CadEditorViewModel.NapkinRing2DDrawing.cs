/*
 * Runs the napkin-ring line-art 2D editor inside the CAD editor view model. It refreshes output
 * and apply permissions, guards save, reopen and output behind confirmation gates, and handles the
 * editing commands sent from the canvas. Canvas events call the internal methods, which change the
 * active session: the pending stroke in Pts, Items, the selection in Sel and Node, and the undo
 * stacks Hist and Fut. Most changes pass a label and a mutation to NapkinRing2DEdit and then call
 * RefreshNapkinRing2D. The 2D gate checks the session, panel and project owner again after each
 * await, so a late answer cannot change a newer draft.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.NapkinRing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using PriraFen.Modeling;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    // The 2D gate checks after each await that this is still the owning panel before it
    // writes a status to it.
    private TemplateSettingsViewModel _nkrPanel = null!;

    // Confirmation serial; the 2D gate tags its pending question with the next value.
    private long _nkrConfirmSerial;

    // Serial and content key of the open 2D gate question.
    private (long Serial, long Key)? _nkr2dAsk;

    /// <summary>
    /// Pushes the session's current output and apply flags to the settings panel and raises change
    /// notifications for the bindings that depend on them.
    /// </summary>
    private void UpdateNapkinRingEligibility()
    {
        // Whenever output is disallowed, a new epoch is started so pending output work is
        // cancelled; an open output preview whose items are blocked is marked stale.
        if (_nkrEdit?.CanOutput == false)
        {
            // Cancel comes before Dispose so work already holding the old token sees the
            // cancellation; later output work gets the new source's token.
            _nameplateOutputEpoch.Cancel();
            _nameplateOutputEpoch.Dispose();
            _nameplateOutputEpoch = new CancellationTokenSource();
            if (IsCadOutputPreviewOpen)
            {
                // The preview is kept only when every preview item passes
                // EnsureSelectedTemplateDraftAllowed; a null or empty item list counts as blocked,
                // and the thrown InvalidOperationException is how a blocked item shows up.
                var erase = true;
                if (_cadOutputItemIds is { Length: > 0 })
                {
                    try
                    {
                        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
                        erase = false;
                    }
                    catch (InvalidOperationException) { }
                }
                if (erase)
                {
                    MarkCadOutputStale();
                    CanConfirmCadOutputPreview = false;
                }
            }
        }
        if (_nkrPanel is { } panel && _nkrEdit is { } session)
        {
            panel.CanApply = session.CanUseCurrentResult;
            panel.CanDuplicate = session.CanOutput;
            // The non-short-circuit | always evaluates CanFinishAfterBuild, even when CanApply is
            // already true.
            panel.CanFinish = panel.CanApply | panel.CanFinishAfterBuild(session);
            panel.FinishLabel = CadTexts[panel.IsApplied ? "Template.Settings.CompleteEdit" : "Template.Settings.ApplyEnd"];
            panel.RefreshDisplayStatus();
        }
        // These notifications are raised even when no panel or session exists, so the bindings
        // also refresh after the session is gone.
        OnPropertyChanged(nameof(CanUseDocumentOutput));
        OnPropertyChanged(nameof(CanSaveProject));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(CanApplyTemplatePreview));
        OnPropertyChanged(nameof(HasPendingTemplateChanges));
    }

    /// <summary>A document object of the current napkin-ring session: an output already issued or
    /// a candidate awaiting review.</summary>
    private bool IsNapkinRingSessionMember(Guid itemId)
    {
        // With no edit session nothing is a member; otherwise an id matches either an output of
        // the committed part set with the session's instance id or any value in _nkrItemIds.
        if (_nkrEdit is not { } edit) return false;
        var committed = _session.PartSets
            .FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        return committed?.Outputs.Any(o => o.ItemId == itemId) == true
            || _nkrItemIds.ContainsValue(itemId);
    }

    /// <summary>
    /// Reconciles the 2D session with the item list the resolver now derives from the parameters,
    /// and rewrites the live items and every undo and redo snapshot against it.
    /// </summary>
    private void MergeNapkinRing2DItems(NapkinRing2DSession s)
    {
        var values = NapkinRingValues();
        var items = NapkinRingParameterResolver.Items(values);
        // A null resolver result leaves the session untouched, and an unchanged list skips the
        // work and the refresh.
        if (items is null) { return; }
        var old = s.SyncItems;
        if (old.SequenceEqual(items)) { return; }
        // Ids present in the old sync list but missing now, compared ordinally; for example, old
        // {a,b,c} and new {a,c,d} give gone = {b}.
        var gone = old.Select(i => i.Id).Except(items.Select(i => i.Id), StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        var caps = new MotifCaps { old = old, items = items, gone = gone };
        // The same caps value is passed by ref to the live items and each snapshot, so history
        // stays consistent with the new template items.
        s.Items = MergeNapkinRingItems(s.Items, ref caps);
        for (var i = 0; i < s.Hist.Count; i++) { s.Hist[i] = MergeNapkinRingSnapshot(s.Hist[i], ref caps); }
        for (var i = 0; i < s.Fut.Count; i++) { s.Fut[i] = MergeNapkinRingSnapshot(s.Fut[i], ref caps); }
        // Records the new baseline, so the next merge compares against it.
        s.SyncItems = items;
        s.Base = NapkinRingParameterResolver.CropKeyOf(values);
        // A selection that no longer resolves to an item is dropped together with its node.
        if (NapkinRing2DTarget(s, null) is null) { s.Sel = null; s.Node = null; }
        RefreshNapkinRing2D();
    }

    // -- NapkinRing line-art 2D editor ------------------------------------------
    //
    // Gate before leaving a 2D session: a clean session passes (and closes when `ends`);
    // otherwise the user is asked to adopt (content only) or discard the line-art. Every
    // await point uses the captured confirmation serial, session serial, and project owner,
    // so stale or cross-project answers cannot mutate the newer draft.
    private async Task<bool> PassNapkinRing2DGateAsync(string target, bool ends)
    {
        var session = NapkinRing2DActive();
        if (session is null)
        {
            return true;
        }

        var state = NapkinRing2DCurrentState;
        if (state == NapkinRing2DState.Clean)
        {
            if (ends)
            {
                CloseNapkinRing2DSession();
            }
            return true;
        }
        // Snapshots that are compared by reference after each await, to detect that the session or
        // panel was replaced.
        var editSnapshot = _nkrEdit; var panelSnapshot = _nkrPanel;
        if (editSnapshot is null || panelSnapshot is null)
        {
            return false;
        }

        var isStroke = state == NapkinRing2DState.Stroke;
        var contentKey = session.Ck;
        var serial = session.Sk;
        var sessionId = session.Sid;
        var taskOwnerSnapshot = session.Owner;

        var options = new List<(string Id, string Label, string Style)>();
        // While a stroke is still being drawn, the only choice offered besides continue is
        // discard.
        if (!isStroke)
        {
            options.Add(("adopt", NkrF(
                "Design.NapkinRing.2D.Gate.Adopt", target), "soft"));
        }
        options.Add(("discard", NkrF(
            "Design.NapkinRing.2D.Gate.Discard", target), "danger"));

        var body = isStroke
            ? NkrF(
                "Design.NapkinRing.2D.Gate.BodyStroke",
                _nkrName, target, session.Pts.Count)
            : NkrF(
                "Design.NapkinRing.2D.Gate.BodyContent",
                _nkrName, target);
        var panelMessage = NkrF(
            "Design.NapkinRing.2D.Gate.LineArt",
            session.Items.Count, session.Count0);

        // The question is tagged with the next serial; _nkrConfirmSerial itself is left unchanged
        // here.
        var gateSerial = _nkrConfirmSerial + 1;
        _nkr2dAsk = (gateSerial, contentKey);
        string choice;
        try
        {
            choice = await AskNapkinRingAsync(
                NkrT("Design.NapkinRing.2D.Gate.Title"), body,
                "continue", NkrT("Design.NapkinRing.2D.Gate.Continue"), options,
                new[]
                {
                    new DeskPlateLine(
                        NkrT("Design.NapkinRing.2D.Gate.Line"),
                        panelMessage,
                        "Design.NapkinRing.2D.Gate.Line")
                });
        }
        finally
        {
            // Clears the pending question only if it is still this one, so a newer question is
            // left in place; the check runs even if the ask throws.
            if (_nkr2dAsk is { Serial: var answeredSerial } answered
                && answeredSerial == gateSerial)
            {
                _nkr2dAsk = null;
            }
        }

        // Any other answer, such as continue, fails the gate, and the canvas takes focus again
        // only if the same session is still live.
        if (choice is not ("adopt" or "discard"))
        {
            if (NapkinRing2DLive(contentKey, sessionId, serial, taskOwnerSnapshot))
            {
                NapkinRing2D.RequestFocus();
            }
            return false;
        }
        // The session may have changed during the dialog, so it is checked again before any answer
        // takes effect.
        if (!NapkinRing2DLive(contentKey, sessionId, serial, taskOwnerSnapshot))
        {
            _nkrPanel?.SetLocalizedStatus(
                () => NkrT(
                    "Design.NapkinRing.2D.Gate.Stale"));
            return false;
        }

        if (choice == "discard")
        {
            CancelNapkinRing2D();
            return true;
        }

        // Adopt applies the line-art; an outcome of None or Refused fails the gate.
        var applyOutcome = ApplyNapkinRing2D();
        if (applyOutcome is NapkinRing2DApplyOutcome.None or NapkinRing2DApplyOutcome.Refused)
        {
            return false;
        }

        // Loops because another step can be queued while one is awaited; after each wait the edit,
        // panel and owner must still match the snapshots.
        while (_nkrStepQueue is { IsCompleted: false } queued)
        {
            await queued;
            if (!ReferenceEquals(editSnapshot, _nkrEdit)
                || !ReferenceEquals(panelSnapshot, _nkrPanel)
                || taskOwnerSnapshot != CadProjectOwner)
            {
                return false;
            }
        }

        // A rebuild runs only when the draft has no errors yet its result is not usable.
        if (editSnapshot.DraftErrors.Count == 0 && !editSnapshot.CanUseCurrentResult)
        {
            await RebuildNapkinRingAsync();
        }
        if (!ReferenceEquals(editSnapshot, _nkrEdit)
            || !ReferenceEquals(panelSnapshot, _nkrPanel)
            || taskOwnerSnapshot != CadProjectOwner)
        {
            return false;
        }
        // The gate passes only with a usable result; otherwise it reports why on the panel and
        // fails.
        if (editSnapshot.CanUseCurrentResult)
        {
            return true;
        }

        var evaluation = _nkrLastEvaluation;
        var issueList = evaluation is null
            ? new List<NapkinRingIssue>()
            : evaluation.Errors.ToList();
        // The count is at least 1 so the message never reports zero issues. With three errors, the
        // count is 3 and the names are the first two issue texts, each cut at the full-width
        // colon, joined by the localized separator. With no errors, the recorded failure text or
        // the evaluating text is used instead.
        var issueCount = Math.Max(1, issueList.Count);
        var names = issueList.Count > 0
            ? string.Join(
                NkrT(
                    "Design.NapkinRing.Arg.ListSeparator"),
                issueList.Take(2).Select(e =>
                    NapkinRingIssueText(e).Split('：')[0]))
            : _nkrFailure is var (_, failureText, _) ? failureText() : NkrT(
                "Design.NapkinRing.2D.State.Evaluating");
        panelSnapshot.SetLocalizedStatus(
            () => NkrF(
                "Design.NapkinRing.2D.Gate.AdoptedIssues",
                issueCount, names, target));
        return false;
    }

    /// <summary>
    /// With no edit session there is nothing to check. Otherwise the 2D gate runs first without
    /// closing the session, then the import gate.
    /// </summary>
    public async Task<bool> PassNapkinRingSaveGateAsync(string target)
    {
        if (_nkrEdit is null)
        {
            return true;
        }

        if (!await PassNapkinRing2DGateAsync(target, ends: false))
        {
            return false;
        }

        return await PassNapkinRingImportGateAsync(target);
    }

    /// <summary>
    /// Reopening goes through the lifecycle gate only while an edit session exists.
    /// </summary>
    public async Task<bool> PassNapkinRingReopenGateAsync()
    {
        if (_nkrEdit is null)
        {
            return true;
        }
        return await PassNapkinRingLifecycleGateAsync(
            NkrT("Design.NapkinRing.Target.Reopen"));
    }

    /// <summary>
    /// Gates only when some selected id belongs to the session; the import gate runs before the 2D
    /// gate, the reverse of the save order.
    /// </summary>
    internal async Task<bool> PassNapkinRingOutputGateAsync(
        IEnumerable<Guid> selected)
    {
        if (_nkrEdit is null || selected is null
            || !selected.Any(IsNapkinRingSessionMember))
        {
            return true;
        }

        var target = NkrT("Design.NapkinRing.Target.Output");
        if (!await PassNapkinRingImportGateAsync(target))
        {
            return false;
        }
        return await PassNapkinRing2DGateAsync(target, ends: false);
    }

    internal void NapkinRing2DAddPoint(CookieCutterPoint world)
    {
        // Points are ignored in Select mode; the world point is converted through the session
        // transform to local coordinates and rounded.
        var s = NapkinRing2DActive(); if (s is null || s.Tool == CookieCutterCanvasTool.Select) { return; }
        s.Pts.Add(NapkinRing2DRound(NapkinRing2DToLocal(world, NapkinRing2DTransform(s))));
        _nkr2dNote = null;
        RefreshNapkinRing2D();
    }

    internal void NapkinRing2DRemoveLastPoint()
    {
        var s = NapkinRing2DActive();
        if (s?.Pts is not { Count: > 0 } points) { return; }
        points.RemoveAt(points.Count - 1);
        RefreshNapkinRing2D();
    }

    /// <summary>
    /// Drops the whole pending stroke; the undo history is not touched.
    /// </summary>
    internal void NapkinRing2DUndoStroke()
    {
        var s = NapkinRing2DActive();
        if (s?.Pts is not { Count: > 0 }) { return; }
        s.Pts.Clear();
        RefreshNapkinRing2D();
    }

    internal void NapkinRing2DFinishStroke()
    {
        var s = NapkinRing2DActive(); if (s?.Pts is not { Count: > 0 }) { return; }
        // The copy is independent of s.Pts, which the edit clears afterwards.
        var pts = new CookieCutterPoint[s.Pts.ToArray().Length];
        Array.Copy(s.Pts.ToArray(), 0, pts, 0, pts.Length);
        // Fill needs at least 3 points. The next check catches Closed with one point, while Line
        // accepts a single point.
        if (s.Tool == CookieCutterCanvasTool.Fill && pts.Length < 3)
        {
            NapkinRing2DSetNote(() => NkrT("Design.NapkinRing.2D.Note.FillMin")); return;
        }
        if (s.Tool != CookieCutterCanvasTool.Line && pts.Length < 2)
        {
            NapkinRing2DSetNote(() => NkrT("Design.NapkinRing.2D.Note.LineMin")); return;
        }
        var id = NapkinRing2DNewItemId(s); var itemId = id.Id; var n = id.N;
        // The closed flag is set only for the Closed tool with 3 or more points; a 2-point Closed
        // stroke becomes an open line.
        var item = s.Tool == CookieCutterCanvasTool.Fill
            ? CookieCutterItem.Fill(itemId, "draw", new[] { pts }, "nonzero")
            : CookieCutterItem.Line(itemId, "draw", pts, s.Tool == CookieCutterCanvasTool.Closed && pts.Length >= 3);
        var text = NkrF(s.Tool == CookieCutterCanvasTool.Fill
            ? "Design.NapkinRing.2D.Edit.DrawFill"
            : "Design.NapkinRing.2D.Edit.DrawLine",
            itemId);
        NapkinRing2DEdit(s, text, () =>
        {
            // A new array replaces s.Items instead of changing it in place, so an array already
            // held by an undo snapshot keeps its contents.
            var items = s.Items; var copy = new CookieCutterItem[items.Count + 1];
            for (var i = 0; i < items.Count; i++) { copy[i] = items[i]; } copy[items.Count] = item; s.Items = copy;
            s.Pts.Clear(); s.Sel = itemId; s.N = n; s.Node = null;
        });
        RefreshNapkinRing2D();
    }

    internal void SetNapkinRing2DTool(string tool)
    {
        var s = NapkinRing2DActive(); if (s is null) { return; }
        // Any unknown tool name maps to Select.
        var t = tool switch { "line" => CookieCutterCanvasTool.Line, "closed" => CookieCutterCanvasTool.Closed, "fill" => CookieCutterCanvasTool.Fill, _ => CookieCutterCanvasTool.Select };
        // The tool cannot change while a stroke has points; the count is captured for the note.
        if (s.Pts.Count > 0) { var n = s.Pts.Count; NapkinRing2DSetNote(() => NkrF("Design.NapkinRing.2D.Note.ToolStroke", n)); return; }
        s.Tool = t; s.Node = null; _nkr2dNote = null; RefreshNapkinRing2D();
    }

    internal void NapkinRing2DSelect(string? target, int path, int node)
    {
        var s = NapkinRing2DActive(); var q = s is null ? null : NapkinRing2DTarget(s, target); if (s is null || q is null) { return; }
        s.Sel = q.Id;
        // A node is selected only when both indices fall inside the item's paths; otherwise, for
        // example with path -1, the whole item is selected.
        s.Node = path < 0 || node < 0 || path >= q.Paths.Count || node >= q.Paths[path].Count ? null : new CookieCutterNodeRef(path, node);
        RefreshNapkinRing2D();
    }

    internal void NapkinRing2DClearSelection()
    {
        // Returns early when nothing is selected, which avoids a needless refresh.
        var s = NapkinRing2DActive(); if (s is null || (s.Sel is null && s.Node is null)) { return; }
        s.Sel = null; s.Node = null; RefreshNapkinRing2D();
    }

    internal void NapkinRing2DDragStarted(CookieCutterCanvasDragEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var s = NapkinRing2DActive(); var q = s is null ? null : NapkinRing2DTarget(s, args.TargetId); if (s is null || q is null) { return; }
        s.Sel = q.Id;
        // Records the labelled edit with an empty mutation before any movement, so the drag's
        // changes sit after that history step.
        NapkinRing2DEdit(s, NkrF(
            args.IsNodeDrag ? "Design.NapkinRing.2D.Edit.MoveNode" : "Design.NapkinRing.2D.Edit.Move",
            args.IsNodeDrag ? new object[]{q.Id,args.NodeIndex+1} : new object[]{q.Id}), () => { });
        // The drag keeps the original paths and transform, and each move is computed from them
        // rather than from the current paths.
        s.Drag = new NapkinRing2DDrag(q.Id, args.PathIndex, args.NodeIndex, q.Paths, NapkinRing2DTransform(s));
        if (args.IsNodeDrag) { s.Node = new CookieCutterNodeRef(args.PathIndex, args.NodeIndex); }
        RefreshNapkinRing2D();
    }

    internal void NapkinRing2DDragMoved(CookieCutterCanvasDragEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // A move is ignored if its target differs from the item the drag started on.
        var s = NapkinRing2DActive(); var d = s?.Drag; var q = d is not null && d.Target == args.TargetId ? NapkinRing2DTarget(s, d.Target) : null;
        if (s is null || d is null || q is null) { return; }
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths;
        // A valid node drag replaces that one node with the local pointer position. Otherwise the
        // inverse-transformed delta shifts every point of the paths captured at the start; for
        // example, a delta of (2,-1) moves each original point by (2,-1).
        if (d.Node >= 0 && d.Path >= 0 && d.Path < d.Paths.Count && d.Node < d.Paths[d.Path].Count)
        {
            var pos = NapkinRing2DRound(NapkinRing2DToLocal(args.Current, d.Transform));
            paths = NapkinRing2DReplacePath(
                d.Paths, d.Path, d.Paths[d.Path].Select((p,i)=>i==d.Node?pos:p));
        }
        else
        {
            var delta = NapkinRing2DInverse(args.DeltaX, args.DeltaY, d.Transform);
            paths = NapkinRing2DMap(d.Paths, p => new CookieCutterPoint(p.X+delta.X, p.Y+delta.Y));
        }
        // Moves are written with NapkinRing2DPut directly rather than through NapkinRing2DEdit.
        NapkinRing2DPut(s, q, paths); RefreshNapkinRing2D();
    }

    internal void NapkinRing2DDragEnded(CookieCutterCanvasDragEventArgs args)
    {
        // Ending a drag only clears the drag state; the event arguments are not used.
        var s = NapkinRing2DActive(); if (s is null || s.Drag is null) { return; }
        s.Drag = null; RefreshNapkinRing2D();
    }

    internal void NapkinRing2DInsertNode(string target,int path,int segment,CookieCutterPoint world)
    {
        var s = NapkinRing2DActive(); var q = s is null ? null : NapkinRing2DTarget(s, target);
        // Segment i means the node is inserted after node i, and the upper bound allows adding
        // after the last node.
        if (s is null || q is null || path<0||path>=q.Paths.Count||segment<0||segment>=q.Paths[path].Count) { return; }
        var pos = NapkinRing2DRound(NapkinRing2DToLocal(world, NapkinRing2DTransform(s)));
        // Example: segment 1 on [A,B,C] gives [A,B,P,C], and the selection becomes node 2 of that
        // path.
        var paths = NapkinRing2DReplacePath(q.Paths, path, q.Paths[path].Take(segment+1).Append(pos).Concat(q.Paths[path].Skip(segment+1)));
        NapkinRing2DEdit(s, NkrF("Design.NapkinRing.2D.Edit.InsertNode", q.Id), () => { NapkinRing2DPut(s,q,paths); s.Sel=q.Id; s.Node=new CookieCutterNodeRef(path,segment+1); });
        RefreshNapkinRing2D();
    }

    internal void NapkinRing2DCommand(CookieCutterCanvasCommand command)
    {
        // Commands without a case are ignored.
        switch (command)
        {
            case CookieCutterCanvasCommand.RemoveLastPoint: NapkinRing2DRemoveLastPoint(); break;
            case CookieCutterCanvasCommand.DeleteNode: NapkinRing2DDeleteNode(); break;
            case CookieCutterCanvasCommand.DeleteSelection: NapkinRing2DDelete(); break;
            case CookieCutterCanvasCommand.Undo: NapkinRing2DUndo(); break;
            case CookieCutterCanvasCommand.Redo: NapkinRing2DRedo(); break;
        }
    }

    internal void NapkinRing2DShortcutBlocked()
    {
        if (NapkinRing2DActive() is null) { return; }
        NapkinRing2DSetNote(() => NkrT("Design.NapkinRing.2D.Note.ShortcutBlocked"));
    }

    // Publishes the Undo/Redo availability after a 2D-only history change.
    private void NotifyNapkinRing2DHistoryAvailability()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
    }

    internal void NapkinRing2DUndo()
    {
        // Undo is refused while a stroke is pending. The top Hist snapshot is popped, and the
        // current items and selection go to Fut under that snapshot's label, so redo restores the
        // same step.
        var s = NapkinRing2DActive(); if (s?.Hist is not { Count: > 0 }) { return; }
        if (s.Pts.Count > 0) { NapkinRing2DSetNote(() => NkrT("Design.NapkinRing.2D.Note.UndoStroke")); return; }
        var previous = s.Hist[s.Hist.Count - 1]; s.Hist.RemoveAt(s.Hist.Count - 1); s.Fut.Add(new NapkinRing2DSnapshot(s.Items, s.Sel, previous.Label));
        s.Items = previous.Items; s.Sel = previous.Sel; s.Node = null; NapkinRing2DSetNote(() => NkrF("Design.NapkinRing.2D.Note.Undone", previous.Label));
    }

    internal void NapkinRing2DRedo()
    {
        // Redo mirrors undo: the top Fut snapshot is popped, and the current state goes onto Hist
        // under its label.
        var s = NapkinRing2DActive(); if (s?.Fut is not { Count: > 0 }) { return; }
        if (s.Pts.Count > 0) { NapkinRing2DSetNote(() => NkrT("Design.NapkinRing.2D.Note.RedoStroke")); return; }
        var next = s.Fut[s.Fut.Count - 1]; s.Fut.RemoveAt(s.Fut.Count - 1); s.Hist.Add(new NapkinRing2DSnapshot(s.Items, s.Sel, next.Label));
        s.Items = next.Items; s.Sel = next.Sel; s.Node = null; NapkinRing2DSetNote(() => NkrF("Design.NapkinRing.2D.Note.Redone", next.Label));
    }

    internal void NapkinRing2DDelete()
    {
        var s = NapkinRing2DActive(); var q = s is null ? null : NapkinRing2DTarget(s, null); if (s is null || q is null) { return; }
        // Removes every item whose id equals the selected id and clears the selection.
        NapkinRing2DEdit(s, NkrF("Design.NapkinRing.2D.Edit.Delete", q.Id), () => { s.Items = s.Items.Where(x => x.Id != q.Id).ToArray(); s.Sel = null; s.Node = null; });
        RefreshNapkinRing2D();
    }

    internal void NapkinRing2DCopy()
    {
        var s = NapkinRing2DActive(); var original = s is null ? null : NapkinRing2DTarget(s, null); if (s is null || original is null) { return; }
        var id = NapkinRing2DNewItemId(s); var itemId = id.Id; var n = id.N;
        // The copy gets a new id, the draw namespace and a from field holding the source id, and
        // each point is offset by +3 in X and -3 in Y before rounding.
        var copy = original.Item.With("id", CookieCutterJson.Text(itemId)).With("ns", CookieCutterJson.Text("draw")).With("from", CookieCutterJson.Text(original.Id)).MapPoints(q => NapkinRing2DRound(new CookieCutterPoint(q.X + 3, q.Y - 3)));
        NapkinRing2DEdit(s, NkrF("Design.NapkinRing.2D.Edit.Copy", original.Id, itemId), () => { s.Items = s.Items.Concat(new[] { copy }).ToArray(); s.Sel = itemId; s.N = n; s.Node = null; });
        RefreshNapkinRing2D();
    }
}
