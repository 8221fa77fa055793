/*
 * Keeps the 2D emboss-tool canvas in step with the current editing session held in _emt2d.
 * RefreshEmbossTool2D guards against re-entry, and its core recomputes the session geometry from
 * the current parameter values. The core then pushes rings, face regions, items, text, ghost
 * copies, period bands, node paths and labels into the EmbossTool2D view model, calling
 * NotifyCommands last. Static helpers convert points between a session's local space and world
 * space through the geometry transform, except in "outer" mode, where points stay as they are.
 * Other helpers decide which node and toggle actions are allowed, and wrap or repeat items by the
 * vertical period.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using InvariantCulture = System.Globalization.CultureInfo;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Editing session behind the canvas; when null or not belonging to this editor, a refresh
    /// clears the canvas instead of drawing.
    /// </summary>
    private CadEditorViewModel.EmbossTool2DSession? _emt2d;
    /// <summary>
    /// Set only while RefreshEmbossTool2DCore runs, so a refresh triggered from inside it returns
    /// at once instead of recursing.
    /// </summary>
    private bool _emt2dRefreshing;

    // Moves the item by whole periods so that its centre falls into the first period.
    private static CookieCutterItem EmbossTool2DWrapped(CookieCutterItem item, CadEditorViewModel.EmbossTool2DGeo? geo)
    {
        // A NaN period also counts as no period, because the test is written as "not greater than
        // zero".
        bool noPeriod = geo == null || !(geo.Period > 0.0);
        CookieCutterItem wrapped;
        if (noPeriod)
            wrapped = item;
        else
        {
            // Bounds are taken over the item's points after the transform, so wrapping is judged
            // in world space; the third and fourth tuple values are used as the vertical extent.
            var bounds = CookieCutterParameterResolver.Bounds(CadEditorViewModel.EmbossTool2DItemPaths(item).SelectMany<IReadOnlyList<CookieCutterPoint>, CookieCutterPoint>((Func<IReadOnlyList<CookieCutterPoint>, IEnumerable<CookieCutterPoint>>)(p => (IEnumerable<CookieCutterPoint>)p)).Select<CookieCutterPoint, CookieCutterPoint>((Func<CookieCutterPoint, CookieCutterPoint>)(geo!.Transform.Apply)));
            // A non-finite bound leaves the item as it is.
            if (!double.IsFinite(bounds.Item3))
                wrapped = item;
            else
            {
                // Counts whole periods below the world-space centre; for example, with a period of
                // 10 and a centre y of 23, this gives 2, and with -4 it gives -1.
                double periods = Math.Floor((bounds.Item3 + bounds.Item4) / 2.0 / geo.Period);
                bool inFirstPeriod = periods == 0.0;
                if (inFirstPeriod)
                    wrapped = item;
                else
                {
                    // The world shift (0, -periods * period) is turned into a local delta without
                    // translation, so a rotated or scaled item still moves straight along world y.
                    // For example, a centre of 23 with a period of 10 gives a world shift of -20.
                    CookieCutterPoint delta = CadEditorViewModel.EmbossTool2DInverse(0.0, (-periods) * geo.Period, geo.Transform);
                    wrapped = item.MapPoints((Func<CookieCutterPoint, CookieCutterPoint>)(q => new CookieCutterPoint(q.X + delta.X, q.Y + delta.Y)));
                }
            }
        }
        return wrapped;
    }

    /// <summary>
    /// A node may be deleted only if a node is selected, its path index is within the target's
    /// paths, and the path keeps at least three points when closed or one point when open.
    /// </summary>
    private static bool EmbossTool2DCanDeleteNode(CadEditorViewModel.EmbossTool2DSession s)
    {
        CookieCutterNodeRef? node = s.Node;
        if (node.HasValue)
        {
            CookieCutterNodeRef nodeRef = node.GetValueOrDefault();
            CadEditorViewModel.EmbossTool2DTargetPaths? target = CadEditorViewModel.EmbossTool2DTarget(s, null);
            if (target != null && nodeRef.PathIndex < target.Paths.Count)
                return target.Paths[nodeRef.PathIndex].Count > (target.Closed[nodeRef.PathIndex] ? 3 : 1);
        }
        return false;
    }

    /// <summary>
    /// Allowed only for a target with an item. A non-line item needs at least one ring of three or
    /// more points. A line needs to be closed with at least three points, and every one of its subs
    /// must also have three or more points.
    /// </summary>
    private static bool EmbossTool2DCanToggle(CadEditorViewModel.EmbossTool2DSession s)
    {
        CadEditorViewModel.EmbossTool2DTargetPaths? target = CadEditorViewModel.EmbossTool2DTarget(s, null);
        bool canToggle;
        if (target != null)
        {
            CookieCutterItem? item = target.Item;
            if (item != null)
            {
                if (!item.IsLine)
                    canToggle = System.Linq.Enumerable.Any<IReadOnlyList<CookieCutterPoint>>((IEnumerable<IReadOnlyList<CookieCutterPoint>>)item.Rings, (Func<IReadOnlyList<CookieCutterPoint>, bool>)(r => r.Count >= 3));
                else if (item.Closed && item.Points.Count >= 3)
                    canToggle = System.Linq.Enumerable.All<IReadOnlyList<CookieCutterPoint>>((IEnumerable<IReadOnlyList<CookieCutterPoint>>)item.Subs, (Func<IReadOnlyList<CookieCutterPoint>, bool>)(p => p.Count >= 3));
                else
                    canToggle = false;
                return canToggle;
            }
        }
        canToggle = false;
        return canToggle;
    }

    /// <summary>
    /// The first pair of bound values gives the x centre and the second pair the y centre. When the
    /// bounds are not finite, the origin is returned.
    /// </summary>
    private static (double cx, double cy) EmbossTool2DCenter(IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths)
    {
        var bounds = CookieCutterParameterResolver.Bounds(paths.SelectMany<IReadOnlyList<CookieCutterPoint>, CookieCutterPoint>((Func<IReadOnlyList<CookieCutterPoint>, IEnumerable<CookieCutterPoint>>)(p => (IEnumerable<CookieCutterPoint>)p)));
        return !double.IsFinite(bounds.Item1) ? (0.0, 0.0) : ((bounds.Item1 + bounds.Item2) / 2.0, (bounds.Item3 + bounds.Item4) / 2.0);
    }

    /// <summary>
    /// Builds new arrays, leaving the input paths unchanged, and rounds every mapped point.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> EmbossTool2DMap(IReadOnlyList<IReadOnlyList<CookieCutterPoint>> paths, Func<CookieCutterPoint, CookieCutterPoint> map) => (IReadOnlyList<IReadOnlyList<CookieCutterPoint>>)paths.Select<IReadOnlyList<CookieCutterPoint>, IReadOnlyList<CookieCutterPoint>>((Func<IReadOnlyList<CookieCutterPoint>, IReadOnlyList<CookieCutterPoint>>)(p => (IReadOnlyList<CookieCutterPoint>)p.Select<CookieCutterPoint, CookieCutterPoint>((Func<CookieCutterPoint, CookieCutterPoint>)(q => CadEditorViewModel.EmbossTool2DRound(map(q)))).ToArray<CookieCutterPoint>())).ToArray<IReadOnlyList<CookieCutterPoint>>();

    /// <summary>
    /// Rounds to four decimals using Math.Round's default round-half-to-even, so 1.23456 becomes
    /// 1.2346.
    /// </summary>
    private static CookieCutterPoint EmbossTool2DRound(CookieCutterPoint p) => new CookieCutterPoint(Math.Round(p.X, 4), Math.Round(p.Y, 4));

    /// <summary>
    /// Falls back to the identity transform when the session has no geometry yet.
    /// </summary>
    private static CookieCutterInnerTransform EmbossTool2DTransform(CadEditorViewModel.EmbossTool2DSession s) => s.Geo?.Transform ?? CadEditorViewModel.EmbossTool2DIdentity;

    private static CookieCutterPoint EmbossTool2DToWorld(CadEditorViewModel.EmbossTool2DSession s, CookieCutterPoint local, CookieCutterInnerTransform t) => !(s.Mode == "outer") ? t.Apply(local) : local;

    /// <summary>
    /// Removes the translation first and then undoes rotation and scale, which reverses the order
    /// in which the transform is applied.
    /// </summary>
    private static CookieCutterPoint EmbossTool2DToLocal(CadEditorViewModel.EmbossTool2DSession s, CookieCutterPoint world, CookieCutterInnerTransform t) => !(s.Mode == "outer") ? CadEditorViewModel.EmbossTool2DInverse(world.X - t.Dx, world.Y - t.Dy, t) : world;

    /// <summary>
    /// Deltas carry no translation, so only rotation and scale are undone.
    /// </summary>
    private static CookieCutterPoint EmbossTool2DLocalDelta(CadEditorViewModel.EmbossTool2DSession s, double dx, double dy, CookieCutterInnerTransform t) => !(s.Mode == "outer") ? CadEditorViewModel.EmbossTool2DInverse(dx, dy, t) : new CookieCutterPoint(dx, dy);

    /// <summary>
    /// Rotates by minus the rotation angle, given in degrees, then divides by the scale. For
    /// example, rotation 90 and scale 2 turn (0, 4) into (2, 0).
    /// </summary>
    private static CookieCutterPoint EmbossTool2DInverse(double dx, double dy, CookieCutterInnerTransform t)
    {
        double angle = (-t.Rotation * Math.PI / 180.0);
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        return new CookieCutterPoint((dx * cos - dy * sin) / t.Scale, (dx * sin + dy * cos) / t.Scale);
    }

    private void RefreshEmbossTool2D()
    {
        if (this._emt2dRefreshing)
            return;
        this._emt2dRefreshing = true;
        try
        {
            // The flag is reset in finally, so an exception here cannot block later refreshes.
            this.RefreshEmbossTool2DCore();
        }
        finally
        {
            this._emt2dRefreshing = false;
        }
        // These notifications run after the guard is cleared, so a refresh they cause is carried
        // out rather than skipped.
        this.EmbossTool2DStateMaybeChanged();
        this.NotifyEmbossTool2DHistoryAvailability();
    }

    private void RefreshEmbossTool2DCore()
    {
        CookieCutter2DViewModel embossTool2D = EmbossTool2D;
        CadEditorViewModel.EmbossTool2DSession? emt2d = _emt2d;
        if (emt2d == null || !EmbossTool2DBelongs(emt2d))
        {
            // Clear is called only when something is still shown.
            if (embossTool2D.IsOverlay || embossTool2D.Rings.Count > 0 || embossTool2D.FaceRegions.Count > 0)
                embossTool2D.Clear();
            return;
        }
        Dictionary<string, TemplateParameterValue> values = this.EmbossToolValues();
        string? previousKey = emt2d.Geo?.Key;
        // The new geometry is stored on the session before the helpers below read it through the
        // session.
        CadEditorViewModel.EmbossTool2DGeo geo = emt2d.Geo = CadEditorViewModel.EmbossTool2DGeoOf(emt2d, values);
        // The view is reframed only when the geometry key changes, not on the first computation,
        // so pan and zoom survive ordinary parameter edits.
        if (previousKey != null && previousKey != geo.Key)
            emt2d.View = CadEditorViewModel.EmbossTool2DFrame(emt2d, geo);
        bool isOuter = emt2d.Mode == "outer";
        bool isUnroll = emt2d.Mode == "unroll";
        CookieCutterInnerTransform transform = geo.Transform;
        double globalWidth = EmbossToolParameterResolver.N(values, "k.w");
        // Any mode other than "art" or "outer" is shown as Unroll.
        embossTool2D.Mode = emt2d.Mode switch
        {
            "art" => CookieCutterCanvasMode.Draw,
            "outer" => CookieCutterCanvasMode.Outer,
            _ => CookieCutterCanvasMode.Unroll,
        };
        embossTool2D.Tool = emt2d.Tool;
        embossTool2D.FillToolLabel = EmtT(isOuter ? "Design.EmbossTool.2D.Tool.FillOuter" : "Design.EmbossTool.2D.Tool.Fill");
        embossTool2D.HasTwoContexts = !isUnroll;
        embossTool2D.OuterContextLabel = EmtT("Design.EmbossTool.2D.Target.outer");
        embossTool2D.InnerContextLabel = EmtT("Design.EmbossTool.2D.Target.art");
        List<CookieCutterRingProjection> ringProjectionList = new List<CookieCutterRingProjection>();
        if (isOuter)
        {
            // Rings and ids are paired by index up to the shorter list, and a ring is marked
            // selected when its id equals Sel.
            for (int index = 0; index < emt2d.Rings.Count && index < emt2d.Ids.Count; ++index)
                ringProjectionList.Add(new CookieCutterRingProjection(emt2d.Ids[index], EmbossTool2DFinite(emt2d.Rings[index]), emt2d.Ids[index] == emt2d.Sel, false));
            // With no rings drawn, reference rings are listed instead, with ids such as "ref/0"
            // and "ref/1" and the last flag set.
            if (emt2d.Rings.Count == 0)
            {
                var source = emt2d.Ref;
                if (source != null)
                    ringProjectionList.AddRange(source.Select<IReadOnlyList<CookieCutterPoint>, CookieCutterRingProjection>((Func<IReadOnlyList<CookieCutterPoint>, int, CookieCutterRingProjection>)((r, i) => new CookieCutterRingProjection("ref/" + i.ToString((IFormatProvider)InvariantCulture.InvariantCulture), EmbossTool2DFinite(r), false, true))));
            }
        }
        // Overlaps need at least two rings; the result is also stored on the session.
        IReadOnlyList<CookieCutterRingOverlap> overlaps = isOuter && emt2d.Rings.Count >= 2 ? CookieCutterOuter.DrawOverlaps(emt2d.Rings, emt2d.Ids) : Array.Empty<CookieCutterRingOverlap>();
        emt2d.Overlaps = overlaps;
        embossTool2D.Rings = ringProjectionList;
        // The outer mode shows no face, so face and allowed regions stay empty there.
        TorviNia.Geometry.Templates.EmbossTool.EmbossToolFaceResult? face = isOuter ? null : geo.Face;
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> faceRegions = face == null || !face.Ok ? Array.Empty<IReadOnlyList<CookieCutterPoint>>() : CadEditorViewModel.EmbossTool2DRegionRings(face.O);
        embossTool2D.FaceRegions = faceRegions;
        // Allowed regions are shown only outside unroll mode and only when the face result lists
        // some.
        embossTool2D.AllowedRegions = (!isUnroll && face != null && (face.Ok && face.Allowed != null && face.Allowed.Count > 0) ? CadEditorViewModel.EmbossTool2DRegionRings(face.Allowed) : Array.Empty<IReadOnlyList<CookieCutterPoint>>());
        // Each item is projected through the transform with the global "k.w" width and flagged
        // when it is the selection.
        CookieCutterItemProjection[] itemProjections = isOuter ? Array.Empty<CookieCutterItemProjection>() : ((IEnumerable<CookieCutterItem>)emt2d.Items).Select<CookieCutterItem, CookieCutterItemProjection>((Func<CookieCutterItem, CookieCutterItemProjection>)(item => CadEditorViewModel.EmbossTool2DProjection(item, transform, globalWidth, item.Id == emt2d.Sel))).ToArray();
        embossTool2D.Items = itemProjections;
        IReadOnlyList<IReadOnlyList<CookieCutterPoint>> textRegions = isOuter ? Array.Empty<IReadOnlyList<CookieCutterPoint>>() : this.EmbossTool2DTextRings(values, geo);
        embossTool2D.TextRegions = textRegions;
        embossTool2D.GhostItems = isOuter ? Array.Empty<CookieCutterItemProjection>() : CadEditorViewModel.EmbossTool2DGhosts(emt2d, geo, itemProjections, textRegions);
        CadEditorViewModel.EmbossTool2DProjectPeriod(embossTool2D, geo, values);
        embossTool2D.FitBothAxes = isUnroll;
        CadEditorViewModel.EmbossTool2DTargetPaths? target = CadEditorViewModel.EmbossTool2DTarget(emt2d, null);
        // Target paths are converted to world space, and each keeps its closed flag by index.
        embossTool2D.NodePaths = target == null ? Array.Empty<CookieCutterNodePath>() : target.Paths.Select<IReadOnlyList<CookieCutterPoint>, CookieCutterNodePath>((Func<IReadOnlyList<CookieCutterPoint>, int, CookieCutterNodePath>)((p, k) => new CookieCutterNodePath((IReadOnlyList<CookieCutterPoint>)((IEnumerable<CookieCutterPoint>)p).Select<CookieCutterPoint, CookieCutterPoint>((Func<CookieCutterPoint, CookieCutterPoint>)(q => CadEditorViewModel.EmbossTool2DToWorld(emt2d, q, transform))).ToArray<CookieCutterPoint>(), target.Closed[k]))).ToArray();
        // The selected node is cleared whenever there is no target.
        embossTool2D.SelectedNode = target != null ? emt2d.Node : new CookieCutterNodeRef?();
        embossTool2D.StrokePoints = emt2d.Pts.Select<CookieCutterPoint, CookieCutterPoint>((Func<CookieCutterPoint, CookieCutterPoint>)(q => CadEditorViewModel.EmbossTool2DToWorld(emt2d, q, transform))).ToArray();
        this.RefreshEmbossTool2DTrace(embossTool2D, emt2d, values);
        embossTool2D.ViewBounds = emt2d.View;
        // The title shows the grid spacing chosen for the current span, written with invariant
        // culture.
        embossTool2D.Title = EmtF("Design.EmbossTool.2D.Title." + emt2d.Mode, new object[] { Brinelor.Desktop.App.Controls.PpCookieCutterCanvas.GridSpacingMillimeters(CadEditorViewModel.EmbossTool2DSpan(emt2d)).ToString((IFormatProvider)InvariantCulture.InvariantCulture) });
        embossTool2D.StatusText = this.EmbossTool2DStatus(emt2d, target, geo);
        embossTool2D.Notice = this._emt2dNote?.Invoke() ?? string.Empty;
        // IsOverlay is set after all content, and NotifyCommands runs last, so command states see
        // the finished view.
        embossTool2D.IsOverlay = true;
        embossTool2D.NotifyCommands();
    }

    private static void EmbossTool2DProjectPeriod(
      CookieCutter2DViewModel view,
      CadEditorViewModel.EmbossTool2DGeo geo,
      IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        TorviNia.Geometry.Templates.EmbossTool.EmbossToolFaceResult? face = geo.Face;
        // Seam lines and bands are cleared when there is no positive period, no valid face, or no
        // face bounds.
        if (geo.Period <= 0.0 || face == null || !face.Ok || TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Bounds(face.O) is not TorviNia.Geometry.Templates.CookieCutter.CookieCutterBounds faceBounds)
        {
            view.SeamLines = Array.Empty<CookieCutterSeamLine>();
            view.ActiveBand = new CookieCutterWorldRect?();
            view.BlankBands = Array.Empty<CookieCutterWorldRect>();
        }
        else
        {
            // Seam lines lie at y = 0 and y = period, spanning the face's x extent.
            view.SeamLines =
            [
                new CookieCutterSeamLine(new CookieCutterPoint(faceBounds.X0, 0.0), new CookieCutterPoint(faceBounds.X1, 0.0)),
                new CookieCutterSeamLine(new CookieCutterPoint(faceBounds.X0, geo.Period), new CookieCutterPoint(faceBounds.X1, geo.Period))
            ];
            view.ActiveBand = TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Bounds(face.Allowed) is TorviNia.Geometry.Templates.CookieCutter.CookieCutterBounds allowedBounds ? new CookieCutterWorldRect(allowedBounds.X0, allowedBounds.Y0, allowedBounds.X1, allowedBounds.Y1) : new CookieCutterWorldRect?();
            double seam = EmbossToolParameterResolver.N(values, "r.seam");
            // Blank bands take half the "r.seam" value inside each seam. For example, a period of
            // 50 with a seam of 4 gives bands from y 0 to 2 and from y 48 to 50. A missing,
            // non-finite or non-positive seam gives no bands.
            view.BlankBands = double.IsFinite(seam) && seam > 0.0 ?
            [
                new CookieCutterWorldRect(faceBounds.X0, 0.0, faceBounds.X1, seam / 2.0),
                new CookieCutterWorldRect(faceBounds.X0, geo.Period - seam / 2.0, faceBounds.X1, geo.Period)
            ] : [];
        }
    }

    private IReadOnlyList<IReadOnlyList<CookieCutterPoint>> EmbossTool2DTextRings(
      IReadOnlyDictionary<string, TemplateParameterValue> values,
      CadEditorViewModel.EmbossTool2DGeo geo)
    {
        IReadOnlyList<TorviNia.Geometry.Templates.HandStamp.HandStampTextLine>? text = EmbossTool2DModel(values)?.Model?.Text;
        if (text == null || text.Count <= 0)
            return Array.Empty<IReadOnlyList<CookieCutterPoint>>();
        // Lines with empty regions are skipped, and each region is shifted along y by geo.Shift
        // when that is non-zero.
        return [.. ((IEnumerable<TorviNia.Geometry.Templates.HandStamp.HandStampTextLine>)text.Where<TorviNia.Geometry.Templates.HandStamp.HandStampTextLine>((Func<TorviNia.Geometry.Templates.HandStamp.HandStampTextLine, bool>)(l => l.Region.Count > 0))).SelectMany<TorviNia.Geometry.Templates.HandStamp.HandStampTextLine, IReadOnlyList<CookieCutterPoint>>((Func<TorviNia.Geometry.Templates.HandStamp.HandStampTextLine, IEnumerable<IReadOnlyList<CookieCutterPoint>>>)(l => CadEditorViewModel.EmbossTool2DRegionRings(geo.Shift != 0.0 ? TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Translate(l.Region, 0.0, geo.Shift) : l.Region)))];
    }

    private static IReadOnlyList<CookieCutterItemProjection> EmbossTool2DGhosts(
      CadEditorViewModel.EmbossTool2DSession s,
      CadEditorViewModel.EmbossTool2DGeo geo,
      IReadOnlyList<CookieCutterItemProjection> items,
      IReadOnlyList<IReadOnlyList<CookieCutterPoint>> text)
    {
        // Ghosts need a period or at least one copy, and a view to test against.
        if (geo.Period <= 0.0 && geo.Copies.Count == 0 || !s.View.HasValue)
            return Array.Empty<CookieCutterItemProjection>();
        var ghosts = new List<CookieCutterItemProjection>();
        // Adds a copy of the item moved by (dx, dy) when it lies near the view.
        void Add(CookieCutterItemProjection item, double dx, double dy)
        {
            // Without bounds, the chained checks below fail, so nothing is added.
            var b = TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Bounds(TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.ToPaths(item.Paths));
            // The view is widened by 10% of its size on each side, and a shifted copy is kept only
            // if its bounds overlap that widened view.
            double marginX = s.View.Value.Width * 0.1;
            double marginY = s.View.Value.Height * 0.1;
            var right = b.HasValue ? b.GetValueOrDefault().X1 : 1.0;
            if (right + dx >= s.View.Value.X0 - marginX && b.HasValue && (b.GetValueOrDefault().X0 + dx <= s.View.Value.X1 + marginX) && (b.HasValue && (b.GetValueOrDefault().Y1 + dy >= s.View.Value.Y0 - marginY)) && b.HasValue && (b.GetValueOrDefault().Y0 + dy <= s.View.Value.Y1 + marginY))
                ghosts.Add(new CookieCutterItemProjection(item.Id + "#" + ghosts.Count.ToString((IFormatProvider)InvariantCulture.InvariantCulture), item.Kind, (IReadOnlyList<IReadOnlyList<CookieCutterPoint>>)item.Paths.Select<IReadOnlyList<CookieCutterPoint>, IReadOnlyList<CookieCutterPoint>>((Func<IReadOnlyList<CookieCutterPoint>, IReadOnlyList<CookieCutterPoint>>)(r => (IReadOnlyList<CookieCutterPoint>)r.Select<CookieCutterPoint, CookieCutterPoint>((Func<CookieCutterPoint, CookieCutterPoint>)(p => new CookieCutterPoint(p.X + dx, p.Y + dy))).ToArray<CookieCutterPoint>())).ToArray<IReadOnlyList<CookieCutterPoint>>(), item.Width, false, item.IsDrawn, item.EvenOdd));
        }

        // With a period, rows one period below and above are repeated as well as the base row.
        var periodOffsets = geo.Period > 0.0 ? new[] { -1, 0, 1 } : new[] { 0 };
        foreach (CookieCutterItemProjection item in items)
        {
            foreach (int offset in periodOffsets)
            {
                // The base item itself is not duplicated. For example, with a period of 30 and one
                // copy at (10, 0), the candidates are (0, -30), (10, -30), (10, 0), (0, 30) and
                // (10, 30).
                if (offset != 0)
                    Add(item, 0.0, offset * geo.Period);
                foreach (var copy in geo.Copies)
                {
                    double copyX = copy.Item1;
                    double copyY = copy.Item2;
                    Add(item, copyX, copyY + offset * geo.Period);
                }
            }
        }
        // Text is already drawn in its own layer, so it is repeated only one period up and one
        // down, as a fill of width zero with the last flag set.
        if (text.Count > 0 && geo.Period > 0.0)
        {
            var ghostItem = new CookieCutterItemProjection("text", CookieCutterItemKind.Fill, text, 0.0, false, false, true);
            Add(ghostItem, 0.0, -geo.Period);
            Add(ghostItem, 0.0, geo.Period);
        }
        return ghosts;
    }

    private static IReadOnlyList<IReadOnlyList<CookieCutterPoint>> EmbossTool2DRegionRings(Clipper2Lib.Paths64 paths)
    {
        // Every ring from the clipper paths is passed through EmbossTool2DFinite.
        return [.. ((IEnumerable<IReadOnlyList<CookieCutterPoint>>)TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.ToRings(paths)).Select<IReadOnlyList<CookieCutterPoint>, IReadOnlyList<CookieCutterPoint>>(new Func<IReadOnlyList<CookieCutterPoint>, IReadOnlyList<CookieCutterPoint>>(CadEditorViewModel.EmbossTool2DFinite))];
    }

    /// <summary>
    /// Takes the larger view side, or 70 when there is no view, raises it to at least 40, and
    /// multiplies by 1.15. For example, no view gives 80.5, and a 30 by 20 view gives 46.
    /// </summary>
    private static double EmbossTool2DSpan(CadEditorViewModel.EmbossTool2DSession s) => Math.Max(40.0, Math.Max(s.View?.Width ?? 70.0, s.View?.Height ?? 70.0)) * 1.15;
}
