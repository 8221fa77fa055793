/*
 * Implements the 2D line-art part of the bookmark editor, covering both the drawing commands and
 * the gates that run before save, reopen and output. Canvas input (points, strokes, selection,
 * drags, node inserts, copy, scale and rotate) edits the active session's Items, Sel, Node and Pts
 * and then calls RefreshBookmark2D. Recorded edits go through Bookmark2DEdit with a label. Undo
 * and redo move snapshots between the session's Hist and Fut lists. PassBookmark2DGateAsync asks
 * the user to adopt or discard pending 2D work, then rechecks that the same session, editor, panel
 * and project owner are still current before it acts, because each await can let them change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bookmark;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The gate reads this value and tags its prompt with the number one above it.
    /// </summary>
    private long _bmkConfirmSerial;
    /// <summary>
    /// In this file only Arg is read, as the fallback issue name in the adopted-with-issues status
    /// when the last evaluation has no errors.
    /// </summary>
    private (string Key, Func<string> Arg, IReadOnlyList<string>? Detail)? _bmkFailure;
    /// <summary>
    /// Holds the serial and session key while a gate prompt is open; the gate clears it afterwards
    /// only if it still holds that same serial.
    /// </summary>
    private (long SerialNo, long Stamp)? _bmk2dAsk;
    /// <summary>
    /// Cleared when a point is added or the tool changes.
    /// </summary>
    private Func<string>? _bmk2dNote;

    /// <summary>
    /// Returns true when the caller may proceed. That happens with no active session, with a clean
    /// state, on discard, or when an adopted result is usable. The ends flag is only consulted in
    /// the clean case.
    /// </summary>
    private async Task<bool> PassBookmark2DGateAsync(string target, bool ends)
    {
        if (Bookmark2DActive() is not { } session) return true;
        var state = Bookmark2DCurrentState;
        if (state == Bookmark2DState.Clean) { if (ends) CloseBookmark2DSession(); return true; }
        if (_bmkEdit is not { } edit || _bmkPanel is not { } panel) return false;
        // During an unfinished stroke only discard is offered, since adopt is not added to the
        // actions.
        var stroke = state == Bookmark2DState.Stroke;
        // Session identity is captured here so Bookmark2DLive can detect, after the prompt, that
        // the session was replaced or closed.
        var ck = session.Ck;
        var sk = session.Sk;
        var sid = session.Sid;
        var owner = session.Owner;

        var actions = new List<(string Key, string Text, string Tone)>();
        if (!stroke) actions.Add(("adopt", BmkF("Design.Bookmark.2D.Gate.Adopt", target), "soft"));
        actions.Add(("discard", BmkF("Design.Bookmark.2D.Gate.Discard", target), "danger"));
        var lead = stroke
            ? BmkF("Design.Bookmark.2D.Gate.BodyStroke", _bmkName, target, session.Pts.Count)
            : BmkF("Design.Bookmark.2D.Gate.BodyContent", _bmkName, target);
        var line = BmkF("Design.Bookmark.2D.Gate.LineArt", session.Items.Count, session.Count0);
        var serial = _bmkConfirmSerial + 1;
        _bmk2dAsk = (serial, ck);
        string decision;
        try
        {
            decision = await AskBookmarkAsync(
                BmkT("Design.Bookmark.2D.Gate.Title"), lead, "continue",
                BmkT("Design.Bookmark.2D.Gate.Continue"), actions,
                new[] { new DeskPlateLine(BmkT("Design.Bookmark.2D.Gate.Line"), line, "Design.Bookmark.2D.Gate.Line") });
        }
        finally
        {
            // The serial check keeps a newer prompt's marker from being cleared by an older one
            // finishing.
            if (_bmk2dAsk is { SerialNo: var askSerial } && askSerial == serial) _bmk2dAsk = null;
        }
        // Any other answer, including the default "continue", keeps editing: focus returns to the
        // canvas if the session is still live, and the caller is blocked.
        if (decision is not ("adopt" or "discard"))
        {
            if (Bookmark2DLive(ck, sid, sk, owner)) Bookmark2D.RequestFocus();
            return false;
        }
        if (!Bookmark2DLive(ck, sid, sk, owner))
        {
            _bmkPanel?.SetLocalizedStatus(() => BmkT("Design.Bookmark.2D.Gate.Stale"));
            return false;
        }
        // Discard cancels the 2D work and lets the caller proceed without applying anything.
        if (decision == "discard") { CancelBookmark2D(); return true; }

        var result = ApplyBookmark2D();
        // Only Adopted or Unchanged continue; every other outcome blocks the caller.
        if (result is not (Bookmark2DApplyOutcome.Adopted or Bookmark2DApplyOutcome.Unchanged)) return false;
        Task? inflight;
        // The queue field is re-read on every pass because more steps may be queued while
        // awaiting. After each step the editor, panel and project owner must be unchanged, or the
        // gate gives up.
        while ((inflight = _bmkStepQueue) is not null && !inflight.IsCompleted)
        {
            await inflight;
            if (!ReferenceEquals(edit, _bmkEdit) || !ReferenceEquals(panel, _bmkPanel)) return false;
            var owner2 = owner;
            var cur = CadProjectOwner;
            if (owner2.Item1 != cur.Project || owner2.Item2 != cur.Generation) return false;
        }
        // A rebuild is attempted only when there are no draft errors but the current result is not
        // usable.
        if (edit.DraftErrors.Count == 0 && !edit.CanUseCurrentResult) await RebuildBookmarkAsync(null);
        if (!ReferenceEquals(edit, _bmkEdit) || !ReferenceEquals(panel, _bmkPanel)
            || owner.Item1 != CadProjectOwner.Project || owner.Item2 != CadProjectOwner.Generation) return false;
        if (edit.CanUseCurrentResult) return true;
        // With three errors, count is 3 and names joins the text before the full-width colon of
        // the first two issues. With no errors, count is still 1 and the name comes from
        // _bmkFailure or the evaluating text.
        var errors = _bmkLastEvaluation?.Errors.ToList() ?? new List<BookmarkIssue>();
        var count = Math.Max(1, errors.Count);
        var names = errors.Count > 0
            ? string.Join(BmkT("Design.Bookmark.Arg.ListSeparator"),
                errors.Take(2).Select(e => BookmarkIssueText(e).Split('：')[0]))
            : (_bmkFailure is { } failure ? failure.Arg() : BmkT("Design.Bookmark.2D.State.Evaluating"));
        panel.SetLocalizedStatus(() => BmkF("Design.Bookmark.2D.Gate.AdoptedIssues", count, names, target));
        return false;
    }

    /// <summary>
    /// Runs the 2D gate and then the import gate; a false from the 2D gate skips the import gate.
    /// </summary>
    public async Task<bool> PassBookmarkSaveGateAsync(string target)
    {
        if (_bmkEdit is null) return true;
        var ok = await PassBookmark2DGateAsync(target, false);
        if (ok) ok = await PassBookmarkImportGateAsync(target);
        return ok;
    }

    public async Task<bool> PassBookmarkReopenGateAsync()
    {
        if (_bmkEdit is null) return true;
        return await PassBookmarkLifecycleGateAsync(BmkT("Design.Bookmark.Target.Reopen"));
    }

    /// <summary>
    /// Gates only when some selected id belongs to the bookmark session. Here the import gate runs
    /// before the 2D gate, the reverse of the save gate.
    /// </summary>
    internal async Task<bool> PassBookmarkOutputGateAsync(IEnumerable<Guid>? selected)
    {
        if (_bmkEdit is null || selected is null || !selected.Any(IsBookmarkSessionMember)) return true;
        var target = BmkT("Design.Bookmark.Target.Output");
        var ok = await PassBookmarkImportGateAsync(target);
        if (ok) ok = await PassBookmark2DGateAsync(target, false);
        return ok;
    }

    /// <summary>
    /// Does nothing under the Select tool. The world point is converted through the session
    /// transform into local coordinates and rounded before it joins the in-progress stroke.
    /// </summary>
    internal void Bookmark2DAddPoint(CookieCutterPoint world)
    {
        if (Bookmark2DActive() is not { } session || session.Tool == CookieCutterCanvasTool.Select) return;
        session.Pts.Add(Bookmark2DRound(Bookmark2DToLocal(world, Bookmark2DTransform(session))));
        _bmk2dNote = null;
        RefreshBookmark2D();
    }

    internal void Bookmark2DRemoveLastPoint()
    {
        if (Bookmark2DActive() is not { } session || session.Pts is not { Count: > 0 }) return;
        session.Pts.RemoveAt(session.Pts.Count - 1);
        RefreshBookmark2D();
    }

    /// <summary>
    /// Clears the whole in-progress stroke, not recorded history.
    /// </summary>
    internal void Bookmark2DUndoStroke()
    {
        if (Bookmark2DActive() is not { } session || session.Pts is not { Count: > 0 }) return;
        session.Pts.Clear();
        RefreshBookmark2D();
    }

    internal void Bookmark2DFinishStroke()
    {
        if (Bookmark2DActive() is not { } session || session.Pts is not { Count: > 0 }) return;
        var points = session.Pts.ToArray();
        // Fill needs at least 3 points and the line tools need at least 2. A short stroke keeps
        // its points and only shows a note.
        if (session.Tool == CookieCutterCanvasTool.Fill && points.Length < 3) { Bookmark2DSetNote(() => BmkT("Design.Bookmark.2D.Note.FillMin")); return; }
        if (session.Tool != CookieCutterCanvasTool.Fill && points.Length < 2) { Bookmark2DSetNote(() => BmkT("Design.Bookmark.2D.Note.LineMin")); return; }
        var (itemId, next) = Bookmark2DNewItemId(session);
        var item = session.Tool == CookieCutterCanvasTool.Fill
            ? CookieCutterItem.Fill(itemId, "draw", new[] { points })
            : CookieCutterItem.Line(itemId, "draw", points, session.Tool == CookieCutterCanvasTool.Closed && points.Length >= 3);
        var label = BmkF(session.Tool == CookieCutterCanvasTool.Fill ? "Design.Bookmark.2D.Edit.DrawFill" : "Design.Bookmark.2D.Edit.DrawLine", itemId);
        // The new id's follow-on counter is stored in N inside the edit action, together with
        // adding the item and clearing the stroke.
        Bookmark2DEdit(session, label, () =>
        {
            session.Items = session.Items.Append(item).ToArray();
            session.Pts.Clear();
            session.Sel = itemId;
            session.N = next;
            session.Node = null;
        });
        RefreshBookmark2D();
    }

    internal void SetBookmark2DTool(string tool)
    {
        if (Bookmark2DActive() is not { } session) return;
        // Any unrecognised tool name falls back to Select.
        var next = tool switch
        {
            "line" => CookieCutterCanvasTool.Line,
            "closed" => CookieCutterCanvasTool.Closed,
            "fill" => CookieCutterCanvasTool.Fill,
            _ => CookieCutterCanvasTool.Select,
        };
        // Switching tools is refused while a stroke has points; the note shows the point count
        // captured at that moment.
        if (session.Pts.Count > 0) { var w = session.Pts.Count; Bookmark2DSetNote(() => BmkF("Design.Bookmark.2D.Note.ToolStroke", w)); return; }
        session.Tool = next;
        session.Node = null;
        _bmk2dNote = null;
        RefreshBookmark2D();
    }

    internal void Bookmark2DSelect(string target, int path, int node)
    {
        if (Bookmark2DActive() is not { } session || Bookmark2DTarget(session, target) is not { } loc) return;
        session.Sel = loc.Id;
        // A node is selected only when both indices are in range. For example, path 0 with node −1
        // selects the item with Node null.
        session.Node = node >= 0 && path >= 0 && path < loc.Paths.Count && node < loc.Paths[path].Count
            ? new CookieCutterNodeRef(path, node) : null;
        RefreshBookmark2D();
    }

    internal void Bookmark2DClearSelection()
    {
        if (Bookmark2DActive() is not { } session || (session.Sel is null && session.Node is null)) return;
        session.Sel = null;
        session.Node = null;
        RefreshBookmark2D();
    }

    internal void Bookmark2DDragStarted(CookieCutterCanvasDragEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);
        if (Bookmark2DActive() is not { } session || Bookmark2DTarget(session, args.TargetId) is not { } loc) return;
        session.Sel = loc.Id;
        // The node number in the label is one-based.
        var label = args.IsNodeDrag
            ? BmkF("Design.Bookmark.2D.Edit.MoveNode", loc.Id, args.NodeIndex + 1)
            : BmkF("Design.Bookmark.2D.Edit.Move", loc.Id);
        // Bookmark2DEdit runs with an empty action here. The later moves are written by
        // Bookmark2DDragMoved through Bookmark2DPut without further Bookmark2DEdit calls.
        Bookmark2DEdit(session, label, () => { });
        // The drag keeps the paths and transform from drag start, so each move is computed from
        // those originals.
        session.Drag = new Bookmark2DDrag(loc.Id, args.PathIndex, args.NodeIndex, loc.Paths, Bookmark2DTransform(session));
        if (args.IsNodeDrag) session.Node = new CookieCutterNodeRef(args.PathIndex, args.NodeIndex);
        RefreshBookmark2D();
    }

    internal void Bookmark2DDragMoved(CookieCutterCanvasDragEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Moves for a different target than the one the drag started on are ignored.
        if (Bookmark2DActive() is not { } session || session.Drag is not { } drag || drag.Target != args.TargetId
            || Bookmark2DTarget(session, drag.Target) is not { } loc) return;
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths;
        if (drag.Node >= 0 && drag.Path >= 0 && drag.Path < drag.Paths.Count && drag.Node < drag.Paths[drag.Path].Count)
        {
            // A node drag replaces only that node with the rounded local pointer position.
            var point = Bookmark2DRound(Bookmark2DToLocal(args.Current, drag.Transform));
            paths = Bookmark2DReplacePath(drag.Paths, drag.Path,
                drag.Paths[drag.Path].Select((q, i) => i == drag.Node ? point : q).ToArray());
        }
        else
        {
            // A whole-item drag maps the screen delta back through the transform and adds it,
            // unrounded, to every point captured at drag start.
            var delta = Bookmark2DInverse(args.DeltaX, args.DeltaY, drag.Transform);
            paths = Bookmark2DMap(drag.Paths, q => new CookieCutterPoint(q.X + delta.X, q.Y + delta.Y));
        }
        Bookmark2DPut(session, loc, paths);
        RefreshBookmark2D();
    }

    internal void Bookmark2DDragEnded(CookieCutterCanvasDragEventArgs args)
    {
        if (Bookmark2DActive() is not { } session || session.Drag is null) return;
        session.Drag = null;
        RefreshBookmark2D();
    }

    /// <summary>
    /// The segment index names the point after which the new point goes. segment may equal the last
    /// point index, which appends the point at the end of the path.
    /// </summary>
    internal void Bookmark2DInsertNode(string target, int path, int segment, CookieCutterPoint world)
    {
        if (Bookmark2DActive() is not { } session || Bookmark2DTarget(session, target) is not { } loc
            || path < 0 || path >= loc.Paths.Count || segment < 0 || segment >= loc.Paths[path].Count) return;
        var point = Bookmark2DRound(Bookmark2DToLocal(world, Bookmark2DTransform(session)));
        // For a path of 4 points and segment 1, the new point becomes index 2, and the node
        // selection is set to (path, 2).
        var paths = Bookmark2DReplacePath(loc.Paths, path,
            loc.Paths[path].Take(segment + 1).Append(point).Concat(loc.Paths[path].Skip(segment + 1)).ToArray());
        Bookmark2DEdit(session, BmkF("Design.Bookmark.2D.Edit.InsertNode", loc.Id), () =>
        {
            Bookmark2DPut(session, loc, paths);
            session.Sel = loc.Id;
            session.Node = new CookieCutterNodeRef(path, segment + 1);
        });
        RefreshBookmark2D();
    }

    internal void Bookmark2DCommand(CookieCutterCanvasCommand command)
    {
        // Commands not listed here are ignored.
        switch (command)
        {
            case CookieCutterCanvasCommand.RemoveLastPoint: Bookmark2DRemoveLastPoint(); break;
            case CookieCutterCanvasCommand.DeleteNode: Bookmark2DDeleteNode(); break;
            case CookieCutterCanvasCommand.DeleteSelection: Bookmark2DDelete(); break;
            case CookieCutterCanvasCommand.Undo: Bookmark2DUndo(); break;
            case CookieCutterCanvasCommand.Redo: Bookmark2DRedo(); break;
        }
    }

    internal void Bookmark2DShortcutBlocked()
    {
        if (Bookmark2DActive() is null) return;
        Bookmark2DSetNote(() => BmkT("Design.Bookmark.2D.Note.ShortcutBlocked"));
    }

    /// <summary>
    /// Raises change notifications for CanUndo and CanRedo so bound controls re-query them.
    /// </summary>
    private void NotifyBookmark2DHistoryAvailability()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
    }

    internal void Bookmark2DUndo()
    {
        if (Bookmark2DActive() is not { } session || session.Hist is not { Count: > 0 }) return;
        // Undo is refused while a stroke is in progress, so the half-drawn points are not mixed
        // with restored items.
        if (session.Pts.Count > 0) { Bookmark2DSetNote(() => BmkT("Design.Bookmark.2D.Note.UndoStroke")); return; }
        var entry = session.Hist[^1];
        session.Hist.RemoveAt(session.Hist.Count - 1);
        // The current items and selection are pushed to Fut under the popped entry's label, so a
        // later redo reports the same label.
        session.Fut.Add(new Bookmark2DSnapshot(session.Items, session.Sel, entry.Label));
        session.Items = entry.Items;
        session.Sel = entry.Sel;
        // Node is reset because the restored items may not contain the previously referenced node.
        session.Node = null;
        Bookmark2DSetNote(() => BmkF("Design.Bookmark.2D.Note.Undone", entry.Label));
    }

    internal void Bookmark2DRedo()
    {
        if (Bookmark2DActive() is not { } session || session.Fut is not { Count: > 0 }) return;
        // Redo mirrors undo: it is blocked during a stroke and moves the current state back onto
        // Hist.
        if (session.Pts.Count > 0) { Bookmark2DSetNote(() => BmkT("Design.Bookmark.2D.Note.RedoStroke")); return; }
        var entry = session.Fut[^1];
        session.Fut.RemoveAt(session.Fut.Count - 1);
        session.Hist.Add(new Bookmark2DSnapshot(session.Items, session.Sel, entry.Label));
        session.Items = entry.Items;
        session.Sel = entry.Sel;
        session.Node = null;
        Bookmark2DSetNote(() => BmkF("Design.Bookmark.2D.Note.Redone", entry.Label));
    }

    internal void Bookmark2DDelete()
    {
        // Bookmark2DTarget is given a null target here and in copy, scale and rotate.
        if (Bookmark2DActive() is not { } session || Bookmark2DTarget(session, null) is not { } loc) return;
        Bookmark2DEdit(session, BmkF("Design.Bookmark.2D.Edit.Delete", loc.Id), () =>
        {
            var items = new List<CookieCutterItem>();
            // Every item whose id matches the target is removed, not just the first.
            items.AddRange(session.Items.Where(x => x.Id != loc.Id));
            session.Items = items;
            session.Sel = null;
            session.Node = null;
        });
        RefreshBookmark2D();
    }

    internal void Bookmark2DCopy()
    {
        if (Bookmark2DActive() is not { } session || Bookmark2DTarget(session, null) is not { } loc) return;
        var (itemId, next) = Bookmark2DNewItemId(session);
        // The copy gets a new id, the "draw" namespace and a "from" field naming the source. Each
        // point is shifted by +3 in X and −3 in Y and rounded, so (10, 10) becomes (13, 7).
        var copy = loc.Item
            .With("id", CookieCutterJson.Text(itemId))
            .With("ns", CookieCutterJson.Text("draw"))
            .With("from", CookieCutterJson.Text(loc.Id))
            .MapPoints(q => Bookmark2DRound(new CookieCutterPoint(q.X + 3, q.Y - 3)));
        Bookmark2DEdit(session, BmkF("Design.Bookmark.2D.Edit.Copy", loc.Id, itemId), () =>
        {
            session.Items = session.Items.Append(copy).ToArray();
            session.Sel = itemId;
            session.N = next;
            session.Node = null;
        });
        RefreshBookmark2D();
    }

    internal void Bookmark2DScale(double factor)
    {
        // The test !(factor > 0) also rejects NaN as well as zero and negative factors.
        if (Bookmark2DActive() is not { } session || Bookmark2DTarget(session, null) is not { } loc || !(factor > 0)) return;
        var (cx, cy) = Bookmark2DCenter(loc.Paths);
        // Points are scaled about the paths' centre. With centre (0, 0) and factor 1.5, point (2,
        // 4) becomes (3, 6). The results are not rounded.
        var paths = Bookmark2DMap(loc.Paths, q => new CookieCutterPoint(cx + (q.X - cx) * factor, cy + (q.Y - cy) * factor));
        // A factor of exactly 1 is labelled as a scale-down.
        Bookmark2DEdit(session, BmkF(factor > 1 ? "Design.Bookmark.2D.Edit.ScaleUp" : "Design.Bookmark.2D.Edit.ScaleDown", loc.Id), () => Bookmark2DPut(session, loc, paths));
        RefreshBookmark2D();
    }

    internal void Bookmark2DRotate(double degrees)
    {
        if (Bookmark2DActive() is not { } session || Bookmark2DTarget(session, null) is not { } loc) return;
        var (cx, cy) = Bookmark2DCenter(loc.Paths);
        var rad = degrees * Math.PI / 180d;
        var c = Math.Cos(rad);
        var s = Math.Sin(rad);
        // This is a standard rotation about the centre. At 90°, c ≈ 0 and s = 1, so (cx + 1, cy)
        // maps to approximately (cx, cy + 1).
        var paths = Bookmark2DMap(loc.Paths, q => new CookieCutterPoint(
            cx + (q.X - cx) * c - (q.Y - cy) * s,
            cy + (q.X - cx) * s + (q.Y - cy) * c));
        // Positive angles get an explicit "+", negative ones carry their own "−", and zero has no
        // sign. The invariant culture keeps "." as the decimal point in the label.
        var sign = degrees > 0 ? "+" : "";
        Bookmark2DEdit(session, BmkF("Design.Bookmark.2D.Edit.Rotate", loc.Id, sign + degrees.ToString(System.Globalization.CultureInfo.InvariantCulture)), () => Bookmark2DPut(session, loc, paths));
        RefreshBookmark2D();
    }
}
