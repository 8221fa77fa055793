/*
 * Draws selection outlines and assembly anchor markers on an overlay canvas above a GPU-rendered
 * 3D scene, and turns pointer positions into topology or anchor picks that are raised as events.
 * UpdateTopologyOutlines removes the shapes it added last time, then, once the scene view is
 * initialized and the brush and border resources resolve, adds the brep overlays, polylines for
 * selected topology projected to screen, and diamond markers for anchors that are visible. Both
 * picking paths start from TryHitSurface: PickTopology passes the hit position and normal to
 * FindTopologyHit, and TryPickAssemblyAnchor raises its event only when a single anchor matches.
 * ProjectTopologyPoint converts CAD coordinates to Y-up before projecting, and both drawing and
 * edge picking use it.
 */
using Telrabex.SharpEngine.AvaloniaUI;
using Avalonia.Input;
using TorviNia.Core.Operations;
using Brinelor.Desktop.Workspace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia.Media.Imaging;
using Telrabex.Vulkan;
using Clipper2Lib;
using TorviNia.Core.Models;
using TorviNia.Geometry;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    private void UpdateTopologyOutlines()
    {
        var canvas = _overlayCanvas;
        if (canvas is null)
        {
            return;
        }

        // Only shapes this method added are removed, so _topologyOutlines always mirrors its own
        // canvas children and other children are left alone.
        foreach (var outline in _topologyOutlines)
        {
            canvas.Children.Remove(outline);
        }
        _topologyOutlines.Clear();

        // The canvas has already been cleared, so when the scene view is not initialized no
        // topology shapes remain, and ProjectTopologyPoint is never reached without a scene view.
        if (!_gpuReady || _sceneView?.SceneView is not { IsInitialized: true })
        {
            return;
        }

        // If either resource is missing or has the wrong type, nothing is drawn. Only the Left
        // side of the focus thickness is used as the stroke width.
        if (!this.TryFindResource("Pp.Brush.Brand.Primary", ActualThemeVariant, out var resource)
            || resource is not IBrush brush
            || !this.TryFindResource("Pp.Border.Focus", ActualThemeVariant, out var borderResource)
            || borderResource is not Thickness strokeThickness)
        {
            return;
        }

        AddBrepOutlines(canvas, brush, strokeThickness.Left);
        UpdateBrepPickOverlays();
        AddBrepComb(canvas, brush, strokeThickness.Left);
        AddBrepEngineering(canvas, brush, strokeThickness.Left);

        foreach (var visual in (TopologyVisuals ?? Array.Empty<CadTopologySelectionVisual>()).Where(item => item.Selected))
        {
            // A selected visual is skipped when it has fewer than two points or when any projected
            // coordinate is not finite.
            List<Point> points = visual.Boundary.Select(ProjectTopologyPoint).ToList();
            if (points.Count < 2 || points.Any(point => !double.IsFinite(point.X) || !double.IsFinite(point.Y)))
            {
                continue;
            }

            // Repeating the first point closes a face outline so its last side is drawn. Edges
            // stay open.
            if (visual.Binding.Kind == CadTopologyElementKind.Face)
            {
                points.Add(points[0]);
            }

            // Points are made relative to the bounding box's top-left and the canvas offset
            // restores them. For example, (120, 80) with left 100 and top 50 becomes (20, 30),
            // placed at (100, 50).
            double left = points.Min(point => point.X);
            double top = points.Min(point => point.Y);
            Polyline outline = new Polyline
            {
                Points = points.Select(point => new Point(point.X - left, point.Y - top)).ToList(),
                Stroke = brush,
                StrokeThickness = strokeThickness.Left,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(outline, left);
            Canvas.SetTop(outline, top);
            _topologyOutlines.Add(outline);
            canvas.Children.Add(outline);
        }

        // Without anchors or the icon size resource, drawing stops after the topology outlines.
        if (AssemblyAnchorVisuals is null || !this.TryFindResource("Pp.Icon.SM", out object? iconSMResource) || iconSMResource is not double iconSM)
        {
            return;
        }

        foreach (AssemblyAnchorVisual anchor in AssemblyAnchorVisuals)
        {
            Point anchorCenter = ProjectTopologyPoint(anchor.Position);
            // With iconSM 16, halfSize is 8 and the diamond has vertices (8,0), (16,8), (8,16),
            // (0,8) plus the closing point. It is offset by the centre minus 8 so it sits centred
            // on the anchor.
            double halfSize = iconSM / 2d;
            if (!double.IsFinite(anchorCenter.X) || !double.IsFinite(anchorCenter.Y) || !IsAssemblyAnchorVisible(anchor, anchorCenter))
            {
                continue;
            }

            Polyline outline = new()
            {
                Points = new List<Point>
                {
                    new Point(halfSize, 0),
                    new Point(iconSM, halfSize),
                    new Point(halfSize, iconSM),
                    new Point(0, halfSize),
                    new Point(halfSize, 0)
                },
                Stroke = brush,
                StrokeThickness = strokeThickness.Left,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(outline, anchorCenter.X - halfSize);
            Canvas.SetTop(outline, anchorCenter.Y - halfSize);
            _topologyOutlines.Add(outline);
            canvas.Children.Add(outline);
        }
    }

    /// <summary>
    /// Returns true and raises the event only when exactly one anchor qualifies. With no matches or
    /// several matches it returns false, so an ambiguous click picks nothing. The tolerance is the
    /// full icon size.
    /// </summary>
    private bool TryPickAssemblyAnchor(Point point)
    {
        if (AssemblyAnchorVisuals is not { Count: > 0 } anchors
            || !this.TryFindResource("Pp.Icon.SM", out object? iconSMResource)
            || iconSMResource is not double iconSM)
        {
            return false;
        }

        double tolerance = iconSM;
        // The surface is hit once and that result is shared by every candidate test.
        SurfaceHit? hit = TryHitSurface(point);
        AssemblyAnchorVisual[] candidates = anchors
            .Where(anchor => IsCloseAssemblyAnchorHit(anchor, point, tolerance, hit))
            .ToArray();
        if (candidates.Length != 1)
        {
            return false;
        }

        AssemblyAnchorPicked?.Invoke(this, new AssemblyAnchorPickedEventArgs(candidates[0].Id));
        return true;
    }

    /// <summary>
    /// An anchor is visible only when the surface under its projected point belongs to its object
    /// and the hit lies within 0.01 units of it (squared distance below 0.0001). Anchors covered by
    /// other geometry are therefore hidden.
    /// </summary>
    private bool IsAssemblyAnchorVisible(AssemblyAnchorVisual anchor, Point projected)
    {
        SurfaceHit? hit = TryHitSurface(projected);
        if (hit is null || hit.Value.ObjectId != anchor.ObjectId)
            return false;
        WorkspacePoint3 p = hit.Value.Position;
        return Vector3.DistanceSquared(anchor.Position,
            new Vector3((float)p.X, (float)p.Y, (float)p.Z)) < 0.0001f;
    }

    /// <summary>
    /// _sceneView must be set. UpdateTopologyOutlines checks that it is initialized before any call
    /// reaches here.
    /// </summary>
    private Point ProjectTopologyPoint(Vector3 point)
    {
        Vector2 projected = _sceneView.SceneView.Point3DTo2D(CadCoordinateSystem.CadToYUp(point), true);
        return new Point(projected.X, projected.Y);
    }

    private void PickTopology(Point point)
    {
        // Picking silently does nothing without a surface hit that has a normal, a topology list
        // and the icon size. Half the icon size becomes the screen tolerance.
        SurfaceHit? hit = TryHitSurface(point);
        WorkspacePoint3? normal = hit?.Normal;
        if (normal is not { } surfaceNormal
            || TopologyVisuals is null
            || !this.TryFindResource("Pp.Icon.SM", out object? iconSMResource)
            || iconSMResource is not double iconSM)
            return;

        var hitPoint = new Vector3((float)hit!.Value.Position.X,
            (float)hit.Value.Position.Y, (float)hit.Value.Position.Z);
        var hitNormal = new Vector3((float)surfaceNormal.X,
            (float)surfaceNormal.Y, (float)surfaceNormal.Z);
        var selected = FindTopologyHit(TopologyVisuals, hit.Value.ObjectId, hitPoint, hitNormal, point,
            iconSM / 2d, ProjectTopologyPoint);
        if (selected is not null)
            TopologySelected?.Invoke(this, new CadTopologySelectionEventArgs(selected.Binding));
    }

    /// <summary>
    /// Among the hit object's visuals that lie on the clicked plane, returns the nearest in screen
    /// space. Returns null when nothing qualifies or when the best candidates tie within 0.01.
    /// </summary>
    internal static CadTopologySelectionVisual? FindTopologyHit(
        IReadOnlyList<CadTopologySelectionVisual> candidates,
        Guid objectId,
        Vector3 hit,
        Vector3 normal,
        Point screenPoint,
        double tolerance,
        Func<Vector3, Point> project)
    {
        // A normal with squared length under 0.5 rejects the pick. Otherwise it is normalized for
        // the plane test below.
        if (normal.LengthSquared() < 0.5f)
            return null;
        normal = Vector3.Normalize(normal);
        CadTopologySelectionVisual? best = null;
        double bestDistance = double.PositiveInfinity;
        bool tied = false;
        foreach (var visual in candidates)
        {
            if (visual.Binding.SourceObjectId != objectId || visual.Boundary.Count < 2)
                continue;
            // Every boundary point must lie within 0.002 of the plane through the hit with this
            // normal, which keeps only elements on the clicked surface.
            if (visual.Boundary.Any(point => Math.Abs(Vector3.Dot(point - hit, normal)) > 0.002f))
                continue;
            double cameraDistance = 0;
            // For a triangular face, the hit must lie inside the triangle: each edge crossed with
            // the hit must point the same way as the triangle normal, with -1e-5 slack so points
            // on an edge still count. Faces and any non-edge kinds keep distance 0.
            if (visual.Binding.Kind == CadTopologyElementKind.Face && visual.Boundary.Count == 3)
            {
                Vector3 a = visual.Boundary[0], b = visual.Boundary[1], c = visual.Boundary[2];
                Vector3 triangleNormal = Vector3.Cross(b - a, c - a);
                if (Vector3.Dot(Vector3.Cross(b - a, hit - a), triangleNormal) < -1e-5f
                    || Vector3.Dot(Vector3.Cross(c - b, hit - b), triangleNormal) < -1e-5f
                    || Vector3.Dot(Vector3.Cross(a - c, hit - c), triangleNormal) < -1e-5f)
                    continue;
            }
            else if (visual.Binding.Kind == CadTopologyElementKind.Edge)
            {
                // Projects the edge to screen and clamps the click's position along it to [0,1].
                // For example, with start (0,0), end (10,0) and click (4,3), t is 0.4, the nearest
                // point is (4,0) and the distance is 3. Segments whose squared screen length is
                // under 0.0001 are skipped.
                Point start = project(visual.Boundary[0]);
                Avalonia.Vector axis = project(visual.Boundary[1]) - start;
                double axisLength = axis.X * axis.X + axis.Y * axis.Y;
                if (axisLength < 0.0001)
                    continue;
                Avalonia.Vector c = screenPoint - start;
                double t = Math.Clamp((c.X * axis.X + c.Y * axis.Y) / axisLength, 0, 1);
                cameraDistance = ((Avalonia.Vector)(screenPoint - (start + axis * t))).Length;
                if (!double.IsFinite(cameraDistance) || cameraDistance > tolerance)
                    continue;
            }
            // A candidate more than 0.01 closer replaces the best and clears any tie. One within
            // 0.01 of the best marks a tie, so two faces, both at distance 0, make the pick return
            // null.
            if (cameraDistance < bestDistance - 0.01)
            {
                best = visual;
                bestDistance = cameraDistance;
                tied = false;
            }
            else if (Math.Abs(cameraDistance - bestDistance) < 0.01)
                tied = true;
        }
        return tied ? null : best;
    }
}
