/*
 * Runs the undo, redo and edit commands of the active 2D hand-stamp session returned by
 * HandStamp2DActive. Each edit command resolves its object through HandStamp2DTarget and computes
 * the new geometry up front. It then hands a mutate action to HandStamp2DEdit, which records an
 * undo snapshot before applying it. Undo and redo move snapshots between the Hist and Fut stacks.
 * Several commands set _hs2dNote, a deferred text factory for the status note, and each command
 * ends with RefreshHandStamp2D; HandStamp2DSetNote does both steps for early exits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CookieCutterJson = TorviNia.Core.Templates.CookieCutterJson;
using CookieCutterPoint = TorviNia.Core.Templates.CookieCutterPoint;
using CookieCutterItem = TorviNia.Core.Templates.CookieCutterItem;
using CookieCutterOuter = TorviNia.Geometry.Templates.CookieCutter.CookieCutterOuter;
using CookieCutterMergeFailure = TorviNia.Geometry.Templates.CookieCutter.CookieCutterMergeFailure;
using HandStampParameterResolver = TorviNia.Core.Templates.HandStampParameterResolver;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Restores the newest Hist snapshot and pushes the current state onto Fut. Only Items, Rings,
    /// Ids, Sel and From are swapped; Node is reset, and fields such as N, Tool and Mode keep their
    /// current values.
    /// </summary>
    internal void HandStamp2DUndo()
    {
        var s = HandStamp2DActive();
        if (s is not { Hist: { Count: > 0 } })
        {
            return;
        }
        // While Pts holds points of an unfinished stroke, undo is refused with a note and both
        // stacks stay untouched.
        if (s.Pts.Count > 0)
        {
            HandStamp2DSetNote(() => CadTexts["Design.HandStamp.2D.Note.UndoStroke"]);
            return;
        }
        var h = s.Hist[s.Hist.Count - 1];
        s.Hist.RemoveAt(s.Hist.Count - 1);
        // The pushed snapshot reuses the undone edit's label, so a later redo reports the same
        // name.
        s.Fut.Add(new HandStamp2DSnapshot(s.Items, s.Rings, s.Ids, s.Sel, s.From, h.Label));
        s.Items = h.Items;
        s.Rings = h.Rings;
        s.Ids = h.Ids;
        s.Sel = h.Sel;
        s.From = h.From;
        s.Node = null;
        HandStamp2DSetNote(() => CadTexts.Format("Design.HandStamp.2D.Note.Undone", h.Label));
    }

    /// <summary>
    /// Mirror of HandStamp2DUndo. It pops from Fut and pushes the current state onto Hist under the
    /// redone label.
    /// </summary>
    internal void HandStamp2DRedo()
    {
        var s = HandStamp2DActive();
        if (s is not { Fut: { Count: > 0 } })
        {
            return;
        }
        if (s.Pts.Count > 0)
        {
            HandStamp2DSetNote(() => CadTexts["Design.HandStamp.2D.Note.RedoStroke"]);
            return;
        }
        var f = s.Fut[s.Fut.Count - 1];
        s.Fut.RemoveAt(s.Fut.Count - 1);
        s.Hist.Add(new HandStamp2DSnapshot(s.Items, s.Rings, s.Ids, s.Sel, s.From, f.Label));
        s.Items = f.Items;
        s.Rings = f.Rings;
        s.Ids = f.Ids;
        s.Sel = f.Sel;
        s.From = f.From;
        s.Node = null;
        HandStamp2DSetNote(() => CadTexts.Format("Design.HandStamp.2D.Note.Redone", f.Label));
    }

    /// <summary>
    /// Drawn items are removed by Id. Rings are removed by position from both Rings and Ids.
    /// </summary>
    internal void HandStamp2DDelete()
    {
        var s = HandStamp2DActive();
        if (s is null || HandStamp2DTarget(s, null) is not { } v)
        {
            return;
        }
        if (!v.IsRing)
        {
            HandStamp2DEdit(s, CadTexts.Format("Design.HandStamp.2D.Edit.Delete", v.Id), () =>
            {
                s.Items = s.Items.Where(x => x.Id != v.Id).ToList();
                s.Sel = null;
                s.Node = null;
            });
        }
        else
        {
            HandStamp2DEdit(s, CadTexts.Format("Design.HandStamp.2D.Edit.DeleteRing", v.Id), () =>
            {
                // Rings and Ids are parallel arrays. Dropping the same index from both keeps every
                // id paired with its ring.
                s.Rings = s.Rings.Where((_, idx) => idx != v.Index).ToArray();
                s.Ids = s.Ids.Where((_, idx) => idx != v.Index).ToArray();
                s.Sel = null; s.Node = null;
            });
        }
        RefreshHandStamp2D();
    }

    internal void HandStamp2DCopy()
    {
        var s = HandStamp2DActive();
        if (s is null || HandStamp2DTarget(s, null) is not { } v)
        {
            return;
        }
        // A copied ring gets the next free draw id from Ids and is offset by +5 in X and -5 in Y.
        // Only the first mapped path is kept as the ring.
        if (v.IsRing)
        {
            var id = HandStampParameterResolver.NextDrawId(s.Ids);
            var ring = HandStamp2DMap(v.Paths, q => new CookieCutterPoint(q.X + 5d, q.Y - 5d))[0];
            HandStamp2DEdit(s, CadTexts.Format("Design.HandStamp.2D.Edit.Copy", v.Id, id), () =>
            {
                s.Rings = [.. s.Rings, ring]; s.Ids = [.. s.Ids, id]; s.Sel = id; s.Node = null;
            });
            // Count is read after the edit, so it includes the new ring: two rings before the copy
            // give 3. Values are captured in locals so the deferred note does not read later
            // session state.
            var count = s.Rings.Count; var from = v.Id;
            _hs2dNote = () => CadTexts.Format("Design.HandStamp.2D.Note.RingCopied", from, id, count);
        }
        else
        {
            // Item copies get a fresh "draw" id, record the source id under "from", and move by
            // +3/-3 with rounding. s.N advances to the number used for the id.
            var (itemId, n) = HandStamp2DNewItemId(s);
            var item = v.Item;
            var copy = item.With("id", CookieCutterJson.Text(itemId))
                .With("ns", CookieCutterJson.Text("draw"))
                .With("from", CookieCutterJson.Text(v.Id))
                .MapPoints((CookieCutterPoint q) => HandStamp2DRound(new CookieCutterPoint(q.X + 3d, q.Y - 3d)));
            HandStamp2DEdit(s, CadTexts.Format("Design.HandStamp.2D.Edit.Copy", v.Id, itemId), () =>
            {
                s.Items = [.. s.Items, copy]; s.Sel = itemId; s.N = n; s.Node = null;
            });
        }
        RefreshHandStamp2D();
    }

    /// <summary>
    /// Scales every path of the target about the point from HandStamp2DCenter. Zero or negative
    /// factors are ignored. For example, with center (10,10) and factor 2, point (14,10) becomes
    /// (18,10).
    /// </summary>
    internal void HandStamp2DScale(double factor)
    {
        var s = HandStamp2DActive();
        if (s is null || HandStamp2DTarget(s, null) is not { } v)
        {
            return;
        }
        if (factor <= 0) { return; }
        var (cx, cy) = HandStamp2DCenter(v.Paths);
        var paths = HandStamp2DMap(v.Paths, q => new CookieCutterPoint(cx + (q.X - cx) * factor, cy + (q.Y - cy) * factor));
        // Factors above 1 are labelled ScaleUp; any other positive factor, including exactly 1, is
        // labelled ScaleDown.
        HandStamp2DEdit(s, CadTexts.Format(factor > 1 ? "Design.HandStamp.2D.Edit.ScaleUp" : "Design.HandStamp.2D.Edit.ScaleDown", v.Id), () =>
            HandStamp2DPut(s, v, paths));
        RefreshHandStamp2D();
    }

    /// <summary>
    /// Rotates the target about its center with the standard 2D rotation, so positive angles turn
    /// +X toward +Y. For example, with center (0,0), 90° sends (1,0) to about (0,1).
    /// </summary>
    internal void HandStamp2DRotate(double degrees)
    {
        var s = HandStamp2DActive();
        if (s is null || HandStamp2DTarget(s, null) is not { } v)
        {
            return;
        }
        var (cx, cy) = HandStamp2DCenter(v.Paths);
        var a = degrees * Math.PI / 180;
        var cos = Math.Cos(a); var sin = Math.Sin(a);
        var paths = HandStamp2DMap(v.Paths, q => new CookieCutterPoint(
            cx + (q.X - cx) * cos - (q.Y - cy) * sin,
            cy + (q.X - cx) * sin + (q.Y - cy) * cos));
        // Only positive angles get an explicit "+"; negative values already carry "-" from
        // ToString. The invariant culture keeps the label's decimal point independent of locale.
        var dir = degrees > 0 ? "+" : "";
        HandStamp2DEdit(s, CadTexts.Format("Design.HandStamp.2D.Edit.Rotate", v.Id, dir + degrees.ToString(CultureInfo.InvariantCulture)), () =>
            HandStamp2DPut(s, v, paths));
        RefreshHandStamp2D();
    }

    /// <summary>
    /// Needs a selected node whose PathIndex is within the target's paths.
    /// </summary>
    internal void HandStamp2DDeleteNode()
    {
        var s = HandStamp2DActive();
        if (s is not { Node: { } node })
        {
            return;
        }
        var v = HandStamp2DTarget(s, null);
        if (v is null || node.PathIndex >= v.Paths.Count)
        {
            return;
        }
        var path = v.Paths[node.PathIndex];
        var closed = v.Closed[node.PathIndex];
        // A closed path must keep at least 3 points and an open one at least 1. So a closed
        // 3-point path or an open 1-point path refuses with a note.
        if (path.Count <= (closed ? 3 : 1))
        {
            HandStamp2DSetNote(() => CadTexts[closed ? "Design.HandStamp.2D.Note.NodeMinClosed" : "Design.HandStamp.2D.Note.NodeMinOpen"]);
            return;
        }
        var paths = HandStamp2DReplacePath(v.Paths, node.PathIndex, path.Where((_, i) => i != node.NodeIndex));
        // The label shows a 1-based node number. Node is cleared because its indexes no longer
        // match the shortened path.
        HandStamp2DEdit(s, CadTexts.Format("Design.HandStamp.2D.Edit.DeleteNode", v.Id, node.NodeIndex + 1), () => { HandStamp2DPut(s, v, paths); s.Node = null; });
        RefreshHandStamp2D();
    }

    /// <summary>
    /// Works only in "art" mode on a drawn item, switching it between line and fill form via
    /// ToggleItemKind.
    /// </summary>
    internal void HandStamp2DToggle()
    {
        var s = HandStamp2DActive();
        if (s is not { Mode: "art" })
        {
            return;
        }
        var v = HandStamp2DTarget(s, null);
        if (v?.Item is not { } original)
        {
            return;
        }
        var r = HandStampParameterResolver.ToggleItemKind(original);
        if (!r.Ok || r.Item is not { } converted)
        {
            // A failure reason of "open" picks the ToggleOpen note; any other reason picks
            // ToggleEmpty.
            HandStamp2DSetNote(() => CadTexts[r.Why == "open" ? "Design.HandStamp.2D.Note.ToggleOpen" : "Design.HandStamp.2D.Note.ToggleEmpty"]);
            return;
        }
        HandStamp2DEdit(s, CadTexts.Format("Design.HandStamp.2D.Edit.Toggle", v.Id), () =>
        {
            // The converted item replaces the original at the same position. The tool switches to
            // Select.
            s.Items = s.Items.Select(x => x.Id == v.Id ? converted : x).ToArray();
            s.Node = null;
            s.Tool = CookieCutterCanvasTool.Select;
        });
        var id = v.Id; var toFill = r.To == "fill";
        var rule = r.Rule; var nRings = r.RingCount;
        // The two note keys take the same values in a different argument order.
        _hs2dNote = toFill
            ? () => CadTexts.Format("Design.HandStamp.2D.Note.ToFill", id, nRings, rule)
            : () => CadTexts.Format("Design.HandStamp.2D.Note.ToLine", id, rule, nRings);
        RefreshHandStamp2D();
    }

    /// <summary>
    /// In "outer" mode with a selected ring and at least two rings, keeps only that ring and its
    /// id. Removed is computed before the edit: four rings give 3.
    /// </summary>
    internal void HandStamp2DKeepOnly()
    {
        var s = HandStamp2DActive();
        if (s is not { Mode: "outer" })
        {
            return;
        }
        var v = HandStamp2DTarget(s, null);
        if (v is null || !v.IsRing || s.Rings.Count < 2)
        {
            return;
        }
        var removed = s.Rings.Count - 1;
        HandStamp2DEdit(s, CadTexts.Format("Design.HandStamp.2D.Edit.KeepOnly", v.Id), () =>
        {
            s.Rings = [v.Paths[0]]; s.Ids = [v.Id]; s.Node = null;
        });
        var id = v.Id;
        _hs2dNote = () => CadTexts.Format("Design.HandStamp.2D.Note.KeptOnly", id, removed);
        RefreshHandStamp2D();
    }

    /// <summary>
    /// Merges rings overlapping the selected ring in "outer" mode. NoSelection and NoOverlap end
    /// silently. Other failures show a note with the piece count (Pieces) or the hole count (any
    /// other failure).
    /// </summary>
    internal void HandStamp2DMerge()
    {
        var s = HandStamp2DActive();
        if (s is not { Mode: "outer", Sel: { } sel })
        {
            return;
        }
        var m = CookieCutterOuter.MergeRings(s.Rings, s.Ids, sel);
        if (m.Failure is CookieCutterMergeFailure.NoSelection or CookieCutterMergeFailure.NoOverlap)
        {
            return;
        }
        if (!m.Ok)
        {
            var pieces = m.PieceCount; var holes = m.HoleCount;
            HandStamp2DSetNote(m.Failure == CookieCutterMergeFailure.Pieces
                ? () => CadTexts.Format("Design.HandStamp.2D.Note.MergePieces", pieces)
                : () => CadTexts.Format("Design.HandStamp.2D.Note.MergeHoles", holes));
            return;
        }
        // The edit label joins the merged ids with a full-width plus, while the note uses the
        // localized list separator. Nodes is the merged ring's point count, or 0 when Ring is
        // null.
        var taken = string.Join("＋", m.Taken);
        HandStamp2DEdit(s, CadTexts.Format("Design.HandStamp.2D.Edit.Merge", taken, sel), () =>
        {
            s.Rings = [.. m.Rings]; s.Ids = [.. m.Ids]; s.Node = null;
        });
        var list = string.Join(CadTexts["Design.HandStamp.Arg.ListSeparator"], m.Taken);
        var nodes = m.Ring?.Count ?? 0;
        _hs2dNote = () => CadTexts.Format("Design.HandStamp.2D.Note.Merged", list, sel, nodes);
        RefreshHandStamp2D();
    }

    /// <summary>
    /// In "outer" mode, turns the reference outline into editable rings, but only while no rings
    /// exist yet.
    /// </summary>
    internal void HandStamp2DConvert()
    {
        var s = HandStamp2DActive();
        if (s is not { Mode: "outer", Ref: { } sref } || s.Rings.Count > 0)
        {
            return;
        }
        // Ids are numbered from 1: three reference rings give r1, r2, r3.
        var ids = Enumerable.Range(1, sref.Count).Select(i => "r" + i.ToString(CultureInfo.InvariantCulture)).ToArray();
        // The identity mapping builds new ring lists from the reference paths.
        var rings = HandStamp2DMap(sref, q => q);
        var name = s.RefName;
        HandStamp2DEdit(s, CadTexts.Format("Design.HandStamp.2D.Edit.Convert", name), () =>
        {
            s.Rings = rings; s.Ids = ids; s.Sel = ids[0]; s.Node = null; s.From = s.RefFrom;
            s.Tool = CookieCutterCanvasTool.Select;
        });
        // The note reports the total point count across all reference rings.
        var nodes = sref.Sum(r => r.Count);
        _hs2dNote = () => CadTexts.Format("Design.HandStamp.2D.Note.Converted", name, nodes);
        RefreshHandStamp2D();
    }

    /// <summary>
    /// The snapshot is taken before mutate runs, so undo returns to the pre-edit state. It holds
    /// the current collection references, so undo depends on edits assigning new collections rather
    /// than changing these in place.
    /// </summary>
    private static void HandStamp2DEdit(HandStamp2DSession s, string label, Action mutate)
    {
        s.Hist.Add(new HandStamp2DSnapshot(s.Items, s.Rings, s.Ids, s.Sel, s.From, label));
        // History is capped at 60 entries by dropping the oldest. A new edit also discards every
        // redo entry.
        if (s.Hist.Count > 60) { s.Hist.RemoveAt(0); }
        s.Fut.Clear();
        mutate();
    }

    /// <summary>
    /// Sets the note and refreshes immediately, for paths that return without any later refresh.
    /// </summary>
    private void HandStamp2DSetNote(Func<string> note)
    {
        _hs2dNote = note;
        RefreshHandStamp2D();
    }

    /// <summary>
    /// Searches upward from s.N + 1 for the first unused "draw" id with an "s" number, comparing
    /// ordinally. For example, with N = 2 and s3 taken, it returns the s4 id and 4, so the caller
    /// can store the number in s.N.
    /// </summary>
    private static (string ItemId, int N) HandStamp2DNewItemId(CadEditorViewModel.HandStamp2DSession s)
    {
        var have = s.Items.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        var n = s.N + 1;
        while (have.Contains(HandStampParameterResolver.ItemId("draw", "s" + n.ToString(CultureInfo.InvariantCulture))))
        {
            n++;
        }
        return (HandStampParameterResolver.ItemId("draw", "s" + n.ToString(CultureInfo.InvariantCulture)), n);
    }

    /// <summary>
    /// Non-line items yield their rings. Lines yield their point list first, followed by their
    /// sub-paths only when closed, so an open line gives one path.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> HandStamp2DItemPaths(CookieCutterItem item)
    {
        if (!item.IsLine)
        {
            return item.Rings;
        }
        var first = item.Points;
        var rest = item.Closed ? (IReadOnlyList<IReadOnlyList<CookieCutterPoint>>)item.Subs : Array.Empty<IReadOnlyList<CookieCutterPoint>>();
        return new[] { first }.Concat(rest).ToArray();
    }

    /// <summary>
    /// Returns a new outer array with one path swapped. The input list is left as it was, and the
    /// other paths are shared.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> HandStamp2DReplacePath(IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths, int index, IEnumerable<CookieCutterPoint> replacement)
    {
        var a = paths.ToArray();
        a[index] = replacement.ToArray();
        return a;
    }
}
