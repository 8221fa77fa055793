/*
 * Handles pointer and command edits of the 2D stencil drawing: selection, dragging, node insertion
 * and deletion, undo and redo, and delete, copy, scale and rotate of the selected target. Most
 * operations first fetch the session with Stencil2DActive and resolve a target with
 * Stencil2DTarget. They build the new geometry outside the session, apply it through Stencil2DEdit
 * under a localized label, then call RefreshStencil2D. A drag snapshots its starting paths and
 * transform, and every move is recomputed from that snapshot. Undo and redo exchange snapshots
 * between the Hist and Fut stacks and are refused while stroke points are pending in Pts.
 */
using System.Globalization;
using Avalonia;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
	private IDesktopLocalizationService CadTexts { get; } = App.GetLanguageContext().Texts;

	/// <summary>
	/// The panel is refreshed only when the bridge or hole selection actually changes; any other
	/// mode leaves the remembered selections untouched.
	/// </summary>
	private void Stencil2DRememberSelection(Stencil2DSession s)
	{
		if (s.Mode == "bridge" && _stcSelectedBridge != s.Sel)
		{
			_stcSelectedBridge = s.Sel;
			RefreshStencilPanel();
		}
		else if (s.Mode == "hole" && _stcSelectedHole != s.Sel)
		{
			_stcSelectedHole = s.Sel;
			RefreshStencilPanel();
		}
	}

	internal void Stencil2DClearSelection()
	{
		var s = Stencil2DActive();
		// Returns without refreshing when neither a target nor a node is selected.
		if (s is null || (s.Sel is null && s.Node is null)) return;
		s.Sel = null;
		s.Node = null;
		RefreshStencil2D();
	}

	internal void Stencil2DDragStarted(CookieCutterCanvasDragEventArgs args)
	{
		ArgumentNullException.ThrowIfNull(args);
		var s = Stencil2DActive();
		if (s is null || Stencil2DTarget(s, args.TargetId) is not { } target) return;
		s.Sel = target.Id;
		var label = args.IsNodeDrag
			? CadTexts.Format(target.Bridge is null ? "Design.Stencil.2D.Edit.MoveNode" : "Design.Stencil.2D.Edit.MoveBridgeEnd", target.Id, args.NodeIndex + 1)
			: CadTexts.Format("Design.Stencil.2D.Edit.Move", target.Id);
		// The drag start is the only step that goes through Stencil2DEdit, with an empty action
		// and the move label. Stencil2DDragMoved writes with Stencil2DPut directly, so the
		// individual moves are not separate Stencil2DEdit calls.
		Stencil2DEdit(s, label, static () => { });
		// The starting paths and transform are kept so every move is rebuilt from the original
		// geometry. DeltaX and DeltaY are therefore applied to the start position rather than
		// added onto the previous move.
		s.Drag = new Stencil2DDrag(target.Id, args.PathIndex, args.NodeIndex, target.Paths, Stencil2DTransform(StencilValues()));
		// Node indices are zero-based; the labels above show NodeIndex + 1.
		if (args.IsNodeDrag) s.Node = new CookieCutterNodeRef(args.PathIndex, args.NodeIndex);
		RefreshStencil2D();
	}

	internal void Stencil2DDragMoved(CookieCutterCanvasDragEventArgs args)
	{
		ArgumentNullException.ThrowIfNull(args);
		// Moves reported for a different target than the one the drag began on are ignored.
		if (Stencil2DActive() is not { Drag: { } drag } s || drag.Target != args.TargetId || Stencil2DTarget(s, drag.Target) is not { } target)
			return;
		IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths;
		// A node drag needs valid path and node indices; otherwise, for example with Node -1, the
		// whole target is translated.
		if (drag.Node >= 0 && drag.Path >= 0 && drag.Path < drag.Paths.Count && drag.Node < drag.Paths[drag.Path].Count)
		{
			// The pointer position is converted with the transform captured at drag start, then
			// rounded. Only the dragged node is replaced.
			var local = Stencil2DRound(Stencil2DToLocal(s, args.Current, drag.Transform));
			paths = Stencil2DReplacePath(drag.Paths, drag.Path, drag.Paths[drag.Path].Select((q, i) => i == drag.Node ? local : q));
		}
		else
		{
			var delta = Stencil2DLocalDelta(s, args.DeltaX, args.DeltaY, drag.Transform);
			paths = Stencil2DMap(drag.Paths, q => new CookieCutterPoint(q.X + delta.X, q.Y + delta.Y));
		}
		Stencil2DPut(s, target, paths);
		RefreshStencil2D();
	}

	internal void Stencil2DDragEnded(CookieCutterCanvasDragEventArgs args)
	{
		if (Stencil2DActive() is not { Drag: not null } s) return;
		s.Drag = null;
		RefreshStencil2D();
	}

	internal void Stencil2DInsertNode(string target, int path, int segment, CookieCutterPoint world)
	{
		// Only plain items accept inserted nodes, not bridges or holes. The segment index must be
		// an existing node index of that path.
		if (Stencil2DActive() is not { } s || Stencil2DTarget(s, target) is not { Bridge: null, Hole: null } t || path < 0 || path >= t.Paths.Count || segment < 0 || segment >= t.Paths[path].Count)
			return;
		var point = Stencil2DRound(Stencil2DToLocal(s, world, Stencil2DTransform(StencilValues())));
		// The new point goes after node segment. With 4 nodes and segment 3, Take(4) keeps all of
		// them, the point is appended and Skip(4) adds nothing.
		var paths = Stencil2DReplacePath(t.Paths, path,
			t.Paths[path].Take(segment + 1).Append(point).Concat(t.Paths[path].Skip(segment + 1)));
		Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.InsertNode", t.Id), () =>
		{
			Stencil2DPut(s, t, paths);
			s.Sel = t.Id;
			// The inserted node becomes the selected node at index segment + 1.
			s.Node = new CookieCutterNodeRef(path, segment + 1);
		});
		RefreshStencil2D();
	}

	/// <summary>
	/// Command values not listed here do nothing.
	/// </summary>
	internal void Stencil2DCommand(CookieCutterCanvasCommand command) { switch (command) { case CookieCutterCanvasCommand.RemoveLastPoint: Stencil2DRemoveLastPoint(); break; case CookieCutterCanvasCommand.DeleteNode: Stencil2DDeleteNode(); break; case CookieCutterCanvasCommand.DeleteSelection: Stencil2DDelete(); break; case CookieCutterCanvasCommand.Undo: Stencil2DUndo(); break; case CookieCutterCanvasCommand.Redo: Stencil2DRedo(); break; } }
	internal void Stencil2DShortcutBlocked() { if (Stencil2DActive() is null) return; Stencil2DSetNote(() => CadTexts["Design.Stencil.2D.Note.ShortcutBlocked"]); }

	internal bool RouteStencilHistoryTo2D(bool undo)
	{
		// Returns false only when there is no session, or when no stroke is pending and the
		// requested stack is empty, so the caller can handle the step itself. A pending stroke
		// still returns true, after showing a note.
		if (Stencil2DActive() is not { } s || s.Pts.Count == 0 && (undo ? s.Hist.Count : s.Fut.Count) == 0) return false;
		if (s.Pts.Count > 0) Stencil2DSetNote(() => CadTexts[undo ? "Design.Stencil.2D.Note.UndoStroke" : "Design.Stencil.2D.Note.RedoStroke"]);
		else if (undo) Stencil2DUndo(); else Stencil2DRedo();
		return true;
	}

	/// <summary>
	/// Reads _stc2d directly and checks it with Stencil2DBelongs, without going through
	/// Stencil2DActive.
	/// </summary>
	internal bool Stencil2DHasHistoryStep(bool undo)
		=> _stc2d is { } session && Stencil2DBelongs(session) && (undo ? session.Hist.Count : session.Fut.Count) > 0;

	private void NotifyStencil2DHistoryAvailability()
	{
		OnPropertyChanged(nameof(CanUndo));
		OnPropertyChanged(nameof(CanRedo));
	}

	internal void Stencil2DUndo()
	{
		if (Stencil2DActive() is not { Hist.Count: > 0 } s) return;
		if (s.Pts.Count > 0) { Stencil2DSetNote(() => CadTexts["Design.Stencil.2D.Note.UndoStroke"]); return; }
		// The popped label is reused for the snapshot pushed onto Fut, so redoing shows the same
		// label. Node is cleared because snapshots hold no node.
		var previous = s.Hist[^1];
		s.Hist.RemoveAt(s.Hist.Count - 1);
		s.Fut.Add(new Stencil2DSnapshot(s.Items, s.Rings, s.Ids, s.Bridges, s.Holes, s.Sel, s.From, previous.Label));
		s.Items = previous.Items; s.Rings = previous.Rings; s.Ids = previous.Ids;
		s.Bridges = previous.Bridges; s.Holes = previous.Holes; s.Sel = previous.Sel; s.From = previous.From; s.Node = null;
		Stencil2DSetNote(() => CadTexts.Format("Design.Stencil.2D.Note.Undone", previous.Label));
	}

	internal void Stencil2DRedo()
	{
		if (Stencil2DActive() is not { Fut.Count: > 0 } s) return;
		if (s.Pts.Count > 0) { Stencil2DSetNote(() => CadTexts["Design.Stencil.2D.Note.RedoStroke"]); return; }
		// Mirrors Stencil2DUndo with the two stacks swapped.
		var next = s.Fut[^1];
		s.Fut.RemoveAt(s.Fut.Count - 1);
		s.Hist.Add(new Stencil2DSnapshot(s.Items, s.Rings, s.Ids, s.Bridges, s.Holes, s.Sel, s.From, next.Label));
		s.Items = next.Items; s.Rings = next.Rings; s.Ids = next.Ids;
		s.Bridges = next.Bridges; s.Holes = next.Holes; s.Sel = next.Sel; s.From = next.From; s.Node = null;
		Stencil2DSetNote(() => CadTexts.Format("Design.Stencil.2D.Note.Redone", next.Label));
	}

	internal void Stencil2DDelete()
	{
		if (Stencil2DActive() is not { } s || Stencil2DTarget(s, null) is not { } t) return;
		// Bridges, holes and items are removed by Id, and rings by t.Index. Rings and Ids are
		// filtered by the same index so the two lists stay parallel.
		if (t.Bridge is not null) Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.DeleteBridge", t.Id), () => { s.Bridges = [.. s.Bridges.Where(b => b.Id != t.Id)]; s.Sel = null; s.Node = null; });
		else if (t.Hole is not null) Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.DeleteHole", t.Id), () => { s.Holes = [.. s.Holes.Where(h => h.Id != t.Id)]; s.Sel = null; s.Node = null; });
		else if (t.IsRing) Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.DeleteRing", t.Id), () => { s.Rings = [.. s.Rings.Where((_, i) => i != t.Index)]; s.Ids = [.. s.Ids.Where((_, i) => i != t.Index)]; s.Sel = null; s.Node = null; });
		else Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.Delete", t.Id), () => { s.Items = [.. s.Items.Where(x => x.Id != t.Id)]; s.Sel = null; s.Node = null; });
		RefreshStencil2D();
	}

	internal void Stencil2DCopy()
	{
		if (Stencil2DActive() is not { } s || Stencil2DTarget(s, null) is not { } t) return;
		if (t.Bridge is { } bridge)
		{
			// The copy is offset by (+3, -3) and built from the first and last points of its first
			// path. Its src becomes user, its anchor is cleared, and the returned counter is
			// stored in BridgeN.
			var (copyId, bridgeN) = StencilParameterResolver.NextBridgeId(Stencil2DIdValues(s));
			var copy = Stencil2DMap(t.Paths, q => new CookieCutterPoint(q.X + 3, q.Y - 3))[0];
			var copied = Stencil2DBridgeFrom(bridge, copy[0], copy[^1]).WithId(copyId).With("src", CookieCutterJson.Text("user")).WithAnchor(null);
			Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.Copy", t.Id, copyId), () => { s.Bridges = [.. s.Bridges, copied]; s.BridgeN = bridgeN; s.Sel = copyId; s.Node = null; });
			RefreshStencil2D();
		}
		else if (t.Hole is { } hole)
		{
			var (copyId, holeN) = StencilParameterResolver.NextHoleId(Stencil2DIdValues(s));
			// The hole keeps its diameter and is offset and rounded to 3 decimals: a hole at (10,
			// 20) is copied to (13, 17).
			var copied = StencilParameterResolver.NewHole(copyId, Math.Round(hole.X + 3, 3), Math.Round(hole.Y - 3, 3), hole.Diameter);
			Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.Copy", t.Id, copyId), () => { s.Holes = [.. s.Holes, copied]; s.HoleN = holeN; s.Sel = copyId; s.Node = null; });
			RefreshStencil2D();
		}
		else if (t.IsRing)
		{
			var id = StencilParameterResolver.NextDrawId(s.Ids);
			// Rings are offset by (+5, -5), and Rings and Ids are appended together.
			var ring = Stencil2DMap(t.Paths, q => new CookieCutterPoint(q.X + 5, q.Y - 5))[0];
			Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.Copy", t.Id, id), () => { s.Rings = [.. s.Rings, ring]; s.Ids = [.. s.Ids, id]; s.Sel = id; s.Node = null; });
			// The count is read after the Stencil2DEdit call and is captured with from and id for
			// the note text.
			var count = s.Rings.Count;
			var from = t.Id;
			_stc2dNote = () => CadTexts.Format("Design.Stencil.2D.Note.RingCopied", from, id, count);
			RefreshStencil2D();
		}
		else
		{
			var (itemId, n) = Stencil2DNewItemId(s);
			// The copy gets a new id, namespace draw and a from field naming its source. Its
			// points are shifted by (+3, -3) and rounded.
			var copy = t.Item.With("id", CookieCutterJson.Text(itemId)).With("ns", CookieCutterJson.Text("draw")).With("from", CookieCutterJson.Text(t.Id)).MapPoints(q => Stencil2DRound(new CookieCutterPoint(q.X + 3, q.Y - 3)));
			Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.Copy", t.Id, itemId), () => { s.Items = [.. s.Items, copy]; s.Sel = itemId; s.N = n; s.Node = null; });
			RefreshStencil2D();
		}
	}

	internal void Stencil2DScale(double factor)
	{
		// Holes are not scaled. Zero, negative and NaN factors are rejected by !(factor > 0).
		if (Stencil2DActive() is not { } s || Stencil2DTarget(s, null) is not { Hole: null } t || !(factor > 0)) return;
		var (cx, cy) = Stencil2DCenter(t.Paths);
		// Scaling is about the centre: with the centre at (0, 0) and factor 1.5, a point at (2, 4)
		// moves to (3, 6). For bridges the labels read as longer or shorter.
		var paths = Stencil2DMap(t.Paths, q => new CookieCutterPoint(cx + (q.X - cx) * factor, cy + (q.Y - cy) * factor));
		var key = t.Bridge is not null ? factor > 1 ? "Design.Stencil.2D.Edit.Longer" : "Design.Stencil.2D.Edit.Shorter" : factor > 1 ? "Design.Stencil.2D.Edit.ScaleUp" : "Design.Stencil.2D.Edit.ScaleDown";
		Stencil2DEdit(s, CadTexts.Format(key, t.Id), () => Stencil2DPut(s, t, paths));
		RefreshStencil2D();
	}

	internal void Stencil2DRotate(double degrees)
	{
		if (Stencil2DActive() is not { } s || Stencil2DTarget(s, null) is not { Hole: null } t) return;
		var (cx, cy) = Stencil2DCenter(t.Paths);
		var radians = degrees * Math.PI / 180.0;
		var cos = Math.Cos(radians); var sin = Math.Sin(radians);
		// Rotates each point about the centre: a point 1 unit right of the centre, turned by 90
		// degrees, ends up about 1 unit above it.
		var paths = Stencil2DMap(t.Paths, q => new CookieCutterPoint(cx + (q.X - cx) * cos - (q.Y - cy) * sin, cy + (q.X - cx) * sin + (q.Y - cy) * cos));
		// Positive angles get an explicit plus sign, negative ones already carry a minus sign, and
		// zero gets none. Invariant culture keeps a decimal point in the label.
		var suffix = degrees > 0 ? "+" : "";
		Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.Rotate", t.Id, suffix + degrees.ToString(CultureInfo.InvariantCulture)), () => Stencil2DPut(s, t, paths));
		RefreshStencil2D();
	}

	internal void Stencil2DDeleteNode()
	{
		// A node must be selected and its path index must exist in the target.
		if (Stencil2DActive() is not { Node: { } node } s || Stencil2DTarget(s, null) is not { } t || node.PathIndex >= t.Paths.Count) return;
		// Bridge ends cannot be deleted; the node selection is dropped and a note is shown
		// instead.
		if (t.Bridge is not null) { s.Node = null; Stencil2DSetNote(() => CadTexts["Design.Stencil.2D.Note.BridgeEndDelete"]); return; }
		var ring = t.Paths[node.PathIndex]; var closed = t.Closed[node.PathIndex];
		// A closed path keeps at least 3 nodes and an open one at least 1, so deleting a corner of
		// a closed triangle is refused.
		if (ring.Count <= (closed ? 3 : 1)) { Stencil2DSetNote(() => CadTexts[closed ? "Design.Stencil.2D.Note.NodeMinClosed" : "Design.Stencil.2D.Note.NodeMinOpen"]); return; }
		var paths = Stencil2DReplacePath(t.Paths, node.PathIndex, ring.Where((_, i) => i != node.NodeIndex));
		Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.DeleteNode", t.Id, node.NodeIndex + 1), () => { Stencil2DPut(s, t, paths); s.Node = null; });
		RefreshStencil2D();
	}
}
