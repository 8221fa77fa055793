/*
 * Edits the items of a 2D stencil session: it toggles a drawn item between line and fill, keeps
 * one outer ring, merges outer rings, and turns a reference outline into editable rings. Each
 * action first checks the session mode and the selection. It then routes its change through
 * Stencil2DEdit, which pushes an undo snapshot and clears redo before running the mutation, and
 * finally sets a note builder and refreshes the view. Stencil2DTarget resolves an id into paths
 * with closed flags for the current mode, and Stencil2DPut writes edited paths back to the
 * matching ring, bridge, hole or item.
 */
using TorviNia.Core;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// 2D 스텐실 편집 모드 — 그리기/외곽/다리/구멍 항목의 선택, 선·채우기 전환, 외곽 병합·정리, 히스토리.
/// </summary>
public sealed partial class CadEditorViewModel
{

    /// <summary>
    /// Works only in "art" mode on a selected item; a failed toggle changes nothing and explains
    /// why in the note.
    /// </summary>
    internal void Stencil2DToggle()
    {
        if (Stencil2DActive() is not { Mode: "art" } s
            || Stencil2DTarget(s) is not { Item: { } item } t) return;
        var r = StencilParameterResolver.ToggleItemKind(item);
        if (r.Ok && r.Item is { } converted)
        {
            Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.Toggle", t.Id), () =>
            {
                // Builds a new list with only the matching id swapped, so the snapshot taken by
                // Stencil2DEdit keeps the old list.
                s.Items = [.. s.Items.Select(x => x.Id == t.Id ? converted : x)];
                // The old node selection pointed into the item's former paths, so it is cleared.
                s.Node = null;
                s.Tool = CookieCutterCanvasTool.Select;
            });
            // The note is a lambda read later, so the result values it shows are copied into
            // locals here.
            var id = t.Id;
            var to = r.To;
            var rule = r.Rule;
            var rings = r.RingCount;
            _stc2dNote = to == "fill"
                ? () => CadTexts.Format("Design.Stencil.2D.Note.ToFill", id, rings, rule)
                : () => CadTexts.Format("Design.Stencil.2D.Note.ToLine", id, rule, rings);
            RefreshStencil2D();
        }
        else
        {
            // A Why of "open" gets the open-path message; any other failure reason gets the empty
            // message.
            Stencil2DSetNote(() => CadTexts[r.Why == "open" ? "Design.Stencil.2D.Note.ToggleOpen" : "Design.Stencil.2D.Note.ToggleEmpty"]);
        }
    }

    internal void Stencil2DKeepOnly()
    {
        // Needs outer mode, a selected ring and at least two rings, so keeping one always removes
        // something.
        if (Stencil2DActive() is not { Mode: "outer" } s
            || Stencil2DTarget(s) is not { IsRing: true } t
            || s.Rings.Count < 2) return;
        var kept = t.Id;
        // For example, with 4 rings the note reports 3 removed.
        var removed = s.Rings.Count - 1;
        Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.KeepOnly", t.Id), () =>
        {
            s.Rings = [t.Paths[0]];
            s.Ids = [kept];
            s.Node = null;
        });
        _stc2dNote = () => CadTexts.Format("Design.Stencil.2D.Note.KeptOnly", kept, removed);
        RefreshStencil2D();
    }

    internal void Stencil2DMerge()
    {
        if (Stencil2DActive() is not { Mode: "outer", Sel: { } sel } s) return;
        var r = CookieCutterOuter.MergeRings(s.Rings, s.Ids, sel);
        // These two failures return without any edit or note; the other failures report a piece or
        // hole count.
        if (r.Failure is CookieCutterMergeFailure.NoSelection or CookieCutterMergeFailure.NoOverlap) return;
        if (!r.Ok)
        {
            var pieces = r.PieceCount;
            var holes = r.HoleCount;
            Stencil2DSetNote(r.Failure == CookieCutterMergeFailure.Pieces
                ? () => CadTexts.Format("Design.Stencil.2D.Note.MergePieces", pieces)
                : () => CadTexts.Format("Design.Stencil.2D.Note.MergeHoles", holes));
            return;
        }
        // Taken ids are joined with a full-width plus for the history label, but with the
        // localized separator for the note.
        var taken = string.Join("＋", r.Taken);
        Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.Merge", taken, sel), () =>
        {
            s.Rings = [.. r.Rings];
            s.Ids = [.. r.Ids];
            s.Node = null;
        });
        var list = string.Join(CadTexts["Design.Stencil.Arg.ListSeparator"], r.Taken);
        // A null merged ring reports 0 nodes.
        var nodes = r.Ring?.Count ?? 0;
        _stc2dNote = () => CadTexts.Format("Design.Stencil.2D.Note.Merged", list, sel, nodes);
        RefreshStencil2D();
    }

    internal void Stencil2DConvert()
    {
        // Runs only when a reference outline exists and no rings exist yet, so it never overwrites
        // edited rings.
        if (Stencil2DActive() is not { Mode: "outer", Ref: { } @ref } s || s.Rings.Count > 0) return;
        // For example, 3 reference outlines give ids r1, r2 and r3; invariant culture keeps the
        // digits plain.
        IReadOnlyList<string> ids = [.. Enumerable.Range(1, @ref.Count).Select(i => "r" + i.ToString(System.Globalization.CultureInfo.InvariantCulture))];
        var rings = Stencil2DMap(@ref, q => q);
        var name = s.RefName;
        Stencil2DEdit(s, CadTexts.Format("Design.Stencil.2D.Edit.Convert", name), () =>
        {
            s.Rings = rings;
            s.Ids = ids;
            // The first converted ring becomes the selection, and the source setting is taken over
            // from the reference.
            s.Sel = ids[0];
            s.Node = null;
            s.From = s.RefFrom;
            s.Tool = CookieCutterCanvasTool.Select;
        });
        var nodes = @ref.Sum(r => r.Count);
        _stc2dNote = () => CadTexts.Format("Design.Stencil.2D.Note.Converted", name, nodes);
        RefreshStencil2D();
    }

    // ── 모델 변경 ───────────────────────────────────────────────────────────

    /// <summary>스냅샷 기록 + 변경.</summary>
    private static void Stencil2DEdit(Stencil2DSession s, string label, Action mutate)
    {
        // The snapshot holds the current collection references; the edits in this file assign new
        // collections rather than changing them in place, so the snapshot keeps the earlier state.
        s.Hist.Add(new Stencil2DSnapshot(s.Items, s.Rings, s.Ids, s.Bridges, s.Holes, s.Sel, s.From, label));
        // History is capped at 60 entries, so the 61st push drops the oldest.
        if (s.Hist.Count > 60) s.Hist.RemoveAt(0);
        // Any new edit discards the redo entries.
        s.Fut.Clear();
        mutate();
    }

    private void Stencil2DSetNote(Func<string> note)
    {
        _stc2dNote = note;
        RefreshStencil2D();
    }

    /// <summary>
    /// Starts from the session counter plus one and skips numbers whose draw id already exists; for
    /// example, with N at 4 and the s5 id taken, it returns the s6 id and 6.
    /// </summary>
    private static (string Id, int N) Stencil2DNewItemId(Stencil2DSession s)
    {
        var existing = s.Items.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        var n = s.N + 1;
        while (existing.Contains(StencilParameterResolver.ItemId("draw", "s" + n.ToString(System.Globalization.CultureInfo.InvariantCulture)))) n++;
        return (StencilParameterResolver.ItemId("draw", "s" + n.ToString(System.Globalization.CultureInfo.InvariantCulture)), n);
    }

    /// <summary>항목의 좌표 경로들 — 선: [열린 좌표, 구멍…], 채우기: R개 고리.</summary>
    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Stencil2DItemPaths(CookieCutterItem item)
        => item.IsLine ? [item.Points, .. (item.Closed ? item.Subs : [])] : item.Rings;

    /// <summary>경로 index 를 갈아끼운 경로 목록.</summary>
    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Stencil2DReplacePath(IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths, int index, IEnumerable<CookieCutterPoint> replacement)
    {
        // Copies the array so the caller's path list is left unchanged.
        var copy = paths.ToArray();
        copy[index] = replacement.ToArray();
        return copy;
    }

    private static Stencil2DTargetPaths? Stencil2DTarget(Stencil2DSession s, string? id = null)
    {
        // Without an explicit id the current selection is used; no selection gives null.
        id ??= s.Sel;
        if (id is null) return null;
        if (s.Mode == "outer")
        {
            var ri = -1;
            for (var i = 0; i < s.Ids.Count; i++)
                if (s.Ids[i] == id) { ri = i; break; }
            // Also checks the index against Rings, so an id without a matching ring gives null.
            return ri >= 0 && ri < s.Rings.Count
                ? new Stencil2DTargetPaths(id, true, ri, null, [s.Rings[ri]], [true], null, null)
                : null;
        }
        if (s.Mode == "bridge")
        {
            var b = s.Bridges.FirstOrDefault(b2 => b2.Id == id);
            // A bridge exposes one open path made from its placed ends.
            return b is null ? null : new Stencil2DTargetPaths(id, false, -1, null, [Stencil2DEnds(Stencil2DPlace(s, b))], [false], b, null);
        }
        if (s.Mode == "hole")
        {
            var h = s.Holes.FirstOrDefault(h2 => h2.Id == id);
            // A hole exposes one open single-point path at its centre.
            return h is null ? null : new Stencil2DTargetPaths(id, false, -1, null, [[new CookieCutterPoint(h.X, h.Y)]], [false], null, h);
        }
        var ai = -1;
        for (var i = 0; i < s.Items.Count; i++)
            if (s.Items[i].Id == id) { ai = i; break; }
        if (ai < 0) return null;
        var item = s.Items[ai];
        if (item.IsLine)
        {
            // Subpaths count as holes only on closed lines; every hole is closed, while the main
            // path follows item.Closed.
            var holes = !item.Closed ? Array.Empty<IReadOnlyList<CookieCutterPoint>>() : item.Subs;
            return new Stencil2DTargetPaths(id, false, ai, item, [item.Points, .. holes], [item.Closed, .. holes.Select(_ => true)], null, null);
        }
        return new Stencil2DTargetPaths(id, false, ai, item, item.Rings, [.. item.Rings.Select(_ => true)], null, null);
    }

    /// <summary>경로들을 항목에 되돌려 넣기(ring/path/subs).</summary>
    private void Stencil2DPut(Stencil2DSession s, Stencil2DTargetPaths t, IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths)
    {
        if (t.IsRing)
        {
            // Ring targets take only the first path and replace the ring at the target's index.
            s.Rings = [.. s.Rings.Select((r, i) => i == t.Index ? paths[0] : r)];
            return;
        }
        if (t.Bridge is { } b)
        {
            var placed = Stencil2DMaterialize(s, b);
            // Only the first and last points of the edited path rebuild the bridge; the points
            // between them are ignored.
            var withBridge = Stencil2DBridgeFrom(placed, paths[0][0], paths[0][^1]);
            s.Bridges = [.. s.Bridges.Select(x => x.Id == t.Id ? withBridge : x)];
            return;
        }
        if (t.Hole is { } h)
        {
            var p = paths[0][0];
            // The new position is rounded to 3 decimals, so 12.34567 becomes 12.346.
            var moved = h.WithNumber("x", Math.Round(p.X, 3)).WithNumber("y", Math.Round(p.Y, 3));
            s.Holes = [.. s.Holes.Select(x => x.Id == t.Id ? moved : x)];
            return;
        }
        var item = t.Item!;
        var next = item.IsLine
            ? item.With("pts", CookieCutterJson.Points(paths[0]))
            : item.With("rings", CookieCutterJson.Rings(paths));
        // Subs are rewritten only for closed lines that already have them, taken from every path
        // after the first.
        if (item.IsLine && item.Closed && item.Has("subs"))
            next = next.With("subs", CookieCutterJson.Rings(paths.Skip(1)));
        s.Items = [.. s.Items.Select(x => x.Id == item.Id ? next : x)];
    }

    /// <summary>선택 항점 삭제 가능? — 항점이 최소개수 초과일 때만.</summary>
    private static bool Stencil2DCanDeleteNode(Stencil2DSession s)
    {
        // Bridges and holes never allow node deletion.
        if (s.Node is not { } node || Stencil2DTarget(s) is not { Bridge: null, Hole: null } t) return false;
        var pi = node.PathIndex;
        // A closed path must keep at least 3 points and an open path at least 1; for example, a
        // closed ring with 4 points can lose one, but one with 3 cannot.
        return pi < t.Paths.Count && t.Paths[pi].Count > (t.Closed[pi] ? 3 : 1);
    }

    /// <summary>선/채우기 토글 가능?</summary>
    private static bool Stencil2DCanToggle(Stencil2DSession s)
        => Stencil2DTarget(s) is { Item: { } item }
           && (item.IsLine ? item.Closed && item.Points.Count >= 3 && item.Subs.All(p => p.Count >= 3) : item.Rings.Any(r => r.Count >= 3));
}
