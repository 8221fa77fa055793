/*
 * Backs a 2D hand-stamp editing session: it finds the paths of the selected ring or item, writes
 * edited paths back into the session, converts points between world and local space, and rebuilds
 * the canvas from session state. In "outer" mode the session edits plain rings picked by id, and
 * points are used as they are. In "art" mode it edits items, and points pass through an inner
 * transform read from the i.sc, i.rot, i.dx and i.dy parameters. RefreshHandStamp2D wraps the
 * canvas rebuild in a re-entry flag and then raises state and history notifications.
 */
using System.Collections.Concurrent;
using System.Linq;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Current session; when null, a refresh clears the canvas instead of drawing.
    /// </summary>
    private CadEditorViewModel.HandStamp2DSession? _hs2d;
    /// <summary>
    /// Supplies the canvas notice text, read again on each refresh; a null delegate gives an empty
    /// notice.
    /// </summary>
    private System.Func<string>? _hs2dNote;
    /// <summary>
    /// Set only while RefreshHandStamp2DCore runs, so that nested refresh calls return at once.
    /// </summary>
    private bool _hs2dRefreshing;

    /// <summary>
    /// Uses the explicit id if one is given, otherwise the session selection. The returned paths
    /// and closed flags keep the order HandStamp2DPut expects back.
    /// </summary>
    private static HandStamp2DTargetPaths? HandStamp2DTarget(HandStamp2DSession s, string? id = null)
    {
        var target = id ?? s.Sel;
        if (target is null)
            return null;

        if (s.Mode == "outer")
        {
            // The id's position in Ids must also exist in Rings; otherwise there is no target.
            int ringIndex = -1;
            for (int k = 0; k < s.Ids.Count; k++)
                if (s.Ids[k] == target)
                {
                    ringIndex = k;
                    break;
                }

            return ringIndex >= 0 && ringIndex < s.Rings.Count
                ? new HandStamp2DTargetPaths(target, true, ringIndex, null, [s.Rings[ringIndex]], [true])
                : null;
        }

        int i = -1;
        for (int k = 0; k < s.Items.Count; k++)
            if (s.Items[k].Id == target)
            {
                i = k;
                break;
            }
        if (i < 0)
            return null;

        var item = s.Items[i];
        if (item.IsLine)
        {
            // Only closed lines carry their sub-paths. A closed line with two subs yields three
            // paths, and its flags are all true.
            var subs = item.Closed ? item.Subs : [];
            IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths = [item.Points, .. subs];
            return new(target, false, i, item, paths, [item.Closed, .. subs.Select(_ => true)]);
        }
        // Every ring of a non-line item is treated as closed.
        return new(target, false, i, item, item.Rings, [.. item.Rings.Select(_ => true)]);
    }

    /// <summary>
    /// Expects paths in the same order HandStamp2DTarget produced them, and replaces the session
    /// lists with new lists rather than changing them in place.
    /// </summary>
    private static void HandStamp2DPut(HandStamp2DSession s, HandStamp2DTargetPaths t,
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths)
    {
        if (t.IsRing)
        {
            // Only the ring at the target index is swapped; the first path is the ring.
            s.Rings = new List<IReadOnlyList<CookieCutterPoint>>(s.Rings.Select((r, i) => i == t.Index ? paths[0] : r));
            return;
        }
        var item = t.Item!;
        var next = item.IsLine
            ? item.With("pts", CookieCutterJson.Points(paths[0]))
            : item.With("rings", CookieCutterJson.Rings(paths));
        // Sub-paths are rewritten only when the item already has a "subs" entry. They come from
        // every path after the first.
        if (item.IsLine && item.Closed && item.Has("subs"))
            next = next.With("subs", CookieCutterJson.Rings(paths.Skip(1)));
        s.Items = new List<CookieCutterItem>(s.Items.Select(x => x.Id == item.Id ? next : x));
    }

    /// <summary>
    /// A node can go only if its path keeps a usable count afterwards. A closed path needs more
    /// than three points and an open path more than one, so a closed triangle cannot lose a node.
    /// </summary>
    private static bool HandStamp2DCanDeleteNode(HandStamp2DSession s)
    {
        if (s.Node is not { } node)
            return false;
        var target = HandStamp2DTarget(s);
        return target is not null && node.PathIndex < target.Paths.Count &&
               target.Paths[node.PathIndex].Count > (target.Closed[node.PathIndex] ? 3 : 1);
    }

    /// <summary>
    /// Only items can be toggled, never outer rings. A shape needs at least one ring of three or
    /// more points; a line must be closed, with three or more points and every sub at least three.
    /// </summary>
    private static bool HandStamp2DCanToggle(HandStamp2DSession s)
    {
        var item = HandStamp2DTarget(s)?.Item;
        if (item is null)
            return false;
        return !item.IsLine
            ? item.Rings.Any(r => r.Count >= 3)
            : item.Closed && item.Points.Count >= 3 && item.Subs.All(p => p.Count >= 3);
    }

    /// <summary>
    /// Returns the middle of the bounding box of all points, or the origin when the box's X0 is not
    /// finite.
    /// </summary>
    private static (double X, double Y) HandStamp2DCenter(IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths)
    {
        var box = HandStampParameterResolver.Bounds(paths.SelectMany(p => p));
        return double.IsFinite(box.X0)
            ? ((box.X0 + box.X1) / 2, (box.Y0 + box.Y1) / 2)
            : (0, 0);
    }

    /// <summary>
    /// Keeps the path structure and rounds each mapped coordinate to four decimals.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> HandStamp2DMap(
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths, Func<CookieCutterPoint, CookieCutterPoint> map)
        => [.. paths.Select(p => (IReadOnlyList<CookieCutterPoint>)[.. p.Select(q => HandStamp2DRound(map(q)))])];

    private static CookieCutterPoint HandStamp2DRound(CookieCutterPoint p) =>
        new(Math.Round(p.X, 4), Math.Round(p.Y, 4));

    private static CookieCutterInnerTransform HandStamp2DTransform(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Zero or non-finite parameters fall back to the default. An i.sc of 0 becomes 100, giving
        // scale 1, while an i.sc of 50 gives 0.5.
        static double Or(double v, double d) => double.IsFinite(v) && v != 0 ? v : d;
        return new(
            Or(HandStampParameterResolver.N(values, "i.sc"), 100) / 100,
            Or(HandStampParameterResolver.N(values, "i.rot"), 0),
            Or(HandStampParameterResolver.N(values, "i.dx"), 0),
            Or(HandStampParameterResolver.N(values, "i.dy"), 0));
    }

    private static CookieCutterPoint HandStamp2DToWorld(
        HandStamp2DSession s, CookieCutterPoint local, CookieCutterInnerTransform t) =>
        s.Mode == "art" ? t.Apply(local) : local;

    /// <summary>
    /// Removes the translation first, then undoes rotation and scale through HandStamp2DLocalDelta.
    /// </summary>
    private static CookieCutterPoint HandStamp2DToLocal(
        HandStamp2DSession s, CookieCutterPoint world, CookieCutterInnerTransform t) =>
        s.Mode == "art"
            ? HandStamp2DLocalDelta(s, world.X - t.Dx, world.Y - t.Dy, t)
            : world;

    private static CookieCutterPoint HandStamp2DLocalDelta(
        HandStamp2DSession s, double dx, double dy, CookieCutterInnerTransform t)
    {
        // Outside art mode, world and local deltas are the same.
        if (s.Mode != "art")
            return new(dx, dy);
        // Rotates by the negative angle, then divides by scale. With a rotation of 90, a scale of
        // 2 and a delta of (2, 0), the result is (0, -1).
        double a = -t.Rotation * Math.PI / 180;
        double cos = Math.Cos(a), sin = Math.Sin(a);
        return new((dx * cos - dy * sin) / t.Scale,
                (dx * sin + dy * cos) / t.Scale);
    }

    private void RefreshHandStamp2D()
    {
        if (_hs2dRefreshing)
            return;
        _hs2dRefreshing = true;
        try
        {
            RefreshHandStamp2DCore();
        }
        finally
        {
            // Runs even if the core throws, so later refreshes are not blocked.
            _hs2dRefreshing = false;
        }

        // Notifications run after the flag is cleared, and are skipped if the core threw.
        HandStamp2DStateMaybeChanged();
        NotifyHandStamp2DHistoryAvailability();
    }

    private void RefreshHandStamp2DCore()
    {
        var canvas = HandStamp2D;
        var s = _hs2d;
        // A missing or foreign session clears the canvas, but only when it still shows something.
        if (s is null || !HandStamp2DBelongs(s))
        {
            if (canvas.IsOverlay || canvas.Rings.Count > 0 || canvas.FaceRegions.Count > 0)
                canvas.Clear();
            return;
        }

        var values = HandStampValues();
        bool art = s.Mode == "art";
        var transform = art ? HandStamp2DTransform(values) : HandStamp2DIdentity;
        double globalWidth = HandStampParameterResolver.N(values, "k.w");
        var model = art ? HandStamp2DModel(values)?.Model : null;
        canvas.Mode = art ? CookieCutterCanvasMode.Draw : CookieCutterCanvasMode.Outer;
        canvas.Tool = s.Tool;
        canvas.FillToolLabel = CadTexts[art ? "Design.HandStamp.2D.Tool.Fill" : "Design.HandStamp.2D.Tool.FillOuter"];
        var rings = new List<CookieCutterRingProjection>();
        if (!art)
        {
            // Bounded by both Rings and Ids, so an unpaired entry is skipped.
            for (int i = 0; i < s.Rings.Count && i < s.Ids.Count; i++)
                rings.Add(new(s.Ids[i], HandStamp2DFinite(s.Rings[i]),
                    s.Ids[i] == s.Sel, false));
            // Reference rings are shown only while no rings exist. They get "ref/" ids and are
            // marked external and unselected.
            if (s.Rings.Count == 0 && s.Ref is { } grip)
                rings.AddRange(grip.Select((r, i) => new CookieCutterRingProjection(
                    "ref/" + i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    HandStamp2DFinite(r), Selected: false, External: true)));
        }
        // Overlaps are computed only in outer mode with two or more rings; otherwise the list is
        // emptied.
        s.Overlaps = !art && s.Rings.Count >= 2
            ? CookieCutterOuter.DrawOverlaps(s.Rings, s.Ids)
            : [];
        canvas.Rings = rings;
        canvas.FaceRegions = art && model is { Q.Count: > 0 }
            ? HandStamp2DRegionRings(model.Q)
            : [];
        canvas.BorderRegions = art && model is { BorderOn: true, B.Count: > 0 }
            ? HandStamp2DRegionRings(model.B)
            : [];
        canvas.AllowedRegions = art && model is { A.Count: > 0 }
            ? HandStamp2DRegionRings(model.A)
            : [];
        canvas.Items = art
            ? [.. s.Items.Select(item => HandStamp2DProjection(item, transform, globalWidth,
                item.Id == s.Sel))]
            : [];
        canvas.TextRegions = art && model?.Content?.Lines is { Count: > 0 } lines
            ? [.. lines.Where(l => l.Region.Count > 0).SelectMany(l => HandStamp2DRegionRings(l.Region))]
            : [];
        // Node paths are converted to world coordinates, so that art-mode handles appear where the
        // transformed item is drawn.
        var target = HandStamp2DTarget(s);
        canvas.NodePaths = target is null
            ? []
            : [.. target.Paths.Select((p, i) => new CookieCutterNodePath(
                [.. p.Select(q => HandStamp2DToWorld(s, q, transform))], target.Closed[i]))];
        canvas.SelectedNode = target is null ? null : s.Node;
        canvas.StrokePoints = [.. s.Pts.Select(q => HandStamp2DToWorld(s, q, transform))];
        RefreshHandStamp2DTrace(canvas, s, values);
        canvas.ViewBounds = s.View;
        canvas.Title = CadTexts.Format(art ? "Design.HandStamp.2D.TitleArt" : "Design.HandStamp.2D.TitleOuter",
            Brinelor.Desktop.App.Controls.PpCookieCutterCanvas.GridSpacingMillimeters(HandStamp2DSpan(s))
                .ToString(System.Globalization.CultureInfo.InvariantCulture));
        canvas.StatusText = HandStamp2DStatus(s, target);
        canvas.Notice = _hs2dNote?.Invoke() ?? "";
        canvas.IsOverlay = true;
        canvas.NotifyCommands();
    }

    /// <summary>
    /// Converts Clipper paths into rings and passes each one through HandStamp2DFinite.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> HandStamp2DRegionRings(Paths64 paths)
        => [.. CookieCutterPlanar.ToRings(paths).Select(HandStamp2DFinite)];

}
