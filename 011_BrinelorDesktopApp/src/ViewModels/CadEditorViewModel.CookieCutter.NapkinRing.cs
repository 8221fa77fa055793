/*
 * Applies the panel's edits to the selected napkin-ring 2D item: scaling, rotating, deleting a
 * node and toggling between line and fill. Each command gets the active session and then uses
 * NapkinRing2DTarget to resolve the item's working paths and their closed flags. It computes the
 * new rounded paths up front and writes them back through NapkinRing2DPut inside NapkinRing2DEdit,
 * which records an undo snapshot first. It then refreshes. Notes are kept in _nkr2dNote as
 * deferred text producers and appear on the next refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    // Panel transforms of the selected napkin-ring 2D item. Every edit pushes a
    // labelled undo snapshot before it mutates the session.
    private System.Func<string>? _nkr2dNote;

    /// <summary>
    /// The snapshot captures Items and Sel before mutate runs, so undo returns to the pre-edit
    /// state. A 61st entry drops the oldest, keeping at most 60. Clearing Fut discards redo,
    /// because a fresh edit branches the history.
    /// </summary>
    private static void NapkinRing2DEdit(NapkinRing2DSession s, string label, Action mutate)
    {
        s.Hist.Add(new NapkinRing2DSnapshot(s.Items, s.Sel, label));
        if (s.Hist.Count > 60) s.Hist.RemoveAt(0);
        s.Fut.Clear();
        mutate();
    }

    // Note shows on the next refresh, mirroring the panel's transient note slot.
    private void NapkinRing2DSetNote(System.Func<string> note)
    {
        // The note is stored as a function, so its text is built when the refresh renders it.
        _nkr2dNote = note;
        RefreshNapkinRing2D();
    }

    /// <summary>
    /// Starts at s.N + 1 and steps past any number whose built id already belongs to an item. For
    /// example, with N = 2 and the id for 3 taken, it returns the id for 4 with N = 4. s.N itself
    /// is not updated here.
    /// </summary>
    private static (string Id, int N) NapkinRing2DNewItemId(NapkinRing2DSession s)
    {
        var taken = s.Items.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        var n = s.N + 1;
        while (taken.Contains(NapkinRingParameterResolver.ItemId("draw",
            "s" + n.ToString(CultureInfo.InvariantCulture)))) n++;
        return (NapkinRingParameterResolver.ItemId("draw",
            "s" + n.ToString(CultureInfo.InvariantCulture)), n);
    }

    /// <summary>
    /// Uses the same ordering as NapkinRing2DTarget: the centreline first, then subtractions, but
    /// only when the line is closed.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> NapkinRing2DItemPaths(
        CookieCutterItem item)
        => item.IsLine
            ? (IReadOnlyList<IReadOnlyList<CookieCutterPoint>>)
                new IReadOnlyList<CookieCutterPoint>[] { item.Points }
                    .Concat(item.Closed ? item.Subs : Array.Empty<IReadOnlyList<CookieCutterPoint>>())
                    .ToArray()
            : item.Rings;

    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> NapkinRing2DReplacePath(
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths,
        int index,
        IEnumerable<CookieCutterPoint> replacement)
    {
        // Copies the outer list so the caller's paths stay unchanged. index must lie within paths.
        var next = paths.ToArray();
        next[index] = replacement.ToArray();
        return next;
    }

    // The selected item's working paths (line: centreline + subtractions;
    // closed fill: rings), with display-closed flags.
    private static NapkinRing2DTargetPaths? NapkinRing2DTarget(NapkinRing2DSession s,
        string? id = null)
    {
        // With no id given, the current selection is used.
        id ??= s.Sel;
        if (id is null) return null;
        var i = -1;
        // Linear search by id; the first match wins.
        for (var j = 0; j < s.Items.Count; j++)
            if (s.Items[j].Id == id) { i = j; break; }
        if (i < 0) return null;
        var item = s.Items[i];
        if (item.IsLine)
        {
            // The Closed flags run parallel to Paths: the centreline's flag is item.Closed and
            // every subtraction is true.
            return new NapkinRing2DTargetPaths(id, i, item,
                new IReadOnlyList<CookieCutterPoint>[] { item.Points }
                    .Concat(item.Closed ? item.Subs : Array.Empty<IReadOnlyList<CookieCutterPoint>>())
                    .ToArray(),
                new[] { item.Closed }.Concat((item.Closed ? item.Subs : Array.Empty<IReadOnlyList<CookieCutterPoint>>())
                    .Select(_ => true)).ToArray());
        }
        // Every fill ring counts as closed.
        return new NapkinRing2DTargetPaths(id, i, item, item.Rings,
            item.Rings.Select(_ => true).ToArray());
    }

    // Write the edited (display = internal) paths back in the item's kind.
    private static void NapkinRing2DPut(NapkinRing2DSession s, NapkinRing2DTargetPaths t,
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths)
    {
        var item = t.Item;
        // For a line, paths[0] becomes the centreline. The remaining paths are written as subs
        // only when the line is closed and already has a "subs" entry; otherwise they are dropped.
        // For a fill, all paths become rings.
        var next = item.IsLine
            ? (item.Closed && item.Has("subs")
                ? item.With("pts", CookieCutterJson.Points(paths[0]))
                    .With("subs", CookieCutterJson.Rings(paths.Skip(1)))
                : item.With("pts", CookieCutterJson.Points(paths[0])))
            : item.With("rings", CookieCutterJson.Rings(paths));
        // Replaces by id, producing a new Items array.
        s.Items = s.Items.Select(x => x.Id == item.Id ? next : x).ToArray();
    }

    // "-" disable rule: a path keeps >= 1 node open / >= 3 closed.
    private static bool NapkinRing2DCanDeleteNode(NapkinRing2DSession s)
    {
        // A node whose PathIndex is outside the target's paths cannot be deleted.
        if (s.Node is not { } n) return false;
        var t = NapkinRing2DTarget(s);
        // The comparison is strict: a closed path of 4 nodes may drop to 3, but one of 3 may not.
        return t is not null && n.PathIndex < t.Paths.Count
            && t.Paths[n.PathIndex].Count > (t.Closed[n.PathIndex] ? 3 : 1);
    }

    // Works for a closed line centreline and for a closed fill ring.
    private static bool NapkinRing2DCanToggle(NapkinRing2DSession s)
    {
        var t = NapkinRing2DTarget(s);
        // A fill needs at least one ring of 3 or more points. A line must be closed, have a
        // centreline of 3 or more points, and every subtraction must have 3 or more, which holds
        // trivially when there are none.
        if (t?.Item is not { } item) return false;
        return !item.IsLine
            ? item.Rings.Any(r => r.Count >= 3)
            : item.Closed && item.Points.Count >= 3 && item.Subs.All(p => p.Count >= 3);
    }

    private static (double Cx, double Cy) NapkinRing2DCenter(
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths)
    {
        var (minX, maxX, minY, maxY) = NapkinRingParameterResolver.Bounds(paths.SelectMany(p => p));
        // Uses the bounding-box midpoint, not the centroid: x 0..10 and y 2..6 give (5, 4). A
        // non-finite minimum falls back to the origin.
        return !double.IsFinite(minX) ? (0, 0) : ((minX + maxX) / 2, (minY + maxY) / 2);
    }

    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> NapkinRing2DMap(
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths,
        Func<CookieCutterPoint, CookieCutterPoint> map)
        => paths.Select(p => p.Select(q => NapkinRing2DRound(map(q))).ToArray()).ToArray();

    /// <summary>
    /// Rounding every mapped point to 4 decimals stores coordinates at 0.0001 resolution and
    /// removes trig residues.
    /// </summary>
    private static CookieCutterPoint NapkinRing2DRound(CookieCutterPoint p)
        => new(Math.Round(p.X, 4), Math.Round(p.Y, 4));

    /// <summary>
    /// Without session geometry, the identity transform is used.
    /// </summary>
    private static CookieCutterInnerTransform NapkinRing2DTransform(NapkinRing2DSession s)
        => s.Geo?.Transform ?? NapkinRing2DIdentity;

    // binding world to authored item-local space (handles & canvas at the binding).
    private static CookieCutterPoint NapkinRing2DToLocal(CookieCutterPoint world,
        CookieCutterInnerTransform t)
        => NapkinRing2DInverse(world.X - t.Dx, world.Y - t.Dy, t);

    private static CookieCutterPoint NapkinRing2DInverse(double dx, double dy,
        CookieCutterInnerTransform t)
    {
        // Rotates by the negated angle, then divides by Scale. With Rotation 90, Scale 2 and (dx,
        // dy) = (0, 2): c = 0, si = -1, giving (1, 0).
        var r = -t.Rotation * Math.PI / 180;
        var c = Math.Cos(r);
        var si = Math.Sin(r);
        return new((dx * c - dy * si) / t.Scale, (dx * si + dy * c) / t.Scale);
    }

    // + enlarge / - shrink about the item's own centre.
    internal void NapkinRing2DScale(double factor)
    {
        var s = NapkinRing2DActive();
        if (s is null) return;
        var t = NapkinRing2DTarget(s);
        // A non-positive factor is ignored.
        if (t is null || factor <= 0) return;
        var (cx, cy) = NapkinRing2DCenter(t.Paths);
        // With factor 2 about (5, 4), the point (10, 4) maps to (15, 4).
        var paths = NapkinRing2DMap(t.Paths, q => new(cx + (q.X - cx) * factor,
            cy + (q.Y - cy) * factor));
        NapkinRing2DEdit(s, NkrF(
            factor > 1 ? "Design.NapkinRing.2D.Edit.ScaleUp" : "Design.NapkinRing.2D.Edit.ScaleDown",
            t.Id), () =>
        {
            NapkinRing2DPut(s, t, paths);
        });
        RefreshNapkinRing2D();
    }

    internal void NapkinRing2DRotate(double degrees)
    {
        var s = NapkinRing2DActive();
        if (s is null) return;
        var t = NapkinRing2DTarget(s);
        if (t is null) return;
        var (cx, cy) = NapkinRing2DCenter(t.Paths);
        var rad = degrees * Math.PI / 180;
        var c = Math.Cos(rad);
        var n = Math.Sin(rad);
        // Rotates about the bounding-box centre. At 90°, c = 0 and n = 1, so (10, 4) about (5, 4)
        // maps to (5, 9).
        var paths = NapkinRing2DMap(t.Paths, q => new(
            cx + (q.X - cx) * c - (q.Y - cy) * n,
            cy + (q.X - cx) * n + (q.Y - cy) * c));
        // Only positive angles get an explicit "+"; negative values already carry their sign, and
        // 0 gets none.
        var deg = degrees > 0 ? "+" : "";
        NapkinRing2DEdit(s, NkrF("Design.NapkinRing.2D.Edit.Rotate",
            t.Id, deg + degrees.ToString(CultureInfo.InvariantCulture)), () =>
        {
            NapkinRing2DPut(s, t, paths);
        });
        RefreshNapkinRing2D();
    }

    internal void NapkinRing2DDeleteNode()
    {
        var s = NapkinRing2DActive();
        if (s?.Node is not { } node) return;
        var t = NapkinRing2DTarget(s);
        if (t is null || node.PathIndex >= t.Paths.Count) return;
        var path = t.Paths[node.PathIndex];
        var closed = t.Closed[node.PathIndex];
        // The same limit as NapkinRing2DCanDeleteNode; the note explains whichever minimum
        // applies.
        if (path.Count <= (closed ? 3 : 1))
        {
            NapkinRing2DSetNote(() => NkrT(closed
                ? "Design.NapkinRing.2D.Note.NodeMinClosed"
                : "Design.NapkinRing.2D.Note.NodeMinOpen"));
            return;
        }
        var paths = NapkinRing2DReplacePath(t.Paths, node.PathIndex,
            path.Where((_, i) => i != node.NodeIndex));
        NapkinRing2DEdit(s, NkrF("Design.NapkinRing.2D.Edit.DeleteNode",
            t.Id, node.NodeIndex + 1), () =>
        {
            NapkinRing2DPut(s, t, paths);
            // The selected node is cleared inside mutate, so the change happens after the snapshot
            // is recorded.
            s.Node = null;
        });
        RefreshNapkinRing2D();
    }

    internal void NapkinRing2DToggle()
    {
        var s = NapkinRing2DActive();
        if (s is null) return;
        var t = NapkinRing2DTarget(s);
        if (t is null) return;
        var r = NapkinRingParameterResolver.ToggleItemKind(t.Item);
        // A Why of "open" selects the ToggleOpen note; any other failure shows ToggleEmpty.
        if (!r.Ok || r.Item is not { } converted)
        {
            NapkinRing2DSetNote(() => NkrT(
                r.Why == "open"
                    ? "Design.NapkinRing.2D.Note.ToggleOpen"
                    : "Design.NapkinRing.2D.Note.ToggleEmpty"));
            return;
        }
        NapkinRing2DEdit(s, NkrF("Design.NapkinRing.2D.Edit.Toggle", t.Id), () =>
        {
            s.Items = s.Items.Select(x => x.Id == t.Id ? converted : x).ToArray();
            s.Node = null;
            // After a conversion the node selection no longer applies, so the tool returns to
            // Select.
            s.Tool = CookieCutterCanvasTool.Select;
        });
        // These values are copied to locals so the note closure captures them. The note is set
        // directly because a refresh follows. The ToFill and ToLine formats take their arguments
        // in different orders.
        var id = t.Id;
        var rule = r.Rule;
        var rings = r.RingCount;
        _nkr2dNote = r.To == "fill"
            ? () => NkrF("Design.NapkinRing.2D.Note.ToFill", id, rings, rule)
            : () => NkrF("Design.NapkinRing.2D.Note.ToLine", id, rule, rings);
        RefreshNapkinRing2D();
    }

    /// <summary>
    /// Index is the item's position in s.Items at lookup time. Paths and Closed are parallel lists.
    /// </summary>
    internal sealed class NapkinRing2DTargetPaths
    {
        public NapkinRing2DTargetPaths(string id, int index, CookieCutterItem item,
            IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths, IReadOnlyList<bool> closed)
        {
            Id = id;
            Index = index;
            Item = item;
            Paths = paths;
            Closed = closed;
        }

        public string Id { get; }
        public int Index { get; }
        public CookieCutterItem Item { get; }
        public IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Paths { get; }
        public IReadOnlyList<bool> Closed { get; }
    }
}
