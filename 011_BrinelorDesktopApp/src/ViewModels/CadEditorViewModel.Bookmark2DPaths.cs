using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Delete the selected node. A contour must keep its own minimum
    /// nodes: a closed one has a triangle floor, an open one keeps its
    /// single point (an open line is never emptied away).
    /// </summary>
    internal void Bookmark2DDeleteNode()
    {
        var s = Bookmark2DActive();
        if (s == null || s.Node is not { } node) return;
        var target = Bookmark2DTarget(s);
        if (target == null || node.PathIndex >= target.Paths.Count) return;
        var path = target.Paths[node.PathIndex];
        bool closed = target.Closed[node.PathIndex];
        // A closed path keeps at least three nodes and an open path at least one. A closed path of
        // 3 nodes therefore refuses the delete instead of becoming a 2-point ring.
        if (path.Count <= (closed ? 3 : 1))
        {
            Bookmark2DSetNote(() => BmkT(closed
                ? "Design.Bookmark.2D.Note.NodeMinClosed"
                : "Design.Bookmark.2D.Note.NodeMinOpen"));
            return;
        }
        // The path is rebuilt without the node at NodeIndex; its other nodes keep their order.
        var paths = Bookmark2DReplacePath(target.Paths, node.PathIndex,
            path.Where((_, i) => i != node.NodeIndex));
        // The label shows the node number counted from one, so NodeIndex 0 appears as node 1.
        Bookmark2DEdit(s, BmkF("Design.Bookmark.2D.Edit.DeleteNode",
            target.Id, node.NodeIndex + 1),
            () => { Bookmark2DPut(s, target, paths); s.Node = null; });
        RefreshBookmark2D();
    }

    /// <summary>
    /// Make the selected contour filled or a line. Only the shape
    /// changes: stroke, block and multi-color source are left alone, and
    /// the result passes the same item rules the json read uses, so a
    /// converted drawing is a drawing the template accepts.
    /// </summary>
    internal void Bookmark2DToggle()
    {
        var s = Bookmark2DActive();
        if (s == null) return;
        var target = Bookmark2DTarget(s);
        if (target == null) return;
        var toggled = TorviNia.Core.Templates.BookmarkParameterResolver.ToggleItemKind(target.Item);
        // Any result that is not Ok, or that has no item, leaves the drawing untouched. Only the
        // note changes: "open" gets its own message, and every other reason is reported as empty.
        if (!toggled.Ok || toggled.Item == null)
        {
            Bookmark2DSetNote(() => BmkT(toggled.Why == "open"
                ? "Design.Bookmark.2D.Note.ToggleOpen"
                : "Design.Bookmark.2D.Note.ToggleEmpty"));
            return;
        }
        var converted = toggled.Item;
        Bookmark2DEdit(s, BmkF("Design.Bookmark.2D.Edit.Toggle", target.Id),
            () =>
            {
                // The converted item replaces the original by id in the same position, so drawing
                // order is kept.
                s.Items = s.Items.Select(x =>
                    x.Id == target.Id ? converted : x).ToList();
                s.Node = null;
                // After a kind change the tool returns to Select, since a tool left active may not
                // suit the new kind.
                s.Tool = CookieCutterCanvasTool.Select;
            });
        // Copied into locals so the note lambda captures fixed values rather than the toggle
        // result object.
        string id = target.Id;
        string rule = toggled.Rule;
        int rings = toggled.RingCount;
        // The fill and line notes pass the ring count and the rule in a different order to their
        // format strings.
        _bmk2dNote = toggled.To == "fill"
            ? () => BmkF("Design.Bookmark.2D.Note.ToFill", id, rings, rule)
            : () => BmkF("Design.Bookmark.2D.Note.ToLine", id, rule, rings);
        RefreshBookmark2D();
    }

    /// <summary>
    /// One edit: the snapshot before it, the fresh history and the
    /// mutation, never the reverse (the snapshot is the whole answer of
    /// its undo).
    /// </summary>
    private static void Bookmark2DEdit(Bookmark2DSession s, string label, Action mutate)
    {
        // The snapshot is taken before the mutation, so undo restores exactly the items and
        // selection that existed when this edit began.
        s.Hist.Add(new Bookmark2DSnapshot(s.Items, s.Sel, label));
        // History is capped at 60 entries; the oldest snapshot is dropped first, so the 61st edit
        // makes the first one unrecoverable.
        if (s.Hist.Count > 60) s.Hist.RemoveAt(0);
        // A new edit invalidates every redo step, because they were recorded against a state that
        // no longer exists.
        s.Fut.Clear();
        mutate();
    }

    /// <summary>The notice a toolbar action leaves, as a whole new one.</summary>
    private void Bookmark2DSetNote(Func<string> note)
    {
        _bmk2dNote = note;
        RefreshBookmark2D();
    }

    /// <summary>A fresh contour id, the one free in the drawing.</summary>
    private static (string Id, int N) Bookmark2DNewItemId(Bookmark2DSession s)
    {
        var used = s.Items.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        // Numbering starts after the session counter and skips ids already in use. With N = 4 and
        // "s5" taken, the result is s6 with N = 6.
        int n = s.N + 1;
        while (used.Contains(
            TorviNia.Core.Templates.BookmarkParameterResolver.ItemId("draw", "s" + n.ToString(
                System.Globalization.CultureInfo.InvariantCulture))))
        {
            n += 1;
        }
        return (
            TorviNia.Core.Templates.BookmarkParameterResolver.ItemId("draw", "s" + n.ToString(
                System.Globalization.CultureInfo.InvariantCulture)),
            n);
    }

    /// <summary>
    /// All of a contour's paths in file order, the outer one first: a
    /// line contour's own points and, when closed, its sub-paths; a
    /// filled contour's rings as they are.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>>
        Bookmark2DItemPaths(TorviNia.Core.Templates.CookieCutterItem item) =>
        item.IsLine
            ? new[] { item.Points }.Concat(item.Closed ? item.Subs : new IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>[0]).ToArray()
            : item.Rings;

    private static IReadOnlyList<IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>> Bookmark2DReplacePath(
        IReadOnlyList<IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>> paths, int index,
        IEnumerable<TorviNia.Core.Templates.CookieCutterPoint> replacement)
    {
        // Works on a copy, so the caller's path list is not changed and the snapshot held for undo
        // keeps its paths.
        var next = paths.ToArray();
        next[index] = replacement.ToArray();
        return next;
    }

    /// <summary>
    /// Which contour the selection names, which of its paths a node id
    /// names, and the item put back whole if that path is replaced: the
    /// shared addressing of delete node, toggle and the touched named
    /// lines. Null when the selection is not a contour.
    /// </summary>
    private static Bookmark2DTargetPaths? Bookmark2DTarget(Bookmark2DSession s, string id = null)
    {
        id ??= s.Sel;
        if (id == null) return null;
        int index = -1;
        for (int i = 0; i < s.Items.Count; i++)
        {
            if (s.Items[i].Id == id) { index = i; break; }
        }
        if (index < 0) return null;
        var item = s.Items[index];
        // For a line contour the first path is its own points, closed only if the item is closed.
        // Sub-paths appear only on a closed line and are always closed. Every ring of a filled
        // contour is closed.
        return item.IsLine
            ? new Bookmark2DTargetPaths(id, index, item,
                new[] { item.Points }.Concat(item.Closed ? item.Subs : new IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>[0]).ToArray(),
                new List<bool> { item.Closed }.Concat((item.Closed ? item.Subs : new IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>[0]).Select(_ => true)).ToArray())
            : new Bookmark2DTargetPaths(id, index, item, item.Rings,
                item.Rings.Select(_ => true).ToArray());
    }

    /// <summary>Put a contour's paths back into its item, same kind.</summary>
    private static void Bookmark2DPut(Bookmark2DSession s, Bookmark2DTargetPaths t,
        IReadOnlyList<IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>> paths)
    {
        var item = t.Item;
        TorviNia.Core.Templates.CookieCutterItem next;
        if (item.IsLine)
        {
            next = item.With("pts", TorviNia.Core.Templates.CookieCutterJson.Points(paths[0]));
            // Sub-paths are written back only when the item already has them, so an item without
            // "subs" does not gain the key.
            if (item.Closed && item.Has("subs"))
            {
                next = next.With("subs", TorviNia.Core.Templates.CookieCutterJson.Rings(paths.Skip(1)));
            }
        }
        else
        {
            next = item.With("rings", TorviNia.Core.Templates.CookieCutterJson.Rings(paths));
        }
        s.Items = s.Items.Select(x => x.Id == item.Id ? next : x).ToList();
    }

    /// <summary>Deleting a node needs a node and a path it still allows.</summary>
    private static bool Bookmark2DCanDeleteNode(Bookmark2DSession s)
    {
        if (s.Node is not { } node) return false;
        var target = Bookmark2DTarget(s);
        // This uses the same minimums as Bookmark2DDeleteNode, so the command's enabled state
        // matches what delete will accept.
        return target != null && node.PathIndex < target.Paths.Count
            && target.Paths[node.PathIndex].Count
                > (target.Closed[node.PathIndex] ? 3 : 1);
    }

    /// <summary>
    /// Both directions: a filled contour can be a line again when one of
    /// its rings has at least three points, and a closed line contour is
    /// filled from the polygon its outline draws. A contour with nothing
    /// to become stays out of reach.
    /// </summary>
    private static bool Bookmark2DCanToggle(Bookmark2DSession s)
    {
        var target = Bookmark2DTarget(s);
        var item = target?.Item;
        if (item == null) return false;
        return item.IsLine
            ? item.Closed && item.Points.Count >= 3 && item.Subs.All(p => p.Count >= 3)
            : item.Rings.Any(r => r.Count >= 3);
    }

    /// <summary>
    /// The art's own center, measured once from the baseline: the fixed
    /// rotation — and the export anchor — rotate the drawing about
    /// here, so the turn degree never changes where the art sits.
    /// </summary>
    private static (double X, double Y) Bookmark2DCenter(
        IReadOnlyList<IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>> paths)
    {
        var b = TorviNia.Core.Templates.BookmarkParameterResolver.Bounds(
            paths.SelectMany(p => p));
        // Bounds of an empty point set are not finite here, so the center falls back to the
        // origin.
        return double.IsFinite(b.MinX)
            ? ((b.MinX + b.MaxX) / 2, (b.MinY + b.MaxY) / 2)
            : (0, 0);
    }

    private static IReadOnlyList<IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>> Bookmark2DMap(
        IReadOnlyList<IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>> paths,
        Func<TorviNia.Core.Templates.CookieCutterPoint, TorviNia.Core.Templates.CookieCutterPoint> map) =>
        paths.Select(p => p.Select(q => Bookmark2DRound(map(q))).ToArray()).ToArray();

    /// <summary>
    /// Rounding to four decimals keeps mapped coordinates stable when they are written back to the
    /// json.
    /// </summary>
    private static TorviNia.Core.Templates.CookieCutterPoint Bookmark2DRound(TorviNia.Core.Templates.CookieCutterPoint p) =>
        new TorviNia.Core.Templates.CookieCutterPoint(Math.Round(p.X, 4), Math.Round(p.Y, 4));

    /// <summary>
    /// The session's inner transform, or the identity before any model
    /// has been built.
    /// </summary>
    private static TorviNia.Geometry.Templates.CookieCutter.CookieCutterInnerTransform Bookmark2DTransform(
        Bookmark2DSession s) => s.Geo?.Transform ?? Bookmark2DIdentity;

    /// <summary>
    /// Undo of base-point, scale and rotation: the art-local point a
    /// world point came from, so the drag rules run on the art's local
    /// geometry.
    /// </summary>
    private static TorviNia.Core.Templates.CookieCutterPoint Bookmark2DToLocal(
        TorviNia.Core.Templates.CookieCutterPoint world,
        TorviNia.Geometry.Templates.CookieCutter.CookieCutterInnerTransform t) =>
        Bookmark2DInverse(world.X - t.Dx, world.Y - t.Dy, t);

    private static TorviNia.Core.Templates.CookieCutterPoint Bookmark2DInverse(
        double dx, double dy, TorviNia.Geometry.Templates.CookieCutter.CookieCutterInnerTransform t)
    {
        // The rotation angle is negated, so this undoes the forward rotation. The shift is removed
        // before this call and the scale is divided out afterwards, which reverses the order the
        // forward transform applies them.
        double a = -t.Rotation * Math.PI / 180;
        double cos = Math.Cos(a), sin = Math.Sin(a);
        return new TorviNia.Core.Templates.CookieCutterPoint(
            (dx * cos - dy * sin) / t.Scale,
            (dx * sin + dy * cos) / t.Scale);
    }

    private void RefreshBookmark2DCore()
    {
        var vm = Bookmark2D;
        var s = _bmk2d;
        // A session that is missing, or that belongs to another design, clears the canvas. Clear
        // is skipped when the canvas is already empty, so no extra redraw happens.
        if (s == null || !Bookmark2DBelongs(s))
        {
            if (vm.IsOverlay || vm.Items.Count > 0 || vm.FaceRegions.Count > 0) vm.Clear();
            return;
        }
        var values = BookmarkValues();
        string key = s.Geo?.Key;
        var geo = s.Geo = Bookmark2DGeoOf(s, values);
        // The view is reframed only when a previous geometry key existed and a non-empty new key
        // differs from it. The first build and a rebuild with the same key keep the user's pan and
        // zoom.
        if (key != null && geo.Key.Length > 0 && key != geo.Key)
        {
            s.View = Bookmark2DFrame(s, geo);
        }
        var transform = geo.Transform;
        double globalWidth = TorviNia.Core.Templates.BookmarkParameterResolver.N(values, "k.w");
        vm.Mode = CookieCutterCanvasMode.Draw;
        vm.Tool = s.Tool;
        vm.FillToolLabel = BmkT("Design.Bookmark.2D.Tool.Fill");
        vm.HasTwoContexts = false;
        vm.Rings = Array.Empty<CookieCutterRingProjection>();
        vm.FaceRegions = geo.Body;
        vm.BorderRegions = geo.Band;
        vm.AllowedRegions = geo.Allowed;
        vm.Items = s.Items.Select(item => Bookmark2DProjection(
            item, transform, globalWidth, item.Id == s.Sel)).ToList();
        vm.TextRegions = Bookmark2DTextRings(values);
        var target = Bookmark2DTarget(s);
        vm.NodePaths = target == null ? Array.Empty<CookieCutterNodePath>() : target.Paths
            .Select((p, k) => new CookieCutterNodePath(
                p.Select(transform.Apply).ToArray(), target.Closed[k]))
            .ToArray();
        // A node selection is shown only while a contour is targeted.
        vm.SelectedNode = target != null ? s.Node : null;
        vm.StrokePoints = s.Pts.Select(transform.Apply).ToArray();
        RefreshBookmark2DTrace(vm, s, values);
        vm.ViewBounds = s.View;
        vm.Title = BmkF("Design.Bookmark.2D.Title.art",
            Brinelor.Desktop.App.Controls.PpCookieCutterCanvas.GridSpacingMillimeters(
                Bookmark2DSpan(s)).ToString(System.Globalization.CultureInfo.InvariantCulture));
        vm.StatusText = Bookmark2DStatus(s, target);
        // The note is a delegate, so it is formatted again on every refresh; with no note the
        // notice is empty.
        vm.Notice = _bmk2dNote?.Invoke() ?? "";
        vm.IsOverlay = true;
        vm.NotifyCommands();
    }

    /// <summary>
    /// The text outlines of the current model: the last evaluation when
    /// there is one, the live model as the fallback.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>> Bookmark2DTextRings(
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values)
    {
        // The last evaluation takes precedence over the live model, which is built only when no
        // evaluation exists.
        var text = (_bmkLastEvaluation
            ?? BookmarkCurrentModel(values))?.Model?.Content.Text;
        return text is { Count: > 0 } ? Bookmark2DRings(text) : Array.Empty<IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>>();
    }
}
