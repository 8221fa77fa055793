/*
 * Implements the two-dimensional emboss editor commands: scale, rotate, node deletion, line/fill
 * toggling, keeping one outer ring, merging rings and importing reference paths. Each command gets
 * the active session and resolves its selection through EmbossTool2DTarget, which presents an
 * outer ring or a drawn item as a list of paths with closed flags. The command computes the new
 * geometry, then passes the change as a lambda to EmbossTool2DEdit. That method saves the current
 * state to history before running the lambda. EmbossTool2DPut writes edited paths back in the same
 * path order that EmbossTool2DTarget produced.
 */
using System.Globalization;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Holds a factory for the status note instead of a finished string, so the text is only built
    /// when the function is called.
    /// </summary>
    private Func<string>? _emt2dNote;

    // 変形・回転・ノード削除・種別切替・一つだけ残す・輪廓まとめ・リング化をそれぞれ履歴に積む。
    internal void EmbossTool2DScale(double factor)
    {
        var s = EmbossTool2DActive();
        var t = s is null ? null : EmbossTool2DTarget(s);
        // Writing the test as !(factor > 0) rejects zero, negative factors and NaN, because NaN >
        // 0 is false.
        if (t is null || !(factor > 0))
        {
            return;
        }
        // Scaling is about the centre of the target's paths, so that point stays fixed. With
        // centre (10,10) and factor 2, the point (14,10) becomes (18,10).
        var (cx, cy) = EmbossTool2DCenter(t.Paths);
        var newPaths = EmbossTool2DMap(t.Paths, q => new CookieCutterPoint(cx + (q.X - cx) * factor, cy + (q.Y - cy) * factor));
        // A factor of exactly 1 takes the ScaleDown label. The mutation is deferred so
        // EmbossTool2DEdit can save the old state first.
        EmbossTool2DEdit(s!, EmtF(factor > 1 ? "Design.EmbossTool.2D.Edit.ScaleUp" : "Design.EmbossTool.2D.Edit.ScaleDown", t.Id), () => EmbossTool2DPut(s!, t, newPaths));
        RefreshEmbossTool2D();
    }

    internal void EmbossTool2DRotate(double degrees)
    {
        var s = EmbossTool2DActive();
        var t = s is null ? null : EmbossTool2DTarget(s);
        if (t is null)
        {
            return;
        }
        var (cx, cy) = EmbossTool2DCenter(t.Paths);
        // This is a standard rotation about the centre. At 90°, cos is 0 and sin is 1, so (cx+1,
        // cy) maps to (cx, cy+1).
        var rad = degrees * Math.PI / 180.0;
        var cosA = Math.Cos(rad);
        var sinA = Math.Sin(rad);

        var newPaths = EmbossTool2DMap(t.Paths, q =>
            new CookieCutterPoint(
                cx + ((q.X - cx) * cosA) - ((q.Y - cy) * sinA),
                cy + ((q.X - cx) * sinA) + ((q.Y - cy) * cosA)));
        // Only positive angles get a "+" prefix. Negative angles already carry "-" from ToString,
        // and zero gets no sign.
        var deg = degrees > 0 ? "+" : string.Empty;
        EmbossTool2DEdit(s!, EmtF("Design.EmbossTool.2D.Edit.Rotate", t.Id, deg + degrees.ToString(CultureInfo.InvariantCulture)), () => EmbossTool2DPut(s!, t, newPaths));
        RefreshEmbossTool2D();
    }

    internal void EmbossTool2DDeleteNode()
    {
        var s = EmbossTool2DActive();
        // The command only runs when a node is selected.
        if (s is not { Node: { } node })
        {
            return;
        }
        var t = EmbossTool2DTarget(s);
        if (t is null || node.PathIndex >= t.Paths.Count)
        {
            return;
        }
        var path = t.Paths[node.PathIndex];
        var closed = t.Closed[node.PathIndex];
        // Closed paths keep at least three points and open paths at least one. A closed path of
        // four points can lose one, but a closed path of three only shows a note.
        if (path.Count <= (closed ? 3 : 1))
        {
            EmbossTool2DSetNote(() => EmtT(closed ? "Design.EmbossTool.2D.Note.NodeMinClosed" : "Design.EmbossTool.2D.Note.NodeMinOpen"));
            return;
        }
        var newPaths = EmbossTool2DReplacePath(t.Paths, node.PathIndex, path.Where((_, i) => i != node.NodeIndex));
        // The history label shows the node number one-based.
        EmbossTool2DEdit(s, EmtF("Design.EmbossTool.2D.Edit.DeleteNode", t.Id, node.NodeIndex + 1), () =>
        {
            EmbossTool2DPut(s, t, newPaths);
            s.Node = null; // 置き換えで頂点インデックスが意味を変える ＝ 選択は外す
        });
        RefreshEmbossTool2D();
    }

    // 線 ⇄ 塗りを切り替える（規則は EmbossToolParameterResolver.ToggleItemKind）。
    internal void EmbossTool2DToggle()
    {
        var s = EmbossTool2DActive();
        // Toggling only applies to drawn items, so the outer mode yields no target.
        var t = s is null || s.Mode == "outer" ? null : EmbossTool2DTarget(s);
        if (t?.Item is not { } item)
        {
            return;
        }
        var r = CookieCutterParameterResolver.ToggleItemKind(item);
        if (!r.Ok || r.Item is not { } converted)
        {
            // Any failure reason other than "open" shows the empty-item note.
            EmbossTool2DSetNote(() => EmtT(r.Why == "open" ? "Design.EmbossTool.2D.Note.ToggleOpen" : "Design.EmbossTool.2D.Note.ToggleEmpty"));
            return;
        }
        EmbossTool2DEdit(s!, EmtF("Design.EmbossTool.2D.Edit.Toggle", t.Id), () =>
        {
            // Replaces the item that has the same Id, clears the node selection and switches back
            // to the Select tool.
            s!.Items = [.. s.Items.Select(x => x.Id == t.Id ? converted : x)];
            s.Node = null;
            s.Tool = CookieCutterCanvasTool.Select;
        });
        // Copies the values into locals so the note lambda does not keep the resolver result
        // alive.
        var id = t.Id;
        var rule = r.Rule;
        var rings = r.RingCount;
        // The ToFill and ToLine notes take the ring count and rule in opposite argument order.
        _emt2dNote = r.To == "fill"
            ? () => EmtF("Design.EmbossTool.2D.Note.ToFill", id, rings, rule)
            : () => EmtF("Design.EmbossTool.2D.Note.ToLine", id, rule, rings);
        RefreshEmbossTool2D();
    }

    // 【外形】を一つだけ残す。
    internal void EmbossTool2DKeepOnly()
    {
        var s = EmbossTool2DActive();
        var t = s is null || s.Mode != "outer" ? null : EmbossTool2DTarget(s);
        // Requires a ring target and at least two rings. With four rings, the note reports three
        // removed.
        if (t is not { IsRing: true } || s!.Rings.Count < 2)
        {
            return;
        }
        var removed = s.Rings.Count - 1;
        EmbossTool2DEdit(s, EmtF("Design.EmbossTool.2D.Edit.KeepOnly", t.Id), () =>
        {
            // t.Paths[0] is the selected ring, because EmbossTool2DTarget wraps s.Rings[k] alone.
            s.Rings = [t.Paths[0]];
            s.Ids = [t.Id];
            s.Node = null;
        });
        var id = t.Id;
        _emt2dNote = () => EmtF("Design.EmbossTool.2D.Note.KeptOnly", id, removed);
        RefreshEmbossTool2D();
    }

    // 選択した【外形】の輪廓を一つへまとめる（CookieCutterOuter.MergeRings）。
    internal void EmbossTool2DMerge()
    {
        var s = EmbossTool2DActive();
        if (s?.Mode != "outer" || s.Sel is not { } sel)
        {
            return;
        }
        var r = CookieCutterOuter.MergeRings(s.Rings, s.Ids, sel);
        // No selection and no overlap end silently. Other failures show either the piece-count
        // note or the hole-count note.
        if (r.Failure is CookieCutterMergeFailure.NoSelection or CookieCutterMergeFailure.NoOverlap)
        {
            return;
        }
        if (!r.Ok)
        {
            var pieces = r.PieceCount;
            var holes = r.HoleCount;
            EmbossTool2DSetNote(() => r.Failure == CookieCutterMergeFailure.Pieces
                ? EmtF("Design.EmbossTool.2D.Note.MergePieces", pieces)
                : EmtF("Design.EmbossTool.2D.Note.MergeHoles", holes));
            return;
        }
        // The history label joins the merged ids with "＋", while the note uses the localized list
        // separator.
        var taken = string.Join("＋", r.Taken);
        EmbossTool2DEdit(s, EmtF("Design.EmbossTool.2D.Edit.Merge", taken, sel), () =>
        {
            s.Rings = [.. r.Rings];
            s.Ids = [.. r.Ids];
            s.Node = null;
        });
        var list = string.Join(EmtT("Design.EmbossTool.Arg.ListSeparator"), r.Taken);
        // The note reports the merged ring's node count, or 0 when there is no ring.
        var nodes = r.Ring?.Count ?? 0;
        _emt2dNote = () => EmtF("Design.EmbossTool.2D.Note.Merged", list, sel, nodes);
        RefreshEmbossTool2D();
    }

    // 参照枠の輪廓を【外形】の輪廓リストとして取り込む。
    internal void EmbossTool2DConvert()
    {
        var s = EmbossTool2DActive();
        // Importing only happens in outer mode, with a reference present and no rings yet.
        if (s?.Mode != "outer" || s.Ref is not { } refPaths || s.Rings.Count > 0)
        {
            return;
        }
        // Ids are numbered from one in invariant culture, so three reference paths give r1, r2 and
        // r3.
        var ids = new List<string>(Enumerable.Range(1, refPaths.Count).Select(i => $"r{i.ToString(CultureInfo.InvariantCulture)}"));
        var rings = EmbossTool2DMap(refPaths, q => q);
        var name = s.RefName;
        EmbossTool2DEdit(s, EmtF("Design.EmbossTool.2D.Edit.Convert", name), () =>
        {
            s.Rings = rings;
            s.Ids = ids;
            s.Sel = ids[0];
            s.Node = null;
            s.From = s.RefFrom;
            s.Tool = CookieCutterCanvasTool.Select;
        });
        var nodes = refPaths.Sum(r => r.Count);
        _emt2dNote = () => EmtF("Design.EmbossTool.2D.Note.Converted", name, nodes);
        RefreshEmbossTool2D();
    }

    /// <summary>
    /// The snapshot is taken before mutate runs, so undo returns to the pre-edit state. Node and
    /// Tool are not saved. After the 61st entry the oldest is dropped, keeping 60, and any edit
    /// clears the redo list Fut.
    /// </summary>
    private static void EmbossTool2DEdit(EmbossTool2DSession s, string label, Action mutate)
    {
        s.Hist.Add(new(s.Items, s.Rings, s.Ids, s.Sel, s.From, label));
        if (s.Hist.Count > 60)
        {
            s.Hist.RemoveAt(0);
        }
        s.Fut.Clear();
        mutate();
    }

    /// <summary>
    /// Sets a note and refreshes without writing history, for commands that refuse to act.
    /// </summary>
    private void EmbossTool2DSetNote(Func<string> note)
    {
        _emt2dNote = note;
        RefreshEmbossTool2D();
    }

    /// <summary>
    /// Starts at s.N + 1 and counts up past ids already used by items. With N = 2 and an existing
    /// item for s3, it returns the id for s4 and n = 4.
    /// </summary>
    private static (string id, int n) EmbossTool2DNewItemId(EmbossTool2DSession s)
    {
        var used = s.Items.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        var n = s.N + 1;
        while (used.Contains(CookieCutterParameterResolver.ItemId("draw", "s" + n.ToString(CultureInfo.InvariantCulture))))
        {
            n++;
        }
        return (CookieCutterParameterResolver.ItemId("draw", "s" + n.ToString(CultureInfo.InvariantCulture)), n);
    }

    // 線は点列＋副線を輪廓と同じ「路」として扱う。
    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> EmbossTool2DItemPaths(CookieCutterItem item) =>
        item.IsLine
            ? new[] { item.Points }.Concat(item.Closed ? item.Subs ?? [] : []).ToArray()
            : item.Rings;

    /// <summary>
    /// Copies the outer list and swaps one entry, so the input list itself is left as it was.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> EmbossTool2DReplacePath(
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths, int index, IEnumerable<CookieCutterPoint> replacement)
    {
        var result = paths.ToArray();
        result[index] = replacement.ToArray();
        return result;
    }

    // 対象は【外形】ならその輪廓、編集した図形ならその線／塗り。
    private static EmbossTool2DTargetPaths? EmbossTool2DTarget(EmbossTool2DSession s, string? id = null)
    {
        // The current selection is used when no id is given.
        id ??= s.Sel;
        if (id is null)
        {
            return null;
        }
        // Outer mode looks the id up in Ids and then requires the same index in Rings. It returns
        // one path, always marked closed.
        if (s.Mode == "outer")
        {
            var k = -1;
            for (var i = 0; i < s.Ids.Count; i++)
            {
                if (s.Ids[i] == id)
                {
                    k = i;
                    break;
                }
            }
            return k < 0 || k >= s.Rings.Count
                ? null
                : new EmbossTool2DTargetPaths(id, true, k, null, [s.Rings[k]], [true]);
        }
        var index = -1;
        for (var i = 0; i < s.Items.Count; i++)
        {
            if (s.Items[i].Id == id)
            {
                index = i;
                break;
            }
        }
        if (index < 0)
        {
            return null;
        }
        var item = s.Items[index];
        // For a line, Points comes first, followed by Subs only when the line is closed. The first
        // flag is the line's Closed value and each sub counts as closed. For a fill, every ring is
        // closed.
        return item.IsLine
            ? new EmbossTool2DTargetPaths(
                id,
                false,
                index,
                item,
                new[] { item.Points }.Concat(item.Closed ? item.Subs ?? [] : []).ToArray(),
                new[] { item.Closed }.Concat((item.Closed ? item.Subs ?? [] : []).Select(_ => true)).ToArray())
            : new EmbossTool2DTargetPaths(id, false, index, item, item.Rings, item.Rings.Select(_ => true).ToArray());
    }

    private static void EmbossTool2DPut(EmbossTool2DSession s, EmbossTool2DTargetPaths t, IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths)
    {
        // A ring target replaces the ring at its index with the first edited path.
        if (t.IsRing)
        {
            s.Rings = [.. s.Rings.Select((r, i) => i == t.Index ? paths[0] : r)];
            return;
        }
        var item = t.Item!;
        CookieCutterItem next;
        if (item.IsLine)
        {
            // For a line, the first path goes back to "pts". The rest are written to "subs" only
            // when the line is closed and already has subs, matching the order from
            // EmbossTool2DTarget.
            next = item.With("pts", CookieCutterJson.Points(paths[0]));
            if (item.Closed && item.Has("subs"))
            {
                next = next.With("subs", CookieCutterJson.Rings(paths.Skip(1)));
            }
        }
        else
        {
            // For a fill, all paths replace "rings".
            next = item.With("rings", CookieCutterJson.Rings(paths));
        }
        s.Items = [.. s.Items.Select(x => x.Id == item.Id ? next : x)];
    }

    // 図形を EmbossTool2DWrapped の結果で置き換える（変わらなければそのまま）。
    private static void EmbossTool2DWrapItem(EmbossTool2DSession s, string id)
    {
        // Nothing happens in outer mode or when no item has the id.
        if (s.Mode == "outer" || s.Items.FirstOrDefault(i => i.Id == id) is not { } item)
        {
            return;
        }
        var next = EmbossTool2DWrapped(item, s.Geo);
        // The item list is only rebuilt when EmbossTool2DWrapped returns a different instance.
        if (!ReferenceEquals(next, item))
        {
            s.Items = [.. s.Items.Select(x => x.Id == id ? next : x)];
        }
    }
}
