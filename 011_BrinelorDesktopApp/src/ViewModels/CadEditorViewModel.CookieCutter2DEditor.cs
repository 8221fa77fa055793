/*
 * Supports a 2D cookie-cutter path editor on the CAD editor view model. Cookie2DTarget resolves a
 * session's selected id to one outer ring or to an item's paths, each with a closed flag, and
 * Cookie2DPut writes edited paths back by replacing the ring or rebuilding the item through With.
 * In "inner" mode, points move between local and world space through a transform built from the
 * "i.sc", "i.rot", "i.dx" and "i.dy" values. RefreshCookieCutter2D blocks re-entry with
 * _cc2dRefreshing and then raises state and history notifications.
 */
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// True only while RefreshCookieCutter2DCore runs, so a nested refresh call returns at once
    /// instead of recursing.
    /// </summary>
    private bool _cc2dRefreshing;

    /// <summary>
    /// Uses the same path order as Cookie2DTarget: for a line, its points come first at index 0,
    /// followed by its subs only when it is closed; any other item yields its rings.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Cookie2DItemPaths(CookieCutterItem item)
    {
        if (item.IsLine)
        {
            var p = item.Points;
            var subs = item.Closed ? item.Subs : Array.Empty<IReadOnlyList<CookieCutterPoint>>();
            var all = new IReadOnlyList<CookieCutterPoint>[1 + subs.Count];
            all[0] = p;
            var ii = 1;
            foreach (var s in subs)
            {
                all[ii] = s;
                ii++;
            }

            return all;
        }

        return item.Rings;
    }

    /// <summary>
    /// Works on a new array, so the passed list is left unchanged; an index outside the array
    /// throws IndexOutOfRangeException.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Cookie2DReplacePath(
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths,
        int index,
        IEnumerable<CookieCutterPoint> replacement)
    {
        var arr = paths.ToArray();
        arr[index] = replacement.ToArray();
        return arr;
    }

    /// <summary>
    /// With no id given, the selection is used; null comes back when neither exists or nothing
    /// matches.
    /// </summary>
    private static Cookie2DTargetPaths? Cookie2DTarget(Cookie2DSession s, string? id = null)
    {
        if (id is null)
        {
            id = s.Sel;
        }

        if (id is null)
        {
            return null;
        }

        if (s.Mode == "outer")
        {
            var idx = -1;
            for (var i = 0; i < s.Ids.Count; i++)
            {
                if (s.Ids[i] == id)
                {
                    idx = i;
                    break;
                }
            }

            // Ids and Rings are read as parallel lists, so an id whose position lies past the end
            // of Rings yields null.
            if (idx >= 0 && idx < s.Rings.Count)
            {
                return new Cookie2DTargetPaths(id, true, idx, null, [s.Rings[idx]], [true]);
            }

            return null;
        }

        var itemIndex = -1;
        for (var i = 0; i < s.Items.Count; i++)
        {
            if (s.Items[i].Id == id)
            {
                itemIndex = i;
                break;
            }
        }

        if (itemIndex < 0)
        {
            return null;
        }

        var item = s.Items[itemIndex];
        if (item.IsLine)
        {
            // Subs count only for closed lines and are always flagged closed, while the main path
            // takes the item's own Closed flag.
            var extra = item.Closed ? item.Subs : Array.Empty<IReadOnlyList<CookieCutterPoint>>();
            var paths = new[]
            {
                item.Points,
            }.Concat(extra).ToArray();
            var closed = new[]
            {
                item.Closed,
            }.Concat(extra.Select(_ => true)).ToArray();
            return new Cookie2DTargetPaths(id, false, itemIndex, item, paths, closed);
        }

        var paths2 = item.Rings;
        var closed2 = item.Rings.Select(_ => true).ToArray();
        return new Cookie2DTargetPaths(id, false, itemIndex, item, paths2, closed2);
    }

    /// <summary>
    /// Rings are replaced by position with paths[0]; items are rebuilt and then swapped into
    /// s.Items by Id.
    /// </summary>
    private static void Cookie2DPut(
        Cookie2DSession s,
        Cookie2DTargetPaths t,
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths)
    {
        if (t.IsRing)
        {
            s.Rings = s.Rings.Select((r, i) => i == t.Index ? paths[0] : r).ToArray();
            return;
        }

        var item = t.Item!;
        CookieCutterItem next;
        if (item.IsLine)
        {
            next = item.With("pts", CookieCutterJson.Points(paths[0]));
            // Subs are written back only if the item is closed and already has a "subs" key;
            // otherwise paths after index 0 are dropped.
            if (item.Closed && item.Has("subs"))
            {
                next = next.With("subs", CookieCutterJson.Rings(paths.Skip(1)));
            }
        }
        else
        {
            next = item.With("rings", CookieCutterJson.Rings(paths));
        }

        s.Items = s.Items.Select(x => x.Id == item.Id ? next : x).ToArray();
    }

    private static bool Cookie2DCanDeleteNode(Cookie2DSession s)
    {
        var nr = s.Node;
        if (!nr.HasValue)
        {
            return false;
        }

        var r = nr.Value;
        var t = Cookie2DTarget(s);
        // A stale node whose path index is past the target's path count cannot be deleted.
        if (t is null || r.PathIndex >= t.Paths.Count)
        {
            return false;
        }

        // A closed path must keep at least 3 points and an open one at least 1; for example, a
        // closed path of 4 points may lose a node, but a triangle may not.
        var min = t.Closed[r.PathIndex] ? 3 : 1;
        return t.Paths[r.PathIndex].Count > min;
    }

    private static bool Cookie2DCanToggle(Cookie2DSession s)
    {
        // Outer rings carry no Item, so toggling is never offered in "outer" mode.
        var t = Cookie2DTarget(s);
        var item = t?.Item;
        if (item is null)
        {
            return false;
        }

        if (!item.IsLine)
        {
            return item.Rings.Any(r => r.Count >= 3);
        }

        return item.Closed && item.Points.Count >= 3 && item.Subs.All(p => p.Count >= 3);
    }

    private static (double x, double y) Cookie2DCenter(IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths)
    {
        // The first two bounds are averaged for x and the last two for y; a non-finite first bound
        // returns the origin.
        var b = CookieCutterParameterResolver.Bounds(paths.SelectMany(p => p));
        if (!double.IsFinite(b.Item1))
        {
            return (0, 0);
        }

        return ((b.Item1 + b.Item2) / 2, (b.Item3 + b.Item4) / 2);
    }

    /// <summary>
    /// Every mapped point is rounded to 4 decimals, e.g. 1.234567 becomes 1.2346.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Cookie2DMap(
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths,
        Func<CookieCutterPoint, CookieCutterPoint> map) =>
        paths.Select(p => p.Select(q => Cookie2DRound(map(q))).ToArray()).ToArray();

    private static CookieCutterPoint Cookie2DRound(CookieCutterPoint p) => new(Math.Round(p.X, 4), Math.Round(p.Y, 4));

    private static CookieCutterInnerTransform Cookie2DTransform(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Zero or non-finite values fall back to the default, and scale is a percentage: 100 gives
        // 1.0 and 50 gives 0.5.
        static double Or(double v, double d) => double.IsFinite(v) && v != 0 ? v : d;
        return new CookieCutterInnerTransform(
            Or(CookieCutterParameterResolver.N(values, "i.sc"), 100) / 100,
            Or(CookieCutterParameterResolver.N(values, "i.rot"), 0),
            Or(CookieCutterParameterResolver.N(values, "i.dx"), 0),
            Or(CookieCutterParameterResolver.N(values, "i.dy"), 0));
    }

    private static CookieCutterPoint Cookie2DToWorld(
        Cookie2DSession s,
        CookieCutterPoint local,
        CookieCutterInnerTransform t) =>
        s.Mode == "inner" ? t.Apply(local) : local;

    /// <summary>
    /// Removes the offset first, then undoes rotation and scale through Cookie2DLocalDelta.
    /// </summary>
    private static CookieCutterPoint Cookie2DToLocal(
        Cookie2DSession s,
        CookieCutterPoint world,
        CookieCutterInnerTransform t) =>
        s.Mode != "inner" ? world : Cookie2DLocalDelta(s, world.X - t.Dx, world.Y - t.Dy, t);

    private static CookieCutterPoint Cookie2DLocalDelta(
        Cookie2DSession s,
        double dx,
        double dy,
        CookieCutterInnerTransform t)
    {
        if (s.Mode != "inner")
        {
            return new CookieCutterPoint(dx, dy);
        }

        // Rotates by the negative angle, then divides by scale. For example, with rotation 90,
        // scale 2 and delta (0,2): cos=0 and sin=-1, so x=(0+2)/2=1 and y=0, giving (1,0).
        var rad = -t.Rotation * Math.PI / 180d;
        var cosAng = Math.Cos(rad);
        var sinAng = Math.Sin(rad);
        return new CookieCutterPoint(
            (dx * cosAng - dy * sinAng) / t.Scale,
            (dx * sinAng + dy * cosAng) / t.Scale);
    }

    private void RefreshCookieCutter2D()
    {
        if (_cc2dRefreshing)
        {
            return;
        }

        _cc2dRefreshing = true;
        try
        {
            RefreshCookieCutter2DCore();
        }
        finally
        {
            _cc2dRefreshing = false;
        }

        // Skipped on a re-entrant call, and also skipped if the core throws, because the exception
        // propagates past the finally block.
        Cookie2DStateMaybeChanged();
        NotifyCookieCutter2DHistoryAvailability();
    }
}
