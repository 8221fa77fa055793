/*
 * Projects the current stencil 2D editing session onto the shared 2D canvas view model.
 * RefreshStencil2D guards against reentry and calls RefreshStencil2DCore, which reads the session
 * in _stc2d and the stencil parameter values, picks what to show by the session mode (art, outer,
 * bridge or hole), and writes rings, regions, items, bridges, holes, node paths and labels into
 * Stencil2D. In art mode, points are kept in a local frame and mapped to world through a transform
 * built from the i.sc, i.rot, i.dx and i.dy parameters. The static helpers convert between frames,
 * drop non-finite points and round coordinates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.Stencil;
using Clipper2Lib;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.App.Controls;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    // === Stencil 2D sheet ===
    private Stencil2DSession? _stc2d;
    /// <summary>
    /// Set while a refresh is running, so that a nested call to RefreshStencil2D returns at once
    /// instead of recursing.
    /// </summary>
    private bool _stc2dRefreshing;
    /// <summary>
    /// Compared with each island's Key to mark that island as selected in the canvas projection.
    /// </summary>
    private string? _stcSelectedIsland;

    private static (double X, double Y) Stencil2DCenter(IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths)
    {
        var bounds = StencilParameterResolver.Bounds(paths.SelectMany(p => p));
        // A non-finite first bound means there were no usable points, so the origin is used.
        if (!double.IsFinite(bounds.Item1))
            return (0, 0);
        return ((bounds.Item1 + bounds.Item2) / 2, (bounds.Item3 + bounds.Item4) / 2);
    }

    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Stencil2DMap(
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths,
        Func<CookieCutterPoint, CookieCutterPoint> map)
    {
        // Builds new arrays with every point passed through map and rounded, and leaves the input
        // paths untouched.
        return paths
            .Select(p => (IReadOnlyList<CookieCutterPoint>)p.Select(q => Stencil2DRound(map(q))).ToArray())
            .ToArray();
    }

    private static CookieCutterPoint Stencil2DRound(CookieCutterPoint p) =>
        new(Math.Round(p.X, 4), Math.Round(p.Y, 4));

    private static CookieCutterInnerTransform Stencil2DTransform(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Treats both non-finite values and zero as missing, so a scale of 0 becomes the default
        // and the later division by Scale stays defined.
        static double Or(double v, double d) => !double.IsFinite(v) || v == 0 ? d : v;

        // Scale is stored as a percentage, so i.sc = 150 gives 1.5 and a missing value gives 1.
        return new CookieCutterInnerTransform(
            Or(StencilParameterResolver.N(values, "i.sc"), 100) / 100,
            Or(StencilParameterResolver.N(values, "i.rot"), 0),
            Or(StencilParameterResolver.N(values, "i.dx"), 0),
            Or(StencilParameterResolver.N(values, "i.dy"), 0));
    }

    /// <summary>
    /// Only art mode has a local frame; in every other mode, session points are already world
    /// points.
    /// </summary>
    private static CookieCutterPoint Stencil2DToWorld(Stencil2DSession s, CookieCutterPoint local, CookieCutterInnerTransform t) =>
        s.Mode != "art" ? local : t.Apply(local);

    private static CookieCutterPoint Stencil2DToLocal(Stencil2DSession s, CookieCutterPoint world, CookieCutterInnerTransform t) =>
        s.Mode != "art" ? world : Stencil2DLocalDelta(s, world.X - t.Dx, world.Y - t.Dy, t);

    private static CookieCutterPoint Stencil2DLocalDelta(Stencil2DSession s, double dx, double dy, CookieCutterInnerTransform t)
    {
        if (s.Mode != "art")
            return new CookieCutterPoint(dx, dy);
        // Rotates by the negative angle and divides by Scale. For example, with rotation 90, scale
        // 2 and delta (0, 2): cos is 0 and sin is -1, so the result is (1, 0).
        double angle = -t.Rotation * Math.PI / 180;
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        return new CookieCutterPoint((dx * cos - dy * sin) / t.Scale, (dx * sin + dy * cos) / t.Scale);
    }

    private void RefreshStencil2D()
    {
        if (_stc2dRefreshing)
            return;
        _stc2dRefreshing = true;
        try
        {
            // The flag is cleared in finally, so an exception here does not block later refreshes.
            RefreshStencil2DCore();
        }
        finally
        {
            _stc2dRefreshing = false;
        }
        // These calls run after the flag is cleared, so a refresh they trigger is not skipped.
        Stencil2DStateMaybeChanged();
        NotifyStencil2DHistoryAvailability();
    }

    private void RefreshStencil2DCore()
    {
        CookieCutter2DViewModel view = Stencil2D;
        Stencil2DSession? s = _stc2d;
        if (s is null || !Stencil2DBelongs(s))
        {
            // Clears only when the view still holds something, which avoids resetting an already
            // empty view.
            if (view.IsOverlay || view.Rings.Count > 0 || view.FaceRegions.Count > 0)
                view.Clear();
            return;
        }

        Dictionary<string, TemplateParameterValue> values = StencilValues();
        bool art = s.Mode == "art";
        bool outer = s.Mode == "outer";
        bool placing = s.Mode is "bridge" or "hole";
        CookieCutterInnerTransform transform = art ? Stencil2DTransform(values) : Stencil2DIdentity;
        double globalWidth = StencilParameterResolver.N(values, "k.w");
        // Outer mode needs no face domains, and only bridge and hole modes build a placement
        // preview.
        StencilFaceResult? domains = outer ? null : Stencil2DDomains(values);
        StencilModel? preview = placing ? Stencil2DPreview(s, values) : null;
        if (placing && s.Drag is null)
        {
            // Rebuilds the placed-bridge map from the preview by ordinal Id unless a drag is in
            // progress, so the map stays stable during a drag.
            s.Placed = preview?.Bridges.ToDictionary(b => b.Id, b => b, StringComparer.Ordinal)
                ?? new Dictionary<string, StencilBridgeState>(StringComparer.Ordinal);
        }

        view.HasContextSwitch = true;
        // Any mode other than art, outer or bridge is shown as hole mode.
        view.Mode = s.Mode switch
        {
            "art" => CookieCutterCanvasMode.Draw,
            "outer" => CookieCutterCanvasMode.Outer,
            "bridge" => CookieCutterCanvasMode.Bridge,
            _ => CookieCutterCanvasMode.Hole,
        };
        view.Tool = s.Tool;
        view.FillToolLabel = CadTexts[art ? "Design.Stencil.2D.Tool.Fill" : "Design.Stencil.2D.Tool.FillOuter"];

        var rings = new List<CookieCutterRingProjection>();
        if (outer)
        {
            // Pairs rings with ids only up to the shorter of the two lists.
            for (int i = 0; i < s.Rings.Count && i < s.Ids.Count; i++)
                rings.Add(new CookieCutterRingProjection(s.Ids[i], Stencil2DFinite(s.Rings[i]), s.Ids[i] == s.Sel, false));
            // When no ring has been drawn yet, reference rings are shown with ids "ref/0", "ref/1"
            // and so on, flagged as reference and never selected.
            if (s.Rings.Count == 0 && s.Ref is { } reference)
            {
                rings.AddRange(reference.Select((r, i) => new CookieCutterRingProjection(
                    "ref/" + i.ToString(CultureInfo.InvariantCulture), Stencil2DFinite(r), false, true)));
            }
        }
        // Overlaps are stored on the session, and they are cleared whenever the mode is not outer
        // or fewer than two rings exist.
        s.Overlaps = outer && s.Rings.Count >= 2
            ? CookieCutterOuter.DrawOverlaps(s.Rings, s.Ids)
            : Array.Empty<CookieCutterRingOverlap>();
        view.Rings = rings;

        view.FaceRegions = !outer && domains is { Ok: true }
            ? Stencil2DRegionRings(domains.O)
            : Array.Empty<IReadOnlyList<CookieCutterPoint>>();
        view.BorderRegions = preview is { HasMaterial: true }
            ? Stencil2DRegionRings(preview.M)
            : Array.Empty<IReadOnlyList<CookieCutterPoint>>();
        // Allowed regions appear only in art mode, and only when the domains succeeded and are not
        // empty.
        view.AllowedRegions = art && domains is { Ok: true, Allowed.Count: > 0 }
            ? Stencil2DRegionRings(domains.Allowed)
            : Array.Empty<IReadOnlyList<CookieCutterPoint>>();

        view.Items = art
            ? s.Items.Select(item => Stencil2DProjection(item, transform, globalWidth, item.Id == s.Sel)).ToArray()
            : Array.Empty<CookieCutterItemProjection>();

        IReadOnlyList<StencilTextLine>? text = art ? Stencil2DModel(values)?.Model?.Text : null;
        // Text lines with an empty region are skipped.
        view.TextRegions = text is { Count: > 0 }
            ? text.Where(l => l.Region.Count > 0).SelectMany(l => Stencil2DRegionRings(l.Region)).ToArray()
            : Array.Empty<IReadOnlyList<CookieCutterPoint>>();

        view.IslandRegions = preview is null
            ? Array.Empty<CookieCutterIslandProjection>()
            : preview.Islands.Select(k => new CookieCutterIslandProjection(
                k.Key,
                Stencil2DRegionRings(k.Region),
                k.At,
                k.Connected,
                k.Key == _stcSelectedIsland,
                k.Connected
                    ? StencilArgumentText(k.Name)
                    : StencilArgumentText(k.Name) + " · " + CadTexts["Design.Stencil.Island.FreeTag"])).ToArray();

        view.Bridges = placing
            ? s.Bridges.Select(b => Stencil2DBridgeProjection(s, b)).ToArray()
            : Array.Empty<CookieCutterBridgeProjection>();

        bool holesOn = StencilParameterResolver.HoleOn(values);
        view.Holes = placing
            ? s.Holes.Select(h => new CookieCutterHoleProjection(
                h.Id,
                new CookieCutterPoint(h.X, h.Y),
                double.IsFinite(h.Diameter) ? h.Diameter : 0,
                s.Mode == "hole" && h.Id == s.Sel,
                !holesOn && s.Mode != "hole",
                StencilArgumentText(StencilParameterResolver.HoleName(h)))).ToArray()
            : Array.Empty<CookieCutterHoleProjection>();

        view.CanReanchor = s.Mode == "bridge" && Stencil2DSelectedStale(s);

        Stencil2DTargetPaths? target = Stencil2DTarget(s, null);
        // Node paths are hidden when there is no target or when the target is a hole; otherwise
        // they are mapped to world coordinates.
        view.NodePaths = target is null || target.Hole is not null
            ? Array.Empty<CookieCutterNodePath>()
            : target.Paths.Select((p, k) => new CookieCutterNodePath(
                p.Select(q => Stencil2DToWorld(s, q, transform)).ToArray(),
                target.Closed[k])).ToArray();
        view.SelectedNode = target is not null ? s.Node : null;

        view.StrokePoints = s.Pts.Select(q => Stencil2DToWorld(s, q, transform)).ToArray();
        RefreshStencil2DTrace(view, s, values);
        view.ViewBounds = s.View;
        view.Title = CadTexts.Format(
            "Design.Stencil.2D.Title." + s.Mode,
            PpCookieCutterCanvas.GridSpacingMillimeters(Stencil2DSpan(s)).ToString(CultureInfo.InvariantCulture));
        view.StatusText = Stencil2DStatus(s, target, preview);
        // Falls back to an empty notice when no note provider is set.
        view.Notice = _stc2dNote?.Invoke() ?? "";
        view.IsOverlay = true;
        view.NotifyCommands();
    }

    private CookieCutterBridgeProjection Stencil2DBridgeProjection(Stencil2DSession s, StencilBridge b)
    {
        StencilBridgePlacement placement = Stencil2DPlace(s, b);
        IReadOnlyList<CookieCutterPoint> ends = Stencil2DEnds(placement);
        // A bridge counts as stale only if the placed-bridge map has an entry for it that is
        // marked stale.
        bool stale = s.Placed.TryGetValue(b.Id, out var state) && state.Stale;
        string label = stale ? b.Id + " · " + CadTexts["Design.Stencil.Bridge.StaleTag"] : b.Id;
        return new CookieCutterBridgeProjection(
            b.Id,
            StencilBridges.Rect(placement, 0) ?? Array.Empty<CookieCutterPoint>(),
            ends[0],
            ends[1],
            double.IsFinite(b.Width) ? b.Width : 0,
            s.Mode == "bridge" && b.Id == s.Sel,
            stale,
            label);
    }

    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> Stencil2DRegionRings(Paths64 paths) =>
        [.. CookieCutterPlanar.ToRings(paths).Select(Stencil2DFinite)];

    private static double Stencil2DSpan(Stencil2DSession s) =>
        Math.Max(40, Math.Max(s.View?.Width ?? 70, s.View?.Height ?? 70)) * 1.15;

    private static IReadOnlyList<CookieCutterPoint> Stencil2DFinite(IReadOnlyList<CookieCutterPoint> ring)
    {
        // Returns the same instance when every point is finite, and otherwise a filtered copy that
        // drops bad points.
        if (ring.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y)))
            return ring;
        return ring.Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y)).ToArray();
    }

    private static CookieCutterItemProjection Stencil2DProjection(
        CookieCutterItem item,
        CookieCutterInnerTransform transform,
        double globalWidth,
        bool selected)
    {
        // Lines are closed or open according to Closed; anything that is not a line is a fill.
        CookieCutterItemKind kind = item.IsLine
            ? item.Closed ? CookieCutterItemKind.ClosedLine : CookieCutterItemKind.OpenLine
            : CookieCutterItemKind.Fill;
        // The transform is always applied here, since item paths are stored in the local art
        // frame.
        IReadOnlyList<CookieCutterPoint>[] paths = Stencil2DItemPaths(item)
            .Select(p => (IReadOnlyList<CookieCutterPoint>)Stencil2DFinite(p).Select(transform.Apply).ToArray())
            .ToArray();
        // The item's own width takes precedence over the global width; a non-finite or
        // non-positive result is shown as 0.
        double width = item.EffectiveWidth(globalWidth);
        return new CookieCutterItemProjection(
            item.Id,
            kind,
            paths,
            double.IsFinite(width) && width > 0 ? width : 0,
            selected,
            item.Namespace == "draw",
            item.EvenOdd);
    }
}
