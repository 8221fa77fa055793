/*
 * Turns pointer, keyboard and command input on the 2D emboss canvas into edits of the active
 * session: it collects stroke points, finishes strokes into rings (outer mode) or fill/line items,
 * and switches tools. It also selects, drags, inserts nodes, deletes, copies, and undoes or
 * redoes. Every entry point first fetches the session through EmbossTool2DActive and returns early
 * when there is none. Undoable changes run inside EmbossTool2DEdit under a localized label, and
 * the view is then redrawn with RefreshEmbossTool2D. The in-progress stroke (Pts) blocks tool
 * switching, undo and redo until it is finished or discarded. Rings and Ids are parallel lists
 * that must grow and shrink together.
 */
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using TorviNia.Core.Templates;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    /// <summary>
    /// The world point is converted to session-local coordinates with the current transform and
    /// rounded before it is stored. The Select tool ignores clicks. Any pending note is cleared so
    /// that an old hint does not outlive new input.
    /// </summary>
    internal void EmbossTool2DAddPoint(CookieCutterPoint world)
    {
        var session = EmbossTool2DActive();
        if (session == null || session.Tool == CookieCutterCanvasTool.Select) return;
        session.Pts.Add(EmbossTool2DRound(EmbossTool2DToLocal(session, world, EmbossTool2DTransform(session))));
        _emt2dNote = null; RefreshEmbossTool2D();
    }

    internal void EmbossTool2DRemoveLastPoint()
    {
        var session = EmbossTool2DActive();
        // The property pattern rejects both a missing session and an empty stroke in one test.
        if (session is not { Pts.Count: > 0 }) return;
        session.Pts.RemoveAt(session.Pts.Count - 1);
        RefreshEmbossTool2D();
    }

    /// <summary>
    /// Discards the whole unfinished stroke, unlike EmbossTool2DRemoveLastPoint. Neither runs
    /// through EmbossTool2DEdit, so stroke editing adds no history step.
    /// </summary>
    internal void EmbossTool2DUndoStroke()
    {
        var session = EmbossTool2DActive();
        if (session is not { Pts.Count: > 0 }) return;
        session.Pts.Clear();
        RefreshEmbossTool2D();
    }

    internal void EmbossTool2DFinishStroke()
    {
        var session = EmbossTool2DActive();
        if (session is not { Pts.Count: > 0 }) return;
        // ToArray takes a copy, so the points kept in the new ring or item survive the Pts.Clear()
        // calls inside the edit lambdas.
        var points = (IReadOnlyList<CookieCutterPoint>)session.Pts.ToArray();
        // In outer mode the stroke becomes a ring, which needs at least three points.
        if (session.Mode == "outer")
        {
            if (points.Count < 3) { EmbossTool2DSetNote(() => EmtT("Design.EmbossTool.2D.Note.RingMin")); return; }
            // Replace swaps the ring at the selected index for the stroke and keeps that ring's
            // id, so Ids is left untouched.
            if (session.Tool == CookieCutterCanvasTool.Replace)
            {
                var ring = EmbossTool2DTarget(session);
                if (ring is not { IsRing: true }) { EmbossTool2DSetNote(() => EmtT("Design.EmbossTool.2D.Note.ReplaceNoSel")); return; }
                EmbossTool2DEdit(session, EmtF("Design.EmbossTool.2D.Edit.Replace", ring.Id), () =>
                {
                    session.Rings = [.. session.Rings.Select((r, i) => i == ring.Index ? points : r)];
                    session.Pts.Clear(); session.Node = null;
                });
                RefreshEmbossTool2D();
                return;
            }
            // NextDrawId derives a fresh id from the existing ring ids. The ring and its id are
            // appended together to keep the two lists aligned by index.
            var id = CookieCutterParameterResolver.NextDrawId(session.Ids);
            var before = session.Rings.Count;
            EmbossTool2DEdit(session, EmtF("Design.EmbossTool.2D.Edit.Append", id), () =>
            {
                session.Rings = [.. session.Rings, points];
                session.Ids = [.. session.Ids, id];
                session.Pts.Clear(); session.Sel = id; session.Node = null;
            });
            // Set only when rings already existed, for example with before = 2 the note reports
            // the new ring as number 3.
            if (before > 0) _emt2dNote = () => EmtF("Design.EmbossTool.2D.Note.RingAppended", id, before + 1);
            RefreshEmbossTool2D();
            return;
        }
        // Fill needs three points, and every tool except Line needs two, so a single-point stroke
        // is accepted only with the Line tool.
        if (session.Tool == CookieCutterCanvasTool.Fill && points.Count < 3) { EmbossTool2DSetNote(() => EmtT("Design.EmbossTool.2D.Note.FillMin")); return; }
        if (session.Tool != CookieCutterCanvasTool.Line && points.Count < 2) { EmbossTool2DSetNote(() => EmtT("Design.EmbossTool.2D.Note.LineMin")); return; }
        var (itemId, n) = EmbossTool2DNewItemId(session);
        var rawItem = session.Tool == CookieCutterCanvasTool.Fill
            ? CookieCutterItem.Fill(itemId, "draw", [points], "nonzero")
            : CookieCutterItem.Line(itemId, "draw", points, session.Tool == CookieCutterCanvasTool.Closed && points.Count >= 3, null, null);
        var item = EmbossTool2DWrapped(rawItem, session.Geo);
        var label = EmtF(session.Tool == CookieCutterCanvasTool.Fill ? "Design.EmbossTool.2D.Edit.DrawFill" : "Design.EmbossTool.2D.Edit.DrawLine", itemId);
        EmbossTool2DEdit(session, label, () =>
        {
            session.Items = [.. session.Items, item];
            session.Pts.Clear(); session.Sel = itemId; session.N = n; session.Node = null;
        });
        RefreshEmbossTool2D();
    }

    /// <summary>
    /// Unknown tool names fall back to Select.
    /// </summary>
    internal void SetEmbossTool2DTool(string tool)
    {
        var session = EmbossTool2DActive();
        if (session == null) return;
        var t = tool switch
        {
            "line" => CookieCutterCanvasTool.Line,
            "closed" => CookieCutterCanvasTool.Closed,
            "fill" => CookieCutterCanvasTool.Fill,
            "replace" => CookieCutterCanvasTool.Replace,
            _ => CookieCutterCanvasTool.Select
        };
        // Line and Closed are refused in outer mode and Replace is refused outside it, with no
        // note.
        if ((t is CookieCutterCanvasTool.Line or CookieCutterCanvasTool.Closed) && session.Mode == "outer") return;
        if (t == CookieCutterCanvasTool.Replace && session.Mode != "outer") return;
        if (session.Pts.Count > 0)
        {
            // The count is copied into a local, so the deferred note reports the number of points
            // at this moment.
            var points = session.Pts.Count;
            EmbossTool2DSetNote(() => EmtF("Design.EmbossTool.2D.Note.ToolStroke", points));
            return;
        }
        // Switching to Replace requires a ring to be selected already.
        if (t == CookieCutterCanvasTool.Replace && EmbossTool2DTarget(session) is not { IsRing: true })
        {
            EmbossTool2DSetNote(() => EmtT("Design.EmbossTool.2D.Note.ReplaceNeedsSel"));
            return;
        }
        session.Tool = t;
        session.Node = null;
        _emt2dNote = null;
        RefreshEmbossTool2D();
    }

    internal void EmbossTool2DSelect(string? target, int path, int node)
    {
        var session = EmbossTool2DActive();
        if (session == null || EmbossTool2DTarget(session, target) is not { } paths) return;
        session.Sel = paths.Id;
        // The node is kept only when both indices are in range. For example, path 0 and node 5 on
        // a four-point path clears Node but still selects the target.
        session.Node = node >= 0 && path >= 0 && path < paths.Paths.Count && node < paths.Paths[path].Count ? new(path, node) : null;
        RefreshEmbossTool2D();
    }

    internal void EmbossTool2DClearSelection()
    {
        var session = EmbossTool2DActive();
        if (session == null || (session.Sel == null && session.Node == null)) return;
        session.Sel = null; session.Node = null; RefreshEmbossTool2D();
    }

    internal void EmbossTool2DDragStarted(CookieCutterCanvasDragEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var session = EmbossTool2DActive();
        if (session == null || EmbossTool2DTarget(session, args.TargetId) is not { } paths) return;
        session.Sel = paths.Id;
        var label = args.IsNodeDrag ? EmtF("Design.EmbossTool.2D.Edit.MoveNode", paths.Id, args.NodeIndex + 1) : EmtF("Design.EmbossTool.2D.Edit.Move", paths.Id);
        // Runs an edit with no change, so the drag is labelled once. The later moves in
        // EmbossTool2DDragMoved write through EmbossTool2DPut without further edits.
        EmbossTool2DEdit(session, label, () => { });
        // Keeps the paths and transform from the start of the drag. Every move is rebuilt from
        // these originals rather than from the previous move's result.
        session.Drag = new(paths.Id, args.PathIndex, args.NodeIndex, paths.Paths, EmbossTool2DTransform(session));
        if (args.IsNodeDrag) session.Node = new(args.PathIndex, args.NodeIndex);
        RefreshEmbossTool2D();
    }

    internal void EmbossTool2DDragMoved(CookieCutterCanvasDragEventArgs args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var session = EmbossTool2DActive();
        // Moves whose target differs from the one being dragged are ignored.
        if (session is not { Drag: { } drag } || drag.Target != args.TargetId || EmbossTool2DTarget(session, drag.Target) is not { } paths) return;
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> next;
        // With a valid node index, only that node jumps to the rounded pointer position. Otherwise
        // every point of every path is shifted by the local delta, unrounded.
        if (drag.Node >= 0 && drag.Path >= 0 && drag.Path < drag.Paths.Count && drag.Node < drag.Paths[drag.Path].Count)
        {
            var local = EmbossTool2DRound(EmbossTool2DToLocal(session, args.Current, drag.Transform));
            next = EmbossTool2DReplacePath(drag.Paths, drag.Path, drag.Paths[drag.Path].Select((q, i) => i == drag.Node ? local : q));
        }
        else
        {
            var delta = EmbossTool2DLocalDelta(session, args.DeltaX, args.DeltaY, drag.Transform);
            next = EmbossTool2DMap(drag.Paths, q => new(q.X + delta.X, q.Y + delta.Y));
        }
        EmbossTool2DPut(session, paths, next);
        RefreshEmbossTool2D();
    }

    internal void EmbossTool2DDragEnded(CookieCutterCanvasDragEventArgs args)
    {
        var session = EmbossTool2DActive();
        if (session is not { Drag: { } drag }) return;
        session.Drag = null;
        // The target item is wrapped again once the drag is over, after its points changed freely
        // during the moves.
        EmbossTool2DWrapItem(session, drag.Target);
        RefreshEmbossTool2D();
    }

    internal void EmbossTool2DInsertNode(string? target, int path, int segment, CookieCutterPoint world)
    {
        var session = EmbossTool2DActive();
        // The segment index must be an existing node of the path, because the new point is
        // inserted right after that node.
        if (session == null || EmbossTool2DTarget(session, target) is not { } paths || path < 0 || path >= paths.Paths.Count || segment < 0 || segment >= paths.Paths[path].Count) return;
        var point = EmbossTool2DRound(EmbossTool2DToLocal(session, world, EmbossTool2DTransform(session)));
        // For example, path [A, B, C] with segment 1 becomes [A, B, P, C], and the selected node
        // becomes index 2.
        var next = EmbossTool2DReplacePath(paths.Paths, path, paths.Paths[path].Take(segment + 1).Append(point).Concat(paths.Paths[path].Skip(segment + 1)));
        EmbossTool2DEdit(session, EmtF("Design.EmbossTool.2D.Edit.InsertNode", paths.Id), () => { EmbossTool2DPut(session, paths, next); session.Sel = paths.Id; session.Node = new(path, segment + 1); });
        RefreshEmbossTool2D();
    }

    internal void EmbossTool2DCommand(CookieCutterCanvasCommand command)
    {
        // Commands not listed here are ignored.
        switch (command)
        {
            case CookieCutterCanvasCommand.RemoveLastPoint: EmbossTool2DRemoveLastPoint(); break;
            case CookieCutterCanvasCommand.DeleteNode: EmbossTool2DDeleteNode(); break;
            case CookieCutterCanvasCommand.DeleteSelection: EmbossTool2DDelete(); break;
            case CookieCutterCanvasCommand.Undo: EmbossTool2DUndo(); break;
            case CookieCutterCanvasCommand.Redo: EmbossTool2DRedo(); break;
        }
    }

    internal void EmbossTool2DShortcutBlocked()
    {
        if (EmbossTool2DActive() == null) return;
        EmbossTool2DSetNote(() => EmtT("Design.EmbossTool.2D.Note.ShortcutBlocked"));
    }

    /// <summary>
    /// Returns true when the 2D session took the request, even if it only showed a note, and false
    /// to let the caller handle undo or redo itself.
    /// </summary>
    internal bool RouteEmbossToolHistoryTo2D(bool undo)
    {
        var session = EmbossTool2DActive();
        if (session == null || (session.Pts.Count == 0 && (undo ? session.Hist.Count : session.Fut.Count) == 0)) return false;
        if (session.Pts.Count > 0) EmbossTool2DSetNote(() => EmtT(undo ? "Design.EmbossTool.2D.Note.UndoStroke" : "Design.EmbossTool.2D.Note.RedoStroke"));
        else if (undo) EmbossTool2DUndo(); else EmbossTool2DRedo();
        return true;
    }

    internal bool EmbossTool2DHasHistoryStep(bool undo)
    {
        // Reads _emt2d directly and checks EmbossTool2DBelongs instead of going through
        // EmbossTool2DActive.
        return _emt2d is { } session && EmbossTool2DBelongs(session)
               && ((undo ? session.Hist.Count : session.Fut.Count) > 0);
    }

    private void NotifyEmbossTool2DHistoryAvailability()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
    }

    internal void EmbossTool2DUndo()
    {
        var session = EmbossTool2DActive();
        if (session is not { Hist.Count: > 0 }) return;
        // An unfinished stroke blocks undo, and only a note is shown.
        if (session.Pts.Count > 0) { EmbossTool2DSetNote(() => EmtT("Design.EmbossTool.2D.Note.UndoStroke")); return; }
        var last = session.Hist[^1]; session.Hist.RemoveAt(session.Hist.Count - 1);
        // The current state is pushed onto Fut under the label of the step being undone, so redo
        // and its note report the same label.
        session.Fut.Add(new(session.Items, session.Rings, session.Ids, session.Sel, session.From, last.Label));
        // Node is cleared because its indices may not fit the restored paths.
        session.Items = last.Items; session.Rings = last.Rings; session.Ids = last.Ids; session.Sel = last.Sel; session.From = last.From; session.Node = null;
        EmbossTool2DSetNote(() => EmtF("Design.EmbossTool.2D.Note.Undone", last.Label));
    }

    internal void EmbossTool2DRedo()
    {
        var session = EmbossTool2DActive();
        if (session is not { Fut.Count: > 0 }) return;
        if (session.Pts.Count > 0) { EmbossTool2DSetNote(() => EmtT("Design.EmbossTool.2D.Note.RedoStroke")); return; }
        var last = session.Fut[^1]; session.Fut.RemoveAt(session.Fut.Count - 1);
        // This mirrors undo: the current state goes back onto Hist under the label being redone.
        session.Hist.Add(new(session.Items, session.Rings, session.Ids, session.Sel, session.From, last.Label));
        session.Items = last.Items; session.Rings = last.Rings; session.Ids = last.Ids; session.Sel = last.Sel; session.From = last.From; session.Node = null;
        EmbossTool2DSetNote(() => EmtF("Design.EmbossTool.2D.Note.Redone", last.Label));
    }

    internal void EmbossTool2DDelete()
    {
        var session = EmbossTool2DActive();
        if (session == null || EmbossTool2DTarget(session) is not { } paths) return;
        if (paths.IsRing)
        {
            EmbossTool2DEdit(session, EmtF("Design.EmbossTool.2D.Edit.DeleteRing", paths.Id), () =>
            {
                // Rings and Ids are filtered by the same index to keep them aligned.
                session.Rings = [.. session.Rings.Where((_, i) => i != paths.Index)];
                session.Ids = [.. session.Ids.Where((_, i) => i != paths.Index)];
                session.Sel = null; session.Node = null;
            });
        }
        else
        {
            EmbossTool2DEdit(session, EmtF("Design.EmbossTool.2D.Edit.Delete", paths.Id), () =>
            {
                // Removes every item whose id equals the selected id.
                session.Items = [.. session.Items.Where(x => x.Id != paths.Id)];
                session.Sel = null; session.Node = null;
            });
        }
        RefreshEmbossTool2D();
    }

    internal void EmbossTool2DCopy()
    {
        var session = EmbossTool2DActive();
        if (session == null || EmbossTool2DTarget(session) is not { } paths) return;
        if (paths.IsRing)
        {
            var id = CookieCutterParameterResolver.NextDrawId(session.Ids);
            // Only the first path is copied, shifted by (+5, −5) without rounding, so (10, 10)
            // becomes (15, 5).
            var ring = EmbossTool2DMap(paths.Paths, q => new CookieCutterPoint(q.X + 5, q.Y - 5))[0];
            EmbossTool2DEdit(session, EmtF("Design.EmbossTool.2D.Edit.Copy", paths.Id, id), () => { session.Rings = [.. session.Rings, ring]; session.Ids = [.. session.Ids, id]; session.Sel = id; session.Node = null; });
            // Read after the edit, so the count includes the new copy.
            var count = session.Rings.Count;
            var from = paths.Id;
            _emt2dNote = () => EmtF("Design.EmbossTool.2D.Note.RingCopied", from, id, count);
            RefreshEmbossTool2D();
            return;
        }
        var (itemId, n) = EmbossTool2DNewItemId(session);
        // The copy gets a new id, the "draw" namespace and a "from" field naming its source. Its
        // points are shifted by (+3, −3) and rounded before wrapping with the session geometry.
        var copy = EmbossTool2DWrapped(paths.Item.With("id", CookieCutterJson.Text(itemId)).With("ns", CookieCutterJson.Text("draw"))
            .With("from", CookieCutterJson.Text(paths.Id))
            .MapPoints(q => EmbossTool2DRound(new CookieCutterPoint(q.X + 3, q.Y - 3))), session.Geo);
        EmbossTool2DEdit(session, EmtF("Design.EmbossTool.2D.Edit.Copy", paths.Id, itemId), () => { session.Items = [.. session.Items, copy]; session.Sel = itemId; session.N = n; session.Node = null; });
        RefreshEmbossTool2D();
    }
}
