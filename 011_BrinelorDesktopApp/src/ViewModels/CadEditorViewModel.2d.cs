/*
 * Handles 2D cookie-cutter editing on the canvas: ending drags, inserting and deleting nodes,
 * canvas commands, undo/redo, copy/scale/rotate/delete, toggling an item's kind, and outer-ring
 * keep-only, merge and convert. Each operation fetches the session through Cookie2DActive,
 * resolves the target with Cookie2DTarget, and makes its change inside Cookie2DEdit. Cookie2DEdit
 * records an undo snapshot before the change. Undo and redo swap snapshots between the Hist and
 * Fut stacks. Status messages are kept as deferred text factories in _cc2dNote and shown through
 * RefreshCookieCutter2D.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Editing state for the 2D canvas: items, rings and their ids, selection, active node, tool,
    /// in-progress stroke points and both history stacks.
    /// </summary>
    private Cookie2DSession? _cc2d;
    /// <summary>
    /// Deferred status note; values are captured in locals first so the text reflects the moment
    /// the note was set.
    /// </summary>
    private Func<string>? _cc2dNote;

    // ---- Canvas interaction -------------------------------------------------

    /// <summary>Ends the current canvas drag.</summary>
    internal void CookieCutter2DDragEnded(CookieCutterCanvasDragEventArgs args)
    {
        Cookie2DSession? s = Cookie2DActive();

        // With no drag in progress nothing is cleared and no refresh happens.
        if (s?.Drag is null)
        {
            return;
        }

        s.Drag = null;
        RefreshCookieCutter2D();
    }

    internal void CookieCutter2DInsertNode(string target, int path, int segment, CookieCutterPoint world)
    {
        Cookie2DSession? s = Cookie2DActive();
        Cookie2DTargetPaths? t = s is null ? null : Cookie2DTarget(s, target);

        // Requires an existing path and a segment index that names an existing node of it; the new
        // point goes right after that node.
        if (t is null || path < 0 || path >= t.Paths.Count || segment < 0 || segment >= t.Paths[path].Count)
        {
            return;
        }

        // Converts the canvas world point to the target's local coordinates using the transform
        // from the current values, then rounds it.
        CookieCutterPoint q = Cookie2DRound(Cookie2DToLocal(s, world, Cookie2DTransform(CookieCutterValues())));
        // Example: path [A,B,C] with segment 1 becomes [A,B,q,C], so q lands at node index 2.
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths = Cookie2DReplacePath(t.Paths, path, [.. t.Paths[path].Take(segment + 1), q, .. t.Paths[path].Skip(segment + 1)]);

        Cookie2DEdit(s, CadTexts.Format("Design.CookieCutter.2D.Edit.InsertNode", t.Id), () =>
        {
            Cookie2DPut(s, t, paths);
            s.Sel = t.Id;
            // Selects the target and the inserted node so it can be dragged or deleted next.
            s.Node = new CookieCutterNodeRef(path, segment + 1);
        });
        RefreshCookieCutter2D();
    }

    // ---- Canvas commands ---------------------------------------------------

    internal void CookieCutter2DCommand(CookieCutterCanvasCommand command)
    {
        // Commands not listed here are ignored.
        switch (command)
        {
            case CookieCutterCanvasCommand.RemoveLastPoint:
                CookieCutter2DRemoveLastPoint();
                break;
            case CookieCutterCanvasCommand.DeleteNode:
                CookieCutter2DDeleteNode();
                break;
            case CookieCutterCanvasCommand.DeleteSelection:
                CookieCutter2DDelete();
                break;
            case CookieCutterCanvasCommand.Undo:
                CookieCutter2DUndo();
                break;
            case CookieCutterCanvasCommand.Redo:
                CookieCutter2DRedo();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Returns true when the 2D editor handled the request, even if it only showed a note. Returns
    /// false when there is no session, or when no stroke is in progress and the requested stack is
    /// empty.
    /// </summary>
    internal bool RouteCookieCutterHistoryTo2D(bool undo)
    {
        Cookie2DSession? session = Cookie2DActive();
        if (session is null || (session.Pts.Count == 0 && (undo ? session.Hist.Count : session.Fut.Count) == 0))
        {
            return false;
        }

        // While stroke points exist, history is left untouched and only a note explains why.
        if (session.Pts.Count > 0)
        {
            Cookie2DNote(() => CadTexts[undo ? "Design.CookieCutter.2D.Note.UndoStroke" : "Design.CookieCutter.2D.Note.RedoStroke"]);
        }
        else if (undo)
        {
            CookieCutter2DUndo();
        }
        else
        {
            CookieCutter2DRedo();
        }

        return true;
    }

    private bool CookieCutter2DHasHistoryStep(bool undo)
    {
        // Reads _cc2d directly and checks Cookie2DBelongs instead of going through Cookie2DActive.
        return _cc2d is { } session && Cookie2DBelongs(session) && (undo ? session.Hist.Count : session.Fut.Count) > 0;
    }

    private void NotifyCookieCutter2DHistoryAvailability()
    {
        // Any history change can alter both flags, so both are raised together.
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
    }

    // ---- Undo / redo -------------------------------------------------------

    internal void CookieCutter2DUndo()
    {
        Cookie2DSession? s = Cookie2DActive();

        if (s?.Hist is not { Count: > 0 })
        {
            return;
        }

        // While a line stroke is in progress, undo only shows a note.
        if (s.Pts.Count > 0)
        {
            Cookie2DNote(() => CadTexts["Design.CookieCutter.2D.Note.UndoStroke"]);
            return;
        }

        // Pops the newest snapshot and pushes the current state onto Fut under that snapshot's
        // label, so redo reports the same action name.
        Cookie2DSnapshot back = s.Hist[^1];
        s.Hist.RemoveAt(s.Hist.Count - 1);
        s.Fut.Add(new Cookie2DSnapshot(s.Items, s.Rings, s.Ids, s.Sel, s.From, back.Label));
        s.Items = back.Items;
        s.Rings = back.Rings;
        s.Ids = back.Ids;
        s.Sel = back.Sel;
        s.From = back.From;
        // Node indices may not exist in the restored paths, so the node selection is cleared.
        s.Node = default;
        Cookie2DNote(() => CadTexts.Format("Design.CookieCutter.2D.Note.Undone", back.Label));
    }

    internal void CookieCutter2DRedo()
    {
        Cookie2DSession? s = Cookie2DActive();

        if (s?.Fut is not { Count: > 0 })
        {
            return;
        }

        if (s.Pts.Count > 0)
        {
            Cookie2DNote(() => CadTexts["Design.CookieCutter.2D.Note.RedoStroke"]);
            return;
        }

        // Mirror of undo: pops from Fut and pushes the current state back onto Hist.
        Cookie2DSnapshot fwd = s.Fut[^1];
        s.Fut.RemoveAt(s.Fut.Count - 1);
        s.Hist.Add(new Cookie2DSnapshot(s.Items, s.Rings, s.Ids, s.Sel, s.From, fwd.Label));
        s.Items = fwd.Items;
        s.Rings = fwd.Rings;
        s.Ids = fwd.Ids;
        s.Sel = fwd.Sel;
        s.From = fwd.From;
        s.Node = default;
        Cookie2DNote(() => CadTexts.Format("Design.CookieCutter.2D.Note.Redone", fwd.Label));
    }

    // ---- Copy & transform ----------------------------------------------------

    internal void CookieCutter2DDelete()
    {
        Cookie2DSession? s = Cookie2DActive();

        if (s is null || Cookie2DTarget(s, null) is not { } t)
        {
            return;
        }

        if (t.IsRing)
        {
            Cookie2DEdit(s, CadTexts.Format("Design.CookieCutter.2D.Edit.DeleteRing", t.Id), () =>
            {
                // Rings and Ids are parallel lists, so both are filtered by the same index to stay
                // aligned.
                s.Rings = [.. s.Rings.Where((_, i) => i != t.Index)];
                s.Ids = [.. s.Ids.Where((_, i) => i != t.Index)];
                s.Sel = null;
                s.Node = default;
            });
        }
        else
        {
            Cookie2DEdit(s, CadTexts.Format("Design.CookieCutter.2D.Edit.Delete", t.Id), () =>
            {
                // Items are removed by id rather than by index.
                s.Items = [.. s.Items.Where(x => x.Id != t.Id)];
                s.Sel = null;
                s.Node = default;
            });
        }

        RefreshCookieCutter2D();
    }

    internal void CookieCutter2DCopy()
    {
        Cookie2DSession? s = Cookie2DActive();

        if (s is null || Cookie2DTarget(s, null) is not { } t)
        {
            return;
        }

        if (t.IsRing)
        {
            string id = CookieCutterParameterResolver.NextDrawId(s.Ids);
            // The ring copy is shifted by (+5, -5). Index 0 takes the single mapped path.
            IReadOnlyList<CookieCutterPoint> ring = Cookie2DMap(t.Paths, q => new CookieCutterPoint(q.X + 5d, q.Y - 5d))[0];
            Cookie2DEdit(s, CadTexts.Format("Design.CookieCutter.2D.Edit.Copy", t.Id, id), () =>
            {
                s.Rings = [.. s.Rings, ring];
                s.Ids = [.. s.Ids, id];
                s.Sel = id;
                s.Node = default;
            });
            // Cookie2DEdit runs the mutation immediately, so this count already includes the new
            // ring.
            int pts = s.Rings.Count;
            string from = t.Id;
            _cc2dNote = () => CadTexts.Format("Design.CookieCutter.2D.Note.RingCopied", from, id, pts);
            RefreshCookieCutter2D();
            return;
        }

        (string itemId, int n) = Cookie2DNewItemId(s);
        // The item copy gets a fresh draw id, the "draw" namespace, and a "from" link to its
        // source. Its points are shifted by (+3, -3) and rounded.
        CookieCutterItem copy = t.Item!
            .With("id", CookieCutterJson.Text(itemId))
            .With("ns", CookieCutterJson.Text("draw"))
            .With("from", CookieCutterJson.Text(t.Id))
            .MapPoints(q => Cookie2DRound(new CookieCutterPoint(q.X + 3d, q.Y - 3d)));

        Cookie2DEdit(s, CadTexts.Format("Design.CookieCutter.2D.Edit.Copy", t.Id, itemId), () =>
        {
            s.Items = [.. s.Items, copy];
            s.Sel = itemId;
            // Stores the used number so the next id search starts after it; N is not part of undo
            // snapshots.
            s.N = n;
            s.Node = default;
        });
        RefreshCookieCutter2D();
    }

    internal void CookieCutter2DScale(double factor)
    {
        Cookie2DSession? s = Cookie2DActive();

        // Zero and negative factors are rejected.
        if (s is null || Cookie2DTarget(s, null) is not { } t || factor <= 0)
        {
            return;
        }

        (double cx, double cy) = Cookie2DCenter(t.Paths);
        // Scales about the path centre. Example: centre (10,10), point (14,10), factor 2 gives
        // (18,10).
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths = Cookie2DMap(t.Paths, q => new CookieCutterPoint(cx + (q.X - cx) * factor, cy + (q.Y - cy) * factor));

        // Only factors above 1 are labelled as scale-up; exactly 1 is labelled as scale-down.
        Cookie2DEdit(s, CadTexts.Format(factor > 1 ? "Design.CookieCutter.2D.Edit.ScaleUp" : "Design.CookieCutter.2D.Edit.ScaleDown", t.Id), () => Cookie2DPut(s, t, paths));
        RefreshCookieCutter2D();
    }

    internal void CookieCutter2DRotate(double degrees)
    {
        Cookie2DSession? s = Cookie2DActive();

        if (s is null || Cookie2DTarget(s, null) is not { } t)
        {
            return;
        }

        (double cx, double cy) = Cookie2DCenter(t.Paths);
        double radians = degrees * Math.PI / 180d;
        double cs = Math.Cos(radians);
        double sn = Math.Sin(radians);
        // Standard 2D rotation about the centre. Example: centre (0,0), point (1,0), 90° gives
        // about (0,1), with floating-point residue in X.
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths = Cookie2DMap(t.Paths, q => new CookieCutterPoint(cx + (q.X - cx) * cs - (q.Y - cy) * sn, cy + (q.X - cx) * sn + (q.Y - cy) * cs));
        // Negative values already print their minus sign, and zero gets no sign.
        string signed = degrees > 0 ? "+" : "";

        Cookie2DEdit(s, CadTexts.Format("Design.CookieCutter.2D.Edit.Rotate", t.Id, signed + degrees.ToString(CultureInfo.InvariantCulture)), () => Cookie2DPut(s, t, paths));
        RefreshCookieCutter2D();
    }

    // ---- 2c: node editing ----------------------------------------------------

    internal void CookieCutter2DDeleteNode()
    {
        Cookie2DSession? s = Cookie2DActive();

        if (s?.Node is not { } node || Cookie2DTarget(s, null) is not { } t || node.PathIndex >= t.Paths.Count)
        {
            return;
        }

        IReadOnlyList<CookieCutterPoint> path = t.Paths[node.PathIndex];
        bool closed = t.Closed[node.PathIndex];

        // Closed paths keep at least three nodes and open paths at least one. Example: a closed
        // path with 3 nodes is refused, while an open path with 2 nodes can drop to 1.
        if (path.Count <= (closed ? 3 : 1))
        {
            Cookie2DNote(() => CadTexts[closed ? "Design.CookieCutter.2D.Note.NodeMinClosed" : "Design.CookieCutter.2D.Note.NodeMinOpen"]);
            return;
        }

        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths = Cookie2DReplacePath(t.Paths, node.PathIndex, [.. path.Where((_, i) => i != node.NodeIndex)]);

        // The history label shows the node number 1-based.
        Cookie2DEdit(s, CadTexts.Format("Design.CookieCutter.2D.Edit.DeleteNode", t.Id, node.NodeIndex + 1), () =>
        {
            Cookie2DPut(s, t, paths);
            s.Node = default;
        });
        RefreshCookieCutter2D();
    }

    internal void CookieCutter2DToggle()
    {
        Cookie2DSession? s = Cookie2DActive();

        // Only works in inner mode, and only when the target is an item rather than a ring.
        if (s?.Mode != "inner" || Cookie2DTarget(s, null) is not { Item: { } item } t)
        {
            return;
        }

        CookieCutterToggleResult r = CookieCutterParameterResolver.ToggleItemKind(item);

        if (!r.Ok || r.Item is not { } converted)
        {
            // A Why value of "open" gets its own note; every other failure reason shares the
            // second note.
            Cookie2DNote(() => CadTexts[r.Why == "open" ? "Design.CookieCutter.2D.Note.ToggleOpen" : "Design.CookieCutter.2D.Note.ToggleEmpty"]);
            return;
        }

        Cookie2DEdit(s, CadTexts.Format("Design.CookieCutter.2D.Edit.Toggle", t.Id), () =>
        {
            s.Items = [.. s.Items.Select(x => x.Id == t.Id ? converted : x)];
            s.Node = default;
            // Switches back to the select tool after conversion.
            s.Tool = CookieCutterCanvasTool.Select;
        });

        string idt = t.Id;
        string rule = r.Rule;
        int rings = r.RingCount;
        // The two messages take the same values in a different argument order.
        _cc2dNote = r.To == "fill"
            ? () => CadTexts.Format("Design.CookieCutter.2D.Note.ToFill", idt, rings, rule)
            : () => CadTexts.Format("Design.CookieCutter.2D.Note.ToLine", idt, rule, rings);
        RefreshCookieCutter2D();
    }

    // ---- 2e/2f: outer rings --------------------------------------------------

    internal void CookieCutter2DKeepOnly()
    {
        Cookie2DSession? s = Cookie2DActive();

        // Needs outer mode, a ring as the target, and at least two rings. Example: with 4 rings, 3
        // are removed.
        if (s?.Mode != "outer" || Cookie2DTarget(s, null) is not { IsRing: true } t || s.Rings.Count < 2)
        {
            return;
        }

        int removed = s.Rings.Count - 1;

        Cookie2DEdit(s, CadTexts.Format("Design.CookieCutter.2D.Edit.KeepOnly", t.Id), () =>
        {
            // Keeps only the target's first path together with its id.
            s.Rings = [t.Paths[0]];
            s.Ids = [t.Id];
            s.Node = default;
        });

        string id = t.Id;
        _cc2dNote = () => CadTexts.Format("Design.CookieCutter.2D.Note.KeptOnly", id, removed);
        RefreshCookieCutter2D();
    }

    internal void CookieCutter2DMerge()
    {
        Cookie2DSession? s = Cookie2DActive();

        if (s?.Mode != "outer" || s.Sel is not { } sel)
        {
            return;
        }

        CookieCutterMergeResult r = CookieCutterOuter.MergeRings(s.Rings, s.Ids, sel);

        // Missing selection and no overlap end silently. Other failures show a note with piece or
        // hole counts.
        if (r.Failure is CookieCutterMergeFailure.NoSelection or CookieCutterMergeFailure.NoOverlap)
        {
            return;
        }

        if (!r.Ok)
        {
            int pieces = r.PieceCount;
            int holes = r.HoleCount;
            Cookie2DNote(r.Failure == CookieCutterMergeFailure.Pieces
                ? () => CadTexts.Format("Design.CookieCutter.2D.Note.MergePieces", pieces)
                : () => CadTexts.Format("Design.CookieCutter.2D.Note.MergeHoles", holes));
            return;
        }

        // The history label joins the merged ids with a fullwidth plus sign, while the note uses
        // the localized list separator.
        string taken = string.Join("＋", r.Taken);

        Cookie2DEdit(s, CadTexts.Format("Design.CookieCutter.2D.Edit.Merge", taken, sel), () =>
        {
            s.Rings = r.Rings.ToArray();
            s.Ids = r.Ids.ToArray();
            s.Node = default;
        });

        string list = string.Join(CadTexts["Design.CookieCutter.Arg.ListSeparator"], r.Taken);
        // Node count of the merged ring, or 0 when the result has no ring.
        int nodes = r.Ring?.Count ?? 0;
        _cc2dNote = () => CadTexts.Format("Design.CookieCutter.2D.Note.Merged", list, sel, nodes);
        RefreshCookieCutter2D();
    }

    internal void CookieCutter2DConvert()
    {
        Cookie2DSession? s = Cookie2DActive();

        // Only runs in outer mode, when a reference outline exists and no rings have been created
        // yet.
        if (s?.Mode != "outer" || s.Ref is not { } r || s.Rings.Count > 0)
        {
            return;
        }

        // Gives the reference rings the ids r1..rN in order; the first one is selected.
        List<string> ids = new(Enumerable.Range(1, r.Count).Select(i => "r" + i.ToString(CultureInfo.InvariantCulture)));
        // Passes each reference path through Cookie2DMap with an identity function to form the
        // ring list.
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> rings = Cookie2DMap(r, q => q);
        string name = s.RefName;

        Cookie2DEdit(s, CadTexts.Format("Design.CookieCutter.2D.Edit.Convert", name), () =>
        {
            s.Rings = rings;
            s.Ids = ids;
            s.Sel = ids[0];
            s.Node = default;
            s.From = s.RefFrom;
            s.Tool = CookieCutterCanvasTool.Select;
        });

        // Total nodes across all reference rings, reported in the note.
        int nodes = r.Sum(rr => rr.Count);
        _cc2dNote = () => CadTexts.Format("Design.CookieCutter.2D.Note.Converted", name, nodes);
        RefreshCookieCutter2D();
    }

    /// <summary>
    /// Every recorded edit goes through here. The snapshot is taken before the mutation, so undo
    /// returns to the pre-edit state. Node, Tool and N are not captured.
    /// </summary>
    private static void Cookie2DEdit(Cookie2DSession s, string label, Action mutate)
    {
        s.Hist.Add(new Cookie2DSnapshot(s.Items, s.Rings, s.Ids, s.Sel, s.From, label));

        // Caps history at 60 entries by dropping the oldest.
        if (s.Hist.Count > 60)
        {
            s.Hist.RemoveAt(0);
        }

        // A new edit discards the redo branch.
        s.Fut.Clear();
        mutate();
    }

    /// <summary>
    /// Sets the note and refreshes the canvas so the note appears at once.
    /// </summary>
    private void Cookie2DNote(Func<string> note)
    {
        _cc2dNote = note;
        RefreshCookieCutter2D();
    }

    // Next free draw id "s<n>" and its number.
    private static (string Id, int N) Cookie2DNewItemId(Cookie2DSession s)
    {
        HashSet<string> ids = [.. s.Items.Select(i => i.Id)];
        // Searches upward from the last used number, skipping ids already taken. Example: N = 2
        // with s3 in use yields s4.
        int n = s.N + 1;

        while (ids.Contains(CookieCutterParameterResolver.ItemId("draw", "s" + n.ToString(CultureInfo.InvariantCulture))))
        {
            n++;
        }

        return (CookieCutterParameterResolver.ItemId("draw", "s" + n.ToString(CultureInfo.InvariantCulture)), n);
    }
}
